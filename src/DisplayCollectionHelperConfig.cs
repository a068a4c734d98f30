using UnityEngine;
using Zalririo;
using System;
using System.Xml;
using System.Collections.Generic;

/// <summary>
/// Display asset lists keyed by collection name.
/// </summary>
public class DisplayCollectionHelperConfig
{
	public Dictionary<string, List<DisplayAssetConfig>> assetConfigs;		// Array of asset config lists

	public DisplayCollectionHelperConfig(XmlNode xml)
	{
		assetConfigs = new Dictionary<string, List<DisplayAssetConfig>>();

		// go through every asset and add it to the asset lists
		XmlNodeList nodes = xml.SelectNodes("collection");
		
		foreach(XmlNode node in nodes)
		{
			// Every collection needs a name attribute, or reading .Value fails on null.
			string key = node.Attributes["name"].Value;

			// Collections that share a name add their assets to one list.
			if (!assetConfigs.ContainsKey(key))
			{
				assetConfigs[key] = new List<DisplayAssetConfig>();
			}

			foreach(XmlNode assetNode in node.SelectNodes("asset"))
			{
				// Set up a display asset config for this guy
				DisplayAssetConfig assetConfig = new DisplayAssetConfig();
				// Each asset is marked as having an image. Only the name is read from the XML.
				assetConfig.hasImage = true;
				assetConfig.assetName = Util.XmlString(assetNode, "name");

				assetConfigs[key].Add(assetConfig);
			}
		}
	}
}
