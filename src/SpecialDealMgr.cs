/*
 * Picks at most one special deal to offer, polling from FixedUpdate. While no deal is active it
 * scans the configured deals in order and starts the first whose requirements all hold; while one
 * is active it checks on each call whether any end condition now holds and, if so, resets it. The
 * active deal id and a sync flag are static and reached through a lazily created singleton. The
 * sync flag is raised whenever purchasing is unavailable and blocks all deal logic until
 * ResetWaitingForSync clears it. Private helpers test troop capacity, entity counts, constructed
 * buildings and researched techs against the live game state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SpecialDealMgr
{
    private static SpecialDealMgr m_instance;
    private SpecialDealMgr()
    {
    }

    /// <summary>
    /// Creates the single instance on first access; the constructor is private, so this is the only
    /// way to get one.
    /// </summary>
    public static SpecialDealMgr instance
    {
        get
        {
            if (m_instance == null)
                m_instance = new SpecialDealMgr();
            return m_instance;
        }
    }

    /// <summary>
    /// -1 means no deal is active; any value of 0 or more is the id of the deal being offered.
    /// </summary>
    private static int m_currentDealID = -1;
    /// <summary>
    /// Starts true, so no deal logic runs until ResetWaitingForSync has been called once.
    /// </summary>
    private static bool m_waitingForSync = true;
    public void ResetDeal()
    {
        // Clearing the id lets the next FixedUpdate search for a new deal.
        m_currentDealID = -1;
        WinMgr.GetInstance().StopSpecialDeal();
    }

    public void ResetWaitingForSync()
    {
		// Setting the flag to false is what lets FixedUpdate get past its purchase gate;
		// FixedUpdate sets it back to true whenever purchasing becomes unavailable.
		m_waitingForSync = false;
    }

    public void FixedUpdate()
    {
        //Store purchasing isn't up yet. 
        if (Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) <= 0)
            return;

        HudWinController wc = WinMgr.GetInstance().hudWin;

		// do not start showing special deals until we know the play state has been reset
		// NOTE: if we need to show a special deal on replays, we will have to find an alternative way of doing this check
		if (!Main.GetInstance().m_purchaseMgr.CanCurrentlyPurchase() || m_waitingForSync)
		{
			// Once raised here, the flag stays true even after purchasing becomes possible again,
			// until ResetWaitingForSync is called.
			m_waitingForSync = true;

			wc.HideSpecialDealButton();

			return;
		}

		if (m_currentDealID >= 0)
		{
			// The button is shown again on every pass while a deal is active, undoing any hide
			// done during an earlier blocked pass.
			wc.ShowSpecialDealButton();
		}
		
		// A new deal may start, and an active one be rechecked, only once the world is populated,
		// no blocking mode is on, the player is at a peaceful home and the game is not a replay.
		bool canBeStarted  = GlobalVars.isWorldFinishedPopulating;
		        canBeStarted &= !(GlobalVars.isInBattleCompletion || GlobalVars.inPersistenceError || GlobalVars.inMapEditorMode || GlobalVars.isResetting);
				canBeStarted = canBeStarted && Main.GetInstance().IsAtPeacefulHome();
				canBeStarted = canBeStarted && (Main.GetInstance().GetCurrentPlayState() != Main.GamePlayState.Replay);

        if (!canBeStarted)
        {
            return;
        }

        // Current time as a DateTime, so it can be compared with the configs' start and end dates.
        DateTime currDate = Main.epochStart.AddSeconds(Main.getTime());

        if (m_currentDealID < 0)
        {
            if (Main.gameConfig.specialDeals == null)
                return;
            foreach (SpecialDealConfig config in Main.gameConfig.specialDeals)
            {
                //Check for grandfathering
                int totalKills = 1;
                // When killStat is NULL, totalKills stays 1 and the config is skipped; otherwise
                // the deal is considered only while that stat is below 1.
                if (config.killStat != TagEnum.NULL)
                    totalKills = Main.GetInstance().pm.GetTotalStat(config.killStat);

                if (totalKills < 1)
                {
                    int age = Main.GetInstance().pm.GetAge();

					// Age must lie within ageReq and endAge inclusive, and the date strictly
					// between startDate and endDate.
					bool checked_requirements =
						(config.ageReq <= age && age <= config.endAge && currDate > config.startDate && currDate < config.endDate);

					if (config.troopCapReq > 0)
						checked_requirements = checked_requirements && HasRequiredCap(config.troopCapReq);

					if (config.entityKeyReq != TagEnum.NULL)
						checked_requirements = checked_requirements && LessThanReqEntities(config.entityKeyReq, config.entityLessThanReq);

					if (config.hasEntityReq != TagEnum.NULL)
						checked_requirements = checked_requirements && HasEntity(config.hasEntityReq);

					// The tech exclusion applies only when the first entry is non-empty; an array
					// whose first key is empty counts as no requirement.
					if (config.notHasTech.Length > 0 && !String.IsNullOrEmpty(config.notHasTech[0]))
						checked_requirements = checked_requirements && !HasResearchedAnyOfTechs(config.notHasTech);

					bool can_purchase = false;

					EntityConfig package_config = EntityConfig.Get(config.packageKey);

					// A store id of -1 means the package cannot be bought, which disqualifies the
					// deal.
					int storeId = package_config.GetStoreId();
					if (storeId != -1)
						can_purchase = true;

					checked_requirements &= can_purchase;

					if (config.resourceCapKeyReq.Count > 0)
					{
						bool checked_resources = true;

						int count = 0;
						// resourceCapAmountReq is indexed in step with resourceCapKeyReq, so the
						// two lists must line up. Each resource needs room for the extra amount:
						// with max 1000, current 800 and a required 300, 1000 < 1100 fails the
						// deal.
						foreach (TagEnum t in config.resourceCapKeyReq)
						{
							if (Main.GetInstance().pm.GetMaxResourceQuantity(t) < (Main.GetInstance().pm.GetTotalStat(t) + config.resourceCapAmountReq[count]))
							{
								checked_resources = false;
							}
							count++;
						}
						checked_requirements &= checked_resources;
					}

					SpecialDealHelperConfig deal_stats = EntityConfig.Get(config.packageKey).specialDealHelperConfig;

					bool player_researching_requirement = false;
					bool player_researching_improvement = false;
					bool level_req = false;

					// These are the stats the package grants. The deal is wanted only if the
					// player is exactly one step short of at least one of them, and that step is
					// not the troop the armory is already researching. Example: the package grants
					// a troop at level 3, the player has level 2 and the armory is idle, so diff
					// is 1 and the improvement flag is set; at level 3 the diff is 0 and nothing
					// is set.
					foreach (KeyValuePair<TagEnum, int> pair in deal_stats.stats)
					{
						level_req = true;

						int playerStat = Main.GetInstance().pm.GetTotalStat(pair.Key);

						int diff = pair.Value - playerStat;

						if (diff == 1)
						{
							string name = pair.Key.ToString();

							// Names ending in _level count as improvements and all others as
							// requirements; the troop key is recovered by stripping that suffix,
							// or _unlocked for the others.
							if (name.EndsWith("_level"))
							{
								EntityController armory = Main.GetInstance().tagQuery.GetOne(TagEnum.armory);
								if (armory != null && armory.GetTroopBeingResearched() != TagEnum.NULL)
								{
									TagEnum troop_key = Tag.GetTagFromString(name.Replace("_level", string.Empty));

									if (armory.GetTroopBeingResearched() != troop_key)
									{
										player_researching_improvement = true;
									}
								}
								else
								{
									player_researching_improvement = true;
								}
							}
							else
							{
								EntityController armory = Main.GetInstance().tagQuery.GetOne(TagEnum.armory);
								if (armory != null && armory.GetTroopBeingResearched() != TagEnum.NULL)
								{
									TagEnum troop_key = Tag.GetTagFromString(name.Replace("_unlocked", string.Empty));

									if (armory.GetTroopBeingResearched() != troop_key)
									{
										player_researching_requirement = true;
									}
								}
								else
								{
									player_researching_requirement = true;
								}
							}
						}
					}

					// A package with helper stats but none of them one step away, or only ones
					// already being researched, is rejected; a package with no stats is
					// unaffected.
					if (level_req && !player_researching_requirement && !player_researching_improvement)
					{
						checked_requirements = false;
					}

					if (checked_requirements)
					{
						wc.StartSpecialDeal(config.id);
						// The break keeps the first matching config in list order; later configs
						// are not considered.
						m_currentDealID = config.id;

						break;
					}
                }
            }
        }
        else //See if the current deal is still valid
        {
            SpecialDealConfig config = SpecialDealConfig.Get(m_currentDealID);

            int totalKills = Main.GetInstance().pm.GetTotalStat(config.killStat);
            int age = Main.GetInstance().pm.GetAge();

            // In this branch checked_requirements means that the deal should end, so each test is
            // the negation of its start condition, combined with OR. Start date, minimum age and
            // store id are not rechecked.
            bool checked_requirements =
                currDate > config.endDate || totalKills > 0 || age > config.endAge;

			if (config.troopCapReq > 0)
				checked_requirements = checked_requirements || !HasRequiredCap(config.troopCapReq);

			if (config.entityKeyReq != TagEnum.NULL)
				checked_requirements = checked_requirements || !LessThanReqEntities(config.entityKeyReq, config.entityLessThanReq);

			if (config.hasEntityReq != TagEnum.NULL)
				checked_requirements = checked_requirements || !HasEntity(config.hasEntityReq);

			if (config.notHasTech.Length > 0 && !String.IsNullOrEmpty(config.notHasTech[0]))
				checked_requirements = checked_requirements || HasResearchedAnyOfTechs(config.notHasTech);

			if (config.resourceCapKeyReq.Count > 0)
			{
				bool checked_resources = true;
				
				int count = 0;
				foreach (TagEnum t in config.resourceCapKeyReq)
				{
					if (Main.GetInstance().pm.GetMaxResourceQuantity(t) < (Main.GetInstance().pm.GetTotalStat(t) + config.resourceCapAmountReq[count]))
					{
						checked_resources = false;
					}
					count++;
				}
				// Any resource that no longer has room ends the deal.
				checked_requirements |= !checked_resources;
			}

			SpecialDealHelperConfig deal_stats = EntityConfig.Get(config.packageKey).specialDealHelperConfig;

			bool player_researching_requirement = false;
			bool player_researching_improvement = false;
			bool level_req = false;
			
			foreach (KeyValuePair<TagEnum, int> pair in deal_stats.stats)
			{
				level_req = true;
				
				int playerStat = Main.GetInstance().pm.GetTotalStat(pair.Key);
				
				int diff = pair.Value - playerStat;
				
				if (diff == 1)
				{
					string name = pair.Key.ToString();
					
					if (name.EndsWith("_level"))
					{
						EntityController armory = Main.GetInstance().tagQuery.GetOne(TagEnum.armory);
						if (armory != null && armory.GetTroopBeingResearched() != TagEnum.NULL)
						{
							TagEnum troop_key = Tag.GetTagFromString(name.Replace("_level", string.Empty));
							
							if (armory.GetTroopBeingResearched() != troop_key)
							{
								player_researching_improvement = true;
							}
						}
						else
						{
							player_researching_improvement = true;
						}
					}
					else
					{
						EntityController armory = Main.GetInstance().tagQuery.GetOne(TagEnum.armory);
						if (armory != null && armory.GetTroopBeingResearched() != TagEnum.NULL)
						{
							TagEnum troop_key = Tag.GetTagFromString(name.Replace("_unlocked", string.Empty));
							
							if (armory.GetTroopBeingResearched() != troop_key)
							{
								player_researching_requirement = true;
							}
						}
						else
						{
							player_researching_requirement = true;
						}
					}
				}
			}
			
			// This is the same one-step-away test used when starting; if no stat qualifies any
			// more, the deal ends.
			if (level_req && !player_researching_requirement && !player_researching_improvement)
			{
				checked_requirements = true;
			}

            if (checked_requirements)
            {
                // Ending hides the deal in the HUD and frees the id, so another deal can be picked
                // on a later pass.
                ResetDeal();
            }
        }
    }

	private bool HasRequiredCap(int requiredCap)
	{
		int upcoming_troop_room = 0;
		
		/*
		 * At the time this was implemented I was unable to recreate every scenario of hiding a
		 * special deal, even though it showed up on a tester's device. In the end, I found out that the bug
		 * I found out was caused by the special deal condition code not accounting for an enqueued (awaiting) troop
		 * factory by making my change below, which will account for enqueued troop factories when trying to show
		 * a special deal.
		 * 
		 * A good scenario to reproduce is this:
		 * 
		 * - Have a player with troop populationtequal to or near capacity (21 troop
		 * capacity is 0 troops to start with)
		 * 
		 * - Then, restart the game.  Expected behavior: no special deal.  Bug: special deal.
		 */
		IList<EntityController> troop_factories = Main.GetInstance().tagQuery.Get(TagEnum.troop_factory);
		foreach (EntityController controller in troop_factories)
		{
			upcoming_troop_room += controller.GetEnqueuedTroopPopulation();
		}
		
		// Free room is capacity minus current troops and the troops queued in every troop factory:
		// with capacity 20, 15 troops and 3 queued, free room is 2, so a requirement of 3 fails.
		int troop_population = upcoming_troop_room + Main.GetInstance().troopMgr.GetTotalTroopPopulation();

		return requiredCap <= (Main.GetInstance().troopMgr.GetTroopCapacity() - troop_population);
	}

	private bool LessThanReqEntities(TagEnum key, int amount)
	{
		// Counts every entity with the tag, constructed or not; the comparison is strict, so an
		// amount of 1 requires that there be none.
		IList<EntityController> entities_of_interest = Main.GetInstance().tagQuery.Get(key);

		return entities_of_interest.Count < amount;
	}

	private bool HasEntity(TagEnum key)
	{
		IList<EntityController> entities_of_interest = Main.GetInstance().tagQuery.Get(key);
		
		// Only a constructed entity counts; one still being built does not satisfy the
		// requirement.
		foreach (EntityController entity in entities_of_interest)
		{
			if (entity.IsConstructed() == true)
				return true;
		}
		
		return false;
	}

	private bool HasResearchedAnyOfTechs(string[] techKeys)
	{
		// Without a library entity no tech counts as researched. A tech currently in research
		// counts the same as a finished one.
		EntityController gameController = Main.GetInstance().tagQuery.GetOne(TagEnum.library);
		if (gameController != null)
		{
			foreach (string s in techKeys)
			{
				TechConfig config = Main.gameConfig.techs[s];
				if (gameController.HasResearchedTech(config) || (gameController.GetTechBeingResearched() != null && gameController.GetTechBeingResearched().id == config.id))
				{
					return true;
				}
			}
		}
		return false;
	}
}
