/*
 * Tracks a town hall's donated troops, its road-connection buffs and its periodic donation
 * reminders, all for the EntityController given to the constructor. Each donated TroopModel is
 * kept in a list and also spawns a troop that walks from the emissary spawn point to a random edge
 * of the town hall's bounds, then leaves the simulation. A record is removed when a matching troop
 * dies, and the list is saved and loaded through GetSaveObject and LoadObject.
 * CheckTownHallConnections compares a fresh road query with the stored set to add or remove buffs
 * and toll bonus.
 */
using System.Collections.Generic;

public class TownHallHelper {
	
	EntityController ec;
	
	/// <summary>
	/// Buildings found by road at the last check; the code allows for it being null, and it is
	/// replaced as a whole rather than edited.
	/// </summary>
	HashSet<EntityController> m_entitiesConnectedToTownHall;
	List<TroopModel> m_donatedTroops;
	
	/// <summary>
	/// Reminder timing: a reminder is due once the time since m_reminderStartTime exceeds
	/// m_reminderInterval, and the interval grows by ReminderTime after each one, so with
	/// ReminderTime R the waits are about R, then 2R, then 3R, plus 0 to 15 each time.
	/// </summary>
	double m_reminderStartTime;
	double m_reminderInterval;
	/// <summary>
	/// Set when the 60 percent roll fails, so the next due reminder is shown without rolling.
	/// </summary>
	bool m_force;
	
	public TownHallHelper(EntityController ec) {
		this.ec = ec;
		m_entitiesConnectedToTownHall = new HashSet<EntityController>();
		m_donatedTroops = new List<TroopModel>();
	}
	
	/// <summary>
	/// The coroutine runs on the owning entity; the model stays in the list after the spawned troop
	/// leaves.
	/// </summary>
	public void AddDonatedTroop(TroopModel model) {
		AudioMgr.Play(TagEnum.received_troop_donation);
		m_donatedTroops.Add(model);
		ec.StartCoroutine(SpawnDonatedTroop(model));
	}
	
	private System.Collections.IEnumerator SpawnDonatedTroop(TroopModel model) {
		EntityController spawnPoint = null;
		// Polls once per physics step until a spawn point exists, and waits at least one step even
		// when one is found at once.
		while(spawnPoint==null) {
			spawnPoint = Main.GetInstance().tagQuery.GetOne(TagEnum.emissary_spawn_point);
			yield return new UnityEngine.WaitForFixedUpdate();
		}
		
		EntityController troop = GameObjectFactory.CreateEntityByConfig(model.troopType, ec.pm);
		troop.SetLevel(model.level);
		troop.OverrideNation(model.nation);
		Main.GetInstance().AddToSimulation(troop);
		// Direction, display state and position are set only after AddToSimulation has taken
		// effect.
		while(!troop.InSimulation) {
			yield return new UnityEngine.WaitForFixedUpdate();
		}
		troop.isobody.direction = UnityEngine.Vector3.down;
		troop.ChangeDisplayState(TagEnum.idle);

		UnityEngine.Vector3 spawnLocation = spawnPoint.isobody.position;
		// Places the troop one unit above the spawn point on the y axis.
		troop.ForcePosition(spawnLocation + new UnityEngine.Vector3(0,1,0));
		UnityEngine.Vector3 moveLocation = Util.GetRandomOnBoundsEdgeForBattle(ec.isobody.GetBounds());
		// When the path finishes, the troop is taken out of the simulation.
		troop.PathTo(moveLocation, () => Main.GetInstance().RemoveFromSimulation(troop) );
	}
	
	public void ClearDonatedTroops() {
		m_donatedTroops.Clear();
	}
	
	public List<TroopModel> GetDonatedTroops() {
		return m_donatedTroops;
	}
	
	/// <summary>
	/// An empty list, or one whose models all have zero troops, gives false.
	/// </summary>
	public bool HasDonatedTroops() {
		foreach(TroopModel t in m_donatedTroops) {
			if( t.numTroops > 0 ) {
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Removes at most one record: the first whose nation, level and type match the dead troop, so
	/// of two identical records only one goes.
	/// </summary>
	public void OnDonatedTroopDeath(EntityController troop) {
		List<TroopModel> toRemove = new List<TroopModel>();
		foreach(TroopModel model in m_donatedTroops) {
			if(model.nation == troop.GetNation() && model.level == troop.GetLevel() && model.troopType == troop.entityId) {
				toRemove.Add(model);
				break;
			}
		}
		foreach(TroopModel removeModel in toRemove) {
			m_donatedTroops.Remove(removeModel);
		}
		if(Main.GetInstance().IsAttackingRealPerson()) {
			Main.GetInstance().UpdateEntity(ec);
		}
	}
	
	public void Reset() {
		m_entitiesConnectedToTownHall.Clear();
		m_donatedTroops.Clear();
	}
	
	public void OnNewWorldWakeup() {
		UpdateConnections();
	}

	/// <summary>
	/// CheckTownHallConnections already stores a new set; the second query here replaces it again.
	/// </summary>
	private void UpdateConnections() {
		CheckTownHallConnections(false);
		m_entitiesConnectedToTownHall = Util.GetBuildingsConnectedByRoad( ec );
	}
	
	public void CheckTownHallConnections(bool showMessages) {
		HashSet<EntityController> newEntitiesConnectedByRoad = Util.GetBuildingsConnectedByRoad(ec);
		bool foundConnectionChange = false;
		
		// Messages are only shown at the peaceful home, whatever the caller asks.
		showMessages = showMessages && Main.GetInstance().IsAtPeacefulHome();
		// Remove buffs from things that were previously connected, but no longer
		if( m_entitiesConnectedToTownHall != null ) {
			foreach( EntityController existingConnection in m_entitiesConnectedToTownHall ) {
				if( newEntitiesConnectedByRoad == null || !newEntitiesConnectedByRoad.Contains( existingConnection ) ) {
					if(existingConnection != ec) {
						existingConnection.OnRoadConnectionBuffRemove( showMessages );
						// Each connected building other than the town hall adds one
						// RoadNetworkBonus of toll, and losing the connection subtracts it again,
						// so three connected buildings carry three bonuses.
						ec.pm.SubtractNonPersistent(TagEnum.TOLL_BONUS, GlobalVars.RoadNetworkBonus);
						foundConnectionChange = true;
					}
				}
			}
		}
		
		// Add buffs to things that are newly connected
		if( newEntitiesConnectedByRoad != null ) {
			foreach( EntityController newConnection in newEntitiesConnectedByRoad ) {
				if( m_entitiesConnectedToTownHall == null || !m_entitiesConnectedToTownHall.Contains( newConnection ) ) {
					if(newConnection != ec) {
						newConnection.OnRoadConnectionBuffAdd(showMessages);
						ec.pm.AddNonPersistent(TagEnum.TOLL_BONUS, GlobalVars.RoadNetworkBonus);
						foundConnectionChange = true;
					}
				}
			}
		}
		
		m_entitiesConnectedToTownHall = newEntitiesConnectedByRoad;
		
		if(Main.GetInstance().IsAtPeacefulHome() && foundConnectionChange) {
			// Subtracts one for the town hall itself; a set of 5 records 4.
			QuestMgr.SetLifetimeStat(TagEnum.max_builds_connected_by_road, m_entitiesConnectedToTownHall.Count-1);
		}
	}
	
	/// <summary>
	/// Applies the buff only, with no toll change, and only if the wonder was in the last stored
	/// set.
	/// </summary>
	public void CheckAndApplyWonderRoadBonus(EntityController wonder) {
		if(m_entitiesConnectedToTownHall.Contains( wonder )) {
			wonder.OnRoadConnectionBuffAdd(false);
		}	
	}
	
	/// <summary>
	/// Sums the bonus of every connected wonder; no wonders or no set gives 0.
	/// </summary>
	public int GetWonderRoadBonus() {
		int extra = 0;
		if( m_entitiesConnectedToTownHall != null ) {
			foreach( EntityController existingConnection in m_entitiesConnectedToTownHall ) {
				if(existingConnection.HasTag(TagEnum.wonder)) {
					extra += existingConnection.GetWonderRoadBonus();
				}
			}
		}
		return extra;
	}
	
	public void InitOnceOnCreateNew() {
		m_reminderInterval = GlobalVars.ReminderTime;
		// The random 0 to 15 offset keeps reminders from firing at fixed times.
		m_reminderStartTime = Main.getTime()+Util.RandomFloatBetween(0,15);
	}
	
	public void FixedUpdate() {
		if(!Main.GetInstance().IsAtPeacefulHome()) {
			return;
		}
		
		if(!ec.pm.IsInAlliance()) {
			return;
		}
		
		if(!ec.pm.CanTroopRequest()) {
			return;
		}
		
		if( Main.getTime() - (m_reminderStartTime) > m_reminderInterval ) {
			int chance = Util.RandomRange(0, 100);
			if(m_force || chance < 60) {
				BubbleText.Fire(Main.GetInstance().miscMessagesMgr.GetWithLoc("reminder_donate"), ec, UnityEngine.Color.cyan);
				m_force = false;
			}
			else {
				m_force = true;
			}
			m_reminderInterval += GlobalVars.ReminderTime;
			m_reminderStartTime = Main.getTime()+Util.RandomFloatBetween(0,15);
		}
	}
	
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList) {
		if(ec.pm.IsInAlliance()) {
			ActionIconData requestTroopsAction = new ActionIconData();
			requestTroopsAction.id = "action_donate";
			requestTroopsAction.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_donate");
			requestTroopsAction.icon = ec.pm.GetAllianceCrestSprite();
			requestTroopsAction.canDo = CanDonate;
			// Checks run in order: a gate below level 1 blocks the request, then a clan id of -1,
			// then Main's player model decides whether to send the request, show the time left or
			// report the request as full.
			requestTroopsAction.action = () => {  
										
										IList<EntityController> gates = Main.GetInstance().tagQuery.Get(TagEnum.alliance_gate);
										if(gates.Count > 0 && gates[0].GetLevel() < 1)
											GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_donate_repair_gate_error"));
										else if(ec.pm.GetClanId() == -1)
											GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_join_error"));
										else if(Main.GetInstance().pm.CanTroopRequest()) {
											GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("action_requested_troops"));                                     ec.pm.SendOutTroopRequest(); }
										else if(Main.GetInstance().pm.GetTroopRequestTimeRemaining() > 0)
											GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_request_again"), 
																					UIMarkup.GetTimeString(Main.GetInstance().pm.GetTroopRequestTimeRemaining())));
										else
											GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_request_troops_full"));
										};
			actionIconDataList.Add(requestTroopsAction);
		}
	}
	
	/// <summary>
	/// Uses the same alliance and troop-request checks that FixedUpdate requires before a reminder.
	/// </summary>
	public bool CanDonate() {
		bool canDonate = false;
		if(ec.pm.IsInAlliance() && ec.pm.CanTroopRequest()) {
			canDonate = true;
		}
		return canDonate;
	}
	
	public object GetSaveObject() {
		Dictionary<string, object> obj = new Dictionary<string, object>();
		// Stores the live list, not a copy.
		obj["m_donatedTroops"] = m_donatedTroops;
		return obj;
	}
	
	public void LoadObject(object obj) {
		var dict = obj as Dictionary<string, object>;
		// Only an array of dictionaries is read; any other shape adds nothing. Loaded models are
		// appended to any already in the list.
		if(dict.ContainsKey("m_donatedTroops") && dict["m_donatedTroops"] is Dictionary<string, object>[]) {
			foreach(var troopObj in dict["m_donatedTroops"] as Dictionary<string, object>[]) {
				TroopModel model = new TroopModel();
				model.LoadObject(troopObj);
				m_donatedTroops.Add(model);
			}
		}
	}
}
