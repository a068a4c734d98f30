using UnityEngine;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Settings for one child entity of a group. Built only through GetByXml, which reads the id, the x
/// and y position and the group id.
/// </summary>
public class GroupChildConfig
{
	public TagEnum entityId;			// The type of entity this is. Can be used to look into config for other information
	public Vector3 position;			// The position of this child. This is the running position when it instantiates it
	public string groupId;

	public GroupChildConfig(){}	// use GetByXML

	public static GroupChildConfig GetByXml(XmlNode node)
	{
		GroupChildConfig ret = new GroupChildConfig();
					
		ret.entityId = Util.XmlTagEnumNoEdit(node, "id");
		// The z is always 0, so only positionX and positionY from the XML place the child.
		ret.position = new Vector3(Util.XmlFloat(node, "positionX"), Util.XmlFloat(node, "positionY"), 0f);
		ret.groupId = Util.XmlString(node, "groupId");

		return ret;
	}


	/// <summary>
	/// Keeps the node order and returns an empty list when there are no nodes.
	/// </summary>
	public static List<GroupChildConfig> GetManyByXml(XmlNodeList nodes)
	{
		List<GroupChildConfig> ret = new List<GroupChildConfig>();
		
		foreach (XmlNode node in nodes)
		{
			ret.Add(GetByXml(node));
		}
		
		return ret;
	}
}
