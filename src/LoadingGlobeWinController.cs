/*
 * Plays the loading overlay's transitions on timers. EnterWorld and OnAppEnterAnimation show the
 * overlay, run its tweens, start the enter zoom after a delay and call OnComplete after 2 seconds.
 * LeaveWorld closes all windows, shows the battle view with a searching label, starts the zoom-out
 * and calls OnComplete after 2 seconds. isEnteringWorld and isLeavingWorld mark a transition in
 * progress.
 */
using UnityEngine;
using System;

public class LoadingGlobeWinController : MonoBehaviour {

  public GameObject battle;
  public GameObject game;
  public GameObject searchingContainer;
  public UILabel searchingLabel;

  public bool isEnteringWorld = false;
  public bool isLeavingWorld = false;

  public void EnterWorld(Action OnComplete) {

    isEnteringWorld = true;
    this.gameObject.SetActive(true);
    battle.SetActive(true);
    game.SetActive (false);

    UITweener[] ts = battle.GetComponentsInChildren<UITweener>();
    foreach(UITweener t in ts) {
      t.PlayReverse();
    }

    // When entering starts during a leave, it waits 0.5 seconds instead of 1.5 before zooming, and
    // the 2-second callback leaves the overlay active.
    float time = (isLeavingWorld) ? 0.5f : 1.5f;  // wait half a second on leaveWorld
    Util.WaitSeconds (this, time,
      () => {
        if (!GlobalVars.isInStreamingReplayMode) {
          // The zoom is skipped in streaming replay mode, which also leaves the collider as it
          // was.
          Util.DoEnterWorldZoomIn (() => {
            gameObject.collider.enabled = false;
          });
        }
      }
    );

    Util.WaitSeconds(this, 2.0f,
      () => {
        if (!isLeavingWorld) {
          this.gameObject.SetActive(false);
        }
        isEnteringWorld = false;
        battle.SetActive (true);
        OnComplete ();
      }
    );
  }

  public void LeaveWorld(Action OnComplete) {

    isLeavingWorld = true;
    searchingLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("loading_snake_searching");
    this.gameObject.SetActive(true);
    battle.SetActive(true);
    // The searching label is hidden during a replay.
    searchingContainer.gameObject.SetActive(!Main.GetInstance().IsInReplay());
    game.SetActive(false);

    //close all windows
    WinMgr.GetInstance().CloseUIs();

    if (!GlobalVars.isInStreamingReplayMode) {
      Util.DoLeaveWorldZoomOut (() => {
        
      });
    }

    Util.WaitSeconds(this, 0.25f,
      () => {
        // Turns the collider back on, since the enter zoom callbacks switch it off.
        gameObject.collider.enabled = true;
        battle.SetActive(true);
        searchingContainer.gameObject.SetActive(!Main.GetInstance().IsInReplay());

        UITweener[] ts = battle.GetComponentsInChildren<UITweener>();
        foreach(UITweener t in ts) {
          t.PlayForward();
        }
      }
    );

    Util.WaitSeconds(this, 2.0f,
      () => {
        isLeavingWorld = false;
        OnComplete();
      }
    );
  }

  public void OnAppEnterAnimation(Action OnComplete) {

    this.gameObject.SetActive(true);
    game.SetActive(true);
    battle.SetActive(false);

    // play the forward animation
    UITweener[] ts = game.GetComponentsInChildren<UITweener>();
    foreach(UITweener t in ts) {
      t.PlayForward();
    }

    Util.WaitSeconds(this, 1.5f,
        () => {
        if (!GlobalVars.isInStreamingReplayMode) {
          Util.DoEnterWorldZoomIn (() => {
            gameObject.collider.enabled = false;
          });
        }

      }
    );

    Util.WaitSeconds(this, 2.0f,
      () => {
        this.gameObject.SetActive(false);
        battle.SetActive(true);
        searchingContainer.gameObject.SetActive(!Main.GetInstance().IsInReplay());
        OnComplete ();
      }
    );
  }

  /// <summary>
  /// Shows the game view, closes all windows and plays its tweens in reverse, with no timed
  /// callback.
  /// </summary>
  public void OnSoftReset() {
    this.gameObject.SetActive(true);
    game.SetActive(true);
    battle.SetActive(false);

    //close all windows
    WinMgr.GetInstance().CloseUIs();

    // play the reverse animation
    UITweener[] ts = game.GetComponentsInChildren<UITweener>();
    foreach(UITweener t in ts) {
      t.PlayReverse();
    }
  }

  /// <summary>
  /// Only shows the game view; no windows are closed and no tweens are played.
  /// </summary>
  public void OnHardReset() {
    this.gameObject.SetActive(true);
    game.SetActive(true);
    battle.SetActive(false);
  }

}
