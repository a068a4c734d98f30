/*
 * Static helpers for buildings and related game state. FillWonderInfo turns a wonder's configured
 * bonuses into InfoBarData rows with formatted titles and icon ids. ValidateBuildingCounts
 * compares building counts against limits and reports the excess, which RepairBuildingCounts then
 * consumes to delete the lowest-level extras, so the two are called in that order. Two profanity
 * helpers check or mask text against a word list loaded from Resources on each call. The rest
 * covers Fisher–Yates shuffles, limit and level lookups, small shared types, and batching log
 * lines to the server.
 */
using UnityEngine;
using System.Collections.Generic;

public static partial class Util
{
	// fill data for wonder information win
	public static List<InfoBarData> FillWonderInfo(TagEnum item)
	{
		// Walks every bonus list in the wonder config; entries keyed RANGE or with an empty
		// description are skipped, and each remaining entry yields exactly one row.
		List<InfoBarData> list = new List<InfoBarData>();
		WonderHelperConfig wonderConfig = EntityConfig.Get(item).wonderHelperConfig;
		
		foreach (List<WonderBonus> curList in wonderConfig.wonderBonuses.Values)
		{
			foreach (WonderBonus curValues in curList)
			{
				if (curValues.key != TagEnum.RANGE && curValues.description != string.Empty)
				{
					// The raw amount is the default title, so any bonus type not matched below
					// shows the bare number.
					string title = curValues.amount.ToString();
					string statString = Tag.GetStringFromTag(curValues.key);
					
					if (curValues.bonusType == TagEnum.wonder_harvest)
					{
						// Harvest amounts are fractions, e.g. 0.25 becomes "+25%".
						title = "+" + (curValues.amount * 100).ToString() + "%";
					}
					else if (curValues.bonusType == TagEnum.wonder_road_bonus)
					{
						title = "+" + curValues.amount.ToString() + "%";
					}
					else if (curValues.bonusType == TagEnum.wonder_stat)
					{
						if (statString.Contains("boost") || curValues.key == TagEnum.SLOW || curValues.key == TagEnum.wonder_heal)
						{
							// Stat keys with "time" but not "harvest" get a minus sign, so a time
							// boost shows as "-10%" while a harvest-time boost shows "+10%".
							if (statString.Contains("time") && !statString.Contains("harvest"))
							{
								title = "-";
							}
							else
							{
								title = "+";
							}
							title += curValues.amount.ToString() + "%";
						}
						else if (statString.Contains("defender_")) // display level specific defender names
						{
							// The defender name is looked up at the highest garrison tower level,
							// so the row follows the player's best tower.
							title = TroopConfig.GetDisplayName(curValues.key, Main.GetInstance().pm.GetNation(),  GetHighestGarrisonDefenderLevel());
						}
						else if( curValues.key == TagEnum.wonder_battle_pulse )
						{
							title = UIMarkup.GetTimeString( curValues.amount );
						}
					}
					else if (curValues.bonusType == TagEnum.wonder_player_stat)
					{
						if (curValues.key != TagEnum.COLLECTIBLES)
						{
							if (statString.Contains("DISCOUNT"))
							{
								title = "-";
							}
							else
							{
								title = "+";
							}
							title += curValues.amount.ToString() + "%";
						}
						else
						{
							title = "+" + curValues.amount.ToString(); 
						}
					}
					else if (curValues.bonusType == TagEnum.wonder_spell || curValues.bonusType == TagEnum.wonder_hire_troop)
					{
						title = "+" + curValues.amount.ToString();
					}
					else if (curValues.bonusType == TagEnum.wonder_resource_generation)
					{
						// Gold per minute scales with age once age passes 4: amount 10 at age 6
						// gives 10 × max(1, 2) = 20, while any age up to 5 keeps the multiplier at
						// 1. The amount is truncated to int before multiplying.
						int age = (int) Main.GetInstance().pm.GetAge();
						int gold_generated_per_min = (int)curValues.amount * (int)Mathf.Max( 1, age - 4 );
						title = "+" + NumericFormatter.ToDelimitedString( gold_generated_per_min );
					}
					else if (curValues.bonusType == TagEnum.wonder_storage)
					{
						title = "+" + NumericFormatter.ToDelimitedString( curValues.amount ); 
					}
					
					InfoBarData data = new InfoBarData();
					data.subtitle = LocMgr.instance.Get(curValues.description, curValues.descriptionID);
					data.title = title;
					// Time-bonus icon is the default; the chain below overrides it only for the
					// listed keys.
					data.spriteId = "icon_action_time_bonus";
					
					if (curValues.key == TagEnum.GOLD || curValues.key == TagEnum.TOLL_BONUS)
					{
						data.spriteId = "icon_action_gold";
					}
					else if (curValues.key == TagEnum.FOOD)
					{
						data.spriteId = "icon_action_food";
					}
					else if (curValues.key == TagEnum.DEFENDER_HEALTH_BONUS || curValues.key == TagEnum.boost_barracks_hitpoints || curValues.key == TagEnum.boost_castle_hitpoints || curValues.key == TagEnum.TECH_TROOP_HITPOINT_BONUS)
					{
						data.spriteId = "icon_action_hitpoints";
					}
					else if (curValues.key == TagEnum.boost_gather_amount || curValues.key == TagEnum.TECH_COST_DISCOUNT || 
						curValues.key == TagEnum.UNIT_UPGRADE_DISCOUNT || curValues.key == TagEnum.LOOT_REFUND || curValues.key == TagEnum.STEALING_BONUS)
					{
						data.spriteId = "icon_action_chest";
					}
					else if (curValues.key == TagEnum.wonder_heal)
					{
						data.spriteId = "icon_action_healing";
					}
					else if (curValues.key == TagEnum.SLOW)
					{
						data.spriteId = "icon_action_slows";
					}
					else if (curValues.key == TagEnum.boost_harvest_time)
					{
						data.spriteId = "icon_action_food";
					}
					else if (curValues.key == TagEnum.wonder_summon_terracottaarmy)
					{
						data.spriteId = "icon_action_troop_type_a";
					}
					else if (curValues.key == TagEnum.wonder_colosseum_empower)
					{
						data.spriteId = "icon_action_donate_capacity";
					}
					else if (curValues.key == TagEnum.defender_soldier)
					{
						data.spriteId = "icon_action_defender_type";
					}
					else if (curValues.key == TagEnum.NUM_DEFENDERS)
					{
						data.spriteId = "icon_action_wave_size";
					}
					else if (curValues.key == TagEnum.DEFENDERS)
					{
						data.spriteId = "icon_action_max_defenders";
					}
					else if (curValues.key == TagEnum.mercenary)
					{
						data.spriteId = "icon_action_troop_type_b";
					}
					else if (curValues.key == TagEnum.COLLECTIBLES || curValues.key == TagEnum.COLLECTIBLE )
					{
						data.spriteId = "icon_action_chest";
					}
				
					list.Add(data);
				}
			}
		}
		
		return list;
	}
	
	/// <summary>
	/// Starts at 1, so the result is at least 1 even when no defender towers exist.
	/// </summary>
	public static int GetHighestGarrisonDefenderLevel()
	{
		int level = 1;
		foreach (EntityController tower in Main.GetInstance().tagQuery.Get( TagEnum.defender_tower_soldier ))
		{
			int tower_level = tower.GetStats().Get (TagEnum.defender_soldier_level);
			if (tower_level > level)
			{
				level = tower_level;
			}
		}

		return level;
	}

	/// <summary>
	/// Matching is case-insensitive: a lowercased copy is searched while the original characters
	/// are masked, so the rest of the text keeps its casing. For example "Hello" with word "ell"
	/// becomes "H***o". The copy is rebuilt from the masked array after each hit, which lets the
	/// while loop find the next occurrence and stop once none remain.
	/// </summary>
	public static string ProfanityFilter(string text)
	{
		TextAsset textList =  (TextAsset) Resources.Load("Config/CurseWordList") as TextAsset;
		string[] cursewordList =  textList.text.Split( '\n');
	   
		char[] cArr = text.ToCharArray();
		string temp = text.ToLower();
		foreach(string curword in cursewordList)
		{
			// Trim drops surrounding whitespace such as a trailing '\r' left by splitting on '\n';
			// blank lines are skipped because an empty word would match everywhere.
			string embedWord = curword.Trim().ToLower();
			if (embedWord.Length == 0)
			{
				continue;
			}
			while(temp.Contains(embedWord))
			{
				int startIndex = temp.IndexOf(embedWord);
				for(int i = 0; i < embedWord.Length; i++)
				{
					cArr[startIndex + i] = '*';
				}
				temp = new string(cArr).ToLower();
			}		 
		}
		
		return new string(cArr);
	}
	
	/// <summary>
	/// Returns true when the text contains no listed word and false on the first match, using the
	/// same case-insensitive, trimmed list as ProfanityFilter.
	/// </summary>
	public static bool ProfanityCheck(string text)
	{
		TextAsset textList =  (TextAsset) Resources.Load("Config/CurseWordList") as TextAsset;
		string[] cursewordList =  textList.text.Split( '\n');
	   
		string temp = text.ToLower();
		foreach(string curword in cursewordList)
		{
			string embedWord = curword.Trim().ToLower();
			if (embedWord.Length == 0)
			{
				continue;
			}
			if(temp.Contains(embedWord))
			{
				return false;
			}		 
		}
		
		return true;
	}

	/// <summary>
	/// Fisher–Yates shuffle in place: Unity's integer Random.Range excludes its upper bound, so
	/// each swap picks from index i to Count-1, giving every ordering equal chance.
	/// </summary>
	public static void ShuffleList(ref List<RandomBuildingConfig> list)
	{
		for (int i = 0; i < list.Count; i++) 
		{  
			int next = Random.Range(i, list.Count);  
			RandomBuildingConfig tmp = list[next];  
			list[next] = list[i];  
			list[i] = tmp;  
		}
	}
	
	public static void ShuffleList(ref List<EntityController> list)
	{
		for (int i = 0; i < list.Count; i++) 
		{  
			int next = Random.Range(i, list.Count);  
			EntityController tmp = list[next];  
			list[next] = list[i];  
			list[i] = tmp;  
		}
	}
	
	/// <summary>
	/// Reports every building type over its limit in buildingOverCount, keyed by type with the
	/// excess count, and returns false if any type was over. Dictionary.Add throws on a duplicate
	/// key, so a type can be reported by only one of the two checks.
	/// </summary>
	public static bool ValidateBuildingCounts(out Dictionary<TagEnum, int> buildingOverCount)
	{
		buildingOverCount = new Dictionary<TagEnum, int>();
		
		bool passedValidation = true;
		
		// custom town hall count validation, fixes instance of 2 town halls
		if (GlobalVars.validate_town_hall)
		{
			int hallCount = Main.GetInstance().tagQuery.Get( TagEnum.town_hall).Count;
			int expectedHallCount = 1;
			if (hallCount > expectedHallCount)
			{
				passedValidation = false;
				buildingOverCount.Add( TagEnum.town_hall, hallCount - expectedHallCount);
				DBG.Log("BUILDING LIMIT ERROR: player has " + hallCount + " " + TagEnum.town_hall + ", limit is " + expectedHallCount, DBG.LogSeverity.SEVERE);
				Analytics.GetEvent<ErrorEvent>(null).Error("invalid_building_count", TagEnum.town_hall.ToString(), hallCount.ToString());
				// A copy is sorted by level descending so hallList[0] is the highest hall; the
				// player's AGE attribute is set to that level and the model saved immediately.
				List<EntityController> hallList = new List<EntityController>( Main.GetInstance().tagQuery.Get( TagEnum.town_hall ) );
				hallList.Sort( delegate ( EntityController EC1, EntityController EC2 )
				              { return EC2.GetLevel().CompareTo(EC1.GetLevel()); });
				Main.GetInstance().pm.attribs.attribs["AGE"] = hallList[0].GetLevel().ToString();
				Main.GetInstance().SavePlayerModel();
			}
		}
		
		foreach (TagEnum entityKey in GlobalVars.validate_building_report_list)
		{
			int totalBuildingCount = Main.GetInstance().tagQuery.GetByEntityId(entityKey).Count;
			int totalBuildingLimit = Main.GetInstance().pm.GetTotalStat(entityKey);
			int expectedBuildingLimit = GlobalVars.GetExpectedBuildingAmount(Main.GetInstance().pm.GetAge(), entityKey);
			string logMsg = string.Empty;
			
			
			//check if totalBuildingLimit is 0 but Base Data indicate limit > 0
			if (totalBuildingLimit < 1 && expectedBuildingLimit > 0)
			{
				logMsg = "BUILDING LIMIT ERROR: limit of 0 detected for " + entityKey;
				DBG.Log(logMsg, DBG.LogSeverity.SEVERE);
				Analytics.GetEvent<ErrorEvent>(null).Error("invalid_building_limit", entityKey.ToString(), totalBuildingLimit.ToString());
			}
			else
			{
				// custom limit validation, fixes attack exploit where number of buildings don't reset to base limits
				if (GlobalVars.validate_player_model_counts
				    && expectedBuildingLimit > -1
				    && totalBuildingLimit > expectedBuildingLimit)
				{
					logMsg = "BUILDING LIMIT ERROR: player has " + totalBuildingCount + " " + entityKey + ", limit is " + totalBuildingLimit + ", expected limit is " + expectedBuildingLimit;
					Analytics.GetEvent<ErrorEvent>(null).Error("invalid_building_limit", entityKey.ToString(), totalBuildingLimit.ToString());
					totalBuildingLimit = expectedBuildingLimit;
				}
			
				if (totalBuildingCount > totalBuildingLimit)
				{
					passedValidation = false;
					buildingOverCount.Add(entityKey, totalBuildingCount - totalBuildingLimit);
					
					if (logMsg == string.Empty)
					{
						logMsg = "BUILDING LIMIT ERROR: player has " + totalBuildingCount + " " + entityKey + ", limit is " + totalBuildingLimit;
					}
					DBG.Log(logMsg, DBG.LogSeverity.SEVERE);
					Analytics.GetEvent<ErrorEvent>(null).Error("invalid_building_count", entityKey.ToString(), totalBuildingCount.ToString());
				}
			}
		}
		return passedValidation;
	}
	
	/// <summary>
	/// Takes the output of ValidateBuildingCounts and acts only on types listed in
	/// validate_building_correct_list. Buildings are sorted by level ascending and the first N
	/// removed, so the lowest-level extras go; N must not exceed the list size. Each is deleted as
	/// a game object, then removed from the simulation.
	/// </summary>
	public static void RepairBuildingCounts(Dictionary<TagEnum, int> buildingOverCount)
	{
		foreach (KeyValuePair<TagEnum, int> keyamount_pair in buildingOverCount)
		{
			if (GlobalVars.validate_building_correct_list.Contains(keyamount_pair.Key))
			{
				List<EntityController> tempList = Main.GetInstance().tagQuery.GetByEntityId( keyamount_pair.Key );
				tempList.Sort( delegate ( EntityController EC1, EntityController EC2 )
				              { return EC1.GetLevel().CompareTo(EC2.GetLevel()); });
				for (int i = 0; i < keyamount_pair.Value; i++)
				{
					Main.GetInstance().DeleteGameObject( tempList[i] );
					Main.GetInstance().RemoveFromSimulation( tempList[i] );
				}
			}
		}
	}
	
	public static int GetMaxBuildingLevel( TagEnum building )
	{
		int level = 0;
		EntityConfig info = EntityConfig.Get(building);
		
		List<UpgradeConfig> upgradeConfigs = info.upgradeHelperConfig.upgradeConfigs;
		// Levels are indexed from the upgrade config list, so five configs give a max level of 4
		// and an empty list gives -1.
		level = upgradeConfigs.Count - 1;
		
		return level;
	}
	
	public static int GetMaxBuildingLimit( TagEnum building )
	{
		// Without a town hall the limit is 0. Otherwise the hall's max-level amount is raised by
		// every matching non-persistent delta across all techs in the game config.
		EntityController ec = Main.GetInstance().tagQuery.GetOne( TagEnum.town_hall );
		int limit = 0;
		if( ec != null )
		{
			limit = ec.GetMaxLevelAmount( building );
			
			// there may be techs which increase the limit
			foreach( TechConfig techConfig in Main.gameConfig.techs.Values )
			{
				List<DeltaConfig> deltaConfigs = techConfig.nonPersistentDeltas;
				if( deltaConfigs != null )
				{
					foreach( DeltaConfig deltaConfig in deltaConfigs )
					{
						if( deltaConfig.tag == building )
						{
							limit += deltaConfig.GetAmount();
						}
					}
				}
			}
		}
		
		return limit;
	}

	public class LineWalkInfo
	{
		public float curX;
		public float curY;
		public float x0;
		public float x1;
		public float y0;
		public float y1;
		public float dx;
		public float dy;
		public float curError;
		public float sx;
		public float sy;
	}

	public enum ExpansionSide
	{
		Up,
		Left,
		Down,
		Right
	};

	private enum TargetType
	{
		Preferred,
		HighValued,
		Closest
	};
	
	public enum TroopDropResult
	{
		CanPlace,
		NoTroopZone,
		InvalidLocation,
		/// <summary>
		/// OK shares CanPlace's value, so a check against either matches the same result.
		/// </summary>
		OK = CanPlace,
	};

    /// <summary>
    /// Does nothing when WriteToSplunk is off. Otherwise each entry becomes one line, its timestamp
    /// in round-trip "o" format, a space and the log text, and the whole batch goes out in one
    /// server call. Success is ignored, and failures only reach the Unity console.
    /// </summary>
    public static void SplunkLog(List<SplunkData> batch)
    {
        if (!GlobalVars.WriteToSplunk)
        {
            return;
        }
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (SplunkData entry in batch)
        {
            sb.Append(entry.timestamp.ToString("o")).Append(' ').Append(entry.log).Append('\n');
        }
        Main.GetInstance().GetServer().SplunkLog(sb.ToString(), EmptyHook, LogSplunkError);
    }

    private static void EmptyHook()
    {
    }
    private static void LogSplunkError(string errorString)
    {
        Debug.Log("Splunk log error: " + errorString);
    }

}
