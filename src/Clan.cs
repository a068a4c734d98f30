/*
 * Holds a clan's identity, creator, openness and member list in public fields, together with a
 * TeamChallenge created with the clan; a clan counts as valid only once it has a non-empty name.
 */
using System.Collections.Generic;
using System;
using Server;
using AI;

public class Clan 
{
    public struct PlayerInfo
    {
        public string Id;
        public string Name;
    }

    public string m_serverId;
    public string m_name;
    public DateTime m_timeCreated;
    public string m_creatorId;
    public bool m_isOpen;
    public List<PlayerInfo> m_players;    
    private TeamChallenge m_teamChallenge;
    
    public Clan()
    {
        m_serverId = string.Empty;
        m_name = string.Empty;
        m_creatorId = string.Empty;
        m_isOpen = false;
        m_players = new List<PlayerInfo>();
        // Created up front and never reassigned here, so Challenge never returns null.
        m_teamChallenge = new TeamChallenge();
    }

    public TeamChallenge Challenge 
    { 
        get { return m_teamChallenge; }
    }

    public string ServerId
    {
        get { return m_serverId; }
    }

    public void SetServer(IServer server)
    {
    }

    public void RefreshClanData(QueryData clanData)
    {
    }
    
    /// <summary>
    /// Validity depends only on the name, so a newly constructed clan, whose name is empty, is
    /// invalid.
    /// </summary>
    public bool IsValid()
    {
        return !string.IsNullOrEmpty(m_name);
    }
}
