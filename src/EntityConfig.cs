/*
 * Turns one entity's XML definition into an EntityConfig. GetByXml reads the id and display-name
 * attributes, then the Tag, IsoBody and Display components, and finally hands the EntityController
 * component to InitHelpers. InitHelpers creates a helper config object for each helper child
 * element it recognises. A helper field whose element is absent stays null, so a non-null field is
 * how code such as GetStoreId tells that the entity has that helper. GetManyByXml gathers parsed
 * entities into a dictionary keyed by tag, while the static Get reads from
 * Main.gameConfig.entities rather than from anything built here. Display names are not stored
 * resolved; each call goes through LocMgr.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
/// Holds plain public fields filled in by GetByXml and InitHelpers. Apart from the private
/// display-name fields, nothing here guards against later changes.
/// </summary>
public class EntityConfig
{
	/// <summary>
	/// Read from the node's "id" attribute; GetManyByXml uses it as the dictionary key, so it must
	/// be unique across the parsed list.
	/// </summary>
	public TagEnum tag;
	
	/// <summary>
	/// These four fields are private and only reach callers through GetDisplayName and
	/// GetDisplayNamePlural, which pass both the string and the ID to LocMgr.
	/// </summary>
	string displayName;
	int displayNameID; 
	string displayNamePlural;
	int displayNamePluralID;  

	/// <summary>
	/// Each of these stays null when the matching IsoBody or Display component is missing from the
	/// entity's XML.
	/// </summary>
	public IsoBodyConfig isoBodyConfig;
	public DisplayConfig displayConfig;

	/// <summary>
	/// Built from the tag elements of the component whose type attribute is Tag; left null when
	/// that selection returns null.
	/// </summary>
	public TagConfig tagConfig;

	//helper configs
	public TroopHelperConfig troopHelperConfig;
	/// <summary>
	/// Helper fields stay null unless InitHelpers finds the matching child element under the
	/// EntityController component. A null check is the way to ask whether an entity has a given
	/// helper.
	/// </summary>
	public TradeHelperConfig tradeHelperConfig;
	public GraveStoneHelperConfig graveStoneHelperConfig;
	public TollCollectorHelperConfig tollCollectorHelperConfig;
	public DonatedTroopsMarkerHelperConfig donatedTroopsMarkerHelperConfig;
	public MercenaryArmyMarkerHelperConfig mercenaryArmyMarkerHelperConfig;
	public TerraCottaArmyMarkerHelperConfig terraCottaArmyMarkerHelperConfig;
	public SummonArmyMarkerHelperConfig summonArmyMarkerHelperConfig;
	public ReinforcementHelperConfig reinforcementHelperConfig;
	public HuntableSpawnerHelperConfig huntableSpawnerHelperConfig;
	public DebrisSpawnerHelperConfig debrisSpawnerHelperConfig;
	public NationSelecterHelperConfig nationSelecterHelperConfig;
	public CoolGuyHelperConfig coolGuyHelperConfig;
	public MeleeFollowerHelperConfig meleeFollowerHelperConfig;
	public DefenderFactoryHelperConfig defenderFactoryHelperConfig;
	public GroupHelperConfig groupHelperConfig;
	public FaunaHelperConfig faunaHelperConfig;
	public PurchasedResourceHelperConfig purchasedResourceHelperConfig;
	public PurchasedCollectibleHelperConfig purchasedCollectibleHelperConfig;
	public TilesetHelperConfig tilesetHelperConfig;
	public GatherableHelperConfig gatherableHelperConfig;
	public DescriptionHelperConfig descriptionHelperConfig;
	public TroopFactoryHelperConfig troopFactoryHelperConfig;
	public SpellFactoryHelperConfig spellFactoryHelperConfig;
	public SpellResearchHelperConfig spellResearchHelperConfig;
	public RoadHelperConfig roadHelperConfig;
	public TollHelperConfig tollHelperConfig;
	public LibraryHelperConfig libraryHelperConfig;
	public HarvestHelperConfig harvestHelperConfig;
	public CitizenHomeHelperConfig citizenHomeHelperConfig;
	public CaravanHelperConfig caravanHelperConfig;
	public CaravanLootHelperConfig caravanLootHelperConfig;
	public UpgradeHelperConfig upgradeHelperConfig;
	public RoadUpgradeHelperConfig roadUpgradeHelperConfig;
	public BuildingHelperConfig buildingHelperConfig;
	public TownHallHelperConfig townHallHelperConfig;
	public ResourceContainerHelperConfig resourceContainerHelperConfig;
	public TradeGoodContainerHelperConfig tradeGoodContainerHelperConfig;
	public CannonHelperConfig cannonHelperConfig;
	public DoDamageAoEHelperConfig doDamageAoEHelperConfig;
	public RotatingShooterHelperConfig rotatingShooterHelperConfig;
	public AgeDisplayHelperConfig ageDisplayHelperConfig;
	public CitizenHelperConfig citizenHelperConfig;
	public DebrisHelperConfig debrisHelperConfig;
	public DecorationHelperConfig decorationHelperConfig;
	public GarrisonedDefenderHelperConfig garrisonedDefenderHelperConfig;
	public ExpansionHelperConfig expansionHelperConfig;
	public GoldMineHelperConfig goldMineHelperConfig;
	public GoodyHutHelperConfig goodyHutHelperConfig;
	public GoodyCampHelperConfig goodyCampHelperConfig;
	public HuntableHelperConfig huntableHelperConfig;
	public WonderHelperConfig wonderHelperConfig;
	public TrapHelperConfig trapHelperConfig;
	public ArmoryHelperConfig armoryHelperConfig;
	public WallHelperConfig wallHelperConfig;
	public GateHelperConfig gateHelperConfig;
	public TroopContainerHelperConfig troopContainerHelperConfig;
	public TerraCottaCampHelperConfig terraCottaCampHelperConfig;
	public TroopCampHelperConfig troopCampHelperConfig;
	public HealthBarHelperConfig healthBarHelperConfig;
	public EntityColorHelperConfig entityColorHelperConfig;
	public ReplaceOnBuiltHelperConfig replaceOnBuiltHelperConfig;
	public MultidropHelperConfig multidropHelperConfig;
	public DraggablePurchaseHelperConfig draggablePurchaseHelperConfig;
	public DraggablePlacementHelperConfig draggablePlacementHelperConfig;
	public StashableHelperConfig stashableHelperConfig;
	public ExpandSelectionHelperConfig expandSelectionHelperConfig;
	public EmissaryHelperConfig emissaryHelperConfig;
	public EmissaryGuardHelperConfig emissaryGuardHelperConfig;
	public DisplayCollectionHelperConfig displayCollectionHelperConfig;
	public ExpansionDisplayHelperConfig expansionDisplayHelperConfig;
	public TendHelperConfig tendHelperConfig;
	public BoostHelperConfig boostHelperConfig;
 	public FtueHelperConfig ftueHelperConfig;
	public RoadLootHelperConfig roadLootHelperConfig;
	public ShipmentHelperConfig shipmentHelperConfig;
	public AllianceGateHelperConfig allianceGateHelperConfig;
	public GeneralHelperConfig generalHelperConfig;
	public MongolGeneralHelperConfig mongolGeneralHelperConfig;
	public SpellMarkerHelperConfig spellMarkerHelperConfig;
	public DonatedDefendersHelperConfig donatedDefendersHelperConfig;
	public NextHelperConfig nextHelperConfig;
	public HealHelperConfig healHelperConfig;
	public DamageHelperConfig damageHelperConfig;
	public VaultHelperConfig vaultHelperConfig;
	public LeagueBoatHelperConfig leagueBoatHelperConfig;
	public LeagueDockHelperConfig leagueDockHelperConfig;
	public HiddenObjectHelperConfig hiddenObjectHelperConfig;
	public TroopZoneHelperConfig troopZoneHelperConfig;
	public SpecialDealHelperConfig specialDealHelperConfig;

	/// <summary>
	/// Looks the tag up in the game's global entity table, not in a dictionary produced by
	/// GetManyByXml.
	/// </summary>
	public static EntityConfig Get(TagEnum id)
	{
		return Main.gameConfig.entities[id];
	}

	/// <summary>
	/// Parses every node in order and keys the result by tag, using TagEnumComparer for key
	/// comparison.
	/// </summary>
	public static Dictionary<TagEnum, EntityConfig> GetManyByXml(XmlNodeList configs)
	{
		Dictionary<TagEnum, EntityConfig> ec = new Dictionary<TagEnum, EntityConfig>(TagEnumComparer.Instance);

		foreach (XmlNode n in configs)
		{
			EntityConfig entity = GetByXml(n);
			// Indexer assignment instead of Add means a repeated id does not throw. The later
			// node's config silently replaces the earlier one.
			ec[entity.tag] = entity;
		}

		return ec;
	}
	
	/// <summary>
	/// Hands both the stored string and its ID to LocMgr; which one wins is decided there, not
	/// here.
	/// </summary>
	public string GetDisplayName ()
	{
		return LocMgr.instance.Get(displayName, displayNameID);
	}
	
	public string GetDisplayNamePlural ()
	{
		return LocMgr.instance.Get(displayNamePlural, displayNamePluralID);
	}
	
	/// <summary>
	/// purchasedResourceHelperConfig is checked first, so an entity with both a purchased-resource
	/// and a special-deal helper reports the purchased-resource store id. With neither helper, the
	/// result is -1.
	/// </summary>
	public int GetStoreId()
	{
		if (purchasedResourceHelperConfig != null)
		{
			return purchasedResourceHelperConfig.GetStoreId();
		}
		else if (specialDealHelperConfig != null)
		{
			return specialDealHelperConfig.GetStoreId();
		}
		return -1;
	}
	
	/// <summary>
	/// Builds one EntityConfig from an entity node. The order matters: the tag is read before the
	/// display names, and helpers are read last. A node with no EntityController component gets a
	/// config whose helper fields are all null.
	/// </summary>
	public static EntityConfig GetByXml(XmlNode node)
	{
		EntityConfig config = new EntityConfig();

		//--- general info
		config.tag = Util.XmlTagEnumNoEdit(node, "id");

		// The tag's ToString() is passed as the fallback value, which is why the tag must be read
		// before this line. An entity with no displayName attribute falls back to its tag's name.
		config.displayName = Util.XmlString(node, "displayName",       config.tag.ToString()      );
		config.displayNameID = Util.XmlInt(node, "displayNameID"       );
		config.displayNamePlural = Util.XmlString(node, "displayNamePlural", config.tag.ToString()      );
		// The singular ID is passed as the fallback here, so it has to be read first. An entity
		// giving displayNameID but no displayNamePluralID uses the same ID for both forms.
		config.displayNamePluralID = Util.XmlInt(node, "displayNamePluralID", config.displayNameID        );

		//--- tags

		XmlNodeList tagNodes = node.SelectNodes("components/component[@type='Tag']/tags/tag");
		// When this selection is null, tagConfig is left null and only a debug log names the
		// entity; parsing carries on.
		if (tagNodes != null)
		{
			config.tagConfig = new TagConfig(tagNodes);
		}
		else
		{
			UnityEngine.Debug.Log("No tags: "+config.displayName);
		}

		//--- iso

		XmlNode isoBodyNode = node.SelectSingleNode("components/component[@type='IsoBody']");
		// The IsoBody node is selected a second time for the constructor; the check only decides
		// whether an IsoBodyConfig is created at all.
		if (isoBodyNode != null)
		{
			config.isoBodyConfig = new IsoBodyConfig(node.SelectSingleNode("components/component[@type='IsoBody']"));
		}

		//--- display

		XmlNode displayNode = node.SelectSingleNode("components/component[@type='Display']");
		// The same pattern as IsoBody: DisplayConfig exists only when a component of type Display
		// is present.
		if (displayNode != null)
		{
			config.displayConfig = new DisplayConfig(node.SelectSingleNode("components/component[@type='Display']"));
		}

		// Helper elements are looked up only as children of this component, not anywhere else in
		// the entity node.
		XmlNode entityNode = node.SelectSingleNode("components/component[@type='EntityController']");

		// Without an EntityController component, InitHelpers is skipped entirely and every helper
		// field keeps its null default.
		if (entityNode != null)
			InitHelpers(config, entityNode);

		return config;
	}

	/// <summary>
	/// helperNode[name] is the XmlNode indexer: it returns the first child element with that name,
	/// or null. Only that first element is used and any repeats are ignored. The checks are
	/// independent of each other, so their order does not matter. Some helpers are created with no
	/// arguments, where the element's presence alone is recorded; others receive the element so
	/// their constructor can read its contents.
	/// </summary>
	private static void InitHelpers(EntityConfig c, XmlNode helperNode)
	{
		// The element name is gravestoneHelper, with a lowercase s, while the field uses
		// GraveStone. A search by field name will not find the XML key.
		if (helperNode["gravestoneHelper"] != null)
		{
			c.graveStoneHelperConfig = new GraveStoneHelperConfig();
		}
		if (helperNode["tollCollectorHelper"] != null)
		{
			c.tollCollectorHelperConfig = new TollCollectorHelperConfig();
		}
		if (helperNode["donatedTroopsMarkerHelper"] != null)
		{
			c.donatedTroopsMarkerHelperConfig = new DonatedTroopsMarkerHelperConfig();
		}
		if (helperNode["mercenaryArmyMarkerHelper"] != null)
		{
			c.mercenaryArmyMarkerHelperConfig = new MercenaryArmyMarkerHelperConfig();
		}
		if (helperNode["terraCottaArmyMarkerHelper"] != null)
		{
			c.terraCottaArmyMarkerHelperConfig = new TerraCottaArmyMarkerHelperConfig();
		}
		if (helperNode["summonArmyMarkerHelper"] != null)
		{
			c.summonArmyMarkerHelperConfig = new SummonArmyMarkerHelperConfig();
		}
		if (helperNode["reinforcementHelper"] != null)
		{
			c.reinforcementHelperConfig = new ReinforcementHelperConfig();
		}
		if (helperNode["huntableSpawnerHelper"] != null)
		{
			// This constructor and the ones below that take an argument receive the helper element
			// itself, not the EntityController node.
			c.huntableSpawnerHelperConfig = new HuntableSpawnerHelperConfig(helperNode["huntableSpawnerHelper"]);
		}
		if (helperNode["debrisSpawnerHelper"] != null)
		{
			c.debrisSpawnerHelperConfig = new DebrisSpawnerHelperConfig(helperNode["debrisSpawnerHelper"]);
		}
		if (helperNode["nationSelecterHelper"] != null)
		{
			c.nationSelecterHelperConfig = new NationSelecterHelperConfig();
		}

		if (helperNode["defenderFactoryHelper"] != null)
		{
			// The helper element is read by its own config class; this method only checks that it
			// exists and passes it along.
			c.defenderFactoryHelperConfig = new DefenderFactoryHelperConfig(helperNode["defenderFactoryHelper"])	;
		}
		if (helperNode["groupHelper"] != null)
		{
			c.groupHelperConfig = new GroupHelperConfig(helperNode["groupHelper"]);
		}
		if (helperNode["tradeHelper"] != null)
		{
			c.tradeHelperConfig = new TradeHelperConfig(helperNode["tradeHelper"]);
		}
		if (helperNode["faunaHelper"] != null)
		{
			c.faunaHelperConfig = new FaunaHelperConfig();
		}
		if (helperNode["purchasedResourceHelper"] != null)
		{
			// This helper and specialDealHelper can both be present. GetStoreId then uses this
			// one.
			c.purchasedResourceHelperConfig = new PurchasedResourceHelperConfig(helperNode["purchasedResourceHelper"]);
		}
		// Any store id from this helper is only reported by GetStoreId when there is no
		// purchasedResourceHelper.
		if (helperNode["specialDealHelper"] != null)
		{
			c.specialDealHelperConfig = new SpecialDealHelperConfig(helperNode["specialDealHelper"]);
		}
		if (helperNode["purchasedCollectibleHelper"] != null)
		{
			c.purchasedCollectibleHelperConfig = new PurchasedCollectibleHelperConfig(helperNode["purchasedCollectibleHelper"]);
		}
		if (helperNode["tilesetHelper"] != null)
		{
			c.tilesetHelperConfig = new TilesetHelperConfig();
		}
		if (helperNode["gatherableHelper"] != null)
		{
			c.gatherableHelperConfig = new GatherableHelperConfig(helperNode["gatherableHelper"]);
		}
		if (helperNode["descriptionHelper"] != null)
		{
			c.descriptionHelperConfig = new DescriptionHelperConfig(helperNode["descriptionHelper"]);
		}
		if (helperNode["troopFactoryHelper"] != null)
		{
			c.troopFactoryHelperConfig = new TroopFactoryHelperConfig(helperNode["troopFactoryHelper"]);
		}
		if (helperNode["spellFactoryHelper"] != null)
		{
			c.spellFactoryHelperConfig = new SpellFactoryHelperConfig(helperNode["spellFactoryHelper"]);
		}
		if (helperNode["spellResearchHelper"] != null)
		{
			c.spellResearchHelperConfig = new SpellResearchHelperConfig();
		}
		if (helperNode["roadHelper"] != null)
		{
			c.roadHelperConfig = new RoadHelperConfig();
		}
		if (helperNode["tollHelper"] != null)
		{
			c.tollHelperConfig = new TollHelperConfig();
		}
		if (helperNode["libraryHelper"] != null)
		{
			c.libraryHelperConfig = new LibraryHelperConfig();
		}
		if (helperNode["harvestHelper"] != null)
		{
			// Receives the harvestHelper element, so its settings come from that element's own
			// attributes and children.
			c.harvestHelperConfig = new HarvestHelperConfig(helperNode["harvestHelper"]);
		}
		if (helperNode["citizenHomeHelper"] != null)
		{
			c.citizenHomeHelperConfig = new CitizenHomeHelperConfig();
		}
		if (helperNode["caravanHelper"] != null)
		{
			c.caravanHelperConfig = new CaravanHelperConfig();
		}
		if (helperNode["caravanLootHelper"] != null)
		{
			c.caravanLootHelperConfig = new CaravanLootHelperConfig();
		}
		if (helperNode["upgradeHelper"] != null)
		{
			c.upgradeHelperConfig = new UpgradeHelperConfig(helperNode["upgradeHelper"]);
		}
		if (helperNode["roadUpgradeHelper"] != null)
		{
			c.roadUpgradeHelperConfig = new RoadUpgradeHelperConfig();
		}
		if (helperNode["buildingHelper"] != null)
		{
			c.buildingHelperConfig = new BuildingHelperConfig(helperNode["buildingHelper"]);
		}
		if (helperNode["townHallHelper"] != null)
		{
			c.townHallHelperConfig = new TownHallHelperConfig();
		}
		if (helperNode["resourceContainerHelper"] != null)
		{
			c.resourceContainerHelperConfig = new ResourceContainerHelperConfig(helperNode["resourceContainerHelper"]);
		}
		if (helperNode["tradeGoodContainerHelper"] != null)
		{
			c.tradeGoodContainerHelperConfig = new TradeGoodContainerHelperConfig();
		}
		if (helperNode["cannonHelper"] != null)
		{
			c.cannonHelperConfig = new CannonHelperConfig(helperNode["cannonHelper"]);
		}
		if (helperNode["doDamageAoEHelper"] != null)
		{
			c.doDamageAoEHelperConfig = new DoDamageAoEHelperConfig(helperNode["doDamageAoEHelper"]);
		}
		if (helperNode["rotatingShooterHelper"] != null)
		{
			c.rotatingShooterHelperConfig = new RotatingShooterHelperConfig();
		}
		if (helperNode["ageDisplayHelper"] != null)
		{
			c.ageDisplayHelperConfig = new AgeDisplayHelperConfig(helperNode["ageDisplayHelper"]);
		}
		if (helperNode["citizenHelper"] != null)
		{
			c.citizenHelperConfig = new CitizenHelperConfig(helperNode["citizenHelper"]);
		}
		if (helperNode["debrisHelper"] != null)
		{
			c.debrisHelperConfig = new DebrisHelperConfig(helperNode["debrisHelper"]);
		}
		if (helperNode["decorationHelper"] != null)
		{
			c.decorationHelperConfig = new DecorationHelperConfig();
		}
		// The XML element is garrisonedHelper, while the field is garrisonedDefenderHelperConfig.
		// The key and the field must be renamed together.
		if (helperNode["garrisonedHelper"] != null)
		{
			c.garrisonedDefenderHelperConfig = new GarrisonedDefenderHelperConfig(helperNode["garrisonedHelper"]);
		}
		if (helperNode["expansionHelper"] != null)
		{
			c.expansionHelperConfig = new ExpansionHelperConfig();
		}
		if (helperNode["goldMineHelper"] != null)
		{
			c.goldMineHelperConfig = new GoldMineHelperConfig(helperNode["goldMineHelper"]);
		}
		if (helperNode["goodyHutHelper"] != null)
		{
			c.goodyHutHelperConfig = new GoodyHutHelperConfig(helperNode["goodyHutHelper"]);
		}
		if (helperNode["goodyCampHelper"] != null)
		{
			c.goodyCampHelperConfig = new GoodyCampHelperConfig(helperNode["goodyCampHelper"]);
		}
		if (helperNode["huntableHelper"] != null)
		{
			c.huntableHelperConfig = new HuntableHelperConfig(helperNode["huntableHelper"]);
		}
		if (helperNode["wonderHelper"] != null)
		{
			c.wonderHelperConfig = new WonderHelperConfig(helperNode["wonderHelper"]);
		}
		if (helperNode["trapHelper"] != null)
		{
			c.trapHelperConfig = new TrapHelperConfig(helperNode["trapHelper"]);
		}
		// Troop data is read from the troopHelper element here, even though its field is declared
		// first in the class.
		if (helperNode["troopHelper"] != null)
		{
			c.troopHelperConfig = new TroopHelperConfig(helperNode["troopHelper"]);
		}
		if (helperNode["armoryHelper"] != null)
		{
			c.armoryHelperConfig = new ArmoryHelperConfig(helperNode["armoryHelper"]);
		}
		if (helperNode["wallHelper"] != null)
		{
			c.wallHelperConfig = new WallHelperConfig();
		}
		if (helperNode["gateHelper"] != null)
		{
			c.gateHelperConfig = new GateHelperConfig();
		}
		if (helperNode["troopContainerHelper"] != null)
		{
			c.troopContainerHelperConfig = new TroopContainerHelperConfig();
		}
		if (helperNode["terraCottaCampHelper"] != null)
		{
			c.terraCottaCampHelperConfig = new TerraCottaCampHelperConfig();
		}
		if (helperNode["troopCampHelper"] != null)
		{
			c.troopCampHelperConfig = new TroopCampHelperConfig();
		}
		if (helperNode["healthBarHelper"] != null)
		{
			c.healthBarHelperConfig = new HealthBarHelperConfig();
		}
		if (helperNode["entityColorHelper"] != null)
		{
			c.entityColorHelperConfig = new EntityColorHelperConfig();
		}
		// Receives the replaceOnBuiltHelper element; how it is used is left to
		// ReplaceOnBuiltHelperConfig.
		if (helperNode["replaceOnBuiltHelper"] != null)
		{
			c.replaceOnBuiltHelperConfig = new ReplaceOnBuiltHelperConfig(helperNode["replaceOnBuiltHelper"]);
		}
		if (helperNode["multidropHelper"] != null)
		{
			c.multidropHelperConfig = new MultidropHelperConfig();
		}
		if (helperNode["draggablePurchaseHelper"] != null)
		{
			c.draggablePurchaseHelperConfig = new DraggablePurchaseHelperConfig();
		}
		if (helperNode["draggablePlacementHelper"] != null)
		{
			c.draggablePlacementHelperConfig = new DraggablePlacementHelperConfig();
		}
		if (helperNode["stashableHelper"] != null)
		{
			c.stashableHelperConfig = new StashableHelperConfig();
		}
		if (helperNode["expandSelectionHelper"] != null)
		{
			c.expandSelectionHelperConfig = new ExpandSelectionHelperConfig();
		}
		if (helperNode["emissaryHelper"] != null)
		{
			c.emissaryHelperConfig = new EmissaryHelperConfig(helperNode["emissaryHelper"]);
		}
		if (helperNode["emissaryGuardHelper"] != null)
		{
			c.emissaryGuardHelperConfig = new EmissaryGuardHelperConfig();
		}
		if (helperNode["displayCollectionHelper"] != null)
		{
			c.displayCollectionHelperConfig = new DisplayCollectionHelperConfig(helperNode["displayCollectionHelper"]);
		}
		if (helperNode["expansionDisplayHelper"] != null)
		{
			c.expansionDisplayHelperConfig = new ExpansionDisplayHelperConfig();
		}
		if (helperNode["tendHelper"] != null)
		{
			c.tendHelperConfig = new TendHelperConfig();
		}
		if (helperNode["boostHelper"] != null)
		{
			c.boostHelperConfig = new BoostHelperConfig(helperNode["boostHelper"]);
		}
		if (helperNode["ftueHelper"] != null)
		{
			// Receives the ftueHelper element itself, like the other helpers that carry settings.
			c.ftueHelperConfig = new FtueHelperConfig(helperNode["ftueHelper"]);
		}
		if (helperNode["roadLootHelper"] != null)
		{
			c.roadLootHelperConfig = new RoadLootHelperConfig();
		}
		if (helperNode["vaultHelper"] != null)
		{
			c.vaultHelperConfig = new VaultHelperConfig();
		}
		if (helperNode["shipmentHelper"] != null)
		{
			c.shipmentHelperConfig = new ShipmentHelperConfig(helperNode["shipmentHelper"]);
		}
		if (helperNode["allianceGateHelper"] != null)
		{
			c.allianceGateHelperConfig = new AllianceGateHelperConfig();
		}
		if (helperNode["generalHelper"] != null)
		{
			c.generalHelperConfig = new GeneralHelperConfig(helperNode["generalHelper"]);
		}
		if (helperNode["spellMarkerHelper"] != null)
		{
			c.spellMarkerHelperConfig = new SpellMarkerHelperConfig();
		}
		if (helperNode["donatedDefendersHelper"] != null)
		{
			c.donatedDefendersHelperConfig = new DonatedDefendersHelperConfig(helperNode["donatedDefendersHelper"]);
		}
		if (helperNode["nextHelper"] != null)
		{
			c.nextHelperConfig = new NextHelperConfig(helperNode["nextHelper"]);
		}
		if (helperNode["healHelper"] != null)
		{
			c.healHelperConfig = new HealHelperConfig();
		}
		if (helperNode["damageHelper"] != null)
		{
			c.damageHelperConfig = new DamageHelperConfig();
		}
		if (helperNode["hiddenObjectHelper"] != null)
		{
			c.hiddenObjectHelperConfig = new HiddenObjectHelperConfig();
		}
		// mongolGeneralHelper is checked separately from generalHelper, so an entity can have both
		// configs set.
		if (helperNode["mongolGeneralHelper"] != null)
		{
			c.mongolGeneralHelperConfig = new MongolGeneralHelperConfig(helperNode["mongolGeneralHelper"]);
		}
		if (helperNode["troopZoneHelper"] != null)
		{
			c.troopZoneHelperConfig = new TroopZoneHelperConfig(helperNode["troopZoneHelper"]);
		}
		// The two league helpers below are presence-only and carry no settings from the XML.
		if (helperNode["leagueBoatHelper"] != null)
		{
			c.leagueBoatHelperConfig = new LeagueBoatHelperConfig();
		}
		if (helperNode["leagueDockHelper"] != null)
		{
			c.leagueDockHelperConfig = new LeagueDockHelperConfig();
		}
	}
}
