/*
 * Static facade that forwards player status lookups, searches and writes to one shared
 * ServerNXMREST set by SetServer. SetServer must run before any other call, since every method
 * dereferences m_server. The Reset methods build a fresh status locally, insert it and hand it to
 * the callback synchronously.
 */
using System;
using System.Collections.Generic;

public class PlayerStatusQuery
{
	private static ServerNXMREST m_server;
	public const double START_RATING = 1.0;
	public const int NUM_MISSED_HEARTBEATS_UNTIL_ATTACKABLE = 10;

	public PlayerStatusQuery() 
	{
	}
	
	public static void SetServer( ServerNXMREST server )
	{
		m_server = server;
	}

	public static void FindPeopleToAttack( List<int> excludedPlayers,
		int lowerStep,
		int upperStep,
		Action<List<PlayerStatusModel>> OnComplete)
	{
		m_server.FindPeopleToAttack(excludedPlayers,lowerStep, upperStep, OnComplete);
	}

	public static void GetPlayerStatusData( PlayerID playerid, Action<PlayerStatusModel> OnComplete )
	{
		m_server.GetPlayerStatusData(playerid, OnComplete);
	}
	
	public static void Reset( PlayerID playerid )
	{
		// Passes a no-op callback so callers that don't need the result can still reset.
		Reset( playerid, delegate(PlayerStatusModel playerStatusModel) {  } );
	}

	public static void Reset( PlayerID id, Action<PlayerStatusModel> OnComplete )
	{

		double time = Main.getUnwarpedTime();
	    var psm = new PlayerStatusModel();
		psm.playerId = id;
		psm.lastTimePlayed = time;
		psm.attackerId = new PlayerID();
		psm.currentAttackerTime = 0;
		psm.rating = START_RATING;
		// Setting the shield end to the current time leaves no shield remaining. FreshReset builds
		// the identical model.
		psm.shieldEndTime = time;
		Insert(psm);
		OnComplete(psm);
		
	}
	
	public static void FreshReset( PlayerID id, Action<PlayerStatusModel> OnComplete )
	{
		double time = Main.getUnwarpedTime();
	    var psm = new PlayerStatusModel();
		psm.playerId = id;
		psm.lastTimePlayed = time;
		psm.attackerId = new PlayerID();
		psm.currentAttackerTime = 0;
		psm.rating = START_RATING;
		psm.shieldEndTime = time;
		Insert(psm);
		OnComplete(psm);
		
	}
	
	public static void Update(PlayerStatusModel psm)
	{
		m_server.UpdatePlayerStatusQuery(psm);
	}
	
	public static void Insert(PlayerStatusModel psm)
	{
		m_server.InsertPlayerStatusModel(psm);
	}
}
