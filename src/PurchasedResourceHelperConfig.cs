using UnityEngine;
using System;
using System.Xml;

/************************************************
 * There are 3 possible formats for the purchased resource helper config
 * 
 * Format 1: Straight purchase
 * <resource>
 * 	<costType>GEMS</costType>
 * 	<costAmount>1</costAmount>
 * 	<resourceKey>Food</resourceKey>
 * 	<amount>10</amount>
 * </resource>
 * 
 * Format 2: Fill to a percent
 * <resource fillResource="CROWN" percent="0.5"/>
 * 
 * Format 3: Fill cash resources
 * <resource costType="CASH" costAmount="1" resourceKey="CROWN" amount="4" iTunes="purchase_crown" google="crowns4"/>
 *
 ***********/

public class PurchasedResourceHelperConfig
{
	// Fields used when determining what to fill with (gems for fill resource, cash for fill resource with cost amount)
	public bool fillResource;
	/// <summary>
	/// Only set in fill mode; regular purchases leave it at 0.
	/// </summary>
	public float fillPercent; 	// Percentage of the resource to maintain in the resource room
	public TagEnum costType;	// Type of resource used to purchase this
	public int costAmount;		// Amount of resource to purchase
	
	// Fields used to define what resource is actually purchased
	public TagEnum resourceKey;	// Resource to purchase
	public int amount;			// Amount of the resource they receive

	// store ids
	public string iTunes;
	public string google;

	// building type, NULL when none is configured
	public TagEnum building;

	/// <summary>
	/// Reads the single "resource" child. An attribute fillResource selects fill mode, otherwise it
	/// is a regular purchase.
	/// </summary>
	public PurchasedResourceHelperConfig(XmlNode config)
	{
		XmlNode tempNode = config.SelectSingleNode("resource");
		
		// Determine our fill type
		if (tempNode.Attributes["fillResource"] != null)
		{
			fillResource = true;
			resourceKey = Util.XmlTagEnum(tempNode, "fillResource");
			fillPercent = Util.XmlFloat(tempNode, "percent");
			// Fill mode always costs gems. costAmount, amount and both store ids stay at their
			// defaults here.
			costType = TagEnum.GEMS;
		}
		// Or a regular purchase
		else
		{
			fillResource = false;
			fillPercent = 0f;
			costType = Util.XmlTagEnum(tempNode, "costType");
			costAmount = Util.XmlInt(tempNode, "costAmount");
			resourceKey = Util.XmlTagEnum(tempNode, "resourceKey");
			amount = Util.XmlInt(tempNode, "amount");
			// Store ids are read only for regular purchases, so a fill resource never gets a store
			// id.
			iTunes = Util.XmlString(tempNode, "iTunes");
			google = Util.XmlString(tempNode, "google");
		}
		
		// When there is no building child, building is TagEnum.NULL instead of being left unset.
		XmlNode buildingNode = config.SelectSingleNode("building");
		if (buildingNode != null)
		{
			building = Util.XmlTagEnum(buildingNode, "type");
		}
		else
		{
			building = TagEnum.NULL;
		}
	}
	
	/// <summary>
	/// Registers this cash item with the purchase manager and returns its id there.
	/// </summary>
	/// <returns>The store id, or -1 when this is not a cash purchase with both store ids.</returns>
	public int GetStoreId()
	{
		// Needs both store ids. If either one is empty it returns -1 and nothing is registered.
		if (costType == TagEnum.CASH && !String.IsNullOrEmpty(iTunes) && !String.IsNullOrEmpty(google))
		{
			PurchaseItemInit init = new PurchaseItemInit();
			init.googleProductId = google;
			init.iTunesProductId = iTunes;
			
			// Each call adds the item to the purchase manager again, so callers should call this
			// once and keep the id.
			return Main.GetInstance().m_purchaseMgr.AddPurchasableItem(init);
		}
		else
		{
			return -1;
		}
	}
}
