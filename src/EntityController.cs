/*
 * Builds a game entity from its per-type config and then answers questions about it by delegating
 * to optional helper objects. InitOnceOnCreateNew looks up the config for the entity id and sets
 * up the Overlay component. It sets up the Display and IsoBody components and a Tag when their
 * config sections exist. It then creates one helper for each non-null helper section and runs a
 * fixed sequence of post-init calls once every helper exists. Most other methods check whether a
 * helper is present and forward to it, or return a neutral default such as false, 0, null or an
 * empty collection. The class also keeps its own state: a simulation flag, a list of tracked
 * particle effects, a nation override and a cached art set.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public partial class EntityController : MonoBehaviour {
	/// <summary>
	/// Starts at -1 until a caller assigns a value through uniqueId; the property stores whatever
	/// it is given with no range check.
	/// </summary>
	private int m_uniqueId = -1;
	public int uniqueId {
		get { return m_uniqueId; }
		set	{ m_uniqueId = value; }
	}
	/// <summary>
	/// Only Pause and OnWallDeath change this flag in the code shown: Pause(true) and OnWallDeath
	/// clear it, and Pause(false) sets it.
	/// </summary>
	public bool InSimulation { get; private set; }
	/// <summary>
	/// Static, so one counter starting at 50000 is shared by every EntityController rather than
	/// kept per instance.
	/// </summary>
	private static int m_awayUniqueId = 50000;

	public TagEnum entityId;
    public PlayerModel pm;
    public EventMgr eventMgr;
	public bool isInAnimationInterrupt = false;
	public bool attackMode = false;

	// Give us the ability to temporarily update bubble text
	private string m_bubbleTextMessage = null;
	public ParticleSystem m_currentTargetSystem;
	/// <summary>
	/// Null until SetCreatingFactory is called; GetCreatingFactory returns whatever was last
	/// stored, including null.
	/// </summary>
	private EntityController m_creatingFactory;
	private bool m_killedAudioFlag;
	/// <summary>
	/// ResetNumberOfPathingAttepts puts this back to 0, and GetNumberOfPathingAttempts reads it.
	/// </summary>
	private int m_numberOfPathingAttempts;


	/// <summary>
	/// Each helper field below stays null unless InitOnceOnCreateNew finds the matching section in
	/// the entity's config, so a non-null helper is how the class tells which abilities the entity
	/// has (IsWall, IsTroop, IsCitizenHome and the forwarding methods all test for null).
	/// </summary>
	protected UpgradeHelper m_upgrade = null;
	protected RoadUpgradeHelper m_roadUpgrade = null;
	protected BuildingHelper m_building = null;
	protected TownHallHelper m_townHall = null;
	/// <summary>
	/// Both stat holders are replaced with new, empty instances each time InitOnceOnCreateNew runs.
	/// </summary>
	public StatsHelper2 m_stats;
	public StatsHelper2 m_maxStats;
	private ResourceContainerHelper m_resourceContainer = null;
	private TradeGoodContainerHelper m_tradeGoodContainer = null;
	/// <summary>
	/// Unlike the other helpers, this one is not created during InitOnceOnCreateNew; it exists only
	/// after InitMarketDataHelper has been called.
	/// </summary>
	private MarketDataHelper m_marketData = null;
	protected CannonHelper m_cannon = null;
	protected DoDamageAoEHelper m_doDamageAoE = null;
	protected RotatingShooterHelper m_rotatingShooter = null;
	protected AgeDisplayHelper m_ageDisplay = null;
	protected CaravanHelper m_caravan = null;
	protected NextHelper m_next = null;
	protected CaravanLootHelper m_caravanLoot = null;
	protected CitizenHelper m_citizen = null;
	protected DebrisHelper m_debris = null;
	protected DecorationHelper m_decoration = null;
	protected ExpansionHelper m_expansion = null;
	protected GoodyHutHelper m_goodyHut = null;
	protected GoodyCampHelper m_goodyCamp = null;
	protected GoldMineHelper m_goldMine = null;
	protected HuntableHelper m_huntable = null;
	protected WonderHelper m_wonder = null;
	protected TrapHelper m_trap = null;
	protected GravestoneHelper m_gravestone = null;
	protected TroopHelper m_troop = null;
	protected ArmoryHelper m_armory = null;
	protected CitizenHomeHelper m_citizenHome = null;
	protected HarvestHelper m_harvest = null;
	protected LibraryHelper m_library = null;
	protected RoadHelper m_road = null;
	protected TollHelper m_toll = null;
	protected WallHelper m_wall = null;
	protected GateHelper m_gate = null;
	protected DescriptionHelper m_description = null;
	protected GatherableHelper m_gatherable = null;
	protected PurchasedResourceHelper m_purchasedResource = null;
	protected PurchasedCollectibleHelper m_purchasedCollectible = null;
	protected SpecialDealHelper m_specialDeal = null;
	protected FaunaHelper m_fauna = null;
	protected TroopContainerHelper m_troopContainer = null;
	/// <summary>
	/// Held as a model type but created from terraCottaCampHelperConfig in the same way as the
	/// helpers around it.
	/// </summary>
	protected TerraCottaCampModel m_terraCottaCamp = null;
	protected TroopFactoryHelper m_troopFactory = null;
	protected SpellFactoryHelper m_spellFactory = null;
	protected TroopCampHelper m_troopCamp = null;
	protected SpellResearchHelper m_spellResearch = null;
	protected TradeHelper m_trade = null;
	protected GroupHelper m_group = null;
	protected DefenderFactoryHelper m_defenderFactory = null;
	protected GarrisonedDefenderHelper m_garrisonedDefender = null;
	protected NationSelecterHelper m_nationSelecter = null;
	protected SelectedInfoHelper m_selectedInfo = null;
	protected HealthBarHelper m_healthBar = null;
	protected EntityColorHelper m_entityColor = null;
	protected ReplaceOnBuiltHelper m_replaceOnBuilt = null;
	protected HuntableSpawnerHelper m_huntableSpawner = null;
	protected DebrisSpawnerHelper m_debrisSpawner = null;
	protected TollCollectorHelper m_tollCollector = null;
	protected MultidropHelper m_multidrop = null;
	protected DraggablePurchaseHelper m_draggablePurchase = null;
	protected DraggablePlacementHelper m_draggablePlacement = null;
	protected StashableHelper m_stashable = null;
	protected ExpandSelectionHelper m_expandSelection = null;
	protected EmissaryHelper m_emissary = null;
	protected LeagueBoatHelper m_leagueBoat = null;
	protected LeagueDockHelper m_leagueDock = null;
	protected EmissaryGuardHelper m_emissaryGuard = null;
	protected DonatedTroopsMarkerHelper m_donatedTroopsMarker = null;
	protected MercenaryArmyMarkerHelper m_mercenaryArmyMarker = null;
	protected TerraCottaArmyMarkerHelper m_terraCottaArmyMarker = null;
	protected SummonArmyMarkerHelper m_summonArmyMarker = null;
	protected ReinforcementHelper m_reinforcements = null;
	protected TendHelper m_tend = null;
	protected BoostHelper m_boost = null;
	protected TilesetHelper m_tileset = null;
	protected FTUEHelper m_ftue = null;
	protected RoadLootHelper m_roadLoot = null;
	protected VaultHelper m_vault = null;
	protected ShipmentHelper m_shipment = null;
	protected AllianceGateHelper m_allianceGate = null;
	protected GeneralHelper m_general = null;
	protected SpellMarkerHelper m_spellMarker = null;
	protected DonatedDefendersHelper m_donatedDefenders = null;
	protected HealHelper m_heal = null;
	protected DamageHelper m_damage = null;
	protected ExpansionDisplayHelper m_expansionDisplay = null;
	protected HiddenObjectHelper m_hiddenObject = null;
	protected MongolGeneralHelper m_mongolGeneral = null;
	protected TroopZoneHelper m_troopZone = null;

	/// <summary>
	/// Both stay null unless the config has an isoBody or display section, in which case they are
	/// fetched from components already on this GameObject.
	/// </summary>
	public IsoBody isobody = null;
	public Display display = null;
	private Tag m_tag = null;
	private Overlay m_overlay;
	private GroupChild m_groupChild;

	/// <summary>
	/// Filled by InitOnceOnCreateNew from EntityConfig.Get(entityId); GetStoreId reads it, so that
	/// call needs initialization to have run first.
	/// </summary>
	public EntityConfig c;
	private int m_towerTroopLevel = 1;
	public TagEnum currentDisplayAction;
	/// <summary>
	/// Works as a multiset: the same effect name may appear several times, and NumParticlesTracked
	/// counts the copies.
	/// </summary>
	private List<TagEnum> m_particleEffectsTracking;

	/// <summary>
	/// Used by GetNation only while m_isNationOverriden is true; until OverrideNation is called the
	/// player model's nation is used instead.
	/// </summary>
	private TagEnum m_nationOverride = TagEnum.DEFAULT;
	private bool m_isNationOverriden = false;
	/// <summary>
	/// TagEnum.NULL here means no art set has been cached yet; GetArtset fills it and
	/// InvalidateCachedArtset clears it back to NULL.
	/// </summary>
	private TagEnum m_cachedArtset;
	private bool m_fireBubbleText;
	private bool m_buildingRegenerating;
	private GameObject m_targetedParticle;
	private GameObject m_targetedParticleContainer;
	private GameObject m_particle;
	private bool m_hasInitRangeRadius;
	private float m_tradeGoodThreshold;
	private float m_lastResourceStolenParticleTime = 0;
	private TagEnum m_lastResourceStolenParticleType = TagEnum.NULL;
	private float m_amountStolenParticleCounter = 0;
	private bool m_reenableOverlay;
	/// <summary>
	/// Static, so setting it affects every entity rather than one instance.
	/// </summary>
	public static bool m_scheduleMapEditorFTUE = false;

	/// <summary>
	/// Sets up a freshly created entity in one pass. The GameObject must already carry an Overlay
	/// component, because its init runs without any check. It must also carry Display and IsoBody
	/// components whenever the config has those sections, since GetComponent is used directly. All
	/// helpers are constructed first, and only then do the post-init calls run, so a helper's own
	/// initialization can reach sibling helpers through this controller. Calling it again would
	/// build new helper instances and drop the old ones.
	/// </summary>
	public void InitOnceOnCreateNew(TagEnum entityId) {
		this.entityId = entityId;
		c = EntityConfig.Get(entityId);
		// Renames the Unity GameObject after the entity id so it can be found by type in the scene
		// hierarchy.
		name = entityId.ToString();

		// Runs before the display and iso body are set up, and regardless of config, so every
		// entity needs an Overlay component.
		GetComponent<Overlay> ().InitOnceOnCreateNew (this);
		if(c.displayConfig!=null) {
			display = GetComponent<Display>();
			display.InitOnceOnCreateNew (this);
		}
		if(c.isoBodyConfig!=null) {
			isobody = GetComponent<IsoBody>();
			isobody.InitOnceOnCreateNew(this);
		}
		if(c.tagConfig!=null) {
			m_tag = new Tag(this);
		}
				
		// The selection info helper and group child are created for every entity, whatever its
		// config contains.
		m_selectedInfo = new SelectedInfoHelper(this);
		m_groupChild = new GroupChild ();

		m_overlay = GetComponent<Overlay>();

		m_stats = new StatsHelper2();
		m_maxStats = new StatsHelper2();

		// Starts empty on each initialization, so any particle tracking from before is discarded.
		m_particleEffectsTracking = new List<TagEnum> ();

		// Each helper receives this controller so it can read the config and call back into the
		// entity and its other helpers.
		if (c.graveStoneHelperConfig != null) {
			m_gravestone = new GravestoneHelper(this);
		}
		if (c.tollCollectorHelperConfig != null) {
			m_tollCollector = new TollCollectorHelper(this);
		}
		if (c.donatedTroopsMarkerHelperConfig != null) {
			m_donatedTroopsMarker = new DonatedTroopsMarkerHelper(this);
		}
		if (c.mercenaryArmyMarkerHelperConfig != null) {
			m_mercenaryArmyMarker = new MercenaryArmyMarkerHelper(this);
		}
		if (c.terraCottaArmyMarkerHelperConfig != null) {
			m_terraCottaArmyMarker = new TerraCottaArmyMarkerHelper(this);
		}
		if (c.summonArmyMarkerHelperConfig != null) {
			m_summonArmyMarker = new SummonArmyMarkerHelper(this);
		}
		if (c.reinforcementHelperConfig != null) {
			m_reinforcements = new ReinforcementHelper(this);
		}
		if (c.huntableSpawnerHelperConfig != null) {
			m_huntableSpawner = new HuntableSpawnerHelper(this);
		}
		if (c.debrisSpawnerHelperConfig != null) {
			m_debrisSpawner = new DebrisSpawnerHelper(this);
		}
		if (c.nationSelecterHelperConfig != null) {
			m_nationSelecter = new NationSelecterHelper(this);
		}
		if (c.defenderFactoryHelperConfig != null) {
			m_defenderFactory = new DefenderFactoryHelper (this);
		}
		if (c.groupHelperConfig != null) {
			m_group = new GroupHelper(this);
		}
		if(c.tradeHelperConfig != null) {
			m_trade = new TradeHelper(this);
		}
		if(c.faunaHelperConfig != null) {
			m_fauna = new FaunaHelper(this);
		}
		if(c.purchasedResourceHelperConfig != null) {
			m_purchasedResource = new PurchasedResourceHelper(this);
		}
		if(c.purchasedCollectibleHelperConfig != null) {
			m_purchasedCollectible = new PurchasedCollectibleHelper(this);
		}
		if(c.specialDealHelperConfig != null) {
			m_specialDeal = new SpecialDealHelper(this);
		}
		if(c.tilesetHelperConfig != null) {
			m_tileset = new TilesetHelper(this);
		}
		if(c.gatherableHelperConfig != null) {
			m_gatherable = new GatherableHelper(this);
		}
		if (c.descriptionHelperConfig != null) {
			m_description = new DescriptionHelper(this);
		}
		if(c.troopFactoryHelperConfig != null) {
			m_troopFactory = new TroopFactoryHelper(this);
		}
		if (c.spellFactoryHelperConfig != null) {
			m_spellFactory = new SpellFactoryHelper(this);
		}
		if(c.spellResearchHelperConfig != null) {
			m_spellResearch = new SpellResearchHelper(this);
		}
		if(c.roadHelperConfig != null) {
			m_road = new RoadHelper(this);
		}
		if(c.tollHelperConfig != null) {
			m_toll = new TollHelper(this);
		}
		if(c.libraryHelperConfig != null) {
			m_library = new LibraryHelper(this);
		}
		if (c.harvestHelperConfig != null) {
			m_harvest = new HarvestHelper (this);
		}
		if(c.citizenHomeHelperConfig != null) {
			m_citizenHome = new CitizenHomeHelper(this);
		}
		if(c.caravanHelperConfig != null) {
			m_caravan = new CaravanHelper(this);
		}
		if(c.caravanLootHelperConfig != null) {
			m_caravanLoot = new CaravanLootHelper(this);
		}
		if(c.upgradeHelperConfig != null) {
			m_upgrade = new UpgradeHelper(this);
		}
		if(c.roadUpgradeHelperConfig != null) {
			m_roadUpgrade = new RoadUpgradeHelper(this);
		}
		if(c.buildingHelperConfig != null) {
			m_building = new BuildingHelper(this);
		}
		if(c.townHallHelperConfig != null) {
			m_townHall = new TownHallHelper(this);
		}
		if(c.resourceContainerHelperConfig != null) {
			m_resourceContainer = new ResourceContainerHelper(this);
		}
		if(c.tradeGoodContainerHelperConfig != null) {
			m_tradeGoodContainer = new TradeGoodContainerHelper(this);
		}
		if(c.cannonHelperConfig != null) {
			m_cannon = new CannonHelper (this);
		}
		if(c.doDamageAoEHelperConfig != null) {
			m_doDamageAoE = new DoDamageAoEHelper (this);
		}
		if(c.rotatingShooterHelperConfig != null) {
			m_rotatingShooter = new RotatingShooterHelper (this);
		}
		if(c.ageDisplayHelperConfig != null) {
			m_ageDisplay = new AgeDisplayHelper (this);
		}
		if(c.citizenHelperConfig != null) {
			m_citizen = new CitizenHelper(this);
		}
		if(c.debrisHelperConfig != null) {
			m_debris = new DebrisHelper(this);
		}
		if(c.decorationHelperConfig != null) {
			m_decoration = new DecorationHelper(this);
		}
		if(c.garrisonedDefenderHelperConfig != null) {
			m_garrisonedDefender = new GarrisonedDefenderHelper (this);
		}
		if(c.expansionHelperConfig != null) {
			m_expansion = new ExpansionHelper(this);
		}
		if(c.goldMineHelperConfig != null) {
			m_goldMine = new GoldMineHelper(this);
		}
		if(c.goodyHutHelperConfig != null) {
			m_goodyHut = new GoodyHutHelper(this);
		}
		if(c.goodyCampHelperConfig != null) {
			m_goodyCamp = new GoodyCampHelper(this);
		}
		if(c.huntableHelperConfig != null) {
			m_huntable = new HuntableHelper(this);
		}
		if(c.wonderHelperConfig != null) {
			m_wonder = new WonderHelper(this);
		}
		if(c.trapHelperConfig != null) {
			m_trap = new TrapHelper(this);
		}
		if(c.troopHelperConfig != null) {
			m_troop = new TroopHelper(this);
		}
		if (c.armoryHelperConfig != null) {
			m_armory = new ArmoryHelper(this);
		}
		if (c.wallHelperConfig != null) {
			m_wall = new WallHelper(this);
		}
		if (c.gateHelperConfig != null) {
			m_gate = new GateHelper(this);
		}
		if(c.troopContainerHelperConfig != null) {
			m_troopContainer = new TroopContainerHelper(this);
		}
		if (c.terraCottaCampHelperConfig != null) {
			m_terraCottaCamp = new TerraCottaCampModel(this);
		}

		if (c.troopCampHelperConfig != null) {
			m_troopCamp = new TroopCampHelper (this);
		}
		if(c.healthBarHelperConfig!=null) {
			m_healthBar = new HealthBarHelper(this);
		}
		if(c.entityColorHelperConfig!=null) {
			m_entityColor = new EntityColorHelper (this);
		}
		if(c.replaceOnBuiltHelperConfig!=null) {
			m_replaceOnBuilt = new ReplaceOnBuiltHelper(this);
		}
		
		if(c.multidropHelperConfig!=null) {
			m_multidrop = new MultidropHelper(this);
		}
		if(c.draggablePurchaseHelperConfig != null) {
			m_draggablePurchase = new DraggablePurchaseHelper(this);
		}
		if(c.draggablePlacementHelperConfig != null) {
			m_draggablePlacement = new DraggablePlacementHelper(this);
		}
		if(c.stashableHelperConfig != null) {
			m_stashable = new StashableHelper(this);
		}

		if (c.expandSelectionHelperConfig != null) {
			m_expandSelection = new ExpandSelectionHelper (this);
		}
		if(c.emissaryHelperConfig != null) {
			m_emissary = new EmissaryHelper(this);
		}
		if(c.emissaryGuardHelperConfig != null) {
			m_emissaryGuard = new EmissaryGuardHelper(this);
		}
		if(c.tendHelperConfig != null) {
			m_tend = new TendHelper(this);
		}
		if(c.boostHelperConfig != null) {
			m_boost = new BoostHelper(this);
		}
		if(c.ftueHelperConfig != null) {
			m_ftue = new FTUEHelper(this);
		}
		if(c.roadLootHelperConfig != null) {
			m_roadLoot = new RoadLootHelper();
		}
		if(c.vaultHelperConfig != null) {
			m_vault = new VaultHelper(this);
		}
		if(c.shipmentHelperConfig != null) {
			m_shipment = new ShipmentHelper(this);
		}
		if(c.allianceGateHelperConfig != null) {
			m_allianceGate = new AllianceGateHelper(this);
		}
		if(c.generalHelperConfig != null) {
			m_general = new GeneralHelper(this);
		}
		if(c.spellMarkerHelperConfig != null) {
			m_spellMarker = new SpellMarkerHelper(this);
		}
		if(c.donatedDefendersHelperConfig != null) {
			m_donatedDefenders = new DonatedDefendersHelper(this);
		}
		if(c.nextHelperConfig != null) {
			m_next = new NextHelper(this);
		}
		if(c.healHelperConfig != null) {
			m_heal = new HealHelper(this);
		}
		if(c.damageHelperConfig != null) {
			m_damage = new DamageHelper(this);
		}
		if(c.expansionDisplayHelperConfig != null) {
			m_expansionDisplay = new ExpansionDisplayHelper(this);
		}
		if(c.leagueBoatHelperConfig != null) {
			m_leagueBoat = new LeagueBoatHelper(this);
		}
		if(c.leagueDockHelperConfig != null) {
			m_leagueDock = new LeagueDockHelper(this);
		}
		if(c.hiddenObjectHelperConfig != null) {
			m_hiddenObject = new HiddenObjectHelper(this);
		}
		if(c.mongolGeneralHelperConfig != null) {
			m_mongolGeneral = new MongolGeneralHelper(this);
		}
		if(c.troopZoneHelperConfig != null) {
			m_troopZone = new TroopZoneHelper(this);
		}
				
		// Post-Init actions
		if(m_armory!=null)  m_armory.InitOnceOnCreateNew();
		// Only some helpers take part in this second phase; for example the road, wall and gate
		// helpers are constructed above but get no post-init call here. The order is fixed, and
		// dependencies such as the trap one noted below rely on it, so keep relative positions
		// when inserting a new call.
		if(m_troop!=null)   m_troop.InitOnceOnCreateNew ();
		if(m_cannon!=null)   m_cannon.InitOnceOnCreateNew ();
		if(m_upgrade!=null) m_upgrade.InitOnceOnCreateNew ();
		if(m_building!=null) m_building.InitOnceOnCreateNew ();
		if(m_caravan!=null) m_caravan.InitOnceOnCreateNew ();
		if(m_citizen!=null) m_citizen.InitOnceOnCreateNew ();
		if(m_debris!=null) m_debris.InitOnceOnCreateNew ();
		if(m_goldMine!=null) m_goldMine.InitOnceOnCreateNew ();
		if(m_goodyHut!=null) m_goodyHut.InitOnceOnCreateNew ();
		if(m_goodyCamp!=null) m_goodyCamp.InitOnceOnCreateNew ();
		if(m_trap!=null) m_trap.InitOnceOnCreateNew(); // must be after building
		if(m_library!=null)m_library.InitOnceOnCreateNew ();
		if(m_troopFactory!=null)m_troopFactory.InitOnceOnCreateNew ();
		if(m_spellFactory!=null)m_spellFactory.InitOnceOnCreateNew ();
		if(m_gatherable!=null) m_gatherable.InitOnceOnCreateNew ();
		if(m_fauna!=null) m_fauna.InitOnceOnCreateNew ();
		if(m_defenderFactory != null) m_defenderFactory.InitOnceOnCreateNew ();
		if(m_nationSelecter!=null) m_nationSelecter.InitOnceOnCreateNew ();
		if(m_replaceOnBuilt!=null) m_replaceOnBuilt.InitOnceOnCreateNew ();
		if(m_huntable!=null) m_huntable.InitOnceOnCreateNew();
		if(m_expansion!=null) m_expansion.InitOnceOnCreateNew();
		if(m_wonder!=null) m_wonder.InitOnceOnCreateNew ();
		if(m_rotatingShooter!=null) m_rotatingShooter.InitOnceOnCreateNew ();
		if(m_trade!=null) m_trade.InitOnceOnCreateNew ();
		if(m_resourceContainer!=null) m_resourceContainer.InitOnceOnCreateNew ();
		if(m_emissary!=null) m_emissary.InitOnceOnCreateNew();
		if(m_emissaryGuard!=null) m_emissaryGuard.InitOnceOnCreateNew();
		if(m_spellResearch!=null) m_spellResearch.InitOnceOnCreateNew();
		if(m_boost!=null) m_boost.InitOnceOnCreateNew ();
		if(m_harvest!=null) m_harvest.InitOnceOnCreateNew ();
		if(m_tollCollector!=null) m_tollCollector.InitOnceOnCreateNew();
		if(m_caravanLoot != null) m_caravanLoot.InitOnceOnCreateNew();
		if(m_ftue!=null) m_ftue.InitOnceOnCreateNew();
		if(m_shipment!=null) m_shipment.InitOnceOnCreateNew ();
		if(m_general!=null) m_general.InitOnceOnCreateNew();
		if(m_spellMarker!=null) m_spellMarker.InitOnceOnCreateNew ();
		if(m_donatedDefenders!=null) m_donatedDefenders.InitOnceOnCreateNew ();
		if(m_townHall!=null) m_townHall.InitOnceOnCreateNew ();
		if(m_heal!=null) m_heal.InitOnceOnCreateNew ();
		if(m_tradeGoodContainer!=null) m_tradeGoodContainer.InitOnceOnCreateNew ();
		if(m_mongolGeneral!=null) m_mongolGeneral.InitOnceOnCreateNew ();
		if(m_leagueBoat!=null) m_leagueBoat.InitOnceOnCreateNew ();
		if(m_leagueDock!=null) m_leagueDock.InitOnceOnCreateNew ();
	}

	/// <summary>
	/// Adds an entry even if the name is already present, so each track call should be paired with
	/// one untrack call.
	/// </summary>
	public void TrackParticleEffect(TagEnum particleName)
	{
		m_particleEffectsTracking.Add (particleName);
	}

	public void UntrackParticleEffect(TagEnum particleName)
	{
		// List.Remove deletes only the first matching entry and does nothing if the name is
		// absent. For example, after tracking A twice and untracking it once, one A remains.
		m_particleEffectsTracking.Remove (particleName);
	}

	/// <summary>
	/// Counts matches with a linear scan. For example, after tracking A, A and B,
	/// NumParticlesTracked(A) returns 2 and TotalParticlesTracked returns 3.
	/// </summary>
	public int NumParticlesTracked(TagEnum particleName)
	{
		int count = 0;
		foreach(TagEnum particle in m_particleEffectsTracking) {
			if (particle == particleName)
				++count;
		}
		return count;
	}

	public int TotalParticlesTracked()
	{
		// Counts every tracked entry, duplicates included, across all effect names.
		return m_particleEffectsTracking.Count;
	}

	public TroopHelper GetTroopHelper()
	{
		return m_troop;
	}

	public DefenderFactoryHelper GetDefenderFactoryHelper()
	{
		return m_defenderFactory;
	}

	/// <summary>
	/// Forwarded only when this entity is a defender factory; on any other entity the call is
	/// silently ignored.
	/// </summary>
	public void OnDefenderDeath(EntityController defender)
	{
		if (m_defenderFactory != null)
			m_defenderFactory.OnDefenderDeath(defender);
	}

	public void SetCreatingFactory(EntityController creatingFactory)
	{
		m_creatingFactory = creatingFactory;
	}

	public EntityController GetCreatingFactory()
	{
		return m_creatingFactory;
	}

	/// <summary>
	/// Each call builds a new market data helper and replaces the previous one, then applies the
	/// given upgrade config to it.
	/// </summary>
	public void InitMarketDataHelper(UpgradeConfig uc)
	{
		m_marketData = new MarketDataHelper();
		m_marketData.SetConfig( uc );
	}

	public int GetStoreId()
	{
		return c.GetStoreId();
	}

	public void DoDebug()
	{
		if(m_troopFactory!=null)
			m_troopFactory.DoDebug();
	}

	public void OnObjectTap(EntityController ec)
	{
	}

	/// <summary>
	/// Terrain taps matter only to entities with a fauna helper; others ignore them.
	/// </summary>
	public void OnTerrainTap(Vector3 isoPoint)
	{
		if(m_fauna!=null)
			m_fauna.OnTerrainTap(isoPoint);
	}

	public void OpenGate(bool onOff)
	{
		if (m_gate != null)
			m_gate.OpenGate(onOff);
	}

	/// <summary>
	/// Updates every tile helper the entity has, not just the first one found. The road and wall
	/// helpers receive false, and the gate helper takes no argument.
	/// </summary>
	public void UpdateAllAdjacentTiles()
	{
		if (m_road != null)
			m_road.UpdateAllAdjacentTiles(false);
		if (m_wall != null)
			m_wall.UpdateAllAdjacentTiles(false);
		if (m_gate != null)
			m_gate.UpdateAllAdjacentTiles();

	}

	/// <summary>
	/// Gates count as walls here, so IsWall is true for an entity with either helper; use IsGate to
	/// tell them apart.
	/// </summary>
	public bool IsWall()
	{
		if (m_wall != null || m_gate != null)
			return true;
		else
			return false;
	}

	/// <summary>
	/// The wall helper is checked first, so if an entity had both helpers its wall type would come
	/// from the wall helper. Entities with neither return WallType.NONE.
	/// </summary>
	public WallType GetWallType()
	{
		if (m_wall != null)
			return m_wall.GetWallType();
		if (m_gate != null)
			return m_gate.GetWallType();

		return WallType.NONE;
	}

	/// <summary>
	/// Returns false for gate-only entities, since only the wall helper is consulted;
	/// IsGatePlacementAllowed covers gates.
	/// </summary>
	public bool IsWallPlacementAllowed()
	{
		if (m_wall != null)
			return m_wall.PlacementAllowed();
		return false;
	}
	
	public bool IsGate()
	{
		if (m_gate != null)
			return true;
		else
			return false;
	}

	/// <summary>
	/// A non-gate entity always reports closed (false).
	/// </summary>
	public bool IsGateOpen()
	{
		if (m_gate != null)
			return m_gate.IsGateOpen();
		return false;
	}

	public bool IsGatePlacementAllowed()
	{
		if (m_gate != null)
			return m_gate.PlacementAllowed();
		return false;
	}

	public bool IsCitizenHome()
	{
		if (m_citizenHome != null)
			return true;
		else
			return false;
	}
	
	/// <summary>
	/// Non-homes report 0 citizens instead of failing.
	/// </summary>
	public int NumCitizens()
	{
		if (m_citizenHome != null)
			return m_citizenHome.NumCitizens();
		else
			return 0;
	}

	/// <summary>
	/// Returns null rather than an empty list when the entity is not a citizen home, so callers
	/// must null-check before iterating.
	/// </summary>
	public List<EntityController> GetCitizens()
	{
		if (m_citizenHome != null)
			return m_citizenHome.GetCitizens();
		else
			return null;
	}


	/// <summary>
	/// True only when the entity carries the storage tag and its resource container lists statName
	/// among its resource types; entities without the storage tag return false without consulting
	/// the container.
	/// </summary>
	public bool IsPlayerStatContainer(TagEnum statName)
	{
		bool retVal = false;
		if(m_tag.HasTag(TagEnum.storage)) {
			retVal = m_resourceContainer.GetResourceTypes().Contains(statName);
		}
		return retVal;
	}

	/// <summary>
	/// No method here clears the override, so once set, GetNation keeps returning this nation
	/// instead of the player model's.
	/// </summary>
	public void OverrideNation(TagEnum nation)
	{
		m_isNationOverriden = true;
		m_nationOverride = nation;
	}

	/// <summary>
	/// Falls back to the player model when no override has been set, so pm must be assigned by
	/// then.
	/// </summary>
	public TagEnum GetNation()
	{
		if (m_isNationOverriden)
			return m_nationOverride;

		return pm.GetNation();
	}

	/// <summary>
	/// ORs together the upgrade helper's answer and the age display config's nationSpecific flag;
	/// either one being true makes the entity nation specific, and an entity with neither helper
	/// returns false.
	/// </summary>
	public bool IsNationSpecific()
	{
		bool retVal = false;
		if(m_upgrade!=null) retVal |= m_upgrade.IsNationSpecific();
		
		// Display Helpers
		if(m_ageDisplay!=null) retVal |= m_ageDisplay.Config().nationSpecific;
		
		return retVal;
	}
	
	/// <summary>
	/// Equivalent to checking whether an upgrade helper exists; the |= only ever ORs in true.
	/// </summary>
	public bool IsUpgradable()
	{
		bool retVal = false;
		
		if(m_upgrade!=null) retVal |= true;

		return retVal;
	}

	public void ReportAttackerDeath(Vector3 position)
	{
	}

	// if an upgrade config exists, returns the current amount defined by the config of the given attribName
	// else returns 0
	public int GetCurrentLevelAmount(TagEnum attribName) {
		if (m_upgrade != null)
			return m_upgrade.GetCurrentLevelAmount (attribName);
		return 0;
	}
	/// <summary>
	/// if an upgrade config exists, returns the amount for the next level of the given attribName, Also,
	/// 			if the building is at the max level, it will return the value of the max level.
	/// else returns 0
	/// </summary>
	/// <returns>The next level amount.</returns>
	/// <param name="attribName">Attrib name.</param>
	public int GetNextLevelAmount(TagEnum attribName) {
		if (m_upgrade != null)
			return m_upgrade.GetNextLevelAmount (attribName);
		return 0;
	}

	/// <summary>
	/// if an upgrade config exists, returns the amount for the highest level of the given attribName
	/// else returns 0
	/// </summary>
	/// <returns>The max level amount.</returns>
	/// <param name="attribName">Attrib name.</param>
	public int GetMaxLevelAmount(TagEnum attribName) {
		if (m_upgrade != null)
			return m_upgrade.GetMaxLevelAmount (attribName);
		return 0;
	}

	/// <summary>
	/// if an upgrade config exists, returns all quantity differences from the CURRENT level to the provided level
	/// else if no upgradeconfig, returns an empty dictionary
	/// </summary>
	/// <returns>The quantity increases.</returns>
	/// <param name="level">Level.</param>
	public Dictionary<TagEnum, int> GetQuantityIncreases(int level) {
		if (m_upgrade != null)
			return m_upgrade.GetQuantityIncreases (level);
		return new Dictionary<TagEnum, int>();
	}
	/// <summary>
	/// if an upgrade config exists, returns all new troops from the given level
	/// else returns an empty dictionary.
	/// </summary>
	/// <returns>The quantity increases.</returns>
	/// <param name="level">Level.</param>
	public Dictionary<TagEnum, int> GetNewTroops(int level) {
		if (m_upgrade != null)
			return m_upgrade.GetNewTroops (level);
		return new Dictionary<TagEnum, int>();
	}
	
	/// <summary>
	/// if an upgrade config exists, returns the list of TagEnums that represent the new artifacts unlocked
	///		at the given level
	/// else returns an empty list
	/// </summary>
	/// <param name="level">Level.</param>
	public List<TagEnum> GetUnlocks(int level) {
		if (m_upgrade != null)
			return m_upgrade.GetUnlocks(level);
		return new List<TagEnum>();
	}

	/// <summary>
	/// if an upgrade config exists, returns the list of TagEnums that represent the new level caps that will be
	/// 	reached. Ie: stamina level 15
	/// else returns empty dictionary
	/// </summary>
	/// <param name="level">Level.</param>
	public Dictionary<TagEnum, int> GetLevelCapIncreases(int level) {
		if (m_upgrade != null)
			return m_upgrade.GetLevelCapIncreases (level);
		return new Dictionary<TagEnum, int>();
	}

	/// <summary>
	/// if this entity has a trade helper, checks to see if it unlocks recipes at the given level and returns
	/// 	the recipe names as a list
	/// else returns empty list
	/// </summary>
	/// <returns>The recipe unlocks.</returns>
	/// <param name="level">Level.</param>
	public List<string> GetRecipeUnlocks(int level) {
		if (m_trade != null)
			return m_trade.GetRecipeUnlocks (level);
		return new List<string>();
	}

	/// <summary>
	/// Entities without a library helper return a new empty list, so callers can iterate the result
	/// without a null check.
	/// </summary>
	public List<string> GetTechUnlocks(int level) {
		if (m_library != null)
			return m_library.GetTechUnlocks (level);
		return new List<string>();
	}

	/// <summary>
	/// Without a library helper this returns a newly constructed TechConfig rather than null, so a
	/// missing tech looks like a default config to the caller.
	/// </summary>
	public TechConfig GetTech(string techName) {
		if (m_library != null)
					return m_library.GetTech (techName);
		return new TechConfig();
	}
	
	// if an upgrade config exists, returns the highest level possible for this upgradeable
	// else returns 0
	public int GetMaxLevel() {
		if (m_upgrade != null)
			return m_upgrade.GetMaxLevel ();
		return 0;
	}

	/// <summary>
	/// True exactly when the config gave this entity a troop helper; the troop-forwarding methods
	/// below return null or false for non-troops.
	/// </summary>
	public bool IsTroop()
	{
		if (m_troop != null)
			return true;
		else
			return false;
	}	

	/// <summary>
	/// Pause(true) takes the entity out of simulation and Pause(false) puts it back; the flag is
	/// the inverse of the argument.
	/// </summary>
	public void Pause(bool onOff)
	{
		InSimulation = !onOff;
	}

	public void RetargetAttackers()
	{
		if (m_troop != null)
			m_troop.RetargetAttackers();
	}
		
	public void ClearNextTarget()
	{
		if (m_troop != null)
			m_troop.ClearNextTarget();
	}

	public EntityController GetNextTarget()
	{
		if (m_troop != null)
			return m_troop.GetNextTarget();

		return null;
	}

	/// <summary>
	/// Paired with ResetNumberOfPathingAttepts, which sets the count back to 0.
	/// </summary>
	public int GetNumberOfPathingAttempts()
	{
		return m_numberOfPathingAttempts;
	}

	public void ResetNumberOfPathingAttepts()
	{
		m_numberOfPathingAttempts = 0;
	}

	/// <summary>
	/// Stores the given entity as the troop's next target; on non-troops the call does nothing.
	/// </summary>
	public void SetNearestBuilding(EntityController nb)
	{
		if (m_troop != null)
			m_troop.SetNextTarget(nb);
	}

	/// <summary>
	/// Passes the exclusion set unchanged to the troop helper's target search; non-troops return
	/// null.
	/// </summary>
	public EntityController FindNextNearestBuilding(HashSet<int> excludeSet)
	{
		if (m_troop != null)
			return m_troop.FindNextTarget(excludeSet);

		return null;
	}

	public bool IsMercenary()
	{
		if (m_troop != null)
			return m_troop.IsMercenary();

		return false;
	}

	public bool IsGeneral()
	{
		if( m_troop != null )
			return m_troop.IsGeneral();
	
		return false;
	}

	/// <summary>
	/// Reads the troop helper's battering ram flag; SetUsedBatteringRamSkill below sets it, and
	/// neither has any effect on non-troops.
	/// </summary>
	public bool HasUsedBatteringRamSkill()
	{
		if (m_troop != null)
			return m_troop.HasUsedBatteringRamSkill();

		return false;
	}

	public void SetUsedBatteringRamSkill()
	{
		if (m_troop != null)
			m_troop.SetUsedBatteringRamSkill();
	}

	/// <summary>
	/// Forces the next GetArtset call to recompute, for example after a change that affects the
	/// nation or level lookup.
	/// </summary>
	public void InvalidateCachedArtset()
	{
		m_cachedArtset = TagEnum.NULL;
	}
	/// <summary>
	/// Resolves which art set to render with and caches it. Mercenaries and generals always use
	/// DEFAULT. A troop whose entity id, nation and level have a troop nation config uses that
	/// lookup. Every other entity maps the nation config's art set prefix to a nation tag, and an
	/// empty or unrecognized prefix stays DEFAULT. For example, a non-troop entity whose prefix is
	/// "r" gets ROME, which is cached and returned on later calls until InvalidateCachedArtset
	/// runs.
	/// </summary>
	public TagEnum GetArtset()
	{
		if (m_cachedArtset != TagEnum.NULL)
			return m_cachedArtset;

		TagEnum artset = TagEnum.NULL;
		if (IsMercenary() || IsGeneral())
		{
			artset = TagEnum.DEFAULT;
		}
		else
		{
			artset = TagEnum.DEFAULT;
			// HasNation is checked first so that GetNationConfigLookup is only called for an
			// entity id, nation and level combination that has a config.
			if (IsTroop() == true && TroopConfig.HasNation(entityId, GetNation(), GetLevel()) == true)
			{
				artset = TroopConfig.GetNationConfigLookup(entityId, GetNation(), GetLevel());
			}
			else
			{
				// Each prefix string compares against one fixed value; a prefix not in this chain
				// keeps the DEFAULT assigned above.
				string artSetPrefix = NationConfig.GetArtSetPrefix(this);

				if (artSetPrefix == string.Empty)
					artset = TagEnum.DEFAULT;
				else if (artSetPrefix == "m")
					artset = TagEnum.MED;
				else if (artSetPrefix == "ne")
					artset = TagEnum.NEURO;
				else if (artSetPrefix == "a")
					artset = TagEnum.ASIA;
				else if (artSetPrefix == "j")
					artset = TagEnum.JAPAN;
				else if (artSetPrefix == "c")
					artset = TagEnum.CHINA;
				else if (artSetPrefix == "e")
					artset = TagEnum.ENGLAND;
				else if (artSetPrefix == "d")
					artset = TagEnum.GERMANY;
				else if (artSetPrefix == "r")
					artset = TagEnum.ROME;
				else if (artSetPrefix == "f")
					artset = TagEnum.FRANCE;
				else if (artSetPrefix == "g")
					artset = TagEnum.GREECE;
			}
		}

		// If the resolved art set is itself TagEnum.NULL, nothing useful is cached, and the next
		// call recomputes it from scratch.
		if (m_cachedArtset == TagEnum.NULL)
		{
			m_cachedArtset = artset;
		}

		return artset;
	}

	/// <summary>
	/// Takes the entity out of simulation and stops the building fire effect; this relies on the
	/// entity having a building helper, since m_building is used without a null check.
	/// </summary>
	public void OnWallDeath()
	{
		InSimulation = false;
		m_building.StopFire();
	}
}
