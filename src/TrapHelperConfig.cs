using UnityEngine;
using Zalririo;
using System.Xml;

/// <summary>
/// Defender type that the trap spawns.
/// </summary>
public class TrapHelperConfig
{
	public TagEnum defenderType;	// the enum type of defender for that age
	
	public TrapHelperConfig( XmlNode config )
	{
		defenderType = Util.XmlTagEnumNoEdit(config, "defenderType");
    }
}
