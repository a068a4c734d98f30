using System.Collections.Generic;

/// <summary>
/// Describes one battle for BattleMgr.Start: who attacks whom, how the defender's map is loaded,
/// and which home steps (troops, replay, timed decision) the battle takes.
/// </summary>
public class BattleConfig
{
	public Main.GamePlayState gameState;
	public PlayerID playerId;
	public PlayerModel attackerModel;
	public PlayerModel defenderModel;
	public PlayerStatusModel defenderStatusModel;
	public List<EntityController> defenderWorldObjects;
	public Replay replay;
	public string localMapLoadId;
	/// <summary>
	/// Rails sequence to run once the map is in; empty runs none.
	/// </summary>
	public string ftue = string.Empty;
	public int startingRandomSeed;
	public int[] rating_deltas;
	public int loss_rating_delta;

	public bool isAttackingRealPerson;
	public bool isFakeMultiplayerAttack;
	public bool isSinglePlayerAttack;
	public bool isVisiting;
	public bool isReplay;
	public bool isRevenge;
	public bool isCTWEvent;
	public bool gatherHomeTroops;
	public bool saveReplay;
	public bool timedDecision;

	public string GetDebugString()
	{
		return "state: " + gameState
			+ " player: " + (playerId != null ? playerId.name + " (" + playerId.id + ")" : "none")
			+ " map: " + localMapLoadId
			+ " real: " + isAttackingRealPerson + " fake: " + isFakeMultiplayerAttack
			+ " single: " + isSinglePlayerAttack + " visit: " + isVisiting + " replay: " + isReplay
			+ " revenge: " + isRevenge + " ctw: " + isCTWEvent + " seed: " + startingRandomSeed;
	}
}
