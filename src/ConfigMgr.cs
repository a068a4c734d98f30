/*
 * Builds SpriteConfig records (resource path, animation name, flip flag and sprite type) for each
 * kind of moving unit and for rotating shooters. It also builds state-keyed DisplayAssetConfig
 * lists from an XML node. Each Init method fills a static nested dictionary with null
 * placeholders, then makes a second pass that fills every slot through the matching Get builder.
 * The troop, citizen and defender getters create missing dictionary levels and store what they
 * build. The other getters index the dictionary directly, so their Init must run first, and on a
 * null slot they build a config without storing it. The EntityController overloads read level,
 * artset, direction and entity id, then delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// All state lives in the static dictionaries below and is shared by every caller. Init methods
/// that call Clear drop every old entry. The troop, citizen and defender Init methods only replace
/// the subtree of each type they iterate, so keys for other types survive a second Init.
/// </summary>
public static class ConfigMgr
{
	// Keyed by [troopType][level][artset][action][direction]
	private static readonly Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>> m_troopSpriteConfigs = new Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>>(TagEnumComparer.Instance);

	// Keyed by [gender][level][artset][action][direction]
	private static readonly Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>> m_citizenSpriteConfigs = new Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>>(TagEnumComparer.Instance);

	// Keyed by [type][level][artset][action][direction]
	private static readonly Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>> m_mercenarySpriteConfigs = new Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>>(TagEnumComparer.Instance);
	
	// Keyed by [defenderType][level][artset][action][direction]
	private static readonly Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>> m_defenderSpriteConfigs = new Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>>(TagEnumComparer.Instance);

	// Keyed by [general][level][artset][action][direction]
	private static readonly Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>> m_generalSpriteConfigs = new Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>>(TagEnumComparer.Instance);

	// Keyed by [animalType][action][direction]
	private static readonly Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>> m_faunaSpriteConfigs = new Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>(TagEnumComparer.Instance);

	// Keyed by [level][action][direction]
	private static readonly Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>> m_caravanSpriteConfigs = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>();

	// Keyed by [level][action][direction]
	private static readonly Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>> m_merchantSpriteConfigs = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>();

	// Keyed by [level][action][direction]
	private static readonly Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>> m_emissarySpriteConfigs = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>();

	// Keyed by [level][action][direction]
	private static readonly Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>> m_emissaryGuardSpriteConfigs = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>();

	// Keyed by [type][level][action][direction]
	private static readonly Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>> m_rotatingShooterImageConfigs = new Dictionary<TagEnum, Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>();

	// Keyed by [level][action][direction]
	private static readonly Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>> m_leagueBoatSpriteConfigs = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>();

	/// <summary>
	/// Builds the display-asset map for one unit from its XML config. Each state name, such as
	/// "default_level_3_wave", maps to a one-element list. Entries are written through the indexer,
	/// so a later pass that produces the same state replaces the earlier entry. The node needs
	/// configType and maxLevels attributes and the directionalActions and directions child lists. A
	/// missing attribute makes the indexer return null and .Value throw, and a non-numeric
	/// maxLevels makes int.Parse throw.
	/// </summary>
	private static Dictionary<string, List<DisplayAssetConfig>> ProcessTroopDisplayConfigs(string goName, XmlNode config)
	{
		Dictionary<string, List<DisplayAssetConfig>> displayAssetConfigs = new Dictionary<string, List<DisplayAssetConfig>>();
		// The shadow entry under state "all" is the one entry added for every configType. A
		// configType other than troop or citizen builds configs in the loop below but stores none
		// of them, so it returns only this entry.
		DisplayAssetConfig displayAssetConfig = new DisplayAssetConfig();
		displayAssetConfig.assetName = "shadowAlpha";
		displayAssetConfig.blinks = true;
		displayAssetConfig.layer = "SHADOW";
		displayAssetConfig.state = "all";
		displayAssetConfig.type = "static";
		displayAssetConfigs[displayAssetConfig.state] = new List<DisplayAssetConfig>()
		{
			displayAssetConfig
		};

		var configType = config.Attributes["configType"].Value;
		List<string> nations = new List<string>();
		List<string> nationSymbols = new List<string>();
		foreach (XmlNode node in config.SelectNodes("nations/nation"))
		{
			nations.Add(node.Attributes["name"].Value);
			nationSymbols.Add(node.Attributes["symbol"].Value);
		}

		List<string> directionalActions = new List<string>();
		foreach (XmlNode node in config.SelectNodes("directionalActions/directionalAction"))
		{
			directionalActions.Add(node.Attributes["name"].Value);
		}

		List<string> directions = new List<string>();
		foreach (XmlNode node in config.SelectNodes("directions/direction"))
		{
			directions.Add(node.Attributes["name"].Value);
		}

		int maxLevels = int.Parse(config.Attributes["maxLevels"].Value);

		// primaryName is declared outside the loops, so a rename made on one pass (archer to
		// ranged, batteringram to siege) stays in effect for every later level and symbol.
		string primaryName = goName;

		// Each of the three art symbols is crossed with every level from 1 to maxLevels. A
		// maxLevels below 1 skips the loop body and leaves only the shadow entry.
		List<string> forDisplayAssetSymbols = new List<string>(){ "m", "ne", "a" };
		foreach(string forDisplayAssetSymbol in forDisplayAssetSymbols)
		{
			for(int forLevel = 1; forLevel <= maxLevels; forLevel++)
			{
				// Display level names the state and asset level names the art file. State level
				// keeps the untouched loop level for the directional states. The branches below
				// move these apart when a level borrows art from another level.
				var forDisplayAssetLevel = forLevel;
				var forStateLevel = forDisplayAssetLevel;
				var forAssetLevel = forDisplayAssetLevel;

				var forStateSymbol = forDisplayAssetSymbol;
				var forAssetSymbol = forDisplayAssetSymbol;

				// The troop chain tests goName first and primaryName after that. A goName of
				// cavalry, siege, rangedcav or rangedsiege reaches its own branch only because
				// primaryName still equals goName. Example: goName cavalry, level 2, symbol ne
				// gives display level 3 but asset level 2 and symbol m. The wave entry is
				// therefore "2m_cavalry_wave" under state "default_level_3_wave".
				if (configType == "troop")
				{
					if (goName == "archer")
					{
						primaryName = "ranged";
					}
					else if (goName == "batteringram")
					{
						// Battering ram levels below 4 write the level-4 die and wave states. The
						// level-4 pass runs after them, so its entries replace theirs.
						if (forDisplayAssetLevel < 4)
						{
							forDisplayAssetLevel = 4;
						}
						primaryName = "siege";
					}
					else if (goName == "citizen")
					{
						primaryName = "citizen";
					}
					else if (goName == "citizen_f")
					{
						primaryName = "citizen";
					}
					else if(primaryName == "cavalry")
					{
						if (forDisplayAssetLevel < 3)
						{
							forAssetSymbol = "m";
							forDisplayAssetLevel = 3;
						}
					}
					else if(primaryName == "siege")
					{
						if (forDisplayAssetLevel < 4)
						{
							forAssetSymbol = "m";
							forDisplayAssetLevel = 4;
						}
					}
					else if(primaryName == "rangedcav")
					{
						// Ranged cavalry art stops at asset level 6. Higher levels reuse that art
						// but keep their own state level.
						if(forDisplayAssetLevel > 6)
						{
							forAssetLevel = 6;
						}
						primaryName = "rangedcav";
					}
					else if (primaryName == "rangedsiege")
					{
						// Ranged siege uses level-4 m art for the wave and directional assets at
						// every level. The ne pass still switches the symbol to n further down.
						forAssetLevel = 4;
						forAssetSymbol = "m";
					}
					// Level 1 has only medieval art, so every symbol falls back to m here. This
					// check runs after the per-unit branches and overrides them.
					if (forDisplayAssetLevel == 1)
					{
						forAssetSymbol = "m";
					}

					// Die and wave states carry no symbol, so the m, ne and a passes all write the
					// same key. The entry from the a pass is the one kept.
					displayAssetConfig = new DisplayAssetConfig();
					displayAssetConfig.assetName = "FX_Death_Small";
					displayAssetConfig.layer = "PROJECTILES";
					displayAssetConfig.state = "default_level_" + forDisplayAssetLevel + "_die";
					displayAssetConfig.type = "static";
					displayAssetConfigs[displayAssetConfig.state] = new List<DisplayAssetConfig>()
					{
						displayAssetConfig
					};

					displayAssetConfig = new DisplayAssetConfig();
					displayAssetConfig.assetName = forAssetLevel + forAssetSymbol + "_" + primaryName + "_wave";
					displayAssetConfig.layer = "OBJECT";
					displayAssetConfig.state = "default_level_" + forDisplayAssetLevel + "_wave";
					displayAssetConfig.type = "static";
					displayAssetConfigs[displayAssetConfig.state] = new List<DisplayAssetConfig>()
					{
						displayAssetConfig
					};
				}

				// Citizen art exists only up to level 3. Higher levels reuse level-3 art, with n
				// standing in for ne, and levels up to 3 always use m. Example: goName citizen,
				// level 5, symbol ne gives asset "3n_citizen_wave" under state "ne_level_5_wave".
				// Level 2 gives "2m_citizen_wave" under "level_2_wave".
				if (configType == "citizen")
				{
					if (forDisplayAssetLevel > 3)
					{
						forAssetLevel = 3;
					}

					if (forDisplayAssetSymbol == "ne")
					{
						forAssetSymbol = "n";
					}
					if (forDisplayAssetLevel <= 3)
					{
						forAssetSymbol = "m";
					}

					displayAssetConfig = new DisplayAssetConfig();
					displayAssetConfig.assetName = forAssetLevel + forAssetSymbol + "_" + primaryName + "_wave";
					displayAssetConfig.layer = "OBJECT";
					displayAssetConfig.state = "level_" + forDisplayAssetLevel + "_wave";
					// States above level 3 are prefixed with the display symbol, which keeps the
					// three symbol passes apart. States up to level 3 share one key, so the last
					// pass wins.
					if (forDisplayAssetLevel > 3)
					{
						displayAssetConfig.state = forDisplayAssetSymbol + "_" + displayAssetConfig.state;
					}
					displayAssetConfig.type = "static";
					displayAssetConfigs[displayAssetConfig.state] = new List<DisplayAssetConfig>()
					{
						displayAssetConfig
					};

					displayAssetConfig = new DisplayAssetConfig();
					displayAssetConfig.assetName =  forAssetLevel + forAssetSymbol + "_" + primaryName + "_celebrate";
					displayAssetConfig.layer = "OBJECT";
					displayAssetConfig.state = "level_" + forDisplayAssetLevel + "_celebrate";
					if (forDisplayAssetLevel > 3)
					{
						displayAssetConfig.state = forDisplayAssetSymbol + "_" + displayAssetConfig.state;
					}
					displayAssetConfig.type = "static";
					displayAssetConfigs[displayAssetConfig.state] = new List<DisplayAssetConfig>()
					{
						displayAssetConfig
					};

					displayAssetConfig = new DisplayAssetConfig();
					displayAssetConfig.assetName = forAssetLevel + forAssetSymbol + "_" + primaryName + "_exclaim";
					displayAssetConfig.layer = "OBJECT";
					displayAssetConfig.state = "level_" + forDisplayAssetLevel + "_exclaim";
					if (forDisplayAssetLevel > 3)
					{
						displayAssetConfig.state = forDisplayAssetSymbol + "_" + displayAssetConfig.state;
					}
					displayAssetConfig.type = "static";
					displayAssetConfigs[displayAssetConfig.state] = new List<DisplayAssetConfig>()
					{
						displayAssetConfig
					};
				}

				// Directional states cross every action with every direction read from the XML.
				// The asset action and direction may be replaced with substitutes, but the state
				// always keeps the requested ones.
				foreach(string forDisplayAssetAction in directionalActions)
				{
					foreach(string forDisplayAssetDirection in directions)
					{
						var forDisplayAssetDirectionToUse = forDisplayAssetDirection;
						var forDisplayAssetActionToUse = forDisplayAssetAction;

						// Make sure we show good ne and m graphics
						if (forDisplayAssetSymbol == "ne")
						{
							// This runs after the level checks above. On the ne pass every
							// directional asset therefore uses n, even at levels where the die,
							// wave, celebrate and exclaim entries fell back to m.
							forAssetSymbol = "n";
						}

						// Citizens only have n and s art for walk and idle
						if (configType == "citizen")
						{
							// Example: citizen level 2, symbol m, action attack, direction s. The
							// asset becomes "2m_citizen_hunt_se" under state "level_2_attack_s".
							if (forDisplayAssetAction != "walk" && forDisplayAssetAction != "idle")
							{
								if (forDisplayAssetDirection == "s")
								{
									forDisplayAssetDirectionToUse = "se";
								}
								if (forDisplayAssetDirection == "n")
								{
									forDisplayAssetDirectionToUse = "ne";
								}
							}

							// Use the walk state for run
							if (forDisplayAssetAction == "run")
							{
								forDisplayAssetActionToUse = "walk";
							}

							// Use the hunt state for attack
							if (forDisplayAssetAction == "attack")
							{
								forDisplayAssetActionToUse = "hunt";
							}

							if (forStateLevel > 3)
							{
								forAssetLevel = 3;
							}
						}


						// Example (troop, goName soldier, symbol ne, level 2, action walk,
						// direction e): the asset becomes "2n_soldier_walk_e". After the prefix
						// added below, the state becomes "default_ne_level_2_walk_e".
						displayAssetConfig = CreateDisplayAssetConfig(primaryName, forStateLevel, forAssetLevel, forStateSymbol, forAssetSymbol, forDisplayAssetAction, forDisplayAssetActionToUse, forDisplayAssetDirection, forDisplayAssetDirectionToUse);

						if (configType == "troop")
						{
							// Troop directional states always carry the display symbol, so the
							// three symbol passes never collide here.
							displayAssetConfig.state = "default_" + forDisplayAssetSymbol + "_" + displayAssetConfig.state;
							displayAssetConfigs[displayAssetConfig.state] = new List<DisplayAssetConfig>()
							{
								displayAssetConfig
							};
						}
						else if (configType == "citizen")
						{
							// Citizen directional states get the symbol prefix only above level 3,
							// matching the wave, celebrate and exclaim states.
							if (forStateLevel > 3)
							{
								displayAssetConfig.state = forDisplayAssetSymbol + "_" + displayAssetConfig.state;
							}
							displayAssetConfigs[displayAssetConfig.state] = new List<DisplayAssetConfig>()
							{
								displayAssetConfig
							};
						}
					}
				}
			}
		}

		return displayAssetConfigs;
	}

	/// <summary>
	/// Joins the two halves of a display entry. The asset name comes from the art-side level,
	/// symbol, action and direction. The state key comes from the requested level, action and
	/// direction. The state carries no symbol; callers add it. Example: (citizen, 5, 3, ne, n,
	/// attack, hunt, s, se) gives asset "3n_citizen_hunt_se" and state "level_5_attack_s".
	/// </summary>
	private static DisplayAssetConfig CreateDisplayAssetConfig(
		string primaryName,
		int stateLevel,
		int assetLevel,
		string stateSymbol,
		string assetSymbol,
		string stateAction,
		string assetAction,
		string stateDirection,
		string assetDirection)
	{
		DisplayAssetConfig displayAssetConfig = new DisplayAssetConfig
		{
			assetName = assetLevel + assetSymbol + "_" + primaryName + "_" + assetAction + "_" + assetDirection,
			state = "level_" + stateLevel + "_" + stateAction + "_" + stateDirection,
			type = "static",
			layer = "OBJECT"
		};

		return displayAssetConfig;
	}

	/// <summary>
	/// Fills the citizen tree for levels 1 to 8 and every gender, artset, citizen action and 8-way
	/// direction. The first pass lays down null slots and the second pass builds them. Because each
	/// slot starts as null, GetCitizenSpriteConfig stores the new config itself.
	/// </summary>
	public static void InitCitizenSpriteConfigs()
	{
		List<int> levels = new List<int>() { 1, 2, 3, 4, 5, 6, 7, 8 };
		IEnumerable<TagEnum> artsets = GlobalVars.artsets;
		List<TagEnum> directions = GlobalVars.directions_8;
		IEnumerable<TagEnum> genders = GlobalVars.genders;
		List<TagEnum> actions = GlobalVars.citizenActions;

		foreach (TagEnum gender in genders)
		{
			// Assigning a fresh dictionary replaces whatever this gender held before. Genders not
			// in the list keep their old entries.
			var citizenGenderAnimationConfigs = m_citizenSpriteConfigs[gender] = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>();
			foreach (int level in levels)
			{
				var citizenGenderLevelAnimationConfigs = citizenGenderAnimationConfigs[level] = new Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>(TagEnumComparer.Instance);
				foreach (TagEnum artset in artsets)
				{
					var citizenGenderLevelArtsetAnimationConfigs = citizenGenderLevelAnimationConfigs[artset] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
					foreach (TagEnum action in actions)
					{
						var citizenActionDirectionConfigs = citizenGenderLevelArtsetAnimationConfigs[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
						foreach (TagEnum direction in directions)
						{
							citizenActionDirectionConfigs[direction] = null;
						}
					}
				}
			}
		}

		foreach (TagEnum gender in genders)
		{
			foreach (int level in levels)
			{
				foreach (TagEnum artset in artsets)
				{
					foreach (TagEnum action in actions)
					{
						foreach (TagEnum direction in directions)
						{
							// GetCitizenSpriteConfig builds each null placeholder, and this loop
							// stores the result.
							var citizenSpriteConfig = GetCitizenSpriteConfig(gender, level, artset, action, direction);
							m_citizenSpriteConfigs[gender][level][artset][action][direction] = citizenSpriteConfig;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills the troop tree for levels 1 to 8 and every troop type, artset, troop action and 8-way
	/// direction. Battering rams also get the sapper actions. Slots are built through
	/// GetBarracksTroopSpriteConfig, which treats the null placeholders as missing.
	/// </summary>
	public static void InitTroopSpriteConfigs()
	{
		List<TagEnum> troopTypes = GlobalVars.troopTypes;
		List<int> levels = new List<int>() { 1, 2, 3, 4, 5, 6, 7, 8 };
		IEnumerable<TagEnum> artsets = GlobalVars.artsets;
		List<TagEnum> directions = GlobalVars.directions_8;

		List<TagEnum> troopActions = GlobalVars.troopActions;
		List<TagEnum> sapperActions = GlobalVars.sapperActions;

		foreach (TagEnum troopType in troopTypes)
		{
			var troopTypeLevels = m_troopSpriteConfigs[troopType] = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>();
			foreach (int level in levels)
			{
				var troopTypeLevelArtsets = troopTypeLevels[level] = new Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>(TagEnumComparer.Instance);
				foreach (TagEnum artset in artsets)
				{
					var troopTypeLevelArtsetAction = troopTypeLevelArtsets[artset] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
					foreach (TagEnum action in troopActions)
					{
						var troopTypeLevelArtsetActionDirections = troopTypeLevelArtsetAction[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
						foreach (TagEnum direction in directions)
						{
							troopTypeLevelArtsetActionDirections[direction] = null;
						}
					}

					// Only the battering ram gets sapper-action slots. A sapper action asked for
					// on another troop type goes through the lazy path in
					// GetBarracksTroopSpriteConfig instead.
					if (troopType == TagEnum.batteringram)
					{
						foreach (TagEnum action in sapperActions)
						{
							var troopTypeLevelArtsetActionDirections = troopTypeLevelArtsetAction[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
							foreach (TagEnum direction in directions)
							{
								troopTypeLevelArtsetActionDirections[direction] = null;
							}
						}
					}
				}
			}
		}

		foreach (TagEnum troopType in troopTypes)
		{
			foreach (int level in levels)
			{
				foreach (TagEnum artset in artsets)
				{
					foreach (TagEnum action in troopActions)
					{
						foreach (TagEnum direction in directions)
						{
							// GetBarracksTroopSpriteConfig builds each null placeholder, and this
							// assignment stores the result.
							m_troopSpriteConfigs[troopType][level][artset][action][direction] = GetBarracksTroopSpriteConfig(troopType, level, artset, action, direction);
						}
					}

					if (troopType == TagEnum.batteringram)
					{
						foreach (TagEnum action in sapperActions)
						{
							foreach (TagEnum direction in directions)
							{
								m_troopSpriteConfigs[troopType][level][artset][action][direction] = GetBarracksTroopSpriteConfig(troopType, level, artset, action, direction);
							}
						}
					}
				}
			}
		}
	}


	/// <summary>
	/// Mercenaries get a single level (1) and a single artset (DEFAULT). GetMercenarySpriteConfig
	/// indexes the tree directly, so a call with any other level or artset throws
	/// KeyNotFoundException.
	/// </summary>
	public static void InitMercenarySpriteConfigs()
	{
		m_mercenarySpriteConfigs.Clear();
		List<TagEnum> troopTypes = GlobalVars.mercTypes;
		List<int> levels = new List<int>() { 1 };
		List<TagEnum> artsets = new List<TagEnum>() { TagEnum.DEFAULT };
		List<TagEnum> directions = GlobalVars.directions_8;

		List<TagEnum> troopActions = GlobalVars.troopActions;

		foreach (TagEnum troopType in troopTypes)
		{
			var troopTypeLevels = m_mercenarySpriteConfigs[troopType] = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>();
			foreach (int level in levels)
			{
				var troopTypeLevelArtsets = troopTypeLevels[level] = new Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>(TagEnumComparer.Instance);
				foreach (TagEnum artset in artsets)
				{
					var troopTypeLevelArtsetAction = troopTypeLevelArtsets[artset] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
					foreach (TagEnum action in troopActions)
					{
						var troopTypeLevelArtsetActionDirections = troopTypeLevelArtsetAction[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
						foreach (TagEnum direction in directions)
						{
							troopTypeLevelArtsetActionDirections[direction] = null;
						}
					}
				}
			}
		}

		foreach (TagEnum troopType in troopTypes)
		{
			foreach (int level in levels)
			{
				foreach (TagEnum artset in artsets)
				{
					foreach (TagEnum action in troopActions)
					{
						foreach (TagEnum direction in directions)
						{
							m_mercenarySpriteConfigs[troopType][level][artset][action][direction] = GetMercenarySpriteConfig(troopType, level, artset, action, direction);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills the defender tree for levels 1 to 8 with the troop actions. GetDefenderSpriteConfig
	/// builds and stores each null slot, and the assignment here stores the same object again.
	/// </summary>
	public static void InitDefenderSpriteConfigs()
	{
		List<TagEnum> defenderTypes = GlobalVars.defenderTypes;
		List<int> levels = new List<int>() { 1, 2, 3, 4, 5, 6, 7, 8 };
		IEnumerable<TagEnum> artsets = GlobalVars.artsets;
		List<TagEnum> directions = GlobalVars.directions_8;

		List<TagEnum> troopActions = GlobalVars.troopActions;

		foreach (TagEnum type in defenderTypes)
		{
			var typeLevels = m_defenderSpriteConfigs[type] = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>();
			foreach (int level in levels)
			{
				var typeLevelArtsets = typeLevels[level] = new Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>(TagEnumComparer.Instance);
				foreach (TagEnum artset in artsets)
				{
					var typeLevelArtsetAction = typeLevelArtsets[artset] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
					foreach (TagEnum action in troopActions)
					{
						var typeLevelArtsetActionDirections = typeLevelArtsetAction[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
						foreach (TagEnum direction in directions)
						{
							typeLevelArtsetActionDirections[direction] = null;
						}
					}
				}
			}
		}

		foreach (TagEnum type in defenderTypes)
		{
			foreach (int level in levels)
			{
				foreach (TagEnum artset in artsets)
				{
					foreach (TagEnum action in troopActions)
					{
						foreach (TagEnum direction in directions)
						{
							m_defenderSpriteConfigs[type][level][artset][action][direction] = GetDefenderSpriteConfig(type, level, artset, action, direction);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Generals have only level 1 and the DEFAULT artset. GetGeneralSpriteConfig always reads level
	/// key 1, so any level works, but any artset other than DEFAULT throws KeyNotFoundException.
	/// </summary>
	public static void InitGeneralSpriteConfigs()
	{
		m_generalSpriteConfigs.Clear();
		List<TagEnum> generalTypes = GlobalVars.generalTypes;
		List<int> levels = new List<int>() { 1 };
		List<TagEnum> artsets = new List<TagEnum>() { TagEnum.DEFAULT };
		List<TagEnum> directions = GlobalVars.directions_8;

		List<TagEnum> generalActions = GlobalVars.generalActions;

		foreach (TagEnum generalType in generalTypes)
		{
			var generalTypeLevels = m_generalSpriteConfigs[generalType] = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>();
			foreach (int level in levels)
			{
				var generalTypeLevelArtsets = generalTypeLevels[level] = new Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>(TagEnumComparer.Instance);
				foreach (TagEnum artset in artsets)
				{
					var generalTypeLevelArtsetAction = generalTypeLevelArtsets[artset] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
					foreach (TagEnum action in generalActions)
					{
						var generalTypeLevelArtsetActionDirections = generalTypeLevelArtsetAction[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
						foreach (TagEnum direction in directions)
						{
							generalTypeLevelArtsetActionDirections[direction] = null;
						}
					}
				}
			}
		}

		foreach (TagEnum generalType in generalTypes)
		{
			foreach (int level in levels)
			{
				foreach (TagEnum artset in artsets)
				{
					foreach (TagEnum action in generalActions)
					{
						foreach (TagEnum direction in directions)
						{
							m_generalSpriteConfigs[generalType][level][artset][action][direction] = GetGeneralSpriteConfig(generalType, level, artset, action, direction);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Fauna keys are type, action and direction only; neither level nor artset plays a part. The
	/// lookup throws KeyNotFoundException for a type, action or direction outside these lists.
	/// </summary>
	public static void InitFaunaSpriteConfigs()
	{
		m_faunaSpriteConfigs.Clear();
		List<TagEnum> animalTypes = GlobalVars.faunaTypes;
		List<TagEnum> directions = GlobalVars.directions_8;

		List<TagEnum> animasActions = GlobalVars.faunaActions;

		foreach (TagEnum animalType in animalTypes)
		{
			var animalTypeActions = m_faunaSpriteConfigs[animalType] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
			foreach (TagEnum action in animasActions)
			{
				var typeLevelArtsetActionDirections = animalTypeActions[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
				foreach (TagEnum direction in directions)
				{
					typeLevelArtsetActionDirections[direction] = null;
				}
			}
		}

		foreach (TagEnum animalType in animalTypes)
		{
			foreach (TagEnum action in animasActions)
			{
				foreach (TagEnum direction in directions)
				{
					m_faunaSpriteConfigs[animalType][action][direction] = GetFaunaSpriteConfig(animalType, action, direction);
				}
			}
		}
	}

	/// <summary>
	/// Caravans cover levels 1 to 12, and GetCaravanSpriteConfig maps them onto five art bands.
	/// </summary>
	public static void InitCaravanSpriteConfigs()
	{
		m_caravanSpriteConfigs.Clear();
		List<int> levels = new List<int>() { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
		List<TagEnum> directions = GlobalVars.directions_8;

		List<TagEnum> caravanActions = GlobalVars.caravanActions;

		foreach (int level in levels)
		{
			var levelActions = m_caravanSpriteConfigs[level] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
			foreach (TagEnum action in caravanActions)
			{
				var levelActionDirections = levelActions[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
				foreach (TagEnum direction in directions)
				{
					levelActionDirections[direction] = null;
				}
			}
		}

		foreach (int level in levels)
		{
			foreach (TagEnum action in caravanActions)
			{
				foreach (TagEnum direction in directions)
				{
					m_caravanSpriteConfigs[level][action][direction] = GetCaravanSpriteConfig(level, action, direction);
				}
			}
		}
	}

	/// <summary>
	/// Merchant slots exist for levels 1 to 8, but the builder names distinct art only for levels 1
	/// to 5.
	/// </summary>
	public static void InitMerchantSpriteConfigs()
	{
		m_merchantSpriteConfigs.Clear();
		List<int> levels = new List<int>() { 1, 2, 3, 4, 5, 6, 7, 8 };
		List<TagEnum> directions = GlobalVars.directions_8;

		List<TagEnum> actions = GlobalVars.merchantActions;

		foreach (int level in levels)
		{
			var levelActions = m_merchantSpriteConfigs[level] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
			foreach (TagEnum action in actions)
			{
				var levelActionDirections = levelActions[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
				foreach (TagEnum direction in directions)
				{
					levelActionDirections[direction] = null;
				}
			}
		}

		foreach (int level in levels)
		{
			foreach (TagEnum action in actions)
			{
				foreach (TagEnum direction in directions)
				{
					m_merchantSpriteConfigs[level][action][direction] = GetMerchantSpriteConfig(level, action, direction);
				}
			}
		}
	}

	/// <summary>
	/// Emissary guards and emissaries (next method) share the emissary action list and have only
	/// levels 1 and 2.
	/// </summary>
	public static void InitEmissaryGuardSpriteConfigs()
	{
		m_emissaryGuardSpriteConfigs.Clear();
		List<int> levels = new List<int>() { 1, 2 };
		List<TagEnum> directions = GlobalVars.directions_8;

		List<TagEnum> emissaryActions = GlobalVars.emissaryActions;

		foreach (int level in levels)
		{
			var levelActions = m_emissaryGuardSpriteConfigs[level] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
			foreach (TagEnum action in emissaryActions)
			{
				var levelActionDirections = levelActions[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
				foreach (TagEnum direction in directions)
				{
					levelActionDirections[direction] = null;
				}
			}
		}

		foreach (int level in levels)
		{
			foreach (TagEnum action in emissaryActions)
			{
				foreach (TagEnum direction in directions)
				{
					m_emissaryGuardSpriteConfigs[level][action][direction] = GetEmissaryGuardSpriteConfig(level, action, direction);
				}
			}
		}
	}


	public static void InitEmissarySpriteConfigs()
	{
		m_emissarySpriteConfigs.Clear();
		List<int> levels = new List<int>() { 1, 2 };
		List<TagEnum> directions = GlobalVars.directions_8;

		List<TagEnum> emissaryActions = GlobalVars.emissaryActions;

		foreach (int level in levels)
		{
			var levelActions = m_emissarySpriteConfigs[level] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
			foreach (TagEnum action in emissaryActions)
			{
				var levelActionDirections = levelActions[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
				foreach (TagEnum direction in directions)
				{
					levelActionDirections[direction] = null;
				}
			}
		}

		foreach (int level in levels)
		{
			foreach (TagEnum action in emissaryActions)
			{
				foreach (TagEnum direction in directions)
				{
					m_emissarySpriteConfigs[level][action][direction] = GetEmissarySpriteConfig(level, action, direction);
				}
			}
		}
	}

	/// <summary>
	/// League boats cover levels 1 to 6, the same range the builder's level switch names.
	/// </summary>
	public static void InitLeagueBoatSpriteConfigs()
	{
		m_leagueBoatSpriteConfigs.Clear();
		List<int> levels = new List<int>() { 1, 2, 3, 4, 5, 6 };
		List<TagEnum> directions = GlobalVars.directions_8;

		List<TagEnum> leagueBoatActions = GlobalVars.leagueBoatActions;

		foreach (int level in levels)
		{
			var levelActions = m_leagueBoatSpriteConfigs[level] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
			foreach (TagEnum action in leagueBoatActions)
			{
				var levelActionDirections = levelActions[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
				foreach (TagEnum direction in directions)
				{
					levelActionDirections[direction] = null;
				}
			}
		}

		foreach (int level in levels)
		{
			foreach (TagEnum action in leagueBoatActions)
			{
				foreach (TagEnum direction in directions)
				{
					m_leagueBoatSpriteConfigs[level][action][direction] = GetLeagueBoatSpriteConfig(level, action, direction);
				}
			}
		}
	}

	/// <summary>
	/// Rotating shooters use the 16-way direction list and have levels 1 to 5. They have no artset
	/// key.
	/// </summary>
	public static void InitRotatingShooterImageConfigs()
	{
		m_rotatingShooterImageConfigs.Clear();
		List<int> levels = new List<int>() { 1, 2, 3, 4, 5 };
		List<TagEnum> types = GlobalVars.rotatingShooterTypes;

		List<TagEnum> directions = GlobalVars.directions_16;

		List<TagEnum> actions = GlobalVars.rotatingShooterActions;

		foreach (TagEnum type in types)
		{
			var typeLevels = m_rotatingShooterImageConfigs[type] = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>();
			foreach (int level in levels)
			{
				var typeLevelActions = typeLevels[level] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
				foreach (TagEnum action in actions)
				{
					var typeLevelActionDirections = typeLevelActions[action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
					foreach (TagEnum direction in directions)
					{
						typeLevelActionDirections[direction] = null;
					}
				}
			}
		}

		foreach (TagEnum type in types)
		{
			foreach (int level in levels)
			{
				foreach (TagEnum action in actions)
				{
					foreach (TagEnum direction in directions)
					{
						m_rotatingShooterImageConfigs[type][level][action][direction] = GetRotatingShooterSpriteConfig(type, level, action, direction);
					}
				}
			}
		}
	}

	/// <summary>
	/// Ranged cavalry passes its one name for every level band. _GetTroopSpriteConfig then switches
	/// to cavalry art above prefix 1.
	/// </summary>
	public static SpriteConfig GetRangedCavSpriteConfig(int level, TagEnum artset, TagEnum action, TagEnum direction)
	{
		return _GetTroopSpriteConfig(
			"rangedcav",
			"rangedcav",
			"rangedcav",
			"rangedcav",
			"rangedcav",
			"rangedcav",
			level,
			artset,
			action,
			direction);
	}

	/// <summary>
	/// Soldier levels are shifted down by one inside _GetTroopSpriteConfig, so level 1 loads
	/// prefix-0 art.
	/// </summary>
	public static SpriteConfig GetSoldierSpriteConfig(int level, TagEnum artset, TagEnum action, TagEnum direction)
	{
		return _GetTroopSpriteConfig(
			"soldier",
			"soldier",
			"soldier",
			"soldier",
			"soldier",
			"soldier",
			level,
			artset,
			action,
			direction);
	}

	/// <summary>
	/// Archers use ranged art at every level, with no level offset.
	/// </summary>
	public static SpriteConfig GetRangedSpriteConfig(int level, TagEnum artset, TagEnum action, TagEnum direction)
	{
		return _GetTroopSpriteConfig(
			"ranged",
			"ranged",
			"ranged",
			"ranged",
			"ranged",
			"ranged",
			level,
			artset,
			action,
			direction);
	}

	/// <summary>
	/// Cavalry art is offset up by two levels inside _GetTroopSpriteConfig. Level 1 therefore loads
	/// prefix-3 art, with the symbol taken from the artset.
	/// </summary>
	public static SpriteConfig GetCavalrySpriteConfig(int level, TagEnum artset, TagEnum action, TagEnum direction)
	{
		return _GetTroopSpriteConfig(
			"cavalry",
			"cavalry",
			"cavalry",
			"cavalry",
			"cavalry",
			"cavalry",
			level,
			artset,
			action,
			direction);
	}

	/// <summary>
	/// Lazy, cached troop lookup. It builds any missing dictionary level, builds the config on a
	/// missing or null slot, stores it, and returns the stored object on later calls. Bonus troop
	/// types ignore part of the request: their config is built for a fixed artset (and, for
	/// soldiers and archers, a fixed level) but cached under the requested keys.
	/// </summary>
	public static SpriteConfig GetBarracksTroopSpriteConfig(TagEnum troopType, int level, TagEnum artset, TagEnum action, TagEnum direction)
	{
		SpriteConfig config = null;

		if (!m_troopSpriteConfigs.ContainsKey(troopType))
		{
			m_troopSpriteConfigs[troopType] = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>();
		}

		if (!m_troopSpriteConfigs[troopType].ContainsKey(level))
		{
			m_troopSpriteConfigs[troopType][level] = new Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>(TagEnumComparer.Instance);
		}

		if (!m_troopSpriteConfigs[troopType][level].ContainsKey(artset))
		{
			m_troopSpriteConfigs[troopType][level][artset] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
		}

		if (!m_troopSpriteConfigs[troopType][level][artset].ContainsKey(action))
		{
			m_troopSpriteConfigs[troopType][level][artset][action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
		}

		// A stored null (the placeholders written by InitTroopSpriteConfigs) counts as missing, so
		// it is computed here like a key that is not there.
		if (!m_troopSpriteConfigs[troopType][level][artset][action].TryGetValue(direction, out config) || config == null)
		{
			switch (troopType)
			{
				case TagEnum.soldier:
				{
					config = GetSoldierSpriteConfig(level, artset, action, direction);
					break;
				}
				case TagEnum.bonus_soldier_germany:
				{
					// Example: bonus_soldier_germany at any level builds soldier level 4.
					// _GetTroopSpriteConfig shifts that to 3 with symbol d, giving
					// "Units/3d_soldier/animation".
					config = GetSoldierSpriteConfig(4, TagEnum.GERMANY, action, direction);
					break;
				}
				case TagEnum.bonus_soldier_japan:
				{
					config = GetSoldierSpriteConfig(4, TagEnum.JAPAN, action, direction);
					break;
				}
				case TagEnum.bonus_soldier_rome:
				{
					config = GetSoldierSpriteConfig(4, TagEnum.ROME, action, direction);
					break;
				}
				case TagEnum.archer:
				case TagEnum.garrisoned_archer:
				case TagEnum.garrisoned_barbarian_ranged:
				{
					config = GetRangedSpriteConfig(level, artset, action, direction);
					break;
				}
				case TagEnum.bonus_archer_china:
				{
					// Bonus archers are pinned to level 3 with their nation's artset, for example
					// "Units/3c_ranged/animation" for China.
					config = GetRangedSpriteConfig(3, TagEnum.CHINA, action, direction);
					break;
				}
				case TagEnum.bonus_archer_england:
				{
					config = GetRangedSpriteConfig(3, TagEnum.ENGLAND, action, direction);
					break;
				}
				case TagEnum.cavalry:
				{
					config = GetCavalrySpriteConfig(level, artset, action, direction);
					break;
				}
				case TagEnum.bonus_cavalry_france:
				{
					// Bonus cavalry keeps the requested level and fixes only the artset. Greece
					// then gets the f symbol and the animation2 folder inside
					// _GetTroopSpriteConfig.
					config = GetCavalrySpriteConfig(level, TagEnum.FRANCE, action, direction);
					break;
				}
				case TagEnum.bonus_cavalry_greece:
				{
					config = GetCavalrySpriteConfig(level, TagEnum.GREECE, action, direction);
					break;
				}
				case TagEnum.rangedcav:
				{
					config = GetRangedCavSpriteConfig(level, artset, action, direction);
					break;
				}
				case TagEnum.supplywagon:
				{
					config = GetSupplyWagonSpriteConfig(level, artset, action, direction);
					break;
				}
				case TagEnum.batteringram:
				{
					config = GetBatteringRamSpriteConfig(level, artset, action, direction);
					break;
				}
				case TagEnum.rangedsiege:
				{
					config = GetRangedSiegeSpriteConfig(level, artset, action, direction);
					break;
				}
			}

			// A troop type not handled by the switch stores null, so later calls also return null.
			m_troopSpriteConfigs[troopType][level][artset][action][direction] = config;
		}

		return config;
	}

	/// <summary>
	/// Reads the lookup keys from the entity: its level, its artset, the display's current
	/// direction, and its entity id as the troop type. The following defender and general overloads
	/// read the same four values.
	/// </summary>
	public static SpriteConfig GetBarracksTroopSpriteConfig(EntityController ec, TagEnum action)
	{
		int level = ec.GetLevel();
		TagEnum artset = ec.GetArtset();
		TagEnum direction = ec.display.GetCurrentDirectionName();
		TagEnum troopType = ec.entityId;
		return GetBarracksTroopSpriteConfig(troopType, level, artset, action, direction);
	}

	public static SpriteConfig GetMercenarySpriteConfig(EntityController ec, TagEnum action)
	{
		int level = ec.GetLevel();
		TagEnum artset = ec.GetArtset();
		TagEnum direction = ec.display.GetCurrentDirectionName();
		TagEnum troopType = ec.entityId;
		return GetMercenarySpriteConfig(troopType, level, artset, action, direction);
	}

	public static SpriteConfig GetDefenderSpriteConfig(EntityController ec, TagEnum action)
	{
		int level = ec.GetLevel();
		TagEnum artset = ec.GetArtset();
		TagEnum direction = ec.display.GetCurrentDirectionName();
		TagEnum troopType = ec.entityId;
		return GetDefenderSpriteConfig(troopType, level, artset, action, direction);
	}

	public static SpriteConfig GetGeneralSpriteConfig(EntityController ec, TagEnum action)
	{
		int level = ec.GetLevel();
		TagEnum artset = ec.GetArtset();
		TagEnum direction = ec.display.GetCurrentDirectionName();
		TagEnum generalType = ec.entityId;
		return GetGeneralSpriteConfig(generalType, level, artset, action, direction);
	}

	/// <summary>
	/// Fauna lookups use only the current direction and the entity id.
	/// </summary>
	public static SpriteConfig GetFaunaSpriteConfig(EntityController ec, TagEnum action)
	{
		TagEnum direction = ec.display.GetCurrentDirectionName();
		TagEnum faunaType = ec.entityId;
		return GetFaunaSpriteConfig(faunaType, action, direction);
	}

	/// <summary>
	/// Caravan, merchant, emissary, league boat and guard lookups key on level only, so the entity
	/// id and artset are not read.
	/// </summary>
	public static SpriteConfig GetCaravanSpriteConfig(EntityController ec, TagEnum action)
	{
		int level = ec.GetLevel();
		TagEnum direction = ec.display.GetCurrentDirectionName();
		return GetCaravanSpriteConfig(level, action, direction);
	}

	public static SpriteConfig GetMerchantSpriteConfig(EntityController ec, TagEnum action)
	{
		int level = ec.GetLevel();
		TagEnum direction = ec.display.GetCurrentDirectionName();
		return GetMerchantSpriteConfig(level, action, direction);
	}

	public static SpriteConfig GetEmissarySpriteConfig(EntityController ec, TagEnum action)
	{
		int level = ec.GetLevel();
		TagEnum direction = ec.display.GetCurrentDirectionName();
		return GetEmissarySpriteConfig(level, action, direction);
	}

	public static SpriteConfig GetLeagueBoatSpriteConfig(EntityController ec, TagEnum action)
	{
		int level = ec.GetLevel();
		TagEnum direction = ec.display.GetCurrentDirectionName();
		return GetLeagueBoatSpriteConfig(level, action, direction);
	}

	public static SpriteConfig GetEmissaryGuardSpriteConfig(EntityController ec, TagEnum action)
	{
		int level = ec.GetLevel();
		TagEnum direction = ec.display.GetCurrentDirectionName();
		return GetEmissaryGuardSpriteConfig(level, action, direction);
	}

	/// <summary>
	/// The level comes from the caller, not the entity, and the rotation is used directly as the
	/// direction key. It must be one of the keys InitRotatingShooterImageConfigs created, or the
	/// lookup throws KeyNotFoundException.
	/// </summary>
	public static SpriteConfig GetRotatingShooterSpriteConfig(EntityController ec, int level, TagEnum action, TagEnum rotation)
	{
		TagEnum direction = rotation;
		return GetRotatingShooterSpriteConfig(ec.entityId, level, action, direction);
	}

	/// <summary>
	/// Shared builder for barracks troop art. It picks a name and level prefix from the level band
	/// and a one-letter art symbol from level and artset. It then applies the per-unit adjustments:
	/// the soldier level shift, the +2 cavalry prefix, ranged cavalry's reuse of cavalry art, and
	/// the Greece and Asia cavalry substitutions. Example: soldier, level 1, NEURO, attack, sw
	/// gives level 0, prefix 0 and symbol m, so "Units/0m_soldier/animation" with "attack_se"
	/// flipped.
	/// </summary>
	public static SpriteConfig _GetTroopSpriteConfig(
		string name1a,
		string name1b,
		string name2a,
		string name2b,
		string name3a,
		string name3b,
		int level,
		TagEnum artset,
		TagEnum action,
		TagEnum direction)
	{
		SpriteConfig spriteConfig = new SpriteConfig
		{
			Type = SpriteType.Animated
		};

		string levelPrefix = level.ToString();
		string symbol = string.Empty;
		string name = string.Empty;
		string animationName = action.ToString();

		if (name1a == "soldier")
		{
			// Soldier art starts at prefix 0, so the level drops by one. A soldier at level 0
			// becomes -1, matches no band below, and keeps an empty name.
			level -= 1;
		}

		// Levels 0 and 1 use name1a, level 2 uses name2a, and level 3 and up use name3a. Levels
		// above 8 match no case and keep levelPrefix as first set from the incoming level, before
		// the soldier shift.
		if (level == 0)
		{
			name = name1a;
			levelPrefix = "0";
		}
		else if (level == 1)
		{
			name = name1a;
			levelPrefix = "1";
		}
		else if (level == 2)
		{
			levelPrefix = "2";
			name = name2a;
		}
		else if (level >= 3)
		{
			switch (level)
			{
				case 3:
					levelPrefix = "3";
					break;
				case 4:
					levelPrefix = "4";
					break;
				case 5:
					levelPrefix = "5";
					break;
				case 6:
					levelPrefix = "6";
					break;
				case 7:
					levelPrefix = "7";
					break;
				case 8:
					levelPrefix = "8";
					break;
			}
			name = name3a;
		}

		// Levels 0 to 2 are forced to medieval art. The exceptions are cavalry, which reads its
		// artset from level 1, and ranged cavalry, which reads it from level 2 (its symbol is
		// forced back to m below). An artset not in the switch leaves the symbol empty.
		if (level == 0)
		{
			symbol = "m";
		}
		else if (level == 1 && name != "cavalry")
		{
			// level 1 is always medieval (unless its cavalry)
			symbol = "m";
		}
		else if (level == 2 && name != "cavalry" && name != "rangedcav")
		{
			// level 2 is always medieval (unless its cavalry or rangedcav)
			symbol = "m";
		}
		else
		{
			switch (artset)
			{
				case TagEnum.DEFAULT:
					{
						symbol = "m";
						break;
					}
				case TagEnum.MED:
					{
						symbol = "m";
						break;
					}
				case TagEnum.NEURO:
					{
						symbol = "n";
						break;
					}
				case TagEnum.ASIA:
					{
						symbol = "a";
						break;
					}
				case TagEnum.ENGLAND:
					{
						symbol = "e";
						break;
					}
				case TagEnum.FRANCE:
					{
						symbol = "f";
						break;
					}
				case TagEnum.GERMANY:
					{
						symbol = "d";
						break;
					}
				case TagEnum.GREECE:
					{
						symbol = "g";
						break;
					}
				case TagEnum.JAPAN:
					{
						symbol = "j";
						break;
					}
				case TagEnum.ROME:
					{
						symbol = "r";
						break;
					}
				case TagEnum.CHINA:
					{
						symbol = "c";
						break;
					}
			}
		}

		// Salute sets prefix 3, symbol m and clip wave before the cavalry adjustments below run.
		// Cavalry therefore salutes from prefix 5, and ranged cavalry from prefix-4 cavalry art in
		// animation2.
		if (action == TagEnum.salute)
		{
			levelPrefix = "3";
			symbol = "m";
			animationName = "wave";
		}

		string directionName = direction.ToString();

		// The three west-facing directions reuse the east-facing art mirrored horizontally. Any
		// other direction keeps its own name.
		switch (direction)
		{
			case TagEnum.nw:
				{
					spriteConfig.ShouldFlipHorizontal = true;
					directionName = "ne";
					break;
				}
			case TagEnum.w:
				{
					spriteConfig.ShouldFlipHorizontal = true;
					directionName = "e";
					break;
				}
			case TagEnum.sw:
				{
					spriteConfig.ShouldFlipHorizontal = true;
					directionName = "se";
					break;
				}
		}


		int levelPrefixInt;

		// TryParse runs before the name test, so levelPrefixInt is set for every troop and the
		// ranged-cavalry remap below can read it. Example: cavalry at level 2 with GREECE gets
		// prefix 4, and the Greece patch below turns that into "Units/4f_cavalry/animation2".
		if (int.TryParse(levelPrefix, out levelPrefixInt) && name == "cavalry")
		{
			// cavalry art is offset by two levels
			levelPrefixInt += 2;
			levelPrefix = levelPrefixInt.ToString();
		}

		if (name1a == "rangedcav")
		{
			// rangedcav = only medieval
			symbol = "m";
		}

		string animationFolderName = "animation";
		// Ranged cavalry above prefix 1 loads cavalry art from the animation2 folder, one prefix
		// higher. It never gets the +2 cavalry offset, because that test ran while its name was
		// still rangedcav. Example: level 3 with NEURO gives symbol m, prefix 4 and
		// "Units/4m_cavalry/animation2". Prefixes 7 and 8 match no case and stay as they are.
		if (name == "rangedcav" && levelPrefix != "1")
		{

			name = "cavalry";
			animationFolderName = "animation2";

			switch (levelPrefixInt)
			{
				case 2:
					levelPrefix = "3";
					break;

				case 3:
					levelPrefix = "4";
					break;

				case 4:
					levelPrefix = "5";
					break;

				case 5:
					levelPrefix = "6";
					break;

				case 6:
					levelPrefix = "7";
					break;
			}
		}

		// These patches run after the ranged-cavalry remap. Ranged cavalry's symbol is always m,
		// so only true cavalry reaches them.
		if (name == "cavalry" && symbol == "g") // patch for greece
		{
			symbol = "f";
			animationFolderName = "animation2";
		}

		if (name == "cavalry" && symbol == "a") // patch for asia
		{
			symbol = "n";
			animationFolderName = "animation2";
		}

		// The path pattern is Units/{prefix}{symbol}_{name}/{folder}, for example
		// "Units/3e_ranged/animation".
		spriteConfig.Path = string.Format("Units/{0}{1}_{2}/{3}", levelPrefix, symbol, name, animationFolderName);

		if (action == TagEnum.salute)
		{
			spriteConfig.Animation = animationName;

		}
		else
		{
			spriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
		}
		return spriteConfig;
	}

	/// <summary>
	/// Supply wagons use medieval art at prefix 5, 6 or 7 for levels 1, 2 and 3, and any other
	/// level falls back to 5. The artset is not read, and salute drops the direction like other
	/// troops.
	/// </summary>
	public static SpriteConfig GetSupplyWagonSpriteConfig(int level, TagEnum artset, TagEnum action, TagEnum direction)
	{
		SpriteConfig spriteConfig = new SpriteConfig
		{
			Type = SpriteType.Animated
		};
		string levelPrefix = "5";
		switch (level)
		{
			case 1:
				{
					levelPrefix = "5";
					break;
				}
			case 2:
				{
					levelPrefix = "6";
					break;
				}
			case 3:
				{
					levelPrefix = "7";
					break;
				}
		}
		string animationName = action.ToString();

		string directionName = direction.ToString();

		switch (direction)
		{
			case TagEnum.nw:
				{
					spriteConfig.ShouldFlipHorizontal = true;
					directionName = "ne";
					break;
				}
			case TagEnum.w:
				{
					spriteConfig.ShouldFlipHorizontal = true;
					directionName = "e";
					break;
				}
			case TagEnum.sw:
				{
					spriteConfig.ShouldFlipHorizontal = true;
					directionName = "se";
					break;
				}
		}

		spriteConfig.Path = string.Format("Units/{0}{1}_{2}/animation", levelPrefix, "m", "supplywagon");
		if (action == TagEnum.salute)
		{
			spriteConfig.Animation = animationName;

		}
		else
		{
			spriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
		}
		return spriteConfig;
	}

	/// <summary>
	/// Battering ram levels are offset by three onto the siege art, so level 1 loads
	/// "Units/4m_siege/animation". The artset is not read, and any level is accepted.
	/// </summary>
	public static SpriteConfig GetBatteringRamSpriteConfig(int level, TagEnum artset, TagEnum action, TagEnum direction)
	{
		level += 3;
		SpriteConfig spriteConfig = new SpriteConfig
		{
			Type = SpriteType.Animated
		};
		string levelPrefix = level.ToString();
		string animationName = action.ToString();
		string symbol = "m";

		string directionName = direction.ToString();

		switch (direction)
		{
			case TagEnum.nw:
				{
					spriteConfig.ShouldFlipHorizontal = true;
					directionName = "ne";
					break;
				}
			case TagEnum.w:
				{
					spriteConfig.ShouldFlipHorizontal = true;
					directionName = "e";
					break;
				}
			case TagEnum.sw:
				{
					spriteConfig.ShouldFlipHorizontal = true;
					directionName = "se";
					break;
				}
		}

		spriteConfig.Path = string.Format("Units/{0}{1}_{2}/animation", levelPrefix, symbol, "siege");
		if (action == TagEnum.salute)
		{
			spriteConfig.Animation = string.Format("{0}", animationName);

		}
		else
		{
			spriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
		}
		return spriteConfig;
	}

	/// <summary>
	/// The ranged siege art prefix is chosen by level: 1 gives 4, 2 gives 6, 3 and 4 give 7, and
	/// anything else gives 4. The variable named symbol holds this prefix; the art symbol itself is
	/// always m.
	/// </summary>
	public static SpriteConfig GetRangedSiegeSpriteConfig(int level, TagEnum artset, TagEnum action, TagEnum direction)
	{
		SpriteConfig spriteConfig = new SpriteConfig
		{
			Type = SpriteType.Animated
		};

		// rangedSiege refers to the same object as spriteConfig, so the flips set through it end
		// up on the returned config.
		SpriteConfig rangedSiege = spriteConfig;
		string animationName = action.ToString();

		string symbol = "4";

		switch (level)
		{
			case 1:
				{
					symbol = "4";
					break;
				}
			case 2:
				{
					symbol = "6";
					break;
				}
			case 3:
				{
					symbol = "7";
					break;
				}
			case 4:
				{
					symbol = "7";
					break;
				}
		}


		string directionName = direction.ToString();

		// Handles all 16 directions. The eight main directions use named art, with the west side
		// mirrored. The eight in-between directions use numbered art 2, 4, 6 and 8, where each
		// west-side direction mirrors its east-side partner. Example: w_nw mirrors ne_e, giving
		// "attack_4" flipped. A direction outside these keeps its own name.
		switch (direction)
		{
			case TagEnum.n:
				{
					rangedSiege.ShouldFlipHorizontal = false;
					directionName = "n";
					break;
				}
			case TagEnum.ne:
				{
					rangedSiege.ShouldFlipHorizontal = false;
					directionName = "ne";
					break;
				}
			case TagEnum.e:
				{
					rangedSiege.ShouldFlipHorizontal = false;
					directionName = "e";
					break;
				}
			case TagEnum.se:
				{
					rangedSiege.ShouldFlipHorizontal = false;
					directionName = "se";
					break;
				}
			case TagEnum.s:
				{
					rangedSiege.ShouldFlipHorizontal = false;
					directionName = "s";
					break;
				}
			case TagEnum.sw:
				{
					rangedSiege.ShouldFlipHorizontal = true;
					directionName = "se";
					break;
				}
			case TagEnum.w:
				{
					rangedSiege.ShouldFlipHorizontal = true;
					directionName = "e";
					break;
				}
			case TagEnum.nw:
				{
					rangedSiege.ShouldFlipHorizontal = true;
					directionName = "ne";
					break;
				}
			case TagEnum.n_ne:
				{
					rangedSiege.ShouldFlipHorizontal = false;
					directionName = "2";
					break;
				}
			case TagEnum.ne_e:
				{
					rangedSiege.ShouldFlipHorizontal = false;
					directionName = "4";
					break;
				}
			case TagEnum.e_se:
				{
					rangedSiege.ShouldFlipHorizontal = false;
					directionName = "6";
					break;
				}
			case TagEnum.se_s:
				{
					rangedSiege.ShouldFlipHorizontal = false;
					directionName = "8";
					break;
				}
			case TagEnum.s_sw:
				{
					rangedSiege.ShouldFlipHorizontal = true;
					directionName = "8";
					break;
				}
			case TagEnum.w_sw:
				{
					rangedSiege.ShouldFlipHorizontal = true;
					directionName = "6";
					break;
				}
			case TagEnum.w_nw:
				{
					rangedSiege.ShouldFlipHorizontal = true;
					directionName = "4";
					break;
				}
			case TagEnum.nw_n:
				{
					rangedSiege.ShouldFlipHorizontal = true;
					directionName = "2";
					break;
				}
		}

		// Example: level 2, walk, e gives "Units/6m_rangedsiege/animation" and "walk_e". Salute
		// drops the direction.
		spriteConfig.Path = string.Format("Units/{0}{1}_{2}/animation", symbol, "m", "rangedsiege");
		if (action == TagEnum.salute)
		{
			spriteConfig.Animation = string.Format("{0}", animationName);

		}
		else
		{
			spriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
		}
		return spriteConfig;
	}


	/// <summary>
	/// Lazy citizen lookup. A slot that exists is returned unchanged; missing keys and slots that
	/// hold null are built and stored.
	/// </summary>
	public static SpriteConfig GetCitizenSpriteConfig(
		TagEnum gender,
		int level,
		TagEnum artset,
		TagEnum action,
		TagEnum direction)
	{
		// Each missing level of the tree is created before the slot test, so the assignment and
		// the final read cannot miss a key.
		if (!m_citizenSpriteConfigs.ContainsKey(gender))
		{
			m_citizenSpriteConfigs[gender] = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>();
		}
		
		if (!m_citizenSpriteConfigs[gender].ContainsKey(level))
		{
			m_citizenSpriteConfigs[gender][level] = new Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>(TagEnumComparer.Instance);
		}

		if (!m_citizenSpriteConfigs[gender][level].ContainsKey(artset))
		{
			m_citizenSpriteConfigs[gender][level][artset] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>();
		}

		if (!m_citizenSpriteConfigs[gender][level][artset].ContainsKey(action))
		{
			m_citizenSpriteConfigs[gender][level][artset][action] = new Dictionary<TagEnum, SpriteConfig>();
		}

		// Both a missing direction and a stored null lead to a build. An existing config is
		// returned as it is.
		if (m_citizenSpriteConfigs[gender][level][artset][action].GetValueOrDefault(direction) == null)
		{
			string levelPrefix = "1";
			SpriteConfig spriteConfig = new SpriteConfig
			{
				Type = SpriteType.Animated
			};
			string animationFolderName = "animation";
			string directionName = direction.ToString();

			switch (direction)
			{
				case TagEnum.nw:
					{
						spriteConfig.ShouldFlipHorizontal = true;
						directionName = "ne";
						break;
					}
				case TagEnum.w:
					{
						spriteConfig.ShouldFlipHorizontal = true;
						directionName = "e";
						break;
					}
				case TagEnum.sw:
					{
						spriteConfig.ShouldFlipHorizontal = true;
						directionName = "se";
						break;
					}
			}

			// Female citizens use the same art folder name with a 2 suffix (animation2).
			if (gender == TagEnum.Female)
			{
				animationFolderName += "2";
			}

			// An artset other than the four listed leaves the symbol empty for levels 4 and up.
			string symbol = string.Empty;
			switch (artset)
			{
				case TagEnum.DEFAULT:
					{
						symbol = "m";
						break;
					}
				case TagEnum.MED:
					{
						symbol = "m";
						break;
					}
				case TagEnum.NEURO:
					{
						symbol = "n";
						break;
					}
				case TagEnum.ASIA:
					{
						symbol = "a";
						break;
					}
			}

			// level 1-3 is always medieval art (either male or female).
			if (level < 4)
			{
				symbol = "m";
			}

			// levels 1-3 use art set 1
			// levels 4-6 use art set 3
			// levels 7-8 use art set 5


			if (level < 4)
			{
				levelPrefix = "1";
			}
			else if (level < 7)
			{
				levelPrefix = "3";
			}
			else
			{
				levelPrefix = "5";
			}


			// Example: Female, level 5, ASIA, attack, n gives prefix 3 and symbol a, so
			// "Units/3a_citizen/animation2". The n-to-ne rule below makes the clip "attack_ne".
			spriteConfig.Path = string.Format("Units/{0}{1}_{2}/{3}", levelPrefix, symbol, "citizen", animationFolderName);

			// Only walk and idle have n and s art; other actions use ne and se unflipped. The test
			// reads the raw direction, so it leaves the west-side flips alone.
			if (action != TagEnum.walk && action != TagEnum.idle)
			{
				if (direction == TagEnum.n)
				{
					directionName = "ne";
				}
				if (direction == TagEnum.s)
				{
					directionName = "se";
				}
			}

			// Celebrate, exclaim and wave are single clips with no direction.
			if (action == TagEnum.celebrate || action == TagEnum.exclaim || action == TagEnum.wave)
			{
				spriteConfig.Animation = string.Format("{0}", action);
			}
			else
			{
				spriteConfig.Animation = string.Format("{0}_{1}", action, directionName);
			}

			m_citizenSpriteConfigs[gender][level][artset][action][direction] = spriteConfig;
		}

		return m_citizenSpriteConfigs[gender][level][artset][action][direction];
	}

	/// <summary>
	/// Reads the slot directly, so the mercenary tree must already hold every key; the indexer
	/// throws KeyNotFoundException on any missing level. A null slot is built into a new config
	/// that is returned but not stored, so each call on a null slot builds it again.
	/// </summary>
	public static SpriteConfig GetMercenarySpriteConfig(
		TagEnum troopType,
		int level,
		TagEnum artset,
		TagEnum action,
		TagEnum direction)
	{
		SpriteConfig spriteConfig = m_mercenarySpriteConfigs[troopType][level][artset][action][direction];

		if (spriteConfig == null)
		{
            SpriteConfig newSpriteConfig = new SpriteConfig
			{
				Type = SpriteType.Animated
			};
			string spriteFolder;
			string animationName = action.ToString();

			string levelPrefix = level.ToString();

			// Each mercenary type maps to a fixed art folder. The three ranged-cavalry types
			// instead use folder rangedcav with a merc_N prefix, which is rewritten to cavalry art
			// further down. Unlisted types fall back to "2m_soldier".
			switch (troopType)
			{
				case TagEnum.merc_bronze_archer:
					{
						spriteFolder = "merc_2_ranged";
						break;
					}
				case TagEnum.merc_bronze_rangedcav:
					{
						spriteFolder = "rangedcav";
						levelPrefix = "merc_2";
						break;
					}
				case TagEnum.merc_bronze_soldier:
					{
						spriteFolder = "merc_2_soldier";
						break;
					}
				case TagEnum.merc_classical_warelephant:
					{
						spriteFolder = "merc_elephant";
						break;
					}
				case TagEnum.merc_classical_soldier:
					{
						spriteFolder = "merc_4_soldier";

						break;
					}
				case TagEnum.merc_classical_rangedcav:
					{
						spriteFolder = "rangedcav";
						levelPrefix = "merc_3";
						break;
					}
				case TagEnum.merc_enlightenment_archer:
					{
						spriteFolder = "merc_7_ranged";
						break;
					}
				case TagEnum.merc_enlightenment_cavalry:
					{
						spriteFolder = "merc_7_cav";
						break;
					}
				case TagEnum.merc_gunpowder_rangedcav:
					{
						spriteFolder = "rangedcav";
						levelPrefix = "merc_5";
						break;
					}
				case TagEnum.merc_gunpowder_soldier:
					{
						spriteFolder = "merc_6_soldier";
						break;
					}
				case TagEnum.merc_gunpowder_warelephant:
					{
						spriteFolder = "merc_6_elephant";
						break;
					}
				case TagEnum.merc_iron_archer:
					{
						spriteFolder = "merc_3_ranged";
						break;
					}
				case TagEnum.merc_iron_cavalry:
					{
						spriteFolder = "merc_3_cav";
						break;
					}
				case TagEnum.merc_medieval_archer:
					{
						spriteFolder = "merc_5_ranged";
						break;
					}
				case TagEnum.merc_medieval_cavalry:
					{
						spriteFolder = "merc_5_cav";
						break;
					}
				case TagEnum.barbarian_melee_attacker:
					{
						spriteFolder = "1b_clubber";
						animationName = action.ToString();
						break;
					}
				case TagEnum.barbarian_ranged_attacker:
					{
						spriteFolder = "1b_rockchucker";
						break;
					}
				default:
					{
						spriteFolder = "2m_soldier";
						animationName = action.ToString();
						break;
					}
			}


			string directionName = direction.ToString();

			switch (direction)
			{
				case TagEnum.nw:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "ne";
						break;
					}
				case TagEnum.w:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "e";
						break;
					}
				case TagEnum.sw:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "se";
						break;
					}
			}

			// War elephants play die as a single clip with no direction. Every other action, and
			// every other mercenary, adds the direction.
			if (troopType == TagEnum.merc_classical_warelephant)
			{
				newSpriteConfig.Path = string.Format("Units/{0}/animation", spriteFolder);

				if (action == TagEnum.die)
				{
					newSpriteConfig.Animation = animationName;
				}
				else
				{
					newSpriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
				}
			}
			else if (troopType == TagEnum.merc_gunpowder_warelephant)
			{
				newSpriteConfig.Path = string.Format("Units/{0}/animation", spriteFolder);

				if (action == TagEnum.die)
				{
					newSpriteConfig.Animation = animationName;
				}
				else
				{
					newSpriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
				}
			}
			else
			{
				// Ranged-cavalry mercenaries load cavalry art from animation2, so
				// merc_bronze_rangedcav becomes "Units/merc_2_cav/animation2".
				if (spriteFolder == "rangedcav")
				{
					spriteFolder = "cav";
					newSpriteConfig.Path = string.Format("Units/{0}_{1}/animation2", levelPrefix, spriteFolder);
				}
				else
				{
					newSpriteConfig.Path = string.Format("Units/{0}/animation", spriteFolder);
				}

				newSpriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
			}

			spriteConfig = newSpriteConfig;
		}

		return spriteConfig;
	}

	/// <summary>
	/// Lazy, cached defender lookup that creates missing dictionary levels. As with troops, a
	/// stored null from the init pass is rebuilt like a missing key.
	/// </summary>
	public static SpriteConfig GetDefenderSpriteConfig(
		TagEnum troopType,
		int level,
		TagEnum artset,
		TagEnum action,
		TagEnum direction)
    {
        SpriteConfig config = null;

        if (!m_defenderSpriteConfigs.ContainsKey(troopType))
        {
            m_defenderSpriteConfigs[troopType] = new Dictionary<int, Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>>();
        }

        if (!m_defenderSpriteConfigs[troopType].ContainsKey(level))
        {
            m_defenderSpriteConfigs[troopType][level] = new Dictionary<TagEnum, Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>>(TagEnumComparer.Instance);
        }

        if (!m_defenderSpriteConfigs[troopType][level].ContainsKey(artset))
        {
            m_defenderSpriteConfigs[troopType][level][artset] = new Dictionary<TagEnum, Dictionary<TagEnum, SpriteConfig>>(TagEnumComparer.Instance);
        }

        if (!m_defenderSpriteConfigs[troopType][level][artset].ContainsKey(action))
        {
            m_defenderSpriteConfigs[troopType][level][artset][action] = new Dictionary<TagEnum, SpriteConfig>(TagEnumComparer.Instance);
        }

        if (!m_defenderSpriteConfigs[troopType][level][artset][action].TryGetValue(direction, out config) || config == null)
        {
			SpriteConfig spriteConfig = new SpriteConfig
			{
				Type = SpriteType.Animated
			};
			string levelPrefix = string.Empty;
			string name = string.Empty;
			string animationName = action.ToString();
			string symbol = string.Empty;
			string animationFolderName = "animation";

			// Barbarians use fixed level-1 b art, and defender archers and siege use fixed
			// prefixes. Cavalry and ranged cavalry are offset by two levels, like barracks
			// cavalry. Types not listed here leave the prefix, name and symbol empty.
			switch (troopType) {
				case TagEnum.ftue_barbarian_melee:
					{
						levelPrefix = "1";
						name = "clubber";
						symbol = "b";
						break;
					}
				case TagEnum.barbarian_melee:
					{
						levelPrefix = "1";
						name = "clubber";
						symbol = "b";
						break;
					}
				case TagEnum.barbarian_ranged:
					{
						levelPrefix = "1";
						name = "rockchucker";
						symbol = "b";
						break;
					}
				case TagEnum.defender_archer:
					{
						levelPrefix = "3";
						name = "ranged";
						symbol = "m";
						break;
					}
				// Example: level 2 with ASIA gives prefix 4, symbol n and folder animation2, so
				// "Units/4n_cavalry/animation2". An artset outside the four leaves the symbol
				// empty.
				case TagEnum.defender_cavalry:
					{
						levelPrefix = (level + 2).ToString();
						name = "cavalry";

						// Make sure we show good cavalry icons for the traditional map
						switch (artset)
						{
							case TagEnum.DEFAULT:
							    {
									symbol = "m";
									break;
								}
							case TagEnum.MED:
								{
									symbol = "m";
									break;
								}
							case TagEnum.NEURO:
								{
									symbol = "n";
									break;
								}
							case TagEnum.ASIA:
								{
									symbol = "n";
									animationFolderName = "animation2";
									break;
								}
						}

						break;
					}
				// Ranged-cavalry defenders always load medieval cavalry art from animation2, so
				// level 1 gives "Units/3m_cavalry/animation2".
				case TagEnum.defender_rangedcav:
					{
						levelPrefix = (level + 2).ToString();
						symbol = "m";
						name = "cavalry";
						animationFolderName = "animation2";
						break;
					}
				case TagEnum.defender_siege:
					{
						levelPrefix = "4";
						symbol = "m";
						name = "rangedsiege";

						break;
					}
				// Unlike barracks soldiers, defender soldiers have no level shift. Levels below 3
				// use medieval art.
				case TagEnum.defender_soldier:
					{
						levelPrefix = level.ToString();
						if (level < 3)
						{
							symbol = "m";
						}
						else
						{
							// Make sure we show good soldier icons for the traditional map
							switch (artset)
							{
								case TagEnum.DEFAULT:
									{
										symbol = "m";
										break;
									}
								case TagEnum.MED:
									{
										symbol = "m";
										break;
									}
								case TagEnum.NEURO:
									{
										symbol = "n";
										break;
									}
								case TagEnum.ASIA:
									{
										symbol = "a";
										break;
									}
							}
						}
						name = "soldier";
						
						break;
					}
			}


			string directionName = direction.ToString();

			switch (direction)
			{
				case TagEnum.nw:
					{
						spriteConfig.ShouldFlipHorizontal = true;
						directionName = "ne";
						break;
					}
				case TagEnum.w:
					{
						spriteConfig.ShouldFlipHorizontal = true;
						directionName = "e";
						break;
					}
				case TagEnum.sw:
					{
						spriteConfig.ShouldFlipHorizontal = true;
						directionName = "se";
						break;
					}
			}

			// The elephant and the two named mercenary defenders use fixed folders and ignore the
			// prefix, name and symbol worked out above. Any other type missing from the switch
			// gets the path "Units/_/animation".
			if (troopType == TagEnum.defender_elephant)
			{
				spriteConfig.Path = string.Format("Units/{0}/{1}", "merc_elephant", animationFolderName);
				spriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
			}
			else if (troopType == TagEnum.merc_defender_hittite)
			{
				spriteConfig.Path = string.Format("Units/{0}/{1}", "merc_2_soldier", animationFolderName);
				spriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
			}
			else if (troopType == TagEnum.merc_defender_nubian)
			{
				spriteConfig.Path = string.Format("Units/{0}/{1}", "merc_2_ranged", animationFolderName);
				spriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
			}
			else
			{
				spriteConfig.Path = string.Format("Units/{0}{1}_{2}/{3}", levelPrefix, symbol, name, animationFolderName);
				spriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
			}

			// Stored so that the next call for these keys returns this same object.
			m_defenderSpriteConfigs[troopType][level][artset][action][direction] = spriteConfig;
			config = spriteConfig;
        }

        return config;
    }

	/// <summary>
	/// Always reads level key 1, so every level shares one config, while the artset must be
	/// DEFAULT, the only one Init creates. A null slot is built but not stored.
	/// </summary>
	public static SpriteConfig GetGeneralSpriteConfig(
		TagEnum troopType,
		int level,
		TagEnum artset,
		TagEnum action,
		TagEnum direction)
	{
		SpriteConfig spriteConfig = m_generalSpriteConfigs[troopType][1][artset][action][direction];

		if (spriteConfig == null)
		{
			SpriteConfig newSpriteConfig = new SpriteConfig
			{
				Type = SpriteType.Animated
			};
			string spriteFolder = string.Empty;
			string animationName = action.ToString();

			// Both Genghis Khan types share the genghis folder. An unlisted type leaves the folder
			// empty, giving "Units/g_/animation".
			switch (troopType)
			{
				case TagEnum.general_alexander:
					spriteFolder = "alexander";
					break;
				case TagEnum.general_genghiskhan:
					spriteFolder = "genghis";
					break;
				case TagEnum.general_napoleon:
					spriteFolder = "napoleon";
					break;
				case TagEnum.general_nobunaga:
					spriteFolder = "nobunaga";
					break;
				case TagEnum.general_cleopatra:
					spriteFolder = "cleopatra";
					break;
				case TagEnum.general_mongol:
					spriteFolder = "mongol";
					break;
				case TagEnum.general_mongol_genghiskhan:
					spriteFolder = "genghis";
					break;
			}

			string directionName = direction.ToString();

			switch (direction)
			{
				case TagEnum.nw:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "ne";
						break;
					}
				case TagEnum.w:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "e";
						break;
					}
				case TagEnum.sw:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "se";
						break;
					}
			}

			newSpriteConfig.Path = string.Format("Units/g_{0}/animation", spriteFolder);

			// idle_castle is a single clip with no direction.
			if (action == TagEnum.idle_castle)
			{
				newSpriteConfig.Animation = string.Format("{0}", animationName);
			}
			else
			{
				newSpriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
			}

			spriteConfig = newSpriteConfig;
		}

		return spriteConfig;
	}

	/// <summary>
	/// Fauna lookup by type, action and direction. The slot must already exist, and a null slot is
	/// built but not stored.
	/// </summary>
	public static SpriteConfig GetFaunaSpriteConfig(
		TagEnum faunaType,
		TagEnum action,
		TagEnum direction)
	{
		SpriteConfig spriteConfig = m_faunaSpriteConfigs[faunaType][action][direction];

		if (spriteConfig == null)
		{
			SpriteConfig newSpriteConfig = new SpriteConfig
			{
				Type = SpriteType.Animated
			};
			string animationName = action.ToString();
			string faunaName = string.Empty;

			// All animals except deer play their idle clip for graze; deer have their own graze
			// clip. An unlisted type leaves the name empty.
			switch (faunaType)
			{
				case TagEnum.fox:
					faunaName = "Fox";
					if (action == TagEnum.graze) {
						animationName = "idle";
					}
					break;
				case TagEnum.stag:
					faunaName = "Stag";
					if (action == TagEnum.graze) {
						animationName = "idle";
					}
					break;
				case TagEnum.bear:
				case TagEnum.bear_easy:
					faunaName = "Bear";
					if (action == TagEnum.graze) {
						animationName = "idle";
					}
					break;
				case TagEnum.rabbit:
					faunaName = "Rabbit";
					if (action == TagEnum.graze) {
						animationName = "idle";
					}
					break;
				case TagEnum.boar:
					faunaName = "Boar";
					if (action == TagEnum.graze) {
						animationName = "idle";
					}
					break;
				case TagEnum.deer:
				case TagEnum.FTUE_deer:
					faunaName = "Deer";
					if (action == TagEnum.graze) {
						animationName = "graze";
					}
					break;
			}

			string directionName = direction.ToString();

			switch (direction)
			{
				case TagEnum.nw:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "ne";
						break;
					}
				case TagEnum.w:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "e";
						break;
					}
				case TagEnum.sw:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "se";
						break;
					}
				// Die has no straight n or s art, so those directions fall back to ne and se
				// without a flip. This matters only for deer, since other animals' die clip
				// carries no direction.
				case TagEnum.s:
					{
						if (action == TagEnum.die) {
							newSpriteConfig.ShouldFlipHorizontal = false;
							directionName = "se";
						}
						break;
					}
				case TagEnum.n:
					{
						if (action == TagEnum.die) {
							newSpriteConfig.ShouldFlipHorizontal = false;
							directionName = "ne";
						}
						break;
					}
			}

			// Every branch gives the same animals path.
			switch (faunaType)
			{
				case TagEnum.bear:
				case TagEnum.bear_easy:
				{
					newSpriteConfig.Path = string.Format("Units/animals/animation");
					break;
				}
				case TagEnum.stag:
					{
						newSpriteConfig.Path = string.Format("Units/animals/animation");
						break;
					}
				default:
					{
						newSpriteConfig.Path = string.Format("Units/animals/animation");
						break;
					}
			}

			// Example: Fox, die, sw gives "Fox_die" (the flip flag is still set). Deer, die, n
			// gives "Deer_die_ne", and Stag, walk, w gives "Stag_walk_e" flipped.
			if (action == TagEnum.die && faunaType != TagEnum.deer && faunaType != TagEnum.FTUE_deer) {
				newSpriteConfig.Animation = string.Format("{0}_{1}", faunaName, animationName);	
			} else {
				newSpriteConfig.Animation = string.Format("{0}_{1}_{2}", faunaName, animationName, directionName);
			}
	
			spriteConfig = newSpriteConfig;
		}

		return spriteConfig;
	}

	/// <summary>
	/// Caravan slots must already exist (levels 1 to 12 after Init). A null slot is built but not
	/// stored.
	/// </summary>
	public static SpriteConfig GetCaravanSpriteConfig(
		int level,
		TagEnum action,
		TagEnum direction)
	{
		SpriteConfig spriteConfig = m_caravanSpriteConfigs[level][action][direction];

		if (spriteConfig == null)
		{
			SpriteConfig newSpriteConfig = new SpriteConfig
			{
				Type = SpriteType.Animated
			};
			string animationName = action.ToString();
			string directionName = direction.ToString();
			string levelName = level.ToString();

			string animationFolder = "animation";
			// Levels map onto art bands: 1 to 3 use prefix 1, 4 to 6 use 3, 7 and 8 use 4, 9 and
			// 10 use 6, and everything above uses 7. Inside a band the folder steps through
			// animation, animation2 and animation3. Example: level 5 gives
			// "Units/3m_caravan/animation2".
			if (level <= 3) {
				levelName = "1";
				switch (level) {
					case 1:
						{
							animationFolder = "animation";
							break;
						}
					case 2:
						{
							animationFolder = "animation2";
							break;
						}
					case 3:
						{
							animationFolder = "animation3";
							break;
						}
				}

			} else if (level <= 6) {
				levelName = "3";
				switch ( level ) {
					case 4:
						{
							animationFolder = "animation";
							break;
						}
					case 5:
						{
							animationFolder = "animation2";
							break;
						}
					case 6:
						{
							animationFolder = "animation3";
							break;
						}
				}
			} else if (level <= 8) {
				levelName = "4";
				switch ( level ) {
					case 7:
						{
							animationFolder = "animation";
							break;
						}
					case 8:
						{
							animationFolder = "animation2";
							break;
						}
				}
			} else if (level <= 10) {
				levelName = "6";
				switch ( level ) {
					case 9:
						{
							animationFolder = "animation";
							break;
						}
					case 10:
						{
							animationFolder = "animation2";
							break;
						}
				}
			} else {
				levelName = "7";
				switch ( level ) {
					case 11:
						{
							animationFolder = "animation";
							break;
						}
					case 12:
						{
							animationFolder = "animation2";
							break;
						}
				}
			}

			switch (direction)
			{
				case TagEnum.nw:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "ne";
						break;
					}
				case TagEnum.w:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "e";
						break;
					}
				case TagEnum.sw:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "se";
						break;
					}
			}

			newSpriteConfig.Path = string.Format("Units/{0}m_caravan/{1}", levelName, animationFolder);

			// build is a single clip with no direction.
			if (action == TagEnum.build)
			{
				newSpriteConfig.Animation = "build";
			}
			else
			{
				newSpriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);
			}

			spriteConfig = newSpriteConfig;
		}

		return spriteConfig;
	}

	/// <summary>
	/// Emissary art uses the animation folder at level 1 and animation2 at any other level. The
	/// slot must already exist, and a null slot is built but not stored.
	/// </summary>
	public static SpriteConfig GetEmissarySpriteConfig(
		int level,
		TagEnum action,
		TagEnum direction)
	{
		SpriteConfig spriteConfig = m_emissarySpriteConfigs[level][action][direction];

		if (spriteConfig == null)
		{
			SpriteConfig newSpriteConfig = new SpriteConfig
			{
				Type = SpriteType.Animated
			};
			string animationName = action.ToString();
			string directionName = direction.ToString();
			string lvlFolder;

			if (level == 1)
			{
				lvlFolder = string.Empty;
			}
			else
			{
				lvlFolder = "2";
			}

			// only se art is used
			directionName = "se";
			// Only sw mirrors. Every other direction, including w and nw, shows the se art
			// unflipped.
			if (direction == TagEnum.sw)
			{
				newSpriteConfig.ShouldFlipHorizontal = true;
			}

			newSpriteConfig.Path = string.Format("Units/emissary_01/animation{0}", lvlFolder);
			newSpriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);

			spriteConfig = newSpriteConfig;
		}

		return spriteConfig;
	}

	/// <summary>
	/// League boats always show se art with no flip, whatever the direction. The slot must already
	/// exist.
	/// </summary>
	public static SpriteConfig GetLeagueBoatSpriteConfig(
		int level,
		TagEnum action,
		TagEnum direction)
	{
		SpriteConfig spriteConfig = m_leagueBoatSpriteConfigs[level][action][direction];

		if (spriteConfig == null)
		{
			SpriteConfig newSpriteConfig = new SpriteConfig
			{
				Type = SpriteType.Animated
			};
			string animationName = action.ToString();
			string directionName = "se";
			string boatLevel = string.Empty;
			string suffix = string.Empty;

			// Levels pair up on shared art folders, with the second level of each pair using the 2
			// suffix: levels 1 and 2 use 1_2, 3 and 5 use 3_5, and 4 and 6 use 4_6. Example: level
			// 5 gives "Units/league_boat_3_5/animation2".
			switch ( level ) {
				case 1:
					boatLevel = "1_2";
					break;
				case 2:
					boatLevel = "1_2";
					suffix = "2";
					break;
				case 3:
					boatLevel = "3_5";
					break;
				case 4:
					boatLevel = "4_6";
					break;
				case 5:
					boatLevel = "3_5";
					suffix = "2";
					break;
				case 6:
					boatLevel = "4_6";
					suffix = "2";
					break;
			}

			// An unlisted level logs an error but still returns a config, with the path
			// "Units/league_boat_/animation".
			if (boatLevel == string.Empty) {
				DBG.Log("Art for league boat level: " + level.ToString () + " not found", DBG.LogSeverity.ERROR);
			}

			newSpriteConfig.Path = string.Format("Units/league_boat_{0}/animation{1}", boatLevel, suffix);
			newSpriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);

			spriteConfig = newSpriteConfig;
		}

		return spriteConfig;
	}

	/// <summary>
	/// Guard art shares the emissary folder: level 1 uses animation3 and any other level uses
	/// animation4. As for emissaries, only sw mirrors the se art.
	/// </summary>
	public static SpriteConfig GetEmissaryGuardSpriteConfig(
		int level,
		TagEnum action,
		TagEnum direction)
	{
		SpriteConfig spriteConfig = m_emissaryGuardSpriteConfigs[level][action][direction];

		if (spriteConfig == null)
		{
			SpriteConfig newSpriteConfig = new SpriteConfig
			{
				Type = SpriteType.Animated
			};
			string animationName = action.ToString();
			string directionName = direction.ToString();
			string lvlFolder;

			if (level == 1)
			{
				lvlFolder = "3";
			}
			else
			{
				lvlFolder = "4";
			}

			// only se art is used
			directionName = "se";
			if (direction == TagEnum.sw)
			{
				newSpriteConfig.ShouldFlipHorizontal = true;
			}

			newSpriteConfig.Path = string.Format("Units/emissary_01/animation{0}", lvlFolder);
			newSpriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);

			spriteConfig = newSpriteConfig;
		}

		return spriteConfig;
	}

	/// <summary>
	/// Merchant lookup needs an existing slot. A null slot is built but not stored.
	/// </summary>
	public static SpriteConfig GetMerchantSpriteConfig(
		int level,
		TagEnum action,
		TagEnum direction)
	{
		SpriteConfig spriteConfig = m_merchantSpriteConfigs[level][action][direction];

		if (spriteConfig == null)
		{
			SpriteConfig newSpriteConfig = new SpriteConfig
			{
				Type = SpriteType.Animated
			};
			string animationName = action.ToString();
			string directionName = direction.ToString();

			string levelPrefix = "1";
			string animationFolderName = "animation";

			// Levels 1 and 2 share prefix 1, with folders animation and animation2. Levels 3, 4
			// and 5 use prefixes 4, 5 and 6. Levels 6 to 8, which Init also creates, match no case
			// and get the level-1 art.
			switch (level)
			{
				case 1:
					{
						levelPrefix = "1";
						animationFolderName = "animation";
						break;
					}
				case 2:
					{
						levelPrefix = "1";
						animationFolderName = "animation2";
						break;
					}
				case 3:
					{
						levelPrefix = "4";
						animationFolderName = "animation";
						break;
					}
				case 4:
					{
						levelPrefix = "5";
						animationFolderName = "animation";
						break;
					}
				case 5:
					{
						levelPrefix = "6";
						animationFolderName = "animation";
						break;
					}
			}

			switch (direction)
			{
				case TagEnum.nw:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "ne";
						break;
					}
				case TagEnum.w:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "e";
						break;
					}
				case TagEnum.sw:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						directionName = "se";
						break;
					}

			}

			// Patch for diagonal walking
			if (direction == TagEnum.n)
			{
				directionName = "ne";
			}
			if (direction == TagEnum.s)
			{
				directionName = "se";
			}

			// Example: level 3, walk, n gives "Units/4m_merchant/animation" with "walk_ne".
			newSpriteConfig.Path = string.Format("Units/{0}m_merchant/{1}", levelPrefix, animationFolderName);
			newSpriteConfig.Animation = string.Format("{0}_{1}", animationName, directionName);

			spriteConfig = newSpriteConfig;
		}

		return spriteConfig;
	}

	/// <summary>
	/// Builds turret art for rotating shooters across 16 directions. East-half directions reuse the
	/// west-side suffixes (ne uses 3NW, e uses 5W) with the flip set. Cannon fire uses separate art
	/// with only NE and SE. A null slot is built but not stored.
	/// </summary>
	public static SpriteConfig GetRotatingShooterSpriteConfig(
		TagEnum type,
		int level,
		TagEnum action,
		TagEnum direction)
	{
		SpriteConfig spriteConfig = m_rotatingShooterImageConfigs[type][level][action][direction];

		if (spriteConfig == null)
		{
			SpriteConfig newSpriteConfig;
			string suffix = string.Empty;
			string state;

			// Only cannon fire is a StaticFlipBook; every other combination is Animated.
			newSpriteConfig = new SpriteConfig
			{
				Type = (action == TagEnum.attack && type == TagEnum.cannon) ? SpriteType.StaticFlipBook : SpriteType.Animated
			};

			switch (direction)
			{
				case TagEnum.n:
					{
						newSpriteConfig.ShouldFlipHorizontal = false;
						suffix = "1N";
						break;
					}
				case TagEnum.ne:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						suffix = "3NW";
						break;
					}
				case TagEnum.e:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						suffix = "5W";
						break;
					}
				case TagEnum.se:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						suffix = "7SW";
						break;
					}
				case TagEnum.s:
					{
						newSpriteConfig.ShouldFlipHorizontal = false;
						suffix = "9S";
						break;
					}
				case TagEnum.sw:
					{
						newSpriteConfig.ShouldFlipHorizontal = false;
						suffix = "7SW";
						break;
					}
				case TagEnum.w:
					{
						newSpriteConfig.ShouldFlipHorizontal = false;
						suffix = "5W";
						break;
					}
				case TagEnum.nw:
					{
						newSpriteConfig.ShouldFlipHorizontal = false;
						suffix = "3NW";
						break;
					}
				case TagEnum.n_ne:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						suffix = "2";
						break;
					}
				case TagEnum.ne_e:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						suffix = "4";
						break;
					}
				case TagEnum.e_se:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						suffix = "6";
						break;
					}
				case TagEnum.se_s:
					{
						newSpriteConfig.ShouldFlipHorizontal = true;
						suffix = "8";
						break;
					}
				case TagEnum.s_sw:
					{
						newSpriteConfig.ShouldFlipHorizontal = false;
						suffix = "8";
						break;
					}
				case TagEnum.w_sw:
					{
						newSpriteConfig.ShouldFlipHorizontal = false;
						suffix = "6";
						break;
					}
				case TagEnum.w_nw:
					{
						newSpriteConfig.ShouldFlipHorizontal = false;
						suffix = "4";
						break;
					}
				case TagEnum.nw_n:
					{
						newSpriteConfig.ShouldFlipHorizontal = false;
						suffix = "2";
						break;
					}
			}

			// Idle plays Rotate and attack plays Fire. Any other action leaves the state empty,
			// giving a name such as "Ballista_3m__1N".
			state = string.Empty;
			string folder = "collection";
			switch (action)
			{
				case TagEnum.idle:
					{
						state = "Rotate";
						break;
					}
				case TagEnum.attack:
					{
						state = "Fire";
						// Cannon fire has only NE and SE frames. 3NW (from ne or nw) becomes NE,
						// every other suffix becomes SE, and the flip is inverted.
						if (type == TagEnum.cannon) {
							folder = "animation";
							suffix = suffix == "3NW" ? "NE" : "SE"; // Cannon does not use "NW"
							newSpriteConfig.ShouldFlipHorizontal = !newSpriteConfig.ShouldFlipHorizontal;
						}
						break;
					}
			}

			// Levels 1 and 2 use level-3 art. Level 3 does too, except for the heavy tower, which
			// uses level-5 art like levels 4 and 5.
			string levelString = "3";
			switch (level)
			{
				case 1:
				case 2:
					break;

				case 3:
					if (type == TagEnum.defender_tower_heavy) {
						levelString = "5";
					}

					break;

				case 4:
				case 5:
					{
						levelString = "5";

						// patch to make the cannon face the right way
						if (type == TagEnum.cannon)
						{
							// For a cannon at level 4 or 5 this inverts the flip a second time, so
							// cannon fire there ends with the flip the direction switch chose.
							// Example: cannon, level 4, attack, ne: the switch sets the flip true,
							// the fire rule makes it false, and this line makes it true again. The
							// result is "Catapult_5m_Fire_NE" in the animation folder.
							newSpriteConfig.ShouldFlipHorizontal = !newSpriteConfig.ShouldFlipHorizontal;
						}

						break;
					}
			}

			// Every type other than the cannon uses the Ballista prefix.
			string stateSuffix = type == TagEnum.cannon ? "Catapult" : "Ballista";
			newSpriteConfig.Path = string.Format("Buildings/military_extras/{0}", folder);
			newSpriteConfig.Animation = string.Format("{0}_{1}m_{2}_{3}", stateSuffix, levelString, state, suffix);

			spriteConfig = newSpriteConfig;
		}

		return spriteConfig;
	}
}
