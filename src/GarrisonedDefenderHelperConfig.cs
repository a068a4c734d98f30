using System.Xml;
using System.Collections.Generic;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

// Stores the type of entity and the placement for how they are garrisoned into a GarrisonedDefenderHelperConfig
public class EntityPlacementConfig
{
	public TagEnum type;	// type of the entity
	public float xOffset;	// offset from the 0, 0, of the building
	public float yOffset;
	public float zOffset;
	
	public EntityPlacementConfig(TagEnum type, float x, float y, float z)
	{
		this.type = type;
		this.xOffset = x;
		this.yOffset = y;
		this.zOffset = z;
	}
}

/// <summary>
/// Defender placements keyed by level, one list per child node.
/// </summary>
public class GarrisonedDefenderHelperConfig
{	
	public Dictionary<int, List<EntityPlacementConfig>> placements; // contains a list of tuples of EntityID and position for each different age and nation level
	
	public GarrisonedDefenderHelperConfig(XmlNode config)
	{	
		placements = new Dictionary<int, List<EntityPlacementConfig>>();
		
		// Each of the children of this config are an age and nation level
		foreach (XmlNode placementNode in config.ChildNodes)
		{		
			// age is determined by level
			int age = Util.XmlInt(placementNode, "level");
			
			// create a list for each age
			placements[age] = new List<EntityPlacementConfig>();
			
			// grab all the child nodes (defenders) for each age
			foreach (XmlNode defenderNode in placementNode.ChildNodes)
			{
				TagEnum defenderType = Util.XmlTagEnumNoEdit(defenderNode, "defenderType");
				
				float xOffset = Util.XmlFloat(defenderNode, "xOffset");
				float yOffset = Util.XmlFloat(defenderNode, "yOffset");
				float zOffset = Util.XmlFloat(defenderNode, "zOffset");
				
				placements[age].Add(new EntityPlacementConfig(defenderType, xOffset, yOffset, zOffset));
			}
		}
	}
}
