/*
 * Tracks the player's progress through a sequence of campaigns, each a graph of dots joined by
 * edges, and turns that progress into a saveable object and back. An integer campaign index is
 * matched to a campaign id through the level configs in Main.gameConfig, and LoadCampaign pulls
 * that campaign's dots, edges and rewards and hands them to its campaign window. An attack runs
 * StartAttack, then SaveResources or EndAttack, recording resources per map id built from the
 * campaign id and dot id. A dot counts as conquered once it has at least one star or cannot be
 * attacked. GetSaveObject and LoadObject round-trip the state through a dictionary of plain
 * objects.
 */
using System;
using System.Collections.Generic;
using Pathfinding.Serialization.JsonFx;
using UnityEngine;

public class CampaignMgr
{
    /// <summary>
    /// Matched against CampaignLevelConfig.level, not used as a list position; starts at 1 and
    /// ResetCampaigns puts it back to 1.
    /// </summary>
    private int m_currentCampaignIndex = 1;

    /// <summary>
    /// Set by StartAttack and cleared by EndAttack; SaveResources and EndAttack do nothing while it
    /// is null.
    /// </summary>
    public CampaignDotConfig activeDot;
    /// <summary>
    /// Keyed by GetMapID strings; each value is the whole resource dictionary last stored for that
    /// map, replaced rather than merged.
    /// </summary>
    private Dictionary<string, Dictionary<TagEnum, int>> m_campaignMapResourcesEarned;
    /// <summary>
    /// Counts StartAttack calls per map id; the first attack stores 1.
    /// </summary>
    private Dictionary<string, int> m_campaignMapPlayCount;
    private Dictionary<TagEnum, bool> m_hasClaimedRewards;
    private GameObject m_campaignDotPrefab;
    /// <summary>
    /// Raised by EndAttack when a first victory completes every dot, reported by
    /// ShouldAdvanceCampaign and cleared by AdvanceToNextCampaign.
    /// </summary>
    bool canAdvanceCampaign;
    /// <summary>
    /// Filled by LoadCampaign; CanBeReached, IsConquered and IsCampaignFinished read them, so
    /// LoadCampaign has to run first.
    /// </summary>
    public List<CampaignDotConfig> dots;
    public List<CampaignEdgeConfig> edges;
    public List<DeltaConfig> rewards;
    CTWEventMgr m_ctwEventMgr;

    public CampaignMgr()
    {
        m_campaignMapResourcesEarned = new Dictionary<string, Dictionary<TagEnum,int>>();
        m_campaignMapPlayCount = new Dictionary<string, int>();
        // Loaded once here and passed to each campaign window's Init in LoadCampaign.
        m_campaignDotPrefab = Util.LoadResource<GameObject>("UI/Prefabs/CampaignDot", ".prefab" );
        m_hasClaimedRewards = new Dictionary<TagEnum, bool>();
        m_ctwEventMgr = new CTWEventMgr();
    }

    public CTWEventMgr GetCTWEventMgr() { return m_ctwEventMgr; }

    // Clears any modified cached data and resets campaign to initial state
    public void Reset()
    {
        // Only earned resources, the event manager and the active dot are cleared; the index, play
        // counts, claimed rewards and advance flag stay as they are.
        m_campaignMapResourcesEarned.Clear();
        m_ctwEventMgr.Reset();
        activeDot = null;
    }

    public void LoadCampaign() {

        TagEnum id = GetCurrentCampaign();

        dots = CampaignConfig.GetCampaignConfig(id).campaignDots;
        rewards = CampaignConfig.GetCampaignConfig(id).rewards;
        edges = CampaignConfig.GetCampaignConfig(id).campaignEdges;

        // Each campaign id has its own window inside the combat select window; it is initialised
        // with the new data before the UI refresh.
        CombatSelectWinController csc = WinMgr.GetInstance().combatSelectWin;
        CampaignWinController cwc = csc.FindCurrentCampaignWinController(id);

        cwc.Init(this, m_campaignDotPrefab);
        csc.UpdateUI(true);
    }

    public TagEnum GetCampaign(int campaignLevel)
    {
        // Looks up by level number, while the TagEnum overloads of GetCampaignLevelConfig look up
        // by campaign id.
        return CampaignLevelConfig.GetCampaignLevelConfig(campaignLevel).campaignId;
    }

    public TagEnum GetCurrentCampaign()
    {
        return GetCampaign(m_currentCampaignIndex);
    }

    // Returns a campaign's level.  Campaigns can be spaced out in memorized levels, rather than just being a sequence of ids.
    public int GetCampaignLevel(TagEnum campaignId)
    {
        // Returns 0 when no level config exists for the id.
        CampaignLevelConfig config = CampaignLevelConfig.GetCampaignLevelConfig(campaignId);
        if (config == null) return 0;

        return config.level;
    }



    public int GetCampaignAgeRequirement(TagEnum campaignId)
    {
        CampaignLevelConfig config = CampaignLevelConfig.GetCampaignLevelConfig(campaignId);
        if (config == null) return 0;

        return config.age;
    }

    public CampaignLevelConfig GetCampaignDotRequirement(TagEnum campaignId) {
        return CampaignLevelConfig.GetCampaignLevelConfig(campaignId);
    }

    public int GetNextCampaignAgeRequirement()
    {
        CampaignLevelConfig clc;
        // Gives 0 when no config has level index + 1, as at the last campaign.
        if (TryGetNextCampaign(out clc))
        {
            return clc.age;
        } else {
            return 0;
        }
    }

    public bool TryGetNextCampaign(out CampaignLevelConfig config) {
        return TryGetCampaignLevel(m_currentCampaignIndex + 1, out config);
    }

	public bool HasNextCampaign()
	{	
		CampaignLevelConfig config;
		return TryGetCampaignLevel (m_currentCampaignIndex + 1, out config);	
	}

	public int GetNumCampaigns()
	{
		return Main.gameConfig.campaignLevels.Count;
	}

	public bool HasPreviousCampaign()
	{	
		CampaignLevelConfig config;
		return TryGetCampaignLevel (m_currentCampaignIndex - 1, out config);
	}

    /// <summary>
    /// First config whose level equals the index wins; with levels 1, 2 and 4, index 3 finds
    /// nothing and returns false with config null.
    /// </summary>
    public bool TryGetCampaignLevel(int campaignIndex, out CampaignLevelConfig config) {
        foreach (CampaignLevelConfig cLevel in Main.gameConfig.campaignLevels) {
            if (cLevel.level == campaignIndex) {
                config = cLevel;
                return true;
            }
        }
        config = null;
        return false;
    }

    public TagEnum GetNextCampaign()
    {
        return GetCampaign(m_currentCampaignIndex + 1);
    }

    public void AdvanceToNextCampaign( )
    {
        // The bound is the number of configs, not their highest level number, so with 5 configs
        // the index stops at 5. The advance flag is cleared even when the index does not move.
        if ( m_currentCampaignIndex < Main.gameConfig.campaignLevels.Count )
            m_currentCampaignIndex++;
		canAdvanceCampaign = false;
    }

    public void RevertToPreviousCampaign( )
    {
		// The index can go down to 0.
		if ( m_currentCampaignIndex > 0 )
         m_currentCampaignIndex--;
    }
		
	/// <summary>
	/// Steps one campaign at a time through Advance and Revert, so their bounds apply; going from 2
	/// to 4 advances twice, then reloads the campaign.
	/// </summary>
	public void SetCampaign(int campaignNum)
	{
		if (campaignNum > m_currentCampaignIndex) 
		{
			for (int i = m_currentCampaignIndex; i < campaignNum; i++)
			{
				AdvanceToNextCampaign();
			}
		} 
		else if (campaignNum < m_currentCampaignIndex) 
		{
			for (int i = m_currentCampaignIndex; i > campaignNum; i--)
			{
				RevertToPreviousCampaign();
			}
		}
		LoadCampaign ();
	}

    public string GetCampaignName( TagEnum id ) {
        CampaignConfig config = CampaignConfig.GetCampaignConfig(id);
        return LocMgr.instance.Get( config.displayName, config.displayNameId );
    }

    public string GetDotName ( TagEnum campaignId, int dotId)
    {
        // Dot ids are treated as 1-based positions in campaignDots: dot 3 reads campaignDots[2].
        CampaignDotConfig dotConfig = CampaignConfig.GetCampaignConfig(campaignId).campaignDots[dotId-1];        
        return LocMgr.instance.Get( dotConfig.displayName, dotConfig.displayNameID );
    }

    public int GetStarTallyForCampaign(TagEnum cID)
    {
        // Sums stars stored for attackable dots only; maps with no entry add 0.
        int num = 0;
        int dotID;
        string mapID;
        int earned;
        foreach (CampaignDotConfig wc in CampaignConfig.GetCampaignConfig(cID).campaignDots)
        {
           if (!wc.canAttack) continue;
           dotID = wc.id;
           mapID = GetMapID(cID, dotID);
           earned = GetResourceForCampaign(mapID, TagEnum.STARS);
           num += earned;
        }
        return num;
    }

    public int GetStarGoalForCampaign(TagEnum cID)
    {
        // Five stars per attackable dot: 8 attackable dots give a goal of 40, the same count
        // Conquer writes per dot.
        int num = 0;
        bool canAttack;
        foreach (CampaignDotConfig wc in CampaignConfig.GetCampaignConfig(cID).campaignDots)
        {
           canAttack = wc.canAttack;
           if (canAttack)
           {
               // 100% completion is 5 stars per battle
               num += 5;
           }
        }
        return num;
    }

    // is this dot reachable by graph connections and conquering the map's prerequisites??
    public bool CanBeReached( CampaignDotConfig keyDot )
    {
        // Dot ids are taken as i + 1. keyDot is reachable when any conquered dot shares an edge
        // with it in either direction: with edge (2, 5) and dot 2 conquered, dot 5 is reachable.
        for ( int i = 0; i < dots.Count; i++ )
        {
            int dotId = i + 1;
            if ( IsConquered( dotId ) )
            {
                foreach( CampaignEdgeConfig edge in edges )
                    if( edge.origin == dotId || edge.destination == dotId )
                        if( edge.origin == keyDot.id || edge.destination == keyDot.id )
                            return true;
            }
        }
        return false;
    }

    private string GetCurrentMapID()
    {
        return GetMapID( GetCurrentCampaign(), activeDot.id );
    }

    public static string GetMapID( TagEnum campaignID, int dotID )
    {
        // The campaign tag's ToString, an underscore and the dot id; the same format keys both
        // resources and play counts.
        string mapID = campaignID.ToString() + "_" + dotID;
        return mapID;
    }

    public bool IsConquered( int dotID )
    {
        // The map id uses the current campaign, while the canAttack check reads the loaded dots
        // list.
        return IsConquered( dotID, GetCurrentCampaign() );
    }
    public bool IsConquered( int dotID, TagEnum campaignID )
    {
        if (dotID == 0) {
            // Dot 0 is never conquered.
            return false;
        }
        
        // Dots that cannot be attacked count as conquered without any stars.
        CampaignDotConfig dotConfig = dots.Find(wc => wc.id.Equals(dotID));
        if (dotConfig != null && !dotConfig.canAttack)
        {
            return true;
        }

        string map = GetMapID( campaignID, dotID );
        int num = 0;
        if ( m_campaignMapResourcesEarned.ContainsKey( map ) )
            num = m_campaignMapResourcesEarned[map][TagEnum.STARS];

        if (num >= 1)
            return true;
        return false;
    }

    public void Conquer(CampaignDotConfig dot)
    {        
        // Replaces the map's entry with a dictionary holding only STARS = 5, dropping any other
        // stored resources; play count and advance flag are left alone.
        int num = 5; // Always conquer with 5 stars.
        
        string map = GetMapID( GetCurrentCampaign(), dot.id );
        Dictionary<TagEnum, int> resources = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        resources.Add(TagEnum.STARS, num);
        SetResourcesForCampaign(map, resources);
    }

    public void StartAttack( CampaignDotConfig dot )
    {
        AudioMgr.Stream(TagEnum.search_for_battle_music);

        activeDot = dot;
        string mapID = GetMapID( GetCurrentCampaign(), dot.id );
        // The count is bumped at the start of each attack, whatever its outcome.
        if ( m_campaignMapPlayCount.ContainsKey( mapID ) )
            m_campaignMapPlayCount[ mapID ]++;
        else
            m_campaignMapPlayCount.Add( mapID, 1 );
    }

    /// <summary>
    /// Same star-keeping save as EndAttack, but the active dot stays set and completion is not
    /// checked, so it can be called during an attack. With 3 stars stored and 1 incoming, 3 is
    /// written back into the caller's dictionary, and that dictionary itself is stored.
    /// </summary>
    public void SaveResources(Dictionary<TagEnum, int> resources = null) {
        if ( activeDot == null ) return;

        if (resources != null) {
            string map = GetCurrentMapID();
            
            // ensure that stars can never regress
            if (HasSavedCampaignResources(map)) {
                int previousStars = GetResourceForCampaign(map, TagEnum.STARS);
                if (previousStars > resources[TagEnum.STARS]) {
                    resources[TagEnum.STARS] = previousStars;
                }
            }
            SetResourcesForCampaign(map, resources);
        }
    }


    public void EndAttack( bool victory, Dictionary<TagEnum, int> resources = null )
       
    {        
        if ( activeDot == null ) return;
        // Read before the save so firstConquer means this victory is the dot's first conquest; it
        // does not depend on resources being passed.
        bool hadConqueredBefore = IsConquered( activeDot.id );
        bool firstConquer = victory && !hadConqueredBefore;

        if ( resources != null )
        {
            string map = GetCurrentMapID();
            
            // ensure that stars can never regress
            if (HasSavedCampaignResources(map)) {
                int previousStars = GetResourceForCampaign(map, TagEnum.STARS);
                if (previousStars > resources[TagEnum.STARS]) {
                    resources[TagEnum.STARS] = previousStars;
                }
            } 
            
            SetResourcesForCampaign(map, resources);
        }
        activeDot = null;

        // Winning again on an already conquered dot never raises the flag, even if the campaign is
        // complete.
        if (firstConquer && IsCampaignFinished())
		{
			canAdvanceCampaign = true;
		}
    }

    public int GetPlayCount( string mapID )
    {
        if ( m_campaignMapPlayCount.ContainsKey( mapID ) )
            return m_campaignMapPlayCount[ mapID ];
        return 0;
    }

    public bool HasSavedCampaignResources(string map) {
        return m_campaignMapResourcesEarned.ContainsKey( map );
    }

    public int GetResourceForCampaign( string map, TagEnum resource )
    {
        if (m_campaignMapResourcesEarned.ContainsKey( map ) &&
           m_campaignMapResourcesEarned[map].ContainsKey(resource))
            return m_campaignMapResourcesEarned[map][resource];
        return 0;
    }

    void SetResourcesForCampaign( string map, Dictionary<TagEnum, int> resources )
    {
        // Stores the given dictionary reference, so later changes by the caller show up here.
        m_campaignMapResourcesEarned[map] = resources;
    }

    public bool IsCampaignFinished()
    {
        // An empty dots list counts as finished.
        foreach ( CampaignDotConfig dot in dots )
        {
            if ( !IsConquered( dot.id ) ) return false;
        }
        return true;
    }

    public bool ShouldAdvanceCampaign()
    {
        return canAdvanceCampaign;
    }

    /// <summary>
    /// Only the index and earned resources are reset; play counts, claimed rewards and the advance
    /// flag remain.
    /// </summary>
    public void ResetCampaigns() {

        m_currentCampaignIndex = 1;
        m_campaignMapResourcesEarned.Clear();

        LoadCampaign();
    }

	public List<DeltaConfig> GetCampaignRewards()
	{
		return rewards;
	}
	
	public int GetCampaignCrownRewards(TagEnum cID)
	{
		// Returns the first GEMS reward's amount, or 0 when the campaign has none.
		List<DeltaConfig> rewards = CampaignConfig.GetCampaignConfig(cID).rewards;
		foreach ( DeltaConfig rwd in rewards )
        {
			if(rwd.tag == TagEnum.GEMS)
			{
				return rwd.GetAmount();
			}
		}
		return 0;
	}

	public void GiveCampaignRewards(TagEnum cID)
	{
		List<DeltaConfig> rewards = CampaignConfig.GetCampaignConfig(cID).rewards;
		foreach ( DeltaConfig rwd in rewards )
		{
			// Grants every reward of the given campaign, then marks it claimed for
			// HasClaimedReward and saves player state.
			Main.GetInstance().pm.SimAdd(rwd.tag, rwd.GetAmount());
		}
		m_hasClaimedRewards[cID] = true;
		
		Main.GetInstance().SavePlayerState();
	}
	
	public bool HasClaimedReward(TagEnum cID)
	{
		if (m_hasClaimedRewards.ContainsKey(cID)) 
		{
			return m_hasClaimedRewards[cID];	
		}
		return false;
	}

    public void GiveCampaignRewards( )
    {
        // Uses the rewards loaded by LoadCampaign, does not mark anything claimed or save, and
        // sends an analytics event for GEMS with the total read after the grant.
        foreach ( DeltaConfig rwd in rewards )
        {
            Main.GetInstance().pm.SimAdd(rwd.tag, rwd.GetAmount());
            if (rwd.tag == TagEnum.GEMS)
            {
                int total = Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
                Analytics.Platform.EarnEvent("finish", "campaign", String.Empty, TagEnum.GEMS, rwd.GetAmount(), rwd.GetAmount(), 0, 0, GetCurrentCampaign().ToString(), 0, 0, 1, total, 0);
            }
        }
    }

    public object GetSaveObject( ) {

        // stash all our stuff
        Dictionary<string, object> saveObject = new Dictionary<string, object>();
        // LoadObject reads these same keys; the nested dictionaries come back string-keyed and are
        // converted with Tag.GetTagFromString.
        saveObject["m_currentCampaignIndex"]    = m_currentCampaignIndex;
        saveObject["campaignStats"]             = m_campaignMapResourcesEarned;
        saveObject["m_campaignMapPlayCount"]    = m_campaignMapPlayCount;
        saveObject["canAdvanceCampaign"]        = canAdvanceCampaign;
        saveObject["m_hasClaimedRewards"]       = m_hasClaimedRewards;
        saveObject["m_ctwEventMgr"]             = m_ctwEventMgr.GetSaveObject();
        return saveObject;
    }

    public void LoadObject(object obj) {
        Dictionary<string, object> loadObject = obj as Dictionary<string, object>;

        // Without the index key nothing is loaded and the current state is kept.
        if ( !loadObject.ContainsKey( "m_currentCampaignIndex" ) )  // => don't parse
            return;

        // The direct cast needs a boxed int, as do the star values below; play counts and claimed
        // flags go through Convert, so other numeric types are accepted there.
        m_currentCampaignIndex = (int)loadObject["m_currentCampaignIndex"];

        // Each collection is rebuilt, so a missing section leaves it empty rather than keeping old
        // data.
        m_campaignMapResourcesEarned = new Dictionary<string, Dictionary<TagEnum, int>>();
        if (loadObject.ContainsKey("campaignStats"))
        {
            Dictionary<string, object> stats = loadObject["campaignStats"] as Dictionary<string, object>;
            foreach ( string mapID in stats.Keys )
            {
                Dictionary<string, object> resources = stats[ mapID ] as Dictionary<string, object>;
                m_campaignMapResourcesEarned[ mapID ] = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
                foreach ( string resource in resources.Keys )
                {
                    TagEnum resourceEnum = Tag.GetTagFromString(resource);
                    m_campaignMapResourcesEarned[ mapID ][ resourceEnum ] = (int)resources[ resource ];
                }
            }
        }

        m_campaignMapPlayCount = new Dictionary<string, int>();
        if (loadObject.ContainsKey("m_campaignMapPlayCount"))
        {
            Dictionary<string, object> playCounts = loadObject["m_campaignMapPlayCount"] as Dictionary<string, object>;
            foreach ( string mapID in playCounts.Keys )
            {
                int count = Convert.ToInt32(playCounts[mapID]);
                m_campaignMapPlayCount[ mapID ] = count;
            }
        }

        m_hasClaimedRewards = new Dictionary<TagEnum, bool>();
        if ( loadObject.ContainsKey( "m_hasClaimedRewards" ) )
        {
            Dictionary<string, object> claimedRewards = loadObject[ "m_hasClaimedRewards" ] as Dictionary<string, object>;
            foreach ( string cId in claimedRewards.Keys )
            {
                TagEnum cIdEnum = Tag.GetTagFromString( cId );
                bool claimedReward = Convert.ToBoolean( claimedRewards[ cId ] );
                m_hasClaimedRewards[ cIdEnum ] = claimedReward;
            }
        }

        if ( loadObject.ContainsKey("canAdvanceCampaign") )
        {
            canAdvanceCampaign = (bool)loadObject[ "canAdvanceCampaign" ];
        }
        
        // The campaign is loaded only after the index is restored, and before the event manager's
        // state.
        LoadCampaign();
        if (loadObject.ContainsKey("m_ctwEventMgr"))
        {
            m_ctwEventMgr.LoadObject(loadObject["m_ctwEventMgr"]);
        }

        // quick temp fix to force the achievement 
        string map = GetMapID(GetCampaign(1), 3);
        // Stars on dots 3 and 12 of the campaign at level 1 grant the conquered_assyria and
        // conquered_ur lifetime stats, each only while its stat is still below 1.
        int num = 0;
        if (m_campaignMapResourcesEarned.ContainsKey(map))
            num = m_campaignMapResourcesEarned[map][TagEnum.STARS];

        if (num >= 1)
        {
            if(Main.GetInstance().pm.GetLifetimeQuestStat(TagEnum.conquered_assyria) < 1)
            {
                QuestMgr.AddLifetimeStat(TagEnum.conquered_assyria, 1);
            }
        }

        map = GetMapID(GetCampaign(1), 12);
        num = 0;
        if (m_campaignMapResourcesEarned.ContainsKey(map))
            num = m_campaignMapResourcesEarned[map][TagEnum.STARS];

        if (num >= 1)
        {
            if (Main.GetInstance().pm.GetLifetimeQuestStat(TagEnum.conquered_ur) < 1)
            {
                QuestMgr.AddLifetimeStat(TagEnum.conquered_ur, 1);
            }
        }
    }
    public void BeatUpToCampaign(int campaignNumber)
    {
        // Runs campaignNumber - 1 times from the current index, conquering every loaded dot and
        // then advancing and reloading: from index 1 with campaignNumber 3, campaigns 1 and 2 are
        // conquered and the index ends at 3. Conquer never raises the advance flag.
        for (int i = campaignNumber-1, j=0; j<i; j++)
        {
            foreach (CampaignDotConfig dot in dots)
            {
                Conquer(dot);
            }
            AdvanceToNextCampaign();
            LoadCampaign();
        }        

    }  
}
