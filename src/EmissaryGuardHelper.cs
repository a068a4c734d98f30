/// <summary>
/// Drives an emissary guard through four named states. InitOnceOnCreateNew must run before Reset or
/// FixedUpdate, because it creates the state machine and pathing helper and registers the handlers.
/// Entering idle requests a path 18 units down in y and fades the guard in; the fade's completion
/// callback moves it to moving. While moving, each FixedUpdate ticks the machine and advances the
/// waypointer at the entity's speed until the final destination is reached, then working plays
/// idle. Nothing in this class sets finished, whose entry removes the guard through DestroyMe and
/// saves the player state.
/// </summary>
public class EmissaryGuardHelper
{
	public static string STATE_IDLE = "state_idle";
	public static string STATE_MOVING = "state_moving";
	public static string STATE_WORKING = "state_working";
	public static string STATE_FINISHED = "state_finished";
	
	private EntityController ec;
	
	private WaypointHelper m_waypointer;
	private PathingHelper m_pathingHelper;
	private StateMachine m_stateMachine;
	
	private UnityEngine.Vector3 m_targetLoc;
	
	public EmissaryGuardHelper(EntityController ec)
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
	}
	
	public void InitOnceOnCreateNew()
	{
		m_stateMachine = new StateMachine();
		
		//	setup pathing
		m_pathingHelper = new PathingHelper(ec, m_waypointer);
		m_pathingHelper.Start(ec, PathEvaluatorMgr.EmissaryEvaluator);
		
		m_stateMachine.register(STATE_IDLE, StateMachine.ON_ENTER,
			delegate{
				m_pathingHelper.FindPath(ec.isobody.position, ec.isobody.position - new UnityEngine.Vector3(0, 18, 0), m_waypointer);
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
				if (m_waypointer.IsFinalDestinationReached())
				{
					m_stateMachine.nextState = STATE_WORKING;
				}
		});

		m_stateMachine.register(STATE_WORKING, StateMachine.ON_ENTER,
			delegate{
				ec.ChangeDisplayState(TagEnum.idle, TagEnum.n);
			});
		
		m_stateMachine.register(STATE_FINISHED, StateMachine.ON_ENTER,
			delegate{
				DestroyMe();
				Main.GetInstance().SavePlayerState();
            });
	}

	public void FixedUpdate()
	{
		m_stateMachine.Tick();

		if (m_stateMachine.currentState == STATE_MOVING)
		{
			m_waypointer.Update(ec, ec.isobody.speed);
			ec.ChangeDisplayState(TagEnum.walk, TagEnum.n);
		}
	}
	
	//we're done, tell the achievement system and the simulation to remove us
	public void DestroyMe()
	{
		RailsMgr.Instance.OnReplaced(ec.entityId, 1);
		Main.GetInstance().RemoveFromSimulation(ec);
	}
}
