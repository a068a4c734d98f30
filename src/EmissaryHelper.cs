/*
 * Drives an emissary through a state machine that ticks only at peaceful home. Entering idle walks
 * it to a point below its position and spawns three fading-in guards around it. On arrival it
 * waits in working with a completion pick shown. DoHarvest then drops the configured rewards over
 * several fixed updates, deletes the emissary and fades the guards out; the fade-out completion
 * moves it to finished, which removes it and saves. GetSaveObject and LoadObject persist the
 * state, rewards, cooldown and destination.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections;
using UnityEngine;

public class EmissaryHelper
{
	public static string STATE_IDLE = "state_idle";
	public static string STATE_MOVING = "state_moving";
	public static string STATE_WORKING = "state_working";
	public static string STATE_FINISHED = "state_finished";

	private const float UNPACK_RATE = 0.375f;

	private EntityController ec;

	private WaypointHelper m_waypointer;
	private PathingHelper m_pathingHelper;
	private StateMachine m_stateMachine;

	private UnityEngine.Vector3 m_targetLoc;
	private string m_shipmentName = null;

	//how long before we can be unpacked
	private double m_unpackCooldown;
	
	//the bits the emissary reveals when its been unpacked
	private List<TagEnum> m_rewardList = null;
	
	//the bit that represents the completion indicator
	private GuitarPickController m_finishPick = null;

	//the three guards that follow the emissary
	private EntityController m_guard1;
	private EntityController m_guard2;
	private EntityController m_guard3;

	private UnityEngine.Vector3 m_finalDestination;

	private bool m_droppingRewards = false;

	public EmissaryHelper(EntityController ec)
	{
		this.ec = ec;

		//	waypointer helps facilitate moving to a point
		//	encapsulated by the pathing helper
		m_waypointer = new WaypointHelper(ec);
	}

	public void Reset()
	{
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
		m_stateMachine.ReenterCurrentState();
		m_droppingRewards = false;
	}

	public void OnAddedToSimulation()
	{
		if(Main.GetInstance().IsAtPeacefulHome())
		{
			ec.GetOverlayComponent().ShowSelectedInfoWin(ec);
		}
		else{
			ec.display.Hide();
		}
	}

	void EnsureFinishPick()
	{
		if (m_finishPick == null)
		{
			m_finishPick = Util.AttachGuitarpickToGameObject(ec, GuitarPick.Icon.Emissary);
		}
	}

	public void InitOnceOnCreateNew()
	{
		m_stateMachine = new StateMachine();

		//	setup pathing
		m_pathingHelper = new PathingHelper(ec, m_waypointer);
		m_pathingHelper.Start(ec, PathEvaluatorMgr.EmissaryEvaluator);

		m_stateMachine.register(STATE_IDLE, StateMachine.ON_ENTER,
			                        delegate{
		//	 move the emissary a fixed distance
				GlobalVars.emissaryCounter++;
				// Each entry bumps the global counter, shortening the walk: the first emissary
				// goes 19-1 = 18 units down, a second active one 17. DoHarvest decrements the
				// counter.
				m_finalDestination = ec.isobody.position - new UnityEngine.Vector3(0, 19 - 1*GlobalVars.emissaryCounter, 0);
				Main.GetInstance().UpdateEntity(ec);

				m_pathingHelper.FindPath(ec.isobody.position, m_finalDestination, m_waypointer);

				//visually alert the player by spawning wandering guards
				m_guard1 = GameObjectFactory.CreateEntityByConfig(TagEnum.emissary_guard, Main.GetInstance().pm);
				m_guard2 = GameObjectFactory.CreateEntityByConfig(TagEnum.emissary_guard, Main.GetInstance().pm);
				m_guard3 = GameObjectFactory.CreateEntityByConfig(TagEnum.emissary_guard, Main.GetInstance().pm);
				
				Main.GetInstance().AddToSimulation(m_guard1);
				Main.GetInstance().AddToSimulation(m_guard2);
				Main.GetInstance().AddToSimulation(m_guard3);
				
				// Guards are added to the simulation first, then put one unit above, left and
				// right of the emissary.
				m_guard1.ForcePosition(ec.isobody.position + new UnityEngine.Vector3(0, 1, 0));
				m_guard2.ForcePosition(ec.isobody.position + new UnityEngine.Vector3(-1, 0, 0));
				m_guard3.ForcePosition(ec.isobody.position + new UnityEngine.Vector3(1, 0, 0));
				
				m_guard1.display.FadeIn();
				m_guard2.display.FadeIn();
				m_guard3.display.FadeIn();

				// The move to moving happens in the fade-in's completion callback, not on a tick.
				ec.display.FadeIn(delegate{
					m_stateMachine.nextState = STATE_MOVING;
				}, 1.0f);
			});

		//	moving state facilitates movement to the next point
		m_stateMachine.register(STATE_MOVING, StateMachine.ON_ENTER,
			                        delegate{
				ec.ChangeDisplayState(TagEnum.walk, TagEnum.n);
			});

		m_stateMachine.register(STATE_MOVING, StateMachine.ON_TICK,
			                        delegate{
				if(m_waypointer.IsFinalDestinationReached())
				{
					ec.isobody.MarkPositionSafeForPersistence();//since we may pass a few building nodes but not intend to stop by them, we need to persist our last safe position
					m_stateMachine.nextState = STATE_WORKING;
				}
			});
	
		m_stateMachine.register(STATE_WORKING, StateMachine.ON_ENTER,
			                        delegate{
				ec.ChangeDisplayState(TagEnum.idle, TagEnum.n);
				EnsureFinishPick();
				// The pick is created once and reused if working is entered again.
				Util.EnableGameObject(m_finishPick.gameObject);
			});

		m_stateMachine.register(STATE_FINISHED, StateMachine.ON_ENTER,
			                        delegate{
				DestroyMe();
				Main.GetInstance().SavePlayerState();
			});
	}

	public void DoHarvest()
	{
		// The flag blocks repeat harvests while rewards drop, and Reset clears it. working must
		// have been entered first so that m_finishPick exists.
		if (!m_droppingRewards)
		{
			GlobalVars.emissaryCounter--;
			Util.DisableGameObject(m_finishPick.gameObject);
			RailsMgr.Instance.OnReplaced(ec.entityId, 1);
			m_droppingRewards = true;
			DropRewards(delegate{
					m_stateMachine.nextState = STATE_FINISHED;
				});
		}
	}

	public bool CanHarvest()
	{
		return m_stateMachine.currentState == STATE_WORKING;
	}

	public bool ShouldHarvestOnTap()
	{
		return m_stateMachine.currentState == STATE_WORKING;
	}

	private void DropRewards(Action OnComplete)
	{
		ec.StartCoroutine(_DropRewards(OnComplete));
	}

	private IEnumerator _DropRewards(Action OnComplete)
	{
		m_rewardList = new List<TagEnum>();
		
		//	generate our reward list
		foreach(DeltaConfig reward in ec.c.emissaryHelperConfig.rewards)
		{
			// Each config entry expands into GetAmount() copies of its tag: amounts 2 and 1 give
			// three reward entities.
			for (int i = 0; i < reward.GetAmount(); i++)
			{
				m_rewardList.Add(reward.tag);
			}
		}
		
		//actually fetch each reward
		List<EntityController> rewards = new List<EntityController>();
		foreach(TagEnum reward in m_rewardList)
		{
			EntityController bonusObj = GameObjectFactory.CreateEntityByConfig(reward, ec.pm);
			Main.GetInstance().AddToSimulation(bonusObj);
			Vector3 randomLocation = new Vector3();
			// When no free spot is found around the emissary, the reward falls back to the
			// emissary's own position.
			bool foundSpot = Util.FindSpotAround(ec, out randomLocation, new List<TagEnum>(){TagEnum.building, TagEnum.shipment, TagEnum.wall}, new List<TagEnum>());
			if (!foundSpot)
			{
				randomLocation = this.ec.isobody.position;
			}
				bonusObj.isobody.position = randomLocation;
			rewards.Add(bonusObj);
			
			// Two fixed updates separate spawns, so n rewards take 2n fixed updates to appear.
			yield return new WaitForFixedUpdate();
			yield return new WaitForFixedUpdate();
		}
		
		// Positions are marked safe and entities inserted only once every reward has spawned.
		foreach(EntityController reward in rewards)
		{
			reward.isobody.MarkPositionSafeForPersistence();
			Main.GetInstance().InsertEntity(reward);
		}
		
		//	remove the emissary from the world
		Main.GetInstance().DeleteGameObject(ec);
		
		//	we don't do anything after guards disappear, so no action needed
		if (m_guard1 != null)
		{
			// The guard callbacks read the fields when each fade completes, not when it starts.
			m_guard1.display.FadeOut(delegate{
				Main.GetInstance().RemoveFromSimulation(m_guard1);
				});
		}
		if (m_guard2 != null)
		{
			m_guard2.display.FadeOut(delegate{
				Main.GetInstance().RemoveFromSimulation(m_guard2);
				});
		}
		if (m_guard3 != null)
		{
			m_guard3.display.FadeOut(delegate{
				Main.GetInstance().RemoveFromSimulation(m_guard3);
				});
		}
		
		// The emissary is deleted above, but finished is entered only once this fade completes.
		ec.display.FadeOut(delegate{
			OnComplete();
		});
	}

	public void FixedUpdate()
	{
		// Away from peaceful home, the whole machine pauses, including arrival checks.
		if (!Main.GetInstance().IsAtPeacefulHome())
		{
			return;
		}
		m_stateMachine.Tick();

		if (m_stateMachine.currentState == STATE_MOVING)
		{
			m_waypointer.Update(ec, ec.isobody.speed);
			ec.ChangeDisplayState(TagEnum.walk, TagEnum.n);
		}
	}

	public void SetShipmentName(string shipmentName)
	{
		m_shipmentName = shipmentName;
	}

	public string GetShipmentName()
	{
		return m_shipmentName;
	}

	//we're done, tell the simulation to remove us
	public void DestroyMe()
	{
		Main.GetInstance().RemoveFromSimulation(ec);
	}

	public object GetSaveObject()
	{
		Dictionary<string, object> data = new Dictionary<string, object>();
		data["m_rewardList"] = m_rewardList; //only for emissary, emissary guard doesn't
		data["nextState"] = m_stateMachine.nextState;
		// The cooldown is written with the invariant culture and read back through
		// Util.ParseSavedDouble; the destination is stored as raw floats.
		data["m_unpackCooldown"] = m_unpackCooldown.ToString(CultureInfo.InvariantCulture);
		data["m_finalDestinationX"] = m_finalDestination.x;
		data["m_finalDestinationY"] = m_finalDestination.y;
		return data;
	}

	public void LoadObject(object obj)
	{
		Dictionary<string, object> data = obj as Dictionary<string, object>;
		if (data == null)
		{
			return;
		}
		
		m_rewardList = new List<TagEnum>();
		// The reward entry is read only when it arrives as a string array of tag names; otherwise
		// the loaded list stays empty.
		if (data.ContainsKey("m_rewardList") && data["m_rewardList"] as string[] != null)
		{
			foreach(string tag in data["m_rewardList"] as string[])
			{
				m_rewardList.Add(Tag.GetTagFromString(tag));
			}
		}
		
		// A missing "nextState" key throws; the value "empty" is mapped to idle.
		m_stateMachine.nextState = (string)data["nextState"];
		if (m_stateMachine.nextState == "empty")
		{
			m_stateMachine.nextState = STATE_IDLE;
		}
		m_stateMachine.ReenterCurrentState();
		
		m_unpackCooldown = Util.ParseSavedDouble((string)data["m_unpackCooldown"]);
		
		if (data.ContainsKey("m_finalDestinationX"))
		{
			this.m_finalDestination = new UnityEngine.Vector3((float)Convert.ToDouble(data["m_finalDestinationX"]), (float)Convert.ToDouble(data["m_finalDestinationY"]), 0);
			// With a saved destination and any state but working, the emissary is placed straight
			// at the destination with z 0 and set to working, so an unfinished walk is not
			// resumed.
			if (this.m_stateMachine.nextState != STATE_WORKING)
			{
				ec.isobody.position = this.m_finalDestination;
				m_stateMachine.nextState = STATE_WORKING;
			}
		}
	}
}
