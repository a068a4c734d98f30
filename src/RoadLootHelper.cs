/*
 * Tracks how much gold can be looted from toll income during an attack. InitLoot makes a protected
 * share of the tolls lootable, StealResource lowers what is left, and ProcessLootTaken removes the
 * looted fraction from the real tolls.
 */
using UnityEngine;

public class RoadLootHelper
{
	private int m_allTolls =0;

	private int m_initialLoot = 0;

	private int m_lootAvailable = 0;

	public RoadLootHelper ()
	{

	}

	public void Reset ()
	{
		m_allTolls = m_initialLoot = m_lootAvailable = 0;
	}

	public void InitLoot ()
	{
		int total = TollMgr.instance.GetResourceAvailable ();
		m_allTolls = total;
		m_initialLoot = m_lootAvailable = (int)(total * GlobalVars.RESOURCE_GENERATOR_LOOT_PROTECTION);
	}

	public void ProcessLootTaken ()
	{
		if (Main.GetInstance ().IsAttackingRealPerson () && !Main.GetInstance().IsInReplay()) {
			int lootedTolls = m_initialLoot - m_lootAvailable;
			if (m_allTolls >= lootedTolls && m_allTolls > 0) {
				// With 1000 in tolls, 500 initially lootable and 300 left, 200 were looted, so
				// 200/1000 = 0.2 of the tolls is removed. Zero tolls skip this step, so there is
				// no division by zero.
				float value = (float)lootedTolls / (float)m_allTolls;
				TollMgr.instance.RemovePercentage (value);
			}
		}
	}

	#region battle resources
	public int GetInitialBattleResourcesAvailable (TagEnum type)
	{
		if (type == TagEnum.GOLD) {
			return m_initialLoot;
		}
		return 0;
	}

	public int GetAvailableBattleResources (TagEnum type)
	{
		// Single-player attacks report no gold here, although StealResource still lowers the
		// counter.
		if (type == TagEnum.GOLD && !Main.GetInstance().IsInSinglePlayerAttack()) {
			return m_lootAvailable;
		}

		return 0;
	}

	public void StealResource (TagEnum type, int amount)
	{
		if (type == TagEnum.GOLD) {
			m_lootAvailable -= amount;
		}
	}
	#endregion
}
