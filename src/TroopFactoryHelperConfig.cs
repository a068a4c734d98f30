using UnityEngine;
using Zalririo;
using System.Xml;
using System.Collections.Generic;

/// <summary>
/// Trainable troop types, one per "troop" child, kept in XML order.
/// </summary>
public class TroopFactoryHelperConfig
{
	public List<TagEnum> troopTypes;			// The type of troops this building can train. Will only have one unless this is the mega factory.
	
	public TroopFactoryHelperConfig(XmlNode config)
	{
		troopTypes = new List<TagEnum>();
		
		XmlNodeList nodes = config.SelectNodes("troop");
		foreach (XmlNode node in nodes)
		{
			// The type is read with XmlTagEnumNoEdit, unlike fields that use XmlTagEnum.
			this.troopTypes.Add(Util.XmlTagEnumNoEdit(node, "type"));
		}
	}
}
