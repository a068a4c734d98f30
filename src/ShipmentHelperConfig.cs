/*
 * Reads a shipment helper's recipe elements into Shipment records. ShipmentHelperConfig visits
 * each recipe child in document order, reads its attributes and its cost, reward and contents
 * children, and appends one Shipment per recipe.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class Shipment
{
	public string name;
	public string displayName;
	public int displayNameID;
	public int minLevel;
	public int maxLevel;
	
	public KeyValuePair<TagEnum, int> cost;
	public KeyValuePair<TagEnum, int> reward;
	public KeyValuePair<TagEnum, int> contents;
	/// <summary>
	/// Copies every argument into the matching public field without any checks.
	/// </summary>
	public Shipment ( string name, string displayName, int displayNameID, int minLevel, int maxLevel, KeyValuePair<TagEnum, int> cost, KeyValuePair<TagEnum, int> reward, KeyValuePair<TagEnum, int> contents )
	{
		this.name = name;
		this.displayName = displayName;
		this.displayNameID = displayNameID;
		this.minLevel = minLevel;
		this.maxLevel = maxLevel;
		this.cost = cost;
		this.reward = reward;
		this.contents = contents;
	}
}

public class ShipmentHelperConfig
{
	public List<Shipment> shipments;
	
	public ShipmentHelperConfig(XmlNode config)
	{
		shipments = new List<Shipment>();
		
		XmlNodeList c = config.SelectNodes("recipe");

		foreach (XmlNode n in c)
		{
			// The name attribute is required. If it is missing, the indexer returns null and
			// reading Value throws a NullReferenceException, which aborts the whole list.
			string name = n.Attributes["name"].Value;
			string displayName = Util.XmlString(n, "displayName");
			int displayNameID = Util.XmlInt(n, "displayNameID");
			int minLevel = Util.XmlInt(n, "minLevel");
			int maxLevel = Util.XmlInt(n, "maxLevel");
			// cost and reward take their tag from a "name" attribute, but contents uses "type".
			// Each takes only the first matching child element.
			KeyValuePair<TagEnum, int> cost = new KeyValuePair<TagEnum, int>(Util.XmlTagEnum(n.SelectSingleNode("cost"), "name"), Util.XmlInt(n.SelectSingleNode("cost"), "amount"));
			KeyValuePair<TagEnum, int> reward = new KeyValuePair<TagEnum, int>(Util.XmlTagEnum(n.SelectSingleNode("reward"), "name"), Util.XmlInt(n.SelectSingleNode("reward"), "amount"));
			KeyValuePair<TagEnum, int> contents = new KeyValuePair<TagEnum, int>(Util.XmlTagEnum(n.SelectSingleNode("contents"), "type"), Util.XmlInt(n.SelectSingleNode("contents"), "amount"));
			
			Shipment ship = new Shipment(name, displayName, displayNameID, minLevel, maxLevel, cost, reward, contents);
			ship.name = name;
			shipments.Add(ship);
		}
		
	}
	
}
