/*
 * Drives an entity's first-time-user helper through a two-state machine with idle and go states.
 * The machine is built only in InitStateMachine, reached through InitOnceOnCreateNew, so that call
 * must come before FixedUpdate, Reset or the save methods. ReadyFTUE and DisableFTUE request the
 * go and idle states. The go state shows an FTUE guitar pick attached to the entity and hides the
 * entity's own pick. The harvest checks read the current state, and Go starts the configured rails
 * sequence and falls back to idle. Only the pending next state is saved and restored.
 */
using UnityEngine;
using System.Collections.Generic;
using StableModelBindings;

public class FTUEHelper
{
    static public string STATE_IDLE = "state_idle";
    static public string STATE_GO = "state_go";

    private EntityController ec;

    [SerializeField]
    private StateMachine m_stateMachine;
    private GuitarPickController m_guitarPick;

    // Initialization & Time Update
    //--------------------------------------------------
    public FTUEHelper(EntityController ec)
    {
        this.ec = ec;
    }
    public void FixedUpdate()
    {
        // The state machine only advances while the game is at the peaceful home; anywhere else
        // the helper's state stays frozen.
        if (!Main.GetInstance().IsAtPeacefulHome())
            return;
        m_stateMachine.Tick();
    }
    private void InitStateMachine()
    {
        m_stateMachine = new StateMachine();

        m_stateMachine.register(STATE_IDLE);

        m_stateMachine.register(STATE_GO, StateMachine.ON_ENTER, delegate()
        {
            // The pick is created on the first entry into go and reused on every later entry.
            EnsureGuitarPick();

            Util.EnableGameObject(m_guitarPick.gameObject);
            ec.SetHideGuitarPick(true);
        });

        m_stateMachine.register(STATE_GO, StateMachine.ON_TICK, delegate()
        {
            // Keeps the pick's visibility in step with CanHarvest on each tick, so the pick
            // vanishes while the entity upgrades and comes back afterwards. activeSelf is checked
            // first so the object is only toggled when its visibility actually changes.
            if (CanHarvest()) 
            {
                if (!m_guitarPick.gameObject.activeSelf)
                    Util.EnableGameObject(m_guitarPick.gameObject);
            }
            else
                if (m_guitarPick.gameObject.activeSelf)
                    Util.DisableGameObject(m_guitarPick.gameObject);
        });

        m_stateMachine.register(STATE_GO, StateMachine.ON_EXIT, delegate()
        {
            DBG.Assert(m_guitarPick != null, string.Empty);

            Util.DisableGameObject(m_guitarPick.gameObject);
            ec.SetHideGuitarPick(false);
        });
    }
    private void EnsureGuitarPick()
    {
        if (m_guitarPick == null)
            m_guitarPick = Util.AttachGuitarpickToGameObject(ec, GuitarPick.Icon.FTUE);
    }
 	// public interface
    public bool CanHarvest()
    {
        if (!ec.IsUpgrading() && m_stateMachine.currentState == STATE_GO)
            return true;

        return false;
    }
    public bool ShouldHarvestOnTap()
    {
        GameInputArbitrator input = Main.GetInstance().GameInput;
        // Same test as CanHarvest plus an unlocked selection, and it yields true only when no
        // rails sequence is enabled.
        if (!ec.IsUpgrading() && m_stateMachine.currentState == STATE_GO && !input.IsSelectionLocked())
        {
            if (!RailsMgr.Instance.IsEnabled())
                return true;
        }
        return false;
    }

    public void ReadyFTUE()
    {
        m_stateMachine.nextState = STATE_GO;
        // Both state requests mark the body position safe for persistence and pass the entity to
        // Main.UpdateEntity.
        ec.isobody.MarkPositionSafeForPersistence();

        Main.GetInstance().UpdateEntity(ec);
    }
    public void DisableFTUE()
    {
        // Acts only when go is the pending state; otherwise nothing is marked or updated.
        if (m_stateMachine.nextState == STATE_GO)
        {
            m_stateMachine.nextState = STATE_IDLE;

            ec.isobody.MarkPositionSafeForPersistence();	
            Main.GetInstance().UpdateEntity(ec);
        }
    }
    public FtueHelperConfig Config()
    {
        return ec.c.ftueHelperConfig;
    }
    public void Go()
    {
        // The helper drops back to idle, and CanHarvest requires go, so another ReadyFTUE is
        // needed before it can be harvested again.
        m_stateMachine.nextState = STATE_IDLE;

        RailsMgr.Instance.Go(Config().FTUE, true);
        // ToggleQuestWin is only called while the quest window is active.
        if (WinMgr.GetInstance().questWin.gameObject.activeSelf)
            WinMgr.GetInstance().ToggleQuestWin();
        Main.GetInstance().UpdateEntity(ec);

        // Entities tagged toll_collector also add 1 to STAT_FTUE_ROAD and save the player model
        // straight away.
        if (this.ec.HasTag(TagEnum.toll_collector))
        {
            ec.pm.SimAdd(TagEnum.STAT_FTUE_ROAD, 1);
            Main.GetInstance().SavePlayerModel();
        }
    }

    // Save and Load
    //--------------------------------------------------
    // this function should only ever get called once during creation of new player data
    public void InitOnceOnCreateNew()
    {
        InitStateMachine();
    }
    public void Reset()
    {
        // Setting both states skips ON_EXIT of STATE_GO, so the entity's own pick is shown again
        // here and the FTUE pick is hidden before the reference is cleared.
        if (m_stateMachine.currentState == STATE_GO)
            ec.SetHideGuitarPick(false);
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        m_stateMachine.ReenterCurrentState();

        if (m_guitarPick != null)
        {
            m_guitarPick.gameObject.SetActive(false);
            m_guitarPick = null;
        }
    }
    public object GetSaveObject()
    {
        Dictionary<string, object> saveData = new Dictionary<string, object>();

        // Only nextState is written; the current state and the pick reference are not part of the
        // save.
        saveData[ "nextState" ] = m_stateMachine.nextState;

        return saveData;
    }

    public void LoadObject(object objData)
    {
        // objData must be the dictionary built by GetSaveObject, holding a string under nextState;
        // any other object leaves saveData null and the lookup throws.
        Dictionary<string, object> saveData = objData as Dictionary<string, object>;

        m_stateMachine.nextState = (string)saveData[ "nextState" ];

        // A saved value of "empty" is mapped to idle before the state is re-entered.
        if (m_stateMachine.nextState == "empty")
            m_stateMachine.nextState = STATE_IDLE;

        m_stateMachine.ReenterCurrentState();
    }
}
