using System.Collections.Generic;

using Debug = UnityEngine.Debug;

public class TollCollectorHelper 
{
	public static float WORK_TIME = 2.0f;
	public static string STATE_IDLE = "state_idle";
	public static string STATE_WORKING = "state_working";
	
	private EntityController ec;
	private StateMachine m_stateMachine;
	private float m_timeWorking;
    private GuitarPickController m_guitarPick;
	private bool m_hideGuitarPick;			//	Class is hiding the pick for some reason
	private bool m_hideDisabledPick;		//	Show down green harvestable on next cycle
											//	(When collecting fully)

	
	public TollCollectorHelper(EntityController ec) 
	{
		this.ec = ec;
	}

	//	Data Setup and Initialization //////////////////////////////////

    public void InitOnceOnCreateNew() 
	{
		InitStateMachine();
        m_guitarPick = Util.AttachGuitarpickToGameObject(ec, GuitarPick.Icon.Gold);
	}

	private void InitStateMachine()
	{
		m_stateMachine = new StateMachine();
		m_stateMachine.profilerId = GetType().ToString();
		m_stateMachine.nextState = STATE_IDLE;
		m_stateMachine.register(STATE_IDLE, StateMachine.ON_ENTER, delegate()
		{
			ec.display.changeState("level_1");
		});
		
		m_stateMachine.register(STATE_WORKING, StateMachine.ON_ENTER, delegate()
		{
			//	Re-up the timer
			m_timeWorking = 0.0f;
			
			//	Paste 'er back to level 1
			ec.display.changeState("level_1");
		});

		m_stateMachine.register(STATE_WORKING, StateMachine.ON_TICK, delegate()
		{
			//	Don't forget to actually count down when working....
			m_timeWorking += UnityEngine.Time.fixedDeltaTime;
			
			//	When done with the toll cycle, get back on the toller
			if(m_timeWorking > WORK_TIME)
			{
				m_stateMachine.nextState = STATE_IDLE;
			}			
		});		
	}

	//	Set this class to not render the pick for this round
	//	Throttled by the WayStationInfo class when rail is running
	public void SetHideGuitarPick(bool yesno) 
	{
		m_hideGuitarPick = yesno;
	}

	public void SetHideDisabledPick(bool active) 
	{
		m_hideDisabledPick = active;
	}

	//	Behavior and Game Entity State ////////////////////////////////

	public void FixedUpdate() 
	{
        // Away from home or in replay, the collector hides and takes itself out of the simulation
        // every tick until it is re-added.
        if (Main.GetInstance().IsAtPeacefulHome() && Main.GetInstance().GetCurrentPlayState()
                != Main.GamePlayState.Replay) 
		{		
            // The "hide disabled" flag clears only once the entity can hold more gold again; until
            // then the pick stays hidden.
            if (m_hideDisabledPick) 
			{
				if (ec.pm.CanHoldMoreResource(TagEnum.GOLD)) 
				{
					m_hideDisabledPick = false;
				}
				else
				{
					Util.DisableGameObject(m_guitarPick.gameObject);
				}
			}
			else if (m_hideGuitarPick) 
			{
				Util.DisableGameObject(m_guitarPick.gameObject);
			}
			else 
			{
				Util.EnableGameObject(m_guitarPick.gameObject);
				// CanHarvest can delete this entity when no toll gold is left, so this check has
				// side effects.
				if (!CanHarvest())
				{
					m_guitarPick.ShowDisabledBackground();
				}
				else
				{
					m_guitarPick.ShowEnabledBackground();
				}
			}
		}		
		else
		{
			ec.display.Hide();
			Main.GetInstance().RemoveFromSimulation(ec);
		}
		
		m_stateMachine.Tick();
	}
	
	/// <summary>
	/// With no toll gold available, this deletes the entity and removes it from simulation before
	/// returning false.
	/// </summary>
	public bool CanHarvest()
	{
        //Stop toll harvesting when depot is storing all of its available output resources.
        if (TollMgr.instance.GetResourceAvailable(TagEnum.GOLD) > 0)
        {
            if(ec.pm.CanHoldMoreResource(TagEnum.GOLD))
		        return true;
        }
        else
        {
            Main.GetInstance().DeleteGameObject(ec);
			Main.GetInstance().RemoveFromSimulation(ec);
        }

		return false;
	}

	public bool ShouldHarvestOnTap() 
	{
		return true;
	}

	public void DoHarvest()
	{
		int harvestAmt = 0;
		float pct = 1.0f;
		
		int availableAmt = TollMgr.instance.GetResourceAvailable(TagEnum.GOLD);
		int currentAmt = Main.GetInstance().pm.GetTotalStat(TagEnum.GOLD);
		int maxAmt = Main.GetInstance().pm.GetMaxResourceQuantity(TagEnum.GOLD);
		int remainingSpace = maxAmt - currentAmt;

		int startingPoolAmount = ec.pm.GetTotalStat(TagEnum.GOLD);
		int maxGoldStorage = ec.pm.GetTotalMaxStat(TagEnum.GOLD);

		// Multiplier to calculate amount of resource to create with remaining space
		if (remainingSpace < availableAmt)
		{
			pct = (float)(remainingSpace) / (float)availableAmt;
		}
		harvestAmt = TollMgr.instance.CollectToll(pct);
		
		// Gold is added to this entity's model, while the space check above uses the player's
		// totals.
		ec.pm.SimAdd(TagEnum.GOLD, harvestAmt);

        if (harvestAmt > 0)
        {
			EntityController roadEntity = Main.GetInstance().tagQuery.GetOne(TagEnum.road);
            if (roadEntity != null) 
			{
				Analytics.Platform.EarnEvent(
					"harvest", "building", "economy",
					TagEnum.GOLD, harvestAmt, harvestAmt, 0, 0,
					Tag.GetStringFromTag(roadEntity.entityId), roadEntity.GetLevel(), 0, 
					1, startingPoolAmount, maxGoldStorage);	
        	}
		}

        BubbleText.Fire(NumericFormatter.ToDelimitedString(harvestAmt) + UIMarkup.GetResourceTextIcon(TagEnum.GOLD), IsoTransform.iso2Screen(ec.isobody.position));
        Util.fireGoldParticles(ec, harvestAmt);

		Main.GetInstance().SavePlayerState();
	}
	
	public TagEnum GetHarvestResourceType() 
	{
		return TagEnum.GOLD;
	}

	//	Initialize the silly thing for use
	public void OnAddedToSimulation() 
	{
		// Sets current and next state together so the idle enter handler runs now, not on the next
		// tick.
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
		m_stateMachine.ReenterCurrentState();
		ec.display.changeState("level_1");
		m_timeWorking = 0f;
	}

	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		ActionIconData data1 = new ActionIconData();
		data1.id = "action_collect_tolls";
		data1.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_collect_tolls");
		data1.icon = "collectcoin";
		data1.action = delegate()
		{
			DoHarvest();
		};
		actionIconDataList.Add(data1);
	}
}
