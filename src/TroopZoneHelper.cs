
/// <summary>
/// When its entity enters the simulation, pins the full-map zone to the origin, has the world
/// process the zone with config size as half bounds, add flag and weight, and hides non-visible
/// zones in single-player attacks.
/// </summary>
public class TroopZoneHelper
{
	public EntityController ec;
	public TroopZoneHelperConfig config;
	
	public TroopZoneHelper (EntityController ec)
	{
		this.ec = ec;
		this.config = ec.c.troopZoneHelperConfig;
	}
	
	public void OnAddedToSimulation()
	{
		bool isAddingNoTroopZone = config.isAddingNoTroopZone;
		UnityEngine.Vector3 halfBounds = new UnityEngine.Vector3((float)config.size, (float)config.size, (float)config.size);
		int weightLoss = config.weight;
		
		if(ec.entityId == TagEnum.full_map_no_troop_zone)
		{
			ec.ForcePosition(new UnityEngine.Vector3(0, 0, 0)); 
		}
		Main.GetInstance().GetWorld().ProcessTroopZones(ec, halfBounds, isAddingNoTroopZone, weightLoss);
		if(Main.GetInstance().IsInSinglePlayerAttack() && !config.isVisibleObject)
		{
			ec.display.Hide();
		}
	}
}
