/*
 * Manages the player's spells for battle: how many of each are owned and at what level, per-spell
 * cooldowns measured on the battle timer, target validation and the casting of each configured
 * effect. Counts and levels live in FuzzedInt dictionaries taken from the PlayerModel in Init or
 * Reset, and every read or write of them goes through the shared count or level coefficients.
 * CastSpell checks cooldown and placement, picks or validates targets, can delay itself through a
 * deterministic wait, then applies each effect of the current level and, on success, notifies the
 * battle manager and starts the cooldown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

public class SpellMgr
{
	/// <summary>
	/// Shared instance through which HasValidTargets and CastSpell read spell levels.
	/// </summary>
	public static SpellMgr instance;

	#region cooldown
	/// <summary>
	/// Maps a spell to the battle-timer value when its cooldown started; a spell absent from the
	/// map is not on cooldown.
	/// </summary>
	private Dictionary<TagEnum, double> m_cooldownTimers;
	#endregion

	#region Fuzzing
	public class CastSpellConfig
	{
		public TagEnum spellToCast;
		public float posX;
		public float posY;
	}

	private PlayerModel m_pm;
	/// <summary>
	/// Both coefficient sets are passed by ref to every FuzzedInt call: counts always use
	/// spellCountCoefficients and levels always use spellLevelCoefficients.
	/// </summary>
	public static FuzzingCoefficients spellCountCoefficients = new FuzzingCoefficients() { random = FAKE_RANDOM, xor1 = SPELLCOUNT_XOR1, xor2 = SPELLCOUNT_XOR2 };
	public static FuzzingCoefficients spellLevelCoefficients = new FuzzingCoefficients() { random = FAKE_RANDOM, xor1 = SPELLLEVEL_XOR1, xor2 = SPELLLEVEL_XOR2 };
	private const int FAKE_RANDOM = 123456789;
	private const uint SPELLCOUNT_XOR1 = 3014906835u;
	private const uint SPELLCOUNT_XOR2 = 3250709476u;
	private const uint SPELLLEVEL_XOR1 = 2763244241u;
	private const uint SPELLLEVEL_XOR2 = 4058174404u;

	#endregion

	private Dictionary<TagEnum, FuzzedInt> m_spellInventory;
	private Dictionary<TagEnum, FuzzedInt> m_spellLevels;

	public void Init(PlayerModel pm)
	{
		m_pm = pm;
		m_spellInventory = pm.SpellInventory;
		m_spellLevels = pm.SpellLevels;
		// Only Init creates the cooldown map, so it must run before Reset, ResetCooldownTimers or
		// StartCooldown.
		m_cooldownTimers = new Dictionary<TagEnum, double>(TagEnumComparer.Instance);
	}

	public void Reset(PlayerModel pm)
	{
		m_pm = pm;
		m_spellInventory = pm.SpellInventory;
		m_spellLevels = pm.SpellLevels;
		// Reset rebinds to the given model's dictionaries but keeps the same cooldown map,
		// emptied.
		m_cooldownTimers.Clear();
	}

	public void ResetCooldownTimers()
	{
		m_cooldownTimers.Clear();
	}

	//Don't use this externally.
	private double GetCooldownStart(TagEnum spellName)
	{
		if (m_cooldownTimers.ContainsKey(spellName) == true)
		{
			return m_cooldownTimers[spellName];
		}
		// Returns 0 for a spell whose cooldown never started.
		return 0;
	}

	public bool OnCooldown(TagEnum spellName)
	{
		if (m_cooldownTimers.ContainsKey(spellName) == true)
		{
			// The cooldown of perpetual_rally is shortened by the attacker's TECH_RALLY_COOLDOWN
			// stat. Example: cooldown 30, reduction 5, started at 100; at battle time 120, 100 +
			// 25 > 120, so the spell is still on cooldown.
			double rallyCooldownReduction = spellName == TagEnum.perpetual_rally ? Main.GetInstance().battleMgr.GetAttackerModel().GetTotalStat(TagEnum.TECH_RALLY_COOLDOWN) : 0;
			double cooldown = SpellConfig.Get(spellName).cooldown - rallyCooldownReduction;
			double start_time = GetCooldownStart(spellName);
			
			return (start_time + cooldown > Main.GetInstance().battleMgr.GetBattleTimer());
		}

		return false;
	}

	public double CooldownRemaining(TagEnum spellName)
	{
		double rallyCooldownReduction = spellName == TagEnum.perpetual_rally ? Main.GetInstance().battleMgr.GetAttackerModel().GetTotalStat(TagEnum.TECH_RALLY_COOLDOWN) : 0;
		double cooldown = SpellConfig.Get(spellName).cooldown - rallyCooldownReduction;
		double start_time = GetCooldownStart(spellName);

		// The result goes negative once the cooldown has elapsed. For a spell never started the
		// start is 0, so the result is the full cooldown minus the current battle time. With the
		// example above at time 120, 5 remains.
		return (start_time + cooldown) - Main.GetInstance().battleMgr.GetBattleTimer();
	}

	public void StartCooldown(TagEnum spellName)
	{
		m_cooldownTimers[spellName] = Main.GetInstance().battleMgr.GetBattleTimer();
	}

	public bool AnyCooldownActive()
	{
		foreach (TagEnum e in m_cooldownTimers.Keys)
		{
			if (OnCooldown(e))
			{
				return true;
			}
		}
		return false;
	}

	private EntityController GetValidTarget(Vector3 targetLocation, SpellConfig spell)
	{
		// The area query uses world coordinates, while distances are measured from targetLocation
		// to each entity's isobody position.
		Vector3 world_coord = Util.GetWorldCoordinatesOfPosition(targetLocation);

		IList<EntityController> potentialTargets = Main.GetInstance().GetWorld().GetAllInAreaOfType((int)world_coord.x, (int)world_coord.y, spell.radius, TagEnum.NULL);
		Main.GetInstance().GetWorld().ReleaseLastList();

		EntityController target = null;
		float distance = float.MaxValue;

		foreach (EntityController entity in potentialTargets)
		{
			// A candidate must be attackable and carry neither no_target nor player_troop; walls
			// qualify regardless of those tags.
			bool HasAttackableTag = entity.CanBeAttacked(null) && entity.GetTagComponent().HasTag(TagEnum.attackable);
			bool hasDisallowTag = entity.GetTagComponent().HasTag(TagEnum.no_target) || entity.GetTagComponent().HasTag(TagEnum.player_troop);

			bool isWall = entity.GetTagComponent().HasTag(TagEnum.wall);

			if ((HasAttackableTag && !hasDisallowTag) || isWall)
			{
				float newDistance = Vector3.Distance(entity.isobody.position, targetLocation);

				// When the spell names a target type, only entities with that tag compete;
				// otherwise the nearest qualifying entity wins.
				if (spell.targetType != TagEnum.NULL)
				{
					if (entity.GetTagComponent().HasTag(spell.targetType) && newDistance < distance)
					{
						target = entity;
						distance = newDistance;
					}
				}
				else
				{
					if (newDistance < distance)
					{
						target = entity;
						distance = newDistance;
					}
				}
			}
		}

		return target;
	}

	public bool HasValidTargets(Vector3 targetLocation, SpellConfig spell)
	{
		int spell_level = instance.GetSpellLevel(spell.name);

		Vector3 world_coord = Util.GetWorldCoordinatesOfPosition(targetLocation);
		World gameWorld = Main.GetInstance().GetWorld();
		IList<EntityController> found;

		// A missing level config logs an error and reports no targets.
		if (spell.GetSpellLevel(spell_level) == null)
		{
			DBG.Log("Spell level " + spell_level + " not present in spell " + spell.name, DBG.LogSeverity.ERROR);
			return false;
		}
		
		// Effects are checked in order and the first that finds something returns true; the
		// summon, target, charge and spell_marker cases decide the result outright, without
		// looking at later effects.
		foreach(SpellEffectConfig e in spell.GetSpellLevel(spell_level).effects)
		{
			switch(e.type)
			{
				case "damage":
					found = gameWorld.GetAllInAreaOfType((int)world_coord.x, (int)world_coord.y, spell.radius, TagEnum.NULL);

					foreach (EntityController entity in found)
					{
						if (!entity.GetTagComponent().HasTag(TagEnum.player_troop) && entity.CanBeAttacked(null))
						{
							// Every area query is followed by ReleaseLastList on each exit path,
							// including the early returns.
							gameWorld.ReleaseLastList();
							return true;
						}
					}
					gameWorld.ReleaseLastList();
					break;
				
				// Buff effects need at least one player troop within the radius.
				case "heal":
				case "invulnerable":
				case "protection":
				case "empower":
				case "speed_boost":
					found = gameWorld.GetAllInAreaOfType((int)world_coord.x, (int)world_coord.y, spell.radius, TagEnum.player_troop);
					if (found.Count > 0)
					{
						gameWorld.ReleaseLastList();
						return true;
					}
					gameWorld.ReleaseLastList();
					break;
				
				case "convert":
					found = gameWorld.GetAllInAreaOfType((int)world_coord.x, (int)world_coord.y, spell.radius, TagEnum.defender);
					if (found.Count > 0)
					{
						gameWorld.ReleaseLastList();
						return true;
					}
					gameWorld.ReleaseLastList();
					break;
			
				case "lockdown":
				case "volley":
					found = gameWorld.GetAllInAreaOfType((int)world_coord.x, (int)world_coord.y, spell.radius, TagEnum.building);
					if (found.Count > 0)
					{
						gameWorld.ReleaseLastList();
						return true;
					}
					gameWorld.ReleaseLastList();
					break;
				
				case "summon":
				{
					// Summon succeeds only where troops can be placed; in a no-troop zone the zone
					// indicator is pulsed as feedback.
					Util.TroopDropResult zoneCheck = Util.CanPlaceTroops(targetLocation);
					if (zoneCheck == Util.TroopDropResult.NoTroopZone)
					{
						Main.GetInstance().noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().Pulse();
					}
					return (zoneCheck == Util.TroopDropResult.CanPlace);
				}
				
				case "target":
				case "charge":
				case "spell_marker":
					return true;
			}
		}
		return false;
	}

	public bool CastSpell(TagEnum spellName, Vector3 targetLocation, EntityController caster = null, bool ignoreCooldown = false)
	{
		// Short form: no preset target and not an instant re-entry.
		return CastSpell(spellName, targetLocation, null, caster, false, ignoreCooldown);
	}

	public bool CastSpell(TagEnum spellName, Vector3 targetLocation, EntityController target, EntityController caster, bool castInstantly, bool ignoreCooldown = false)
	{
		// castInstantly marks the delayed re-entry, which must not be blocked by the cooldown.
		if (OnCooldown(spellName) && !ignoreCooldown && !castInstantly)
		{
			return false;
		}

		// The placement check also runs on the delayed re-entry; the error message is suppressed
		// during replays.
		if (Util.CanCastSpell(targetLocation) != Util.TroopDropResult.CanPlace)
		{
			if (!Main.GetInstance().IsInReplay())
				GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("invalid_cast_location"));
			return false;
		}

		bool spellCasted = false;

		SpellConfig spell = SpellConfig.Get(spellName);
		int spell_level = instance.GetSpellLevel(spellName);
		
		// Small spells, with a radius of 1 or less, need a single target, picked as the nearest
		// valid entity unless the caller supplied one; spells that may target the ground go on
		// with a null target. Larger spells only need any valid target in the area, and that check
		// is skipped on re-entry.
		if (spell.radius <= 1 && target == null)
		{
			target = GetValidTarget(targetLocation, spell);
			if (target == null && !spell.canTargetLocation)
			{
				return false;
			}
		}
		else if (spell.radius > 1 && !castInstantly && !HasValidTargets(targetLocation, spell))
		{
			return false;
		}

		if (spell.particleName != TagEnum.NULL && !castInstantly)
		{
			ParticleEffectsMgr.instance.Play(spell.particleName, IsoTransform.iso2Screen(targetLocation), spell.radius);
		}

		if (spell.effectDelay > 0 && !castInstantly)
		{			
			// Delayed spells schedule a second call with castInstantly true and report success at
			// once. That call skips the cooldown gate, target checks, particles and the delay, and
			// passes ignoreCooldown false, so the cooldown starts when the effects land.
			Util.WaitSecondsDeterministic((float)spell.effectDelay, () => { CastSpell(spellName, targetLocation, target, caster, true, false); });

			return true;
		}


		foreach(SpellEffectConfig e in spell.GetSpellLevel(spell_level).effects)
		{
			bool result = false;

			// Damage and heal amounts scale by the attacker's TECH_TACTIC_DAMAGE percentage: an
			// amount of 200 with a stat of 25 gives 200 * 125 / 100 = 250.
			float TacticsDamageBoost = e.amount * ((100f + Main.GetInstance().battleMgr.GetAttackerModel().GetTotalStat(TagEnum.TECH_TACTIC_DAMAGE)) / 100f);
			float TacticsDurationBoost = Main.GetInstance().battleMgr.GetAttackerModel().GetTotalStat(TagEnum.TECH_TACTIC_DURATION);
			if (spellName == TagEnum.perpetual_rally)
			{
				TacticsDurationBoost += Main.GetInstance().battleMgr.GetAttackerModel().GetTotalStat(TagEnum.TECH_RALLY_DURATION);
				}
			// Durations scale the same way from e.amount, and perpetual_rally also adds
			// TECH_RALLY_DURATION: an amount of 10 with a total of 20 gives 12.
			float durationAmount = e.amount * ((100 + TacticsDurationBoost) / 100);

			switch(e.type)
			{
			case "damage":
				// Without a single target, the damage is spread over the radius around the
				// location.
				if (target == null)
				{
					Util.DoAoeDamage(TacticsDamageBoost, spell.radius, targetLocation, Main.GetInstance().battleMgr.GetAttackerModel());
				}
				else
				{
					target.ApplyAttackDamage(TacticsDamageBoost, Main.GetInstance().battleMgr.GetAttackerModel());
				}
				result = true;
				break;
				
			case "heal":
				Util.DoAoeHeal(TacticsDamageBoost, spell.radius, targetLocation);
				result = true;
				break;
				
			case "summon":
				// e.amount is the number of summons. Spell_marker summons create marker entities
				// carrying the configured army; the others each queue one troop at the troop's
				// current upgrade level, at a random point within one unit of the location on x
				// and y.
				for(int i = 0; i < e.amount; i++)
				{
					if (e.targetType == TagEnum.spell_marker)
					{
						EntityController marker = GameObjectFactory.CreateEntityByConfig(e.troopType, Main.GetInstance().pm);
						marker.SetArmyInfo(e.summonedTroopKeys, e.summonedTroopAmounts, e.summonedTroopLevels);
						marker.SetPosition(targetLocation);
						Main.GetInstance().AddToSimulation(marker);
					}
					else
					{
						TroopModel troop = new TroopModel(e.troopType, TroopConfig.GetUpgradeLevel(e.troopType), Main.GetInstance().pm.GetNation(), 1);
						Vector3 vLoc = new Vector3(Util.RandomFloatBetween(targetLocation.x - 1, targetLocation.x + 1),
							                        Util.RandomFloatBetween(targetLocation.y - 1, targetLocation.y + 1),
							                        targetLocation.z);
						Main.GetInstance().QueueTroopRequest(new TroopRequest(troop, vLoc, false, spellName));
					}
				}
				result = true;
				break;

				case "spell_marker":
					EntityController spellMarker = GameObjectFactory.CreateEntityByConfig(TagEnum.spell_marker, Main.GetInstance().pm);
					// Marker duration comes from e.duration scaled by the player model's
					// TECH_TACTIC_DURATION; its strength is the boosted amount truncated to an
					// int.
					float totalDurationFloat = (float)e.duration * ((100f + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_DURATION)) / 100f);
					spellMarker.InitMarker(e.markerType, (int)TacticsDamageBoost, totalDurationFloat, e.pulse, spell.radius);
					spellMarker.SetPosition(targetLocation);
					Main.GetInstance().AddToSimulation(spellMarker);	
					result = true;
					break;

				case "invulnerable":
					result = Util.DoAoeInvulnerable(spell.radius, targetLocation, e.targetType, durationAmount);
					break;

				case "protection":
					result = Util.DoAoeProtection(spell.radius, targetLocation, e.targetType, durationAmount, e.damageBonus);
					break;

				case "empower":
					result = Util.DoAoeEmpower(spell.radius, targetLocation, e.targetType, durationAmount, e.attackSpeedBonus, e.damageBonus);
					break;

				case "convert":
					result = Util.DoAoeConvert(spell.radius, targetLocation, e.targetType, (int)(e.amount), e.damageBonus);
					break;

				case "speed_boost":
					result = Util.DoAoeQuickMarch(e.radius, targetLocation, e.targetType, durationAmount, e.speedBonus);
					break;

				case "lockdown":
					result = Util.DoAoeLockdown(spell.radius, targetLocation, spell.targetType, durationAmount);
					break;

				case "target":
					if (target == null)
					{
						result = Util.DoSetTroopsTarget(targetLocation, e.radius, e.targetType);
					}
					else
					{
						result = Util.DoSetTroopsTarget(target, e.radius, e.targetType);
					}
					break;

				case "volley":
					result = Util.DoVolleyTarget(target, e.radius, e.targetType);
					break;

				case "combat_tactic":
					result = Util.DoSetTroopsPeference(targetLocation, e.targetType, e.radius);
					break;

			}
			// The cast counts as successful if any effect succeeded; a later failure does not
			// clear an earlier success.
			if (!spellCasted)
			{
				spellCasted = result;
			}
		}

		if (spellCasted)
		{
			if (spell.screenShake == true)
			{
				Camera.main.gameObject.GetComponent<CameraShake>().Shake();
			}

			Main.GetInstance().battleMgr.OnSpellDeployed(spellName, spell_level);

			// Combat tactics and replay casts do not count toward the lifetime spells_cast stat.
			if (!(SpellConfig.Get(spellName).combatTactic) && !Main.GetInstance().IsInReplay())
			{
				QuestMgr.AddLifetimeStat(TagEnum.spells_cast,1);
			}
			
			// The OnCooldown test keeps a cast made during an active cooldown from restarting the
			// timer.
			if (SpellConfig.Get(spellName).cooldown > 0 && !OnCooldown(spellName) && !ignoreCooldown)
			{
				StartCooldown(spellName);
			}
		}

		return spellCasted;
	}

	public Dictionary<TagEnum, FuzzedInt> SpellInventory
	{
		get { return m_spellInventory; }
	}
	
	public Dictionary<TagEnum, FuzzedInt> SpellLevels
	{
		get { return m_spellLevels; }
	}

	public TagEnum ActiveSpell { get; set; }

	public bool HasSpells
	{
		get
		{
			foreach (TagEnum e in m_spellInventory.Keys)
			{
                if (m_spellInventory[e].Get(ref spellCountCoefficients) > 0)
				    return true;
			}

			return false;
		}
	}

	public int GetSpellCount(TagEnum key)
	{
		if (m_spellInventory.ContainsKey(key) == true)
		{
            return m_spellInventory[key].Get(ref spellCountCoefficients);
		}
		return 0;
	}

	public int GetTotalSpellCount()
	{
		int total = 0;
		foreach(TagEnum tag in m_spellInventory.Keys)
		{
			// capExempt spells are left out of the total.
			if (SpellConfig.Get(tag).capExempt == false)
				total += m_spellInventory[tag].Get(ref spellCountCoefficients);

		}
		return total;
	}

	public void AddToSpellInventory(TagEnum name)
	{
		// Absent spells are created with a count of 1. Buying also raises the lifetime
		// spells_purchased stat and marks the troop manager dirty.
		if (m_spellInventory.ContainsKey(name))
        {
            m_spellInventory[name].Add(ref spellCountCoefficients, 1);
        }
		else
        {
            m_spellInventory[name] = FuzzedInt.Create(ref spellCountCoefficients, 1);
        }
		
		QuestMgr.AddLifetimeStat(TagEnum.spells_purchased, 1);
		Main.GetInstance().troopMgr.SetDirty();

	}

	public void RemoveSpell(TagEnum name)
	{
		// Combat tactics are never taken out of the inventory.
		if (SpellConfig.Get(name).combatTactic == true)
			return;

		if (!m_spellInventory.ContainsKey(name) || m_spellInventory[name].Get(ref spellCountCoefficients) == 0)
		{
			DBG.Log("The spell used is not in the inventory.", DBG.LogSeverity.ERROR);
		}
        m_spellInventory[name].Remove(ref spellCountCoefficients, 1);
        // Entries that reach zero are removed, so an absent key means a count of zero.
        if (m_spellInventory[name].Get(ref spellCountCoefficients) == 0)
        {
            m_spellInventory.Remove(name);
        }
		
		IsDirty = true;
	}
		
	public string GetDisplayName(TagEnum name)
	{
		return SpellConfig.Get(name).GetDisplayName();
	}
	
	public string GetDisplayLevel(TagEnum name)
	{
		return Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_level") + " " + GetSpellLevel(name);
	}
	
	public TagEnum GetBuildCostKey(TagEnum spellName)
	{
		return SpellConfig.Get(spellName).GetSpellLevel(GetSpellLevel(spellName)).buildCostKey;
	}
	
	public int GetBuildCostAmount(TagEnum spellName)
	{
		return SpellConfig.Get(spellName).GetSpellLevel(GetSpellLevel(spellName)).buildCostAmount;

	}
	
	public double GetBuildTime(TagEnum spellName)
	{
		return SpellConfig.Get(spellName).GetSpellLevel(GetSpellLevel(spellName)).buildTime;
	}
	
	public TagEnum GetUpgradeCostKey(TagEnum spellName)
	{
		// The upgrade getters read the next level's config and return TagEnum.NULL or 0 once the
		// spell is at max level.
		if (GetSpellLevel(spellName) < SpellConfig.Get(spellName).GetMaxLevel())
		{
			return SpellConfig.Get(spellName).GetSpellLevel(GetSpellLevel(spellName) + 1).upgradeCostKey;
		}
		return TagEnum.NULL;
	}
	
	public bool IsMaxLevel(TagEnum spellName)
	{
		return GetSpellLevel(spellName) >= SpellConfig.Get(spellName).GetMaxLevel();
	}

	public int GetUpgradeCostAmount(TagEnum spellName)
	{
		if (GetSpellLevel(spellName) < SpellConfig.Get(spellName).GetMaxLevel())
		{
			return SpellConfig.Get(spellName).GetSpellLevel(GetSpellLevel(spellName) + 1).upgradeCostAmount;
		}
		return 0;
	}

	public double GetUpgradeTime(TagEnum spellName)
	{
		if (GetSpellLevel(spellName) < SpellConfig.Get(spellName).GetMaxLevel())
		{
			return SpellConfig.Get(spellName).GetSpellLevel(GetSpellLevel(spellName) + 1).upgradeTime;
		}
		return 0;
	}

	public void ClearSpellInventory()
    {
        m_spellInventory.Clear();
	}

	public void ClearSpellLevels()
	{
		m_spellLevels.Clear();
	}

	public void ResetSpells()
	{
		ClearSpellInventory();
		ClearSpellLevels();
	}

	public void UpgradeSpell(TagEnum spell)
	{
		if (m_spellLevels.ContainsKey(spell))
		{
			// A spell missing from the map is level 1 (see GetSpellLevel), so its first upgrade
			// stores 2; later upgrades add 1 but never go past the config's max level.
			if (m_spellLevels[spell].Get(ref spellLevelCoefficients) + 1 <= SpellConfig.Get(spell).GetMaxLevel())
            {
                m_spellLevels[spell].Add(ref spellLevelCoefficients, 1);
			}
		}
		else
		{
            m_spellLevels[spell] = FuzzedInt.Create(ref spellLevelCoefficients, 2);
		}
	}

	public void SetSpellLevel(TagEnum spell, int level)
	{
		// Stores the level as given, creating the entry if needed.
		if (m_spellLevels.ContainsKey(spell))
		{
            m_spellLevels[spell].Set(ref spellLevelCoefficients, level);
		}
		else
		{
            m_spellLevels[spell] = FuzzedInt.Create(ref spellLevelCoefficients, level);
		}
	}

	public int GetSpellLevel(TagEnum spell)
	{
		if (m_spellLevels.ContainsKey(spell))
		{
            return m_spellLevels[spell].Get(ref spellLevelCoefficients);
		}
		// Spells with no stored level are level 1.
		return 1;
	}

	public bool IsDirty { get; set; }

	public void LoadObject(object data)
    {
        m_pm.LoadSpellData(data);
	}
	
	public object GetSaveData()
	{
        Dictionary<string, System.Object> savedData = new Dictionary<string, object>();
        DBG.Log("Shouldn't be calling this anymore", DBG.LogSeverity.ERROR);
        return savedData;
	}

	public void ForceSave()
	{
		// Replays never write the player model.
		if (!Main.GetInstance().IsInReplay())
			Main.GetInstance().SavePlayerModel();
	}
}
