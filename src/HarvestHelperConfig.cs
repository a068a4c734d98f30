using Zalririo;
using System.Xml;

/// <summary>
/// Tags for what a harvesting building produces.
/// </summary>
public class HarvestHelperConfig
{
	public TagEnum resourceKey;		// The enum value of the resource this building harvests
	public TagEnum maxResourceKey;	// value of the max resource they can store of this type
	/// <summary>
	/// This is a tag for the rate, not a number.
	/// </summary>
	public TagEnum resourceRate;	// value of how much resource this farm generates

	public HarvestHelperConfig( XmlNode config )
	{
		resourceKey			= Util.XmlTagEnumNoEdit(config, "resource");
		maxResourceKey		= Util.XmlTagEnum(config, "maxResource");
		resourceRate		= Util.XmlTagEnum(config, "resourceRate");
	}
}
