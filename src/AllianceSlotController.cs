/*
 * Fills and handles one row of the alliance window in one of three modes, chosen by which Init
 * overload runs: a member of the user's alliance, an alliance search result, or a social friend.
 * Member mode compares the member's rank with the viewer's. It then wires either the leader info
 * window (info, visit, promote, demote, kick) or the plain one (info, visit); the viewer's own row
 * opens no info window. Clicking a row asks the alliance window to close all info windows, then
 * opens this row's unless it was already open, so clicking acts as a toggle. Rank changes and
 * kicks go to the server and update the row only when the callback reports success.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AllianceSlotController : MonoBehaviour
{
    public UILabel numberInListLabel;
    public UILabel memberLabel;
    public UILabel memberRankLabel;
	public UISprite crestSprite;
    public UILabel levelLabel;
    public UILabel assistanceReceivedLabel;
    public UILabel assistanceGivenLabel;
    public UILabel gloryLabel;

    public GameObject infoWin;
    public GameObject leaderInfoWin;

    public GameObject infoHideButton;
    public GameObject infoLeaderHideButton;

    public GameObject leaderInfoButton;
    public GameObject leaderVisitButton;
    public GameObject leaderPromoteButton;
    public GameObject leaderDemoteButton;
    public GameObject leaderKickButton;

    public UILabel leaderInfoButtonLabel;
    public UILabel leaderVisitButtonLabel;
    public UILabel leaderPromoteButtonLabel;
    public UILabel leaderDemoteButtonLabel;
    public UILabel leaderKickButtonLabel;

    // for search friends tab
    public GameObject visitButton;
    public GameObject joinButton;
    public GameObject infoButton;
    public UILabel joinButtonLabel;
    public UILabel infoButtonLabel;
    public UILabel visitButtonLabel;
    public UILabel membersTitleLabel;

    /// <summary>
    /// Glory rating, set by the member and friend Init overloads but not by the alliance one.
    /// </summary>
    public int Rating { get; private set; }
	
	/// <summary>
	/// True when the viewer's rank compares above this member's, which selects the leader info
	/// window over the plain one. Only the member Init sets it, so alliance and friend rows leave
	/// it false.
	/// </summary>
	private bool isHigherRank;
	/// <summary>
	/// Set when a member row belongs to the viewing user; such a row never shows an info window.
	/// </summary>
	public bool isCurrentPlayer;
	private ClanMember clanMember;
	/// <summary>
	/// Parsed from the member's rank string and changed locally after successful promotions and
	/// demotions; userRank holds the viewer's rank passed to Init.
	/// </summary>
	private AllianceRank clanMemberRank;
	private AllianceRank userRank;

	public void Init(ClanMember cm, int numberInList, int userId, AllianceRank userRank)
	{
		// Example: numberInList 3 gives the label "3.".
		numberInListLabel.text = numberInList.ToString() + ".";
		memberLabel.text = Util.UnicodeUnEscape(cm.id.name);
        // The lower-cased rank string selects the localized rank name; PromotePlayer and
        // DemotePlayer rebuild the same key from the enum name.
        memberRankLabel.text =
            Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_rank_" + cm.rank.ToLower());
        levelLabel.text = Main.GetInstance().pm.GetLevel(cm.xp).ToString();
        gloryLabel.text = NumericFormatter.ToDelimitedString(cm.rating);
        assistanceGivenLabel.text = cm.assistGiven.ToString();
        assistanceReceivedLabel.text = cm.assistReceived.ToString();
        Rating = cm.rating;

		// Records whether infoWin was open before every row's info window is closed, so clicking
		// an open row closes it and clicking another moves the window there.
		UIEventListener.Get(gameObject).onClick = delegate(GameObject go) {
			bool wasShownBeforeOpenened = infoWin.activeSelf == true;
			WinMgr.GetInstance().AllianceWin.HideInfoWins();
			if (!wasShownBeforeOpenened)
			{
				ShowInfoWin();
			}
        };

		if (infoHideButton != null) {
			UIEventListener.Get(infoHideButton).onClick = delegate(GameObject go) {
                HideInfoWin();
            };
		}
		if (infoLeaderHideButton != null) {
			UIEventListener.Get(infoLeaderHideButton).onClick = delegate(GameObject go) {
                HideInfoWin();
            };
		}

		// cm.rank must match an AllianceRank name for this parse. Larger enum values are higher
		// ranks here, since promotion adds one, so a negative CompareTo means the member is below
		// the viewer.
		clanMemberRank = Enums.Str2Enum<AllianceRank>(cm.rank);
		this.userRank = userRank;
		isHigherRank = clanMemberRank.CompareTo(userRank) < 0;

		clanMember = cm;
		isCurrentPlayer = userId == clanMember.id.id;
		
		// The viewer's own row wires no action buttons.
		if (!isCurrentPlayer) {
			
			if (isHigherRank) {
			
				// Leader section
				if(leaderInfoButtonLabel) {
                    leaderInfoButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_info_button");
				}
				if(leaderVisitButtonLabel) {
                    leaderVisitButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_visit_button");
				}
				if(leaderPromoteButtonLabel) {
                    leaderPromoteButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_promote_button");
				}
				if(leaderDemoteButtonLabel) {
                    leaderDemoteButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_demote_button");
				}
				if(leaderKickButtonLabel) {
                    leaderKickButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_kick_button");
				}
				
				
				// Handlers read the clanMember field assigned above, so they act on this row's
				// member.
				UIEventListener.Get(leaderInfoButton).onClick = delegate(GameObject go) {
                    PlayerInfo(clanMember.id);
                };
				UIEventListener.Get(leaderVisitButton).onClick = delegate(GameObject go) {
                    VisitPlayer(clanMember.id);
                };
				UIEventListener.Get(leaderPromoteButton).onClick = delegate(GameObject go) {
                    PromotePlayer();
                };
				UIEventListener.Get(leaderDemoteButton).onClick = delegate(GameObject go) {
                    DemotePlayer();
                };
				UIEventListener.Get(leaderKickButton).onClick = delegate(GameObject go) {
                    KickPlayer();
                };
			}
			else
			{
				// Members section
				if(infoButtonLabel) {
                    infoButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_info_button");
				}
				if(visitButtonLabel) {
                    visitButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_visit_button");
				}
				
				UIEventListener.Get(infoButton).onClick = delegate(GameObject go) {
                    PlayerInfo(clanMember.id);
                };
				UIEventListener.Get(visitButton).onClick = delegate(GameObject go) {
                    VisitPlayer(clanMember.id);
                };
			}
		}
	}

	public void Init(Clan2 clan)
	{
		memberLabel.text = Util.UnicodeUnEscape(clan.clanName);
        // The crest sprite is looked up by the alliance's crest value; the rank label shows the
        // alliance's privacy type instead.
        crestSprite.SetUISpriteNameUsingXmlId("alliance_crest_" + clan.crest, false);
        memberRankLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_type_" + clan.privacy.ToLower());
        // The assistance-received label is reused for the member count: memberCount 12 gives "12/"
        // followed by GlobalVars.AllianceMemberCap.
        assistanceReceivedLabel.text = clan.memberCount.ToString() + "/" + GlobalVars.AllianceMemberCap;
        gloryLabel.text = NumericFormatter.ToDelimitedString(clan.rating);

        // Clicking an alliance row opens that alliance's view, enabling the back control for it
        // first.
        UIEventListener.Get(gameObject).onClick = delegate(GameObject go)
        {
            WinMgr.GetInstance().AllianceWin.SetBackActive(clan.clanId);
            WinMgr.GetInstance().AllianceWin.RefreshAllianceView(clan.clanId, true);
        };

        if (joinButtonLabel)
        {
            joinButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_join_button");
        }
        if (infoButtonLabel)
        {
            infoButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_info_button");
        }
        if (membersTitleLabel)
        {
            membersTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_members");
        }
    }

    public void Init(SocialFriend friend)
    {
        memberLabel.text = Util.UnicodeUnEscape(friend.name);
        memberRankLabel.text = Util.UnicodeUnEscape(friend.allianceName);
        levelLabel.text = Main.GetInstance().pm.GetLevel(friend.level).ToString();
        gloryLabel.text = NumericFormatter.ToDelimitedString(friend.rating);
        Rating = friend.rating;

        UIEventListener.Get(gameObject).onClick = delegate(GameObject go) {
			bool wasShownBeforeOpenened = infoWin.activeSelf == true;
			WinMgr.GetInstance().AllianceWin.HideInfoWins();
			if (!wasShownBeforeOpenened)
			{
				ShowInfoWin();
			}
        };

		if (infoHideButton != null) {
			UIEventListener.Get(infoHideButton).onClick = delegate(GameObject go) {
                HideInfoWin();
            };
		}
		if (infoLeaderHideButton != null) {
			UIEventListener.Get(infoLeaderHideButton).onClick = delegate(GameObject go) {
                HideInfoWin();
            };
		}

        if (visitButtonLabel)
        {
            visitButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_visit_button");
        }

        // allianceId -1 means the friend has no alliance; a friend in an alliance gets a button
        // that opens that alliance's view.
        if (friend.allianceId != -1)
        {
            if (joinButtonLabel)
            {
                joinButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_alliance_button");
            }
            if (joinButton)
            {
                UIEventListener.Get(joinButton).onClick = delegate(GameObject go)
                {
                    HideInfoWin();
                    WinMgr.GetInstance().AllianceWin.RefreshAllianceView(friend.allianceId, true);
                };
            }
        }
        else
        {
            // The viewer's alliance id is read once here and captured by the invite handler. Only
            // viewers in an alliance at ELDER or above can invite; anyone else sees the invite
            // label on a button whose collider is disabled, so it cannot be clicked.
            int allianceId = Main.GetInstance().pm.GetClanId();
            if (allianceId != -1 && Main.GetInstance().pm.GetAllianceRank() >= AllianceRank.ELDER)
            {
                if (joinButtonLabel)
                {
                    joinButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_invite_button");
                }
                if (joinButton)
                {
                    UIEventListener.Get(joinButton).onClick = delegate(GameObject go)
                    {
                        HideInfoWin();
                        // The invite result is ignored and no message is shown either way.
                        Main.GetInstance().GetServer().InviteToAlliance(allianceId, friend.userId, success => {});
                    };
                }
            }
            else
            {
                if (joinButtonLabel)
                {
                    joinButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_invite_button");
                }
                if (joinButton)
                {
                    joinButton.GetComponent<Collider>().enabled = false;
                }
            }
        }

        UIEventListener.Get(visitButton).onClick = delegate(GameObject go)
        {
            // Builds a PlayerID from the friend's id and name, since friend rows have no
            // ClanMember.
            PlayerID playerId = new PlayerID();
            playerId.id = friend.userId;
            playerId.name = friend.name;
            VisitPlayer(playerId);
        };
    }

	/// <summary>
	/// Only the member Init sets isHigherRank or isCurrentPlayer, so alliance and friend rows use
	/// infoWin here. Demote is disabled for RECRUIT members, the lowest rank, so a demotion cannot
	/// go below it.
	/// </summary>
	private void ShowInfoWin()
	{
		if (!isCurrentPlayer) {
			if (isHigherRank) {
				if (clanMemberRank == AllianceRank.RECRUIT) {
					leaderDemoteButton.GetComponent<Collider>().enabled = false;
				} else {
					leaderDemoteButton.GetComponent<Collider>().enabled = true;
				}
				leaderInfoWin.SetActive(true);
			} else {
				infoWin.SetActive (true);
			}
		}
	}
	
	/// <summary>
	/// Mirrors the window choice made in ShowInfoWin; both view controllers' HideInfoWins call this
	/// on every row.
	/// </summary>
	public void HideInfoWin()
	{
		if (!isCurrentPlayer) {
			if (isHigherRank) {
				leaderInfoWin.SetActive (false);
			} else {
				infoWin.SetActive (false);
			}
		}
	}
	
	/// <summary>
	/// The info window is hidden at once. The player's model blob is fetched and loaded into a
	/// PlayerModel; the player info window opens only if that yields a non-empty name, and
	/// otherwise a not-available message is shown.
	/// </summary>
	private void PlayerInfo(PlayerID id)
    {
        Main.GetInstance().GetServer().GetPlayerBlob(id, Player.PlayerBlobType.Model,
            (Dictionary<string, object> modelBlob) =>
            {
                PlayerModel model = new PlayerModel();
                model.LoadData(modelBlob);
                PlayerInfoData pid = model.GetPID();
                if (!string.IsNullOrEmpty(pid.name))
                {
                    WinMgr.GetInstance().ShowPlayerInfoWin(pid);
                }
                else
                {
                    GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("info_not_available"));
                }
            });
		HideInfoWin ();
	}
	
	private void VisitPlayer(PlayerID id)
	{
		// Close the alliance menu before visiting
		HideInfoWin ();
		// Closes the whole alliance window before the visit starts.
		WinMgr.GetInstance().AllianceWin.Close();
		Main.GetInstance().StartPlayerVisit(id);
	}
	
	private void PromotePlayer()
	{
		HideInfoWin ();
		
		// Promoting a COUNCIL member requires confirmation, and on success the viewer's own row is
		// lowered one rank as well; other promotions go straight to the server.
		if (clanMemberRank == AllianceRank.COUNCIL) {
			WinMgr.GetInstance().ShowOkCancelPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_promote_leader_title"),
				string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_promote_leader_body"), Util.UnicodeUnEscape(clanMember.id.name)),
				() => {
                    Main.GetInstance().GetServer().PromoteAllianceMember(clanMember.clan.clanId, clanMember.id.id,
                        (bool success) => {
                            if (success)
                            {
                                // The rank and its label change only after the server confirms;
                                // isHigherRank is recomputed so the next click opens the right
                                // info window.
                                clanMemberRank = clanMemberRank + 1;
                                memberRankLabel.text =
                                    Main.GetInstance().miscMessagesMgr.GetWithLoc(
                                        "alliance_rank_" + clanMemberRank.ToString().ToLower());

                                isHigherRank = clanMemberRank.CompareTo(userRank) < 0;

                                // Get the current user's slot and demote it
                                AllianceSlotController asc =
                                    WinMgr.GetInstance().AllianceWin.GetCurrentUserSlotController();
                                // When no current-user slot is returned, only this row changes.
                                if (asc != null)
                                {
                                    asc.clanMemberRank = asc.clanMemberRank - 1;
                                    asc.memberRankLabel.text =
                                        Main.GetInstance().miscMessagesMgr.GetWithLoc(
                                            "alliance_rank_" + asc.clanMemberRank.ToString().ToLower());
                                }

                                Analytics.GetEvent<AllianceUserEvent>().Promote(clanMember.clan.clanId, clanMember.id.id);
                            }
                        });
                },
				null);
		} else {
            Main.GetInstance().GetServer().PromoteAllianceMember(clanMember.clan.clanId, clanMember.id.id,
                (bool success) => {
                    if (success)
                    {
                        clanMemberRank = clanMemberRank + 1;
                        memberRankLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_rank_" + clanMemberRank.ToString().ToLower());

                        isHigherRank = clanMemberRank.CompareTo(userRank) < 0;

                        Analytics.GetEvent<AllianceUserEvent>().Promote(clanMember.clan.clanId, clanMember.id.id);
                    }
		        });
        }
    }
	
	private void DemotePlayer()
	{
		HideInfoWin ();
        // A demotion asks for no confirmation; on success the rank drops one step locally and
        // isHigherRank is recomputed.
        Main.GetInstance().GetServer().DemoteAllianceMember(clanMember.clan.clanId, clanMember.id.id,
            (bool success) => {
                if (success)
                {
                    clanMemberRank = clanMemberRank - 1;
                    memberRankLabel.text =
                        Main.GetInstance().miscMessagesMgr.GetWithLoc(
                            "alliance_rank_" + clanMemberRank.ToString().ToLower());

                    isHigherRank = clanMemberRank.CompareTo(userRank) < 0;

                    Analytics.GetEvent<AllianceUserEvent>().Demote(clanMember.clan.clanId, clanMember.id.id);
                }
            });
    }

	private void KickPlayer()
	{
		HideInfoWin ();
		// Kicking asks for yes/no confirmation; on success this row's object is destroyed, which
		// removes the member from the list.
		WinMgr.GetInstance().ShowYesNoPopup(
            Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_kick_member_title"),
            string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_kick_member_body"), Util.UnicodeUnEscape(clanMember.id.name)),
            () =>
            {
                Main.GetInstance().GetServer().KickAllianceMember(clanMember.clan.clanId, clanMember.id.id, string.Empty,
                    (bool success) =>
                    {
                        if (success)
                        {
                            Analytics.GetEvent<AllianceUserEvent>().Kick(clanMember.clan.clanId, clanMember.id.id);
                            NGUITools.Destroy(gameObject);
                        }
                    });
            });
    }
}
