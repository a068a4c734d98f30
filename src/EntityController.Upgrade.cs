/*
 * Routes upgrade, display, particle, health, job-timer, simulation-lifecycle and persistence calls
 * from an entity to whichever optional components it carries in its m_ fields. Each forward is
 * guarded by a null check, so an entity reacts only through the components it has, and getters
 * fall back to zero, null or a fixed default. The simulation lifecycle runs
 * OnPreAddedToSimulation, then OnAddedToSimulation, which sets InSimulation before notifying
 * components, and finally OnRemovedFromSimulation. LevelUp drives per-component level changes and,
 * for a town hall above level 1, the age-up sequence in DoTownHallLevelUp. The load helpers accept
 * loosely typed dictionaries and skip input that is empty or of the wrong shape.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public partial class EntityController : MonoBehaviour
{
	/// <summary>
	/// Cancels through the upgrade component and the garrisoned defender independently, and does
	/// nothing when the entity has neither.
	/// </summary>
	public void CancelUpgrade()
	{
		if (m_upgrade != null)
		{
			m_upgrade.CancelUpgrade();
		}

		if (m_garrisonedDefender != null)
		{
			m_garrisonedDefender.CancelUpgrade();
		}
	}

	/// <summary>
	/// Unlike StartUpgrade, this does not notify the garrisoned defender, and it uses the upgrade
	/// component's instant path instead of StartUpgrade.
	/// </summary>
	public void StartInstantUpgrade()
	{
		if (m_harvest != null)
		{
			m_harvest.StartUpgrade();
		}

		if (m_toll != null)
		{
			m_toll.StartUpgrade();
		}

		if (m_upgrade != null)
		{
			m_upgrade.StartInstantUpgrade();
		}
	}

	/// <summary>
	/// Harvest and toll are told first, then the upgrade component, then the garrisoned defender.
	/// Only savePlayerState varies per call, while the other two upgrade arguments stay fixed at
	/// false and true.
	/// </summary>
	public void StartUpgrade(bool savePlayerState = true)
	{
		if (m_harvest != null)
		{
			m_harvest.StartUpgrade();
		}

		if (m_toll != null)
		{
			m_toll.StartUpgrade();
		}

		if (m_upgrade != null)
		{
			m_upgrade.StartUpgrade(false, true, savePlayerState: savePlayerState);
		}

		if (m_garrisonedDefender != null)
		{
			m_garrisonedDefender.StartUpgrade();
		}
	}

	public void SetUpgradingRoad(EntityController road)
	{
		if (m_roadUpgrade != null)
		{
			m_roadUpgrade.SetUpgradingRoad(road);
		}
	}

	/// <summary>
	/// Returns null when the entity has no road-upgrade component, so callers must handle null as
	/// well as an unset road.
	/// </summary>
	public EntityController GetUpgradingRoad()
	{
		return m_roadUpgrade != null ? m_roadUpgrade.GetUpgradingRoad() : null;
	}

	public void InstantUpgrade()
	{
		if (m_upgrade != null)
		{
			m_upgrade.InstantUpgrade();
		}
	}

	/// <summary>
	/// Hidden entities are skipped. Road and wall redraw with the adjacent-tiles flag set, so
	/// neighbouring tiles are refreshed too, while ForcedUpdateDisplay passes false and redraws
	/// only this tile.
	/// </summary>
	public void ForceUpdateAdjacentTiles()
	{
		if (!display.IsHidden())
		{
			if (m_road != null)
			{
				bool updateAdjacentTiles = true;
				m_road.ForcedUpdateDisplay(updateAdjacentTiles);
			}

			if (m_wall != null)
			{
				bool updateAdjacentTiles = true;
				m_wall.ForcedUpdateDisplay(updateAdjacentTiles);
			}
		}
	}

	/// <summary>
	/// Same hidden-entity guard as ForceUpdateAdjacentTiles, but only this tile is redrawn, and a
	/// gate is included.
	/// </summary>
	public void ForcedUpdateDisplay()
	{
		if (!display.IsHidden())
		{
			if (m_wall != null)
			{
				m_wall.ForcedUpdateDisplay(false);
			}

			if (m_gate != null)
			{
				m_gate.ForcedUpdateDisplay();
			}

			if (m_road != null)
			{
				m_road.ForcedUpdateDisplay(false);
			}
		}
	}

	/// <summary>
	/// The two branches are exclusive. An entity with a wall, road or gate updates only those, and
	/// every other component below is ignored for it.
	/// </summary>
	public void UpdateDisplay()
	{
		if (m_wall != null || m_road != null || m_gate != null)
		{
			if (m_road != null)
			{
				m_road.UpdateDisplay();
			}

			if (m_wall != null)
			{
				m_wall.UpdateDisplay();
			}

			if (m_gate != null)
			{
				m_gate.UpdateDisplay();
			}
		}
		else
		{
			// At most one of these four runs, in this priority order. For example, an entity with
			// both a trap and an upgrade component updates only the trap display.
			if (m_rotatingShooter != null)
			{
				m_rotatingShooter.UpdateDisplay();
			}
			else if (m_allianceGate != null)
			{
				m_allianceGate.UpdateDisplay();
			}
			else if (m_trap != null)
			{
				m_trap.UpdateDisplay();
			}
			else if (m_upgrade != null)
			{
				m_upgrade.UpdateDisplay();
			}

			// The remaining components are independent of the chain above and of each other, so
			// each one present is updated.
			if (m_ageDisplay != null)
			{
				m_ageDisplay.UpdateAgeDisplay();
			}

			if (m_wonder != null)
			{
				m_wonder.UpdateDisplay();
			}

			if (m_gatherable != null)
			{
				m_gatherable.UpdateDisplay();
			}

			if (m_replaceOnBuilt != null)
			{
				m_replaceOnBuilt.UpdateDisplay();
			}

			if (m_goldMine != null)
			{
				m_goldMine.UpdateDisplay();
			}

			if (m_group != null)
			{
				m_group.UpdateGroupPositions();
			}

			if (m_caravan != null)
			{
				m_caravan.UpdateDisplay();
			}

			if (m_leagueDock != null)
			{
				m_leagueDock.UpdateDisplay();
			}
		}
	}

	/// <summary>
	/// Every present component gets its secondary update, with no priority between them.
	/// </summary>
	public void UpdateSecondaryDisplay()
	{
		if (m_upgrade != null)
		{
			m_upgrade.UpdateSecondaryDisplay();
		}

		if (m_rotatingShooter != null)
		{
			m_rotatingShooter.UpdateSecondaryDisplay();
		}

		if (m_resourceContainer != null)
		{
			m_resourceContainer.UpdateSecondaryDisplay();
		}

		if (m_tradeGoodContainer != null)
		{
			m_tradeGoodContainer.UpdateSecondaryDisplay();
		}
	}

	/// <summary>
	/// Returns an empty string without an upgrade component. Outside the simulation it returns
	/// "level_1" whatever the real level is, so OnAddedToSimulation must set InSimulation before
	/// display code relies on the real prefix.
	/// </summary>
	public string GetDisplayPrefix()
	{
		string displayPrefix = string.Empty;

		if (m_upgrade != null)
		{
			if (!InSimulation)
			{
				displayPrefix = "level_1";
			}
			else
			{
				displayPrefix = m_upgrade.GetDisplayPrefix();
			}
		}

		return displayPrefix;
	}

	/// <summary>
	/// Only clears the flag. Unlike OnRemovedFromSimulation, it does not unregister the entity from
	/// the world or its components.
	/// </summary>
	public void RemoveFromSimulation()
    {
        InSimulation = false;
	}

	/// <summary>
	/// Applies only to buildings tagged attackable, wall or caravan. At the peaceful home, a
	/// damaged building heals visibly through the coroutine. Elsewhere, unless visiting, health is
	/// filled at once and m_tradeGoodThreshold is reset to the maximum health.
	/// </summary>
	public void RegenerateHealth()
	{
		if (m_building != null
			&& (m_tag.HasTag(TagEnum.attackable) || m_tag.HasTag(TagEnum.wall) || m_tag.HasTag(TagEnum.caravan)))
		{
			if (Main.GetInstance().IsAtPeacefulHome())
			{
				if (!m_building.IsAtFullHealth())
				{
					StartCoroutine(_RegenerateBuilding());
				}
			}
			else
			{
				if (!Main.GetInstance().IsVisiting())
				{
					m_building.FillHealth();
					m_tradeGoodThreshold = m_building.GetMaxHealth();
				}
			}
		}
	}

	/// <summary>
	/// The container is created once, parented under the display and reused, so each call only
	/// re-aims it and swaps the tracked particle.
	/// </summary>
	public void FireParticleInForward(TagEnum particleName, float heightOffset)
	{
		if (m_targetedParticleContainer == null)
		{
			m_targetedParticleContainer = new GameObject("TargetedParticleContainer");
			Util.Parent(m_targetedParticleContainer, display.display);
		}

		Vector3 rotationDir = IsoTransform.iso2Screen(Util.V2D(isobody.direction));
		// Atan2 gives radians, and multiplying by 180/PI converts them to degrees before the 90
		// degree offset. For example, a facing that maps to screen (0, 1) gives 90 - 90 = 0, so
		// there is no rotation.
		m_targetedParticleContainer.transform.localRotation = Quaternion.Euler(0, 0, (Mathf.Atan2(rotationDir.y, rotationDir.x) * 180.0f / Mathf.PI) - 90f);
		m_targetedParticleContainer.transform.localPosition = new Vector3(0f, heightOffset, 0f);

		// Only one targeted particle is tracked, so the previous one is stopped before the field
		// is overwritten.
		if (m_targetedParticle != null)
		{
			m_targetedParticle.GetComponent<ParticleSystem>().Stop();
		}

		// Play returns the new instance through the out field, and the check below covers the case
		// where that field is left null.
		ParticleEffectsMgr.instance.Play(out m_targetedParticle, particleName, this, true);

		if (m_targetedParticle != null)
		{
			Util.Parent(m_targetedParticle, m_targetedParticleContainer);
			// Zeroing the local transform puts the particle at the container origin, so it
			// inherits the container's aim and height.
			m_targetedParticle.transform.localRotation = Quaternion.Euler(Vector3.zero);
			m_targetedParticle.transform.localPosition = Vector3.zero;
		}
	}

	/// <summary>
	/// Unlike FireParticleInForward, this aims along the world-space vector to the target, uses a
	/// 45 degree offset and lifts the container 100 units. For example, a target straight along +x
	/// gives atan2(0, 1) = 0, so the rotation is -45.
	/// </summary>
	public void TargetWithParticle(TagEnum particleName, EntityController target)
	{
		if (m_targetedParticleContainer == null)
		{
			m_targetedParticleContainer = new GameObject();
			Util.Parent(m_targetedParticleContainer, display.display);
		}

		Vector3 rotationDir = target.isobody.position - isobody.position;
		m_targetedParticleContainer.transform.localRotation = Quaternion.Euler(0, 0, (Mathf.Atan2(rotationDir.y, rotationDir.x) * 180.0f / Mathf.PI) - 45f);

		// Reads the current position first so only x and y are replaced and z is kept.
		Vector3 localPos = m_targetedParticleContainer.transform.localPosition;
		localPos.x = 0f;
		localPos.y = 100f;
		m_targetedParticleContainer.transform.localPosition = localPos;

		if (m_targetedParticle != null)
		{
			m_targetedParticle.GetComponent<ParticleSystem>().Stop();
		}

		ParticleEffectsMgr.instance.Play(out m_targetedParticle, particleName, this);
		// As in FireParticleInForward, Play may leave the particle null; nothing is parented or
		// placed then.
		if (m_targetedParticle == null)
		{
			return;
		}
		Util.Parent(m_targetedParticle, m_targetedParticleContainer);
		m_targetedParticle.transform.localRotation = Quaternion.Euler(Vector3.zero);

		// The particle itself is also raised 100 units, relative to the already raised container.
		localPos = m_targetedParticle.transform.localPosition;

		localPos.x = 0f;
		localPos.y = 100f;
		m_targetedParticle.transform.localPosition = localPos;
	}

	/// <summary>
	/// Stops emission only. The object stays referenced and is stopped again before the next
	/// targeted particle replaces it.
	/// </summary>
	public void StopTargetedParticle()
	{
		if (m_targetedParticle != null)
		{
			m_targetedParticle.GetComponent<ParticleSystem>().Stop();
		}
	}

	/// <summary>
	/// m_buildingRegenerating stays true for the whole coroutine, from the destroyed-state check to
	/// the final display refresh.
	/// </summary>
	private IEnumerator _RegenerateBuilding()
	{
		m_buildingRegenerating = true;

		// A building at zero health is shown destroyed with fire and raised to 1 health, so the
		// heal loop below starts from a living value.
		if (m_building.GetHealth() <= 0f)
		{
			display.changeState("destroyed");
			m_building.PlayRegenerativeFire();

			m_building.SetHealth(1);
			UpdateHealth(1f, false);
		}

		// The fire plays for one second before it stops and healing begins.
		yield return new WaitForSeconds(1f);
		m_building.StopRegenerativeFire();

		while (!m_building.IsAtFullHealth())
		{
			// Heals a fifth of the maximum health per second, so a full heal from zero takes about
			// five seconds, with at least 1 point per frame. For example, a maximum of 1000 at
			// deltaTime 0.016 gives 3.2 per frame, while a maximum of 50 gives 0.16, which is
			// raised to 1.
			float healthGain = Math.Max(1f, Time.deltaTime * m_building.GetMaxHealth() / 5f);
			UpdateHealth(healthGain, false);
			yield return null;
		}

		// Once the building is full, the entity is pushed to Main, its health bar is hidden and
		// its display goes back to the upgrade or built state when the display has those states.
		Main.GetInstance().UpdateEntity(this);

		if (m_healthBar != null)
		{
			m_healthBar.Hide();
		}

		if (display.HasState("upgrade"))
		{
			if (IsUpgrading())
			{
				display.changeState("upgrade");
			}
			else if (display.HasState("built"))
			{
				display.changeState("built");
			}
		}

		UpdateDisplay();
		m_buildingRegenerating = false;
	}

	/// <summary>
	/// Stops any looped particle of the same type first, so repeated calls do not stack copies,
	/// then pins the new one at x and y 0 under the display and keeps its z.
	/// </summary>
	public void PlayParticle(TagEnum particleName)
	{
		StopParticle(particleName);
		ParticleEffectsMgr.instance.Play(out m_particle, particleName, this);

		if (m_particle != null)
		{
			Util.Parent(m_particle.gameObject, display.display);
			Vector3 localPos = m_particle.gameObject.transform.localPosition;
			localPos.x = 0f;
			localPos.y = 0f;
			m_particle.gameObject.transform.localPosition = localPos;
		}
	}

	/// <summary>
	/// The component's own Destroy runs first, then DestroyImmediate removes the component in the
	/// same frame instead of at the end of it.
	/// </summary>
	public void DestroySimpleConfirmationOverlay()
	{
		if (GetComponent<SimpleConfirmationOverlay>() != null)
		{
			GetComponent<SimpleConfirmationOverlay>().Destroy();
			DestroyImmediate(GetComponent<SimpleConfirmationOverlay>());
		}
	}

	/// <summary>
	/// Only troops deal damage here. Every other entity reports 0.
	/// </summary>
	public float GetApproximateDamageDoneToTarget_FAST(EntityController target)
	{
		if (m_troop != null)
		{
			return m_troop.GetApproximateDamageDoneToTarget_FAST(target);
		}

		return 0f;
	}

	public float GetDamageDoneToTarget(EntityController target)
	{
		if (m_troop != null)
		{
			return m_troop.GetDamageDoneToTarget(target);
		}

		return 0f;
	}

	/// <summary>
	/// With a type, it asks the manager to stop the looped effect only when at least one of that
	/// type is tracked. With the NULL default, it stops the single m_particle instead.
	/// </summary>
	public void StopParticle(TagEnum particleType = TagEnum.NULL)
	{
		if (particleType != TagEnum.NULL)
		{
			if (NumParticlesTracked(particleType) > 0)
			{
				ParticleEffectsMgr.instance.StopLoopedParticle(particleType, this);
			}
		}
		else if (m_particle != null)
		{
			m_particle.GetComponent<ParticleSystem>().Stop();
		}
	}

	/// <summary>
	/// Runs before OnAddedToSimulation. Setting health from the HEALTH stat means a building enters
	/// the simulation at its stat health.
	/// </summary>
	public void OnPreAddedToSimulation()
	{
		if (m_upgrade != null)
		{
			m_upgrade.OnPreAddedToSimulation();
		}

		if (m_cannon != null)
		{
			m_cannon.OnPreAddedToSimulation();
		}

		if (m_doDamageAoE != null)
		{
			m_doDamageAoE.OnPreAddedToSimulation();
		}

		// Health comes from the stat table and not from any saved value.
		if (m_building != null)
		{
			m_building.SetHealth(m_stats.Get(TagEnum.HEALTH));
		}
	}

	/// <summary>
	/// InSimulation is set before any component is notified, so the components can already see the
	/// entity as live. The isobody, tag and display are always notified, and every other component
	/// only when present.
	/// </summary>
	public void OnAddedToSimulation()
	{
		InSimulation = true;

		isobody.OnAddedToSimulation();
		m_tag.OnAddedToSimulation();
		display.OnAddedToSimulation();

		if (m_upgrade != null)
		{
			m_upgrade.OnAddedToSimulation();
		}

		if (m_decoration != null)
		{
			m_decoration.OnAddedToSimulation();
		}

		if (m_fauna != null)
		{
			m_fauna.OnAddedToSimulation();
		}

		if (m_gate != null)
		{
			m_gate.OnAddedToSimulation();
		}

		if (m_wall != null)
		{
			m_wall.OnAddedToSimulation();
		}

		if (m_ageDisplay != null)
		{
			m_ageDisplay.OnAddedToSimulation();
		}

		if (m_wonder != null)
		{
			m_wonder.OnAddedToSimulation();
		}

		if (m_defenderFactory != null)
		{
			m_defenderFactory.OnAddedToSimulation();
		}

		if (m_building != null)
		{
			m_building.OnAddedToSimulation();
		}

		if (m_road != null)
		{
			m_road.OnAddedToSimulation();
		}

		if (m_debris != null)
		{
			m_debris.OnAddedToSimulation();
		}

		if (m_garrisonedDefender != null)
		{
			m_garrisonedDefender.OnAddedToSimulation();
		}

		if (m_goldMine != null)
		{
			m_goldMine.OnAddedToSimulation();
		}

		if (m_goodyHut != null)
		{
			m_goodyHut.OnAddedToSimulation();
		}

		if (m_goodyCamp != null)
		{
			m_goodyCamp.OnAddedToSimulation();
		}

		if (m_huntable != null)
		{
			m_huntable.OnAddedToSimulation();
		}

		if (m_troop != null)
		{
			m_troop.OnAddedToSimulation();
		}

		if (m_gatherable != null)
		{
			m_gatherable.OnAddedToSimulation();
		}

		if (m_citizenHome != null)
		{
			m_citizenHome.OnAddedToSimulation();
		}

		if (m_replaceOnBuilt != null)
		{
			m_replaceOnBuilt.OnAddedToSimulation();
		}

		if (m_healthBar != null)
		{
			m_healthBar.OnAddedToSimulation();
		}

		if (m_tollCollector != null)
		{
			m_tollCollector.OnAddedToSimulation();
		}

		if (m_rotatingShooter != null)
		{
			m_rotatingShooter.OnAddedToSimulation();
		}

		if (m_trap != null)
		{
			m_trap.OnAddedToSimulation();
		}

		if (m_cannon != null)
		{
			m_cannon.OnAddedToSimulation();
		}

		if (m_doDamageAoE != null)
		{
			m_doDamageAoE.OnAddedToSimulation();
		}

		if (m_boost != null)
		{
			m_boost.OnAddedToSimulation();
		}

		if (m_caravanLoot != null)
		{
			m_caravanLoot.OnAddedToSimulation();
		}

		if (m_troopCamp != null)
		{
			m_troopCamp.OnAddedToSimulation();
		}

		if (m_donatedTroopsMarker != null)
		{
			m_donatedTroopsMarker.OnAddedToSimulation();
		}

		if (m_mercenaryArmyMarker != null)
		{
			m_mercenaryArmyMarker.OnAddedToSimulation();
		}

		if (m_terraCottaArmyMarker != null)
		{
			m_terraCottaArmyMarker.OnAddedToSimulation();
		}

		if (m_summonArmyMarker != null)
		{
			m_summonArmyMarker.OnAddedToSimulation();
		}

		if (m_general != null)
		{
			m_general.OnAddedToSimulation();
		}

		if (m_spellMarker != null)
		{
			m_spellMarker.OnAddedToSimulation();
		}

		if (m_donatedDefenders != null)
		{
			m_donatedDefenders.OnAddedToSimulation();
		}

		if (m_heal != null)
		{
			m_heal.OnAddedToSimulation();
		}

		if (m_leagueBoat != null)
		{
			m_leagueBoat.OnAddedToSimulation();
		}

		if (m_leagueDock != null)
		{
			m_leagueDock.OnAddedToSimulation();
		}

		if (m_hiddenObject != null)
		{
			m_hiddenObject.OnAddedToSimulation();
		}

		if (m_mongolGeneral != null)
		{
			m_mongolGeneral.OnAddedToSimulation();
		}

		if (m_troopZone != null)
		{
			m_troopZone.OnAddedToSimulation();
		}

		if (m_emissary != null)
		{
			m_emissary.OnAddedToSimulation();
		}

		// A gold mine gets a market glow only while the game is in an attack state.
		if (entityId == TagEnum.gold_mine && Main.GetInstance().IsInAttackState())
		{
			this.PlayParticle(TagEnum.market_glow);
		}
	}

	public void DoDamageEffect(float damageAmount)
	{
		if (m_harvest != null)
		{
			m_harvest.DoDamageEffect(damageAmount);
		}
	}

	/// <summary>
	/// Only expansions have a start time. Every other entity returns 0.
	/// </summary>
	public double GetJobStartTime()
	{
		if (m_expansion != null)
		{
			return m_expansion.GetJobStartTime();
		}

		return 0.0;
	}

	/// <summary>
	/// The first matching branch wins. Troop and spell factories and the library report their queue
	/// or research time only while not upgrading, so during an upgrade the upgrade timer further
	/// down is reported instead. The armory and spell research report only while researching.
	/// </summary>
	public double GetJobTimeLeft()
	{
		if (m_troopFactory != null && !IsUpgrading())
		{
			return m_troopFactory.GetRemainingTimeInQueuesTilCapacity();
		}

		if (m_armory != null && IsResearching())
		{
			return m_armory.GetResearchTimeLeft();
		}

		if (m_spellResearch != null && IsResearching())
		{
			return m_spellResearch.GetResearchTimeLeft();
		}

		if (m_spellFactory != null && !IsUpgrading())
		{
			return m_spellFactory.GetRemainingTimeInQueuesTilCapacity();
		}

		if (m_library != null && !IsUpgrading())
		{
			return m_library.GetResearchTimeLeft();
		}

		if (m_upgrade != null)
		{
			return m_upgrade.GetJobTimeLeft();
		}

		if (m_debris != null)
		{
			return m_debris.GetJobTimeLeft();
		}

		if (m_expansion != null)
		{
			return m_expansion.GetJobTimeLeft();
		}

		if (m_goldMine != null)
		{
			return m_goldMine.GetJobTimeLeft();
		}

		if (m_goodyHut != null)
		{
			return m_goodyHut.GetJobTimeLeft();
		}

		if (m_goodyCamp != null)
		{
			return m_goodyCamp.GetJobTimeLeft();
		}

		if (m_huntable != null)
		{
			return m_huntable.GetJobTimeLeft();
		}

		if (m_wonder != null)
		{
			return m_wonder.GetJobTimeLeft();
		}

		if (m_gatherable != null)
		{
			return m_gatherable.GetJobTimeLeft();
		}

		// A citizen reports the remaining time of the entity it is working on. Returns 0 when no
		// branch applies.
		if (m_citizen != null && m_citizen.Target != null)
		{
			return m_citizen.Target.GetJobTimeLeft();
		}

		return 0;
	}

	public double GetHarvestTimeLeft()
	{
		if (m_huntable != null)
		{
			return m_huntable.GetHarvestTimeLeft();
		}

		return 0;
	}

	/// <summary>
	/// The same delta goes to every present timer, and a negative delta shortens the job.
	/// </summary>
	public void UpdateJobTime(double delta)
	{
		if (m_upgrade != null)
		{
			m_upgrade.UpdateJobTime(delta);
		}

		if (m_wonder != null)
		{
			m_wonder.UpdateJobTime(delta);
		}

		if (m_expansion != null)
		{
			m_expansion.UpdateJobTime(delta);
		}
	}

	public void SetHideGuitarPick(bool yesno)
	{
		if (m_tollCollector != null)
		{
			m_tollCollector.SetHideGuitarPick(yesno);
		}

		if (m_harvest != null)
		{
			m_harvest.SetHideGuitarPick(yesno);
		}

		if (m_vault != null)
		{
			m_vault.SetHideGuitarPick(yesno);
		}
	}

	/// <summary>
	/// The speed-up is a fraction of the total job time. For example, a percentage of 0.1 on a
	/// 3600-second job removes 360 seconds through a negative UpdateJobTime.
	/// </summary>
	public void ApplyAllianceHelpSpeedup()
	{
		if (IsUpgrading())
		{
			double speedUpSeconds = GlobalVars.AllianceSpeedUpPercentage * GetJobTimeTotal(0);
			UpdateJobTime(-speedUpSeconds);
		}
	}

	public void ResetTends()
	{
		if (m_tend != null)
		{
			m_tend.ResetTends();
		}
	}

	public int GetNumTends()
	{
		if (m_tend != null)
		{
			return m_tend.GetNumTends();
		}

		return 0;
	}

	public void AddTend()
	{
		if (m_tend != null)
		{
			m_tend.AddTend();
		}
	}

	/// <summary>
	/// The new level is written as a string into the AGE attribute. Every entity in the simulation
	/// then has its caches invalidated, so values that depend on age are recomputed.
	/// </summary>
	private void DoTownHallLevelUp()
	{
		AudioMgr.FadeOutMusic();
		AudioMgr.Play(TagEnum.age_up, () => { AudioMgr.FadeInMusic(); }); //we delay here because the fade in music async function messes with the ageup SFX being played
		string age = m_upgrade.level.ToString();
		Main.GetInstance().pm.attribs.attribs["AGE"] = age;
		GlobalMessage.AgeUp(m_upgrade.level);
		Main.GetInstance().RefreshNationSpecificDisplays();

		foreach (EntityController entity in Main.GetInstance().GetObjectsInSimulation())
		{
			entity.InvalidateCaches();
		}

		// Each citizen celebrates for 5 seconds and plays a celebration sound. Fireworks follow on
		// the town hall and on each citizen home.
		foreach (EntityController citizen in Main.GetInstance().tagQuery.Get(TagEnum.citizen))
		{
			citizen.DoInteruptingAnimation(TagEnum.celebrate, 5);
			AudioMgr.Play(TagEnum.citizen, AudioClipAction.Celebrate);
		}

		ParticleEffectsMgr.instance.Play(TagEnum.ageUp, this);
		ParticleEffectsMgr.instance.Play(TagEnum.fireworks, this);
		AudioMgr.Play(TagEnum.fireworks);

		foreach (EntityController home in Main.GetInstance().tagQuery.Get(TagEnum.citizen_home))
		{
			ParticleEffectsMgr.instance.Play(TagEnum.ageUp, home);
			ParticleEffectsMgr.instance.Play(TagEnum.fireworks, home);
		}

		// Turn on peace treaty for the new player
		if (m_upgrade.level == 3)
		{
			// The shield ends at the current unwarped time plus the new-player treaty length. It
			// is saved, logged and pushed straight to the HUD buttons.
			PlayerStatusModel statusModel = Main.GetInstance().player.GetPlayerStatusModel();
			double length = PeaceTreatyConfig.Get(TagEnum.treaty_new_player).GetTreatyLength(this.pm);
			double t = Main.getUnwarpedTime() + length;
			statusModel.shieldEndTime = t;
			PlayerStatusQuery.Update(statusModel);
			Analytics.Platform.ShieldEvent("on", "initial", length);

			//update the PTB too so it shows up immediately
			HudWinController huw = WinMgr.GetInstance().hudWin;
			huw.SetShieldEndTime(statusModel.shieldEndTime);
			huw.UpdateButtons();

			// The peace treaty rail starts only when no other rail is running.
			if (RailsMgr.Instance.RailId == null)
				RailsMgr.Instance.Go("peace_treaty");

			m_scheduleMapEditorFTUE = true;
		}

		Main.GetInstance().pm.EnableAllStoreNotifications();
		QuestMgr.SetLifetimeStat(TagEnum.age_up, GetLevel());
		Analytics.Platform.UserEvent(TagEnum.event_ageup);
		SocialNetworkMgr.instance.LogEventFacebook(TagEnum.event_ageup.ToString(), GetLevel());

		// The unseen battle notification count is raised only when it is zero or less, so this
		// step can lift it to 1 at most.
		if (GlobalVars.CTW_EVENTS_ENABLED && GlobalVars.CTW_EVENT_ACTIVE &&
			Main.GetInstance().campaignMgr.GetCTWEventMgr().DoesPlayerMeetAgeRequirement(pm) &&
			Main.GetInstance().pm.GetUnseenBattleNotifs() <= 0)
			Main.GetInstance().pm.IncrementUnseenBattleNotifs();
	}

	public void SetAttackMode(bool onOff)
	{
		attackMode = true;

		if (m_troop != null)
		{
			m_troop.SetAttackMode(onOff);
		}
	}

	public void SetHomeMode(bool onOff)
	{
		if (m_troop != null)
		{
			m_troop.SetHomeMode(onOff);
		}
	}

	public void OnAttackModeInit()
	{
		attackMode = true;
	}

	public void SetCanSurvive(bool canSurvive)
	{
		if (m_troop != null)
		{
			m_troop.SetCanSurvive(canSurvive);
		}
	}

	/// <summary>
	/// Entities without a troop component always report false.
	/// </summary>
	public bool CanSurvive()
	{
		if (m_troop != null)
		{
			return m_troop.CanSurvive();
		}
		else
		{
			return false;
		}
	}

	/// <summary>
	/// Components level up first, then the building is healed to full, the harvest timer resets and
	/// a selected entity is reselected to refresh its info.
	/// </summary>
	public void LevelUp()
	{
		if (m_upgrade != null)
		{
			m_upgrade.LevelUp();
		}

		if (m_gate != null)
		{
			m_gate.LevelUp();
		}

		if (m_building != null)
		{
			m_building.FillHealth();
		}

		if (m_garrisonedDefender != null)
		{
			m_garrisonedDefender.OnLevelUp();
		}

		if (m_road != null)
		{
			m_road.OnLevelUp();
		}

		if (m_harvest != null)
		{
			m_harvest.ResetHarvestTime();
		}

		if (m_selectedInfo.IsSelected())
		{
			m_selectedInfo.Select();
		}

		// Age-up effects run only for a town hall above level 1, so the initial placement at level
		// 1 does not trigger them.
		if (m_tag.HasTag(TagEnum.town_hall) && GetLevel() > 1)
		{
			DoTownHallLevelUp();
		}

		if (
			Main.GetInstance().IsAtPeacefulHome()
			)
		{
			if (!RailsMgr.Instance.IsEnabled())
			{
				bool disableBuyMenu = false;

				// FTUE is readied only when this is the first entity of its kind, seen as exactly
				// one at level 1.
				if (GetLevel() == 1 && Main.GetInstance().tagQuery.Get(entityId).Count == 1)
				{
					ReadyFTUE();
				}

				// The road rail starts only at level 1 when the lifetime purchase_road stat is
				// exactly 10. Starting it also closes the quest window if that window is open.
				if (m_tag.HasTag(TagEnum.road) && GetLevel() == 1 && Main.GetInstance().pm.GetLifetimeQuestStat(TagEnum.purchase_road) == 10)
				{
					RailsMgr.Instance.Go(TagEnum.road.ToString());
					disableBuyMenu = true;
				}

				if (disableBuyMenu && WinMgr.GetInstance().questWin.gameObject.activeSelf)
				{
					WinMgr.GetInstance().ToggleQuestWin();
				}
			}

			//Regenerate player info on building level up
			Main.GetInstance().pm.GetPID().GeneratePlayerInfo();
			// At the peaceful home, player info is regenerated and the model saved after every
			// level-up, whether or not rails are enabled.
			Main.GetInstance().SavePlayerModel();
		}
	}

	public float GetUpgradeTime()
	{
		if (m_upgrade != null)
		{
			return m_upgrade.GetUpgradeTime();
		}

		return 0f;
	}

	public TagEnum GetUpgradeType()
	{
		if (m_upgrade != null)
		{
			return m_upgrade.GetUpgradeType();
		}

		return TagEnum.NULL;
	}

	public int GetUpgradeAmount()
	{
		if (m_upgrade != null)
		{
			return m_upgrade.GetUpgradeAmount();
		}

		return 0;
	}

	/// <summary>
	/// Removes at most what is available and returns amount minus available. For example, 30
	/// available and 50 requested removes 30 and returns 20. With 80 available, it removes 50 and
	/// returns -30. Entities without an upgrade or wonder component log and return 0.
	/// </summary>
	public int PSCRemove(TagEnum statName, int amount)
	{
		if (m_upgrade == null && m_wonder == null)
		{
			Debug.Log("Trying to resource edit non upgrade/wonder");
			return 0;
		}

		int resourceAvailable = m_stats.Get(statName);
		int amountRemoved = Mathf.Min(resourceAvailable, amount);
		int mod = amount - resourceAvailable;

		m_stats.Remove(statName, amountRemoved);

		return mod;
	}

	/// <summary>
	/// Adds only up to the maximum and returns the part that did not fit. For example, 70
	/// available, a maximum of 100 and 50 requested adds 30 and returns 20.
	/// </summary>
	public int PSCAdd(TagEnum statName, int amount)
	{
		if (m_upgrade == null && m_wonder == null)
		{
			Debug.Log("Trying to resource edit non upgrade/wonder");
			return 0;
		}

		int resourceAvailable = GetResourceAvailable(statName);
		int maxAvailable = GetMaxResource(statName);
		int amountAdded = Mathf.Min(amount, maxAvailable - resourceAvailable);
		int mod = amount - amountAdded;

		m_stats.Add(statName, amountAdded);

		return mod;
	}

	public int PSCGet(TagEnum statName)
	{
		if (m_upgrade == null && m_wonder == null)
		{
			Debug.Log("Trying to resource edit non upgrade/wonder");
			return 0;
		}

		return m_stats.Get(statName);
	}

	/// <summary>
	/// Sums the damage dealt by every present damage-dealing component, so an entity with several
	/// of them reports their total.
	/// </summary>
	public float GetTotalDamageDealt()
	{
		float damageDealt = 0f;

		if (m_troop != null)
		{
			damageDealt += m_troop.GetTotalDamageDealt();
		}

		if (m_cannon != null)
		{
			damageDealt += m_cannon.GetTotalDamageDealt();
		}

		if (m_doDamageAoE != null)
		{
			damageDealt += m_doDamageAoE.GetTotalDamageDealt();
		}

		if (m_defenderFactory != null)
		{
			damageDealt += m_defenderFactory.GetTotalDamageDealt();
		}

		if (m_general != null)
		{
			damageDealt += m_general.GetTotalDamageDealt();
		}

		if (m_donatedDefenders != null)
		{
			damageDealt += m_donatedDefenders.GetTotalDamageDealt();
		}

		if (m_trap != null)
		{
			damageDealt += m_trap.GetTotalDamageDealt();
		}

		if (m_mongolGeneral != null)
		{
			damageDealt += m_mongolGeneral.GetTotalDamageDealt();
		}

		return damageDealt;
	}

	public void DoInteruptingAnimation(TagEnum action, float time = 1f)
	{
		display.DoInteruptingAnimation(action, time);
	}

	public TagEnum GetLastDisplayStateAction()
	{
		return display.GetLastAction();
	}

	/// <summary>
	/// Stores the action so UpdateDisplayState can reapply it later. Rotating shooters also get the
	/// rotation, which defaults to n.
	/// </summary>
	public void ChangeDisplayState(TagEnum action, [Optional, DefaultParameterValue(TagEnum.n)] TagEnum rotation)
	{
		currentDisplayAction = action;
		UpdateDisplayState();

		if (m_rotatingShooter != null)
		{
			display.ChangeRotatingShooterDisplayState(action, rotation);
		}
	}

	/// <summary>
	/// At most one display state change happens, in this precedence: fauna, troop, caravan,
	/// citizen, emissary, league boat, emissary guard, tower troop. An entity with none of these
	/// keeps its display unchanged.
	/// </summary>
	public void UpdateDisplayState()
	{
		TagEnum action = currentDisplayAction;

		if (m_fauna != null)
		{
			display.ChangeFaunaDisplayState(action);
		}
		else if (m_troop != null)
		{
			// Entities with a troop component but no troop tag use the defender display states.
			if (HasTag(TagEnum.troop))
			{
				display.ChangeTroopDisplayState(action);
			}
			else
			{
				display.ChangeDefenderDisplayState(action);
			}
		}
		else if (m_caravan != null)
		{
			display.ChangeCaravanDisplayState(action);
		}
		else if (m_citizen != null)
		{
			display.ChangeCitizenDisplayState(action);
		}
		else if (m_emissary != null)
		{
			display.ChangeEmissaryDisplayState(action);
		}
		else if (m_leagueBoat != null)
		{
			display.ChangeLeagueBoatDisplayState(action);
		}
		else if (m_emissaryGuard != null)
		{
			display.ChangeEmissaryGuardDisplayState(action);
		}
		else if (IsTowerTroop())
		{
			display.ChangeTowerTroopDisplayState(action);
		}
	}

	public TagEnum GetGender()
	{
		if (m_citizen != null)
		{
			return m_citizen.GetGender();
		}

		// Entities without a citizen component report Male.
		return TagEnum.Male;
	}

	public void OnRemovedFromSimulation()
	{
		// Only moving entities, those with speed above 0, are taken out of the world grid cell
		// found from their current position. Stationary entities skip this step.
		if (isobody.speed > 0)
		{
			World world = Main.GetInstance().GetWorld();
			int posx, posY;
			Vector3 position = isobody.position;

			posx = world.GamePosToWorldPosX(position);
			posY = world.GamePosToWorldPosY(position);
			world.RemoveUnit(posx, posY, this);
		}

		InSimulation = false;
		isobody.OnRemovedFromSimulation();
		m_tag.OnRemovedFromSimulation();

		// A selected entity is deselected before its components are torn down.
		if (Main.GetInstance().GameInput.isSelected(this))
		{
			Main.GetInstance().GameInput.DoUnselect(false);
		}

		if (GetComponent<SelectedUnitCircle>())
		{
			GetComponent<SelectedUnitCircle>().OnRemovedFromSimulation();
		}

		if (m_building != null)
		{
			m_building.OnRemovedFromSimulation();
		}

		if (m_troopContainer != null)
		{
			m_troopContainer.OnRemovedFromSimulation();
		}

		if (m_troop != null)
		{
			m_troop.OnRemovedFromSimulation();
		}

		if (m_group != null)
		{
			m_group.OnRemovedFromSimulation();
		}

		if (m_healthBar != null)
		{
			m_healthBar.OnRemovedFromSimulation();
		}

		if (m_citizenHome != null)
		{
			m_citizenHome.OnRemovedFromSimulation();
		}

		if (m_garrisonedDefender != null)
		{
			m_garrisonedDefender.OnRemovedFromSimulation();
		}

		if (m_spellResearch != null)
		{
			m_spellResearch.OnRemovedFromSimulation();
		}

		if (m_gatherable != null)
		{
			m_gatherable.OnRemovedFromSimulation();
		}

		if (m_terraCottaCamp != null)
		{
			m_terraCottaCamp.OnRemovedFromSimulation();
		}

		if (m_spellMarker != null)
		{
			m_spellMarker.OnRemovedFromSimulation();
		}

		if (m_road != null)
		{
			m_road.OnRemovedFromSimulation();
		}

		if (m_wonder != null)
		{
			m_wonder.OnRemovedFromSimulation();
		}
	}

	public Tag GetTagComponent()
	{
		return m_tag;
	}

	public GroupChild GetGroupChild()
	{
		return m_groupChild;
	}

	public Overlay GetOverlayComponent()
	{
		return m_overlay;
	}

	/// <summary>
	/// Expects a dictionary whose "components" entry is an array of dictionaries, each with
	/// "componentType" and "data" entries. Only the IsoBody and EntityController types are loaded,
	/// and any other type is ignored. Null input returns without loading anything.
	/// </summary>
	public void LoadPersistenceData(object jsonEntity)
	{
		if (null == jsonEntity)
		{
			return;
		}
		var data = jsonEntity as Dictionary<string, object>;
		var components = data["components"] as Dictionary<string, object>[];
		foreach (Dictionary<string, object> component in components)
		{
			string componentType = (string)component["componentType"];
			switch (componentType)
			{
				case "IsoBody":
					isobody.LoadObject(component["data"]);
					break;
				case "EntityController":
					this.LoadObject(component["data"]);
					break;
			}
		}
	}

	/// <summary>
	/// Adds val to the huntable's ready count, where a negative val lowers it. Entities without a
	/// huntable component ignore the call.
	/// </summary>
	public void DeltaCitizensReadyToAttack(int val)
	{
		if (m_huntable != null)
		{
			m_huntable.numCitizensReadyToAttack += val;
		}
	}

	/// <summary>
	/// An empty dictionary is ignored, so the upgrade component keeps its current state.
	/// </summary>
	public void LoadUpgradeHelper(object obj)
	{
		if ((obj as Dictionary<string, object>).Count > 0)
		{
			if (this.m_upgrade != null)
			{
				this.m_upgrade.LoadObject(obj);
			}
		}
	}

	/// <summary>
	/// Input that is not a dictionary array, or is an empty one, leaves the stats unchanged.
	/// </summary>
	public void LoadStatsHelper(object obj)
	{
		if (!(obj is Dictionary<string, object>[]))
		{
			return;
		}
		if ((obj as Dictionary<string, object>[]).Length > 0)
		{
			this.m_stats.LoadObject(obj);
		}
	}
}
