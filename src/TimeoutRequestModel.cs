/*
 * Records a request's URL, elapsed time and open-request count; the static Get builds an instance
 * from those three values.
 */
using Pathfinding.Serialization.JsonFx;

public class TimeoutRequestModel
{
	public int elapsedTime;
	public string url;
	public int numOpenRequests;

	public static TimeoutRequestModel Get(string url, int elapsedTime, int numOpenRequests)
	{
		return new TimeoutRequestModel
		{
			elapsedTime = elapsedTime,
			url = url,
			numOpenRequests = numOpenRequests
		};
	}
}
