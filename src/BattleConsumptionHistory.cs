using System.Collections.Generic;

/// <summary>
/// What the player used and won in the last battle, kept in the player model and saved with it
/// (public fields only, so JsonFx writes and reads it back) until ProcessBattleConsumptionHistory
/// applies it at home and calls Reset.
/// </summary>
public class BattleConsumptionHistory
{
	public int foodLooted;
	public int goldLooted;
	public int storedFoodLooted;
	public int storedGoldLooted;
	/// <summary>
	/// Trade good name to amount, in the shape PlayerModel reads it.
	/// </summary>
	public Dictionary<string, object> tradeGoodsLooted = new Dictionary<string, object>();
	public int findNextMatchCost;
	public bool defensiveBonus;
	public bool foodBonus;
	public bool goldBonus;
	public int defenderAge;
	public int generalHealthPercent = 100;
	public bool returningFromBattle;
	public bool donatedTroopsConsumed;
	public bool mercsConsumed;
	public Dictionary<TagEnum, int> troopsConsumed = new Dictionary<TagEnum, int>();
	public Dictionary<TagEnum, int> spellsConsumed = new Dictionary<TagEnum, int>();
	public Dictionary<TagEnum, int> survivors = new Dictionary<TagEnum, int>();
	public Dictionary<TagEnum, int> leagueBattleRewards = new Dictionary<TagEnum, int>();

	public void Reset()
	{
		foodLooted = goldLooted = storedFoodLooted = storedGoldLooted = 0;
		findNextMatchCost = 0;
		defenderAge = 0;
		generalHealthPercent = 100;
		defensiveBonus = foodBonus = goldBonus = false;
		returningFromBattle = donatedTroopsConsumed = mercsConsumed = false;
		tradeGoodsLooted = new Dictionary<string, object>();
		troopsConsumed = new Dictionary<TagEnum, int>();
		spellsConsumed = new Dictionary<TagEnum, int>();
		survivors = new Dictionary<TagEnum, int>();
		leagueBattleRewards = new Dictionary<TagEnum, int>();
	}

	private static void Add(Dictionary<TagEnum, int> dict, TagEnum key, int amount)
	{
		int current;
		dict.TryGetValue(key, out current);
		dict[key] = current + amount;
	}

	public void UpdateTroopConsumption(TagEnum troop)
	{
		Add(troopsConsumed, troop, 1);
	}

	public void UpdateSpellConsumption(TagEnum spell)
	{
		Add(spellsConsumed, spell, 1);
	}

	/// <summary>
	/// A fresh list, one model per troop type, so callers may change the history while walking it.
	/// </summary>
	public List<TroopModel> GetTroopsConsumed()
	{
		List<TroopModel> result = new List<TroopModel>();
		foreach (KeyValuePair<TagEnum, int> kvp in troopsConsumed)
		{
			TroopModel tm = new TroopModel();
			tm.troopType = kvp.Key;
			tm.numTroops = kvp.Value;
			result.Add(tm);
		}
		return result;
	}

	/// <summary>
	/// Writes back the count still to be applied for the model's troop type; zero drops the entry.
	/// </summary>
	public void SetTroopsConsumed(TroopModel data)
	{
		if (data.numTroops > 0)
			troopsConsumed[data.troopType] = data.numTroops;
		else
			troopsConsumed.Remove(data.troopType);
	}

	public void UpdateSurvivors(Dictionary<TagEnum, int> battleSurvivors)
	{
		survivors = new Dictionary<TagEnum, int>();
		if (battleSurvivors != null)
		{
			foreach (KeyValuePair<TagEnum, int> kvp in battleSurvivors)
				survivors[kvp.Key] = kvp.Value;
		}
	}

	public Dictionary<TagEnum, int> GetSurvivors()
	{
		return survivors;
	}

	public void ClearSurvivorsByType(TagEnum type)
	{
		survivors.Remove(type);
	}

	public void UpdateTradeGoodsLooted(TagEnum good, int amount)
	{
		string key = good.ToString();
		object current;
		int total = amount;
		if (tradeGoodsLooted.TryGetValue(key, out current))
			total += System.Convert.ToInt32(current);
		tradeGoodsLooted[key] = total;
	}

	public Dictionary<TagEnum, int> GetTradeGoodsLooted()
	{
		Dictionary<TagEnum, int> result = new Dictionary<TagEnum, int>();
		foreach (KeyValuePair<string, object> kvp in tradeGoodsLooted)
			result[Tag.GetTagFromString(kvp.Key)] = System.Convert.ToInt32(kvp.Value);
		return result;
	}

	public void UpdateLeagueBattleRewards(TagEnum reward, int amount)
	{
		Add(leagueBattleRewards, reward, amount);
	}

	public Dictionary<TagEnum, int> GetLeagueBattleRewards()
	{
		return leagueBattleRewards;
	}
}
