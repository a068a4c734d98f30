/*
 * Reads three values from one XML node into public fields: the nationSpecific flag, nationLevel
 * and randomAssetNumber.
 */
using System.Xml;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

public class AgeDisplayHelperConfig
{
	public int nationLevel;
	public bool nationSpecific;
	public int randomAssetNumber;
				
	public AgeDisplayHelperConfig(XmlNode config)
	{
		this.nationSpecific = Util.XmlBool(config, "nationSpecific");
		this.nationLevel = Util.XmlInt(config, "nationLevel");
		this.randomAssetNumber = Util.XmlInt(config, "randomAssetNumber");
	}
}
