/*
 * Drives the combat selection window: it waits for the player and campaign managers, wires the
 * self-attack, campaign paging and world map buttons, and runs PvP matchmaking. FindNextMatch
 * checks the player's age, any running shield and the match cost, then either queries the server
 * for candidates or reuses the cached list. _FindNextMatch picks one candidate at random, excludes
 * it from later queries and starts the attack, or sends the player home with a message.
 * GlobalVars.inFindingNextMatch guards against overlapping searches, and m_possibleMatches,
 * m_excludedPlayers and m_lastPlayer persist across repeat searches until a fresh one clears them.
 * UpdateUI reads m_campaignMgr, which is set only once _Init has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CombatSelectWinController : MonoBehaviour
{
	/// <summary>
	/// Gem price of attacking the player's own base; checked against the gem total before it is
	/// charged, and shown on attackSelfCostLabel.
	/// </summary>
	public const int attackSelfCost = 10;

	private EntityController ec;

	public GameObject closeButton;

	public GameObject attackSelfButton;

	public UILabel attackSelfCostLabel;

	public GameObject singlePlayerWin;

	public GameObject pagingdotsWin;

	public GameObject pagingdotsContainer;

	public GameObject pagingDot;

	public WorldMapWinController worldMapWin;

	public GameObject gotoWorldMapButton;

	public GameObject campaignsContainer;

	public GameObject campaignAdvanceWin;

	public CampaignAdvanceWinController campaignAdvanceWinCntrlr;

	public GameObject campaignNextButton;

	public GameObject campaignBackButton;

	public UILabel campaignRewardLabel;

	private CampaignMgr m_campaignMgr;

	/// <summary>
	/// Set once _FindNextMatch has started an attack, so another call in the same search does not
	/// start a second one; FindNextMatch resets it before each attempt.
	/// </summary>
	private bool m_matchFound;

	/// <summary>
	/// Player ids already offered in the current search sequence, passed to the server query so
	/// those players are not returned again.
	/// </summary>
	private List<int> m_excludedPlayers;

	/// <summary>
	/// Opponent currently offered; it is unlocked on the server when the next one is picked.
	/// </summary>
	private PlayerStatusModel m_lastPlayer;

	private bool m_isInitialized;

	private bool m_isInitializing;

	/// <summary>
	/// Candidates from the last server query that have not been offered yet; repeat searches draw
	/// from this list before querying again.
	/// </summary>
	private List<PlayerStatusModel> m_possibleMatches;

	public bool IsInitialized()
	{
		return m_isInitialized;
	}

	public bool IsInitializing()
	{
		return m_isInitializing;
	}

	/// <summary>
	/// Also cancels the world map window's initialization, which _Init may have started.
	/// </summary>
	public void CancelInitializing()
	{
		m_isInitializing = false;
		if (worldMapWin != null)
		{
			worldMapWin.CancelInitializing();
		}
	}

	public void Init()
	{
		m_isInitializing = true;
		// The coroutine runs on Main's MonoBehaviour, so it does not depend on this window's
		// GameObject being active.
		Main.GetInstance().StartCoroutine(_Init());
	}

	private IEnumerator _Init()
	{
		// Polls once per frame until the player model and campaign manager exist, because every
		// later step uses them.
		while (Main.GetInstance().pm == null || Main.GetInstance().campaignMgr == null)
		{
			yield return 0;
		}
		m_campaignMgr = Main.GetInstance().campaignMgr;
		campaignRewardLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("campaign_complete_reward");
		UIEventListener.Get(worldMapWin.findNewMatchNode.selectButton).onClick += delegate
		{
			FindNextMatchButtonCallback();
		};
		WinMgr.ModalInitHelper(base.gameObject, closeButton, OnClose);
		if (attackSelfCostLabel != null)
		{
			attackSelfCostLabel.text = NumericFormatter.ToDelimitedString(attackSelfCost) + UIMarkup.gemsIcon;
		}
		if (attackSelfButton != null)
		{
			UIEventListener.Get(attackSelfButton).onClick += delegate
			{
				DBG.AddEventHistory("attack_self_click");
				// With 7 gems against a cost of 10 the player only gets the not-enough message and
				// nothing is charged.
				if (Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS) < attackSelfCost)
				{
					GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_resource_not_enough"), UIMarkup.errorColor, UIMarkup.endMarkup, UIMarkup.GetResourceTextIcon(TagEnum.GEMS), UIMarkup.errorColor, UIMarkup.endMarkup));
				}
				else
				{
					Main.GetInstance().pm.SimSubtract(TagEnum.GEMS, attackSelfCost);
					singlePlayerWin.SetActive(false);
					WinMgr.GetInstance().SetActiveAnimated(base.gameObject, false, null);
					// Attacks the player's own id using the psm status model, passing null and 0
					// where a real match passes the opponent's rating deltas.
					Main.GetInstance().StartPlayerAttack(Main.GetInstance().player.id, null, Main.GetInstance().psm, false, 0);
				}
			};
		}
		if (campaignNextButton != null)
		{
			UIEventListener.Get(campaignNextButton).onClick += delegate
			{
				if (Main.GetInstance().campaignMgr.HasNextCampaign())
				{
					Main.GetInstance().campaignMgr.AdvanceToNextCampaign();
					Main.GetInstance().campaignMgr.LoadCampaign();
					UpdateUI();
				}
			};
		}
		if (campaignBackButton != null)
		{
			UIEventListener.Get(campaignBackButton).onClick += delegate
			{
			};
		}
		int numCampaigns = Main.GetInstance().campaignMgr.GetNumCampaigns();
		// Dots are numbered from 1, the same numbers SetCampaign receives.
		for (int i = 1; i <= numCampaigns; i++)
		{
			GameObject dot = NGUITools.AddChild(pagingdotsContainer, pagingDot);
			// The click handler splits this name on underscores and parses the second part: a
			// template named Dot gives Dot_3, which selects campaign 3. For this to work, the
			// template name must not contain an underscore.
			dot.name = pagingDot.name + "_" + i;
			UIEventListener.Get(dot).onClick += delegate(GameObject go)
			{
				string[] array = go.name.Split('_');
				int campaign = int.Parse(array[1]);
				Main.GetInstance().campaignMgr.SetCampaign(campaign);
				UpdateUI();
			};
			NGUITools.SetActive(dot, true);
		}
		// The template is hidden after cloning so that only the numbered dots show; Reposition
		// then lays them out in the grid.
		NGUITools.SetActive(pagingDot, false);
		pagingdotsContainer.GetComponent<UIGrid>().Reposition();
		m_excludedPlayers = new List<int>();
		// Starts the world map window's initialization only if it has neither finished nor begun.
		if ((bool)worldMapWin && !worldMapWin.IsInitialized() && !worldMapWin.IsInitializing())
		{
			worldMapWin.Init();
		}
		if (gotoWorldMapButton != null)
		{
			UIEventListener.Get(gotoWorldMapButton).onClick += delegate
			{
				if ((bool)worldMapWin)
				{
					worldMapWin.gameObject.SetActive(true);
				}
			};
		}
		m_isInitialized = true;
	}

	/// <summary>
	/// Close callback registered through ModalInitHelper; it restores main camera rendering and
	/// closes the world map detail windows.
	/// </summary>
	private void OnClose()
	{
		Main.GetInstance().ShowMainCameraRender();
		worldMapWin.CloseDetailWins();
	}

	public void FindNextMatchButtonCallback()
	{
		// The global flag ignores further presses while a search is under way; it is cleared on
		// the paths where the search stops without starting an attack.
		if (!GlobalVars.inFindingNextMatch)
		{
			GlobalVars.inFindingNextMatch = true;
			Main.GetInstance().StartTrackingLoadTime("find_opponent", true, false);
			Analytics.Platform.BattleFunnelPvpEvent("find_opponent");
			FindNextMatch(true);
			DBG.AddEventHistory("find next match click");
		}
	}

	/// <summary>
	/// first is true only for a button press, which also stores attack blessings; retries from the
	/// purchase callback and ClearTreaty pass false.
	/// </summary>
	public void FindNextMatch(bool first = false)
	{
		if (m_possibleMatches == null)
		{
			m_possibleMatches = new List<PlayerStatusModel>();
		}
		if (first)
		{
			Main.GetInstance().pm.StoreAttackBlessings();
		}
		GlobalVars.noOpponentFound = false;
		// A fresh search (a button press, or flag not yet set) drops the exclusions and leftovers
		// of the previous one; a repeat search keeps them so the same opponent is not offered twice.
		if (first || !GlobalVars.inFindingNextMatch)
		{
			m_excludedPlayers.Clear();
			m_possibleMatches.Clear();
			m_lastPlayer = null;
		}
		GlobalVars.inFindingNextMatch = true;
		PlayerModel pm = Main.GetInstance().pm;
		// Players below age 3 cannot search; the flag is cleared so the button responds again.
		if (pm.GetAge() < 3)
		{
			GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("combat_age_required") + UIMarkup.endMarkup);
			GlobalVars.inFindingNextMatch = false;
			return;
		}
		PlayerStatusModel playerStatusModel = Main.GetInstance().player.GetPlayerStatusModel();
		// A shield whose end time is still in the future must be dropped first; answering yes
		// calls ClearTreaty, which sets the end time to now and repeats the search.
		if (playerStatusModel.shieldEndTime - Main.getTime() > 0.0)
		{
			string withLoc = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_treaty_title");
			string withLoc2 = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_treaty_cancel");
			WinMgr.GetInstance().ShowYesNoPopup(withLoc, withLoc2, ClearTreaty);
			GlobalVars.inFindingNextMatch = false;
		}
		else
		{
			int totalStat = pm.GetTotalStat(GlobalVars.nextMatchCostKey);
			// Offers to buy exactly the shortfall, then retries as a repeat search. For example, a
			// cost of 500 with 320 held asks for 180.
			if (totalStat < pm.GetNextMatchCost())
			{
				WinMgr.GetInstance().ShowResourceBuyPopup(pm.GetNextMatchCost() - totalStat, GlobalVars.nextMatchCostKey, "battle", "find_match", 0, delegate
				{
					FindNextMatch();
				});
				GlobalVars.inFindingNextMatch = false;
			}
			else
			{
				WinMgr.GetInstance().loadinGlobeWin.LeaveWorld(delegate
				{
				});
				singlePlayerWin.SetActive(false);
				WinMgr.GetInstance().SetActiveAnimated(base.gameObject, false, null);
				Main.GetInstance().SetMainCameraRender(true);
				m_matchFound = false;
				// The server is queried only when no cached candidates remain. The result is
				// dropped while the game is resetting or the player is flagged idle or AFK.
				if (m_possibleMatches == null || m_possibleMatches.Count <= 0)
				{
					m_lastPlayer = null;
					PlayerStatusQuery.FindPeopleToAttack(m_excludedPlayers, GlobalVars.matchmakingLowerStep, GlobalVars.matchmakingUpperStep, delegate(List<PlayerStatusModel> playerStatusModels)
					{
						if (!GlobalVars.isResetting && !GlobalVars.isPossiblyIdle && !GlobalVars.isPossiblyAFK)
						{
							m_possibleMatches = playerStatusModels;
							_FindNextMatch(m_possibleMatches, first);
						}
					});
				}
				else
				{
					_FindNextMatch(m_possibleMatches, first);
				}
			}
		}
	}

	private void ClearTreaty()
	{
		PlayerStatusModel playerStatusModel = Main.GetInstance().player.GetPlayerStatusModel();
		playerStatusModel.shieldEndTime = Main.getTime();
		PlayerStatusQuery.Update(playerStatusModel);
		Analytics.Platform.ShieldEvent("off", "attack", 0.0);
		HudWinController hudWin = WinMgr.GetInstance().hudWin;
		hudWin.SetShieldEndTime(playerStatusModel.shieldEndTime);
		FindNextMatch();
	}

	/// <summary>
	/// Offers one random candidate from list and removes it, so later repeat searches draw from
	/// what is left. An empty list means no opponent was found, while a null list is treated as
	/// matchmaking being down and gets a different message.
	/// </summary>
	private void _FindNextMatch(List<PlayerStatusModel> list, bool first = false)
	{
		if (list != null && list.Count > 0 && !m_matchFound)
		{
			PlayerModel pm = Main.GetInstance().pm;
			int totalStat = pm.GetTotalStat(GlobalVars.nextMatchCostKey);
			int totalMaxStat = pm.GetTotalMaxStat(GlobalVars.nextMatchCostKey);
			// Charges the match cost; the totals read just before are the pre-charge values
			// reported in the spend event.
			pm.OnFindNextMatch(pm.GetNextMatchCost());
			// The previously offered opponent is unlocked on the server before a new one is taken.
			if (m_lastPlayer != null)
			{
				ServerNXMREST server = Main.GetInstance().GetServer();
				List<int> idList = new List<int>
				{
					m_lastPlayer.playerId.id
				};
				server.UnlockPeopleForAttack(idList, delegate
				{
				});
			}
			int index = Util.RandomRange(0, list.Count);
			m_lastPlayer = list[index];
			list.Remove(m_lastPlayer);
			// Keeps this opponent out of the next server query in the same search sequence.
			m_excludedPlayers.Add(m_lastPlayer.playerId.id);
			Main.GetInstance().StartPlayerAttack(m_lastPlayer.playerId, m_lastPlayer.rating_delta, m_lastPlayer, false, m_lastPlayer.loss_rating_delta);
			m_matchFound = true;
			string eventId = (!first) ? "find_next_match" : "find_first_match";
			AudioMgr.Stream(TagEnum.search_for_battle_music);
			Analytics.Platform.SpendEvent(eventId, "battle", m_lastPlayer.playerId.id.ToString(), GlobalVars.nextMatchCostKey, pm.GetNextMatchCost(), string.Empty, 0, 1, totalStat, totalMaxStat);
		}
		else if (!m_matchFound)
		{
			GlobalVars.inFindingNextMatch = false;
			GlobalVars.noOpponentFound = true;
			if (list != null)
			{
				DBG.Log("No user match found!", DBG.LogSeverity.ERROR);
				Analytics.Platform.BattleFunnelPvpEvent("no_opponent_found");
			}
			WinMgr.GetInstance().PrepareUIForDefaultPlay();
			string message;
			if (list != null)
			{
				message = UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("combat_no_opponent") + UIMarkup.endMarkup;
			}
			else
			{
				message = UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("error_matchmaking_down_body") + UIMarkup.endMarkup;
			}
			// The message appears two seconds later and, when the player is away from home, only
			// after the return home finishes.
			Action action = delegate
			{
				Util.WaitSeconds(2f, delegate
				{
					GlobalMessage.Add(message);
				});
			};
			if (Main.GetInstance().IsAtPeacefulHome())
			{
				action();
			}
			else
			{
				Main.GetInstance().GoHomeFromBattle(action);
			}
			WinMgr.GetInstance().loadinGlobeWin.EnterWorld(delegate
			{
			});
		}
	}

	/// <summary>
	/// Unlocks every candidate still cached on the server and empties the cache; the currently
	/// offered m_lastPlayer is not included.
	/// </summary>
	public void UnlockRemainingPlayers()
	{
		if (m_possibleMatches != null && m_possibleMatches.Count > 0)
		{
			List<int> list = new List<int>();
			foreach (PlayerStatusModel possibleMatch in m_possibleMatches)
			{
				list.Add(possibleMatch.playerId.id);
			}
			Main.GetInstance().GetServer().UnlockPeopleForAttack(list, delegate
			{
			});
			m_possibleMatches.Clear();
		}
	}

	private void Awake()
	{
		m_possibleMatches = new List<PlayerStatusModel>();
	}

	public void Show()
	{
		// Ignored while a search or an attack start is in progress.
		if (GlobalVars.inFindingNextMatch || GlobalVars.inStartPlayerAttack)
		{
			return;
		}
		WinMgr.GetInstance().CloseUIs();
		Main.GetInstance().GameInput.OnOpenWindow();
		singlePlayerWin.SetActive(false);
		worldMapWin.gameObject.SetActive(false);
		PlayerModel pm = Main.GetInstance().pm;
		pm.ClearUnseenBattleNotifs();
		Main.GetInstance().SavePlayerModel();
		// Below age 3 only the single-player window opens; otherwise the world map opens with it
		// once the show animation completes.
		if (pm.GetAge() < 3)
		{
			WinMgr.GetInstance().SetActiveAnimated(WinMgr.GetInstance().combatSelectWin.gameObject, true, delegate
			{
				singlePlayerWin.SetActive(true);
			});
		}
		else
		{
			WinMgr.GetInstance().SetActiveAnimated(WinMgr.GetInstance().combatSelectWin.gameObject, true, delegate
			{
				singlePlayerWin.gameObject.SetActive(true);
				worldMapWin.gameObject.SetActive(true);
			});
		}
		Main.GetInstance().SetMainCameraRender(false);
	}

	public void Hide()
	{
		Main.GetInstance().SetMainCameraRender(true);
		singlePlayerWin.SetActive(false);
		worldMapWin.gameObject.SetActive(false);
		WinMgr.GetInstance().SetActiveAnimated(base.gameObject, false, null);
	}

	public void OnEnable()
	{
		WinMgr.GetInstance().AddOpenedWindow(base.gameObject);
		// Refreshes the window without showing the campaign attack window.
		UpdateUI(false);
	}

	private void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(base.gameObject);
	}

	/// <summary>
	/// Shows the campaignsContainer child named after the current campaign and refreshes it, shows
	/// the world map button only from age 3, and opens the advance window when the campaign manager
	/// asks for it. A missing campaign child is skipped without error.
	/// </summary>
	public void UpdateUI(bool showAttackWin = true)
	{
		CampaignWinController campaignWinController = FindCurrentCampaignWinController(m_campaignMgr.GetCurrentCampaign());
		if (campaignWinController != null)
		{
			if (!campaignWinController.IsInitialized())
			{
				DBG.Log("CampaignWinController has not been initialized!", DBG.LogSeverity.ERROR);
			}
			SetCurrentCampaignVisible(m_campaignMgr.GetCurrentCampaign().ToString());
			campaignWinController.UpdateUI(showAttackWin);
		}
		bool flag = Main.GetInstance().pm.GetAge() >= 3;
		if (gotoWorldMapButton != null)
		{
			gotoWorldMapButton.SetActive(flag);
		}
		worldMapWin.UpdateUI();
		if (m_campaignMgr.ShouldAdvanceCampaign())
		{
			campaignAdvanceWin.SetActive(true);
		}
	}

	/// <summary>
	/// Compares child names with the campaign's string form; only the matching child is left
	/// active.
	/// </summary>
	private void SetCurrentCampaignVisible(string currentCampaign)
	{
		for (int i = 0; i < campaignsContainer.transform.childCount; i++)
		{
			GameObject gameObject = campaignsContainer.transform.GetChild(i).gameObject;
			if (gameObject.name == currentCampaign)
			{
				gameObject.SetActive(true);
			}
			else
			{
				gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Returns null when no child carries the campaign's name.
	/// </summary>
	public CampaignWinController FindCurrentCampaignWinController(TagEnum currentCampaign)
	{
		for (int i = 0; i < campaignsContainer.transform.childCount; i++)
		{
			GameObject gameObject = campaignsContainer.transform.GetChild(i).gameObject;
			if (gameObject.name == currentCampaign.ToString())
			{
				return gameObject.GetComponent<CampaignWinController>();
			}
		}
		return null;
	}

	/// <summary>
	/// Builds the match cost text, wrapped in error colour when the held amount is below the cost
	/// and followed by the resource icon; it does nothing below age 3.
	/// </summary>
	private void UpdateFindMatchUI()
	{
		PlayerModel pm = Main.GetInstance().pm;
		if (pm.GetAge() < 3)
		{
			return;
		}
		int totalStat = pm.GetTotalStat(GlobalVars.nextMatchCostKey);
		string empty = string.Empty;
		empty = ((totalStat >= pm.GetNextMatchCost()) ? (empty + NumericFormatter.ToDelimitedString(pm.GetNextMatchCost())) : (empty + UIMarkup.errorColor + NumericFormatter.ToDelimitedString(pm.GetNextMatchCost()) + UIMarkup.endMarkup));
		empty += UIMarkup.GetResourceTextIcon(GlobalVars.nextMatchCostKey);
	}
}
