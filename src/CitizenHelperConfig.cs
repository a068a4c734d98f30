/*
 * Reads nationLevel and nationSpecific from the given XML node into public fields.
 */
using Zalririo;
using System.Xml;

public class CitizenHelperConfig
{
	public int nationLevel;
	public bool nationSpecific;

	public CitizenHelperConfig(XmlNode config)
	{
		this.nationLevel= Util.XmlInt(config, "nationLevel");
		this.nationSpecific = Util.XmlBool(config, "nationSpecific");
	}
}
