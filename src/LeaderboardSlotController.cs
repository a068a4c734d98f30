/*
 * Drives one row of a leaderboard list, showing either a player (from leaderboard data or a social
 * friend) or an alliance by switching between two content roots. Init wires the inspect and visit
 * buttons; LoadData or UpdateAlliance then fill the labels. The visit handler chooses between
 * visiting a player and opening an alliance by checking which content root is active. The inspect
 * click first hides other rows' info windows through the leaderboard window. EnableInfoWindow then
 * opens this row's window only if the row's data version does not exceed the running build's minor
 * version.
 */
using UnityEngine;

public class LeaderboardSlotController : MonoBehaviour
{
    public  PlayerID playerID { get; private set; }

    /// <summary>
    /// Set only by UpdateAlliance and read by the visit handler when alliance content is showing,
    /// so it holds the last alliance loaded into this row.
    /// </summary>
    int m_clanId;

    public GameObject playerContent;
    public GameObject allianceContent;

    public UILabel userLabel;
    public UILabel userDescLabel;
    public UISprite leagueIcon;

    public UILabel allianceLabel;
    public UILabel allianceDescLabel;
    public UILabel memberCountLabel;

    public UILabel levelLabel;
    public UISprite levelSprite;
    public UILabel trophiesLabel;
    public UILabel countLabel;

    public GameObject infoWindow;
    public GameObject slotButton;
    public GameObject visitButton;

    //Rating Change highlight
    public GameObject ratingChangeWin;
    public GameObject ratingUp;
    public GameObject ratingDown;
    public UILabel ratingChangeLabel;


    [HideInInspector]
    public int count;

    public int rating;
    public int storedRating;

    /// <summary>
    /// Only the leaderboard LoadData overwrites this, so friend and alliance rows keep the default
    /// of 1 when EnableInfoWindow compares versions.
    /// </summary>
    private int slotDataVersion = 1;

    public void Init()
    {
        visitButton.transform.Find("Label").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_visit_button");

        UIEventListener.Get(slotButton).onClick +=
        delegate(GameObject go)
        {
            DBG.AddEventHistory("leaderboard_inspect_click");
            WinMgr.GetInstance().leaderboardWin.HideInfoWins();
            EnableInfoWindow();
        };

        UIEventListener.Get(visitButton).onClick +=
        delegate(GameObject go)
        {
            DBG.AddEventHistory("leaderboard_visit_click");
            if(playerContent.activeSelf)
            {
                VisitPlayer(playerID);
            }
            else
            {
                ViewAlliance(m_clanId);
            }
        };
    }

    /// <summary>
    /// The leading newline puts the alliance on a second line when this is appended to the nation
    /// text. The crest tag is inline markup followed by the unescaped name.
    /// </summary>
    string AllianceName(LeaderboardWinController.LeaderboardData ld)
    {
        if(!string.IsNullOrEmpty(ld.allianceName))
        {
            return "\n" + "[alliance_crest_" + ld.allianceCrest.ToString() + "]" + Util.UnicodeUnEscape(ld.allianceName);
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns empty for the default nation, so the description can consist of the alliance line
    /// alone, starting with its newline.
    /// </summary>
    string NationName(LeaderboardWinController.LeaderboardData ld)
    {
        if(ld.nation != TagEnum.DEFAULT)
        {
            return NationConfig.Get(ld.nation).GetDisplayName() + " - " + Age.GetAgeName(ld.age);
        }

        return string.Empty;
    }


    public void LoadData(LeaderboardWinController.LeaderboardData ld)
    {
        // Naming the object after the player makes the row identifiable in the scene hierarchy.
        gameObject.name = ld.id.name;
        playerID = ld.id;

        playerContent.SetActive(true);
        allianceContent.SetActive(false);

        userLabel.text = UIMarkup.GetLeagueTextIcon(ld.league, ld.division, ld.season) + " " + Util.UnicodeUnEscape(ld.id.name);



        userDescLabel.text = NationName(ld) + AllianceName(ld);
        userDescLabel.fontSize = 42;
        levelLabel.gameObject.SetActive(true);
        levelLabel.text = Main.GetInstance().pm.GetLevel(ld.xp).ToString();
        trophiesLabel.text = NumericFormatter.ToDelimitedString(ld.trophies);
        countLabel.text = this.count + ".";
        slotDataVersion = ld.playerDataVersion;
    }

    /// <summary>
    /// Compares the live rating with storedRating. For example, with a stored value of 100 and a
    /// current value of 112, the up marker shows with "12"; with a current value of 90, the down
    /// marker shows with "-10". When the values are equal, the highlight is hidden.
    /// </summary>
    void GetRatingDifference()
    {
        rating = (int)Main.GetInstance().psm.rating;

        if(rating != storedRating)
        {
            ratingChangeWin.SetActive(true);

            if(rating > storedRating)
            {
                ratingUp.SetActive(true);
                ratingDown.SetActive(false);
                ratingChangeLabel.color = new Color32(249, 86, 42, 255);
            }
            else
            {
                ratingUp.SetActive(false);
                ratingDown.SetActive(true);
                ratingChangeLabel.color = new Color32(41, 144, 0, 255);
            }
            ratingChangeLabel.text = (rating - storedRating).ToString();
        }
        else
        {
           ratingChangeWin.SetActive(false);
        }
    }

    /// <summary>
    /// Taking the live rating as the new baseline makes the difference zero, so the following call
    /// hides the highlight.
    /// </summary>
    void ClearRatingDifference()
    {
        storedRating = (int)Main.GetInstance().psm.rating;
        GetRatingDifference();
    }

    public void UpdateAlliance(Clan2 clan)
    {
        this.m_clanId = clan.clanId;

        playerContent.SetActive(false);
        allianceContent.SetActive(true);

        allianceLabel.text = Util.UnicodeUnEscape(clan.clanName);
        allianceDescLabel.text = Util.UnicodeUnEscape(clan.motto);
        levelLabel.gameObject.SetActive(false);
        levelSprite.SetUISpriteNameUsingXmlId("alliance_crest_" + clan.crest, false);
        trophiesLabel.text = NumericFormatter.ToDelimitedString(clan.rating);
        memberCountLabel.text = clan.memberCount.ToString();
        countLabel.text = this.count + ".";
    }


    /// <summary>
    /// Friends carry no league, nation or crest, so only the name is shown, and the alliance name
    /// becomes the whole description.
    /// </summary>
    public void LoadData(SocialFriend friend)
    {
        PlayerID id = new PlayerID();
        id.id = friend.userId;
        id.name = friend.name;

        playerID = id;

        playerContent.SetActive(true);
        allianceContent.SetActive(false);

        userLabel.text = Util.UnicodeUnEscape(friend.name);
        userDescLabel.text = Util.UnicodeUnEscape(friend.allianceName);
        levelLabel.gameObject.SetActive(true);
        levelLabel.text = Main.GetInstance().pm.GetLevel((double)friend.level).ToString();
        trophiesLabel.text = NumericFormatter.ToDelimitedString(friend.rating);
        countLabel.text = this.count + ".";
    }


    void VisitPlayer(PlayerID id)
    {
        // Closes this row's info window before the leaderboard is hidden and the visit starts.
        SetEnableInfoWindow(false);
        WinMgr.GetInstance().HideLeaderboard();
        Main.GetInstance().StartPlayerVisit(id);
    }

    void ViewAlliance(int allianceId)
    {
        SetEnableInfoWindow(false);
        WinMgr.GetInstance().HideLeaderboard();
        WinMgr.GetInstance().ShowAllianceManagerWin(allianceId);
    }

    /// <summary>
    /// Skips the viewer's own player row; alliance rows pass this check because playerContent is
    /// inactive. The version check below decides the final state regardless of the first branch.
    /// For example, with slotDataVersion 3 and minor version 2, the window ends up closed.
    /// </summary>
    public void EnableInfoWindow()
    {
        if (playerContent.activeSelf && Main.GetInstance().pm.id.id == playerID.id)
            return;

        bool isActive = infoWindow.activeSelf;
        if(isActive == false)
        {
            SetEnableInfoWindow(isActive == false);
        }

        int buildNumber = Main.GetInstance().buildVersion.VersionMinor;

        if(slotDataVersion <= buildNumber)
        {
            SetEnableInfoWindow(true);
        }
        else
        {
            SetEnableInfoWindow(false);
        }
    }

    public void SetEnableInfoWindow(bool isActive)
    {
        infoWindow.SetActive(isActive);
    }

    /// <summary>
    /// Closes the info window through NGUITools rather than a direct SetActive call.
    /// </summary>
    public void Reset()
    {
        NGUITools.SetActive(this.infoWindow, false);
    }
}
