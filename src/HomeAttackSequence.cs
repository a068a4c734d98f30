/*
 * Runs a scripted barbarian raid on the home. Start switches the audio and play state to home
 * defense, clears every existing troop and queues eight level-1 barbarian attackers around one
 * spawn point. Each later Update call waits for the first home_attacker to appear, points the
 * camera at it and sets a latch. After that, once every home_attacker is dead, OnSequenceComplete
 * restores the home state, heals the buildings and returns control.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class HomeAttackSequence : ISequence
{
	/// <summary>
	/// Set the first time a home_attacker is seen. Until then Update never completes the sequence,
	/// because an empty attacker list would otherwise count as all dead.
	/// </summary>
	private bool barbsStartedAttacking = false;

	public HomeAttackSequence ()
	{
	}

	public void Start ()
	{
		AudioMgr.Play (TagEnum.barbarian_attack_sequence_start);
		AudioMgr.Stream(TagEnum.attack_music);
		BattleConfig config = new BattleConfig ();
		config.gatherHomeTroops = false;
        config.saveReplay = false;
		config.timedDecision = false;
		config.gameState = Main.GamePlayState.Home_Defense;
		// The same config object is given to both the battle manager and Main before the play
		// state is switched.
		Main.GetInstance ().battleMgr.SetBattleConfig (config);
		Main.GetInstance ().SetBattleConfig (config);
		Main.GetInstance ().SetCurrentPlayState (Main.GamePlayState.Home_Defense);

		// Remove all troops from the simulation
		List<EntityController> troops = new List<EntityController>();
		foreach( EntityController entity in Main.GetInstance ().tagQuery.Get (TagEnum.troop) ) {
			troops.Add(entity);
		}
		
		foreach( EntityController entity in troops) {
			Main.GetInstance().RemoveFromSimulation(entity);
		}
		
		
		// Add 4 Melee bots and 4 Ranged bots
		for (int i = 0; i < 4; i++) {
			TroopModel model = new TroopModel();
			model.level = 1;
			model.numTroops = 1;
			model.troopType = TagEnum.barbarian_melee_attacker;
			
			// With z cleared, the offset lies within one unit in x and y. For example, (0.3, -0.5)
			// spawns at (6.3, -13.5).
			Vector3 pos = UnityEngine.Random.insideUnitSphere;
			pos.z = 0;
			
			TroopRequest troopRequest = new TroopRequest( model, new Vector3(6f + pos.x,  -13f + pos.y, 0.0f), false, TagEnum.NULL);
			Main.GetInstance().QueueTroopRequest( troopRequest );
			
			
		}
		
		for (int i = 0; i < 4; i++) {
			TroopModel model = new TroopModel();
			model.level = 1;
			model.numTroops = 1;
			model.troopType = TagEnum.barbarian_ranged_attacker;
			
			Vector3 pos = UnityEngine.Random.insideUnitSphere;
			pos.z = 0;
			
			TroopRequest troopRequest = new TroopRequest( model, new Vector3(6f + pos.x, -13f + pos.y, 0.0f), false, TagEnum.NULL);
			Main.GetInstance().QueueTroopRequest( troopRequest );
		}
		
	}
	
	private void OnSequenceComplete () {
		Main.GetInstance ().GameInput.EnableInput();
		AudioMgr.Play (TagEnum.barbarian_attack_sequence_end);
		// Play state returns to Home before StopSequence and the building heal.
		Main.GetInstance ().SetCurrentPlayState (Main.GamePlayState.Home);
		Main.GetInstance ().StopSequence ();
		foreach (EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.building)) {
			ec.RegenerateHealth();
			ec.UpdateDisplay();
		}
		Debug.Log ("Sequence Complete");
		RailsMgr.Instance.OnFinishSequence ();
		// The second main theme plays only once the initial FTUE stat is positive.
		AudioMgr.Stream(Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0 ? TagEnum.main_theme_2 : TagEnum.main_theme_1);
	}

	public void Update ()
	{
		if (Main.GetInstance ().tagQuery.Get (TagEnum.home_attacker).Count > 0 && !barbsStartedAttacking) {
			EntityController ec = Main.GetInstance().tagQuery.Get(TagEnum.home_attacker)[0];
			Util.CameraFollowEntity(ec, 6f, delegate {
			});
			barbsStartedAttacking = true;
		}


		
		if (barbsStartedAttacking) {
			// Returns on the first living attacker, so completion runs only when all are dead.
			foreach( EntityController ec in Main.GetInstance ().tagQuery.Get (TagEnum.home_attacker) ) {
				if (!ec.IsDead()) {
					return;
				}
			}
			OnSequenceComplete();
		}
	}
}
