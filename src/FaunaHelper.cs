/*
 * Runs a wandering animal entity as a string-keyed state machine built in InitOnceOnCreateNew,
 * which must run before Reset or FixedUpdate; the constructor only creates the waypointer.
 * Thinking sends the animal to graze at the peaceful home outside replay, and to hide otherwise.
 * Grazing waits a random time, picks a destination, queues a path there and grazes again on
 * arrival. StartHunt, Flee and OnKilled drive the hunted and dead states. FixedUpdate ticks the
 * machine, then steps the waypointer at a speed chosen from the state and the boost flag.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using StableModelBindings;

[System.Serializable]
public class FaunaHelper  
{
    #region State Machine
    private const string STATE_THINKING             = "state_thinking";
    private const string STATE_MOVING               = "state_moving";
    private const string STATE_GRAZING              = "state_grazing";
    private const string STATE_DEAD                 = "state_dead";
    private const string STATE_HUNTED_START         = "state_hunted_start";
    private const string STATE_HUNTED_CHASE         = "state_hunted_chase";
    private const string STATE_RUN_FOR_HILLS        = "run_for_hills";
    private const string STATE_HIDE_IN_HILLS        = "hide_in_hills";

    private const string ANIMATION_GRAZE            = "work";
    private const string ANIMATION_RUN              = "run";
    private const string ANIMATION_WALK             = "walk";
    private const string ANIMATION_DIE              = "die";

    /// <summary>
    /// Bounds for the random graze length, in seconds, because the grazing tick adds
    /// Time.fixedDeltaTime.
    /// </summary>
    private const float MAX_GRAZE_TIME              = 11f;
    private const float MIN_GRAZE_TIME              = 1f;

    /// <summary>
    /// Length of each chase phase in seconds. A chase runs one boosted phase and then one unboosted
    /// phase.
    /// </summary>
    private const float HUNT_TIME                   = 2f;
    /// <summary>
    /// SPEED_BOOST multiplies the base speed when the boost is on outside a chase, while FLEE_SPEED
    /// replaces the base speed during a chase. For example, base speed 1.5 gives 4.5 when running
    /// for the hills but always 2.75 when fleeing.
    /// </summary>
    private const float SPEED_BOOST                 = 3f;
    private const float FLEE_SPEED                  = 2.75f;


    
    private const string DEPRECATED_STATE_WORKING   = "state_working";
    private const string DEPRECATED_STATE_IDLE      = "state_idle";
    #endregion
    private const int MAX_PATHING_ATTEMPTS = 5;

    private readonly EntityController ec;
    /// <summary>
    /// While this is set, normal movement in FixedUpdate is paused; a chase ignores it.
    /// </summary>
    private bool m_isSelected;

    [SerializeField]
    private float m_speed;
    /// <summary>
    /// Selects the run display over walk in FixedUpdate, and marks which phase of a chase is
    /// active.
    /// </summary>
    private bool m_speedBoost = false;

    [SerializeField]
    private StateMachine m_stateMachine;
    private readonly WaypointHelper m_waypointer;

    private PathingHelper m_pathingHelper;

    /// <summary>
    /// Destination set by TryToGetDestination and read by the pathing calls.
    /// </summary>
    [SerializeField]
    private Vector3 m_targetLoc;
    /// <summary>
    /// m_timeWorking counts seconds in the current graze or chase phase; m_grazeTime is the graze
    /// length drawn in Reset.
    /// </summary>
    private float m_timeWorking;
    private float m_grazeTime;


    private void OnMovingTick() 
    {
        if (m_waypointer.IsFinalDestinationReached())
            m_stateMachine.nextState = STATE_GRAZING;
    }
    private void OnGrazingTick()
    {
        m_timeWorking += Time.fixedDeltaTime;
        // TryToGetDestination runs only once the graze time is up. A false result leaves the
        // animal grazing with the timer still past the limit, so the search repeats on the next
        // tick.
        if(m_timeWorking >= m_grazeTime && TryToGetDestination())
        {
            // FTUE_deer animals never leave. Re-entering grazing runs ON_ENTER, which zeroes the
            // timer, so they graze for another full m_grazeTime.
            if (!(ec.GetTagComponent().HasTag(TagEnum.FTUE_deer)))
            {
                // The path request is queued with an empty callback; arrival is detected by the
                // moving tick polling the waypointer.
                m_pathingHelper.FindPathQueued(Util.IsoPositionWithoutPartialOffset(ec), m_targetLoc, m_waypointer, 
                    delegate()
                    {
                    });

                m_stateMachine.nextState = STATE_MOVING;
                m_timeWorking = 0;
            }
            else
            {
                // don't move
                m_stateMachine.ReenterCurrentState();
            }
        }
    }
    private void OnThinkingTick()
    {
        // Replay mode, or any place other than the peaceful home, sends the animal straight to
        // hiding, which removes it from the simulation.
        m_stateMachine.nextState = Main.GetInstance().IsAtPeacefulHome() && Main.GetInstance().GetCurrentPlayState() != Main.GamePlayState.Replay ? STATE_GRAZING : STATE_HIDE_IN_HILLS;
    }

    public void Reset()
    {
        // A new graze length is drawn on each reset, for example 6.3 s. Later entries into grazing
        // reuse it.
        m_grazeTime = Util.RandomFloatBetween(MIN_GRAZE_TIME, MAX_GRAZE_TIME);
        m_timeWorking = 0;
        m_isSelected = false;
        m_speedBoost = false;

        // The base walking speed is copied from the body at reset time.
        m_speed = ec.isobody.speed;

        m_stateMachine.nextState = STATE_THINKING;
    }

    public void OnAddedToSimulation()
    {
        ec.display.Show();
    }

    public void OnTerrainTap(Vector3 isoPoint)
    {

    }

    public FaunaHelper(EntityController entityController)
    {
        this.ec = entityController;
        this.m_waypointer = new WaypointHelper(entityController);
    }
    
    public void InitOnceOnCreateNew()
    {
        // The pathing helper takes the waypointer made in the constructor, and both must exist
        // before any state action runs.
        this.m_pathingHelper = new PathingHelper(this.ec, this.m_waypointer);
        m_pathingHelper.Start(this.ec, PathEvaluatorMgr.FaunaEvaluator);

		m_stateMachine = new StateMachine();
		m_stateMachine.register(
            STATE_THINKING,
            StateMachine.ON_TICK, OnThinkingTick);

        m_stateMachine.register(STATE_GRAZING, StateMachine.ON_ENTER, delegate()
        {
            m_timeWorking = 0;
            ec.ChangeDisplayState(TagEnum.graze);
        });
        m_stateMachine.register(
            STATE_GRAZING,
            StateMachine.ON_TICK, OnGrazingTick);

        m_stateMachine.register(
            STATE_MOVING,
            StateMachine.ON_TICK, OnMovingTick);

        m_stateMachine.register(STATE_DEAD, StateMachine.ON_ENTER, delegate()
        {
            ec.ChangeDisplayState(TagEnum.die);
        });

        m_stateMachine.register(STATE_HUNTED_START, StateMachine.ON_ENTER, delegate()
        {
            ec.ChangeDisplayState(TagEnum.graze);
        });

        m_stateMachine.register(STATE_HUNTED_CHASE, StateMachine.ON_ENTER, delegate()
        {
            // Unlike grazing, the chase path is found synchronously and the result of
            // TryToGetDestination is not checked, so a false result keeps the previous target.
            TryToGetDestination();
            m_pathingHelper.FindPath(Util.IsoPositionWithoutPartialOffset(ec), m_targetLoc, m_waypointer);
            m_speedBoost = true;
            m_timeWorking = 0;
        });
        // The chase has two phases of up to HUNT_TIME each. The first timeout or arrival drops the
        // boost and restarts the timer; the second returns to hunted start. For example, after 2.0
        // s boosted, the animal walks at base speed for up to 2.0 s more.
        m_stateMachine.register(STATE_HUNTED_CHASE, StateMachine.ON_TICK, delegate()
        {
            m_timeWorking += Time.fixedDeltaTime;
            if (m_timeWorking > HUNT_TIME || m_waypointer.IsFinalDestinationReached())
            {
                if (!m_speedBoost)
                    m_stateMachine.nextState = STATE_HUNTED_START;
                else
                {
                    m_speedBoost = false;
                    m_timeWorking = 0;
                }
            }
        });

        m_stateMachine.register(STATE_RUN_FOR_HILLS, StateMachine.ON_ENTER, delegate()
        {
            // Running for the hills uses the boost multiplier, not FLEE_SPEED, toward a random
            // point in the expansion area.
            Vector3 worldDest = Util.GetRandomPointInExpansionArea();
            m_pathingHelper.FindPath(worldDest);
            m_speedBoost = true;
        });
        m_stateMachine.register(STATE_RUN_FOR_HILLS, StateMachine.ON_TICK, delegate()
        {
            if(m_waypointer.IsFinalDestinationReached())
                m_stateMachine.nextState = STATE_HIDE_IN_HILLS;
        });

        m_stateMachine.register(STATE_HIDE_IN_HILLS, StateMachine.ON_ENTER, delegate()
        {
            m_speedBoost = false;
            ec.display.Hide();
            // The display is hidden and the entity leaves the simulation; OnAddedToSimulation
            // shows the display again if the entity is added back.
            Main.GetInstance().RemoveFromSimulation(ec);
        });
	}


    /// <summary>
    /// Sets m_targetLoc and reports whether a target was found.
    /// </summary>
    private bool TryToGetDestination()
    {
        IList<EntityController> dests = Main.GetInstance().tagQuery.Get(TagEnum.expansion);
        // With no expansion entities, the target goes on the edge of the square from -21 to 21 on
        // both axes. Side 0 is x = -21, side 1 is x = 21, side 2 is y = -21 and side 3 is y = 21,
        // and offset gives the other coordinate. For example, side 2 with offset 7 gives (7, -21,
        // 0). This branch always returns true.
        if (dests.Count <= 0)
        {
            int randomSide = Util.RandomRangeInclusive(0, 3);
            int offset = Util.RandomRangeInclusive(-21, 21);

            switch (randomSide)
            {
                case 0:
                     m_targetLoc = new Vector3((float)-(21), (float)offset, 0);
                     break;
                case 1:
                     m_targetLoc = new Vector3((float)21, (float)offset, 0);
                     break;
                case 2:
                     m_targetLoc = new Vector3((float)offset, (float)-21, 0);
                     break;
                case 3:
                     m_targetLoc = new Vector3((float)offset, (float)21, 0);
                     break;
            }
            return true;
        }


        // Otherwise a random expansion entity is chosen, and a random point inside its base bounds
        // becomes the starting guess.
        int randomIdx = Util.RandomRange(0, dests.Count);

        Vector3 randomPosInBounds = Util.GetRandomInBounds(dests[randomIdx].isobody.GetBaseBounds());
        randomPosInBounds.z = 0;

        int pathingTries = 0;
        int maxTries = 30;
        bool foundSomethingIdHoped = false;

        // Walks the point for up to 30 steps, moving x and y one unit toward zero each step: (3,
        // -2) becomes (2, -1), then (1, 0), then (0, 0). Cells with the PartialExpansion bit
        // overwrite m_targetLoc. The first cell without that bit after such a cell returns true,
        // so the target is the last partial cell before the walk leaves that region. If the 30
        // steps run out first, the method returns false even if m_targetLoc was updated.
        while(pathingTries < maxTries)
        {
            int worldX = Main.GetInstance().GetWorld().GamePosToWorldPosX(randomPosInBounds);
            int worldY = Main.GetInstance().GetWorld().GamePosToWorldPosY(randomPosInBounds);

            int codes = Main.GetInstance().GetWorld().GetCodes(worldX, worldY);
            if (World.CheckCodeBit(codes, World.GridCode.PartialExpansion))
            {
                m_targetLoc = randomPosInBounds;
                foundSomethingIdHoped = true;
            }
            else if (foundSomethingIdHoped)
                return true;

            if (randomPosInBounds.x > 0)
                randomPosInBounds.x -= 1;
            if (randomPosInBounds.x < 0)
                randomPosInBounds.x += 1;

            if (randomPosInBounds.y > 0)
                randomPosInBounds.y -= 1;
            if (randomPosInBounds.y < 0)
                randomPosInBounds.y += 1;

            pathingTries++;
        }
        return false;
    }
    public void FixedUpdate()
    {
        m_stateMachine.Tick();
        // Ordinary walking and running for the hills stop while the animal is selected, but a
        // chase keeps moving even when selected.
        bool bMoveFauna = (m_stateMachine.currentState == STATE_MOVING || m_stateMachine.currentState == STATE_RUN_FOR_HILLS) && !m_isSelected;
        if(bMoveFauna || m_stateMachine.currentState == STATE_HUNTED_CHASE)
        {
            float speed =  m_speed;
            if (m_speedBoost)
            {
                // In the boosted chase, speed is FLEE_SPEED whatever the base speed, and arrival
                // sends the animal back to hunted start at once.
                if (m_stateMachine.currentState == STATE_HUNTED_CHASE)
                {
                    speed = FLEE_SPEED;
                    m_waypointer.Update(ec, speed);
                    if (m_waypointer.IsFinalDestinationReached())
                    {
                        m_stateMachine.nextState = STATE_HUNTED_START;
                    }
                }
                else
                {
                    speed *= SPEED_BOOST;
                    m_waypointer.Update(ec, speed);
                }
                ec.ChangeDisplayState(TagEnum.run);
            }
            else
            {
                ec.ChangeDisplayState(TagEnum.walk);
                m_waypointer.Update(ec, speed);
            }
        }
    }
    public void DoBuyThrough()
    {
        OnKilled();
    }
    public void StartHunt()
    {
        m_stateMachine.nextState = STATE_HUNTED_START;
    }
    public void Flee()
    {
        m_stateMachine.nextState = STATE_HUNTED_CHASE;
    }
    public void OnKilled()
    {
        m_stateMachine.nextState = STATE_DEAD;
    }
    public bool IsDead()
    {
        return m_stateMachine.currentState == STATE_DEAD;
    }

    public bool IsFleeing()
    {
        return m_stateMachine.currentState == STATE_HUNTED_CHASE;
    }
    public void Select()
    {
        m_isSelected = true;

        // Selecting switches to the graze display unless the animal is fleeing, dead or running
        // for the hills; in those states the current display is kept.
        if (m_stateMachine.currentState != STATE_HUNTED_CHASE && m_stateMachine.currentState != STATE_DEAD && m_stateMachine.currentState != STATE_RUN_FOR_HILLS)
        {
            ec.ChangeDisplayState(TagEnum.graze);
        }
    }
    public void Unselect()
    {
        m_isSelected = false;
    }
}
