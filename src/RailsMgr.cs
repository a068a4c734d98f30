/*
 * Runs scripted rails, which are ordered lists of RailStep objects built from a RailConfig. Each
 * step's tag set decides three things: what StartStep does when the step begins, which event
 * handler (taps, purchases, timers, battle hooks) completes it, and what EndStep tears down when
 * it ends. Go loads a rail and builds the shared HUD arrow the first time it is needed. NextStep
 * defers each advance to end of frame, ends the current step, then starts the next one or clears
 * the rail. Progress lives in the player's attribs under "rail" and "rail_child". SavePosition,
 * ErasePosition and checkpoints write those keys, and LoadObject reads them back to resume. The
 * many boolean query methods let other systems ask whether the current step carries a given tag,
 * and FixedUpdate polls the buy-through timer, keeps UI arrows placed and enforces required
 * selections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scene singleton whose state is the one active rail: its step list, the current and previous
/// step, and the shared arrow objects. Every public handler does nothing unless m_currentStep
/// carries the matching tag.
/// </summary>
public class RailsMgr : MonoBehaviour
{
	/// <summary>
	/// StartStep sets this to true for every step, and it becomes false only when the step has
	/// persistence_disabled_this_step. OnCheckpointPassed forces it to true around its own save and
	/// then restores the earlier value.
	/// </summary>
	public bool persistenceEnabledThisStep ;

    /// <summary>
    /// Root of the HUD arrow. It is parented to the UI root and holds m_arrowSpriteContainer, which
    /// holds m_arrowSprite. Go creates the hierarchy once, and every later rail reuses it. Hiding
    /// it means fading it out and zeroing its local x and y while keeping z.
    /// </summary>
    private GameObject m_arrow;
    private GameObject m_arrowSpriteContainer;
    private GameObject m_arrowSprite;
    private string m_railId; // if null, then we're not running rails
    /// <summary>
    /// The step that was current before the last advance. OnSummonTroops uses it to carry surplus
    /// summons from one summon step into the next.
    /// </summary>
    private RailStep m_previousStep;
    private RailStep m_currentStep;
    /// <summary>
    /// Rebuilt from config on every Go, so counters and DelayedArrowSeen start cleared for each run
    /// of a rail. Steps are located in it by IndexOf, and that index is what gets persisted as
    /// "rail_child".
    /// </summary>
    private List<RailStep> m_currentSteps;
    private bool m_enabled;
    /// <summary>
    /// Collapses several NextStep calls made before the end of the frame into one advance. While a
    /// _NextStep coroutine is waiting, later calls exit at once.
    /// </summary>
    private bool m_isNextStepQueued = false;
    /// <summary>
    /// Absolute deadline, in Main.getTime() units, for buy_through steps. FixedUpdate advances once
    /// the time passes, but only while m_forceTimerSet is true.
    /// </summary>
    private double m_forceStepTime;
    private bool m_forceTimerSet = false;
    /// <summary>
    /// Bouncing arrows attached to world entities. FindObjects starts a new list on each call, and
    /// EndStep and Reset destroy the objects in it.
    /// </summary>
    private List<GameObject> m_worldArrows;
    /// <summary>
    /// Only FTUEHideUILogic clears this, and nothing in this class sets it back to true. The
    /// attrib-driven UI replay therefore runs once for the lifetime of this component.
    /// </summary>
    private bool m_needsUpdating = true; //A fix to prevent tornado card rail bugs. The FTUE will check its rail step positions once when appropriate.
    /// <summary>
    /// Set by talking_head_flip steps and consumed by the next talking_head or replace_name step,
    /// which then shows flipped and clears it.
    /// </summary>
    private bool m_lastTalkingHeadWasFlipped = false; //A flag so we can tell if we should play the next talking head as flipped.
    /// <summary>
    /// Set in EndStep by a step tagged omniata_next_action and cleared only by Reset. Other code
    /// reads it.
    /// </summary>
    public bool omniataNextAction = false;

	// just a flag to tell us if we enqueued this rail this step, cleared out every step.
	public bool RailEnqueued = false ;

    /// <summary>
    /// Null whenever no rail is running: before the first Go, after the rail's last step, and after
    /// Finish or Reset.
    /// </summary>
    public string RailId
    {
        get { return this.m_railId; }
    }

    /// <summary>
    /// Assigned in Awake, so the most recently awakened component becomes the instance.
    /// </summary>
    public static RailsMgr Instance
    {
        get;
        private set;
    }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// True from the first StartStep until the rail ends, Finish runs or Reset runs. Tap and
    /// raycast handlers ignore input while it is false.
    /// </summary>
    public bool IsEnabled()
    {
        return m_enabled;
    }

    /// <summary>
    /// allow_goals_blink is checked first, so a step tagged with both arrow and allow_goals_blink
    /// reports false. With no current step the result is false.
    /// </summary>
    public bool IsWantingUserAttention()
    {
        if (m_currentStep != null)
        {
            if (m_currentStep.config.tags.Contains(TagEnum.allow_goals_blink))
            {
                return false;
            }

            if (m_currentStep.config.tags.Contains(TagEnum.arrow)
                || m_currentStep.config.tags.Contains(TagEnum.talking_head)
                || m_currentStep.config.tags.Contains(TagEnum.talking_head_flip))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Hard stop of any rail without calling EndStep. It destroys world arrows, hides the arrow and
    /// the two FTUE windows, removes the persisted "rail" and "rail_child" keys, removes any camera
    /// follow, unlocks the camera and clears the step state. It does not save the player model
    /// itself.
    /// </summary>
    public void Reset()
    {
        m_enabled = false;

        if (m_worldArrows != null)
        {
            foreach (GameObject go in m_worldArrows)
            {
                UnityEngine.Object.Destroy(go);
            }
            m_worldArrows.Clear();
        }
        if (m_arrow != null)
        {
            Util.FadeOutArrow(m_arrow);
            m_arrow.transform.localPosition = new Vector3(0, 0, m_arrow.transform.localPosition.z);
        }

        WinMgr.GetInstance().HideFTUEDropTroops();
        WinMgr.GetInstance().HideTalkingHeadsWins();

        PlayerModel pm = Main.GetInstance().pm;
        if (pm != null && pm.attribs != null && pm.attribs.attribs != null)
        {
            // Removing the keys outright, rather than writing "-1", also makes LoadObject's
            // ContainsKey test fail, so nothing is resumed.
            pm.attribs.attribs.Remove("rail_child");
            pm.attribs.attribs.Remove("rail");
        }

        // Removes the follow component that the FindObjects camera callback may have attached.
        if (Camera.main.gameObject.GetComponent<UIFollowTarget>())
        {
            Destroy(Camera.main.gameObject.GetComponent<UIFollowTarget>());
        }
        
        Util.UnlockCamera();
        
        m_forceTimerSet = false;

        omniataNextAction = false; // reset

        m_currentStep = null;
        m_railId = null;
    }


    #region Starting a rail

    /// <summary>
    /// Starts the rail whose id is railId, or logs an error and returns when no config exists for
    /// it. Clearing m_currentStep means the following NextStep starts at step 0. LoadObject passes
    /// startNextStep false so it can start a saved step itself instead.
    /// </summary>
    public void Go(string railId, bool startNextStep = true)
    {
        if (RailConfig.GetRailConfig(railId) == null)
        {
            DBG.Log("tried to start nonexistent RailID: " + railId, global::DBG.LogSeverity.ERROR);
            return;
        }

        m_railId = railId;
        if ( ! Main.GetInstance().inputHandler.IsFTUESelectionLocked )
        {  
        	Main.GetInstance().GameInput.FTUEUnlockSelection();
        }
        m_currentStep = null;
        // Fresh RailStep objects mean a rail restarted through Go never sees counters left over
        // from a previous run.
        m_currentSteps = new List<RailStep>();
        foreach (RailStepConfig stepConfig in RailConfig.GetRailConfig(m_railId).railSteps)
        {
            m_currentSteps.Add(new RailStep(stepConfig));
        }

        // The arrow is created only once. Reset and Finish just fade it out, so later rails reuse
        // the same objects.
        if (m_arrow == null)
        {
            GameObject arrowObj = Util.LoadResource<GameObject>("UI/Prefabs/arrowSprite", ".prefab");
            m_arrow = new GameObject("arrowContainer"); // parent container for arrow sprite
            m_arrowSpriteContainer = new GameObject("spriteContainer"); // parent container for arrow sprite
            m_arrowSprite = UnityEngine.Object.Instantiate(arrowObj) as GameObject;
            m_arrowSpriteContainer.SetActive(true);
            m_arrowSprite.SetActive(true);
            m_arrow.layer = LayerMask.NameToLayer("HUD");
            m_arrowSprite.layer = LayerMask.NameToLayer("HUD");
            m_arrowSpriteContainer.layer = LayerMask.NameToLayer("HUD");
            Util.Parent(m_arrow, Main.GetInstance().uiRoot);
            Util.Parent(m_arrowSpriteContainer, m_arrow);
            Util.Parent(m_arrowSprite, m_arrowSpriteContainer);
            // Sets the container's world z to 0 while keeping its x and y.
            m_arrow.transform.position = new Vector3(m_arrow.transform.position.x, m_arrow.transform.position.y, 0);
            // Moves the sprite down by 250 times its world y scale, so the offset scales with the
            // UI. The container's -90 degree rotation on the next line then turns this offset
            // around the container's pivot.
            m_arrowSprite.transform.position -= new Vector3(0, 250 * m_arrowSprite.transform.lossyScale.y, 0);
            m_arrowSpriteContainer.transform.eulerAngles = new Vector3(m_arrowSpriteContainer.transform.eulerAngles.x, m_arrowSpriteContainer.transform.eulerAngles.y, -90);
            // Stays disabled until a step positions the arrow. Util.FtueArrowBounce below starts
            // the bounce on the sprite once, at creation.
            Util.DisableGameObject(m_arrow);

            Util.FtueArrowBounce(m_arrowSprite);
        }

        if (startNextStep)
        {
            NextStep();
        }
    }


    #endregion


    #region Next Step logic

    /// <summary>
    /// During a persistence error the request is dropped rather than deferred, so the event that
    /// asked to advance is lost.
    /// </summary>
    private void NextStep()
    {
        // don't allow rails to jump to the next step if we are in the
        // middle of persistence error, since this usually involves
        // re-downloading of user data and resyncing all the rails.
        if( GlobalVars.inPersistenceError )
            return;

        StartCoroutine(_NextStep());
    }

    /// <summary>
    /// An advance is split into three parts: wait for end of frame, end the current step, then
    /// start the next step or shut the rail down.
    /// </summary>
    private IEnumerator _NextStep()
    {
        if (m_isNextStepQueued)
            yield break;

        m_isNextStepQueued = true;
        // Waiting lets every trigger in the same frame, such as a tap that matches several
        // branches, fold into a single advance.
        yield return new WaitForEndOfFrame();
        m_isNextStepQueued = false;

        if (m_currentStep != null)
        {
            EndStep(m_currentStep);

            // Advances only when the current step is not the last one and is not tagged end_rails.
            // For example, with 5 steps and the current step at index 4, the else branch ends the
            // rail.
            if (m_currentSteps.IndexOf(m_currentStep) < m_currentSteps.Count - 1 && !m_currentStep.config.tags.Contains(TagEnum.end_rails))
            {
                m_previousStep = m_currentStep;
                m_currentStep = m_currentSteps[m_currentSteps.IndexOf(m_currentStep) + 1];
                StartStep(m_currentStep);
            }
            else
            {
                // Ending a rail here does not touch the persisted attribs. Those change only
                // through checkpoint, save_position and erase_position steps.
                m_enabled = false;
                m_currentStep = null;
                m_railId = null;
                if (m_arrow != null)
                {
                    Util.FadeOutArrow(m_arrow);
                    m_arrow.transform.localPosition = new Vector3(0, 0, m_arrow.transform.localPosition.z);
                }
            }
        }
        else if (m_railId != null)
        {
            m_currentStep = m_currentSteps[0];
            StartStep(m_currentStep);
        }
    }

    public RailStep CurrentStep()
    {
        return m_currentStep;
    }

    /// <summary>
    /// Replays the UI-visibility tags of the persisted rail from step 0 up to the saved
    /// "rail_child" index, so anchors, add buttons and the LAYP window match the saved progress.
    /// The counter rises before the break test. With rail_child "2", steps 0, 1 and 2 are applied
    /// and the loop breaks when iter reaches 3. With "-1", or when parsing fails and leaves 0, only
    /// step 0 is applied.
    /// </summary>
    private void FTUEHideUILogic()
    {
        if (Main.GetInstance().pm.attribs.attribs.ContainsKey("rail") && Main.GetInstance().pm.attribs.attribs["rail"] != null && m_needsUpdating) //We need to not check the steps until we quit out of the button processing phase (from clicking rail_start, 90% sure is the right phrase). Hence the m_needsUpdating. Not elegant, but works.
        {
            m_needsUpdating = false;
            string currentRailKey = Main.GetInstance().pm.attribs.attribs["rail"];
            int maxSteps = 0;
            // TryParse leaves maxSteps at 0 when the stored text is not an integer.
            int.TryParse(Main.GetInstance().pm.attribs.attribs["rail_child"], out maxSteps); //Useful for knowing when the FTUE is complete because the last step is persisted immediately.
            int iter = 0;

            //For some reason m_currentSteps is null at this point. That could cause bugs in the future, but for right now, we'll just do some simple rail step processing.
            foreach (RailStepConfig stepConfig in RailConfig.GetRailConfig(currentRailKey).railSteps)
            {
                RailStep railStep = new RailStep(stepConfig); //Unlikely, but there could be some GC overhead we can crunch someday.
                if (railStep.config.tags.Contains(TagEnum.hide_bottom_ui_anchors))
                {
                    WinMgr.GetInstance().HideBottomRightAndLeftAnchors();
                    WinMgr.GetInstance().HideLAYPWin();
                }
                if (railStep.config.tags.Contains(TagEnum.disable_add_buttons))
                {
                    WinMgr.GetInstance().ShowAddButtons = false;
                }
                // Tags are tested in this order, so in the replay a step carrying both add-button
                // tags ends with the buttons shown, and a later step overrides an earlier one.
                if (railStep.config.tags.Contains(TagEnum.enable_add_buttons)) 
                {
                    WinMgr.GetInstance().ShowAddButtons = true;
                }
                if (railStep.config.tags.Contains(TagEnum.show_bottom_left_ui_anchor))
                {
                    WinMgr.GetInstance().ShowBottomLeftAnchor();
                }
                if (railStep.config.tags.Contains(TagEnum.show_bottom_right_ui_anchor))
                {
                    WinMgr.GetInstance().ShowBottomRightAnchor();
                }
                if (railStep.config.tags.Contains(TagEnum.show_layp_win))
                {
                    WinMgr.GetInstance().ShowLAYPWin();
                }
                iter++;

                if (iter > maxSteps)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Applies every effect of a newly current step, in a fixed order of independent tag tests, so
    /// one step can combine many effects. Some branches return early and skip everything after
    /// them. Others call NextStep without returning: the rest of this method still runs, and the
    /// advance happens at end of frame.
    /// </summary>
    public void StartStep(RailStep step)
    {
        m_enabled = true;

        // default to allowing persistence this step - only steps that are interactive disable it
        persistenceEnabledThisStep = true;

        WinMgr.GetInstance().HideInfoWin(); // hide troop/building info window in case if was prematurely displayed by something else.
        // Runs at every step start, but its body only acts the first time (see m_needsUpdating).
        FTUEHideUILogic();

        // With no barracks, EndStep's matching branch starts the "barracks" rail. Returning here
        // keeps the rest of this step's tags from being applied to a rail that has just been
        // replaced.
        if (step.config.tags.Contains(TagEnum.ftue_barracks_check))
        {
            if (Main.GetInstance().tagQuery.Get(TagEnum.barracks).Count < 1)
            {
                // we need a barracks so start the barracks rail
                EndStep(step);
                return;
            }
        }

        // When a barracks already exists, EndStep selects it and starts the "train" rail, so this
        // step's remaining effects are skipped.
        if (step.config.tags.Contains(TagEnum.ftue_has_barracks_train_check))
        {
            if (Main.GetInstance().tagQuery.Get(TagEnum.barracks).Count > 0)
            {
                //We have a barracks, skip this step.
                EndStep(step);
                return;
            }
        }



        // Stores the index of m_currentStep, so a resume restarts this same step rather than the
        // one after it.
        if (step.config.tags.Contains(TagEnum.save_position))
        {
            SavePosition();
        }

        if (step.config.tags.Contains(TagEnum.erase_position))
        {
            ErasePosition();
        }

        // The advance is only queued. All later effects of this step still run this frame before
        // the next step starts.
        if (step.config.tags.Contains(TagEnum.advance_immediately))
        {
            NextStep();
        }

        // Must come after the default set to true at the top of the method, which it overrides for
        // this step only.
        if (step.config.tags.Contains(TagEnum.persistence_disabled_this_step))
        {
            persistenceEnabledThisStep = false;
        }

        if (step.config.tags.Contains(TagEnum.on_ftue_battle_complete))
        {
            foreach (EntityController troopcampController in Main.GetInstance().tagQuery.Get(TagEnum.troop_camp))
            {
                troopcampController.RemoveAllTroops();
            }
        }

        // CAMERA_POSITION must be exactly "X,Y". For example, "12.5,-3" pans the camera by (12.5 -
        // camera x, -3 - camera y). "1,2,3" fails on its third part, logs the error and does not
        // pan.
        if (step.config.tags.Contains(TagEnum.camera_position))
        {
            string camPos = m_currentStep.config.GetAttribValue("CAMERA_POSITION");
            if (String.IsNullOrEmpty(camPos))
            {
                Debug.LogError(String.Format("CAMERA_POSITION ({0})is not formatted properly", m_currentStep.config.GetAttribValue("CAMERA_POSITION")));
            }
            else
            {
                int iter = 0;
                float xCoord = 0;
                float yCoord = 0;
                bool successfulParse = true;

                // iter counts every component. Any part past the second, or any part that does not
                // parse as a float, marks the whole value as invalid.
                foreach (string component in camPos.Split(new char[] { ',' }))
                {
                    float currentPos;
                    if (iter < 2 && float.TryParse(component, out currentPos))
                    {
                        if (iter == 0) {
                            xCoord = currentPos;
                        } else if (iter == 1) {
                            yCoord = currentPos;
                        }
                    } else {
                        successfulParse = false;
                        Debug.LogError(String.Format("CAMERA_POSITION ({0})is not formatted properly,  Must be \"X,Y\"", m_currentStep.config.GetAttribValue("CAMERA_POSITION")));
                    }

                    iter++;
                }

                if (successfulParse) {
                    Vector2 currentCamPosition = new Vector2(Camera.main.transform.position.x, Camera.main.transform.position.y);
                    Vector2 desiredCamPosition = new Vector2(xCoord, yCoord);
                    // Pan takes an offset rather than a target, hence the subtraction from the
                    // current camera position.
                    Main.GetInstance().GetCameraInputHandler().Pan(desiredCamPosition - currentCamPosition);
                }
            }
        }

        if (step.config.tags.Contains(TagEnum.camera_orthographic_size))
        {
            // float.Parse throws on a missing or malformed value. The catch logs it and leaves the
            // orthographic size unchanged.
            try
            {
                CameraHelper.OrthographicSize = float.Parse(m_currentStep.config.GetAttribValue("CAMERA_ORTHOGRAPHIC_SIZE"));
            }
            catch
            {
                Debug.LogError(String.Format("CAMERA_ORTHOGRAPHIC_SIZE ({0})is not a float", m_currentStep.config.GetAttribValue("CAMERA_ORTHOGRAPHIC_SIZE")));
            }
        }




        // A step with neither ui nor arrow hides any arrow left over from the previous step.
        if (!step.config.tags.Contains(TagEnum.ui) && !step.config.tags.Contains(TagEnum.arrow))
        {
            if (m_arrow != null)
            {
                Util.FadeOutArrow(m_arrow);
                m_arrow.transform.localPosition = new Vector3(0, 0, m_arrow.transform.localPosition.z);
            }
        }

        // Auto-skips a click on the market button when the market is already open, because that
        // click could not happen. Returning skips every effect listed after this point.
        if (step.config.tags.Contains(TagEnum.ui) && step.config.tags.Contains(TagEnum.click) && m_currentStep.config.GetAttribValue("HUD_BUTTON") == "MarketButton" && WinMgr.GetInstance().marketWin.gameObject.activeSelf)
        {
            NextStep();
            return;
        }

        // Same auto-skip for the leaderboard button when the leaderboard window is already open.
        if (step.config.tags.Contains(TagEnum.ui) && step.config.tags.Contains(TagEnum.click) && m_currentStep.config.GetAttribValue("HUD_BUTTON") == "LeaderboardButton" && WinMgr.GetInstance().leaderboardWin.gameObject.activeSelf)
        {
            NextStep();
            return;
        }

        // A claim-button step is skipped when QuestMgr reports there is nothing to claim.
        if (step.config.tags.Contains(TagEnum.ui) && step.config.tags.Contains(TagEnum.click) && m_currentStep.config.GetAttribValue("CLAIM_BUTTON") == "CLAIM_BUTTON" && !QuestMgr.instance.CanClaimReward())
        {
            NextStep() ;
            return ;
        }

        // If the world object the step wants tapped is already selected, no tap will come. The
        // step passes that entity to the action window and advances.
        if (step.config.tags.Contains(TagEnum.world) && step.config.tags.Contains(TagEnum.click))
        {
            string objectName = step.GetGameObjectName();
            TagEnum objectTag = Tag.GetTagFromString(objectName);
            if (GameInputArbitrator.currentlySelectedObject != null && GameInputArbitrator.currentlySelectedObject.GetTagComponent().HasTag(objectTag))
            {
				ActionWinController.GetInstance().SetEntity(GameInputArbitrator.currentlySelectedObject) ;
                NextStep();
                return;
            }
        }

        // DELAY_AMOUNT is parsed with float.Parse, which throws if the value is missing. With
        // "1.5", the rail advances 1.5 seconds later.
        if (step.config.tags.Contains(TagEnum.delay))
        {
            float floatDelay = float.Parse(step.config.GetAttribValue("DELAY_AMOUNT"));
            Util.WaitSeconds(floatDelay, () =>
            {
                NextStep();
            });
        }

        // Selects only the first entity that has the tag, and does nothing if none exists.
        if (step.config.tags.Contains(TagEnum.force_select))
        {
            TagEnum objectTag = Tag.GetTagFromString(step.config.GetAttribValue("FORCE_SELECT_OBJECT"));
            IList<EntityController> entities = Main.GetInstance().tagQuery.Get(objectTag);
            if (entities.Count > 0)
            {
                Main.GetInstance().inputHandler.DoSelect(entities[0], false);
            }
        }

        if (step.config.tags.Contains(TagEnum.enable_base_squeeze))
        {
            ItemPurchaser.baseSqueezeEnabled = true;
        }
        if (step.config.tags.Contains(TagEnum.disable_base_squeeze))
        {
            ItemPurchaser.baseSqueezeEnabled = false;
        }

        if (step.config.tags.Contains(TagEnum.start_quest))
        {
            QuestMgr.instance.Start();
        }

        // Unlike the replay in FTUEHideUILogic, disable is tested last here, so a step carrying
        // both tags leaves the add buttons hidden.
        if (step.config.tags.Contains(TagEnum.enable_add_buttons))
        {
            WinMgr.GetInstance().ShowAddButtons = true;
        }
        if (step.config.tags.Contains(TagEnum.disable_add_buttons))
        {
            WinMgr.GetInstance().ShowAddButtons = false;
        }
        if (step.config.tags.Contains(TagEnum.refresh_gatherables))
        {
            foreach (EntityController entityController in Main.GetInstance().tagQuery.Get(TagEnum.gatherable))
            {
                entityController.ForceToBeReady();
            }
        }
        if (step.config.tags.Contains(TagEnum.clear_selection))
        {
            Main.GetInstance().GameInput.DoUnselect(false);
        }
        // EndStep's start_new_rail branch calls Go with RAIL_ID. That replaces the step list and
        // queues step 0 of the new rail. The tests below still run against this old step.
        if (step.config.tags.Contains(TagEnum.start_new_rail))
        {
            EndStep(step);
        }

        if(step.config.tags.Contains(TagEnum.play_sequence))
        {
            // The rail waits in this step until OnFinishSequence is called.
            HomeAttackSequence seq = new HomeAttackSequence();
            Main.GetInstance().StartSequence(seq);
        }

        // The three anchor tags apply their change and then advance on their own. show_layp_win
        // below does not advance.
        if (step.config.tags.Contains(TagEnum.hide_bottom_ui_anchors))
        {
            WinMgr.GetInstance().HideBottomRightAndLeftAnchors();
            WinMgr.GetInstance().HideLAYPWin();
            NextStep();
        }
        if (step.config.tags.Contains(TagEnum.show_bottom_right_ui_anchor))
        {
            WinMgr.GetInstance().ShowBottomRightAnchor();
            NextStep();
        }
        if (step.config.tags.Contains(TagEnum.show_bottom_left_ui_anchor))
        {
            WinMgr.GetInstance().ShowBottomLeftAnchor();
            NextStep();
        }
        if (step.config.tags.Contains(TagEnum.show_layp_win))
        {
            WinMgr.GetInstance().ShowLAYPWin();
        }
        if (step.config.tags.Contains(TagEnum.show_hud_buttons))
        {
            WinMgr.GetInstance().ShowLeaderboardButton();
            WinMgr.GetInstance().ShowSettingsButton();
            WinMgr.GetInstance().ShowInventoryButton();
            WinMgr.GetInstance().ShowMessagesButton();
        }
        if (step.config.tags.Contains(TagEnum.show_ftuedroptroops))
        {
            WinMgr.GetInstance().ShowFTUEDropTroops();
        }

        if (step.config.tags.Contains(TagEnum.lock_camera))
        {
            Util.LockCamera();
        }
        if (step.config.tags.Contains(TagEnum.unlock_camera))
        {
            Util.UnlockCamera();
        }
        // ZOOM_LEVEL is parsed only when an entity with FOCUS_OBJECT's tag exists, and the camera
        // then looks at the first one.
        if (step.config.tags.Contains(TagEnum.focus_and_zoom_on_object))
        {
            TagEnum objectTag = Tag.GetTagFromString(step.config.GetAttribValue("FOCUS_OBJECT"));
            IList<EntityController> entities = Main.GetInstance().tagQuery.Get(objectTag);
            if (entities.Count > 0)
            {
                float zoomAmount = float.Parse(step.config.GetAttribValue("ZOOM_LEVEL"));
                Util.LookAtAndZoom(entities[0], zoomAmount);
            }
        }
        // Adds a new troop to the simulation without placing it, and does not check how many
        // already exist.
        if (step.config.tags.Contains(TagEnum.give_troop))
        {
            TagEnum objectTag = Tag.GetTagFromString(step.config.GetAttribValue("TROOP_NAME"));
            EntityController troop = GameObjectFactory.CreateEntityByConfig(objectTag, Main.GetInstance().pm);
            Main.GetInstance().AddToSimulation(troop);
        }
        // Creates the entity only when none with the tag exists, so replaying this step after a
        // resume adds no duplicate. The spot search starts from the origin, and the position is
        // marked safe for persistence before insertion.
        if (step.config.tags.Contains(TagEnum.create_object))
        {
            IList<EntityController> existingEntities = Main.GetInstance().tagQuery.Get(Tag.GetTagFromString(step.config.GetAttribValue("CREATE_NAME")));
            if (existingEntities.Count == 0)
            {
                TagEnum objectTag = Tag.GetTagFromString(step.config.GetAttribValue("CREATE_NAME"));
                EntityController entity = GameObjectFactory.CreateEntityByConfig(objectTag, Main.GetInstance().pm);
                Vector3 position;
                Util.FindCanPlaceSpot(entity, out position, Vector3.zero);
                entity.ForcePosition(position);
                entity.display.FadeIn();
                entity.isobody.MarkPositionSafeForPersistence();
                Main.GetInstance().AddToSimulation(entity);
                Main.GetInstance().InsertEntity(entity);
            }
        }
        // The analytics event receives the totals from before the resource is added.
        if (step.config.tags.Contains(TagEnum.give_resource))
        {
            TagEnum objectTag = Tag.GetTagFromString(step.config.GetAttribValue("RESOURCE_NAME"));
            int amount = Convert.ToInt32(step.config.GetAttribValue("AMOUNT"));
            int statValue = Main.GetInstance().pm.GetTotalStat(objectTag);
			int statMax = Main.GetInstance().pm.GetTotalMaxStat(objectTag) ;
			
			Analytics.Platform.EarnEvent( "step", "ftue", string.Empty, 
				objectTag, amount, amount, 
				0, 0, "ftue", 
				0, 0,
				1, 
				statValue, statMax ) ;
			
            Main.GetInstance().pm.SimAdd(objectTag, amount);
        }
        // Frees up only the shortfall. For example, with CITIZENS 3 and 1 free citizen,
        // citizensNeeded is 2, and GetCostToFreeUpWorkers chooses which buildings get a free
        // buy-through.
        if (step.config.tags.Contains(TagEnum.ensure_free_citizens))
        {
            int desiredCitizens = step.config.GetAttribInt("CITIZENS");
            int freeCitizens = Main.GetInstance().citizenManager.GetNumCitizensAvailable();
            CitizenManager citizenManager = Main.GetInstance().citizenManager;
            int citizensNeeded = desiredCitizens - freeCitizens;
            if (citizensNeeded > 0)
            {
                List<EntityController> toWaitBuildings;
                citizenManager.GetCostToFreeUpWorkers(citizensNeeded, out toWaitBuildings);
                foreach (EntityController current in toWaitBuildings)
                {
                    current.DoFreeBuyThrough();
                }
            }
        }
        // Tops a resource up to a floor. With AMOUNT 500 and a total of 320, amountForPlayer is
        // -180, so 180 is added and reported. With 600 on hand nothing is added. The market slots
        // are refreshed in both cases.
        if (step.config.tags.Contains(TagEnum.resource_minimum))
        {
            TagEnum objectTag = Tag.GetTagFromString(step.config.GetAttribValue("RESOURCE_NAME"));
            int amount = step.config.GetAttribInt("AMOUNT");
            int statValue = Main.GetInstance().pm.GetTotalStat(objectTag);
			int statMax = Main.GetInstance().pm.GetTotalMaxStat(objectTag) ;
			
            int amountForPlayer = statValue - amount;
            if(amountForPlayer < 0)
            {
                Main.GetInstance().pm.SimAdd(objectTag, -(amountForPlayer));
				Analytics.Platform.EarnEvent( "step", "ftue", string.Empty, 
					objectTag, -(amountForPlayer), -(amountForPlayer), 
					0, 0, string.Empty, 
					0, 0,
					1, 
					statValue, statMax ) ;
            }
            WinMgr.GetInstance().RefreshMarketSlots();
        }

        // GatherTroops runs before GetTroopCount. With AMOUNT 5 and 2 troops counted, 3 are added
        // through the barracks. Without a barracks, none are added.
        if (step.config.tags.Contains(TagEnum.ensure_troops))
        {
            TagEnum troopName = Tag.GetTagFromString( step.config.GetAttribValue("TROOP_NAME") );
			int amount = step.config.GetAttribInt("AMOUNT");
			Main.GetInstance().troopMgr.GatherTroops() ;
			int troopCount = Main.GetInstance().troopMgr.GetTroopCount(troopName);
			int amountToAdd = amount - troopCount;

			EntityController barracks = Main.GetInstance().tagQuery.GetOne(TagEnum.barracks);
			if ( barracks != null && amountToAdd > 0 )
			{
				for ( int index = 0; index < amountToAdd; ++index )
				{
					Util.AddTroopToSimulation(barracks, troopName, TroopCampHelper.MethodToFormation.SNAP, true, null);
				}
			}
        }

        // Locks selection onto the first entity with LOCK_OBJECT's tag, unless the current
        // selection already has that tag.
        if (step.config.tags.Contains(TagEnum.lock_selection))
        {
            TagEnum lockTag = Tag.GetTagFromString(step.config.GetAttribValue("LOCK_OBJECT"));
            if (GameInputArbitrator.currentlySelectedObject == null || !GameInputArbitrator.currentlySelectedObject.GetTagComponent().HasTag(lockTag))
            {
                IList<EntityController> existingEntities = Main.GetInstance().tagQuery.Get(lockTag);
                if (existingEntities.Count > 0)
                {
                    EntityController entity = existingEntities[0];
                    Main.GetInstance().GameInput.FTUELockSelection(entity);
                }
            }
        }
        if (step.config.tags.Contains(TagEnum.unlock_selection))
        {
            Main.GetInstance().GameInput.FTUEUnlockSelection();
        }
        // Spawns exactly one entity named by CREATE_NAME. The coroutine places it and moves the
        // camera to it.
        if (step.config.tags.Contains(TagEnum.create_emissary))
        {

            TagEnum troopName = Tag.GetTagFromString(step.config.GetAttribValue("CREATE_NAME"));
            int amount = 1;
            StartCoroutine(DoCreateEmissary(troopName, amount));
        }
        if (step.config.tags.Contains(TagEnum.league_boat_ftue))
        {
            StartCoroutine(DoBoatFollow());
        }
        // Walks the matches from the end. Each original gets a fresh replacement at its clamped
        // position, is deleted and removed from the simulation, and the player state is saved once
        // per replacement before the replacement is inserted.
        if (step.config.tags.Contains(TagEnum.replace_entity))
        {
            string objectNameOriginal = step.config.GetAttribValue("ORIGINAL_ENTITY_NAME");
            TagEnum entityNameReplacement = Tag.GetTagFromString(step.config.GetAttribValue("REPLACEMENT_ENTITY_NAME"));
            IList<EntityController> controllers = Main.GetInstance().tagQuery.GetByString(objectNameOriginal);
            for (int i = controllers.Count - 1; i >= 0; --i)
            {
                EntityController controller = controllers[i];
                EntityController replacement = GameObjectFactory.CreateEntityByConfig(entityNameReplacement, Main.GetInstance().pm);
                replacement.ForcePosition(Util.EntityClamp(controller, controller.isobody.position));
                Main.GetInstance().AddToSimulation(replacement);
                Main.GetInstance().DeleteGameObject(controller);
                Main.GetInstance().RemoveFromSimulation(controller);
                replacement.isobody.MarkPositionSafeForPersistence();
                Main.GetInstance().SavePlayerState();

                Main.GetInstance().InsertEntity(replacement);
            }
        }
        // Shows localized text with "{name}" replaced by the unescaped player name. This branch
        // parses TALKING_HEAD_TEXT_ID with int.Parse, so a missing id throws, whereas talking_head
        // maps an empty id to -1.
        if (step.config.tags.Contains(TagEnum.replace_name))
        {
			bool flip = false;
			if ( m_lastTalkingHeadWasFlipped )
			{
				m_lastTalkingHeadWasFlipped = false;
				flip = true;
			}
            string text = LocMgr.instance.Get(step.config.GetAttribValue("TALKING_HEAD_TEXT"), int.Parse(step.config.GetAttribValue("TALKING_HEAD_TEXT_ID")));
            text = text.Replace("{name}", Util.UnicodeUnEscape(Main.GetInstance().pm.id.name));
			if ( step.config.tags.Contains(TagEnum.genghis_talking) )
				WinMgr.GetInstance().genghisTalkingHeadsWin.Show(text, flip);
			else
				WinMgr.GetInstance().talkingHeadsWin.Show(text, flip);
        }
        if (step.config.tags.Contains(TagEnum.talking_head))
        {
			bool flip = false;
			if ( m_lastTalkingHeadWasFlipped )
			{
				m_lastTalkingHeadWasFlipped = false;
				flip = true;
			}
			string talkingHeadTextId = step.config.GetAttribValue("TALKING_HEAD_TEXT_ID");
			int talkingHeadTextIdValue = string.IsNullOrEmpty(talkingHeadTextId) ? -1 : Convert.ToInt32(talkingHeadTextId);
			if ( step.config.tags.Contains(TagEnum.genghis_talking) )
				WinMgr.GetInstance().genghisTalkingHeadsWin.Show( LocMgr.instance.Get(step.config.GetAttribValue("TALKING_HEAD_TEXT"), talkingHeadTextIdValue), flip );
			else
				WinMgr.GetInstance().talkingHeadsWin.Show( LocMgr.instance.Get(step.config.GetAttribValue("TALKING_HEAD_TEXT"), talkingHeadTextIdValue), flip );
        }
        // Flips only when the flag is clear, then sets it. A second flip step in a row therefore
        // shows unflipped, and the next plain talking head shows flipped and clears the flag.
        if (step.config.tags.Contains(TagEnum.talking_head_flip))
        {
			bool flip = false;
			if ( !m_lastTalkingHeadWasFlipped )
			{
				m_lastTalkingHeadWasFlipped = true;
				flip = true;
			}
			string talkingHeadTextId = step.config.GetAttribValue("TALKING_HEAD_TEXT_ID");
			int talkingHeadTextIdValue = string.IsNullOrEmpty(talkingHeadTextId) ? -1 : Convert.ToInt32(talkingHeadTextId);
			if ( step.config.tags.Contains(TagEnum.genghis_talking) )
				WinMgr.GetInstance().genghisTalkingHeadsFlipWin.Show( LocMgr.instance.Get(step.config.GetAttribValue("TALKING_HEAD_TEXT"), talkingHeadTextIdValue), flip );
			else
				WinMgr.GetInstance().talkingHeadsFlipWin.Show( LocMgr.instance.Get(step.config.GetAttribValue("TALKING_HEAD_TEXT"), talkingHeadTextIdValue), flip );
        }

        // Resets the step's progress counter for every counted kind of step. A step is meant to
        // carry only one of these tags, because they all share CurrentAmount and DesiredAmount.
        if (step.config.tags.Contains(TagEnum.purchase) || step.config.tags.Contains(TagEnum.summon_troops) || step.config.tags.Contains(TagEnum.train_troops) || step.config.tags.Contains(TagEnum.action) || step.config.tags.Contains(TagEnum.finish_replace) || step.config.tags.Contains(TagEnum.finish_hunt) || step.config.tags.Contains(TagEnum.finish_gather) || step.config.tags.Contains(TagEnum.finish_upgrade) || step.config.tags.Contains(TagEnum.finish_clear) || step.config.tags.Contains(TagEnum.delayed_arrow))
        {
            // NOTE: Make sure these are all mutually exclusive of each other!
            step.DesiredAmount = step.config.GetAttribInt("AMOUNT");
            step.CurrentAmount = 0;
        }
        // delayed_arrow is also in the list above, so here DELAYED_TAPS replaces AMOUNT as the
        // target. With DELAYED_TAPS 3, the arrow appears on the third tap.
        if (step.config.tags.Contains(TagEnum.delayed_arrow))
        {
            step.DesiredAmount = step.config.GetAttribInt("DELAYED_TAPS");
            step.CurrentAmount = 0;
        }

        if (step.config.tags.Contains(TagEnum.pan_camera_to_selected))
        {
            if (GameInputArbitrator.currentlySelectedObject != null)
            {
                Util.CenterCameraOnIsoPosition(GameInputArbitrator.currentlySelectedObject.isobody.position, () => { });
            }
        }

        // A UI arrow step positions the shared HUD arrow. A world step hides that arrow and, if it
        // also has the arrow tag, bounces arrows on the matching entities instead.
        if (step.config.tags.Contains(TagEnum.ui) && step.config.tags.Contains(TagEnum.arrow))
        {
            StartCoroutine(step.PositionAndRotateArrow(m_arrow));
        }
        else if (step.config.tags.Contains(TagEnum.world))
        {
            // m_arrow is used without a null check here, which relies on Go having created it
            // before any step starts.
            Util.FadeOutArrow(m_arrow);
            m_arrow.transform.localPosition = new Vector3(0, 0, m_arrow.transform.localPosition.z);
            if (step.config.tags.Contains(TagEnum.arrow))
            {
                StartCoroutine(FindObjects(step.GetGameObjectName()));
            }
        }

        // TIME is added directly to Main.getTime(), so it is in that clock's units. EndStep
        // cancels the timer for buy_through steps.
        if (step.config.tags.Contains(TagEnum.buy_through))
        {
            m_forceStepTime = Main.getTime() + step.config.GetAttribInt("TIME");
            m_forceTimerSet = true;
        }
        // Shows the continue button on whichever talking-head window this step opened.
        if (step.config.tags.Contains(TagEnum.show_continue_button))
        {
            if (step.config.tags.Contains(TagEnum.talking_head) || step.config.tags.Contains(TagEnum.replace_name))
            {
				if ( step.config.tags.Contains(TagEnum.genghis_talking) )
					WinMgr.GetInstance().genghisTalkingHeadsWin.ShowContinueButton();
				else
					WinMgr.GetInstance().talkingHeadsWin.ShowContinueButton();
            }
            if (step.config.tags.Contains(TagEnum.talking_head_flip))
            {
				if ( step.config.tags.Contains(TagEnum.genghis_talking) )
					WinMgr.GetInstance().genghisTalkingHeadsFlipWin.ShowContinueButton();
				else
					WinMgr.GetInstance().talkingHeadsFlipWin.ShowContinueButton();
            }
        }
        
        if (step.config.tags.Contains(TagEnum.close_uis))
        {
            WinMgr.GetInstance().CloseUIs();
        }

        if (step.config.tags.Contains(TagEnum.barracks_scroll_lock_on))
        {
            WinMgr.GetInstance().SetBarracksScrollLock(true);
        }

        if (step.config.tags.Contains(TagEnum.barracks_scroll_lock_off))
        {
            WinMgr.GetInstance().SetBarracksScrollLock(false);
        }

        if (step.config.tags.Contains(TagEnum.market_scroll_lock_on)) {
            WinMgr.GetInstance().SetMarketScrollLock(true);
        }

        if (step.config.tags.Contains(TagEnum.market_scroll_lock_off)) {
            WinMgr.GetInstance().SetMarketScrollLock(false);
        }

        if (step.config.tags.Contains(TagEnum.show_pick_name_win)) {
            WinMgr.GetInstance().ShowPickNameWin();
        }

        if(step.config.tags.Contains(TagEnum.reset_CTW_map))
        {
            Main.GetInstance().campaignMgr.ResetCampaigns();
        }
    }


    /// <summary>
    /// Battle and window hooks below advance only when the current step waits for that event.
    /// </summary>
    public void OnPlayerAttacked()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.go_attack))
        {
            NextStep();
        }
    }

    public void OnPlayerWentHome()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.go_home))
        {
            NextStep();
        }
    }

    public void OnPickNameWinClosed()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.show_pick_name_win))
        {
            NextStep();
        }
    }


    #endregion

    #region Finding objects

    /// <summary>
    /// Polls every physics tick until some entity matches name, then bounces an arrow on each
    /// match. The counter only controls the warning: the loop keeps polling past the threshold, and
    /// logs the warning on every tick from then on. With targetFrameRate 30 the threshold is 300
    /// ticks.
    /// </summary>
    private IEnumerator FindObjects(string name)
    {
        int timeOut = Application.targetFrameRate*10;
        int timeOutCounter = 0;
        EntityController cameraCenterEntity = null;
        m_worldArrows = new List<GameObject>();

        bool didFindObjects = false;
        while (!didFindObjects)
        {
            IList<EntityController> entities = Main.GetInstance().tagQuery.GetByString(name);
            if (entities.Count > 0)
            {
                didFindObjects = true;
                foreach (EntityController tc in entities)
                {
                    GameObject arrow = Util.BounceArrowOnObject(tc);
                    m_worldArrows.Add( arrow );
                    
                    // The last matching entity becomes the one the camera centers on.
                    cameraCenterEntity = tc;
                }

                // delayed_arrow steps skip camera centering. Other steps center, then attach
                // UIFollowTarget and lock panning, and EndStep or Reset remove the follow again.
                if (cameraCenterEntity != null && !m_currentStep.config.tags.Contains(TagEnum.delayed_arrow))
                {
                    Util.CenterCameraOnIsoPosition(cameraCenterEntity.isobody.position,
                                                   () =>
                                                   {
                                                       Camera.main.gameObject.AddComponent
                                                           <UIFollowTarget>().target =
                                                           cameraCenterEntity.display.display.transform;
                                                       Util.LockCameraPan();
                                                   });
                }
                break;
            }

            timeOutCounter++;

            if (timeOutCounter >= timeOut)
            {
                Debug.LogWarning(String.Format("Can't find {0}", name));
            }
            
            yield return new WaitForFixedUpdate();
        }
    }

	/// <summary>
	/// Does all its work before its single yield. It creates the entity at the fixed position (0,
	/// 28, 0), marks that position safe for persistence, inserts the entity, then centers the
	/// camera and follows the entity.
	/// </summary>
	public IEnumerator DoCreateEmissary(TagEnum objectTag, int amount)
	{
		EntityController emissary = GameObjectFactory.CreateEntityByConfig(objectTag, Main.GetInstance().pm);
		Main.GetInstance().AddToSimulation(emissary);
        emissary.ForcePosition(new Vector3(0,28,0));
        emissary.isobody.MarkPositionSafeForPersistence();
        Main.GetInstance().InsertEntity(emissary);
        Util.CenterCameraOnIsoPosition(emissary.isobody.position, () =>
        {
            Util.CameraFollowEntity(emissary, 1.0f, () =>
            {

            });
        });
		yield return 0;
	}

	/// <summary>
	/// Waits one frame at a time, with no limit, until a leagueBoat entity exists, then centers the
	/// camera on it and follows it.
	/// </summary>
	public IEnumerator DoBoatFollow()
	{

        EntityController boat = Main.GetInstance().tagQuery.GetOne(TagEnum.leagueBoat); 
        
        while (boat == null)
        {
            
            boat = Main.GetInstance().tagQuery.GetOne(TagEnum.leagueBoat);
            yield return 0;
        }
        Util.CenterCameraOnIsoPosition(boat.isobody.position, () =>
        {
            Util.CameraFollowEntity(boat, 3.0f, () =>
            {
                
            });
        });
		yield return 0;
	}
    
    #endregion

    /// <summary>
    /// Starts an event rail after a battle win, but only while the event system is enabled, an
    /// event is active and the player meets its age requirement.
    /// </summary>
    public void CheckBattleWinFtueConditions()
    {
		if( GlobalVars.CTW_EVENTS_ENABLED && GlobalVars.CTW_EVENT_ACTIVE )
		{
			if( Main.GetInstance().campaignMgr.GetCTWEventMgr().DoesPlayerMeetAgeRequirement( Main.GetInstance().pm ) )
			{
				TagEnum currentEventId = Main.GetInstance().campaignMgr.GetCTWEventMgr().GetCurrentCTWEventID() ;

				DoBattleWinFtue( currentEventId );
			}
		}
    }

    /// <summary>
    /// Only mongol_invasion has a rail. Its rail id is the enum member's name, and the rail starts
    /// only while STAT_mongol_invasion_ftue_finished is 0 or below. EndStep raises that stat when a
    /// step tagged mongol_invasion_ftue_finished ends.
    /// </summary>
    private void DoBattleWinFtue(TagEnum eventId)
    {
        switch (eventId)
        {
            case TagEnum.mongol_invasion:
                int mongol_finished = Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_mongol_invasion_ftue_finished);
                if (mongol_finished <= 0)
                {
                    string tagString = Convert.ToString(eventId);
                    Go(tagString);
                }
                break;
            default:
                break;

        }
    }

    /// <summary>
    /// Undoes the step's UI, then runs its exit transitions: a checkpoint save, the start of
    /// another rail, a barracks or train rail, and milestone stats. _NextStep calls it before
    /// moving on, so m_currentStep still points at this step while it runs.
    /// </summary>
    public void EndStep(RailStep step)
    {
        if (step.config.tags.Contains(TagEnum.buy_through))
        {
            m_forceTimerSet = false;
        }
        if (step.config.tags.Contains(TagEnum.talking_head) || step.config.tags.Contains(TagEnum.replace_name))
        {
			if ( step.config.tags.Contains(TagEnum.genghis_talking) )
				WinMgr.GetInstance().genghisTalkingHeadsWin.Hide();
			else
				WinMgr.GetInstance().talkingHeadsWin.Hide();
				
            if (step.config.tags.Contains(TagEnum.show_continue_button))
            {
				if ( step.config.tags.Contains(TagEnum.genghis_talking) )
					WinMgr.GetInstance().genghisTalkingHeadsWin.HideContinueButton();
				else
					WinMgr.GetInstance().talkingHeadsWin.HideContinueButton();
            }
        }
        if (step.config.tags.Contains(TagEnum.talking_head_flip))
        {
			if ( step.config.tags.Contains(TagEnum.genghis_talking) )
				WinMgr.GetInstance().genghisTalkingHeadsFlipWin.Hide();
			else
				WinMgr.GetInstance().talkingHeadsFlipWin.Hide();
				
            if (step.config.tags.Contains(TagEnum.show_continue_button))
            {
				if ( step.config.tags.Contains(TagEnum.genghis_talking) )
					WinMgr.GetInstance().genghisTalkingHeadsFlipWin.HideContinueButton();
				else
					WinMgr.GetInstance().talkingHeadsFlipWin.HideContinueButton();
            }
        }

        

        // Drops any camera follow regardless of the step's tags, and unlocks panning along with
        // it.
        if (Camera.main.gameObject.GetComponent<UIFollowTarget>())
        {
            Destroy(Camera.main.gameObject.GetComponent<UIFollowTarget>());
            Util.UnlockCameraPan();
        }

        if (step.config.tags.Contains(TagEnum.show_ftuedroptroops))
        {
            WinMgr.GetInstance().HideFTUEDropTroops();
        }

        if (step.config.tags.Contains(TagEnum.world) && step.config.tags.Contains(TagEnum.arrow))
        {
            if (m_worldArrows != null)
            {
                foreach (GameObject go in m_worldArrows)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
        }
        if (step.config.tags.Contains(TagEnum.world) && step.config.tags.Contains(TagEnum.delayed_arrow))
        {
            if (m_worldArrows != null)
            {
                foreach (GameObject go in m_worldArrows)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
        }

        // The coroutine writes the attribs right away, while m_currentStep is still this step.
        // Only the save waits for the next physics tick.
        if (step.config.tags.Contains(TagEnum.checkpoint))
        {
            StartCoroutine(OnCheckpointPassed());
        }

        if (step.config.tags.Contains(TagEnum.start_new_rail))
        {
            Go(step.config.GetAttribValue("RAIL_ID"));
        }

        // Counterpart to the StartStep check: with no barracks, it opens the defenses market
        // category and starts the "barracks" rail.
        if (step.config.tags.Contains(TagEnum.ftue_barracks_check))
        {
            if (Main.GetInstance().tagQuery.Get(TagEnum.barracks).Count < 1)
            {
                // Continue to barracks path
                WinMgr.GetInstance().SetMarketCategory("defenses");
                Go("barracks");
            }
        }

        // Selects the existing barracks before starting the "train" rail. With no barracks,
        // nothing happens.
        if (step.config.tags.Contains(TagEnum.ftue_has_barracks_train_check))
        {
            //step through to the train step logic.
            EntityController barracks = Main.GetInstance().tagQuery.GetOne(TagEnum.barracks); 

            if (barracks != null)
            {
                Main.GetInstance().inputHandler.DoSelect(barracks, false);
                Go("train");
            }
        }

        string ftueMilestone = step.config.GetAttribValue("FTUE_MILESTONE");
        if (!String.IsNullOrEmpty(ftueMilestone))
        {
			Analytics.Platform.FTUEEvent( ftueMilestone ) ;
        }

        // m_arrow is used without a null check, as in the world branch of StartStep.
        if (step.config.tags.Contains(TagEnum.end_rails))
        {
            Util.FadeOutArrow(m_arrow);
            m_arrow.transform.localPosition = new Vector3(0, 0, m_arrow.transform.localPosition.z);
        }

		// Marks the initial sequence as finished. If the asset bundles are not yet in sync, a
		// message is sent and the code waits for the bundles.
		if (step.config.tags.Contains(TagEnum.initial_ftue_finished))
		{
            Main.GetInstance().pm.SimAdd(TagEnum.STAT_FTUE_INITIAL_FINISHED, 1);
			if (AssetBundleCache.OutOfSync)
			{
			    Analytics.GetEvent<DialogEvent>( null ).GlobalMessage( "finish_asset_load_screen", "", 0 ) ;
                AssetBundleDownloader.WaitForBundlesToSync();
			}
            else
            {
                DBG.Log("Finished the FTUE and asset bundles are finished, too!");
            }
		}

        if (step.config.tags.Contains(TagEnum.mongol_invasion_ftue_finished))
        {
            Main.GetInstance().pm.SimAdd(TagEnum.STAT_mongol_invasion_ftue_finished, 1);
            Main.GetInstance().SavePlayerModel();
        }

        if (step.config.tags.Contains(TagEnum.omniata_next_action))
        {
            omniataNextAction = true;
        }

        // REGISTER_NOTIFICATIONS_DELAY is in milliseconds and its absolute value is used. For
        // example, 2500 or -2500 registers after 2.5 seconds and counts one prompt in
        // STAT_PUSH_NOTIFY_PROMPT.
        if (step.config.tags.Contains(TagEnum.register_push_notifications))
        {
            float notificationDelayMs = Mathf.Abs(step.config.GetAttribInt("REGISTER_NOTIFICATIONS_DELAY"));
            float notificationDelaySec = (notificationDelayMs / 1000.0f);
            Util.WaitSeconds(notificationDelaySec, () =>
            {
                NativeServices.RegisterRemoteNotifications();
                Main.GetInstance().pm.SimAdd(TagEnum.STAT_PUSH_NOTIFY_PROMPT, 1);
            });
        }

        // last step of rail so play any sound we want
        if (step.config.tags.Contains(TagEnum.show_continue_button))
        {
            AudioMgr.Play(TagEnum.ftue_counselor_pop_up);
        }
    }

    #region Saving position

    /// <summary>
    /// Saves at once, so a resume restarts the current step. Unlike checkpoints, it does not move
    /// on to the next step.
    /// </summary>
    private void SavePosition()
    {
        Dictionary<string, string> attributes = Main.GetInstance().pm.attribs.attribs;
        attributes["rail_child"] = m_currentSteps.IndexOf(m_currentStep).ToString();
        attributes["rail"] = m_railId;

        Main.GetInstance().SavePlayerModel();
    }

    /// <summary>
    /// Either "-1" or a null rail makes LoadObject skip resuming, and this writes both.
    /// </summary>
    private void ErasePosition()
    {

        Dictionary<string, string> attributes = Main.GetInstance().pm.attribs.attribs;
        attributes["rail_child"] = "-1";
        attributes["rail"] = null;
        Main.GetInstance().SavePlayerModel();

    }

    /// <summary>
    /// Points the saved position at where play should continue after this step. An end_rails step
    /// clears it. A step that is not last saves the next index, for example index 2 of 6 saves "3".
    /// A last step tagged start_new_rail saves index 0 of RAIL_ID. A last step with none of these
    /// leaves the attribs unchanged, and they are still saved.
    /// </summary>
    private IEnumerator OnCheckpointPassed()
    {
        Dictionary<string, string> attributes = Main.GetInstance().pm.attribs.attribs;
        if (m_currentStep.config.tags.Contains(TagEnum.end_rails))
        {
            attributes["rail_child"] = "-1";
            attributes["rail"] = null;
        }
        else if (m_currentSteps.IndexOf(m_currentStep) < m_currentSteps.Count - 1)
        {
            attributes["rail_child"] = (m_currentSteps.IndexOf(m_currentStep) + 1).ToString();
            attributes["rail"] = m_railId;
        }
        else if (m_currentStep.config.tags.Contains(TagEnum.start_new_rail))
        {
            attributes["rail_child"] = "0";
            attributes["rail"] = m_currentStep.config.GetAttribValue("RAIL_ID");
        }
        // The save waits one physics tick, then persistence is forced on so the flushes go through
        // even inside a step that disabled it, and the earlier value is restored afterwards.
        yield return new WaitForFixedUpdate();

        bool previousValue = persistenceEnabledThisStep;
        persistenceEnabledThisStep = true;

        Main.GetInstance().SavePlayerModel();
        Main.GetInstance().FlushPersistenceQueues();
        Main.GetInstance().GetServer().FlushBatch(ServerNXMREST.BatchType.NONE);

        persistenceEnabledThisStep = previousValue;
    }

    /// <summary>
    /// Resumes a persisted rail only at the peaceful home. It needs both keys, a non-empty rail id
    /// and an index other than -1. The rail is loaded without advancing, and the saved step starts
    /// directly.
    /// </summary>
    public void LoadObject()
    {
		if( !Main.GetInstance().IsAtPeacefulHome() )
		{
			return;
		}
	
        Dictionary<string, string> attributes = Main.GetInstance().pm.attribs.attribs;
        if (attributes.ContainsKey("rail") && attributes.ContainsKey("rail_child"))
        {
            string openRailKey = attributes["rail"];
            int openRailChild = int.Parse(attributes["rail_child"]);
            if (!String.IsNullOrEmpty(openRailKey) && openRailChild != -1)
            {
                DBG.Log(String.Format("Resuming rail {0} at position {1}.", new object[] { openRailKey, openRailChild }));
                Go(openRailKey, false);
                m_currentStep = m_currentSteps[openRailChild];
                // Previous and current step are the same object on resume.
                m_previousStep = m_currentStep;
                StartStep(m_currentStep);
            }
        }

        
    }

    #endregion

    #region access methods

    /// <summary>
    /// This and the query methods below return true only when a current step exists and carries the
    /// named tag.
    /// </summary>
    public bool AllowFreeUnderFive()
    {
        if (m_currentStep != null)
        {
            if (m_currentStep.config.tags.Contains(TagEnum.allow_free_under_five))
            {
                return true;
            }
        }
        return false;
    }

    #endregion


    /// <summary>
    /// Handles a tap on a world entity. A world click step matches by exact name or by tag string,
    /// click_anywhere accepts any tap, and a delayed arrow step counts taps. If several branches
    /// call NextStep in one frame, they fold into one advance.
    /// </summary>
    public void OnGameObjectTap(EntityController go)
    {
        if (!m_enabled)
            return;
        if (m_currentStep == null)
            return;
        if (m_currentStep.config.tags.Contains(TagEnum.world) && m_currentStep.config.tags.Contains(TagEnum.click))
        {
            if (m_currentStep.GetGameObjectName() == go.name || go.GetTagComponent().HasTagByString(m_currentStep.GetGameObjectName()))
            {
                NextStep();
            }
        }
        if (m_currentStep.config.tags.Contains(TagEnum.click_anywhere))
        {
            NextStep();
        }
        if (m_currentStep.config.tags.Contains(TagEnum.delayed_arrow))
        {
            // With DesiredAmount 3, the third tap reveals the arrow. DelayedArrowSeen keeps later
            // taps from placing it again or starting another search.
            if (++m_currentStep.CurrentAmount >= m_currentStep.DesiredAmount && !m_currentStep.DelayedArrowSeen)
            {
                m_currentStep.DelayedArrowSeen = true;
                if (m_currentStep.config.tags.Contains(TagEnum.ui))
                {
                    StartCoroutine(m_currentStep.PositionAndRotateArrow(m_arrow));
                }
                else if (m_currentStep.config.tags.Contains(TagEnum.world))
                {
                    Util.FadeOutArrow(m_arrow);
                    m_arrow.transform.localPosition = new Vector3(0, 0, m_arrow.transform.localPosition.z);
                    StartCoroutine(FindObjects(m_currentStep.GetGameObjectName()));
                }
            }
        }
    }

    /// <summary>
    /// allow_freedom clears the selection on terrain taps, and click_anywhere counts a terrain tap
    /// as progress.
    /// </summary>
    public void OnTerrainTap()
    {
        if (!m_enabled)
            return;
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.allow_freedom))
        {
            Main.GetInstance().GameInput.DoUnselect(false);
        }
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.click_anywhere))
        {
            NextStep();
        }
    }

    /// <summary>
    /// Counts summons of the step's troop, or of any troop when the step names the generic troop
    /// tag. Surplus from the previous summon step of the same troop carries over. For example, if
    /// the previous step wanted 5 and got 7, a current step wanting 3 advances after a single
    /// summon (1 + 2 = 3).
    /// </summary>
    public void OnSummonTroops(TagEnum troopName, int amount)
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.summon_troops))
        {
            if (troopName == m_currentStep.GetGameObjectTag() || m_currentStep.GetGameObjectTag() == TagEnum.troop)
            {
                m_currentStep.CurrentAmount += amount;

                // account for overflow in async environment where we add to
                // DesiredAmount when a new step starts.
                int totalTroops = m_currentStep.CurrentAmount;
                if (m_previousStep != null 
                    && m_previousStep.config.tags.Contains(TagEnum.summon_troops)
                    && troopName == m_previousStep.GetGameObjectTag())
                {
                    totalTroops += ( m_previousStep.CurrentAmount - m_previousStep.DesiredAmount );
                }

                if (totalTroops >= m_currentStep.DesiredAmount)
                {
                    NextStep();
                }
            }
        }
    }

    /// <summary>
    /// True with no current step or on a purchase step, and false on any other step.
    /// </summary>
    public bool CanHoldRepeatClick()
    {
        if (m_currentStep != null && !m_currentStep.config.tags.Contains(TagEnum.purchase))
        {
            return false;
        }
        return true;
    }

    public bool IsPurchaseStep()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.purchase))
        {
            return true;
        }

        return false;
    }

    public bool IsFinishHuntStep()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.finish_hunt))
        {
            return true;
        }

        return false;
    }

    public bool IsFinishReplaceStep()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.finish_replace))
        {
            return true;
        }

        return false;
    }
    public bool IsLeaderboardStep()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.show_leaderboard_win))
        {
            return true;
        }

        return false;
    }

    // NOTE: this is a special ftue function, called within Main.StartBattle when we are trying to start battle when
    // all of our citizens are gone.  Ideally this wouldn't be called here, but until we refactor battle flow, it
    // will have to stay.
    public bool AllowEndBattle() {
        if (m_currentStep != null && m_currentStep.config.tags.Contains( TagEnum.allow_end_battle )) {
            return true;
        }

        return false;
    }

    // NOTE: this is a special ftue thing and only is used in behavior_select_buildable to allow the use of
    // ftue training time on the barracks.
    public bool AllowFreedom()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.allow_freedom))
        {
            return true;
        }

        return false;
    }

    public bool UseFTUETrainTime()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.use_ftue_train_time))
        {
            return true;
        }

        return false;
    }

    public bool NoCancel()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.no_cancel))
        {
            return true;
        }
        
        return false;
    }

    public bool AllowAgeUp()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.allow_age_up))
        {
            return true;
        }
        
        return false;
    }

    public bool IsBuyThroughStep()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.buy_through))
        {
            return true;
        }
        
        return false;
    }

    public bool NoGather()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.no_gather))
        {
 			return true;
        }

        return false;
    }

    public bool NoDebris()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.no_debris))
        {
 			return true;
        }

        return false;
    }

    public bool NoHunt()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.no_hunt))
        {
 			return true;
        }
		
        return false;

    }

    public bool NoBattle()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.no_battle))
        {
 			return true;
        }
		
        return false;

    }

    public bool NoInbox()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.no_inbox))
        {
 			return true;
        }
		
        return false;
    }

    public bool NoMapEditor() {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.no_mapeditor)) {
            return true;
        }

        return false;
    }

    public bool NoStore() {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.no_store)) {
            return true;
        }

        return false;
    }

	public bool NoEndBattle()
	{
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.no_end_battle))
        {
            return true;
        }
		
        return false;
	}

    /// <summary>
    /// Counts purchases of the step's item only. With the default amount of 1 and AMOUNT 3, the
    /// third purchase advances.
    /// </summary>
    public void OnPurchase(TagEnum itemName, int amount = 1)
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.purchase))
        {
            if (itemName == m_currentStep.GetGameObjectTag())
            {
                m_currentStep.CurrentAmount += amount;

                if (m_currentStep.CurrentAmount >= m_currentStep.DesiredAmount)
                {
                    NextStep();
                }
            }
        }
    }

    /// <summary>
    /// Upgrade completions count only for the item the step names, and advance once the total
    /// reaches AMOUNT.
    /// </summary>
    public void OnFinishUpgrade(TagEnum itemName, int amount)
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.finish_upgrade))
        {
            if (itemName == m_currentStep.GetGameObjectTag())
            {
                m_currentStep.CurrentAmount += amount;

                if (m_currentStep.CurrentAmount >= m_currentStep.DesiredAmount)
                {
                    NextStep();
                }
            }
        }
    }

    /// <summary>
    /// Unlike the purchase and upgrade handlers, this one does not filter by item: every clear
    /// counts.
    /// </summary>
    public void OnFinishClear(int amount = 1)
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.finish_clear))
        {
            m_currentStep.CurrentAmount += amount;
            if (m_currentStep.CurrentAmount >= m_currentStep.DesiredAmount)
            {
                NextStep();
            }
        }
    }

    /// <summary>
    /// Every finished hunt counts toward AMOUNT, whatever was hunted.
    /// </summary>
    public void OnFinishHunt(int amount)
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.finish_hunt))
        {
            m_currentStep.CurrentAmount += amount;
            if (m_currentStep.CurrentAmount >= m_currentStep.DesiredAmount)
            {
                NextStep();
            }
        }
    }

    /// <summary>
    /// Returns whether the current step consumed the battle finish, so the caller can tell.
    /// </summary>
    public bool OnFinishBattle()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.finish_battle))
        {
            NextStep();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ends the step and then starts the rail named by this step's RAIL_ID. The attrib is read
    /// before Go clears m_currentStep.
    /// </summary>
    public void OnFinishBattleStartRail()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.finish_battle_start_rail))
        {
            EndStep(m_currentStep);
            Go(m_currentStep.config.GetAttribValue("RAIL_ID"));
        }
    }

    /// <summary>
    /// Unlocks the camera and calls Finish, which ends the rail.
    /// </summary>
    public void OnFinishBattleEndRail()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.finish_battle_end_rail))
        {
            Util.UnlockCamera();
            Finish();
        }
    }

    /// <summary>
    /// Gathered amounts add up across calls until they reach the step's AMOUNT.
    /// </summary>
    public void OnFinishGather(int amount)
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.finish_gather))
        {
            m_currentStep.CurrentAmount += amount;

            if (m_currentStep.CurrentAmount >= m_currentStep.DesiredAmount)
            {
                NextStep();
            }
        }
    }

    public void OnFinishSequence()
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.play_sequence))
        {
            NextStep();
        }
    }

    public void OnReplaced(TagEnum itemName, int amount)
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.finish_replace))
        {
            if (itemName == m_currentStep.GetGameObjectTag())
            {
                m_currentStep.CurrentAmount += amount;
                if (m_currentStep.CurrentAmount >= m_currentStep.DesiredAmount)
                {
                    NextStep();
                }
            }
        }
    }

    /// <summary>
    /// Three independent checks. A click on the named UI object advances, click_anywhere advances
    /// on any UI click, and action steps count clicks on the named object up to AMOUNT. Each match
    /// plays the click sound.
    /// </summary>
    public void OnUIClick(GameObject gameObject)
    {
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.click) && gameObject.name == m_currentStep.GetGameObjectName())
        {
            AudioMgr.Play(TagEnum.ui_click) ;
            NextStep();
        }
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.click_anywhere))
        {
            AudioMgr.Play(TagEnum.ui_click) ;
            NextStep();
        }
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.action) && m_currentStep.GetGameObjectName() == gameObject.name)
        {
            m_currentStep.CurrentAmount++;

            AudioMgr.Play(TagEnum.ui_click) ;
            if (m_currentStep.CurrentAmount >= m_currentStep.DesiredAmount)
            {
                NextStep();
            }
        }
    }

    /// <summary>
    /// Filters world raycasts while a rail is active. A world purchase step lets through only hits
    /// on objects named "check". Any other world step gets an empty array, and so does a ui step.
    /// For example, hits on [building, check] during a world purchase step return only check. With
    /// the rail disabled, allow_freedom, no current step, or a step with neither tag, the hits come
    /// back unchanged.
    /// </summary>
    public RaycastHit[] ProcessWorldRaycastHits(RaycastHit[] hits)
    {
        if (!m_enabled)
            return hits;
        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.allow_freedom))
            return hits;
        List<RaycastHit> allowedHits = new List<RaycastHit>();

        if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.world))
        {
            for (int i = 0; i < hits.Length; i++)
            {
                if (m_currentStep.config.tags.Contains(TagEnum.purchase))
                {
                    if (hits[i].transform.name == "check")
                    {
                        allowedHits.Add(hits[i]);
                    }
                }
            }
            RaycastHit[] allowedHitsArray = new RaycastHit[allowedHits.Count];
            for (int k = 0; k < allowedHits.Count; k++)
            {
                allowedHitsArray[k] = allowedHits[k];
            }
            return allowedHitsArray;
        }
        else if (m_currentStep != null && m_currentStep.config.tags.Contains(TagEnum.ui))
        {
            return new RaycastHit[0];
        }
        return hits;
    }

    /// <summary>
    /// Runs three per-tick duties: firing the buy-through deadline once, keeping the UI arrow on
    /// its target, and holding a required selection.
    /// </summary>
    private void FixedUpdate()
    {
		if ( m_forceTimerSet )
		{
			double currentTime = Main.getTime() ;
			if ( currentTime > m_forceStepTime )
			{
	            m_forceTimerSet = false;
	            NextStep();
			}
		}
	
        if (m_currentStep != null)
        {
            if (m_currentStep.config.tags.Contains(TagEnum.ui))
            {
                if (m_currentStep.config.tags.Contains(TagEnum.arrow) || m_currentStep.config.tags.Contains(TagEnum.delayed_arrow))
                {
                    // For delayed arrows, this keeps the arrow still until enough taps have been
                    // counted.
                    if (m_currentStep.CurrentAmount >= m_currentStep.DesiredAmount)
                    {
                        m_currentStep.UpdatePositionAndRotationOfArrow(m_arrow);
                    }
                }
            }
            // Checked every physics tick. If the selection is missing or lacks
            // ENSURE_SELECT_OBJECT's tag, the code unselects and then selects the first entity
            // that has the tag, when one exists.
            if (m_currentStep.config.tags.Contains(TagEnum.ensure_selection))
            {
                EntityController selectedController = GameInputArbitrator.currentlySelectedObject;
                TagEnum entityTag = Tag.GetTagFromString(m_currentStep.config.GetAttribValue("ENSURE_SELECT_OBJECT"));
				if ( selectedController == null
					|| !selectedController.HasTag(entityTag) )
				{
                    Main.GetInstance().inputHandler.DoUnselect(false);
					EntityController controller = Main.GetInstance().tagQuery.GetOne(entityTag);
					if ( controller != null )
					{
                    	Main.GetInstance().inputHandler.DoSelect(controller, false);
					}
				}
            }
        }
    }

    /// <summary>
    /// Fades the arrow even when no rail is running. If a rail is active, EndStep runs for each
    /// step of the rail, not only the current one, so the exit effects of every step (checkpoint
    /// saves, rail switches, stats) fire before the state is cleared.
    /// </summary>
    public void Finish()
    {
        if (m_arrow != null)
        {
            Util.FadeOutArrow(m_arrow);
            m_arrow.transform.localPosition = new Vector3(0, 0, m_arrow.transform.localPosition.z);
        }

        if (m_currentStep == null)
            return;
        if (!m_enabled)
            return;
        
        foreach (RailStep step in m_currentSteps)
        {
            EndStep(step);
        }

        m_enabled = false;
        m_currentStep = null;
        m_railId = null;
    }

    /// <summary>
    /// Runs once per player. The player must be in a clan (clan id other than -1) and
    /// STAT_FTUE_ALLIANCE must still be below 1. The stat is set and saved before the "chat" rail
    /// starts, so it does not repeat.
    /// </summary>
    public void TryAllianceFTUE()
    {
        if (Main.GetInstance().pm.GetClanId() != -1
            && Main.GetInstance().pm.GetTotalStat( TagEnum.STAT_FTUE_ALLIANCE ) < 1 )
        {
            Main.GetInstance().pm.SimAdd( TagEnum.STAT_FTUE_ALLIANCE, 1 );
            Main.GetInstance().SavePlayerModel();
            Instance.Go("chat");
        }
    }
}
