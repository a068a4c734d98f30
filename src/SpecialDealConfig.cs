/*
 * Describes purchasable special deals loaded from XML: a store product, display labels with
 * alternates, eligibility requirements and up to two reward slots. The requirements include an age
 * range, dates, a troop cap and entity checks. GetByXml reads every field from one node and splits
 * comma lists into typed lists. The Get overloads find a loaded deal in
 * Main.gameConfig.specialDeals by numeric id or by product id. Each text getter passes a default
 * text and its numeric ID to LocMgr.
 */
using System;
using System.Collections.Generic;
using System.Xml;


public class SpecialDealConfig
{
    public int id;
    public string productId;
	public TagEnum packageKey;
    public TagEnum killStat;
    public string buyButtonLabel;
    public int buyButtonLabelID;
    public string hudIcon;
    public TagEnum altNationOne;
    public TagEnum altNationTwo;
    public string titleLabel;
    public int titleLabelID;
    public string bodyLabel;
    public int bodyLabelID;
    /// <summary>
    /// Their IDs are read from XML elements named bodyLabelIDAltOne and bodyLabelIDAltTwo, not
    /// bodyLabelAltOneID.
    /// </summary>
    public string bodyLabelAltOne;
    public int bodyLabelAltOneID;
    public string bodyLabelAltTwo;
    public int bodyLabelAltTwoID;
    public int ageReq;
    public int endAge;
    public DateTime startDate;
    public DateTime endDate;
    public int troopCapReq;
    public TagEnum entityKeyReq;
    public int entityLessThanReq;
    public TagEnum hasEntityReq;
    /// <summary>
    /// Holds the raw comma-split values; empty pieces are kept, unlike in the tag lists.
    /// </summary>
    public string[] notHasTech;
    /// <summary>
    /// Filled separately from resourceCapAmountReq; GetByXml does not compare their lengths.
    /// </summary>
    public List<TagEnum> resourceCapKeyReq;
    public List<int> resourceCapAmountReq;
    public int numSlots;
    public string slotOneTitle;
    public int slotOneTitleID;
    /// <summary>
    /// Kept as the raw string from the XML and not parsed to a number.
    /// </summary>
    public string slotOneAmount;
    public List<TagEnum> slotOneResourceKey;
    public string slotOneSprite;
    public string slotOneDesc;
    public int slotOneDescID;
    public string slotOneTitleAltOne;
    public int slotOneTitleAltOneID;
    public string slotOneTitleAltTwo;
    public int slotOneTitleAltTwoID;
    public string slotOneSpriteAltOne;
    public string slotOneSpriteAltTwo;
    public string slotTwoTitle;
    public int slotTwoTitleID;
    public string slotTwoAmount;
    public List<TagEnum> slotTwoResourceKey;
    public string slotTwoSprite;
    public string slotTwoDesc;
    public int slotTwoDescID;
    public string message;
    public int messageID;


    public string GetBuyButtonLabel()
    {
        return LocMgr.instance.Get(buyButtonLabel, buyButtonLabelID);
    }

    public string GetTitleLabel()
    {
        return LocMgr.instance.Get(titleLabel, titleLabelID);
    }

    public string GetBodyLabel()
    {
        return LocMgr.instance.Get(bodyLabel, bodyLabelID);
    }

    public string GetBodyLabelAltOne()
    {
        return LocMgr.instance.Get(bodyLabelAltOne, bodyLabelAltOneID);
    }

    public string GetBodyLabelAltTwo()
    {
        return LocMgr.instance.Get(bodyLabelAltTwo, bodyLabelAltTwoID);
    }

	public string GetSlotOneTitle()
	{
        return LocMgr.instance.Get(slotOneTitle, slotOneTitleID);
	}

    public string GetSlotOneTitleAltOne()
    {
        return LocMgr.instance.Get(slotOneTitleAltOne, slotOneTitleAltOneID);
    }

    public string GetSlotOneTitleAltTwo()
    {
        return LocMgr.instance.Get(slotOneTitleAltTwo, slotOneTitleAltTwoID);
    }

	public string GetSlotTwoTitle()
	{
        return LocMgr.instance.Get(slotTwoTitle, slotTwoTitleID);
	}

	public string GetSlotOneDesc()
	{
        return LocMgr.instance.Get(slotOneDesc, slotOneDescID);
	}

	public string GetSlotTwoDesc()
	{
        return LocMgr.instance.Get(slotTwoDesc, slotTwoDescID);
	}
	
	public string GetMessage()
	{
        return LocMgr.instance.Get(message, messageID);
	}
	
	
	/// <summary>
	/// Reads one deal node in a single pass; each list field is created here before its loop fills
	/// it.
	/// </summary>
	public static SpecialDealConfig GetByXml(XmlNode node)
	{
		SpecialDealConfig config = new SpecialDealConfig();
        config.id = Util.XmlInt(node, "id");
        // Tags in this class are read with Util.XmlTagEnum, not the XmlTagEnumNoEdit used by the
        // other configs.
        config.packageKey = Util.XmlTagEnum(node, "packageKey");
        config.killStat = Util.XmlTagEnum(node, "killStat");
		config.buyButtonLabel = Util.XmlString(node, "buyButtonLabel");
        config.buyButtonLabelID = Util.XmlInt(node, "buyButtonLabelID");
        config.titleLabel = Util.XmlString(node, "titleLabel");
        config.titleLabelID = Util.XmlInt(node, "titleLabelID");
        config.hudIcon = Util.XmlString(node, "hudIcon");
        config.altNationOne = Util.XmlTagEnum(node, "altNationOne");
        config.altNationTwo = Util.XmlTagEnum(node, "altNationTwo");
        config.bodyLabel = Util.XmlString(node, "bodyLabel");
        config.bodyLabelID = Util.XmlInt(node, "bodyLabelID");
        config.bodyLabelAltOne = Util.XmlString(node, "bodyLabelAltOne");
        config.bodyLabelAltOneID = Util.XmlInt(node, "bodyLabelIDAltOne");
        config.bodyLabelAltTwo = Util.XmlString(node, "bodyLabelAltTwo");
        config.bodyLabelAltTwoID = Util.XmlInt(node, "bodyLabelIDAltTwo");        	
        config.ageReq = Util.XmlInt(node, "ageReq");
        config.endAge = Util.XmlInt(node, "endAge");
		config.productId = Util.XmlString(node, "productId");
        config.startDate = Util.XmlDateTime(node, "startDate");
        config.endDate = Util.XmlDateTime(node, "endDate");
        config.troopCapReq = Util.XmlInt(node, "troopCapReq");
        config.entityKeyReq = Util.XmlTagEnum(node, "entityKeyReq");
        config.entityLessThanReq = Util.XmlInt(node, "entityLessThanReq");
        config.hasEntityReq = Util.XmlTagEnum(node, "hasEntityReq");
        // Split keeps empty pieces, so an element like "A,,B" yields three strings, the middle one
        // empty.
        config.notHasTech = Util.XmlString(node, "notHasTech").Split(',');
        
        // Empty pieces are skipped before parsing, so "A,,B" or a trailing comma adds only the
        // named tags. Each remaining piece becomes a tag through Tag.GetTagFromString.
        string[] tmpCapKeys = Util.XmlString(node, "resourceCapKeyReq").Split(',');
        config.resourceCapKeyReq = new List<TagEnum>();
        foreach (string s in tmpCapKeys) {
            if (!string.IsNullOrEmpty(s)) {
                TagEnum key = Tag.GetTagFromString(s);
                config.resourceCapKeyReq.Add(key);
            }
        }

        // Amounts go through Convert.ToInt32, which throws FormatException on a non-numeric piece,
        // so such a value makes GetByXml throw.
        string[] tmpCapAmounts = Util.XmlString(node, "resourceCapAmountReq").Split(',');
        config.resourceCapAmountReq = new List<int>();
        foreach (string s in tmpCapAmounts) {
            if (!string.IsNullOrEmpty(s)) {
                config.resourceCapAmountReq.Add(Convert.ToInt32(s));
            }
        }


        // numSlots is stored as read; the slot one and slot two fields are read whether or not it
        // covers them.
        config.numSlots = Util.XmlInt(node, "numSlots");
        config.slotOneTitle = Util.XmlString(node, "slotOneTitle");
        config.slotOneTitleID = Util.XmlInt(node, "slotOneTitleID");
        config.slotOneTitleAltOne = Util.XmlString(node, "slotOneTitleAltOne");
        config.slotOneTitleAltOneID = Util.XmlInt(node, "slotOneTitleAltOneID");
        config.slotOneTitleAltTwo = Util.XmlString(node, "slotOneTitleAltTwo");
        config.slotOneTitleAltTwoID = Util.XmlInt(node, "slotOneTitleAltTwoID");
		config.slotOneAmount = Util.XmlString(node, "slotOneAmount");
		
		// Parsed the same way as resourceCapKeyReq: empty pieces are skipped and the rest are
		// converted by Tag.GetTagFromString.
		string[] tmpOneKeys = Util.XmlString(node, "slotOneResourceKey").Split(',');
        config.slotOneResourceKey = new List<TagEnum>();
        foreach (string s in tmpOneKeys) {
            if (!string.IsNullOrEmpty(s)) {
                TagEnum key = Tag.GetTagFromString(s);
                config.slotOneResourceKey.Add(key);
            }
        }

        config.slotOneSprite = Util.XmlString(node, "slotOneSprite");
        config.slotOneSpriteAltOne = Util.XmlString(node, "slotOneSpriteAltOne");
        config.slotOneSpriteAltTwo = Util.XmlString(node, "slotOneSpriteAltTwo");
        config.slotOneDesc = Util.XmlString(node, "slotOneDesc");
        config.slotOneDescID = Util.XmlInt(node, "slotOneDescID");
        config.slotTwoTitle = Util.XmlString(node, "slotTwoTitle");
        config.slotTwoTitleID = Util.XmlInt(node, "slotTwoTitleID");
        config.slotTwoAmount = Util.XmlString(node, "slotTwoAmount");
        
        // Slot two keys parse the same way; slot two has no alternate title or sprite fields.
        string[] tmpTwoKeys = Util.XmlString(node, "slotTwoResourceKey").Split(',');
        config.slotTwoResourceKey = new List<TagEnum>();
        foreach (string s in tmpTwoKeys) {
            if (!string.IsNullOrEmpty(s)) {
                TagEnum key = Tag.GetTagFromString(s);
                config.slotTwoResourceKey.Add(key);
            }
        }

        config.slotTwoSprite = Util.XmlString(node, "slotTwoSprite");
        config.slotTwoDesc = Util.XmlString(node, "slotTwoDesc");
        config.slotTwoDescID = Util.XmlInt(node, "slotTwoDescID");
        config.message = Util.XmlString(node, "message");
        config.messageID = Util.XmlInt(node, "messageID");

		return config;
	}
	
	/// <summary>
	/// Keeps node order, which decides Get(string) when more than one product prefix matches.
	/// </summary>
	public static List<SpecialDealConfig> GetManyByXml(XmlNodeList nodes)
	{
	    List<SpecialDealConfig> list = new List<SpecialDealConfig>();
	    foreach (XmlNode node in nodes) {
	        SpecialDealConfig config = SpecialDealConfig.GetByXml(node);
	        list.Add(config);
	    }
	    
	    return list;
	}

	/// <summary>
	/// Linear scan that returns the first deal with that id, or null.
	/// </summary>
	public static SpecialDealConfig Get(int id)
	{
		foreach (SpecialDealConfig special in Main.gameConfig.specialDeals)
		{
			if (special.id == id)
				return special;
		}
		return null;
	}

	/// <summary>
	/// Matches by prefix in list order: the first deal whose productId the argument starts with is
	/// returned. For example, an argument "packA.v2" matches a deal with productId "packA".
	/// </summary>
	public static SpecialDealConfig Get(string productId)
	{
		foreach (SpecialDealConfig special in Main.gameConfig.specialDeals)
		{
			if (productId.StartsWith(special.productId))
				return special;
		}
		return null;
	}

	/// <summary>
	/// Returns the hudIcon string from the XML unchanged, without localization.
	/// </summary>
	public string GetSpecialDealHUDIcon()
	{
		return hudIcon;
	}
}
