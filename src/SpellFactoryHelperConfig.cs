/*
 * Collects the type tag of each spell child node into spellTypes, in document order. With no spell
 * nodes, the list stays empty.
 */
using UnityEngine;
using Zalririo;
using System.Xml;
using System.Collections.Generic;

public class SpellFactoryHelperConfig
{
	public List<TagEnum> spellTypes;			// The type of spells this building can train.
	
	public SpellFactoryHelperConfig(XmlNode config)
	{
		XmlNodeList nodes = config.SelectNodes("spell");
		spellTypes = new List<TagEnum>();
		foreach (XmlNode node in nodes)
		{
			this.spellTypes.Add(Util.XmlTagEnumNoEdit(node, "type"));
		}
		
	}
}
