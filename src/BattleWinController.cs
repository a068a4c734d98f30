/*
 * Drives the in-battle HUD. It switches sub-windows and buttons for multiplayer attacks,
 * single-player attacks and visits, and routes end-battle, next-match, return-home and
 * speed-toggle clicks to the battle and window managers. Init starts a coroutine on Main that
 * waits for the troop manager, wires the click handlers, initializes the sub-window controllers,
 * and then sets the initialized flag that callers poll. Each OnEnable refreshes the next-match
 * cost and trophy labels, calls Reset to hide everything, and then calls the Prep method for the
 * current game state to show the right subset. SignalBattleStart later swaps the pre-battle timer
 * for the damage and time-remaining displays.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class BattleWinController : MonoBehaviour
{

	public GameObject endBattleButton;
	public UILabel endBattleLabel;
	public GameObject returnHomeButton;
	public UILabel returnHomeLabel;

	public GameObject defenderLootWin;
	public GameObject damagePercentWin;
	public GameObject deployTroopsWin;
	public GameObject attackerWin;
	public GameObject defenderWin;
	public GameObject battleResultWin;

	public GameObject batleLaunchWin;
	public GameObject nextMatchButton;
	public UILabel nextMatchCostLabel;
	public GameObject battleStartTimerWin;
	public GameObject speedToggleButton;
	public UILabel speedUpLabel;
	public GameObject battleTimeRemainingWin;
	public UILabel battleTimeRemainingLabel;
	public UILabel timeRemainingTitleLabel;
	public UILabel timeToBattleTitleLabel;
	public UILabel nextMatchButtonLabel;
	public UILabel defeatLabel;
	/// <summary>
	/// Filled from the battle manager on each multiplayer OnEnable; the entry at MAX_STAR_INDEX is
	/// the one shown as the conquer reward.
	/// </summary>
	public int[] ratingDelts;
	public UILabel defeatValueLabel;
	public UILabel conquorValueLabel;
	public GameObject trophiesWin;
	public UILabel timerLabel;
	
	/// <summary>
	/// Set to true only as the last step of _Init, after every handler and sub-window controller is
	/// in place.
	/// </summary>
	private bool m_isInitialized = false;
	/// <summary>
	/// Set by Init and cleared only by CancelInitializing, never by _Init itself.
	/// </summary>
	private bool m_isInitializing = false;

	public bool IsInitialized() { return m_isInitialized; }

	public bool IsInitializing() { return m_isInitializing; }

	/// <summary>
	/// Only clears the flag; the coroutine started by Init is not stopped and will still finish and
	/// set m_isInitialized.
	/// </summary>
	public void CancelInitializing()
	{
		m_isInitializing = false;
	}

	/// <summary>
	/// The coroutine runs on Main's MonoBehaviour rather than this one, so it keeps running even if
	/// this window's GameObject is deactivated.
	/// </summary>
	public void Init()
	{
		m_isInitializing = true;
		Main.GetInstance().StartCoroutine(_Init());
	}

	//display signals that battle match has started
	public void SignalBattleStart()
	{
		UnlockRemainingPlayers();
		nextMatchButton.SetActive(false);
		battleStartTimerWin.SetActive(false);
		damagePercentWin.SetActive(true);
		// Time remaining is shown only when the player's age is above 1; its label starts at the
		// full battle duration, and SetTimeRemainingText overwrites it afterwards.
		if (Main.GetInstance().pm.GetAge() > 1)
		{
			battleTimeRemainingWin.SetActive (true);
			battleTimeRemainingLabel.text = UIMarkup.GetTimeString (Main.GetInstance().battleMgr.GetBattleDuration ());
		}
	}

	public void SetTimeRemainingText(string str)
	{
		battleTimeRemainingLabel.text = str;
	}

	public void SetTimerLabelText(string str)
	{
		timerLabel.text = str;
	}

	/// <summary>
	/// Hides every battle-phase element and reloads the localized button and title texts;
	/// trophiesWin and defenderLootWin are left as they are, so the Prep methods decide those.
	/// </summary>
	public void Reset()
	{
		nextMatchButton.SetActive(false);
		battleStartTimerWin.SetActive(false);
		damagePercentWin.SetActive(false);
		deployTroopsWin.SetActive(false);
		battleTimeRemainingWin.SetActive(false);
		endBattleButton.SetActive(false);
		defenderWin.SetActive(false);
		attackerWin.SetActive(false);
		returnHomeButton.SetActive(false);
		
		returnHomeLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc ("battle_end_button_go_home_label");
		endBattleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_end_button_label");
		timeRemainingTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_time_remaining_label");
		timeToBattleTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_time_to_start_label");
		nextMatchButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_next_match_label");
		defeatLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_defeat_label");
	}

	IEnumerator _Init()
	{
		// Polls once per frame until the troop manager exists, because the deploy-troops
		// sub-window is initialized with it below.
		while (Main.GetInstance().troopMgr == null)
		{
			yield return 0;
		}

		PlayerModel pm = Main.GetInstance ().battleMgr.GetAttackerModel ();
		int currentAmount = pm.GetTotalStat (GlobalVars.nextMatchCostKey);
		if (currentAmount < pm.GetNextMatchCost ()) {
			nextMatchButtonLabel.text = UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_defeat_label");
		} else {
			nextMatchButtonLabel.text = UIMarkup.white + Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_defeat_label");
		}

		endBattleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_end_button_label");
		timeRemainingTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_time_remaining_label");
		timeToBattleTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_time_to_start_label");
		nextMatchButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_next_match_label");
		defeatLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_defeat_label");


		//add call back for click of battleEnd button
		InputHandler infoIH = endBattleButton.AddComponent("InputHandler") as InputHandler;
		// The end-battle button and, below, the return-home button both route to
		// EndBattleButtonCallBack, which goes home directly when replaying or visiting.
		infoIH.OnClickEventCallback += delegate() {
			DBG.AddEventHistory ("end_battle_click");
			EndBattleButtonCallBack ();
		};
		//add call back for click of NextMatch button
		InputHandler nextMatchIH = nextMatchButton.AddComponent("InputHandler") as InputHandler;
		nextMatchIH.OnClickEventCallback += delegate() {
			DBG.AddEventHistory ("next_match_click");
			NextMatchButtonCallback ();
		};
		//add call back for click of return home button
		InputHandler returnIH = returnHomeButton.AddComponent("InputHandler") as InputHandler;
		returnIH.OnClickEventCallback += delegate() {
			DBG.AddEventHistory ("next_match_click");
			EndBattleButtonCallBack ();
		};
		//Init subwin Controllers
		DeployTroopsWinController deployTroopsWinController = deployTroopsWin.GetComponent<DeployTroopsWinController>();
		deployTroopsWinController.Init(Main.GetInstance().troopMgr);
		
		DamagePercentWinController damagePercentWinController = damagePercentWin.GetComponent<DamagePercentWinController>();
		damagePercentWinController.Init(Main.GetInstance().battleMgr);
		
		AttackerWinController attackerWinController = attackerWin.GetComponent<AttackerWinController>();
		attackerWinController.Init(Main.GetInstance().battleMgr);

		DefenderWinController defenderWinController = defenderWin.GetComponent<DefenderWinController>();
		defenderWinController.Init(Main.GetInstance().battleMgr);

		// The result window belongs to WinMgr, so the inspector reference is replaced with it
		// before its controller is initialized.
		battleResultWin = WinMgr.GetInstance().battleResultWin;
		BattleResultWinController battleResultWinController = battleResultWin.GetComponent<BattleResultWinController>();
		battleResultWinController.Init(Main.GetInstance().battleMgr);

		InputHandler speedUpIH = speedToggleButton.AddComponent<InputHandler>();
		// Assigns OnClickAction, replacing any earlier action, unlike the += used for the other
		// buttons.
		speedUpIH.OnClickAction = delegate() {
			DBG.AddEventHistory("battle_win_speed_toggle_click");
			if(!GlobalVars.FIGHT_SPEEDUP_ENABLED)
			{
				GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_unsupported_speedup"));
				return;
			}
			// Each click doubles the global time scale until it reaches MAX_SPEEDUP_SCALE, then
			// wraps to 1; with a maximum of 4 the cycle is 1, 2, 4, 1. Time.timeScale affects the
			// whole game, not only this window.
			if (Time.timeScale >= GlobalVars.MAX_SPEEDUP_SCALE) {
				Time.timeScale = 1;
			} else {
				Time.timeScale = Time.timeScale * 2;
			}
	
			speedUpLabel.text = Time.timeScale.ToString() + "[x]";
		};
		// With speed-up disabled only the label is hidden; the button stays clickable and shows
		// the unsupported message.
		if(!GlobalVars.FIGHT_SPEEDUP_ENABLED)
		{
			speedUpLabel.gameObject.SetActive(false);
		}

		m_isInitialized = true;
	}

	public void OnEnable()
	{
		// Registers the window with WinMgr along with an action that behaves like an end-battle
		// click; OnDisable unregisters it, so the two must stay paired.
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, () => 
		{
			DBG.AddEventHistory ("end_battle_click");
			EndBattleButtonCallBack ();
		});

		// Without a battle manager or battle config the window stays registered, but labels and
		// layout keep whatever the previous opening left.
		if (Main.GetInstance().battleMgr == null || !Main.GetInstance().battleMgr.HasBattleConfig())
			return;

		speedUpLabel.text = Time.timeScale + "[x]";

		PlayerModel currentPlayer = Main.GetInstance().battleMgr.GetAttackerModel ();
		int playerCurrentLoot = currentPlayer.GetTotalStat (GlobalVars.nextMatchCostKey);
		StringBuilder sb = new StringBuilder ();
		// The cost is shown in the error color when the attacker cannot afford it, e.g. a cost of
		// 500 with 320 on hand.
		if (playerCurrentLoot < currentPlayer.GetNextMatchCost ()) {
			sb.Append(UIMarkup.errorColor);
			sb.Append (NumericFormatter.ToDelimitedString (currentPlayer.GetNextMatchCost ()));
			sb.Append (UIMarkup.endMarkup);
		} else {
			sb.Append (NumericFormatter.ToDelimitedString (currentPlayer.GetNextMatchCost ()));
		}
		sb.Append (UIMarkup.GetResourceTextIcon (GlobalVars.nextMatchCostKey));
		nextMatchCostLabel.text = sb.ToString();
		// Every opening starts with the red end-battle look and label.
		SetEndBattleButtonGreen(false);
		if (Main.GetInstance().pm.GetAge() > 1) {
			battleTimeRemainingWin.SetActive (true);
		}

		if (Main.GetInstance ().battleMgr.GetGameState () == Main.GamePlayState.Attack_Multi_Player) {
			trophiesWin.SetActive (true);
			ratingDelts = Main.GetInstance ().battleMgr.GetRatingDeltas ();
			int defeatDelta = Main.GetInstance ().battleMgr.GetLossRatingDelta ();
			// If no deltas are returned, both trophy labels keep their previous text.
			if (ratingDelts != null && ratingDelts.Length > 0) {
				conquorValueLabel.text = ratingDelts [GlobalVars.MAX_STAR_INDEX].ToString ();

				// The shown loss never takes the rating below PLAYER_STARTING_TROPHIES. Below that
				// value the loss is 0, and a rating 10 above it with a loss delta of 25 shows -10.
				if (Main.GetInstance ().psm.rating < GlobalVars.PLAYER_STARTING_TROPHIES) {
					defeatDelta = 0;
				}
				else if (Main.GetInstance ().psm.rating - defeatDelta < GlobalVars.PLAYER_STARTING_TROPHIES) {
					defeatDelta = (int)Main.GetInstance ().psm.rating - GlobalVars.PLAYER_STARTING_TROPHIES;
				}
				defeatValueLabel.text = UIMarkup.errorColor + "-" + defeatDelta.ToString ();
			}

		} else {
			conquorValueLabel.text = string.Empty;
			defeatValueLabel.text = string.Empty;
			trophiesWin.SetActive (false);
		}

		// Reset runs after the labels above are filled and before the Prep method, so each opening
		// starts with all elements hidden; a game state other than the three below leaves
		// everything hidden.
		Reset();

		if (Main.GetInstance().battleMgr.GetGameState() == Main.GamePlayState.Attack_Multi_Player) {
			PrepMultiPlayerBattle ();
		} else if (Main.GetInstance ().battleMgr.GetGameState () == Main.GamePlayState.Attack_Single_Player) {
			PrepSinglePlayerBattle ();
		} else if (Main.GetInstance ().battleMgr.GetGameState () == Main.GamePlayState.Visit) {
			PrepVisit ();
		}

	}

	void OnDisable(){
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}

	public void GatherStartingInfo()
	{
		attackerWin.GetComponent<AttackerWinController>().GatherStartingInfo();
		defenderWin.GetComponent<DefenderWinController>().GatherStartingInfo();
	}

	/// <summary>
	/// Replays and visits leave at once. Otherwise a confirmation popup appears, and its text is
	/// chosen by priority: surrender by default, victory once at least one victory is counted, and
	/// end-battle naming the player when the battle is not raging or is single-player, which
	/// overrides both.
	/// </summary>
	void EndBattleButtonCallBack ()
	{
		if (Main.GetInstance().IsInReplay() || Main.GetInstance ().IsVisiting()) {
			Main.GetInstance().GoHomeFromBattle ();
		} else {
			int victoryCount = Main.GetInstance ().battleMgr.GetVictoryCount ();
			string popupTitle = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("popup_battle_surrender");
			string popupBody = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("popup_battle_surrender_body");

			if (victoryCount > 0) {
				popupTitle = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("popup_battle_victory");
				popupBody = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("popup_battle_victory_body");
			}
			if (!Main.GetInstance().battleMgr.IsBattleRaging() || Main.GetInstance().battleMgr.GetBattleState() ==  Main.GamePlayState.Attack_Single_Player) {
				popupTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_battle_end_battle");
				popupBody = string.Format (Main.GetInstance ().miscMessagesMgr.GetWithLoc ("popup_battle_end_battle_body"), Util.UnicodeUnEscape(Main.GetInstance().pm.GetPlayerID().name));
			}

			// Funnel events are logged for the button press and again for the yes or no answer,
			// labeled end_battle while the battle is raging and surrender when it is not.
			if (Main.GetInstance ().battleMgr.GetBattleState () == Main.GamePlayState.Attack_Multi_Player) {
				int defenderId = Main.GetInstance().battleMgr.GetDefenderModel().id.id;
				Analytics.Platform.BattleFunnelPvpEvent(Main.GetInstance().battleMgr.IsBattleRaging() ? "end_battle" : "surrender", defenderId);
			} else if (Main.GetInstance ().battleMgr.GetBattleState () == Main.GamePlayState.Attack_Single_Player) {
				Analytics.Platform.BattleFunnelPveEvent(Main.GetInstance().battleMgr.IsBattleRaging() ? "end_battle" : "surrender", "");
			}

			WinMgr.GetInstance ().ShowYesNoPopup (popupTitle, popupBody, 
				delegate() {
					// MarkBattleEnd runs before the state checks below, so they read the manager's
					// state after marking.
					Main.GetInstance ().battleMgr.MarkBattleEnd ();

					if (Main.GetInstance().battleMgr.GetBattleState() == Main.GamePlayState.Attack_Multi_Player) {
						int defenderId2 = Main.GetInstance().battleMgr.GetDefenderModel().id.id;
						Analytics.Platform.BattleFunnelPvpEvent(Main.GetInstance().battleMgr.IsBattleRaging() ? "end_battle_yes" : "surrender_yes", defenderId2);
					} else if (Main.GetInstance ().battleMgr.GetBattleState() == Main.GamePlayState.Attack_Single_Player) {
						Analytics.Platform.BattleFunnelPveEvent(Main.GetInstance().battleMgr.IsBattleRaging() ? "end_battle_yes" : "surrender_yes", "");
					}
					// If the battle is not raging, not already finishing and god mode is off, the
					// rails hooks run and the player goes straight home; otherwise
					// isInBattleCompletion is set and the battle manager finishes the battle.
					if (!Main.GetInstance().battleMgr.IsBattleRaging() && !Main.GetInstance().battleMgr.IsFinishingBattle() && !Main.godMode) {
						bool isAvenge = Main.GetInstance().battleMgr.GetPlayerBeingAttackedStatusModel() != null;
						Main.GetInstance().StartTrackingLoadTime("return_home", isAvenge);
						RailsMgr.Instance.OnFinishBattle();
						RailsMgr.Instance.OnFinishBattleEndRail();
						Main.GetInstance().GoHomeFromBattle();
						
					} else {
						GlobalVars.isInBattleCompletion = true;
						Main.GetInstance().battleMgr.FinishBattle(true);
					}
				}, 
				delegate { 
					if (Main.GetInstance().battleMgr.GetBattleState() == Main.GamePlayState.Attack_Multi_Player) {
						int defenderId3 = Main.GetInstance().battleMgr.GetDefenderModel().id.id;
						Analytics.Platform.BattleFunnelPvpEvent(Main.GetInstance().battleMgr.IsBattleRaging() ? "end_battle_no" : "surrender_no", defenderId3);
					} else if (Main.GetInstance ().battleMgr.GetBattleState() == Main.GamePlayState.Attack_Single_Player) {
						Analytics.Platform.BattleFunnelPveEvent(Main.GetInstance().battleMgr.IsBattleRaging() ? "end_battle_no" : "surrender_no", "");
					}
				});
		}
	}
				
	/// <summary>
	/// The inFindingNextMatch flag ignores clicks while a search is under way; FindNextMatch sets
	/// it, and this class does not clear it. When short of the cost, a buy popup opens for the
	/// difference (a cost of 500 with 320 held asks for 180), and the search starts from its
	/// callback.
	/// </summary>
	private void NextMatchButtonCallback() {
		if (!GlobalVars.inFindingNextMatch) {
			PlayerModel pm = Main.GetInstance ().battleMgr.GetAttackerModel ();
			int currentAmount = pm.GetTotalStat (GlobalVars.nextMatchCostKey);
			if (currentAmount < pm.GetNextMatchCost ()) {
				WinMgr.GetInstance ().ShowResourceBuyPopup (pm.GetNextMatchCost () - currentAmount, GlobalVars.nextMatchCostKey, "battle", "find_match", 0, 
					delegate {
						FindNextMatch ();
					}
				);
			} else {
				FindNextMatch();
			}

		}
	}

	private void FindNextMatch() {
		GlobalVars.inFindingNextMatch = true;
		Main.GetInstance().StartTrackingLoadTime("next_match", true, true);
		Analytics.Platform.BattleFunnelPvpEvent("next_match", Main.GetInstance().battleMgr.GetDefenderModel().id.id);
		WinMgr.GetInstance().FindNextMatch();
	}

	void FixedUpdate()
	{
	}

    /// <summary>
    /// Swaps the background sprite and the UIButton normal and pressed sprites together so pressing
    /// keeps the chosen color, and switches the label between go-home and end-battle.
    /// </summary>
    public void SetEndBattleButtonGreen(bool state) {
        if (state) {
            endBattleButton.transform.FindChild("Background").GetComponent<UISprite>().spriteName = "ButtonGreen";
            endBattleButton.GetComponent<UIButton>().normalSprite = "ButtonGreen";
            endBattleButton.GetComponent<UIButton>().pressedSprite = "ButtonGreenDOWN";

            endBattleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_end_button_go_home_label");
        } else {
            endBattleButton.transform.FindChild("Background").GetComponent<UISprite>().spriteName = "ButtonRed";
            endBattleButton.GetComponent<UIButton>().normalSprite = "ButtonRed";
            endBattleButton.GetComponent<UIButton>().pressedSprite = "ButtonRedDOWN";

            endBattleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_end_button_label");
        }
    }

	/// <summary>
	/// Multiplayer shows trophies, next match, the start timer, the attacker and loot windows and
	/// the bottom gradient, with the end-battle button in place of return home.
	/// </summary>
	public void PrepMultiPlayerBattle()
	{
		trophiesWin.SetActive (true);
		nextMatchButton.SetActive (true);
		battleStartTimerWin.SetActive (true);
		attackerWin.SetActive (true);
		defenderLootWin.SetActive (true);
		gameObject.transform.Find ("botGradient").gameObject.SetActive (true);
		returnHomeButton.SetActive (false);
		endBattleButton.SetActive (true);

	}

	public void PrepSinglePlayerBattle()
	{
		trophiesWin.SetActive (false);
		nextMatchButton.SetActive (false);
		battleStartTimerWin.SetActive (true);
		attackerWin.SetActive (true);
		defenderLootWin.SetActive (true);
		gameObject.transform.Find ("botGradient").gameObject.SetActive (true);
		returnHomeButton.SetActive (false);
		// Single player has no next match or trophies, and the end-battle button is hidden when
		// RailsMgr reports NoEndBattle.
		endBattleButton.SetActive (!RailsMgr.Instance.NoEndBattle());
	}

	public void PrepVisit()
	{
		// Gathers defender starting info before showing the defender window, then hides every
		// attack-only element and shows only return home.
		defenderWin.GetComponent<DefenderWinController> ().GatherStartingInfo ();
		defenderWin.SetActive (true);
		defenderLootWin.SetActive (false);
		gameObject.transform.Find ("botGradient").gameObject.SetActive (false);
		returnHomeButton.SetActive (true);
		trophiesWin.SetActive (false);
		nextMatchButton.SetActive (false);
		battleStartTimerWin.SetActive (false);
		attackerWin.SetActive (false);
		endBattleButton.SetActive (false);
	}
	
	public void UnlockRemainingPlayers()
	{
		WinMgr.GetInstance().UnlockRemainingPlayers();
	}

}
