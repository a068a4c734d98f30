using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections;

//helper class for entity controllers to make them into little citizens
public class CitizenHelper
{
    private const float JOB_SPEED_BOOST = 5.0f;
    private const float MIN_SPEED = 0.5F;
    private const float MAX_SPEED = 0.7F;

    float TALK_TIME_MAX = 18f;
    float TALK_TIME_MIN = 5f;
    float CHANCE_TO_TALK = 20.0f;
    float WAVE_TIME = 1.8f;
    float JOB_TIME_MIN = 2f;
    float JOB_TIME_MAX = 10f;
    float MIN_IDLE_STOP_TIME = 5.5f;
    float MAX_IDLE_STOP_TIME = 10.0f;
    private const float HUNTING_RANGE = 3;
    float HUNTING_RECOVERY_TIME = 1.5f;
    float MIN_TIME_TO_LEAVE_HOUSE = 2;
    float MAX_TIME_TO_LEAVE_HOUSE = 5;
    TagEnum TAG_FOR_THINGS_TO_RANDOMLY_STOP_AT = TagEnum.building;
    float PERCENT_CHANCE_TO_GO_HOME = 30f;
    private const float AUDIO_THRESHOLD = 1.5f;
    private const string STATE_IDLE = "idle";
    private const string STATE_MOVING_TO_JOB = "moving";
    private const string STATE_CONTINUE_JOB = "continue";
    private const string STATE_START_JOB = "start";
    private const string STATE_IN_JOB = "in_job";
    private const string STATE_MOVING_HOME = "moving_home";
    private const string STATE_HOME = "home";
    private const string STATE_MOVING_TO_RANDOM_ACTION = "moving_random";
    private const string STATE_RANDOM_ACTION = "random_action";
    private const string STATE_WAITING_FOR_TALK = "waiting_for_talk";
    private const string STATE_MOVING_TO_TALK = "moving_to_talk";
    private const string STATE_TALKING = "talking";
    private const string STATE_RUN_FOR_HILLS = "run_for_hills";
    private const string STATE_HIDE_IN_HILLS = "hide_in_hills";

    private EntityController ec;
    private Display display;

    private IsoBody isoBody;
    private bool m_speedBoost;

    public bool isInConversation;
    private EntityController m_citizenToConverse;
    private bool m_sneaking;
    private double previousFireTime;

    public CitizenHelper(EntityController ec)
    {
        this.ec = ec;
    }

    private PathingHelper m_pathingHelper;
    private StateMachine m_stateMachine;
    private float m_timeWorking;

    public EntityController Target { get; private set; }
    private float m_inHomeTime, m_randomActionTime;
    private EntityController m_randomTarget;
    private float m_talkTime, m_breakTime;

    public EntityController home;

    private float m_speed;
    private WaypointHelper m_waypointer;
    private List<Pair<EntityController, bool>> m_gates;
    private bool m_isGateOnPath;
    private int m_huntingTries;

    public void Reset()
    {
        m_speedBoost = false;
        m_timeWorking = 0;
        m_huntingTries = 0;

        if (Main.GetInstance().IsAtPeacefulHome()
            || Main.GetInstance().IsVisiting()
        ) {
            // Citizens rest at home only at a peaceful home or while visiting. In any other play
            // state they flee to the town hall at once.
            m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        }
        else
        {
            m_stateMachine.currentState = m_stateMachine.nextState = STATE_RUN_FOR_HILLS;
        }

        // Reenters so the ON_ENTER handler runs even when the state value has not changed.
        m_stateMachine.ReenterCurrentState();
    }

    public bool CanBeSelected()
    {
        return true;
    }

    public void Select()
    {
        DoWave();
    }

    public IEnumerator DoPounce()
    {
        if( ! this.Target.IsDead()) {
            ec.ForceDirection(this.Target.GetJobSite().center - isoBody.position);
            int age = ec.pm.GetAge();
            TagEnum huntAction = TagEnum.hunt;
            TagEnum huntProjectile = TagEnum.Ammo_Peasant01;
            int damage = GlobalVars.huntingDamage (age);
            // Age 7 and up throws a rifle round with a gun sound. Younger ages throw a spear. The
            // damage comes from age in both cases.
            if (age >= 7)
            {
                huntProjectile = TagEnum.Ammo_Rifleman01;
                AudioMgr.Play(TagEnum.citizen, AudioClipAction.ShootGun);
            }
            else
            {
                AudioMgr.Play(TagEnum.citizen, AudioClipAction.ThrowSpear);
            }
           
            ec.ChangeDisplayState (huntAction, TagEnum.n);
            Projectile.Fire (huntProjectile, isoBody.position, this.Target.GetJobSite().center, delegate() {
                // Runs when the projectile lands, so Target is read again at that point. With
                // RailsMgr enabled the prey always dies, whatever the damage.
                if (this.Target.HasCitizenAttackFinishedHunt (damage) || RailsMgr.Instance.IsEnabled ()) {
                    this.Target.Die ();
                    DoHuntCelebrate ();
                } else if (!this.Target.IsDead ()) {
                    this.Target.Flee ();
                    // Undoes the +1 added when this hunter entered STATE_IN_JOB, so the prey's
                    // count of ready attackers stays balanced after a miss.
                    this.Target.DeltaCitizensReadyToAttack (-1);
                }
                else
                {
                    DoHuntCelebrate ();
                }
            });
        } else {
            DoHuntCelebrate ();
        }
        yield return 0;
    }


    public void DoHuntCelebrate()
    {
        if( Main.GetInstance().IsAtPeacefulHome() )
        {
            ec.ChangeDisplayState (TagEnum.idle, TagEnum.n);
            ec.StartCoroutine(_DoHuntCelebrate());
        }
    }

    IEnumerator _DoHuntCelebrate()
    {
        yield return new WaitForSeconds(1.0f);
        AudioMgr.Play(TagEnum.citizen, AudioClipAction.Celebrate);
        ec.DoInteruptingAnimation(TagEnum.celebrate, 1.25f);
        m_timeWorking = 0.0f;
    }

    public void DoExclaim()
    {

    }

    public void DoWave()
    {
        ec.DoInteruptingAnimation (TagEnum.wave, WAVE_TIME);
    }

	public void ContinueCitizenJob (EntityController target)
	{
        this.Target = target;
        m_stateMachine.nextState = STATE_CONTINUE_JOB;
	}

    public void StartCitizenJob(EntityController target)
    {
        this.Target = target;
        m_stateMachine.nextState = STATE_START_JOB;
        DoExclaim();
        m_speedBoost = true;
        // A job overrides chatting, so the partner is told to cancel and heads home.
        if( isInConversation )
        {
            isInConversation = false;
            m_citizenToConverse.CancelConversation();
        }
    }

    public void WaitWhileJobTargetMoving()
    {
        m_stateMachine.nextState = STATE_WAITING_FOR_TALK;

        ec.ChangeDisplayState (TagEnum.talk, TagEnum.n); //We want to face front while we talk.
    }

    public void RushToMovedJobTarget()
    {
        m_stateMachine.nextState = STATE_START_JOB;
        m_speedBoost = true;
    }

    public void CancelConversation()
    {
        isInConversation = false;
        m_stateMachine.nextState = STATE_MOVING_HOME;
    }

    public void StopCitizenJob(EntityController target)
    {
        m_stateMachine.nextState = STATE_MOVING_HOME;
        m_speedBoost = false;
    }

    public void RequestConversation(EntityController source, float talkTime)
    {
        m_talkTime = talkTime;
        m_citizenToConverse = source;
        isInConversation = true;
        m_stateMachine.nextState = STATE_MOVING_TO_TALK;
    }


    public TagEnum GetGender()
    {
        if(ec.entityId == TagEnum.citizen) {
            return TagEnum.Male;
        } else {
            return TagEnum.Female;
        }
    }

    private void OnHomeTick()
    {
        if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Home_Defense)
        {
            return;
        }
        // Home Defense freezes the timer, so the citizen stays hidden indoors until that state
        // ends.
        m_inHomeTime -= Time.deltaTime;
        if( m_inHomeTime <= 0 )
        {
            m_speedBoost = false;
            m_stateMachine.nextState = STATE_MOVING_TO_RANDOM_ACTION;
        }
    }

    private void OnRandomActionTick()
    {
        // During Home Defense the citizen drops the current stop and runs home with the speed
        // boost.
        if( Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Home_Defense )
        {
            m_randomActionTime = 0f;
            m_stateMachine.nextState = STATE_MOVING_HOME;
            m_speedBoost = true;
            return;
        }

        m_randomActionTime -= Time.deltaTime;
        // The timer counts down to 1, not 0, so each stop is about a second shorter than the
        // rolled 5.5 to 10 s. Then about a 30% chance sends the citizen home, and otherwise on to
        // another building.
        if( m_randomActionTime <= 1 )
        {
            if( Util.RandomRangeInclusive(0, 100) < PERCENT_CHANCE_TO_GO_HOME )
            {
                m_stateMachine.nextState = STATE_MOVING_HOME;
            }
            else
            {
                m_stateMachine.nextState = STATE_MOVING_TO_RANDOM_ACTION;
            }

            m_speedBoost = false;
           
        }

    }

    private void OnTalkingTick()
    {
        m_talkTime -= Time.deltaTime;
        if( m_talkTime <= 0 )
        {
            isInConversation = false;
            m_stateMachine.nextState = STATE_MOVING_HOME;
        }
    }


    public void InitOnceOnCreateNew()
    {
        display = ec.display;
        isoBody = ec.isobody;
        m_speed = Util.RandomFloatBetween( MIN_SPEED, MAX_SPEED );
        m_waypointer = new WaypointHelper( ec );
        m_waypointer.OnWaypointAdded = delegate(Vector3 waypoint)
        {
            // Each waypoint on a gate cell queues that gate as not yet opened. If no gate entity
            // sits there and no gates are queued, the flag is reset so UpdatePathing never reads a
            // null list.
            if( Main.GetInstance().CheckWorldCode(waypoint, World.GridCode.Gate) ) {
                World world = Main.GetInstance().GetWorld();
                int x = world.GamePosToWorldPosX(waypoint);
                int y = world.GamePosToWorldPosY(waypoint);
                m_isGateOnPath = true;
                EntityController ec = world.GetEntityWithTag(x, y, TagEnum.gate_base);
                if( ec != null )
                {
                    if( m_gates == null )
                    {
                        m_gates = new List<Pair<EntityController, bool>>();
                    }
                    m_gates.Add(new Pair<EntityController, bool>(ec, false));
                } else
                {
                    if( m_gates == null || m_gates.Count <= 0 )
                    {
                        m_isGateOnPath = false;
                    }
                }
            }
        };
        m_pathingHelper = new PathingHelper (ec, m_waypointer);
        m_pathingHelper.Start( ec, null);
		
		
        m_stateMachine = new StateMachine ();
        m_stateMachine.register (STATE_IDLE, StateMachine.ON_ENTER, delegate {
            ec.ChangeDisplayState (TagEnum.walk, TagEnum.n);
            m_stateMachine.nextState = STATE_HOME;
        });
		
        m_stateMachine.register (STATE_HOME, StateMachine.ON_ENTER, delegate {			
            display.Hide ();
            m_inHomeTime = Util.RandomFloatBetween( MIN_TIME_TO_LEAVE_HOUSE, MAX_TIME_TO_LEAVE_HOUSE );
        });

        m_stateMachine.register (STATE_HOME, StateMachine.ON_TICK, OnHomeTick );
		
        m_stateMachine.register (STATE_HOME, StateMachine.ON_EXIT, delegate {
            display.Show ();
        });
		
        m_stateMachine.register (STATE_MOVING_TO_RANDOM_ACTION, StateMachine.ON_ENTER, delegate {
            IList<EntityController> stopPointList = Main.GetInstance().tagQuery.Get( TAG_FOR_THINGS_TO_RANDOMLY_STOP_AT );
            // Picks a random building. RandomRange's upper bound is passed as Count, so the index
            // is expected to stay below Count, and an empty list would fail here.
            m_randomTarget = stopPointList[Util.RandomRange( 0, stopPointList.Count )];

            Bounds bounds = m_randomTarget.isobody.GetBounds();
            // Expanding by 0.5 puts the stop point just outside the footprint, so the citizen
            // never paths into the building's own cells. The home and town hall targets do the
            // same.
            bounds.Expand(0.5f);
            FindPath( Util.GetRandomOnBoundsEdge( bounds, true ));
        });

        m_stateMachine.register (STATE_RANDOM_ACTION, StateMachine.ON_ENTER, delegate {
            m_randomActionTime = Util.RandomFloatBetween( MIN_IDLE_STOP_TIME, MAX_IDLE_STOP_TIME );
            ec.ChangeDisplayState( TagEnum.idle, TagEnum.n );
            // Rolls about a 20% chance to start a chat. The first available citizen not already
            // talking is asked, and this one waits until the other arrives and calls StartTalking.
            if( !isInConversation && Util.RandomRange(0,100) < CHANCE_TO_TALK )
            {
                IList<EntityController> ecs = Main.GetInstance().citizenManager.GetAvailableCitizens();
                foreach( EntityController otherCitizen in ecs ) {
                    if( otherCitizen != ec && !otherCitizen.IsInConversation()) {
                        ec.InConversation(true);
                        otherCitizen.InConversation(true);
                        //pick a time to talk
                        m_talkTime = Util.RandomFloatBetween(TALK_TIME_MIN, TALK_TIME_MAX );
                        otherCitizen.RequestConversation(ec, m_talkTime);
                        m_citizenToConverse = otherCitizen;
                        //wait until talking is finished or canceled
                        m_stateMachine.nextState = STATE_WAITING_FOR_TALK;

                        break;
                    }
                }
            }
        });

        m_stateMachine.register (STATE_RANDOM_ACTION, StateMachine.ON_TICK, OnRandomActionTick);

        m_stateMachine.register (STATE_WAITING_FOR_TALK, StateMachine.ON_ENTER, delegate {
        });
		
        m_stateMachine.register (STATE_MOVING_TO_TALK, StateMachine.ON_ENTER, delegate {
            FindPath( m_citizenToConverse.isobody.GetBaseCenter() );
        });
		
        m_stateMachine.register (STATE_TALKING, StateMachine.ON_ENTER, delegate {
            ec.isobody.direction = m_citizenToConverse.isobody.GetBaseCenter() - isoBody.GetBaseCenter();
            ec.ChangeDisplayState( TagEnum.talk, TagEnum.n );
        });

        m_stateMachine.register(STATE_TALKING, StateMachine.ON_TICK, OnTalkingTick);

        m_stateMachine.register (STATE_START_JOB, StateMachine.ON_ENTER, delegate {
            Vector3 randLocation = Util.GetRandomOnBoundsEdge(this.Target.GetJobSite(), true);
            FindPath(randLocation );
            m_stateMachine.nextState = STATE_MOVING_TO_JOB;
        });
		
		
        m_stateMachine.register (STATE_MOVING_HOME, StateMachine.ON_ENTER, delegate {
            Bounds bounds = home.isobody.GetBounds();
            bounds.Expand(0.5f);
            Vector3 randLocation = Util.GetRandomOnBoundsEdge(bounds, true );
            FindPath(randLocation);
        });
		
        m_stateMachine.register (STATE_MOVING_TO_JOB, StateMachine.ON_ENTER, delegate {
            TagEnum state = TagEnum.walk;
            switch (this.Target.GetJobType()) {
                case "HUNTING":
                    m_speedBoost = true;
                    state = TagEnum.run;
                    break;
            }

            ec.ChangeDisplayState(state, TagEnum.n);
            
        });
		
		
        m_stateMachine.register (STATE_CONTINUE_JOB, StateMachine.ON_ENTER, delegate {
            // Resuming a job places the citizen on the site at once, with no walk: at the center
            // for hunting, on a random edge point otherwise.
            switch (this.Target.GetJobType()) {
            case "HUNTING":
                Vector3 pos = this.Target.GetJobSite().center;
                isoBody.position = pos;
                break;
            default:
                Vector3 randLocation = Util.GetRandomOnBoundsEdge(this.Target.GetJobSite(), true);
                isoBody.position = randLocation;
                break;
            }
            m_stateMachine.nextState = STATE_IN_JOB;
        });
		
		
        m_stateMachine.register (STATE_IN_JOB, StateMachine.ON_ENTER, delegate {
            m_huntingTries = 0;
            m_breakTime = 0;
            m_timeWorking = Util.RandomFloatBetween(JOB_TIME_MIN, JOB_TIME_MAX);
            ec.ForceDirection(this.Target.GetJobSite().center - isoBody.GetBaseCenter());
            ec.ChangeDisplayState( GetJobState(), TagEnum.n );
            if (this.Target.GetJobType () == "HUNTING") {
                this.Target.DeltaCitizensReadyToAttack (1);
                m_sneaking = true;
                m_speedBoost = true;
            } else {
                m_speedBoost = false;
            }
            this.Target.OnEnterJobState();
            previousFireTime = Main.getUnwarpedTime();
        });
		
		
		
		
        m_stateMachine.register (STATE_IN_JOB, StateMachine.ON_TICK, delegate {
            double time = Main.getUnwarpedTime();
            double timeDelta = time - previousFireTime;
            // The work sound plays on unwarped time, at most once per 1.5 s, no matter how fast
            // game time runs.
            if (timeDelta >= 1.5f)
            {
                FireAudio();
                previousFireTime = time;
            }

            if (this.Target.IsJobComplete()) {
                m_stateMachine.nextState = STATE_MOVING_HOME;
            } else if (this.Target.GetJobType () == "HUNTING") {
                // m_sneaking is set only on entering the job, so each stay in STATE_IN_JOB pounces
                // at most once. After that the hunter waits HUNTING_RECOVERY_TIME (1.5 s) and runs
                // to a new approach point.
                if (m_sneaking) {
                    m_sneaking = false;
                    // Away from a peaceful home the sneak flag is still cleared, but no pounce
                    // happens. The hunter just goes round the recovery loop.
                    if (Main.GetInstance ().IsAtPeacefulHome ()) {
                        ec.StartCoroutine (DoPounce ());
                    }

                } else {
                    // Accumulates fixedDeltaTime because this runs from FixedUpdate through
                    // m_stateMachine.Tick.
                    m_breakTime += Time.fixedDeltaTime;
                    if (m_breakTime >= HUNTING_RECOVERY_TIME) {
                        m_speedBoost = true;
                        m_stateMachine.nextState = STATE_START_JOB;
                        m_timeWorking = 0.0f;
                    }
                }
            } else {
                // Non-hunting jobs work for a random 2 to 10 s, then walk to another point on the
                // job site's edge and start again. The loop ends only when IsJobComplete.
                m_timeWorking -= Time.fixedDeltaTime;
                if (m_timeWorking <= 0f) {
                    Vector3 randLocation = Util.GetRandomOnBoundsEdge (this.Target.GetJobSite (), true);
                    FindPath (randLocation);
                    m_stateMachine.nextState = STATE_MOVING_TO_JOB;
                }
            }
        });
        m_stateMachine.register(STATE_RUN_FOR_HILLS, StateMachine.ON_ENTER, delegate {
            IList<EntityController> townHalls = Main.GetInstance().tagQuery.Get( TagEnum.town_hall );
            if( townHalls.Count > 0 ) {
                Bounds b = townHalls[ 0 ].isobody.GetBounds();
                b.Expand( 0.5f );
                Vector3 pos = Util.GetRandomOnBoundsEdge( b, true );
                FindPath( pos );
                m_speedBoost = true;
            } else {
                Debug.Log( "Attacking someone without a townhall" );
                ec.display.Hide();
            }
        });

        m_stateMachine.register(STATE_HIDE_IN_HILLS, StateMachine.ON_ENTER, delegate {
            display.Hide();

            // Closes any gate the citizen opened and still stands within 1 unit of, since a hidden
            // citizen no longer runs UpdatePathing to close it.
            if( m_isGateOnPath )
            {
                foreach( Pair<EntityController, bool> pair in m_gates )
                {
                    if( pair.Second )
                    {
                        if( Util.RangeCheck(1, ec.isobody.position, pair.First.isobody.position) )
                        {
                            m_isGateOnPath = false;
                            pair.First.OpenGate( false );
                        }
                    }
                }
                m_gates.Clear();
            }
            m_speedBoost = false;
        });
    }

    private void FireAudio()
    {
        switch (this.Target.GetJobType())
        {
            case "UPGRADING":
            case "BUILDING":
                AudioMgr.Play(TagEnum.citizen, AudioClipAction.Work);
                break;
            case "CLEARING":
                AudioMgr.Play(TagEnum.citizen, AudioClipAction.Clear);
                break;
            case "GATHERING":
            case "HARVESTING":
                string key = this.Target.entityId.ToString();
                if (key.Contains("Gold") || key.Contains("GoodyChest"))
                {
                    AudioMgr.Play(TagEnum.citizen, AudioClipAction.GatherGold);
                }
                else
                {
                    AudioMgr.Play(TagEnum.citizen, AudioClipAction.GatherFood);
                }
                break;
        }
    }

    /// <summary>
    /// Starting a new path first closes any gate still opened within 1 unit and clears the
    /// waypoints. The gate list itself is not cleared here.
    /// </summary>
    private void FindPath( Vector3 location ) {
        m_isGateOnPath = false;
        if(m_gates != null ) {
            foreach( Pair<EntityController, bool> pair in m_gates ) {
                if( pair.Second ) {
                    if( Util.RangeCheck(1, ec.isobody.position, pair.First.isobody.position )) {
                        m_isGateOnPath = false;
                        pair.First.OpenGate( false );
                    }
                }
            }
        }
        m_waypointer.ClearWaypoints();
        m_pathingHelper.FindPathQueued(location, delegate
           {

            });
    }

    public TagEnum GetJobState()
    {
        TagEnum state;
        switch (this.Target.GetJobType())
        {
            case "HUNTING":
                state = TagEnum.hunt;
                break;
            case "UPGRADING":
            case "BUILDING":
                state = TagEnum.work;
                break;
            case "CLEARING":
                state = TagEnum.chop;
                break;
            case "TALKING":
                state = TagEnum.idle;
                break;
            case "GATHERING":
            case "HARVESTING":
                state = TagEnum.gather;
                break;
            default:
                state = TagEnum.work;
                break;
        }
        return state;
    
    }

    public void Update()
    {
    }

    public void StartTalking()
    {
        m_stateMachine.nextState = STATE_TALKING;
    }

    public void FixedUpdate() {

        m_stateMachine.Tick();
        
        switch(m_stateMachine.currentState) {
            case STATE_MOVING_TO_JOB:
            if( this.Target.IsJobComplete()) {
                    m_stateMachine.nextState = STATE_MOVING_HOME;
                } else {
                switch(this.Target.GetJobType()) {
                    case "HUNTING":
                        if (m_waypointer.IsFinalDestinationReached())
                        {
                            // Hunting arrival: being farther than 2.25 units from the prey starts
                            // the attack, and so does a fifth arrival after four retries. Arriving
                            // closer than that picks a new edge point and paths again, counting
                            // one more try.
                            if (Vector3.Distance(this.Target.GetJobSite().center, isoBody.position) > 2.25f || m_huntingTries >= 4)
                            {
                                m_stateMachine.nextState = STATE_IN_JOB;
                            }
                            else
                            {
                                m_huntingTries++;
                                m_stateMachine.nextState = STATE_START_JOB;
                            }
                        } else if( Util.RangeCheck(HUNTING_RANGE, isoBody.position, this.Target.GetJobSite().center))
                        {
                            if (Vector3.Distance(this.Target.GetJobSite().center, isoBody.position) > 2.25f)
                            {
                                m_stateMachine.nextState = STATE_IN_JOB;
                            }
                            else
                            {
                                UpdatePathing();
                            }

                           
                        }
                        else
                        {
                            UpdatePathing();
                        }
                        break;
                    default:
                    if( m_waypointer.IsFinalDestinationReached() ) {
                        m_stateMachine.nextState = STATE_IN_JOB;
                    } else {
                        UpdatePathing();
                    }
                        break;
                }

            }
                break;
            case STATE_MOVING_HOME:
            if( m_waypointer.IsFinalDestinationReached() ) {
                    m_stateMachine.nextState = STATE_HOME;
                } else {
                    UpdatePathing();
                }
                break;
            case STATE_MOVING_TO_RANDOM_ACTION:
            if (m_waypointer.IsFinalDestinationReached()) {
                    m_stateMachine.nextState = STATE_RANDOM_ACTION;
                } else {
                    UpdatePathing();
                }
                break;
            case STATE_MOVING_TO_TALK:
            // Talking starts when within 1 unit of the partner or at the path's end, whichever
            // comes first. The partner is then told to talk too.
            if (Util.RangeCheck(1, m_citizenToConverse.isobody.GetBaseCenter(), isoBody.GetBaseCenter()) || m_waypointer.IsFinalDestinationReached() ) {
                    m_stateMachine.nextState = STATE_TALKING;
                    m_citizenToConverse.StartTalking();
                } else {
                    UpdatePathing();
                }
                break;
            case STATE_RUN_FOR_HILLS:
            if( m_waypointer.IsFinalDestinationReached() ) {
                    m_stateMachine.nextState = STATE_HIDE_IN_HILLS;
                }
                else {
                    UpdatePathing();
                }
                break;
        }
       
    }

    private void UpdatePathing()
    {
        float speed = m_speed;
        TagEnum state = TagEnum.walk;
        if (m_speedBoost)
        {
            state = TagEnum.run;
            // A boosted citizen runs at 5 times its base speed of 0.5 to 0.7, so 2.5 to 3.5.
            speed = m_speed * JOB_SPEED_BOOST;
        }
        m_waypointer.Update(ec, speed);
        ec.ChangeDisplayState(state, TagEnum.n);

        if (m_isGateOnPath)
        {
            // Walks the list backwards because entries are removed inside the loop. A gate opens
            // when the citizen comes within 0.5 units and closes once the citizen leaves that
            // range.
            for (int i = m_gates.Count - 1; i >= 0; --i )
            {
                EntityController gate = m_gates[i].First;
                bool openedGate = m_gates[i].Second;

                if (!openedGate && Util.RangeCheck(0.5f, ec.isobody.position, gate.isobody.position))
                {
                    m_gates[i].Second = true;
                    gate.OpenGate(true);
                }
                else if (openedGate && !Util.RangeCheck(0.5f, ec.isobody.position, gate.isobody.position))
                {
                    gate.OpenGate(false);
                    m_gates.RemoveAt(i);
                    // Clears the flag once the last gate has closed, so later ticks skip this
                    // loop.
                    if (m_gates.Count <= 0)
                    {
                        m_isGateOnPath = false;
                    }
                }
            }
        }
    }


    public CitizenHelperConfig Config() {
        return ec.c.citizenHelperConfig;
    }

    private string GetPrefix() {
        string prefix = string.Empty;
        int myAge = ec.GetAge();
        if( myAge == 0 ) {
            prefix = string.Empty;
        } else {
            prefix = "level_" + myAge.ToString() + "_";
            if( Config().nationSpecific && myAge >= Config().nationLevel ) {
                if( NationConfig.GetArtSetPrefix(ec).Equals(string.Empty) == false) {
                    prefix = NationConfig.GetArtSetPrefix(ec) + "_" + prefix;
                } else {
                    // If the nation has no art prefix, one lower level's art is used instead. Age
                    // 3 then gives "level_2_".
                    prefix =  "level_" + (myAge-1).ToString() + "_";
                }
            }
        }
        return prefix;
    }

    public bool HasLocalNotification()
    {
        if (Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) >= 1)
           return true;
        return false;    
    }

    public LocalNotification GetLocalNotification()
    {
		
        if(HasLocalNotification()) {
            double cooldown = 0;
            if(Target != null) {
                // The notification fires one hour after the current job's time runs out. With no
                // job the cooldown is 0.
                cooldown = Target.GetJobTimeLeft() + 60*60;
            }
            LocalNotification ln = LocalNotificationFactory.Instance.CreateNotification(Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_free_citizens_title"),
			                                                                            Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_free_citizens_body"), cooldown);
            return ln;
        }

        return null;
    }
}
