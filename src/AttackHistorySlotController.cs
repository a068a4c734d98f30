/*
 * Fills one row of the attack history list from an AttackHistoryData record and handles that row's
 * replay, revenge and claim buttons. init has to run first: it stores the record in m_ahd and its
 * attacker in m_player, which every later method reads. It then sets the stars, rating change,
 * time and button visibility and builds the grid of units used. ActivateClaim fills the labels for
 * the side selected by the attack or defense flag and uses m_ahd to work out refunds. Revenge runs
 * a chain of asynchronous status and server checks before it starts an attack, and claim adds
 * resources locally, marks the record redeemed and notifies the server.
 */
using BRINOTIX;
using System;
using System.Collections.Generic;
using UnityEngine;

public class AttackHistorySlotController : MonoBehaviour
{
	// Attack History Labels
	public UILabel attackerNameLabel;
	public UILabel attackersAllianceLabel;
	public UILabel attackerLevelLabel;
	public UILabel resourcesTakenLabel;
	public UILabel resourcesTakenTitleLabel;
	public UILabel timeLabel;
	public UILabel resultsLabel;
	public UILabel outcomeLabel;
	public UILabel defenseAwardLabel;
	public UILabel trophiesLabel;

	// Objects and Buttons
	public GameObject revengeButton;
	public GameObject replayButton;
	public GameObject claimButton;
	public GameObject claimPanel;
	public UILabel claimLabel;
	public UILabel claimButtonLabel;
	public UILabel claimAmountLabel;
	public UILabel revengeButtonLabel;
	public UILabel replayButtonLabel;
	
	// Individual Attack Grids
	public UIGrid troopsGrid;
	public GameObject troopSlot;
	public GameObject troopsWin;
	// Attack Stars Earned
	public GameObject starVictory50;
	public GameObject starVictory75;
	public GameObject starVictory100;
	public GameObject starVictoryClock;
	public GameObject starVictoryCivic;
	/// <summary>
	/// The shown methods never read this list; the star objects are driven from
	/// m_ahd.starTypesEarned in SetStars.
	/// </summary>
	public List<TagEnum> starsEarned; // Determines which type of stars earned.
	
	/// <summary>
	/// Always taken from ahd.attacker, so on an attack row it is the local side; revenge uses it as
	/// the target, and init hides the revenge button whenever defense is false.
	/// </summary>
	private PlayerID m_player;
	
	private AttackHistoryData m_ahd;

	// Animation
	public UITweener[] claimTweens;

	/// <summary>
	/// Set from outside; ActivateClaim checks attack first, so it takes the attack branch if both
	/// are true and fills nothing if neither is.
	/// </summary>
	public bool attack;
	public bool defense;

	/// <summary>
	/// Only meaningful once init has stored the record in m_ahd.
	/// </summary>
	public double GetAttackTime()
	{
		return m_ahd.attackTime;
	}
	
	public void init( AttackHistoryData ahd )
	{
		// troopSlot is a template that CreateSlot clones into troopsGrid; it is parented to this
		// row and switched off so the template itself is not shown.
		Util.Parent(this.troopSlot, gameObject);
		this.troopSlot.SetActive(false);
		this.m_player = ahd.attacker;
		this.m_ahd = ahd;
		SetStars();

		// The stored ratingDelta is signed from the attacker's view, so a defense row negates it.
		// Example: both runtime deltas 0, ratingDelta 12, defense true gives -12, shown in the
		// error color.
		int ratingDelta = this.defense ? ahd.defenderRatingDelta : ahd.attackerRatingDelta;
		if (ahd.defenderRatingDelta == 0 && ahd.attackerRatingDelta == 0)
		{
			// Display default rating delta, no runtime info was set
			ratingDelta = this.defense ? ahd.ratingDelta * -1 : ahd.ratingDelta;
		}
		// Zero counts as a loss here: it gets the error color and no plus sign.
		if (ratingDelta <= 0)
		{
			trophiesLabel.text = UIMarkup.errorColor+ string.Empty + ratingDelta.ToString()+ "[trophy]";
		}
		else
		{
			trophiesLabel.text = UIMarkup.darkGreenColor + "+" + ratingDelta.ToString()+ "[trophy]";
		}

		// Uses unwarped time, the same clock Revenge uses to test the target. A record at or after
		// the current time is logged as an error and leaves the label blank.
		double timeSince = Main.getUnwarpedTime() - ahd.attackTime;
		if( timeSince > 0)
		{
			timeLabel.text = string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "attack_history_time" ), UIMarkup.GetTimeString( timeSince ));
		}
		else
		{
			DBG.Log("Negative attack time detected", DBG.LogSeverity.ERROR);
			timeLabel.text = string.Empty;
		}
		resultsLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_stars"),NumericFormatter.ToDelimitedString(ahd.starsWon));
		resourcesTakenTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_resources_taken");
		// The award line appears only for a positive reward; otherwise the label is cleared.
		if( ahd.defenseReward > 0)
		{
			this.defenseAwardLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_defense_award") +" +"+NumericFormatter.ToDelimitedString(ahd.defenseReward)+UIMarkup.gemsIcon;
		}
		else
		{
			this.defenseAwardLabel.text = string.Empty;
		}
		this.replayButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_replay_button");
		this.revengeButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_revenge_button");
		// Removing each handler before adding it keeps repeated init calls on the same row from
		// stacking handlers, and removing a handler that is not attached does nothing.
		UIEventListener.Get(revengeButton).onClick -= RevengeButtonDelegate;
		UIEventListener.Get(replayButton).onClick -= ReplayButtonDelegate;
		UIEventListener.Get(claimButton).onClick -= ClaimButtonDelegate;

		UIEventListener.Get(revengeButton).onClick += RevengeButtonDelegate;
		UIEventListener.Get(replayButton).onClick += ReplayButtonDelegate;
		UIEventListener.Get(claimButton).onClick += ClaimButtonDelegate;
		
		string[] storedDataVersion = ahd.gameDataVersion.Split(new char[] {'.'});
		string atkDataVersion = string.Empty;
		if (storedDataVersion.Length > 1)
			atkDataVersion = storedDataVersion[1];
		else
			atkDataVersion = storedDataVersion[0]; //for backwards compatibility

		double ourDataVersionAsSerial = Convert.ToDouble(Main.GetInstance().GetDataVersion(true));
		double atkDataVersionAsSerial = Convert.ToDouble(atkDataVersion);

		
		// Revenge is offered only on a defense row that is neither a revenge attack itself nor
		// already revenged, and only when the attack's data version is not newer than ours.
		// Example: ours 149 and the attack's 150 keeps it at z -100.
		if (this.m_ahd.isRevengeAttack || ahd.revenged || !defense || ourDataVersionAsSerial < atkDataVersionAsSerial)
		{
			// The button is moved to z = -100 rather than deactivated, so the object and its click
			// listener stay in place; z = 0 puts it back.
			this.revengeButton.transform.position = new Vector3(this.revengeButton.transform.position.x, this.revengeButton.transform.position.y, -100);
		}
		else // show revenge button
		{
			this.revengeButton.transform.position = new Vector3(this.revengeButton.transform.position.x, this.revengeButton.transform.position.y, 0);
		}

		// Replay needs an exact string match of the version, unlike the numeric comparison used
		// for revenge.
		if (atkDataVersion != Main.GetInstance().GetDataVersion(true))
		{
			this.replayButton.transform.position = new Vector3(this.replayButton.transform.position.x, this.replayButton.transform.position.y, -100);
		}
		else // show Replay Button
		{
			this.replayButton.transform.position = new Vector3(this.replayButton.transform.position.x, this.replayButton.transform.position.y, 0);
		}

		UpdateUnitsUsed();

		this.claimLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_claim_reward");
		this.claimButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_claim_reward_button");
	}

	/// <summary>
	/// A replayId of 0 does nothing. The window is hidden only inside the callback, after the
	/// server has returned the replay and it has started.
	/// </summary>
	private void ReplayButtonDelegate(GameObject go)
	{
		if (this.m_ahd.replayId != 0)
		{
			Main.GetInstance().GetServer().GetReplay(this.m_ahd, delegate(Replay replay)
			{
				Main.GetInstance().StartReplay(replay, null);
				WinMgr.GetInstance().HideAttackHistoryWin();
			});
		}
	}
	
	/// <summary>
	/// Needs troops first. If the local player's shield is still running, a yes/no popup asks
	/// first. The analytics event and Revenge run only if the player goes on, and Revenge then ends
	/// that shield.
	/// </summary>
	private void RevengeButtonDelegate(GameObject go)
	{
		if (!Main.GetInstance().troopMgr.HasTroops())
		{
			// User has no troops.
			GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("global_build_troops"));
			return;
		}

		PlayerStatusModel psm = Main.GetInstance().player.GetPlayerStatusModel();
		double shieldTime = psm.shieldEndTime - Main.getTime();

		// Check if in shield
		if (shieldTime > 0)
		{
			string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_treaty_title");
			string exit = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_treaty_cancel");
			WinMgr.GetInstance().ShowYesNoPopup( title, exit, delegate()
			{	
				Analytics.Platform.BattleFunnelPvpEvent("revenge", m_ahd.attacker.id);
				Revenge();
			});
		}
		else
		{
			Analytics.Platform.BattleFunnelPvpEvent("revenge", m_ahd.attacker.id);
			Revenge();
		}
	}
	
	/// <summary>
	/// Always adds defenseReward as gems, even when it is 0, and records an earn event. The storage
	/// refund is a percentage of what was stolen. Example: boost_storage_refund 25 and goldStolen
	/// 1000 give (25 / 100.0) * 1000 = 250 gold. foodStolen 3 gives 0.75, which truncates to 0, so
	/// that food branch is skipped.
	/// </summary>
	private void ClaimButtonDelegate(GameObject go)
	{
		PlayerModel pm = Main.GetInstance().pm;

		int earn = m_ahd.defenseReward;
		TagEnum resource = TagEnum.GEMS;
		pm.SimAdd(resource, earn);

		int balance = pm.GetTotalStat(resource);
		int cap = pm.GetTotalMaxStat(resource);

		Analytics.Platform.EarnEvent("defend", "battle", this.m_ahd.attacker.id.ToString(),
			resource, earn, 0, 0, 0, "pvp", m_ahd.troopsDestroyed, 0, 0, balance, cap);

		if (m_ahd.boost_storage_refund > 0)
		{
			// This formula has to stay the same as the one in ActivateClaim, so the amount shown
			// on the claim panel matches what is added.
			earn = (int)((m_ahd.boost_storage_refund / 100.0f) * this.m_ahd.goldStolen);
			if (earn > 0)
			{
				resource = TagEnum.GOLD;
				pm.SimAdd(resource, earn);

				balance = pm.GetTotalStat(resource);
				cap = pm.GetTotalMaxStat(resource);

				Analytics.Platform.EarnEvent("defend", "battle", this.m_ahd.attacker.id.ToString(),
					resource, earn, 0, 0, 0, "pvp", m_ahd.boost_storage_refund, 0, 0, balance, cap);
			}

			earn = (int)((m_ahd.boost_storage_refund / 100.0f) * this.m_ahd.foodStolen);
			if (earn > 0)
			{
				resource = TagEnum.FOOD;
				pm.SimAdd(resource, earn);

				balance = pm.GetTotalStat(resource);
				cap = pm.GetTotalMaxStat(resource);

				Analytics.Platform.EarnEvent("defend", "battle", this.m_ahd.attacker.id.ToString(),
					resource, earn, 0, 0, 0, "pvp", m_ahd.boost_storage_refund, 0, 0, balance, cap);
			}
		}

		// Marking the record redeemed means a later ActivateClaim hides the claim panel. The
		// server is told next, and the player state is saved last.
		this.m_ahd.redeemed = true;
		Main.GetInstance().GetServer().ClaimAttackHistoryReward(Main.GetInstance().player.id, this.m_ahd);
		Main.GetInstance().SavePlayerState();

		AnimateClaim();
	}
	
	/// <summary>
	/// Expects init to have run, because the refund amounts come from m_ahd rather than from the
	/// ahd passed in. On an attack row, one or more stars is a victory. On a defense row, no stars
	/// is a victory.
	/// </summary>
	public void ActivateClaim( AttackHistoryData ahd )
	{
		if(attack)
		{
			if(ahd.starsWon > 0)
			{
				outcomeLabel.text = UIMarkup.darkGreenColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_victory");
			}
			else
			{
				outcomeLabel.text = UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_defeat");
			}

			string tempResourceString = UIMarkup.darkGreenColor;
			tempResourceString += UIMarkup.goldIcon + NumericFormatter.ToDelimitedString(ahd.goldStolen);
			tempResourceString += "  "+UIMarkup.foodIcon + NumericFormatter.ToDelimitedString(ahd.foodStolen);
			foreach( KeyValuePair<TagEnum, int> entry in ahd.tradeGoodsStolen)
			{
				tempResourceString += " "+ UIMarkup.GetResourceTextIcon(entry.Key) + NumericFormatter.ToDelimitedString(entry.Value);
			}
			resourcesTakenLabel.text = tempResourceString;
			// Setting alpha hides the panel but leaves it active, which matters to AnimateClaim's
			// activeInHierarchy test.
			claimPanel.GetComponent<UIPanel>().alpha = 0; // No reward for attackers.
			// On an attack row the name and alliance labels show the defender (attackee), but the
			// level label still shows attackerLevel.
			attackerNameLabel.text = Util.UnicodeUnEscape(ahd.attackee.name);
			if( ahd.attackeeAllianceName == String.Empty)
			{
				this.attackersAllianceLabel.text = string.Empty;
			}
			else
			{
				this.attackersAllianceLabel.text = "[alliance_crest_"+ahd.attackeeAllianceCrest+"] "+ Util.UnicodeUnEscape(ahd.attackeeAllianceName);
			}
			attackerLevelLabel.text = NumericFormatter.ToDelimitedString(ahd.attackerLevel);
		}
		else if(defense)
		{
			if(ahd.starsWon < 1)
			{
				outcomeLabel.text = UIMarkup.darkGreenColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_victory");
			}
			else
			{
				outcomeLabel.text = UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_defeat");
			}
			
			int refundGold = 0;
			int refundFood = 0;
			if (m_ahd.boost_storage_refund > 0)
			{
				refundGold = (int)((m_ahd.boost_storage_refund / 100.0f) * this.m_ahd.goldStolen);
				refundFood = (int)((m_ahd.boost_storage_refund / 100.0f) * this.m_ahd.foodStolen);
			}

			// The panel is shown only for an unredeemed record that has a defense reward or a
			// positive gold or food refund. Each amount is appended only when it is positive.
			if (m_ahd.redeemed == false && (m_ahd.defenseReward > 0 || refundGold > 0 || refundFood > 0))
			{
				claimPanel.GetComponent<UIPanel> ().alpha = 1;
				claimAmountLabel.text = string.Empty;
				if (ahd.defenseReward > 0)
					this.claimAmountLabel.text +=ahd.defenseReward+"[crown] ";
				if (refundGold > 0)
					claimAmountLabel.text += refundGold.ToString () + UIMarkup.GetResourceTextIcon (TagEnum.GOLD) + " ";
				if (refundFood > 0)
					claimAmountLabel.text += refundFood.ToString () + UIMarkup.GetResourceTextIcon (TagEnum.FOOD) + " ";
			}
			else
			{
				claimPanel.GetComponent<UIPanel>().alpha = 0; 
			}

			string tempResourceString = UIMarkup.errorColor;
			tempResourceString += UIMarkup.goldIcon + NumericFormatter.ToDelimitedString(ahd.goldStolen);
			tempResourceString += "  "+UIMarkup.foodIcon + NumericFormatter.ToDelimitedString(ahd.foodStolen);
			foreach( KeyValuePair<TagEnum, int> entry in ahd.tradeGoodsStolen)
			{
				tempResourceString += " "+ UIMarkup.GetResourceTextIcon(entry.Key) + NumericFormatter.ToDelimitedString(entry.Value);
			}
			resourcesTakenLabel.text = tempResourceString;
			attackerNameLabel.text = Util.UnicodeUnEscape(ahd.attacker.name);
			if( ahd.attackerAllianceName == String.Empty)
			{
				this.attackersAllianceLabel.text = string.Empty;
			}
			else
			{
				this.attackersAllianceLabel.text = "[alliance_crest_"+ahd.attackerAllianceCrest+"]"+ Util.UnicodeUnEscape(ahd.attackerAllianceName);
			}
			attackerLevelLabel.text = NumericFormatter.ToDelimitedString(ahd.attackerLevel);
		}
	}
	
	/// <summary>
	/// Plays the claim tweens forward when the panel's GameObject is active in the hierarchy and
	/// backward otherwise; alpha plays no part in this test.
	/// </summary>
	public void AnimateClaim()
	{
		if (claimPanel.activeInHierarchy)
		{
			foreach (UITweener tween in claimTweens)
				tween.PlayForward();
		}
		else
		{
			foreach (UITweener tween in claimTweens)
				tween.PlayReverse();
		}
	}
	
	/// <summary>
	/// Each star type is checked on its own and only switched on, so any star that is not earned
	/// stays in whatever state the row already had.
	/// </summary>
	public void SetStars()
	{
		if( m_ahd.starTypesEarned.Contains(TagEnum.victory_50))
		{
			starVictory50.SetActive( true );
		}

		if( m_ahd.starTypesEarned.Contains(TagEnum.victory_75))
		{
			starVictory75.SetActive( true );
		}

		if( m_ahd.starTypesEarned.Contains(TagEnum.victory_100))
		{
			starVictory100.SetActive( true );
		}

		if( m_ahd.starTypesEarned.Contains(TagEnum.victory_civic))
		{
			starVictoryCivic.SetActive( true );
		}

		if( m_ahd.starTypesEarned.Contains(TagEnum.victory_clock))
		{
			starVictoryClock.SetActive( true );
		}
	}
	
	/// <summary>
	/// Rebuilds the grid from scratch. It merges troops, tactics and blessings into one slot per
	/// sprite name and counts repeats, using one dictionary across all three loops. Example: three
	/// level 2 troops of the same type and nation give one slot showing "3", while a level 3 troop
	/// of that type gets its own slot. The first item with a given name sets up the slot.
	/// </summary>
	private void UpdateUnitsUsed()
	{
		// Reinitialize all troop slots
		Util.DestroyChildren(this.troopsGrid.gameObject, true);

		Dictionary<string, GameObject> spritesName = new Dictionary<string, GameObject> ();

		foreach (TroopModel t in m_ahd.troopsUsed)
		{
			// Get String representation of the GameObject
			string spriteName = Util.GetUnitSpriteName (t.troopType, t.level, t.nation.ToString ().ToLower ());

			if (spritesName.ContainsKey (spriteName))
			{
				//AmountLabel
				GameObject existing = spritesName[spriteName];
				UpdateSlotCount (existing, spriteName);

			}
			else
			{
				GameObject tempSlot = CreateSlot(spriteName);
				// Setup Troop Data
				tempSlot.GetComponent<InfoWinTroopController>().InitTroopModel(t, TagEnum.NULL, null);
				spritesName.Add (spriteName, tempSlot);
			}
		}

		// perpetual_rally is never shown. A tactic's level defaults to 1 when tacticsUsedLevels
		// has no entry for it.
		foreach (TagEnum t in m_ahd.tacticsUsed)
		{
			// Get String representation of the GameObject
			if (t == TagEnum.perpetual_rally)
			{
				continue;
			}

			string spriteName = Tag.GetStringFromTag (t);
			
			if (spritesName.ContainsKey (spriteName))
			{
				//AmountLabel
				GameObject existing = spritesName[spriteName];
				UpdateSlotCount (existing, spriteName);
				
			}
			else
			{
				GameObject tempSlot = CreateSlot(spriteName);
				
				// Setup Troop Data
				int tacticUsedLevel = 1;
				if (m_ahd.tacticsUsedLevels.ContainsKey (t))
				{
					tacticUsedLevel = m_ahd.tacticsUsedLevels [t];
				}
				tempSlot.GetComponent<InfoWinTroopController>().InitSpell(spriteName, tacticUsedLevel);
				
				spritesName.Add (spriteName, tempSlot);
			}
		}

		foreach (TagEnum t in m_ahd.blessingsUsed)
		{
			if (t == TagEnum.NULL)
			{
				continue;
			}

			// Get String representation of the GameObject
			string spriteName = Tag.GetStringFromTag (t);
			
			if (spritesName.ContainsKey (spriteName))
			{
				//AmountLabel
				GameObject existing = spritesName[spriteName];
				UpdateSlotCount (existing, spriteName);
				
			}
			else
			{
				GameObject tempSlot = CreateSlot(spriteName);

				// Setup Blessing
				tempSlot.GetComponent<InfoWinTroopController>().InitBlessing(t, null);

				spritesName.Add (spriteName, tempSlot);
			}
		}
		
		// Tells the grid to lay out the new children again.
		troopsGrid.repositionNow = true;
	}
	
	/// <summary>
	/// Reads the current count back from the label text and adds one. It depends on CreateSlot
	/// having written "1", and Convert.ToInt32 throws if the text is not a number.
	/// </summary>
	private void UpdateSlotCount (GameObject slot, string key)
	{
		UILabel amountLabel = slot.transform.Find("AmountLabel").GetComponent<UILabel> ();
		int amount = Convert.ToInt32 (amountLabel.text);
		amountLabel.text = (amount + 1).ToString ();
	}
	
	/// <summary>
	/// Clones the troopSlot template under the grid, activates it, sets its sprite by name and
	/// starts its count at "1". The sprite is then sized to 90 percent of pixel-perfect.
	/// </summary>
	private GameObject CreateSlot (string spriteName)
	{
		GameObject slot = NGUITools.AddChild(this.troopsGrid.gameObject, this.troopSlot);
		slot.SetActive(true);		
		NGUITools.SetActive( slot, true );
		slot.transform.Find("ClippingWin/FrontSprite").GetComponent<UISprite>( ).SetUISpriteNameUsingXmlId( spriteName, false );
		slot.transform.Find("AmountLabel").GetComponent<UILabel> ().text = "1";
		
		WinMgr.MakePixelPerfectTimesPercent (slot.transform.Find("ClippingWin/FrontSprite").GetComponent<UISprite> (), 0.90f);
		
		return slot;
	}
	
	/// <summary>
	/// Closes the history window and shows a loading bar with a total of 6.5, of which 2.5 is the
	/// status fetch. Every failure path posts a message and hides the loading window.
	/// </summary>
	private void Revenge()
	{	
		WinMgr.GetInstance ().RegisterLoadingBar ( 6.5f );
		WinMgr.GetInstance ().ToggleAttackHistoryWin ();
		
		WinMgr.GetInstance ().StartLoadingBarStep ("get_psm_for_revenge", 2.5f);
		PlayerStatusQuery.GetPlayerStatusData (this.m_player, delegate (PlayerStatusModel psm)
        {
            WinMgr.GetInstance().FinishLoadingBarStep("get_psm_for_revenge");

            if (psm == null)
            {
                GlobalMessage.Add(UIMarkup.errorColor + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_unable_error"), Util.UnicodeUnEscape(this.m_player.name)));
                WinMgr.GetInstance().SetLoadingWinActive(false);
                return;
            }

            // Refuses the attack when the target is shielded or was last played more recently than
            // OFFLINE_TIMEOUT. Both checks use unwarped time.
            double timeSincePlayedDbl = Main.getUnwarpedTime() - psm.lastTimePlayed;
            double timeInShield = psm.shieldEndTime - Main.getUnwarpedTime();
            if (timeInShield > 0)
            {
                GlobalMessage.Add(UIMarkup.errorColor + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_unable_treaty"), Util.UnicodeUnEscape(this.m_player.name)));
                WinMgr.GetInstance().SetLoadingWinActive(false);
                return;
            }

            if (timeSincePlayedDbl < GlobalVars.OFFLINE_TIMEOUT)
            {
                GlobalMessage.Add(UIMarkup.errorColor + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_unable_online"), Util.UnicodeUnEscape(this.m_player.name)));
                WinMgr.GetInstance().SetLoadingWinActive(false);
                return;
            }

            // The server has the final say; a false result is reported as the target being
            // attacked at the moment.
            Main.GetInstance().GetServer().TryToStartAttack(this.m_player, delegate(bool success)
            {
                if (!success)
                {
                    GlobalMessage.Add(UIMarkup.errorColor + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_unable_currentlyattacked"), Util.UnicodeUnEscape(this.m_player.name)));
                    WinMgr.GetInstance().SetLoadingWinActive(false);
                    return;
                }
                // Starting the attack ends any shield the local player has left. The end time is
                // set to now, sent through PlayerStatusQuery.Update, recorded in analytics and
                // shown on the HUD.
                PlayerStatusModel playerPsm = Main.GetInstance().player.GetPlayerStatusModel();
                double shieldTimeLeft = playerPsm.shieldEndTime - Main.getTime();
                if (shieldTimeLeft > 0)
                {
                    playerPsm.shieldEndTime = Main.getTime();
                    PlayerStatusQuery.Update(playerPsm);

					Analytics.Platform.ShieldEvent("off", "attack", 0, null);

                    HudWinController hudWinController = WinMgr.GetInstance().hudWin;
                    hudWinController.SetShieldEndTime(playerPsm.shieldEndTime);
                }

                // Passes the target's status model along with its rating gain and loss deltas for
                // the attack.
                Main.GetInstance().StartPlayerAttack(this.m_player, psm.rating_delta, psm, true, psm.loss_rating_delta);
            });
        });
	}

}
