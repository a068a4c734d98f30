/*
 * Parses every entity child into GroupChildConfig objects kept in allChildren. It then indexes
 * those same objects by groupId, so each list in groups shares its instances with allChildren.
 */
using System.Xml;
using System.Collections.Generic;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

public class GroupHelperConfig
{
	public bool globalSelection;
	public List<GroupChildConfig> allChildren;
	public Dictionary<string, List<GroupChildConfig>> groups;
	
	public GroupHelperConfig(XmlNode config)
	{
		globalSelection = Util.XmlBool(config, "globalSelection");
		
		allChildren = GroupChildConfig.GetManyByXml(config.SelectNodes("entity"));

		groups = new Dictionary<string, List<GroupChildConfig>>();
		foreach(GroupChildConfig gchild in allChildren)
		{
			// Creates a group's list the first time its id appears. Children keep their document
			// order within each group.
			if (!groups.ContainsKey(gchild.groupId))
			{
				groups[gchild.groupId] = new List<GroupChildConfig>();
			}
			
			groups[gchild.groupId].Add(gchild);
		}
	}
}
