/*
 * Drives nation selection for the town hall through a three-state machine ticked from FixedUpdate.
 * At a peaceful home, the idle state opens the desired-nation window while an age-3 hall upgrades
 * with no choice made. From age 4 it either applies the stored desired nation or opens the nation
 * window if no nation is set. Each window state returns to idle once the window closes.
 * FillActionIconDataList offers a paid nation change that swaps citizens when leaving China.
 * InitOnceOnCreateNew must precede Reset and FixedUpdate.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class NationSelecterHelper
{
	private const string STATE_IDLE = "state_idle";
	private const string STATE_SELECTING_NATION = "state_selecting_nation";
	private const string STATE_SELECTING_DESIRED_NATION = "state_selecting_desired_nation";
	
	/// <summary>
	/// Keys of the saved dictionary, whose values are stored as strings.
	/// </summary>
	private const string KEY_LEVEL_AT_TIME_OF_DESIRED_NATION_SELECT = "m_levelAtTimeOfDesiredNationSelect";
	private const string KEY_DESIRED_NATION = "m_desiredNation";
	private const string KEY_DESIRES_TO_EMIGRATE = "m_desiresToEmigrate";
	private const string KEY_DID_RESPOND_TO_EMIGRATION_REQUEST = "m_didRespondToEmigrationRequest";
	
	private readonly EntityController ec = null;
	private PlayerModel m_playerModel = null;

	private bool m_desiresToEmigrate = false;
	private bool m_didRespondToEmigrationRequest = false;
	private int m_levelAtTimeOfDesiredNationSelect = 0;

	private StateMachine m_stateMachine;

	/// <summary>
	/// Queue of bonus troop tags that CreateUnit consumes from the front.
	/// </summary>
	private List<TagEnum> m_troops;

	public NationSelecterHelper(EntityController townHall)
	{
		ec = townHall;
	}
	
	public void FixedUpdate()
	{
		m_stateMachine.Tick();
	}
	
	/// <summary>
	/// Forces both states to idle and caches the player model that the idle tick and
	/// OnNationSelected read.
	/// </summary>
	public void Reset()
	{
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
		m_playerModel = ec.pm;
	}
	
	public void InitOnceOnCreateNew()
	{	
		m_stateMachine = new StateMachine() { profilerId = GetType().ToString() };
		m_stateMachine.register(STATE_IDLE, StateMachine.ON_TICK, ()=>
		{
			if (!Main.GetInstance().IsAtPeacefulHome())
				return;

			// Either kind of choice counts as made, so the desired-nation window opens only while
			// neither exists.
			bool haveJustSelected = m_playerModel.HasSelectedNation() || m_playerModel.HasSelectedDesiredNation();
			// Only an age-3 hall that is upgrading needs a desired nation.
			bool needsToChooseDesire = (ec.GetAge() == 3) ? ec.IsUpgrading() : false;
			bool inNationalSelection = ec.GetAge() >= 4;

			if (!haveJustSelected && needsToChooseDesire)
			{
				m_stateMachine.nextState = STATE_SELECTING_DESIRED_NATION;
			}
			else if (inNationalSelection)
			{
				// A stored desired nation is applied once the hall is past age 3 and not
				// upgrading; player info is regenerated and the model saved.
				if (ec.pm.HasSelectedDesiredNation() && ec.IsUpgrading() == false && ec.GetAge() > 3)
				{
					ec.pm.SetNation(m_playerModel.GetDesiredNation(), true);
					Main.GetInstance().pm.GetPID().GeneratePlayerInfo();
					Main.GetInstance().SavePlayerModel();
				}
				else
				{
					if (!ec.pm.HasSelectedNation())
						m_stateMachine.nextState = STATE_SELECTING_NATION;
				}
			}
		});
		
		// Both selection states open the same window with the same callback; they differ only in
		// how idle reached them.
		m_stateMachine.register(STATE_SELECTING_DESIRED_NATION, StateMachine.ON_ENTER, ()=>
		{
			WinMgr.GetInstance().ShowNationSelect(false, OnNationSelected);
		});
		
		m_stateMachine.register(STATE_SELECTING_DESIRED_NATION, StateMachine.ON_TICK, ()=>
		{
			// Closing the window, whether or not a nation was picked, returns to idle.
			if(!WinMgr.GetInstance().nationSelectWin.gameObject.activeSelf)
			{
				m_stateMachine.nextState = STATE_IDLE;
			}
		});

		m_stateMachine.register(STATE_SELECTING_NATION, StateMachine.ON_ENTER, ()=>
		{
			WinMgr.GetInstance().ShowNationSelect(false, OnNationSelected);
		});

		m_stateMachine.register(STATE_SELECTING_NATION, StateMachine.ON_TICK, ()=>
		{
			if(!WinMgr.GetInstance().nationSelectWin.gameObject.activeSelf)
			{
				m_stateMachine.nextState = STATE_IDLE;
			}
		});
	}

    private void OnNationSelected(TagEnum desiredNation)
	{	
		// The hall's age at the moment of choice is kept for saving.
		m_levelAtTimeOfDesiredNationSelect = ec.GetAge();
		m_playerModel.SetDesiredNation(desiredNation);
		
		Analytics.Platform.UserEvent(TagEnum.event_nation);
		SocialNetworkMgr.instance.LogEventFacebook(TagEnum.event_nation.ToString(), 1);


		// The emissary rail runs only the first time, tracked by a stat that is saved right after.
		if (Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_IRON_EMISSARY) < 1)
		{
			RailsMgr.Instance.Go("emissary_iron", true);
			Main.GetInstance().pm.SimAdd(TagEnum.STAT_FTUE_IRON_EMISSARY, 1);
			Main.GetInstance().SavePlayerModel();
		}

		Main.GetInstance().SavePlayerState();
	}

	/// <summary>
	/// An instant upgrade at age 3 opens the desired-nation window directly, without waiting for
	/// the idle checks.
	/// </summary>
	public void OnInstantUpgrade()
	{	
		if (ec.GetAge() == 3)
		{
			m_stateMachine.nextState = STATE_SELECTING_DESIRED_NATION;
		}
	}

	/// <summary>
	/// Each key is optional and parsed from a string; a missing key keeps the current value, and a
	/// non-dictionary input only logs.
	/// </summary>
	public void LoadObject(object data)
	{	
		var root = data as Dictionary<string, object>;

		if (root == null)
		{
			DBG.Log("nation selection data isn't present");
			return;
		}
		
		if( root.ContainsKey(KEY_DID_RESPOND_TO_EMIGRATION_REQUEST))
		{
			m_didRespondToEmigrationRequest = bool.Parse((string)root[KEY_DID_RESPOND_TO_EMIGRATION_REQUEST]);
		}
		
		if( root.ContainsKey(KEY_DESIRES_TO_EMIGRATE))
		{
			m_desiresToEmigrate = bool.Parse((string)root[KEY_DESIRES_TO_EMIGRATE]);
		}
		
		if( root.ContainsKey(KEY_LEVEL_AT_TIME_OF_DESIRED_NATION_SELECT))
		{
			m_levelAtTimeOfDesiredNationSelect = int.Parse((string)root[KEY_LEVEL_AT_TIME_OF_DESIRED_NATION_SELECT]);
		}
	}
	
	/// <summary>
	/// Values are written as strings so LoadObject can parse them back; the level uses the
	/// invariant culture.
	/// </summary>
	public Dictionary<string, string> GetSaveObject()
	{
		var root = new Dictionary<string, string>();

		root.Add(KEY_LEVEL_AT_TIME_OF_DESIRED_NATION_SELECT, m_levelAtTimeOfDesiredNationSelect.ToString(System.Globalization.CultureInfo.InvariantCulture));
		root.Add(KEY_DID_RESPOND_TO_EMIGRATION_REQUEST, m_didRespondToEmigrationRequest.ToString());
		root.Add(KEY_DESIRES_TO_EMIGRATE, m_desiresToEmigrate.ToString());

		return root;
	}

	private bool DidRespondToEmigrationRequest()
	{
		return m_didRespondToEmigrationRequest;
	}

	private void CreateUniqueUnits(TagEnum desiredNation)
	{
		PopulateTroopList();
		Main.GetInstance().StartCoroutine(CreateUnit());
	}	
	
	/// <summary>
	/// Spawns the queued troops one per fixed step. Each goes to the first emissary spawn point if
	/// one exists, otherwise to a random point in the expansion area, shifted by up to one unit in
	/// x and y. It is then added to the first barracks and walked into formation.
	/// </summary>
	private System.Collections.IEnumerator CreateUnit()
	{
		int count = 0;
		EntityController troop;
		while(m_troops.Count > 0)
		{
			count++;
			TagEnum troopType = m_troops[0];
			troop = GameObjectFactory.CreateEntityByConfig(troopType, ec.pm);
			troop.SetLevel(Main.GetInstance().pm.GetTroopLevel(troopType));
			Main.GetInstance().AddToSimulation(troop);

			Vector3 randomLocation;
			randomLocation = Util.GetRandomPointInExpansionArea();
			var spawnPoints = Main.GetInstance().tagQuery.Get(TagEnum.emissary_spawn_point);
			//Spawn at the Emissary Spawner if there is one
			if (spawnPoints.Count > 0)
				randomLocation = spawnPoints[0].isobody.GetBaseCenter();
			Vector3 randomOffset = UnityEngine.Random.insideUnitSphere;
			randomOffset.z = 0;
			troop.ForcePosition(randomLocation - randomOffset);



			//Add this troop to the main camp host so it get's the camp buffs.
			var barracks = Main.GetInstance().tagQuery.Get(TagEnum.barracks)[0];
			barracks.AddTroop(troopType);
			// Waits until the barracks is in the simulation before moving the troop into
			// formation.
			while(!barracks.InSimulation)
				yield return new WaitForFixedUpdate();

			barracks.MoveTroopToFormation(troop, TroopCampHelper.MethodToFormation.PATH);
			m_troops.RemoveAt(0);
			Main.GetInstance().UpdateEntity(barracks);

			//Snap camera to first unit being spawned
			if (Util.IsMobileDevice() && count == 1)
				Util.CenterCameraOnIsoPosition(randomLocation-randomOffset, () => Util.CameraFollowEntity(troop, 1.0f, () => { } ));


			yield return new WaitForFixedUpdate();
		}
	}
	
	/// <summary>
	/// Fills the queue with the desired nation's bonus troop tag repeated its amount, so an amount
	/// of 3 gives three copies.
	/// </summary>
	private void PopulateTroopList()
	{
		var nation = Main.GetInstance().pm.GetDesiredNation();
		var bonusTroops = NationConfig.Get(nation).bonusTroops;
		m_troops = new List<TagEnum>();
	    for(int i = 0; i < bonusTroops.GetAmount(); ++i)
		{
			m_troops.Add(bonusTroops.tag);
		}
	}

	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		// The offer appears only at or above the nation-change age and while the hall is not
		// upgrading.
		if (ec.pm.GetAge() >= GlobalVars.NATION_CHANGE_AGE && !ec.IsUpgrading())
		{
			int changeCount = ec.pm.GetTotalStat(TagEnum.STAT_NATION_CHANGE_COUNT);
			// Every citizen counts as consumed, and the action refuses to start unless at least
			// that many are available.
			int consumed = Main.GetInstance().citizenManager.GetTotalCitizens();

			var actionData = new ActionIconData();
			actionData.id = "action_change_nation";
			actionData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_change_nation");
			actionData.icon = "change_nation";
			actionData.costType = GlobalVars.NATION_CHANGE_COST_TYPE;
			// The cost depends on the change count read once here, and the callback reuses that
			// same count.
			actionData.cost = GlobalVars.GetNationChangeCostAmount(changeCount);
			actionData.citizensConsumed = consumed;
			actionData.action = () => 
			{
				int totalAvailable = Main.GetInstance().citizenManager.GetNumCitizensAvailable();
				if (totalAvailable < consumed)
				{
					Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", "change_nation", ec.GetLevel());
					WinMgr.GetInstance().ShowWorkerFinishPopup(totalAvailable, consumed);
					return;
				}

				WinMgr.GetInstance().ShowNationSelect(true, (TagEnum desiredNation) =>
				{
					TagEnum costType = GlobalVars.NATION_CHANGE_COST_TYPE;
					int costAmount = GlobalVars.GetNationChangeCostAmount(changeCount);
					TagEnum oldNation = ec.GetNation();
					int total = ec.pm.GetTotalStat(costType);
					int purchased = 0;

					// Checks the player's total of the cost type before spending; purchased stays
					// 0 in the spend event.
					if (total < costAmount)
					{
						WinMgr.GetInstance().NotEnoughCrowns();
						return;
					}

					Analytics.Platform.SpendEvent("change", "nation", "", costType, costAmount, Tag.GetStringFromTag(desiredNation), 1, 1, total, purchased);
					ec.pm.SimSubtract(costType, costAmount);
					ec.pm.SimAdd(TagEnum.STAT_NATION_CHANGE_COUNT, 1);
					ec.pm.SetNation(desiredNation, true);
					ec.pm.GetPID().GeneratePlayerInfo();

					// When leaving China, each citizen of this hall that is not available is
					// swapped with the first available citizen elsewhere, and each moves to the
					// other's home.
					if (oldNation == TagEnum.CHINA)
					{
						var ringedCitizens = ec.GetCitizens();
						// Iterates a copy, since the swaps below remove from and add to this
						// hall's citizens during the loop.
						var ringedCitizensCopy = new List<EntityController>();
						foreach (var citizen in ringedCitizens)
							ringedCitizensCopy.Add(citizen);

						foreach (var citizen in ringedCitizensCopy)
						{
							//If this citizen is ringed, replace them with someone not-ringed from somewhere else
							if (!Main.GetInstance().citizenManager.IsCitizenAvailable(citizen))
							{
								var availableCitizens = Main.GetInstance().citizenManager.GetAvailableCitizens();
								if (availableCitizens.Count > 0)
								{
									var swapCitizen = availableCitizens[0];
									var swapHome = swapCitizen.GetCitizenHome();
									//Put the available citizen in the barrack
									ec.RemoveCitizen(citizen);
									ec.AddCitizen(swapCitizen);
									//Take the barrack-citizen home
									swapHome.RemoveCitizen(swapCitizen);
									swapHome.AddCitizen(citizen);
									citizen.SetCitizenHome(swapHome);
									swapCitizen.SetCitizenHome(ec);
								}
							}
						}
					}

					RefreshDisplay();
					
					Main.GetInstance().SavePlayerState();
				});
			};

			actionIconDataList.Add(actionData);
		}
	}

	/// <summary>
	/// Invalidates the caches of every simulated entity, resets troops to idle, and plays a
	/// celebration animation and sound for each citizen.
	/// </summary>
	void RefreshDisplay()
	{
		Main.GetInstance().RefreshNationSpecificDisplays();
		foreach(var entity in Main.GetInstance().GetObjectsInSimulation())
			entity.InvalidateCaches();

		var troops = Main.GetInstance().tagQuery.Get(TagEnum.troop);
		foreach(var troop in troops)
			troop.ChangeDisplayState(TagEnum.idle);

		var citizens = Main.GetInstance().tagQuery.Get(TagEnum.citizen);
		foreach(var citizen in citizens)
		{
			citizen.DoInteruptingAnimation(TagEnum.celebrate);
			AudioMgr.Play(TagEnum.citizen, AudioClipAction.Celebrate);
		}
	}

	public bool IsSelectingNation()
	{
		// Looks only at the requested next state, so it is true from the moment a window is
		// requested.
		return m_stateMachine.nextState == STATE_SELECTING_NATION ||
			m_stateMachine.nextState == STATE_SELECTING_DESIRED_NATION;
	}
}
