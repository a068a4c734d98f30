/*
 * Gives an entity a build action that replaces it with another entity type. The action icon calls
 * BeginPlacement, which hides the entity and opens an ItemPurchaser replace overlay. Confirming
 * completes the replacement, notifies RailsMgr and deletes this entity, while cancelling shows the
 * entity again. A state machine with one idle state, ticked only between OnAddedToSimulation and
 * OnRemovedFromSimulation, sets the display to level_1 on entry, and its next state is what gets
 * saved and loaded.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

// Replaces an object for another on build.
public class ReplaceOnBuiltHelper
{
  private bool m_inSimulation;
  private StateMachine m_stateMachine;
  public XmlNode m_config;
  private EntityController ec;
  private ItemPurchaser m_itemPurchaser;
  public ReplaceOnBuiltHelper(EntityController ec)
  {
    this.ec = ec;
  }

  public static string STATE_IDLE = "idle";

  /// <summary>
  /// Cancels the purchase started by BeginPlacement, which registered this entity for soft reset
  /// callbacks.
  /// </summary>
  public void OnSoftReset()
  {
    m_itemPurchaser.CancelPurchase();
  }

  public void FixedUpdate()
  {
    if (!m_inSimulation)
    {
      return;
    }
    this.m_stateMachine.Tick();
  }

  public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
  {
    ActionIconData iconData = this._GetActionIconData();
    actionIconDataList.Add(iconData);
  }

  private ActionIconData _GetActionIconData()
  {
    ActionIconData result = new ActionIconData
    {
      id = "action_build",
      title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_build"),
      icon = "upgrade",
      action = () =>
        {
          this.BeginPlacement();
        }
    };
    return result;
  }

  /// <summary>
  /// Must run before FixedUpdate, GetSaveObject or LoadObject, since they all use m_stateMachine.
  /// </summary>
  public void InitOnceOnCreateNew()
  {
    this.InitStateMachine();
  }

  void InitStateMachine()
  {
    this.m_stateMachine = new StateMachine();
    this.m_stateMachine.profilerId = this.GetType().ToString();

    this.m_stateMachine = new StateMachine();
    this.m_stateMachine.profilerId = this.GetType().ToString();
    this.m_stateMachine.nextState = ReplaceOnBuiltHelper.STATE_IDLE;
    this.m_stateMachine.register(
      ReplaceOnBuiltHelper.STATE_IDLE, StateMachine.ON_ENTER, () =>
      {
        this.UpdateDisplay();
      }
    );
  }

  public void OnAddedToSimulation()
  {
    this.m_inSimulation = true;
  }

  public ReplaceOnBuiltHelperConfig Config()
  {
    return ec.c.replaceOnBuiltHelperConfig;
  }

  private void BeginPlacement()
  {
    // Revert progress while in menu
    Main.GetInstance().AddToSoftResetCallbackList(ec);

    // A new purchaser is created for each placement, and the entity stays hidden until the
    // replacement is confirmed or cancelled.
    this.m_itemPurchaser = new ItemPurchaser();
    ec.display.Hide();
    ConfirmationOverlay overlay = this.m_itemPurchaser.StartReplace(this.Config().replaceType, this.ec);

    overlay.SetConfirmationAction(
      () =>
      {
        // A refused placement keeps the overlay open and only shows the localized
        // global_cant_place message.
        if (this.m_itemPurchaser.IsPurchaseAllowed())
        {
          overlay.Destroy();
          this.m_itemPurchaser.CompleteReplacement();
          this.DestroyMe();
        }
        else
        {
          string globalMessage = Main.GetInstance().miscMessagesMgr.GetWithLoc("global_cant_place");
          GlobalMessage.Add(globalMessage);
        }
      }
    );

    // The cancel button is hidden while RailsMgr is enabled and reports NoCancel.
    bool cancelDisabled = RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.NoCancel();
    overlay.SetCancelVisibility(!cancelDisabled);
    overlay.SetCancelAction(
      () =>
      {
        overlay.Destroy();
        this.m_itemPurchaser.CancelPurchase();
        ec.display.Show();
      }
    );
  }
  public void DestroyMe()
  {
    // Move the rails forward
    RailsMgr.Instance.OnReplaced(ec.entityId, 1);

    Main.GetInstance().DeleteGameObject(this.ec);
    Main.GetInstance().RemoveFromSimulation(this.ec);
  }

  public void UpdateDisplay()
  {
    var level = "level_1";
    this.ec.display.changeState(level, false, true);
  }

  public void OnRemovedFromSimulation()
  {
    this.m_inSimulation = false;
  }

  public object GetSaveObject()
  {
    Dictionary<string, object> saveObj = new Dictionary<string, object>();
    saveObj["nextState"] = m_stateMachine.nextState;
    return saveObj;
  }

  public void LoadObject(object objData)
  {
    // Expects the dictionary written by GetSaveObject, with a string under nextState.
    Dictionary<string, object> saveObj = objData as Dictionary<string, object>;
    m_stateMachine.nextState = (string)saveObj["nextState"];
    // A saved "empty" state is mapped to idle before the state is re-entered.
    if (m_stateMachine.nextState == "empty")
    {
      m_stateMachine.nextState = ReplaceOnBuiltHelper.STATE_IDLE;
    }
    m_stateMachine.ReenterCurrentState();
  }
}
