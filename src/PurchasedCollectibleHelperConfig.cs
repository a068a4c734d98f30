/*
 * Reads the cost type and cost amount from the resource child of the given node. The comment block
 * below shows the expected layout.
 */
using UnityEngine;
using System.Xml;

/************************************
	<collectible>
		<destination>HUD1:0</destination>
		<resource costType="GEMS" costAmount="1"/>
	</collectible>
 * *************************/

public class PurchasedCollectibleHelperConfig
{
	public TagEnum costType;
	public int costAmount;
	
	public PurchasedCollectibleHelperConfig(XmlNode config)
	{
		XmlNode purchaseNode = config.SelectSingleNode("resource");
		
		costType = Util.XmlTagEnum(purchaseNode, "costType");
		costAmount = Util.XmlInt(purchaseNode, "costAmount");
	}
}
