/*
 * Tracks a player's progress through a timed campaign event: the selected event config, the active
 * map node (dot), the resources earned on that node, and which event ids have had their rewards
 * claimed. FixedUpdate drives a weekly cycle from the reset and start times in the level config.
 * Once the current time passes the reset time it calls Reset, once it passes the start time it
 * calls StartEvent, and while the event is active it calls EndEvent when the end time passes.
 * Battles flow through StartAttack and EndAttack, which store the run's resources and advance the
 * active dot when stars were earned. GetSaveObject and LoadObject persist the progress fields, and
 * LoadObject ends with LoadCTWEvent to rebuild the cached config lists and times.
 */
using System;
using System.Collections.Generic;

public class CTWEventMgr {
        //-----------------------------------------------------------------------
        // CTWEventMgr
        // This is the CtW Event class. Like CombatHuntMgr.cs this is used when
        // interfacing with the bits of code where DataDrivenBattles are actually
        // handled. 
        //
        const int FAKE_RANDOM = 123456789;
        const uint CTW_XOR1 = 0xB4B3B2F1;
        const uint CTW_XOR2 = 0xB1B2C3F1;
        /// <summary>
        /// Passed by ref to every Get, Set and Add on activeDot in this class; it is public and
        /// static, so all instances share the same coefficients.
        /// </summary>
        public static FuzzingCoefficients ctwEventCoefficients = new FuzzingCoefficients()
        {
            random = FAKE_RANDOM,
            xor1 = CTW_XOR1,
            xor2 = CTW_XOR2
        };

        // Member Variables
        //-----------------------------------------------------------------------
        private int m_currentCTWEventIndex;
        /// <summary>
        /// 1-based number of the active node. GetActiveDot reads campaignDots at value - 1, so the
        /// value 1 is the first dot. It starts at 1, and Reset sets it back to 1.
        /// </summary>
        private FuzzedInt activeDot;

        // Holds the amount of rewards a player gets from their run on the current map
        private Dictionary<TagEnum, int> m_currentMapResourcesEarned;

        // The Holds whether or not the player has gotten their rewards
        private Dictionary<TagEnum, bool> m_hasClaimedRewards;

        // Data-driven Course variables
        public List<CampaignDotConfig> dots;
        /// <summary>
        /// Filled by LoadCTWEvent from the current event config. dots.Count bounds progression in
        /// CanCTWEventNodeProgress, and rewards is the list GiveCTWEventRewards pays out.
        /// </summary>
        public List<CampaignEdgeConfig> edges;
        public List<DeltaConfig> rewards;

        // Event time variables
        private DateTime m_startTime;
        /// <summary>
        /// Filled by LoadCTWEvent. The date checks use only the weekday and time of day of
        /// m_startTime and m_resetTime, but m_endTime is compared as a full timestamp in
        /// GetRemainingEventTimeInSeconds.
        /// </summary>
        private DateTime m_resetTime;
        private DateTime m_endTime;
        /// <summary>
        /// m_eventReset records that Reset has already run in this cycle. m_newWeek allows the
        /// reset and start steps; EndEvent clears it until the current time is again before the
        /// reset time. Both flags are saved.
        /// </summary>
        private bool m_eventReset;
        private bool m_newWeek;

        //----------------------------------------------------------------------
        public CTWEventMgr()
        {
            m_currentMapResourcesEarned = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
            // Reset never clears this map, so a claim is remembered per event id even after
            // progress restarts at dot 1.
            m_hasClaimedRewards = new Dictionary<TagEnum, bool>();
            activeDot = FuzzedInt.Create (ref ctwEventCoefficients, 1);

            // With events disabled, both flags keep their default false, and FixedUpdate returns
            // early anyway. With events enabled, m_newWeek starts true so the first pass beyond
            // the reset time can perform the reset.
            if (GlobalVars.CTW_EVENTS_ENABLED) {
                m_eventReset = false;
                m_newWeek = true;
            }
        }

        // Logic Section
        //-----------------------------------------------------------------------
        public void Reset()
        {
            // reset the active event to defaults
            SetCTWEvent(GlobalVars.CTW_EVENT_ID);

            // Clear all resources
            m_currentMapResourcesEarned.Clear();

            // Set the active course index to 0, and show the first course
            activeDot.Set(ref ctwEventCoefficients, 1);
            
            // SetCTWEvent reloads the config and recomputes the start, reset and end times, then
            // the current map's resources are cleared and progress returns to dot 1. Claimed
            // rewards are left as they are, and the mongol invasion hook runs only for that event
            // id.
            if (GetCurrentCTWEventID() == TagEnum.mongol_invasion)
                UpdateMongolInvasionMaps();
        }

        // Logic Section
        //-----------------------------------------------------------------------
        public void FixedUpdate() {
            if (!GlobalVars.CTW_EVENTS_ENABLED) return;
            
            // While the event is inactive, successive calls step through three stages in order.
            // First m_newWeek is re-armed once the current time is before the reset time, then
            // Reset runs once past the reset time, then StartEvent runs once past the start time.
            // While the event is active, only the end check runs.
            if (!GlobalVars.CTW_EVENT_ACTIVE) { //if event is inactive
                DateTime currTime = Main.epochStart.AddSeconds(Main.getTime());

                // Check to see if we're in the week before the new event
                // This will allow us to reset the variables only once the event has hit
                if (IsCurrentTimeBeforeDateTime(m_resetTime) && !m_newWeek) {
                    // Re-arms the cycle after EndEvent has cleared m_newWeek. Comparisons use only
                    // the weekday and time of day, so this fires in the part of the week before
                    // the reset moment.
                    m_newWeek = true;
                }

                // Check to see if the current time is between resetDay and startDay
                // if it is, this is the first week, so first, we need to reset the current event
                bool pastResetDay = IsCurrentTimeAfterDateTime(m_resetTime);
                // m_eventReset limits Reset to once per cycle; the flag stays true until EndEvent
                // clears it.
                if (!m_eventReset && pastResetDay && m_newWeek) {
                    Reset();                    
                    m_eventReset = true;
                }

                // Check to see if the current time is between the startDay, and the start of the next campaign (Monday)
                bool pastStartDay = IsCurrentTimeAfterDateTime(m_startTime);
                // StartEvent sets CTW_EVENT_ACTIVE, so later calls take the else branch and this
                // does not repeat. Example: with reset Monday 00:00 and start Wednesday 12:00, on
                // Tuesday only Reset has run, and at Wednesday 13:00 StartEvent runs.
                if (m_eventReset && pastStartDay && m_newWeek) {
                    StartEvent();
                }
            } else {
                // HasEventEnded also requires CTW_EVENT_ACTIVE, which is true in this branch.
                // EndEvent then clears the active flag and both cycle flags.
                if (HasEventEnded()) {
                    EndEvent();
                }
            }
        }


        /// <summary>
        /// Must run after m_currentCTWEventIndex changes, because the lists and times are cached
        /// here rather than read live. The end time is the start time plus the configured duration:
        /// a Friday 18:00 start with 2880 minutes ends on Sunday at 18:00.
        /// </summary>
        public void LoadCTWEvent() {
            dots = GetCurrentCTWEvent().campaignDots;
            rewards = GetCurrentCTWEvent().rewards;
            edges = GetCurrentCTWEvent().campaignEdges;

            m_startTime = GetEventStartTime();
            m_resetTime = GetEventResetTime();
            m_endTime = m_startTime.AddMinutes(GetEventDurationInMinutes());
        }
        //----------------------------------------------------------------------
        #region Event Methods

        //----------------------------------------------------------------------
        public TagEnum GetCurrentCTWEventID() {
            // The index selects a CTWEventLevelConfig, and that config's ctwEventId then keys the
            // CTWEventConfig. The same index also supplies the age requirement.
            return CTWEventLevelConfig.GetCTWEventLevelConfig(m_currentCTWEventIndex).ctwEventId;
        }
        //----------------------------------------------------------------------
        public CTWEventConfig GetCurrentCTWEvent() {
            TagEnum ctwEventId = GetCurrentCTWEventID();
            return CTWEventConfig.GetCTWEventConfig(ctwEventId);
        }

        //----------------------------------------------------------------------
        public void SetCTWEvent(int index) {
            // Reloads straight away, so the cached dots, edges, rewards and times always match the
            // new index.
            m_currentCTWEventIndex = index;
            LoadCTWEvent();
        }

        //----------------------------------------------------------------------
        public string GetCTWEventName() {
            CTWEventConfig currentEvent = GetCurrentCTWEvent();
            return LocMgr.instance.Get(currentEvent.displayName, currentEvent.displayNameId);
        }

        //----------------------------------------------------------------------
        public string GetDotName(CampaignDotConfig dot) {
            return LocMgr.instance.Get(dot.displayName, dot.displayNameID);
        }

        //----------------------------------------------------------------------
        public CampaignDotConfig GetActiveDot() {
            // activeDot is 1-based, so the value 1 reads campaignDots[0]. This reads the config's
            // list directly rather than the cached dots field.
            return GetCurrentCTWEvent().campaignDots[activeDot.Get(ref ctwEventCoefficients) - 1];
        }

        //----------------------------------------------------------------------
        public bool CanCTWEventNodeProgress() {
            // True while the active dot is below the dot count. With 5 dots, dots 1 to 4 can
            // advance and dot 5 is the last. CanClaimReward treats the false result as having
            // reached the final node.
            return activeDot.Get(ref ctwEventCoefficients) < dots.Count;
        }

        //----------------------------------------------------------------------
        public int GetAgeRequirement() {
            return CTWEventLevelConfig.GetCTWEventLevelConfig(m_currentCTWEventIndex).age;
        }

        //----------------------------------------------------------------------
        public bool DoesPlayerMeetAgeRequirement(PlayerModel pm) {
            int playerAge = pm.GetAge();
            // The age check is inclusive: a player whose age equals the configured age passes.
            if (playerAge >= GetAgeRequirement())
                return true;

            return false;
        }
        //----------------------------------------------------------------------

        #endregion

        #region ProgressingEvent
        //----------------------------------------------------------------------
        public void StartAttack() {
            AudioMgr.Stream(TagEnum.search_for_battle_music);

            // Plays the search music, then launches the active dot's predefined map with
            // predefined troops and passes the dot's ftue flag. The battle result is expected back
            // through EndAttack.
            Main.GetInstance().StartPredefinedSingleplayMapAttack_PredefinedTroops(GetActiveDot().mapFile, true, GetActiveDot().ftue);
        }

        //----------------------------------------------------------------------
        public bool CanAdvanceEvent() {
            // Advancing needs at least one star recorded on the current map and a next dot to move
            // to.
            return (GetResourceForCurrentMap(TagEnum.STARS) > 0 && CanCTWEventNodeProgress());
        }

        //----------------------------------------------------------------------
        public void AdvanceCTWEvent() {
            TagEnum ctwEventId = GetCurrentCTWEventID();
            // Only the mongol invasion event counts advances in a lifetime stat; other event ids
            // take no extra action here.
            switch (ctwEventId) {
                case TagEnum.mongol_invasion:
                    QuestMgr.AddLifetimeStat(TagEnum.mongols_defeated, 1);
                    break;
            }

            // Moves to the next dot, then clears the earned resources so the new map starts with
            // zero stars. The save comes last, so the new dot and the empty resources are
            // persisted together.
            activeDot.Add(ref ctwEventCoefficients, 1);

            // Reset this maps resources to nothing
            m_currentMapResourcesEarned.Clear();

            // Save the advancing
            Main.GetInstance().SavePlayerState();
        }

        //----------------------------------------------------------------------
        public void EndAttack(Dictionary<TagEnum, int> resources = null) {
            // This constitutes winning the fight

            if (resources != null) {
                // Check to see if we're getting more stars
                int lowestNumberOfStars = GetResourceForCurrentMap(TagEnum.STARS);
                // Keeps the best star count: if the map already has 3 stars and this run gave 1,
                // the stored value stays 3. The indexer throws if the incoming dictionary lacks
                // STARS. The dictionary itself then replaces the stored one, so its other counts
                // become the map's totals.
                if (lowestNumberOfStars > resources[TagEnum.STARS]) {
                    resources[TagEnum.STARS] = lowestNumberOfStars;
                }
                SetResourcesForCurrentMap(resources);
            }

            // With stars and a next dot, the event advances, and the achievement counter is
            // refreshed after AdvanceCTWEvent has added to the stat. Otherwise, if the final dot
            // was won, the event-specific ending runs.
            if (CanAdvanceEvent()) {
                AdvanceCTWEvent();

                switch (GetCurrentCTWEventID()) {
                    case TagEnum.mongol_invasion:
                        AchievementMgr.instance.UpdateAchievementsByCounter(TagEnum.mongols_defeated);
                        break;
                }
            } else {
                int maxDots = GetCurrentCTWEvent().campaignDots.Count;
                // Treats the active dot as final when its configured id equals the dot count. For
                // the mongol invasion, this starts the going-home rails sequence, and Reset
                // returns progress to dot 1.
                if (GetResourceForCurrentMap(TagEnum.STARS) > 0 && GetActiveDot().id == maxDots) {
                    // Handle the event ending cases
                    TagEnum ctwEventId = GetCurrentCTWEventID();
                    switch (ctwEventId) {
                        case TagEnum.mongol_invasion:
                            RailsMgr.Instance.Go("genghis_go_home", true);
                            Reset();
                            break;
                    }
                }
            }
        }
        //----------------------------------------------------------------------

        #endregion

        #region Map Session Resource Methods

        //----------------------------------------------------------------------
        public string GetAllResourcesForCurrentEventNode() {
            // Lists each reward of the active dot as a formatted amount followed by its text icon,
            // with a space before each part, so the string begins with a space. An empty reward
            // list gives an empty string.
            string returnString = string.Empty;
            foreach (var reward in GetActiveDot().rewards) {
                returnString += " " + NumericFormatter.ToDelimitedString(reward.GetAmount()) + " " + UIMarkup.GetResourceTextIcon(reward.tag);
            }
            return returnString;
        }

        //----------------------------------------------------------------------
        // Gets the remaining rewards
        public string GetRemainingResourcesForCurrentEventNode() {
            string returnString = string.Empty;

            foreach (var reward in GetActiveDot().rewards) {
                // Check to see if the map has earned any of these resources
                int rewardAmount;
                // An amount already recorded for the current map replaces the configured amount;
                // tags not yet earned on this map show the configured amount.
                if (HasResourceForCurrentMap(reward.tag)) {
                    rewardAmount = GetResourceForCurrentMap(reward.tag);

                } else {
                    rewardAmount = reward.GetAmount();
                }

                returnString += " " + NumericFormatter.ToDelimitedString(rewardAmount) + " " + UIMarkup.GetResourceTextIcon(reward.tag);
            }
            return returnString;
        }

        //----------------------------------------------------------------------
        public bool ShowKhanForCurrentEventNode() {
            if (GetActiveDot().hasKhan)
                return true;
            return false;
        }

        //----------------------------------------------------------------------
        public int GetLevelForCurrentEventNode() {
            return GetActiveDot().id;
        }

        //----------------------------------------------------------------------
        public bool IsGreaterSpriteForCurrentEventNode() {
            // Dots with an id of 20 or higher use the greater sprite: id 19 returns false and id
            // 20 returns true.
            if (GetActiveDot().id < 20)
                return false;
            return true;
        }

        //----------------------------------------------------------------------
        public bool HasResourceForCurrentMap(TagEnum resource) {
            // Unlike GetResourceForCurrentMap, this separates a recorded zero from a tag that was
            // never recorded.
            return m_currentMapResourcesEarned.ContainsKey(resource);
        }

        //----------------------------------------------------------------------
        public int GetResourceForCurrentMap(TagEnum resource) {
            // Missing tags read as 0, so a map that has not been played reports 0 stars.
            if (m_currentMapResourcesEarned.ContainsKey(resource))
                return m_currentMapResourcesEarned[resource];

            return 0;
        }

        //----------------------------------------------------------------------
        private void SetResourcesForCurrentMap(Dictionary<TagEnum, int> resources) {
            // Stores a reference to the caller's dictionary rather than a copy, so later changes
            // the caller makes to it show up here.
            m_currentMapResourcesEarned = resources;
        }

        //----------------------------------------------------------------------
        public int GetCTWEventCrownRewards() {
            // Returns the amount of the first GEMS entry in the event's rewards, or 0 when there
            // is no such entry.
            List<DeltaConfig> eventRewards = GetCurrentCTWEvent().rewards;
            foreach (DeltaConfig config in eventRewards) {
                if (config.tag == TagEnum.GEMS) {
                    return config.GetAmount();
                }
            }
            return 0;
        }

        //----------------------------------------------------------------------
        public bool CanClaimReward() {
            // A reward can be claimed once per event id, only at the final node, and only with
            // more than 3 stars recorded there, which means at least 4.
            return !HasClaimedReward() && !CanCTWEventNodeProgress() && GetResourceForCurrentMap(TagEnum.STARS) > 3;
        }

        //----------------------------------------------------------------------
        public bool HasClaimedReward() {
            TagEnum ctwEventId = GetCurrentCTWEventID();
            // Event ids that were never claimed read as not claimed.
            if (m_hasClaimedRewards.ContainsKey(ctwEventId))
                return m_hasClaimedRewards[ctwEventId];

            return false;
        }

        // Does the logic to give the user their rewards
        public void GiveCTWEventRewards() {
            TagEnum ctwEventId = GetCurrentCTWEventID();
            // Go through each reward and give then to the player
            foreach (var reward in rewards) {
                // Pays each entry of the cached rewards list through SimAdd. Afterwards the event
                // id is marked as claimed and the player state is saved, so the claim and the
                // payout persist together.
                Main.GetInstance().pm.SimAdd(reward.tag, reward.GetAmount());

                if (reward.tag == TagEnum.GEMS) {
                    // Read after SimAdd, so the total reported to analytics already includes this
                    // reward.
                    int playerGems = Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
                    Analytics.Platform.EarnEvent(
                            "finish", // method= direction of flow with respect to player (earn, buy, finish, reward, send)
                            "ctwevent", // source= category of transaction (ctw, gift, loot, tribe)
                            string.Empty, // userName= the human name of the player that this is coming from (used in gift and tribe methods only)
                            TagEnum.GEMS, // currency= the currency used
                            reward.GetAmount(), // c_amt= amount of currecy transacted
                            reward.GetAmount(), // t_amt= amount of the transaction (same as c_amt with no discount)
                            0, // u_itemid= unique item instance id in the player's backpack or building's queue
                            0, // t_itemid= virtual id of a thing (used when buying)
                            ctwEventId.ToString(), // t_itemname= the name, or code, of the virgin thing (used when buying)
                            0, // store_team= team that the virgin thing is in (1-4)
                            0, // store_page= page of the virgin thing
                            1, // t_tier= tier of a thing (used when buying)
                            playerGems, // b_newtotal= the new total in channel of currency after this earning   
                            0                   // This is only used for stat buying
                            );
                }
            }

            // Make sure we keep track of what the player has claimed
            m_hasClaimedRewards[ctwEventId] = true;

            // Save the state of the player
            Main.GetInstance().SavePlayerState();
        }

        public LocalNotification GetCTWNotification() {
            TagEnum eventId = GetCurrentCTWEventID();
            // The keys take the form notification_<event id>_title and notification_<event
            // id>_body and are looked up through miscMessagesMgr.
            string locString = "notification_" + Convert.ToString(eventId) + "_title";
            string bodyString = "notification_" + Convert.ToString(eventId) + "_body";
            DateTime currTime = Main.epochStart.AddSeconds(Main.getTime());
            TimeSpan timeSpan = m_startTime - currTime;
            // The delay is the number of seconds until m_startTime; it is negative if the start
            // time has already passed.
            double secs = timeSpan.TotalSeconds;
            LocalNotification notif = LocalNotificationFactory.Instance.CreateNotification(Main.GetInstance().miscMessagesMgr.GetWithLoc(locString),
                Main.GetInstance().miscMessagesMgr.GetWithLoc(bodyString), secs);
            return notif;

        }
        //----------------------------------------------------------------------

        #endregion

        #region EventSpecificMethods
        // Reset should be called in these cases
        // When this version of the game is started, once per event refresh
        private void UpdateMongolInvasionMaps() {
        }
        #endregion

        #region Date methods
        //----------------------------------------------------------------------
        // Checks to see if the CurrentTime is after the DateTime
        private bool IsCurrentTimeAfterDateTime(DateTime timeToCheck) {
            // Compares only the weekday, then the time of day, and ignores the date. With a check
            // time of Wednesday 12:00, any time Thursday is after, Wednesday 13:00 is after, and
            // Wednesday 11:00 and Tuesday are not. DayOfWeek runs from Sunday (0) to Saturday (6),
            // so the last branch counts Sunday as after Saturday.
            DateTime currentTime = Main.epochStart.AddSeconds(Main.getTime());
            bool isAfter = false;

            if (currentTime.DayOfWeek.CompareTo(timeToCheck.DayOfWeek) > 0) {
                isAfter = true;
            } else if (currentTime.DayOfWeek.CompareTo(timeToCheck.DayOfWeek) == 0) {
                if (currentTime.TimeOfDay > timeToCheck.TimeOfDay) {
                    isAfter = true;
                }
            } else if (currentTime.DayOfWeek == DayOfWeek.Sunday && timeToCheck.DayOfWeek == DayOfWeek.Saturday) {
                isAfter = true;
            }

            return isAfter;
        }

        //----------------------------------------------------------------------
        // Checks to see if the CurrentTime is before the DateTime
        public bool IsCurrentTimeBeforeDateTime(DateTime timeToCheck) {
            // Mirrors the after check: a later weekday is not before, except that Saturday counts
            // as before a Sunday check time. The same weekday with the same time of day is neither
            // before nor after.
            DateTime currentTime = Main.epochStart.AddSeconds(Main.getTime());
            bool isBefore = false;

            if (currentTime.DayOfWeek.CompareTo(timeToCheck.DayOfWeek) < 0) {
                isBefore = true;
            } else if (currentTime.DayOfWeek.CompareTo(timeToCheck.DayOfWeek) == 0) {
                if (currentTime.TimeOfDay < timeToCheck.TimeOfDay) {
                    isBefore = true;
                }
            } else if (currentTime.DayOfWeek == DayOfWeek.Saturday && timeToCheck.DayOfWeek == DayOfWeek.Sunday) {
                isBefore = true;
            }

            return isBefore;
        }
        #endregion

        #region Event timing methods
        //----------------------------------------------------------------------
        public void StartEvent(bool useDebugTime = false) {
            // Marks the event active first, so FixedUpdate switches to the end check. With
            // useDebugTime, progress is reset, and Reset reloads the configured times. Those times
            // are then overwritten so the event starts now and ends after the configured duration.
            GlobalVars.CTW_EVENT_ACTIVE = true;
            if (useDebugTime) {
                Reset();

                DateTime currTime = Main.epochStart.AddSeconds(Main.getTime());
                m_startTime = currTime;
                m_endTime = m_startTime.AddMinutes(GetEventDurationInMinutes());
            }

            // Raises the unseen battle notification count, saves the player model, and refreshes
            // the world map.
            Main.GetInstance().pm.IncrementUnseenBattleNotifs();
            Main.GetInstance().SavePlayerModel();

            WinMgr.GetInstance().combatSelectWin.worldMapWin.UpdateUI();
        }

        public void EndEvent() {
            // Clears the active state and both cycle flags. m_newWeek stays false until
            // FixedUpdate sees the current time before the reset time again, which stops the same
            // week from starting twice.
            GlobalVars.CTW_EVENT_ACTIVE = false;
            m_eventReset = false;
            m_newWeek = false;

            Main.GetInstance().pm.ClearUnseenBattleNotifs();
            Main.GetInstance().SavePlayerModel();
            WinMgr.GetInstance().combatSelectWin.worldMapWin.UpdateUI();
        }

        //----------------------------------------------------------------------
        // Reset, Start, End
        private DateTime GetEventResetTime() {
            // The reset time, start time and duration come from the level config looked up by
            // event id, not by the stored index.
            DateTime resetTime = CTWEventLevelConfig.GetCTWEventLevelConfig(GetCurrentCTWEventID()).resetTime;

            return resetTime;
        }

        private DateTime GetEventStartTime() {
            DateTime startTime = CTWEventLevelConfig.GetCTWEventLevelConfig(GetCurrentCTWEventID()).startTime;

            return startTime;
        }

        private double GetEventDurationInMinutes() {
            double duration = CTWEventLevelConfig.GetCTWEventLevelConfig(GetCurrentCTWEventID()).durationInMinutes;

            return duration;
        }

        //----------------------------------------------------------------------
        private bool HasEventEnded() {
            // Zero or negative remaining seconds counts as ended, but only while the event is
            // active.
            return (GetRemainingEventTimeInSeconds() <= 0f && GlobalVars.CTW_EVENT_ACTIVE);
        }

        // Given the current time and the end time, get the remaining seconds
        public double GetRemainingEventTimeInSeconds() {
            DateTime currTime = Main.epochStart.AddSeconds(Main.getTime());

            // Uses the full date, unlike the weekday checks: an end time one hour before now gives
            // -3600.
            return (m_endTime - currTime).TotalSeconds;
        }

        #endregion

        #region Save and Load Methods

        //---- Save and Load ------------------------------------
        public object GetSaveObject() {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["m_currentCTWEventIndex"] = m_currentCTWEventIndex;
            // activeDot is saved as the plain value from Get, and the two dictionaries are stored
            // as the live objects.
            data["activeDot"] = activeDot.Get(ref ctwEventCoefficients);
            data["m_currentMapResourcesEarned"] = m_currentMapResourcesEarned;
            data["m_hasClaimedRewards"] = m_hasClaimedRewards;
            data["m_eventReset"] = m_eventReset;
            data["m_newWeek"] = m_newWeek;
            return data;
        }

        //----------------------------------------------------------------------
        public void LoadObject(object obj) {
            var data = obj as Dictionary<string, object>;
            // Save data without the event index is ignored, which leaves the constructor's
            // defaults in place.
            if (!data.ContainsKey("m_currentCTWEventIndex")) return;

            m_currentCTWEventIndex = Convert.ToInt32(data["m_currentCTWEventIndex"]);
            // Restored through Set with the shared coefficients, in the same way Reset and
            // AdvanceCTWEvent write it.
            activeDot.Set(ref ctwEventCoefficients, Convert.ToInt32(data["activeDot"]));

            //LOAD map resource 
            m_currentMapResourcesEarned = new Dictionary<TagEnum, int>();
            if (data.ContainsKey ("m_currentMapResourcesEarned")) {
                // The saved resource and claim maps come back with string keys, which are turned
                // back into tags. Resource values are cast to int, and claim values are converted
                // to bool.
                var jsonCurrentMapResources = data["m_currentMapResourcesEarned"] as Dictionary<string, object>;
                foreach (var key in jsonCurrentMapResources.Keys) {
                    var tag = Tag.GetTagFromString(key);
                    m_currentMapResourcesEarned[tag] = (int)jsonCurrentMapResources[key];
                }
            }

            m_hasClaimedRewards = new Dictionary<TagEnum, bool>();
            if (data.ContainsKey("m_hasClaimedRewards")) {
                var jsonHasClaimedRewards = data["m_hasClaimedRewards"] as Dictionary<string, object>;
                foreach (var key in jsonHasClaimedRewards.Keys) {
                    var tag = Tag.GetTagFromString(key);
                    var value = Convert.ToBoolean(jsonHasClaimedRewards[key]);
                    m_hasClaimedRewards[tag] = value;
                }
            }

            // Saves without these flags keep the values the constructor set.
            if (data.ContainsKey("m_eventReset"))
                m_eventReset = Convert.ToBoolean(data["m_eventReset"]);

            if (data.ContainsKey("m_newWeek"))
                m_newWeek = Convert.ToBoolean(data["m_newWeek"]);

            // Times are not saved, so this rebuilds the cached lists and times for the restored
            // index.
            LoadCTWEvent();
        }
        #endregion

        #region DebugMethods
        public void SetEventStartTime(DateTime time) {
            m_startTime = time;
        }

        public void SetEventResetTime(DateTime time) {
            m_resetTime = time;
        }

        public void SetEventDuration(double lengthInMinutes) {
            // The duration is measured from the current m_startTime, so set the start time first:
            // a Friday 18:00 start with 60 minutes ends at Friday 19:00.
            m_endTime = m_startTime.AddMinutes(lengthInMinutes);
        }

        //----------------------------------------------------------------------
        public void DebugBeatEventLevels(int numberOfLevels) {
            if (numberOfLevels < 1)
                return;

            // If the target is below the active dot, progress is reset to dot 1 first. Each pass
            // records 5 stars and advances while a next dot exists; otherwise it logs a warning.
            if (numberOfLevels < activeDot.Get(ref ctwEventCoefficients))
                Reset();

            // Example: at dot 3 with a target of 5, levelsToBeat is 5 - 3 + 1 = 3, so the loop
            // ends at dot 6 if the event has that many dots.
            int levelsToBeat = (numberOfLevels - activeDot.Get(ref ctwEventCoefficients) + 1);
            int stars = 5;
            var resources = new Dictionary<TagEnum, int>(TagEnumComparer.Instance) { { TagEnum.STARS, stars } };
            for (int i = 0; i < levelsToBeat; i++) {
                SetResourcesForCurrentMap(resources);
                if (CanCTWEventNodeProgress()) {
                    AdvanceCTWEvent();
                    WinMgr.GetInstance().combatSelectWin.worldMapWin.UpdateUI();
                } else
                    DBG.Log("Can't advance this event any more.", DBG.LogSeverity.WARN);
            }

        }

        //----------------------------------------------------------------------
        #endregion
}
