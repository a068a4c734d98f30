/*
 * Builds a batch of randomized levels from map shells for a chosen level range, driven by the
 * RandomizeLevels coroutine that the build button starts. For each level it loads a random shell
 * file through terminal commands and checks that the shell has enough slots. It then fills 3x3,
 * 2x2 and trap slots from the level's building config, optionally applies one variant, sets khan
 * generals and reward resources, removes hidden slot objects and saves to the level's map file.
 * Marble bags spread town-center protection and variants across levels, and per-run dictionaries
 * keyed by level config record the shell, protection and variant chosen for the closing summary
 * log. Toggle handlers and Set methods wired to the UI change the member fields that runs read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RandomLevelBuilder : MonoBehaviour
{
	/// <summary>
	/// Replaced in Start by the Main singleton, so any inspector value is not kept.
	/// </summary>
	public Main main;
	public Terminal terminal;
	/// <summary>
	/// Also replaced in Start with main.terminalHelper; every loadfile, savefile and setlevel
	/// command goes through it.
	/// </summary>
	public TerminalHelper terminalHelper;

	public GameObject closeButton;
	public GameObject buildButton;

	/// <summary>
	/// Indicator tweens for the toggles: each plays forward when its flag is on and in reverse when
	/// it is off, starting from Start's defaults.
	/// </summary>
	public UITweener variantMarblesTween;
	public UITweener saveLevelsTween;
	public UITweener clearSlotsTween;
	public UITweener showProtectionRangeTween;
	public UITweener useAShellsTween;
	public UITweener useBShellsTween;
	public UITweener useCShellsTween;

	// Level Inputs
	public UILabel startingLevelInput;
	/// <summary>
	/// Read only by the Set methods below, and written once in Start with the default values.
	/// </summary>
	public UILabel endingLevelInput;
	public UILabel numVariantsInput;
	public UILabel forceVariantInput;
	public UILabel variantsPerBagInput;
	public UILabel levelsPerBagInput;
	public UILabel numProtectedTCInput;
	public UILabel numLevelsForTCInput;

	// Booleans
	bool m_saveLevels                  = false;
	/// <summary>
	/// When true, SelectLevelVariantCombos walks the levels in order and lets the variant bag
	/// decide which ones get a variant; when false it picks levels at random.
	/// </summary>
	bool m_useMarblesForVariants       = false;
	/// <summary>
	/// Only affects the tinting of slots near and away from the town center, and only on levels
	/// where the town center is protected.
	/// </summary>
	bool m_showProtectionRange         = false;
	/// <summary>
	/// When true, every hiddenObject entity is removed before the level is saved.
	/// </summary>
	bool m_clearSlotsBeforeSave        = false;
	bool m_useAShells                  = false;
	bool m_useBShells                  = false;
	bool m_useCShells                  = false; 

	// Level Controls
	int m_startingLevel                = 0;
	int m_endingLevel                  = 0;
	int m_numOfVariants                = 0;
	/// <summary>
	/// 1-based index into config.mongolLevelVariants; -1 turns forcing off, and RandomizeLevels
	/// rejects any other value outside 1..Count.
	/// </summary>
	int m_forcedVariant                = 0;
	/// <summary>
	/// Variant bag: m_numVariantsInVariantBag lucky marbles in a bag of m_numLevelsInVariantBag,
	/// refilled whenever it is empty.
	/// </summary>
	int m_numVariantsInVariantBag      = 0;
	int m_numLevelsInVariantBag        = 0;
    /// <summary>
    /// Town-center bag: with Start's defaults of 1 and 3 there is one lucky marble per bag of three
    /// levels; 0 protected turns protection off for every level.
    /// </summary>
    int m_numProtectedInTownCenterBag  = 0;
    int m_numLevelsInTownCenterBag     = 0;

	/// <summary>
	/// Protection radius per level band, chosen by SetTowncenterProtectionRange: levels 1–3 use 5,
	/// 4–6 use 7, 7–9 use 9, and any other level uses 10.
	/// </summary>
	float[] TCProtectionRange		   = { 5, 7, 9, 10 };
	/// <summary>
	/// Overwritten for each level before AddBuildingsAndTraps uses it as the radius of the area
	/// queries around the town center.
	/// </summary>
	float currentTCProtectionRange	   = 7;

	RandomLevelBuilderConfig config;

	/// <summary>
	/// Levels m_startingLevel..m_endingLevel inclusive, in ascending order, rebuilt for each run by
	/// InitConfigsForSelectedLevels.
	/// </summary>
	List<MongolLevelConfig> m_levelConfigs;
	/// <summary>
	/// The level's building configs split by footprint size; InitBuildingLists rebuilds these for
	/// every level processed.
	/// </summary>
	List<RandomBuildingConfig> m_size3Buildings;
	List<RandomBuildingConfig> m_size2Buildings;
	List<RandomBuildingConfig> m_size1Buildings;

	/// <summary>
	/// At most one variant per level, and because IsValidVariantForLevel rejects a variant already
	/// held by another level, each variant is used at most once per run.
	/// </summary>
	Dictionary<MongolLevelConfig,MongolVariantConfig> m_selectedLevelVariantCombos;
	Dictionary<MongolLevelConfig,bool> m_TCProtectionData;
	/// <summary>
	/// Filled by RandomizeLevels and GetRandomShellFileName, and read only by the summary log at
	/// the end of a run.
	/// </summary>
	Dictionary<MongolLevelConfig,string> m_shellVariantData;

	MarbleBag m_TCProtectionBag;

	/// <summary>
	/// Set per level from the town-center bag just before building, and read by
	/// AddBuildingsAndTraps to choose between the protected and the fully random layout.
	/// </summary>
	bool bProtectTownCenter	= true;
	/// <summary>
	/// Blocks a second run and closing the builder while a run is going; it is set only after input
	/// validation passes and cleared when the run finishes.
	/// </summary>
	bool bIsBuildingLevels		= false;

	/// <summary>
	/// Shell file suffixes allowed in the current run, rebuilt by ChooseShellSuffixes from the
	/// three shell toggles and never left empty.
	/// </summary>
	List<string> m_shellSuffixes;

	/// <summary>
	/// Wires the close and build buttons and switches on every option except the protection-range
	/// display. It plays the matching tweens forward so the UI agrees with the flags, then writes
	/// the default numbers into the input labels.
	/// </summary>
	public void Start()
	{
		main = Main.GetInstance();
		config = Main.gameConfig.randomLevelBuilder;
		terminalHelper = main.terminalHelper;

		// Closing during a run only logs a warning, so the builder stays open until
		// bIsBuildingLevels is cleared.
		UIEventListener.Get( closeButton ).onClick += delegate(GameObject go)
		{
			if( !bIsBuildingLevels ){
				WinMgr.GetInstance().ToggleLevelBuilder();
			}else{
				DBG.Log("Building levels, please wait.", DBG.LogSeverity.WARN);
			}
		};
		
		UIEventListener.Get( buildButton ).onClick += delegate(GameObject go)
		{
			if( !bIsBuildingLevels ){
				// The coroutine is started by its string name; the flag check above keeps a second
				// run from starting while one is active.
				StartCoroutine("RandomizeLevels");
			}else{
				DBG.Log("Building levels, please wait.", DBG.LogSeverity.WARN);
			}
		};

		m_useAShells = true;
		m_useBShells = true;
		m_useCShells = true;
		m_saveLevels = true;
		m_useMarblesForVariants = true;
		m_clearSlotsBeforeSave = true;
		bIsBuildingLevels = false;
		useAShellsTween.PlayForward();
		useBShellsTween.PlayForward();
		useCShellsTween.PlayForward();
		saveLevelsTween.PlayForward();
		variantMarblesTween.PlayForward();
		clearSlotsTween.PlayForward();
		m_showProtectionRange = false;
		
		bProtectTownCenter = true;
		
		m_numVariantsInVariantBag = 1;
		m_numLevelsInVariantBag = 2;
		// -1 means no forced variant.
		m_forcedVariant = -1;
		
		// By default only level 1 is built, with no random variants.
		m_startingLevel = 1;
		m_endingLevel = 1;
		m_numOfVariants = 0;
		
		m_numProtectedInTownCenterBag = 1;
		m_numLevelsInTownCenterBag = 3;
		
		m_shellSuffixes = new List<string>();
		
		// The labels show these defaults and the Set methods parse them back, so fields and labels
		// match until the user edits a label.
		startingLevelInput.text = Convert.ToString(m_startingLevel);
		endingLevelInput.text = Convert.ToString(m_endingLevel);
		numVariantsInput.text = Convert.ToString(m_numOfVariants);
		forceVariantInput.text = Convert.ToString(m_forcedVariant);
		variantsPerBagInput.text = Convert.ToString(m_numVariantsInVariantBag);
		levelsPerBagInput.text = Convert.ToString(m_numLevelsInVariantBag);
		numProtectedTCInput.text = Convert.ToString(m_numProtectedInTownCenterBag);
		numLevelsForTCInput.text = Convert.ToString(m_numLevelsInTownCenterBag);
	}
	
	/// <summary>
	/// Resets per-run state, validates the inputs, then processes each selected level in order,
	/// waiting on file loads and on each step's coroutine, and finally logs one summary line per
	/// level. The steps within a level keep a fixed order because later steps query the entities
	/// that earlier ones created.
	/// </summary>
	IEnumerator RandomizeLevels()
	{
		// Created before validation, so even a rejected run discards the previous run's records.
		m_TCProtectionData        = new Dictionary<MongolLevelConfig,bool>();
		m_shellVariantData        = new Dictionary<MongolLevelConfig,string>();
		m_selectedLevelVariantCombos    = new Dictionary<MongolLevelConfig, MongolVariantConfig>();
		m_TCProtectionBag         = new MarbleBag();
		m_TCProtectionBag.SetBagSize(m_numLevelsInTownCenterBag);
		m_TCProtectionBag.SetNumLuckyMarbles(m_numProtectedInTownCenterBag);
		ChooseShellSuffixes();

		// Levels are 1-based; InitConfigsForSelectedLevels would index -1 for a level of 0.
		if (m_startingLevel == 0 || m_endingLevel == 0)
		{
			DBG.Log("Starting or ending level is 0. Try again.", DBG.LogSeverity.ERROR);
			yield break;
		}

		if (m_startingLevel > m_endingLevel)
		{
			DBG.Log("Starting level bigger than ending level. Try again.", DBG.LogSeverity.ERROR);
			yield break;
		}

		// Zero is allowed and means no random variants; the upper bound is the number of
		// configured variants because each variant is used at most once.
		if (m_numOfVariants < 0 || m_numOfVariants > config.mongolLevelVariants.Count)
		{
			DBG.Log("Incorrect number of variants requested. Try again.", DBG.LogSeverity.ERROR);
			yield break;
		}

		if (m_forcedVariant != -1 && (m_forcedVariant < 1 || m_forcedVariant > config.mongolLevelVariants.Count))
		{
			DBG.Log("Incorrect forced variant requested. Try again.", DBG.LogSeverity.ERROR);
			yield break;
		}

	    // Each level holds at most one variant, so a single selected level cannot take two.
	    if (m_startingLevel == m_endingLevel && m_numOfVariants > 1)
		{
			DBG.Log("Only one level selected but more than one variant requested. Try again.", DBG.LogSeverity.ERROR);
			yield break;
		}
        // Set only after every check passes, so an early exit leaves both buttons usable.
        bIsBuildingLevels = true;

		// Must come first: SelectLevelVariantCombos reads m_levelConfigs.
		InitConfigsForSelectedLevels();
		SelectLevelVariantCombos(m_levelConfigs);

		for (int i = 0; i < m_levelConfigs.Count; i++)
		{
			MongolLevelConfig level = m_levelConfigs[i];

			// This field and the other flags read inside the loop are read again for every level,
			// so a Set method or toggle called mid-run affects the remaining levels.
			if ( m_numProtectedInTownCenterBag > 0 ){
				// Size and lucky count are applied again after RefillBag, so the refilled bag
				// follows the current settings.
				if( m_TCProtectionBag.IsBagEmpty() ){
					m_TCProtectionBag.RefillBag();
					m_TCProtectionBag.SetBagSize(m_numLevelsInTownCenterBag);
					m_TCProtectionBag.SetNumLuckyMarbles(m_numProtectedInTownCenterBag);
				}
				bProtectTownCenter = m_TCProtectionBag.CheckForLuckymarble();
			}else{
				bProtectTownCenter = false;
			}

			// Recorded even when the slot check below fails, so skipped levels still show their
			// draw in the summary.
			m_TCProtectionData.Add(level,bProtectTownCenter);
			
			// Load shell from file
			string shellFileName = GetRandomShellFileName(level);

			// The command starts the load and GlobalVars.isLoadingFromFile is polled once per
			// frame, so nothing queries the shell's entities before the load completes.
			LoadFile( shellFileName );
			while( GlobalVars.isLoadingFromFile )
				yield return 0;
			
			// A shell short on slots is skipped entirely: nothing is built, applied or saved for
			// this level, and only the slot check's own logs explain why.
			if (!IsLevelSlotCountGood(level))
			{
				Debug.Log(shellFileName + " needs more SLOTS! Check log for details.");
			}
			else
			{
				// Init prefab lists by size
				yield return StartCoroutine(InitBuildingLists(level.levelBuildings));
				
				// Must run before AddBuildingsAndTraps, which reads currentTCProtectionRange.
				yield return StartCoroutine(SetTowncenterProtectionRange(level));
				
				yield return StartCoroutine(AddBuildingsAndTraps(level));
				
				yield return StartCoroutine(SetWallAndGateLevels(level));
				
				// Forced mode clears the dictionary for every level and stores only the current
				// one, so at the end of the run only the last processed level still has an entry
				// and the summary reports the others as having no variant.
				if (m_forcedVariant != -1)
				{
					m_selectedLevelVariantCombos.Clear();
					MongolVariantConfig variant = config.mongolLevelVariants[m_forcedVariant - 1];
					m_selectedLevelVariantCombos.Add(level, variant);
				}
				// Levels that SelectLevelVariantCombos left without a variant skip this step.
				if (m_selectedLevelVariantCombos.ContainsKey(level))
				{
					yield return StartCoroutine(ApplyVariant(level));
				}
				
				if (level.hasKhan)
				{
					yield return StartCoroutine(SetKhanLevel(level));
				}
				
				// Set Reward Resources
				yield return StartCoroutine(SetMapResources(level));
				
				// Runs after all placement has finished querying the slot markers, and before the
				// save, so the markers are gone from the world when it is saved.
				if (m_clearSlotsBeforeSave)
				{
					yield return StartCoroutine(ClearAllBuildingSlots());
				}
				
				if (m_saveLevels)
				{
					// Saves under the level's own mapFile name, not under the shell name it was
					// loaded from.
					yield return StartCoroutine(SaveFile(level.mapFile));
				}

				DBG.Log("Finished with level #" + level.level, DBG.LogSeverity.INFO);
			}
		}

		// Summary pass over every selected level, including the ones skipped for lacking slots.
		for( int i = 0; i < m_levelConfigs.Count; i++){
			bool bProtectedTC = false;
			string TCprotection = string.Empty;
			// TryGetValue sets variant to null when the level has no entry, which is why the null
			// check below is needed despite this initial object.
			MongolVariantConfig variant = new MongolVariantConfig();

			m_TCProtectionData.TryGetValue(m_levelConfigs[i], out bProtectedTC);
			m_selectedLevelVariantCombos.TryGetValue(m_levelConfigs[i], out variant);

			string shellId;
			m_shellVariantData.TryGetValue(m_levelConfigs[i], out shellId);

			string varNumber;
			if (variant != null)
			{
				varNumber = variant.number.ToString();
			}
			else
			{
				varNumber = "No variant";
			}

			if (bProtectedTC)
			{
				TCprotection = "Protected TC";
			}
			else
			{
				TCprotection = "Random layout";
			}

			DBG.Log("LEVEL: " + m_levelConfigs[i].level + ",Shell: "+ shellId + ", " + TCprotection + ", Selected Variant #: " + varNumber, DBG.LogSeverity.WARN);
		}
		bIsBuildingLevels = false;
	}
	
	/// <summary>
	/// Draws one of the enabled suffixes and builds the shell name from the level number, e.g.
	/// level 5 with "b" gives "mongol_shell_5b". The suffix is recorded for the summary;
	/// Dictionary.Add throws on a second call for the same level, and RandomizeLevels calls this
	/// once per level in a freshly created dictionary.
	/// </summary>
	string GetRandomShellFileName(MongolLevelConfig currentLevel)
	{
		string fileName = string.Empty;
		int shellIndex	= Util.RandomRange( 0, m_shellSuffixes.Count );
		string shellId	= m_shellSuffixes[shellIndex];
		fileName = "mongol_shell_" + currentLevel.level.ToString() + shellId;
		m_shellVariantData.Add(currentLevel,shellId);
		return fileName;
	}
	
	/// <summary>
	/// Sends "loadfile &lt;name&gt;" through the terminal helper; RandomizeLevels then waits on
	/// GlobalVars.isLoadingFromFile.
	/// </summary>
	void LoadFile(string fileName)
	{
		string[] args = new string[2];
		
		args[0] = "loadfile";
		args[1] = fileName;
		terminalHelper.ExecuteTerminalCommand(string.Join(" ", args));
	}
	
	/// <summary>
	/// Sends "savefile &lt;name&gt;" and yields one frame before the caller continues.
	/// </summary>
	IEnumerator SaveFile(string fileName)
	{
		string[] args = new string[2];
		
		args[0] = "savefile";
		args[1] = fileName;
		terminalHelper.ExecuteTerminalCommand(string.Join(" ", args));
		
		yield return 0;
	}
	
	/// <summary>
	/// Places buildings of one config across two slot lists; callers pass slotsNearTC as A and
	/// slotsAwayFromTC as B. With bStaggerPlacement on and more than one to build, a bag with one
	/// lucky marble in two decides per building whether A or B is tried first, falling back to the
	/// other list when that one is empty; otherwise A is always tried first.
	/// </summary>
	void CreateNewBuilding(RandomBuildingConfig building, ref List<EntityController> slotListA, ref List<EntityController> slotListB, bool bStaggerPlacement)
	{
		// Create and init the marble bag that we're going to use
		MarbleBag luckyBag = new MarbleBag();
		luckyBag.SetBagSize(2);
		luckyBag.SetNumLuckyMarbles(1);
		
		int numToBuild;
		int bldgLevel = 0;
		
		// At least 1, see GetRandomBuildingAmount.
		numToBuild = GetRandomBuildingAmount(building);

		
		if (building.buildingType == TagEnum.debris_3x3 || building.buildingType == TagEnum.debris_2x2)
		{
			// Debris ignores its configured amount and fills every slot still free in both lists,
			// which is why callers place it after all other buildings of its size.
			numToBuild = slotListA.Count + slotListB.Count;
			bStaggerPlacement = false;
		}
		
		// Actual building creation loop
		for (int i = 0; i < numToBuild; i++)
		{
			// Randomize the level
			bldgLevel = GetRandomBuildingLevel(building);
			
			EntityController prefab = CreateNewBuilding( building.buildingType, bldgLevel);
			
			// Refilled before the draw, with size and lucky count set again after RefillBag.
			if (luckyBag.IsBagEmpty())
			{
				luckyBag.RefillBag();
				luckyBag.SetBagSize(2);
				luckyBag.SetNumLuckyMarbles(1);
			}
			
			// A single building takes list A first, just as in unstaggered placement.
			if (bStaggerPlacement && numToBuild > 1)
			{
				if (luckyBag.CheckForLuckymarble())
				{
					if (slotListA.Count > 0)
					{
						PlaceBuildingInSlotAndRemoveSlotFromList(prefab, ref slotListA);
					}
					else if (slotListB.Count > 0)
					{
						PlaceBuildingInSlotAndRemoveSlotFromList(prefab, ref slotListB);
					}
					else
					{
						// The building was already created at the origin and stays there when no
						// slot is left.
						DBG.Log("Trying to place "+ building.buildingType + ", but both slot lists are empty.", DBG.LogSeverity.ERROR);
					}
				}
				else
				{
					if (slotListB.Count > 0)
					{
						PlaceBuildingInSlotAndRemoveSlotFromList(prefab, ref slotListB);
					}
					else if (slotListA.Count > 0)
					{
						PlaceBuildingInSlotAndRemoveSlotFromList(prefab, ref slotListA);
					}
					else
					{
						DBG.Log("Trying to place "+ building.buildingType + ", but both slot lists are empty.", DBG.LogSeverity.ERROR);
					}
				}
			}
			else
			{
				if (slotListA.Count > 0)
				{
					PlaceBuildingInSlotAndRemoveSlotFromList(prefab, ref slotListA);
				}
				else if (slotListB.Count > 0)
				{
					PlaceBuildingInSlotAndRemoveSlotFromList(prefab, ref slotListB);
				}
				else
				{
					DBG.Log("Trying to place "+ building.buildingType + ", but both slot lists are empty.", DBG.LogSeverity.ERROR);
				}
			}
		}
	}
	
	
	/// <summary>
	/// Single-list version used for the camp and khan and for the fully random layout: each new
	/// building goes into a random slot of slotList, which is removed. Debris again fills every
	/// slot still in the list.
	/// </summary>
	void CreateNewBuilding(RandomBuildingConfig building, ref List<EntityController> slotList)
	{
		int numToBuild;
		int bldgLevel = 0;
		
		numToBuild = GetRandomBuildingAmount(building);
		
		if (building.buildingType == TagEnum.debris_3x3 || building.buildingType == TagEnum.debris_2x2)
		{
			numToBuild = slotList.Count;
		}

		for (int i = 0; i < numToBuild; i++)
		{
			bldgLevel = GetRandomBuildingLevel(building);
			
			EntityController newBuilding = CreateNewBuilding(building.buildingType, bldgLevel);
			
			PlaceBuildingInSlotAndRemoveSlotFromList(newBuilding, ref slotList);
		}
	}
	
	/// <summary>
	/// Creates an entity of the given type through the factory with the player model, runs
	/// InstantUpgrade, sets the level, parks it at the origin and adds it to the simulation and the
	/// entity set; callers then move it into its slot.
	/// </summary>
	EntityController CreateNewBuilding(TagEnum type, int level)
	{
		EntityController newBuilding = GameObjectFactory.CreateEntityByConfig(type, Main.GetInstance().pm);
		newBuilding.GetComponent<EntityController>().InstantUpgrade();
		
		SetBuildingLevel(newBuilding.GetComponent<EntityController>(), level);
		newBuilding.ForcePosition(Vector3.zero);
		Main.GetInstance().AddToSimulation(newBuilding);
		Main.GetInstance().InsertEntity(newBuilding);
		return newBuilding;
	}
	
	/// <summary>
	/// Traps go to random points inside trap areas rather than fixed slots, and each placed trap
	/// removes its area from the list.
	/// </summary>
	void CreateNewTrap(RandomBuildingConfig building, ref List<EntityController> trapAreas)
	{
		int numToBuild;
		int bldgLevel = 0;
		
		numToBuild = GetRandomBuildingAmount(building);
		
		// Checked once per call, before the loop: when earlier trap types have used up every area,
		// the list is refilled with all trap areas so later types can reuse them.
		if (trapAreas.Count <= 0)
		{
			trapAreas = new List<EntityController>(Main.GetInstance().tagQuery.Get( TagEnum.trap_area ));
		}

		for (int i = 0; i < numToBuild; i++)
		{
			bldgLevel = GetRandomBuildingLevel(building);
			
			EntityController newBuilding = CreateNewBuilding(building.buildingType, bldgLevel);

			PlaceTrapInAreaAndRemoveAreaFromList(newBuilding, ref trapAreas);
		}
	}
	
	/// <summary>
	/// Returns the first matching config in the level's building list; for any type other than the
	/// two boosts handled below, a miss logs an error and returns null.
	/// </summary>
	RandomBuildingConfig GetBuildingConfig(MongolLevelConfig level, TagEnum type)
	{
		foreach (RandomBuildingConfig bldg in level.levelBuildings)
		{
			if (bldg.buildingType == type)
			{
				return bldg;
			}
		}
		
		// if we don't find the building in levelBuildings (which should only happen for boosts in debug levels), return a default that will spit out a level 1
		if (type == TagEnum.boost_hitpoints || type == TagEnum.boost_defensive)
		{
			 return new RandomBuildingConfig() {			buildingType = type, minLevel = 1, maxLevel = 1,
															minNumber = 1, maxNumber = 1	};
		}
		
		DBG.Log("Trying to find a building config for " + type, DBG.LogSeverity.ERROR);
		return null;
	}
	
	/// <summary>
	/// Moves the entity onto a random slot's position and marks that position for persistence.
	/// </summary>
	void PlaceBuildingInSlotAndRemoveSlotFromList(EntityController go, ref List<EntityController> list)
	{
		// find a random slot from the list
		EntityController slot = FindRandomSlotFromList(list);
		Vector3 slotPosition = slot.isobody.position;
		
		go.ForcePosition(slotPosition);
		go.isobody.MarkPositionSafeForPersistence();
		
		// remove the slot from the list so that we don't reuse
		list.Remove(slot);
	}
	
	/// <summary>
	/// Same as the overload above, except that the caller chooses the slot.
	/// </summary>
	void PlaceBuildingInSlotAndRemoveSlotFromList(EntityController go, ref List<EntityController> list, EntityController slotToRemove)
	{
		Vector3 slotPosition = slotToRemove.isobody.position;
		
		go.ForcePosition(slotPosition);
		go.isobody.MarkPositionSafeForPersistence();
		
		// remove the slot from the list so that we don't reuse
		list.Remove(slotToRemove);
	}
	
	/// <summary>
	/// The trap lands at a random point inside the chosen area's bounds and is moved through
	/// GameInput's selection and DoMove instead of ForcePosition, before its position is marked for
	/// persistence.
	/// </summary>
	void PlaceTrapInAreaAndRemoveAreaFromList(EntityController go, ref List<EntityController> list)
	{
		// find a random slot from the list
		EntityController slot = FindRandomSlotFromList(list);
		Bounds trapArea = slot.isobody.GetBounds();
		Vector3 randTrapPos = Util.GetRandomInBounds(trapArea);
		
		// Lock, move and unlock are paired so the selection is released after the move.
		Main.GetInstance().GameInput.LockSelection(go);
		Main.GetInstance().GameInput.DoMove(randTrapPos, true);
		Main.GetInstance().GameInput.UnlockSelection(false);
		
		go.isobody.MarkPositionSafeForPersistence();
		
		// remove the slot from the list so that we don't reuse
		list.Remove(slot);
	}
	
	/// <summary>
	/// Shuffling the order means no single building type always gets first pick of the slots near
	/// the town center. Debris is also left out here because AddBuildingsAndTraps places it after
	/// this call to fill what remains.
	/// </summary>
	void ShuffleAndPlaceSize3Buildings(ref List<EntityController> slotsNearTC, ref List<EntityController> slotsAwayFromTC)
	{
		// Temporarily remove the Khan building and the Mongol Camp from this list since we have already hand-placed those
		List<RandomBuildingConfig> tempList = new List<RandomBuildingConfig>();
		foreach ( RandomBuildingConfig rdBldg in m_size3Buildings){
			if( rdBldg.buildingType != TagEnum.mongol_camp && rdBldg.buildingType != TagEnum.khan_building && rdBldg.buildingType != TagEnum.debris_3x3)
				tempList.Add(rdBldg);
		}
		Util.ShuffleList( ref tempList );
		
		foreach (RandomBuildingConfig bldg in tempList)
		{
			CreateNewBuilding( bldg, ref slotsNearTC, ref slotsAwayFromTC, true );
		}
	}
	
	/// <summary>
	/// Inclusive draw between minLevel and maxLevel; a draw of 0 is logged and raised to 1, e.g.
	/// minLevel 0, maxLevel 3 drawing 0 yields level 1. Negative draws are returned unchanged, and
	/// SetBuildingLevel ignores levels of 0 or less.
	/// </summary>
	int GetRandomBuildingLevel(RandomBuildingConfig config)
	{
		int returnValue = Util.RandomRangeInclusive(config.minLevel, config.maxLevel);
		
		if (returnValue == 0)
		{
			DBG.Log(config.buildingType + " attempted to get level of 0");
			returnValue = 1;
		}
		
		return returnValue;
	}
	
	/// <summary>
	/// Same inclusive draw for how many to build, with 0 raised to 1, so a config with minNumber 0
	/// still places at least one building; for debris the callers replace this count.
	/// </summary>
	int GetRandomBuildingAmount(RandomBuildingConfig config)
	{
		int returnValue = Util.RandomRangeInclusive(config.minNumber, config.maxNumber);
		
		if (returnValue == 0)
		{
			DBG.Log(config.buildingType + " attempted to get amount of 0");
			returnValue = 1;
		}
		return returnValue;
	}
	/// <summary>
	/// Logs and returns null when the list is empty; otherwise returns a random element, which
	/// stays in the list.
	/// </summary>
	EntityController FindRandomSlotFromList(List<EntityController> list)
	{
		if (list.Count <= 0)
		{
			DBG.Log("Trying to find slot from an empty list", DBG.LogSeverity.ERROR);
			return null;
		}
		
		int rand = Util.RandomRange(0, list.Count);
		
		EntityController returnValue = list[rand];
		
		return returnValue;
	}

	/// <summary>
	/// Splits the level's configs by size into the three member lists and yields one frame. Sizes
	/// other than 1, 2 and 3 are dropped; an error is logged only for size 0 types other than wall
	/// and gate_base, so a size of 4, for example, is dropped without a log. Walls and gates are
	/// levelled by SetWallAndGateLevels instead.
	/// </summary>
	IEnumerator InitBuildingLists(List<RandomBuildingConfig> buildings)
	{
		m_size3Buildings = new List<RandomBuildingConfig>();
		m_size2Buildings = new List<RandomBuildingConfig>();
		m_size1Buildings = new List<RandomBuildingConfig>();
		
		foreach (RandomBuildingConfig bldg in buildings)
		{
			switch (bldg.size)
			{
			case 3:
				m_size3Buildings.Add(bldg);
				break;
			case 2:
				m_size2Buildings.Add(bldg);
				break;
			case 1:
				m_size1Buildings.Add(bldg);
				break;
			default:
				// Needed for buildings like the walls and gates that don't have 2x2 or 3x3 size
				if (bldg.buildingType != TagEnum.wall && bldg.buildingType != TagEnum.gate_base && bldg.size == 0)
				{
					DBG.Log("Trying to add " + bldg.buildingType + " without a size.", DBG.LogSeverity.ERROR);
				}
				break;
			}
		}

		yield return 0;
	}
	
	/// <summary>
	/// Places every building and trap for the loaded shell. The camp and khan go first into camp
	/// slots; the protected layout then splits 3x3 and 2x2 slots into those within
	/// currentTCProtectionRange of the town center and those farther away and staggers placement
	/// between them, while the random layout treats all slots of a size alike. In both, debris
	/// fills the leftover slots of each size, only heavy defender towers, tents and debris are
	/// placed from the 2x2 configs, and traps come last.
	/// </summary>
	IEnumerator AddBuildingsAndTraps(MongolLevelConfig level)
	{
		// Camp slots take the camp and khan first; whatever is left joins the 3x3 pool below.
		List<EntityController> mongolCampSlots = new List<EntityController>(Main.GetInstance().tagQuery.Get(TagEnum.mongol_campslot_3x3));
		// Only filled in the fully random branch.
		List<EntityController> buildingSlots_3x3 = new List<EntityController>();
		List<EntityController> buildingSlots_2x2 = new List<EntityController>(Main.GetInstance().tagQuery.Get(TagEnum.buildingslot_2x2));
		List<EntityController> trapAreas = new List<EntityController>(Main.GetInstance().tagQuery.Get(TagEnum.trap_area));
		
		// Only the first khan config in m_size3Buildings is placed.
		bool khanAdded = false;
		
		// Iterate through the level configs and pick off the two big or special buildings that we need: three-by-threes.
		foreach (RandomBuildingConfig building in m_size3Buildings)
		{
			
			if (building.buildingType == TagEnum.mongol_camp)
			{
				CreateNewBuilding(building, ref mongolCampSlots);
			}
			else if (level.hasKhan && !khanAdded && building.buildingType == TagEnum.khan_building)
			{
				CreateNewBuilding(building, ref mongolCampSlots);
				khanAdded = true;
			}
		}
		
		// Processes the queued additions before the town-center query below, so the camp placed
		// above can be found.
		Main.GetInstance().ProcessAddToSimulationQueueNow();

		if (bProtectTownCenter)
		{
			DBG.Log("Protecting TC on level " + level.level, DBG.LogSeverity.INFO);
			EntityController townCenter = Main.GetInstance().tagQuery.GetOne(TagEnum.mongol_camp);
			List<EntityController> slotsAwayFromTC = new List<EntityController>();
			List<EntityController> slotsNearTC = new List<EntityController>();
			
			// Every free 3x3 slot starts in the away list; slots found in range are then moved to
			// the near list, so each slot sits in exactly one list.
			foreach (EntityController slot in mongolCampSlots)
			{
				slotsAwayFromTC.Add(slot);
			}
			
			// Create the list of available 3x3 slots that are close to the town center
			foreach (EntityController slot in Main.GetInstance().tagQuery.Get(TagEnum.buildingslot_3x3))
			{
				slotsAwayFromTC.Add(slot);
			}
			foreach (EntityController slot in Util.GetEntitiesInIsoAreaOfType(townCenter.isobody.position, currentTCProtectionRange, TagEnum.mongol_campslot_3x3))
			{
				// Only free slots move; a camp slot already taken by the camp or khan was removed
				// from mongolCampSlots and never entered the away list.
				if (slotsAwayFromTC.Contains(slot))
				{
					slotsNearTC.Add(slot);
					slotsAwayFromTC.Remove(slot);
				}
			}
			// Each GetEntitiesInIsoAreaOfType query in this branch is followed by ReleaseLastList.
			Main.GetInstance().GetWorld().ReleaseLastList();
			
			foreach (EntityController slot in Util.GetEntitiesInIsoAreaOfType(townCenter.isobody.position, currentTCProtectionRange, TagEnum.buildingslot_3x3))
			{
				if (slotsAwayFromTC.Contains(slot))
				{
					slotsNearTC.Add(slot);
					slotsAwayFromTC.Remove(slot);
				}
			}
			Main.GetInstance().GetWorld().ReleaseLastList();
			
			if (m_showProtectionRange)
			{
				foreach (EntityController slot in slotsNearTC)
				{
					slot.display.StartTintMode(Color.blue);
				}
				foreach (EntityController slot in slotsAwayFromTC)
				{
					slot.display.StartTintMode(Color.green);
				}
			}
			
			
			// Place the 3x3 buildings
			ShuffleAndPlaceSize3Buildings(ref slotsNearTC, ref slotsAwayFromTC);
			
			// Debris after the shuffled buildings, so it takes only the leftovers, with staggering
			// off.
			foreach (RandomBuildingConfig building in m_size3Buildings) {
				if (building.buildingType == TagEnum.debris_3x3) {
					CreateNewBuilding(building, ref slotsNearTC, ref slotsAwayFromTC, false);
				}
			}
			
			// The 3x3 lists are finished; the same two lists are reused for 2x2 slots, which again
			// start all in the away list.
			slotsAwayFromTC.Clear();
			// Create the new lists of potential 2x2 slots
			slotsAwayFromTC = new List<EntityController>(Main.GetInstance().tagQuery.Get(TagEnum.buildingslot_2x2));
			slotsNearTC.Clear();
		
			foreach (EntityController slot in Util.GetEntitiesInIsoAreaOfType(townCenter.isobody.position, currentTCProtectionRange, TagEnum.buildingslot_2x2))
			{
				if (slotsAwayFromTC.Contains(slot))
				{
					slotsNearTC.Add(slot);
					slotsAwayFromTC.Remove(slot);
				}
			}
			main.GetWorld().ReleaseLastList();
			
			// Place the 2x2 buildings
			foreach (RandomBuildingConfig building in m_size2Buildings)
			{
				// Both types use the same staggered call; any other 2x2 type except debris is not
				// placed by this method.
				if (building.buildingType == TagEnum.defender_tower_heavy)
				{
					CreateNewBuilding(building, ref slotsNearTC, ref slotsAwayFromTC, true);
				}
				else if (building.buildingType == TagEnum.mongol_tent)
				{
					CreateNewBuilding(building, ref slotsNearTC, ref slotsAwayFromTC, true);
				}
			}
			foreach (RandomBuildingConfig building in m_size2Buildings) {
				if (building.buildingType == TagEnum.debris_2x2) {
					CreateNewBuilding(building, ref slotsNearTC, ref slotsAwayFromTC, false);
				}
			}
		}
		else
		{
			DBG.Log("Fully random layout for level " + level.level, DBG.LogSeverity.INFO);
			
			foreach (EntityController slot in mongolCampSlots)
			{
				buildingSlots_3x3.Add(slot);
			}
			foreach (EntityController slot in Main.GetInstance().tagQuery.Get(TagEnum.buildingslot_3x3))
			{
				buildingSlots_3x3.Add(slot);
			}
			
			// Iterate through the level configs and place 3x3 buildings first
			foreach (RandomBuildingConfig building in m_size3Buildings)
			{
				// Camp and khan were placed above, and debris runs in the next loop to fill the
				// leftovers.
				if (!(building.buildingType == TagEnum.mongol_camp || building.buildingType == TagEnum.khan_building || building.buildingType == TagEnum.debris_3x3))
				{
					CreateNewBuilding(building, ref buildingSlots_3x3);
				}
			}
			
			foreach (RandomBuildingConfig building in m_size3Buildings) {
				if (building.buildingType == TagEnum.debris_3x3) {
					CreateNewBuilding(building, ref buildingSlots_3x3);
				}
			}
			
			
			// Place 2x2 buildings
			foreach (RandomBuildingConfig building in m_size2Buildings)
			{
				if (building.buildingType == TagEnum.defender_tower_heavy)
				{
					CreateNewBuilding(building, ref buildingSlots_2x2);
				}
				else if (building.buildingType == TagEnum.mongol_tent)
				{
					CreateNewBuilding(building, ref buildingSlots_2x2);
				}
			}
			
			foreach (RandomBuildingConfig building in m_size2Buildings) {
				if (building.buildingType == TagEnum.debris_2x2) {
					CreateNewBuilding(building, ref buildingSlots_2x2);
				}
			}

		}
		
		// Place 1x1 objects
		foreach (RandomBuildingConfig building in m_size1Buildings)
		{
			// m_size1Buildings holds only size 1 configs, so this check always passes.
			if (building.size == 1)
			{
				CreateNewTrap(building, ref trapAreas);
			}
		}
		
		// Processed again so the tag queries in later steps see the new buildings and traps.
		Main.GetInstance().ProcessAddToSimulationQueueNow();
		
		yield return 0;
	}
	
	/// <summary>
	/// For each wall or gate config, draws a level and sends a command such as "setlevel wall 4",
	/// using the type's enum name as the argument, then yields one frame.
	/// </summary>
	IEnumerator SetWallAndGateLevels(MongolLevelConfig level)
	{
		foreach (RandomBuildingConfig building in level.levelBuildings)
		{
			if (building.buildingType == TagEnum.wall || building.buildingType == TagEnum.gate_base)
			{
				int bldgLevel = GetRandomBuildingLevel(building);
				
				string[] args = new string[3];
				
				args[0] = "setlevel";
				args[1] = building.buildingType.ToString();
				args[2] = bldgLevel.ToString();
				terminalHelper.ExecuteTerminalCommand(string.Join(" ", args));
			}
		}
		
		yield return 0;
	}
	
	/// <summary>
	/// Fills m_selectedLevelVariantCombos before any level is built. Marble mode walks the levels
	/// in order, lets the bag decide which ones get a variant and stops once m_numOfVariants are
	/// chosen; the other mode picks m_numOfVariants random levels that have no variant yet. In
	/// both, a variant is redrawn up to 1000 times until it is unused and valid for the level, and
	/// a level whose attempts run out gets none.
	/// </summary>
	void SelectLevelVariantCombos(List<MongolLevelConfig> levels)
	{
		MongolVariantConfig variant = new MongolVariantConfig();
		MongolLevelConfig level = null;
		
		// With no variants requested, no level gets one unless forced.
		if (m_numOfVariants <= 0 || levels.Count <= 0)
		{
			return;
		}

		if (m_useMarblesForVariants)
        {
            int numberVariantsSelected = 0;
			MarbleBag luckyBag = new MarbleBag();
			luckyBag.SetBagSize(m_numLevelsInVariantBag);
			luckyBag.SetNumLuckyMarbles(m_numVariantsInVariantBag);

			// Uses m_levelConfigs rather than the levels parameter; RandomizeLevels passes that
			// same list.
			for (int i = 0; i < m_levelConfigs.Count; i++)
            {
				if (numberVariantsSelected >= m_numOfVariants)
				{
					break;
				}

				level = null;
				variant = null;
				
				if (luckyBag.IsBagEmpty())
				{
					luckyBag.RefillBag();
					luckyBag.SetBagSize(m_numLevelsInVariantBag);
					luckyBag.SetNumLuckyMarbles(m_numVariantsInVariantBag);
				}
				
				if( luckyBag.CheckForLuckymarble() ){
					level = m_levelConfigs[i];
					
					int rand = Util.RandomRange(0, config.mongolLevelVariants.Count);
					variant = config.mongolLevelVariants[rand];
					
					int numberAttempts = 0;
					// IsValidVariantForLevel also checks ContainsValue, so the first condition
					// repeats that test.
					while (m_selectedLevelVariantCombos.ContainsValue(variant) || !IsValidVariantForLevel(level, variant))
					{
						numberAttempts++;
						if (numberAttempts >= 1000)
						{
							variant = null;
							DBG.Log("Ran out of attempts for selecting a variant for level " + m_levelConfigs[i].level, DBG.LogSeverity.WARN);
							break;
						}
						
						rand = Util.RandomRange(0, config.mongolLevelVariants.Count);
						variant = config.mongolLevelVariants[rand];
					}
					
					if (level != null && variant != null)
					{
						m_selectedLevelVariantCombos.Add(level, variant);
						numberVariantsSelected++;
					}
					else if (level == null)
					{
						DBG.Log("No level found during marble variant selection.", DBG.LogSeverity.ERROR);
					}
				}
			}
		}
		else
		{
			// Each pass adds at most one pair, so fewer than m_numOfVariants may be chosen when
			// attempts run out.
			for (int i = 0; i < m_numOfVariants; i++)
			{
				level = null;
				variant = null;
				
				int rand = Util.RandomRange(0, levels.Count);
				level = levels[rand];
				int numberLevelAttempts = 0;
				
				// Redraws until a level without a variant turns up; after 1000 tries level is
				// null, IsValidVariantForLevel then rejects every variant, and the variant loop
				// below runs out as well.
				while (m_selectedLevelVariantCombos.ContainsKey(level))
				{
					numberLevelAttempts++;
					if (numberLevelAttempts >= 1000)
					{
						level = null;
						break;
					}
					
					rand = Util.RandomRange(0, levels.Count);
					level = levels[rand];
				}
				
				rand = Util.RandomRange(0, config.mongolLevelVariants.Count);
				variant = config.mongolLevelVariants[rand];
				int numberAttempts = 0;
				while (m_selectedLevelVariantCombos.ContainsValue(variant) || !IsValidVariantForLevel( level, variant))
				{
					numberAttempts++;
					if (numberAttempts >= 1000)
					{
						variant = null;
						DBG.Log("Ran out of attempts for selecting a variant for level " + (level != null ? level.level.ToString() : "none"), DBG.LogSeverity.WARN);
						break;
					}
					
					rand = Util.RandomRange(0, config.mongolLevelVariants.Count);
					variant = config.mongolLevelVariants[rand];
				}
				
				if (level != null && variant != null)
				{
					Debug.Log("Level: " + level.level + ", Variant: " + variant.number);
					m_selectedLevelVariantCombos.Add(level, variant);
				}
				else if (level == null)
				{
					DBG.Log("No level found during marble variant selection.", DBG.LogSeverity.ERROR);
				}
			}
		}
	}
	
	/// <summary>
	/// Finds this level's pair by scanning the dictionary, applies it through the overload below
	/// and yields one frame; a level with no entry is left unchanged.
	/// </summary>
	IEnumerator ApplyVariant(MongolLevelConfig level)
	{
		KeyValuePair<MongolLevelConfig, MongolVariantConfig> varConfigs = new KeyValuePair<MongolLevelConfig, MongolVariantConfig>();
		foreach (KeyValuePair<MongolLevelConfig, MongolVariantConfig> kvp in m_selectedLevelVariantCombos)
		{
			
			if (kvp.Key == level)
			{
				varConfigs = kvp;
				DBG.Log("Applying variant #" + varConfigs.Value.number, DBG.LogSeverity.INFO);
				ApplyVariant(varConfigs);
				break;
			}
		}
		
		yield return 0;
	}
	
	/// <summary>
	/// Dispatches on the variant's type tag to building replacement or level change; any other tag
	/// is logged as an error and nothing is applied.
	/// </summary>
	void ApplyVariant (KeyValuePair<MongolLevelConfig, MongolVariantConfig> configs)
	{
		TagEnum type = configs.Value.type;
		switch (type)
		{
		case TagEnum.variant_replace_buildings:
			ReplaceBuildings(configs);
			break;
		case TagEnum.variant_change_building_level:
			ChangeBuildingLevel(configs);
			break;
		default:
			DBG.Log(type + " tag not added to TagEnum. Can't process the variant for level " + configs.Key.level, DBG.LogSeverity.ERROR);
				break;
		}
	}
	
	/// <summary>
	/// Rejects null inputs, khan-building variants on a level without a khan, variants listed in
	/// the level's excludedVariants, and variants already held by another level. The exclusion test
	/// is a substring match on the variant number, so an excludedVariants of "12" rejects variants
	/// 1, 2 and 12.
	/// </summary>
	bool IsValidVariantForLevel(MongolLevelConfig level, MongolVariantConfig variant)
	{
		bool isValid = false;
		
		if (level == null || variant == null)
		{
			Debug.Log("Level or variant was null.");
			return isValid;
		}
		// catch bad cases
		if (!level.hasKhan && variant.newBuildingType == TagEnum.khan_building)
		{
			return isValid;
		}
		
		if (level.excludedVariants != string.Empty)
		{
			if (level.excludedVariants.Contains(variant.number.ToString()))
			{
				return isValid;
			}
		}
		
		if (m_selectedLevelVariantCombos.ContainsValue(variant))
		{
			return isValid;
		}
		
		// At this point, we haven't found any reasons to not use the variant
		isValid = true;
		
		DBG.Log("Variant passed all checks for level " + level.level, DBG.LogSeverity.INFO);
		
		return isValid;
	}
	
	/// <summary>
	/// Replaces buildings of the variant's old type with its new type. Candidates exclude one khan
	/// building, can be limited to a footprint size, and amount is clamped to the candidates found,
	/// with 0 meaning all. Camp and khan replacements put one new building on the old-type building
	/// farthest from the existing one, ignoring amount; other types replace each chosen building in
	/// place. Cannon and archer replacements are then lowered one level, but not below 1.
	/// </summary>
	void ReplaceBuildings(KeyValuePair<MongolLevelConfig, MongolVariantConfig> configs)
	{
		MongolLevelConfig level = configs.Key;
		TagEnum oldBldg = configs.Value.oldBuildingType;
		TagEnum newBldg = configs.Value.newBuildingType;
		int bldgSize = configs.Value.buildingSize;
		int amount = configs.Value.amount;
		
		List<EntityController> existingBuildings = new List<EntityController>();
		List<EntityController> replacementBuildings = new List<EntityController>();
		List<EntityController> validTowers = new List<EntityController>();
		
		if (oldBldg != TagEnum.NULL)
		{
			existingBuildings = new List<EntityController>(Main.GetInstance().tagQuery.Get(oldBldg));
			// Only the first khan building found scanning from the end is removed; the loop breaks
			// after one.
			for (int i = existingBuildings.Count - 1; i >= 0; i--) {
				if( existingBuildings[i].entityId == TagEnum.khan_building )
				{
					existingBuildings.RemoveAt(i);
					break;
				}
			}
		}
		else
		{
			DBG.Log("Old type for variant " + configs.Value.number + " is null.", DBG.LogSeverity.ERROR);
			return;
		}
		
		if (bldgSize != 0)
        {
			for (int i = existingBuildings.Count - 1; i >= 0; i--)
			{
				// isobody.box.x must equal buildingSize, e.g. a size of 2 keeps only buildings 2
				// wide; a size of 0 skips this filter.
				if (existingBuildings[i].isobody.box.x != bldgSize)
				{
					existingBuildings.RemoveAt(i);
				}
			}
		}
		
		if (amount > existingBuildings.Count) // Asking for more buildings than are in the level
		{
			amount = existingBuildings.Count;
		}
		else if (amount == 0) // Default case, replace all buildings
		{
			amount = existingBuildings.Count;
		}
		
		// Takes the first amount candidates in query order, not a random subset.
		for (int i = 0; i < amount; i++)
		{
			if (existingBuildings[i] != null)
			{
				replacementBuildings.Add(existingBuildings[i]);
			}
			else  // If we ask for more buildings than are actually present
			{
				DBG.Log("Trying to pick more buildings than available.", DBG.LogSeverity.ERROR);
				break;
			}
		}
		
		// Special case for mongol_camp since it's the town center
		if (newBldg == TagEnum.mongol_camp)
		{
			// The new camp goes onto the old-type building farthest from the current camp.
			EntityController existingBuilding = main.tagQuery.GetOne(TagEnum.mongol_camp);
			
			int minBldgLevel = GetBuildingConfig(level, newBldg).minLevel;
			int maxBldgLevel = GetBuildingConfig(level, newBldg).maxLevel;
			int rand = Util.RandomRangeInclusive(minBldgLevel, maxBldgLevel);
			
			EntityController replacementBuilding = CreateNewBuilding(newBldg, rand);
			
			EntityController farthestBuilding =  FindFarthestBuilding(existingBuilding, oldBldg);
			
			ReplaceBuildingAWithBuildingB(farthestBuilding, replacementBuilding);			
		}
		// Special case for khan_building: it replaces the building of the old type farthest from the existing one
		else if (newBldg == TagEnum.khan_building)
		{
			EntityController existingBuilding = main.tagQuery.GetOne(newBldg);
			
			int minBldgLevel = GetBuildingConfig(level, newBldg).minLevel;
			int maxBldgLevel = GetBuildingConfig(level, newBldg).maxLevel;
			int rand = Util.RandomRangeInclusive(minBldgLevel, maxBldgLevel);
			
			EntityController replacementBuilding = CreateNewBuilding(newBldg, rand);
			
			EntityController farthestBuilding =  FindFarthestBuilding(existingBuilding, oldBldg);
			
			ReplaceBuildingAWithBuildingB(farthestBuilding, replacementBuilding);
		}
		// Replace the buildings
		else
		{
			foreach (EntityController building in replacementBuildings)
			{
				int minBldgLevel = GetBuildingConfig(level, newBldg).minLevel;
				int maxBldgLevel = GetBuildingConfig(level, newBldg).maxLevel;
				int rand = Util.RandomRangeInclusive(minBldgLevel, maxBldgLevel);
				
				EntityController replacementBuilding =  CreateNewBuilding(newBldg, rand);
				// Keep a list of all turrets for tower levelling
				if (replacementBuilding.entityId == TagEnum.cannon ||
					replacementBuilding.entityId == TagEnum.defender_tower_soldier ||
					replacementBuilding.entityId == TagEnum.defender_tower_archer)
				{
					validTowers.Add(replacementBuilding);
				}
				
				ReplaceBuildingAWithBuildingB(building, replacementBuilding);
			}
		}
		
		// Tower Leveling
		if (newBldg == TagEnum.cannon ||
			newBldg == TagEnum.defender_tower_archer)
		{
			// Example: a replacement cannon created at level 3 drops to 2, while one at level 1
			// stays at 1.
			int newLevel = 0;
			for (int i = 0; i < validTowers.Count; i++)
			{
				newLevel = validTowers[i].GetLevel();
				newLevel--;
				if (newLevel < 1)
				{
					newLevel = 1;
				}
				validTowers[i].SetLevel(newLevel);
			}
		}
		
		// Processes the queued additions so later steps see the replacements.
		Main.GetInstance().ProcessAddToSimulationQueueNow();
	}
	
	/// <summary>
	/// B is moved onto A's position and marked for persistence, then A is removed from the
	/// simulation; B is expected to be in the simulation already, as CreateNewBuilding arranges.
	/// </summary>
	void ReplaceBuildingAWithBuildingB(EntityController buildingA, EntityController buildingB)
	{
		Vector3 pos = buildingA.isobody.position;
		
		buildingB.ForcePosition(pos);
		buildingB.isobody.MarkPositionSafeForPersistence();
		
		Main.GetInstance().RemoveFromSimulation(buildingA);
	}
	
	/// <summary>
	/// Shifts every upgradable building of the variant's old type by levelDelta. Roads have their
	/// level set directly, with a floor of 1; other buildings climb by repeated LevelUp up to
	/// GetMaxLevel when delta is positive, or are set straight to the new level, with a floor of 1,
	/// otherwise. Example: level 4 of max 5 with delta +3 levels up once to 5; level 3 with delta
	/// -5 ends at 1.
	/// </summary>
	void ChangeBuildingLevel (KeyValuePair<MongolLevelConfig, MongolVariantConfig> configs)
	{
		TagEnum oldBldg = configs.Value.oldBuildingType;
		int delta = configs.Value.levelDelta;
		
		List<EntityController> building = Main.GetInstance().tagQuery.Get(oldBldg);
		foreach (EntityController bldg in building)
		{
			if (bldg.IsUpgradable())
			{
				if (bldg.HasTag(TagEnum.road))
				{
					int newLevel = bldg.GetLevel() + delta;
					if (newLevel < 1) // no levels zero or less
					{
						newLevel = 1;
					}
					bldg.SetLevel(newLevel);
				}
				else
				{
					if (delta > 0)
					{
						int maxLevel = bldg.GetLevel() + delta;
						if (maxLevel > bldg.GetMaxLevel()) // no levels above max
						{
							maxLevel = bldg.GetMaxLevel();
						}
						for (int i = bldg.GetLevel(); i < maxLevel; i++)
						{
							bldg.LevelUp();
						}
					}
					else
					{
						bldg.SetLevel(Math.Max(1, bldg.GetLevel() + delta));
					}
				}
				bldg.UpdateDisplay();
			}
		}
	}
	
	/// <summary>
	/// Levels of 0 or below leave the building untouched. Roads, and buildings already at or above
	/// the target, are set directly; lower ones climb one LevelUp at a time, e.g. from level 1 to
	/// level 4 in three calls. The display is refreshed afterwards.
	/// </summary>
	void SetBuildingLevel(EntityController building, int level)
	{
		if (level <= 0)
		{
			return;
		}
		if (building.IsUpgradable())
		{
			if (building.HasTag(TagEnum.road))
			{
				building.SetLevel(level);
			}
			else
			{
				if (building.GetLevel() < level)
				{
					for(int i = building.GetLevel(); i < level; i++)
					{
						building.LevelUp();
					}
				}
				else
				{
					building.SetLevel(level);
				}
			}
			building.UpdateDisplay();
		}
	}
	
	/// <summary>
	/// Rebuilds m_shellSuffixes from the three shell toggles at the start of each run, falling back
	/// to "a" with an error when none is enabled, so GetRandomShellFileName always has a suffix to
	/// draw.
	/// </summary>
	void ChooseShellSuffixes()
	{
		if (m_shellSuffixes.Count > 0)
		{
			m_shellSuffixes.Clear();
		}
		if ( m_useAShells )
		{
			m_shellSuffixes.Add("a");
		}
		if ( m_useBShells )
		{
			m_shellSuffixes.Add("b");
		}
		if ( m_useCShells )
		{
			m_shellSuffixes.Add("c");
		}
		if (m_shellSuffixes.Count < 1)
		{
			m_shellSuffixes.Add("a");
			DBG.Log ("Didn't select any suffixes, defaulting to 'a'.", DBG.LogSeverity.ERROR);
		}
	}
	
	/// <summary>
	/// Level numbers are 1-based and map to index number - 1 in config.mongolLevels, e.g. levels 3
	/// to 5 take indexes 2, 3 and 4.
	/// </summary>
	void InitConfigsForSelectedLevels()
    {
		m_levelConfigs = new List<MongolLevelConfig>();
		for (int i = m_startingLevel; i < m_endingLevel + 1; i++)
		{
			m_levelConfigs.Add(config.mongolLevels[i-1]);
		}
	}
	
	/// <summary>
	/// Sums demand per size and compares it with the loaded shell: 3x3 demand against camp slots
	/// and 3x3 building slots together, 2x2 demand against 2x2 slots, and trap demand only against
	/// whether any trap area exists. Example: tents with maxNumber 4 and towers with 3 need 7 2x2
	/// slots, so a shell with 5 logs "Needs at least 2 more."
	/// </summary>
	bool IsLevelSlotCountGood(MongolLevelConfig level)
	{
		List<EntityController> towerSlots = Main.GetInstance().tagQuery.Get(TagEnum.mongol_campslot_3x3);
		List<EntityController> _3x3Slots = Main.GetInstance().tagQuery.Get(TagEnum.buildingslot_3x3);
		List<EntityController> _2x2Slots = Main.GetInstance().tagQuery.Get(TagEnum.buildingslot_2x2);
		int _3x3SlotCount, _2x2SlotCount, req3x3, req2x2, req1x1;
		req3x3 = 0; req2x2 = 0; req1x1 = 0;
		_3x3SlotCount = 0; _2x2SlotCount = 0;
		
		_3x3SlotCount += towerSlots.Count + _3x3Slots.Count;
		_2x2SlotCount = _2x2Slots.Count;
		
		foreach (RandomBuildingConfig bldg in level.levelBuildings)
		{
			// Debris does not take a slot
			if (bldg.buildingType == TagEnum.debris_3x3 ||
				bldg.buildingType == TagEnum.debris_2x2) {
				continue;
			}
			
			switch (bldg.size)
			{
			case 1:
				req1x1 += bldg.maxNumber; // This should be 'maxNumber' to ensure we know the worst case scenario
				break;
			case 2:
				req2x2 += bldg.maxNumber;
				break;
			case 3:
				req3x3 += bldg.maxNumber;
				break;
			}
		}
		
		// Traps are checked first, so a shell short on both trap areas and slots reports only the
		// trap problem.
		if (req1x1 > 0)
		{
			if(!EnoughOpenTrapLocations(req1x1))
			{
				return false;
			}
		}
		
		if (req2x2 > _2x2SlotCount)
		{
			int need = req2x2 - _2x2SlotCount;
			DBG.Log("Not enough 2x2 slots. Needs at least " + need + " more.", DBG.LogSeverity.ERROR);
			return false;
		}
		
		if (req3x3 > _3x3SlotCount)
		{
			int need = req3x3 - _3x3SlotCount;
			DBG.Log("Not enough 3x3 slots. Needs at least " + need + " more.", DBG.LogSeverity.ERROR);
			return false;
		}
		
		return true;
	}
	
	/// <summary>
	/// Returns false only when no trap area exists or the first entry is null; otherwise it logs a
	/// caution and returns true.
	/// </summary>
	bool EnoughOpenTrapLocations(int numTraps)
	{
		List<EntityController> trapSlots = Main.GetInstance().tagQuery.Get(TagEnum.trap_area);
			
		// make sure slots are available
		if (trapSlots.Count == 0 || trapSlots[0] == null)
		{
			DBG.Log("No trap areas found. Need to add more.");
			return false;
		}
		
		DBG.Log("Potentially not enough free spots to place traps.");
		return true;
	}
	
	/// <summary>
	/// Draws a general level for each khan building in the shell, sets that building's active
	/// general and writes the level onto the player model. On level 20 the first khan building gets
	/// general_mongol_genghiskhan and every later one general_mongol; other levels use
	/// general_mongol for all. Because the player-model level is reset before each upgrade, when
	/// several buildings share a general type the last draw is the one kept.
	/// </summary>
	IEnumerator SetKhanLevel(MongolLevelConfig level)
	{
		List<EntityController> khanBuildingsInLevel = Main.GetInstance().tagQuery.Get(TagEnum.khan_building);
		RandomBuildingConfig khanBuilding = new RandomBuildingConfig();
		// If several khan configs exist, the last one wins.
		foreach (RandomBuildingConfig bldg in level.levelBuildings)
		{
			if (bldg.buildingType == TagEnum.khan_building)
			{
				khanBuilding = bldg;
			}
		}
		
		bool bSecondKhanActive = false;
		
		foreach (EntityController building in khanBuildingsInLevel)
		{
			int generalLevel = GetRandomKhanLevel(khanBuilding);
			TagEnum generalType;
			if (level.level == 20)
			{
				if (bSecondKhanActive)	// Activate the second Khan
				{
					generalType = TagEnum.general_mongol;
					building.SetActiveGeneral( generalType );
				}
				else
				{
					generalType = TagEnum.general_mongol_genghiskhan;
					building.SetActiveGeneral( generalType );
					bSecondKhanActive = true;
				}
			}
			else 	// Activate the first and only Khan
			{
				generalType = TagEnum.general_mongol;
				building.SetActiveGeneral( generalType );
			}
			UpgradeGeneralLevelOnPlayerModel( generalType, generalLevel );
		}
		yield return 0;
	}
	
	/// <summary>
	/// Same inclusive draw as GetRandomBuildingLevel, but over minKhanLevel..maxKhanLevel, with 0
	/// raised to 1.
	/// </summary>
	int GetRandomKhanLevel(RandomBuildingConfig config)
	{
		int returnValue = Util.RandomRangeInclusive(config.minKhanLevel, config.maxKhanLevel);
		
		if (returnValue == 0)
		{
			DBG.Log(config.buildingType + " attempted to get level of 0.");
			returnValue = 1;
		}
		
		return returnValue;
	}
	
	/// <summary>
	/// Finds the mongol_invasion campaign dot whose id equals the level number and writes that
	/// dot's rewards onto the player model. The six collectible types are zeroed and the model
	/// saved first, so collectibles from an earlier level do not remain; GOLD and FOOD are not
	/// zeroed, only overwritten when the dot lists them. Rewards with other tags or an amount of 0
	/// are skipped.
	/// </summary>
	IEnumerator SetMapResources(MongolLevelConfig level)
	{
		List<CampaignDotConfig> dots = CTWEventConfig.GetCTWEventConfig( TagEnum.mongol_invasion ).campaignDots;
		CampaignDotConfig currentDot = null;
		foreach (CampaignDotConfig dot in dots)
		{
			if (dot.id == level.level)
			{
				currentDot = dot;
			}
		}
		
		// Beware the mongolSpecs configs != mongol_invasion config
		if (currentDot == null)
		{
			DBG.Log("Mismatch between levels in mongol_invasion.xml and mongolSpecs.xml for level " + level.level.ToString(), DBG.LogSeverity.ERROR);
			yield break;
		}
		
		// Clear old rewards, then set the rewards assigned to the matching campaign dot
		main.pm.DebugSetResource( TagEnum.collectible_type1, 0 );
		main.pm.DebugSetResource( TagEnum.collectible_type2, 0 );
		main.pm.DebugSetResource( TagEnum.collectible_type3, 0 );
		main.pm.DebugSetResource( TagEnum.collectible_type4, 0 );
		main.pm.DebugSetResource( TagEnum.collectible_type5, 0 );
		main.pm.DebugSetResource( TagEnum.collectible_type6, 0 );
		Main.GetInstance().SavePlayerModel();
		
		// The loop variable config hides the class field of the same name inside this loop.
		foreach( DeltaConfig config in currentDot.rewards ) {
			int amount = 0;
			switch( config.tag ) {
				case TagEnum.GOLD :
					amount = config.GetAmount();
					break;
				case TagEnum.FOOD :
					amount = config.GetAmount();
					break;
				case TagEnum.collectible_type1 :
				case TagEnum.collectible_type2 :
				case TagEnum.collectible_type3 :
				case TagEnum.collectible_type4 :
				case TagEnum.collectible_type5 :
				case TagEnum.collectible_type6 :
					amount = config.GetAmount();
					break;
				default:
					DBG.Log("Wrong resource tag: " + config.tag.ToString(), DBG.LogSeverity.WARN);
					break;
			}
			// NULL is excluded here as well, after the switch has logged it as a wrong tag.
			if( config.tag != TagEnum.NULL && amount != 0 )
				Main.GetInstance().pm.DebugSetResource(config.tag, amount);
		}
		Main.GetInstance().SavePlayerState();
	}
	
	/// <summary>
	/// Removes every hiddenObject entity from the world and from the simulation, iterating a copy
	/// of the query result backwards.
	/// </summary>
	IEnumerator ClearAllBuildingSlots()
	{ 
		List<EntityController> allShellBuildings = new List<EntityController>(Main.GetInstance().tagQuery.Get( TagEnum.hiddenObject ));
		for (int i = allShellBuildings.Count - 1; i >= 0; i--)
		{
			main.GetWorld().RemoveObjectBuilding(allShellBuildings[i]);
			Main.GetInstance().RemoveFromSimulation(allShellBuildings[i]);
		}
		yield return 0;
	}
	
	/// <summary>
	/// Processes the add queue so newly created buildings are counted, then returns the building of
	/// the given type farthest from thisBuilding. Returns null when none exist, and also when every
	/// candidate is at distance 0, because only a strictly greater distance replaces the initial 0.
	/// </summary>
	EntityController FindFarthestBuilding(EntityController thisBuilding, TagEnum type)
	{
		EntityController otherBuilding = null;
		float maxDistance = 0.0f;
		main.ProcessAddToSimulationQueueNow();
		List<EntityController> buildingsInLevel = main.tagQuery.Get(type);
		
		if (buildingsInLevel.Count <= 0)
		{
			DBG.Log("No building of " + type + "found.", DBG.LogSeverity.WARN);
			return otherBuilding;
		}
		
		for (int i = 0; i < buildingsInLevel.Count; i++)
		{
			float distance = Vector3.Distance(thisBuilding.isobody.position, buildingsInLevel[i].isobody.position);
			if (distance > maxDistance)
			{
				otherBuilding = buildingsInLevel[i];
				maxDistance = distance;
			}
		}
		
		return otherBuilding;
	}
	
	/// <summary>
	/// Same search over a given list; an empty list yields null.
	/// </summary>
	EntityController FindFarthestBuilding(EntityController thisBuilding, List<EntityController> possibleBuildings)
	{
		EntityController otherBuilding = null;
		float maxDistance = 0.0f;
		main.ProcessAddToSimulationQueueNow();
		
		for (int i = 0; i < possibleBuildings.Count; i++)
		{
			float distance = Vector3.Distance(thisBuilding.isobody.position, possibleBuildings[i].isobody.position);
			if (distance > maxDistance)
			{
				otherBuilding = possibleBuildings[i];
				maxDistance = distance;
			}
		}
		
		return otherBuilding;
	}

	/// <summary>
	/// Maps the level number to a protection radius through TCProtectionRange, e.g. level 8 gives
	/// 9; levels outside 1–9 get the last entry. Yields one frame.
	/// </summary>
	IEnumerator SetTowncenterProtectionRange(MongolLevelConfig level)
	{
		if ( level.level >= 1 && level.level <= 3 ){
			currentTCProtectionRange = TCProtectionRange[0];
		}else if ( level.level >= 4 && level.level <= 6 ){
			currentTCProtectionRange = TCProtectionRange[1];
		}else if ( level.level >= 7 && level.level <= 9 ){
			currentTCProtectionRange = TCProtectionRange[2];
		}else{
			currentTCProtectionRange = TCProtectionRange[3];
		}
		yield return 0;
	}
	
	/// <summary>
	/// Resets the general's level stat, unlocks the troop if it is locked, then calls
	/// UpgradeTroopLevel once per level, e.g. three calls for level 3.
	/// </summary>
	void UpgradeGeneralLevelOnPlayerModel(TagEnum activeGeneral, int level)
	{
		ResetGeneralLevelOnPlayerModel( activeGeneral );
		if (!Main.GetInstance().pm.IsTroopUnlocked(activeGeneral))
		{
			Main.GetInstance().pm.UnlockTroop(activeGeneral);
		}
		for (int i = 0; i < level; i++)
		{
			Main.GetInstance().pm.UpgradeTroopLevel(activeGeneral); 
		}
	}
	
	/// <summary>
	/// Builds the stat tag from the general's enum name plus "_level", e.g. general_mongol_level,
	/// and subtracts its current total.
	/// </summary>
	void ResetGeneralLevelOnPlayerModel(TagEnum activeGeneral)
	{
		TagEnum levelTag = Tag.GetTagFromString( activeGeneral + "_level" );
		int currentLevel = Main.GetInstance().pm.GetTotalStat(levelTag);
		Main.GetInstance().pm.SimSubtract( levelTag, currentLevel );
	}
	
	/// <summary>
	/// Each toggle handler below flips its flag, clears the current selection with DoUnselect and
	/// plays its tween forward or in reverse to match the new state.
	/// </summary>
	public void OnUseVariantMarblesClick()
	{
		m_useMarblesForVariants = ! m_useMarblesForVariants;
		
		Main.GetInstance().inputHandler.DoUnselect( false );
		
		if ( m_useMarblesForVariants )
		{
			variantMarblesTween.PlayForward();
		}
		else
		{
			variantMarblesTween.PlayReverse();
		}
	}
	
	public void OnSaveLevelsClick()
	{
		m_saveLevels = ! m_saveLevels;
		
		Main.GetInstance().inputHandler.DoUnselect( false );
		
		if ( m_saveLevels )
		{
			saveLevelsTween.PlayForward();
		}
		else
		{
			saveLevelsTween.PlayReverse();
		}
	}
	
	public void OnClearSlotsClick()
	{
		m_clearSlotsBeforeSave = ! m_clearSlotsBeforeSave;
		
		Main.GetInstance().inputHandler.DoUnselect( false );
		if ( m_clearSlotsBeforeSave )
		{
			clearSlotsTween.PlayForward();
		}
		else
		{
			clearSlotsTween.PlayReverse();
		}
	}
	
	public void OnShowProtectionRangeClick()
	{
		m_showProtectionRange = ! m_showProtectionRange;

		Main.GetInstance().inputHandler.DoUnselect( false );
		
		if ( m_showProtectionRange )
		{
			showProtectionRangeTween.PlayForward();
		}
		else
		{
			showProtectionRangeTween.PlayReverse();
		}
	}
	
	/// <summary>
	/// The shell toggles take effect only when ChooseShellSuffixes runs at the start of the next
	/// build.
	/// </summary>
	public void OnUseAShellsClick()
	{
		m_useAShells = ! m_useAShells;
		
		Main.GetInstance().inputHandler.DoUnselect( false );
		if ( m_useAShells )
		{
			useAShellsTween.PlayForward();
		}
		else
		{
			useAShellsTween.PlayReverse();
		}
	}
	
	public void OnUseBShellsClick()
	{
		m_useBShells = ! m_useBShells;
		
		Main.GetInstance().inputHandler.DoUnselect( false );
		if ( m_useBShells )
		{
			useBShellsTween.PlayForward();
		}
		else
		{
			useBShellsTween.PlayReverse();
		}
	}
	
	public void OnUseCShellsClick()
	{
		m_useCShells = ! m_useCShells;
		
		Main.GetInstance().inputHandler.DoUnselect( false );
		if ( m_useCShells )
		{
			useCShellsTween.PlayForward();
		}
		else
		{
			useCShellsTween.PlayReverse();
		}
	}
	
	//Expose public vars
	public void SetStartingLevel()
	{
		// Each Set method parses its label with Convert.ToInt32, which throws FormatException on
		// non-numeric text and leaves the field unchanged; range checks happen only when a run
		// starts.
		m_startingLevel = Convert.ToInt32(startingLevelInput.text);
	}
	public void SetEndingLevel()
	{
		m_endingLevel = Convert.ToInt32(endingLevelInput.text);
	}
	public void SetNumberOfVariants()
	{
		m_numOfVariants = Convert.ToInt32(numVariantsInput.text);
	}
	public void SetForcedVariant()
	{
		// -1 turns forcing off.
		m_forcedVariant = Convert.ToInt32(forceVariantInput.text);
	}
	public void SetNumVariantsInVariantBag()
	{
		m_numVariantsInVariantBag = Convert.ToInt32(variantsPerBagInput.text);
	}
	public void SetNumLevelsInVariantBag()
	{
		m_numLevelsInVariantBag = Convert.ToInt32(levelsPerBagInput.text);
	}
    public void SetNumProtectedInTownCenterBag()
	{
		// 0 turns town-center protection off for every level.
		m_numProtectedInTownCenterBag = Convert.ToInt32(numProtectedTCInput.text);
	}
    public void SetNumLevelsInTownCenterBag()
	{
		m_numLevelsInTownCenterBag = Convert.ToInt32(numLevelsForTCInput.text);
	}
}
