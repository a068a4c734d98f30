/// <summary>
/// Data record that pairs a troop model with request, requester and donor fields.
/// </summary>
public class TroopRequestFulfillmentModel 
{
	public TroopModel troopModel;
	public string troopRequestId;
	public int requesterId;
    public double requesterTime;
    public int donaterId;
	public double time;
    public string donaterName;
	public double processed;
}
