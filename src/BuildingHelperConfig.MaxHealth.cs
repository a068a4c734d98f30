/*
 * Reads the amount of each maxHealth child node into configMaxHealthList, in document order. With
 * no maxHealth nodes, the list stays empty.
 */
using System.Xml;
using System.Collections.Generic;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

public class BuildingHelperConfig
{
	public List<int> configMaxHealthList;
	
	public BuildingHelperConfig(XmlNode config)
	{
		configMaxHealthList = new List<int>();
		foreach (XmlNode node in config.SelectNodes("maxHealth"))
		{
			int hp = Util.XmlInt(node, "amount");
			configMaxHealthList.Add(hp);
		}
	}
}
