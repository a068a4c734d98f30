using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Alliance tab view: the member list of one alliance (allianceTrue) or, when the id is -1, a list
/// of suggested public alliances (allianceFalse). Join and leave share one pending flag and a 2
/// second button cooldown.
/// </summary>
public class AllianceViewController : MonoBehaviour
{
	public GameObject allianceTrue;
	public GameObject allianceFalse;
	public GameObject myAllianceSlotContainer;
	public GameObject myAllianceSlot;

	public UILabel alliesLabel;
	public UILabel languageLabel;
	public UILabel rulesLabel;
	public UILabel minimumGloryLabel;
	public UILabel totalGloryLabel;
	public UILabel allianceNameLabel;
	public UISprite allianceCrestSprite;
	public UILabel mottoLabel;
	public UILabel descLabel;
	public GameObject leaveButton;
	public UISprite leaveButtonSprite;
	public UILabel leaveButtonLabel;
	public GameObject joinButton;
	public UISprite joinButtonSprite;
	public UILabel joinButtonLabel;
	public UILabel totalAlliesTitleLabel;
	public UILabel languageTitleLabel;
	public UILabel rulesTitleLabel;
	public UILabel minGloryTitleLabel;
	public UILabel totalGloryTitleLabel;
	public GameObject suggestedAlliancesSlotContainer;
	public GameObject suggestedAllianceSlot;
	public UILabel joinTitle;
	private Clan2 currentClan = null;
	private int currentClanGloryRequirement = 0;

	/// <summary>
	/// Id the view currently shows. Server callbacks compare against it to drop replies for a panel
	/// the player has already moved away from.
	/// </summary>
	private int currentClanId = -1;
	/// <summary>
	/// Compared case-insensitively against "PRIVATE" when joining, and lowercased to build the
	/// rules loc key.
	/// </summary>
	private string currentClanPrivacy = "PUBLIC";
	private double m_lastButtonAction;
	private bool m_pendingRequest = false;
	private double m_lastPendingRequest;
	private bool m_showingLoadAnimation = false;
	/// <summary>
	/// Set before the suggestion request and cleared once the reply is handled and every suggestion
	/// slot is built.
	/// While it is true, the window skips UpdateUI and only shows the loading animation.
	/// </summary>
	private bool m_viewRefreshing = false;

	/// <summary>
	/// 	Method called once at scene startup.
	/// </summary>
	public void Init()
	{
		//As we are instantiating manually and then parenting to inner scroll wins
		//we need to manually set this ref.
		myAllianceSlot.gameObject.Parent(gameObject);
		NGUITools.SetActive(myAllianceSlot, false);

		suggestedAllianceSlot.gameObject.Parent(gameObject);
		NGUITools.SetActive(suggestedAllianceSlot, false);

		UIEventListener.Get(leaveButton).onClick = delegate(GameObject go)
		{
			LeaveAlliance();
		};

		UIEventListener.Get(joinButton).onClick = delegate(GameObject go)
		{
			JoinAlliance();
		};
	}

	/// <summary>
	/// 	Whether or not an alliance is refreshing its suggested alliance list.
	/// </summary>
	public bool IsViewRefreshing()
	{
		return m_viewRefreshing;
	}


	/// <summary>
	/// 	Show the loading animation while the view refreshes.
	/// </summary>
	public void ShowLoadingAnimation()
	{
		// The flag keeps show and hide calls balanced, so repeated calls never stack the saving
		// animation.
		if (!m_showingLoadAnimation)
		{
			WinMgr.GetInstance().ShowSavingAnimation();
			m_showingLoadAnimation = true;
		}
	}


	/// <summary>
	/// 	Hide the loading animation when the view can refresh again.
	/// </summary>
	public void HideLoadingAnimation()
	{
		if (m_showingLoadAnimation)
		{
			WinMgr.GetInstance().HideSavingAnimation();
			m_showingLoadAnimation = false;
		}
	}


	/// <summary>
	/// 	Called once the clan list is returned from the server, starts populating the view.
	/// </summary>
	/// <param name="clans">Fetched clan data.</param>
	private void OnGetAllianceListComplete(List<Clan2> clans)
	{
		// Run on Main, not on this behaviour, so slot building goes on even if this view is
		// deactivated or animated out partway through.
		Main.GetInstance().StartCoroutine(_OnGetAllianceListComplete(clans));
	}

	/// <summary>
	/// When clans is null, no slots are built, but m_viewRefreshing is still cleared and the
	/// animation hidden.
	/// </summary>
	private System.Collections.IEnumerator _OnGetAllianceListComplete(List<Clan2> clans)
	{
		if (clans != null)
		{
			// reload clan suggestions
			suggestedAlliancesSlotContainer.SetActive(false);
			foreach (Clan2 clan in clans)
			{
				// less aggressive method to generate them so the game continues responding to input
				GameObject slot = NGUITools.AddChild(suggestedAlliancesSlotContainer, suggestedAllianceSlot);
				slot.name = clan.clanName;
				slot.GetComponent<AllianceSlotController>().Init(clan);
				NGUITools.SetActive(slot, true);
				// Yields a frame per slot. With 20 clans the list takes 20 frames to fill, but
				// input keeps being handled.
				yield return 0;
			}
			suggestedAlliancesSlotContainer.SetActive(true);
			suggestedAlliancesSlotContainer.GetComponent<UIGrid>().Reposition();
			suggestedAlliancesSlotContainer.GetComponent<UIScrollView>().ResetPosition();
		}
		
		HideLoadingAnimation();
		m_viewRefreshing = false;
	}

	/// <summary>
	/// Shows the member list for clanId, or loads suggestions when clanId is -1. reload is accepted
	/// but not read here.
	/// </summary>
	public void UpdateUI(int clanId, bool reload = true)
	{
		// Runs first so a request whose reply never arrived stops blocking join and leave once
		// MINOR_REQUEST_TIMEOUT_TIME has passed.
		PendingRequestTimeCheck();
		
		joinTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_join_title");
		leaveButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_leave_button");
		joinButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_join_button");
		totalAlliesTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_total_allies");
		languageTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_language");
		rulesTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_rules");
		minGloryTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_minimum_glory");
		totalGloryTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_total_glory");

		currentClanId = clanId;
		if (clanId == -1)
		{
			//No clan member, is not in an alliance.
			ClearSuggestedSlots();
			
			GetAlliancesListTELRILIOParameters parmas = new GetAlliancesListTELRILIOParameters();
			parmas.SetPrivacy(GetAlliancesListTELRILIOParameters.Privacy.PUBLIC);
			// Suggestions are limited to public alliances below the member cutoff whose glory
			// requirement fits the player's current rating.
			parmas.SetMaxMemberCount(GlobalVars.SuggestedAllianceMemberCutoff);
			parmas.SetRatingRequirement((int)Main.GetInstance().psm.rating);
			m_viewRefreshing = true;
			ShowLoadingAnimation();
			Main.GetInstance().GetServer().GetAlliancesList(parmas, OnGetAllianceListComplete);

			allianceFalse.SetActive(true);
			allianceTrue.SetActive(false);
		}
		else
		{
			//Has a clan, might be this alliance or a different one.
			leaveButton.SetActive(false);
			joinButton.SetActive(false);
			
			//Clear existing pools
			ClearMySlots();
			
			//Reset UI elements
			allianceNameLabel.text = string.Empty;
			mottoLabel.text = string.Empty;
			descLabel.text = string.Empty;
			totalGloryLabel.text = string.Empty;
			minimumGloryLabel.text = string.Empty;
			rulesLabel.text = string.Empty;
			languageLabel.text = string.Empty;
			alliesLabel.text = string.Empty;

			Main.GetInstance().GetServer().GetAllianceMembers(clanId, delegate(Alliance alliance)
			{
				// The clanId captured here is compared with currentClanId. A reply for an alliance
				// the player has since left is ignored.
				if (alliance != null && currentClanId == clanId) //Panel was switched while call waits
				{
					if (alliance.info != null)
						currentClan = alliance.info;

					if (alliance.members != null)
					{
						// Clears again because two requests for the same id can both reach here.
						// Without this, each reply would add its own set of slots.
						if (currentClanId == clanId)
							ClearMySlots();

						//Get my alliance rank server stored
						AllianceRank myAlianceRank = AllianceRank.ALLY;
						int currentPlayerId = Main.GetInstance().pm.GetPlayerID().id;
						foreach (ClanMember member in alliance.members)
						{
							if (member.id.id == currentPlayerId)
							{
								myAlianceRank = Enums.Str2Enum<AllianceRank>(member.rank);
								break;
							}
						}
						
						//Instantiate and populate all member slots
						int rank = 1;
						foreach (ClanMember member in alliance.members)
						{
							GameObject slot = NGUITools.AddChild(myAllianceSlotContainer, myAllianceSlot);
							slot.name = rank.ToString();
							slot.GetComponent<AllianceSlotController>().Init(member, rank, currentPlayerId, myAlianceRank);
							NGUITools.SetActive(slot, true);
							
							rank++;
							myAllianceSlotContainer.GetComponent<UIGrid>().repositionNow = true;
							myAllianceSlotContainer.GetComponent<UIScrollView>().ResetPosition();
						}

						UIGrid grid = myAllianceSlotContainer.GetComponent<UIGrid>();
						// Sorting is turned off so the grid keeps server order instead of sorting
						// by slot name. With name sorting, "10" would come before "2".
						grid.sorting = UIGrid.Sorting.None;
					}		
					
					// alliance.info is read here without the null check used above, so a reply
					// without info fails at this point.
					currentClanGloryRequirement = alliance.info.ratingRequirement;
					currentClanPrivacy = alliance.info.privacy;

					if (clanId == Main.GetInstance().pm.GetClanId())
					{
						leaveButton.SetActive(true);
						joinButton.SetActive(false);
					}
					else if(!Util.HasRepairedAllianceGate() || Main.GetInstance().pm.GetClanId() != -1 || Main.GetInstance().psm.rating < currentClanGloryRequirement)
					{
						leaveButton.SetActive(false);
						joinButton.SetActive(false);
					}
					else
					{
						leaveButton.SetActive(false);
						joinButton.SetActive(true);
					}

					// members is not null-checked here, so a reply without members fails at this
					// point.
					alliesLabel.text = alliance.members.Count.ToString();
					allianceNameLabel.text = Util.UnicodeUnEscape(alliance.info.clanName);
					// The crest sprite is looked up by path on each load, replacing the field
					// assigned in the inspector.
					allianceCrestSprite = allianceTrue.transform.Find("BannerPanel/CrestSprite").GetComponent<UISprite>();
					allianceCrestSprite.SetUISpriteNameUsingXmlId("alliance_crest_" + alliance.info.crest);
					mottoLabel.text = Util.UnicodeUnEscape(alliance.info.motto);
					descLabel.text = Util.UnicodeUnEscape(alliance.info.description);
					totalGloryLabel.text = NumericFormatter.ToDelimitedString(alliance.info.rating);
					minimumGloryLabel.text = NumericFormatter.ToDelimitedString(currentClanGloryRequirement);
					rulesLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_type_" + currentClanPrivacy.ToLower());
					languageLabel.text = Util.UnicodeUnEscape(alliance.info.language);
					if (alliance.info.clean)
						languageLabel.text += " - " + Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_clean_" + alliance.info.clean.ToString().ToLower());
				}
			});
			
			allianceFalse.SetActive(false);
			allianceTrue.SetActive(true);
		}
	}

	/// <summary>
	/// 	Trigger leaving the current alliance.
	/// </summary>
	private void LeaveAlliance()
	{
		if (m_pendingRequest)
		{
			GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
			return;
		}
		// Only one confirmation per 2 seconds. The timestamp is taken when the popup opens, not
		// when it is confirmed.
		if ((m_lastButtonAction + 2.0) < Main.getTime())
		{
			m_lastButtonAction = Main.getTime();
			string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_leave_confirmation_title");
			string body = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_leave_confirmation_body");
			WinMgr.GetInstance().ShowOkCancelPopup(title, body, action, null);
		}
		else
		{
			GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
		}
	}
	
	/// <summary>
	/// Called when the leave confirmation is confirmed. After leaving, the view switches to
	/// suggestions (-1).
	/// </summary>
	void action()
	{
		StartPendingRequest();
		Main.GetInstance().pm.LeaveAlliance(delegate()
		{
			WinMgr.GetInstance().AllianceWin.UpdateUI();
			UpdateUI(-1);
			FinishPendingRequest();
		});
	}


	/// <summary>
	/// 	Trigger joining the selected alliance.  May require permission.
	/// </summary>
	private void JoinAlliance()
	{
		// Checks run in this order: gate, already a member, glory, pending request. Only after all
		// of them pass is the cooldown stamp taken.
		if (!Util.HasRepairedAllianceGate())
		{
			GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_need_repair"));
			return;
		}
		if (Main.GetInstance().pm.GetClanId() != -1)
		{
			GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_already_in_alliance"));
			return;
		}
		if (Main.GetInstance().psm.rating < currentClanGloryRequirement)
		{
			GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_need_more_glory"));
			return;
		}
		if (m_pendingRequest)
		{
			GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
			return;
		}

		if ((m_lastButtonAction + 2.0) < Main.getTime())
		{
			m_lastButtonAction = Main.getTime();
			// A private alliance gets a join request with a message. The player's clan id and
			// alliance data are not updated on success.
			if (currentClanPrivacy.Equals("PRIVATE", StringComparison.InvariantCultureIgnoreCase)) //Private cant join right away.
			{
				WinMgr.GetInstance().ShowInputPopup(allianceNameLabel.text, Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_join_request_body"),
				                                    delegate(string body)
				{
					// Escaped before sending, so quotes and non-ASCII text survive the server
					// request.
					body = Util.EscapeStringValue(body);
					body = Util.UnicodeEscape(body);
					StartPendingRequest();
					Main.GetInstance().pm.JoinAlliance(currentClanId, body, delegate(bool success)
					{
						if (success)
						{
						}
						else
						{
							GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_cant_happen"));
						}
						FinishPendingRequest();
					});
				});
			}
			else
			{
				StartPendingRequest();
				// The clan is captured now because currentClan can be replaced by another
				// GetAllianceMembers reply before the join callback runs.
				Clan2 clanToJoin = currentClan;
				int clanIdToJoin = currentClanId;
				Main.GetInstance().pm.JoinAlliance(clanIdToJoin, string.Empty, delegate(bool success)
				{
					if (success)
					{
						Main.GetInstance().pm.Alliance = clanToJoin;

						Main.GetInstance().pm.SetClanId(clanIdToJoin);
						Main.GetInstance().pm.SetAllianceNameAndCrest(clanToJoin.clanName, clanToJoin.crest);

                        // Fire Game Event
                        Analytics.GetEvent<AllianceUserEvent>().Join(clanIdToJoin);
                        
						QuestMgr.AddLifetimeStat(TagEnum.alliances_joined, 1);
						WinMgr.GetInstance().AllianceWin.SetBackButtonInactive();
						WinMgr.GetInstance().AllianceWin.UpdateUI();
						// Shows the newly joined alliance, using the id captured when the join
						// was sent.
						WinMgr.GetInstance().AllianceWin.RefreshAllianceView(clanIdToJoin, true);

                        // Fire DM Alliance join
                        Adjust.trackEvent("joinedAlliance");
                    }
					else
					{
						GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_cant_happen"));
					}
					FinishPendingRequest();
				});
			}
		}
		else
		{
			GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
		}
	}
	
	private void PendingRequestTimeCheck()
	{
		// Example: with a timeout of 10 and a request at time 100, the lock is released by the
		// first UpdateUI after time 110.
		if (m_pendingRequest && ((m_lastPendingRequest + GlobalVars.MINOR_REQUEST_TIMEOUT_TIME) < Main.getTime()))
		{
			FinishPendingRequest();
		}
	}
	
	
	private void StartPendingRequest()
	{
		m_pendingRequest = true;
		m_lastPendingRequest = Main.getTime();
		if (joinButtonSprite != null)
		{
			joinButtonSprite.spriteName = "ButtonDEAD";
		}
		if (leaveButtonSprite != null)
		{
			leaveButtonSprite.spriteName = "ButtonDEAD";
		}
		
	}
	
	private void FinishPendingRequest()
	{
		m_pendingRequest = false;
		if (joinButtonSprite != null)
		{
			joinButtonSprite.spriteName = "ButtonGreen";
		}
		if (leaveButtonSprite != null)
		{
			leaveButtonSprite.spriteName = "ButtonGreen";
		}
		
	}
	
	/// <summary>
	/// Iterates backwards so destroying children does not shift the indices still to visit.
	/// </summary>
	private void ClearMySlots()
	{
		for (int i = myAllianceSlotContainer.transform.childCount - 1; i >= 0; --i)
		{
			NGUITools.Destroy(myAllianceSlotContainer.transform.GetChild(i).gameObject);
		}
	}
	
	private void ClearSuggestedSlots()
	{
		for (int i = suggestedAlliancesSlotContainer.transform.childCount - 1; i >= 0; --i)
		{
			NGUITools.Destroy(suggestedAlliancesSlotContainer.transform.GetChild(i).gameObject);
		}
	}
	
	/// <summary>
	/// 	Get the AllianceSlotController for the current user, or NULL.
	/// </summary>
	public AllianceSlotController GetCurrentUserSlotController()
	{
		//Current user will always be in the 'My Alliance' view and can't leave/join/ and isn't queried
		//with the others.
		for (int i = 0; i < myAllianceSlotContainer.transform.childCount; ++i)
		{
			Transform child = myAllianceSlotContainer.transform.GetChild(i);
			if (child != null)
			{
				AllianceSlotController controller = child.GetComponent<AllianceSlotController>();
				if (controller.isCurrentPlayer)
					return controller;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Hides the info win if it's active on the player slots or suggestions.
	/// We are assuming that you should only be able to hover over one slot at a time.
	/// </summary>
	public void HideInfoWins()
	{
		if (allianceTrue.activeSelf)
		{
			for (int i = 0; i < myAllianceSlotContainer.transform.childCount; i++)
			{
				GameObject o = myAllianceSlotContainer.transform.GetChild(i).gameObject;
				AllianceSlotController s = o.GetComponent<AllianceSlotController>();
				s.HideInfoWin();
			}
		}
		else
		{
			for (int i = 0; i < suggestedAlliancesSlotContainer.transform.childCount; i++)
			{
				GameObject o = suggestedAlliancesSlotContainer.transform.GetChild(i).gameObject;
				AllianceSlotController s = o.GetComponent<AllianceSlotController>();
				s.HideInfoWin();
			}
		}
	}
}
