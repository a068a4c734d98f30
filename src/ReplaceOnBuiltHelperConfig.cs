/*
 * Reads the single replaceType tag from the given XML node.
 */
using System.Xml;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

public class ReplaceOnBuiltHelperConfig
{
	public TagEnum replaceType;
	
	public ReplaceOnBuiltHelperConfig(XmlNode config)
	{
		this.replaceType = Util.XmlTagEnumNoEdit(config, "replaceType");
	}
}
