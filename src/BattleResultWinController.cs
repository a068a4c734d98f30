/*
 * Shows the end-of-battle results window and sends the player home from it. Init must run first:
 * it fills the static titles, wires the home button, moves the troop and item slot templates aside
 * and stores the BattleMgr that every later step reads. Each time the window is enabled, OnEnable
 * fills in the victory stars and label, trophies and league rewards (multiplayer only), lost
 * troops, collectibles, damage and bonuses from that BattleMgr. Update then counts the looted food
 * and gold up from zero, timed from the timestamp OnEnable stores. ReturnHome is reached from the
 * home button or from WinMgr's window action; it logs analytics, leaves the battle and deactivates
 * the window.
 */
using System.Collections.Generic;
using UnityEngine;

public class BattleResultWinController : MonoBehaviour
{
	/// <summary>
	/// Length of the food and gold count-up in Update, in the units of Main.getUnwarpedTime; Update
	/// divides elapsed time by it to get the progress fraction.
	/// </summary>
	private int REWARDS_ANIM_TIME_SECS = 2;

	public UILabel victoryLabel;
	public GameObject tradeGoodPanel;
	public UIGrid rareItemsGrid;
	public GameObject rareItemsSlot;
	public UILabel bonusTradeGoodTitle;
	public UILabel bonusTradeGoodDesc;
	public UILabel bonusesTitle;
	public UILabel damageTitle;
	public UILabel trophiesTitle;
	public UILabel lootTitle;
	public UILabel resourcesTitle;
	public UILabel summaryTitleLabel;
	public UILabel goldLabel;
	public UILabel foodLabel;
	public UILabel trophiesLabel;
	public UILabel trophiesPlusMinusLabel;
	public UILabel damageLabel;
	public UILabel defendersKilledLabel;
	public UISprite troopFrontSprite;
	public Transform homeButton;
	public UILabel homeButtonLabel;
	public UIGrid troopsLostGrid;
	public GameObject troopsLostSlot;
	public UIGrid starsGrid;
	public ResultVictoryStarsController resultVictoryStars;
	public GameObject bonusWin;
	public UILabel bonusHeader;
	public UILabel statsHeader;
	public UILabel[] bonusTitle;
	public UILabel[] bonusReward;
	public GameObject leagueRewardWin;
	public UILabel leagueRewardTitle;
	public UILabel[] leagueRewards;
	public UILabel armyUsedLabel;
	public GameObject armyPanel;

	/// <summary>
	/// Set in OnEnable and read by Update, so the count-up restarts every time the window is shown.
	/// </summary>
	private double m_onEnableTimestamp;

	/// <summary>
	/// Stored by Init and read throughout OnEnable and ReturnHome, so Init has to run before the
	/// window is first activated.
	/// </summary>
	private BattleMgr battleMgr;

	/// <summary>
	/// Must be called before the GameObject is activated, because Unity calls OnEnable on
	/// activation and OnEnable reads battleMgr at once.
	/// </summary>
	public void Init(BattleMgr stats)
	{
		homeButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_home_button");
		armyUsedLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_army_dead");
		bonusesTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_bonuses");
		damageTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_damage");
		trophiesTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_trophies");
		resourcesTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_resources");
		lootTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_summary");
		leagueRewardTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_league_reward_title");

		// Each Init call adds another handler to the button, so calling Init twice would make one
		// click run ReturnHome twice.
		UIEventListener.Get(homeButton.gameObject).onClick += (GameObject go) =>
		{
			ReturnHome();
		};

		// The slot templates are moved under this window and hidden, which keeps them out of the
		// grids that OnEnable clears with DestroyChildren; each slot OnEnable shows is a clone of
		// them made with NGUITools.AddChild.
		Util.Parent(troopsLostSlot, gameObject);
		troopsLostSlot.SetActive(false);

		Util.Parent(rareItemsSlot, gameObject);
		rareItemsSlot.SetActive(false);

		battleMgr = stats;
	}

	public void ReturnHome()
	{
		// Any victory count above zero counts as a win for the analytics events below.
		bool hasVictory = battleMgr.GetVictoryCount() > 0;

		// A non-null attacked-player status model picks the PvP funnel event, which carries the
		// defender's id; otherwise the PvE event is sent with an empty id.
		bool fromAttackingSinglePlayer = battleMgr.GetPlayerBeingAttackedStatusModel() != null;

		Main.GetInstance().StartTrackingLoadTime("return_home", fromAttackingSinglePlayer);

		if (fromAttackingSinglePlayer)
		{
			if (hasVictory)
			{
				Analytics.Platform.BattleFunnelPvpEvent("return_home_victory", battleMgr.GetDefenderModel().id.id);
			}
			else
			{
				Analytics.Platform.BattleFunnelPvpEvent("return_home_defeat", battleMgr.GetDefenderModel().id.id);
			}
		}
		else
		{
			if (hasVictory)
			{
				Analytics.Platform.BattleFunnelPveEvent("return_home_victory", string.Empty);
			}
			else
			{
				Analytics.Platform.BattleFunnelPveEvent("return_home_defeat", string.Empty);
			}
		}

		// Stars are reset before leaving so the next OnEnable starts their animation from a clean
		// state.
		resultVictoryStars.ResetStars();
		Main.GetInstance().GoHomeFromBattle();
		// Deactivating the window triggers OnDisable, which removes it from WinMgr's list of open
		// windows.
		gameObject.SetActive(false);
	}

	public void OnEnable()
	{
		// Registers ReturnHome as this window's action with WinMgr; OnDisable undoes the
		// registration.
		WinMgr.GetInstance().AddOpenedWindowWithAction(gameObject, ReturnHome);
		gameObject.SetActive(true);
		resultVictoryStars.ResetStars();
		resultVictoryStars.Show();
		starsGrid.Reposition();
		resultVictoryStars.Animate();

		// Counts 1 and 2 share one message, 3 and 4 share another, 5 has its own and 0 shows
		// defeat. Any other count leaves the label's previous text.
		int victoryCount = battleMgr.GetVictoryCount();
		if (victoryCount == 0)
			victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_defeat_1");
		else if (victoryCount == 1)
			victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_1");
		else if (victoryCount == 2)
			victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_1");
		else if (victoryCount == 3)
			victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_3");
		else if (victoryCount == 4)
			victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_3");
		else if (victoryCount == 5)
			victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_5");

		if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Attack_Multi_Player)
		{
			string trophyText = string.Empty;
			if (victoryCount > 0)
			{
				// On a win the trophy gain is shown green with a plus sign; on a loss the loss is
				// shown red-orange with a minus sign.
				trophyText += NumericFormatter.ToDelimitedString(battleMgr.GetRatingPointsWin()) + "[trophylarge]";
				trophiesPlusMinusLabel.text = "+";
				trophiesLabel.color = new Color32(0x5d, 0xf7, 0x5d, 0xFF);
				trophiesPlusMinusLabel.color = new Color32(0x5d, 0xf7, 0x5d, 0xFF);
				Analytics.Platform.BattleFunnelPvpEvent("victory_screen", battleMgr.GetDefenderModel().id.id);
			}
			else
			{
				int trophyResult = battleMgr.GetRatingPointsLose();
				// The displayed loss is capped so the rating never appears to drop below
				// GlobalVars.PLAYER_STARTING_TROPHIES. With a starting rating of 105, a loss of 20
				// and a floor of 100, 105 − 20 = 85 is under the floor, so 105 − 100 = 5 is shown
				// instead.
				if (battleMgr.GetStartingRating() - trophyResult < GlobalVars.PLAYER_STARTING_TROPHIES)
				{
					trophyResult = battleMgr.GetStartingRating() - GlobalVars.PLAYER_STARTING_TROPHIES;
				}
				trophyText += NumericFormatter.ToDelimitedString(trophyResult) + "[trophylarge]";
				trophiesPlusMinusLabel.text = "-";
				trophiesLabel.color = new Color32(0xf6, 0x59, 0x40, 0xFF);
				trophiesPlusMinusLabel.color = new Color32(0xf6, 0x59, 0x40, 0xFF);
				Analytics.Platform.BattleFunnelPvpEvent("defeat_screen", battleMgr.GetDefenderModel().id.id);
			}
			trophiesPlusMinusLabel.gameObject.SetActive(true);
			trophiesTitle.gameObject.SetActive(true);
			trophiesLabel.gameObject.SetActive(true);
			trophiesLabel.text = trophyText;

			//handle league
			if (victoryCount > 0 && Main.GetInstance().pm.GetLeague().id > -1) // only show league stuff if won and participating
			{
				leagueRewardWin.SetActive(true);

				LeagueObj league = Main.GetInstance().pm.GetLeague();
				leagueRewardTitle.text = UIMarkup.GetLeagueTextIcon(league.id, league.division, league.season)
					+ Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_league_reward_title");

				// All reward labels are hidden first, so labels left over from an earlier showing
				// do not stay visible; then one label is shown for each reward entry.
				for (int i = 0; i < leagueRewards.GetLength(0); i++)
				{
					leagueRewards[i].gameObject.SetActive(false);
				}

				int leagueRewardIdx = 0;
				// Rewards fill the labels in dictionary order, so there must be no more reward
				// entries than there are leagueRewards labels.
				foreach (KeyValuePair<TagEnum, int> kvp in Main.GetInstance().pm.battleConsumptionHistory.GetLeagueBattleRewards())
				{
					leagueRewards[leagueRewardIdx].gameObject.SetActive(true);
					leagueRewards[leagueRewardIdx].text = "+" + NumericFormatter.ToDelimitedString(kvp.Value) + UIMarkup.GetResourceTextIcon(kvp.Key);
					leagueRewardIdx++;
				}
			}
			else
			{
				leagueRewardWin.SetActive(false);
			}

		}
		else
		{
			if (victoryCount > 0)
			{
				Analytics.Platform.BattleFunnelPveEvent("victory_screen", string.Empty);
			}
			else
			{
				Analytics.Platform.BattleFunnelPveEvent("defeat_screen", string.Empty);
			}
			
			// In every mode other than multiplayer attack, the trophy row and the league panel are
			// hidden.
			trophiesPlusMinusLabel.gameObject.SetActive(false);
			trophiesLabel.gameObject.SetActive(false);
			trophiesTitle.gameObject.SetActive(false);

			leagueRewardWin.SetActive(false);
		}

		int troopsLost = 0;

		// The previous showing's troop slots are destroyed before new ones are cloned, so repeated
		// openings do not stack up entries.
		Util.DestroyChildren(troopsLostGrid.gameObject);

		if (battleMgr.GetDefensiveBonus())
		{
			// reporting when in bunker as being "killed"
			foreach (KeyValuePair<TagEnum, int> kvp in Main.GetInstance().battleMgr.GetDeadTroops())
			{
				// Troop types with a count of zero get no slot and do not add to troopsLost.
				if (kvp.Value == 0)
					continue;

				GameObject newSlot = NGUITools.AddChild(troopsLostGrid.gameObject, troopsLostSlot);
				newSlot.SetActive(true);
				NGUITools.SetActive(newSlot, true);
				string unitSpriteName = Util.GetUnitSpriteName(kvp.Key, Main.GetInstance().pm.GetTroopLevel(kvp.Key));
				newSlot.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(unitSpriteName);
				WinMgr.MakePixelPerfectTimesPercent(newSlot.transform.Find("FrontSprite").GetComponent<UISprite>());
				newSlot.transform.Find("LostAmount").GetComponent<UILabel>().text = NumericFormatter.ToDelimitedString(kvp.Value);
				troopsLost += kvp.Value;
			}
			// Setting repositionNow lets the grid lay out the newly added slots.
			troopsLostGrid.repositionNow = true;
		}
		else
		{
			foreach (KeyValuePair<TagEnum, int> kvp in Main.GetInstance().troopMgr.GetSpentTroops())
			{
				if (kvp.Value == 0)
					continue;
				GameObject newSlot = NGUITools.AddChild(troopsLostGrid.gameObject, troopsLostSlot);
				newSlot.SetActive(true);
				NGUITools.SetActive(newSlot, true);
				string unitSpriteName = Util.GetUnitSpriteName(kvp.Key, Main.GetInstance().pm.GetTroopLevel(kvp.Key));
				newSlot.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(unitSpriteName);
				WinMgr.MakePixelPerfectTimesPercent(newSlot.transform.Find("FrontSprite").GetComponent<UISprite>());
				newSlot.transform.Find("LostAmount").GetComponent<UILabel>().text = kvp.Value.ToString();
				troopsLost += kvp.Value;
			}
			troopsLostGrid.repositionNow = true;
		}

		// The army panel is shown only when at least one troop was lost, using the sum built in
		// the branch above.
		if (troopsLost < 1)
		{
			armyPanel.SetActive(false);
		}
		else
		{
			armyPanel.SetActive(true);
		}

		KeyValuePair<TagEnum, int> highestCollectibleLooted = battleMgr.GetBonusCollectible();
		SetUpBonusTradeGoodSlot(highestCollectibleLooted.Key, highestCollectibleLooted.Value);

		if (GlobalVars.STOREHOUSE_ENABLED)
		{
			tradeGoodPanel.SetActive(true);

			// Collectible slots from an earlier showing are cleared, then one slot is cloned for
			// each looted collectible type.
			Util.DestroyChildren(rareItemsGrid.gameObject);

			Dictionary<TagEnum, int> collected = battleMgr.GetLootedCollectibles();
			foreach (TagEnum diamondType in collected.Keys)
			{
				CreateTradeGoodSlot(diamondType, collected[diamondType]);
			}
			rareItemsGrid.repositionNow = true;
		}
		else
		{
			tradeGoodPanel.SetActive(false);
		}

		damageLabel.text = battleMgr.GetDamagePercent().ToString() + "%";
		defendersKilledLabel.text = "[redskull]" + NumericFormatter.ToDelimitedString(battleMgr.GetDefendersKilled()) + " kills";

		//Start the battle rewards anim
		m_onEnableTimestamp = Main.getUnwarpedTime();
		goldLabel.text = string.Empty;
		foodLabel.text = string.Empty;

		// Bonuses
		if (HasBonuses())
		{
			bonusWin.SetActive(true);
			// Every bonus row is hidden first; the checks below then fill rows from index 0 upward
			// in the order food, gold, defensive, so the shown rows have no gaps.
			for (int i = 0; i < bonusTitle.GetLength(0); i++)
			{
				bonusTitle[i].gameObject.SetActive(false);
				bonusReward[i].gameObject.SetActive(false);
			}
			int count = 0;

			// Bonus amounts depend on the defender's age, which is passed to
			// GlobalVars.victoryFoodBonus and victoryGoldBonus.
			int currentAge = battleMgr.GetDefenderModel().GetAge();
			if (battleMgr.GetFoodBonus())
			{
				bonusTitle[count].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_food");
				bonusReward[count].text = "+" + NumericFormatter.ToDelimitedString(GlobalVars.victoryFoodBonus(currentAge)) + UIMarkup.foodIcon;
				bonusTitle[count].gameObject.SetActive(true);
				bonusReward[count].gameObject.SetActive(true);
				count++;
			}
			if (battleMgr.GetGoldBonus())
			{
				bonusTitle[count].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_gold");
				bonusReward[count].text = "+" + NumericFormatter.ToDelimitedString(GlobalVars.victoryGoldBonus(currentAge)) + UIMarkup.goldIcon;
				bonusTitle[count].gameObject.SetActive(true);
				bonusReward[count].gameObject.SetActive(true);
				count++;
			}
			if (battleMgr.GetDefensiveBonus())
			{
				bonusTitle[count].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_defensive");
				bonusReward[count].text = "+" + Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_surviving");
				bonusTitle[count].gameObject.SetActive(true);
				bonusReward[count].gameObject.SetActive(true);
				count++;
			}
			if (!battleMgr.GetDefensiveBonus() && battleMgr.GetGoldBonus() && battleMgr.GetFoodBonus())
			{
				bonusTitle[count].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_none");
				bonusTitle[count].gameObject.SetActive(true);
				bonusReward[count].gameObject.SetActive(false);
				count++;
			}
			
		}
		else //no bonuses
		{
			// With no bonus, row 0 shows the "none" text and rows 1 and 2 are hidden, so both
			// arrays need at least three elements.
			bonusWin.SetActive(true);
			bonusTitle[0].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_none");
			bonusReward[0].text = string.Empty;
			bonusTitle[0].gameObject.SetActive(true);
			bonusReward[0].gameObject.SetActive(true);
			bonusTitle[1].gameObject.SetActive(false);
			bonusReward[1].gameObject.SetActive(false);
			bonusTitle[2].gameObject.SetActive(false);
			bonusReward[2].gameObject.SetActive(false);
		}

		// The counting sound plays only when some food or gold was looted, matching the count-up
		// that Update shows.
		if (Main.GetInstance().pm.GetResourceLooted(TagEnum.FOOD) > 0 || Main.GetInstance().pm.GetResourceLooted(TagEnum.GOLD) > 0)
		{
			AudioMgr.Play((TagEnum.slot_machine_numbers));
		}

		// In a single-player attack, the player's campaign data is sent to the server when the
		// results are shown.
		if (Main.GetInstance().IsInSinglePlayerAttack())
		{
			Main.GetInstance().GetServer().UpdatePlayerCampaignBlob(Main.GetInstance().pm.id, () =>
			{

			});
		}
	}
	
	void OnDisable()
	{
		// Removes the registration made in OnEnable, so WinMgr no longer treats this window as
		// open.
		WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
	}

	public void Update()
	{
		// t is the elapsed time divided by REWARDS_ANIM_TIME_SECS, capped at 1, and each label
		// shows the looted amount times t. With 1000 gold looted and an elapsed time of 1, t =
		// 0.5, so 500 is shown; from an elapsed time of 2 onward, the full 1000 is shown.
		double elapsedTime = Main.getUnwarpedTime() - m_onEnableTimestamp;
		double startDelay = 500;

		// Once elapsed time passes this limit, Update stops rewriting the labels, and they keep
		// the last value written.
		if (elapsedTime < (REWARDS_ANIM_TIME_SECS + startDelay))
		{
			float t = Mathf.Min(1.0f, (float)elapsedTime / (float)REWARDS_ANIM_TIME_SECS);
			string displayFood = UIMarkup.GetResourceTextIcon(TagEnum.FOODLARGE);
			string displayGold = UIMarkup.GetResourceTextIcon(TagEnum.GOLDLARGE);

			Dictionary<TagEnum, int> resourceLoot = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
			resourceLoot[TagEnum.FOODLARGE] = Main.GetInstance().pm.GetResourceLooted(TagEnum.FOOD);
			displayFood += NumericFormatter.ToDelimitedString((int)(Main.GetInstance().pm.GetResourceLooted(TagEnum.FOOD) * t));

			resourceLoot[TagEnum.GOLDLARGE] = Main.GetInstance().pm.GetResourceLooted(TagEnum.GOLD);
			displayGold += NumericFormatter.ToDelimitedString((int)(Main.GetInstance().pm.GetResourceLooted(TagEnum.GOLD) * t));

			goldLabel.text = displayGold;
			foodLabel.text = displayFood;
			
		}
	}

	/// <summary>
	/// A key of TagEnum.NULL (what BattleMgr sets) means no bonus collectible was looted, so the title and description
	/// are hidden.
	/// </summary>
	private void SetUpBonusTradeGoodSlot(TagEnum collectible, int amount)
	{
		if (collectible == TagEnum.NULL)
		{
			bonusTradeGoodTitle.gameObject.SetActive(false);
			bonusTradeGoodDesc.gameObject.SetActive(false);
			return;
		}

		bonusTradeGoodTitle.gameObject.SetActive(true);
		bonusTradeGoodDesc.gameObject.SetActive(true);

		// Uses the same cap test as CreateTradeGoodSlot: the player's count of this collectible is
		// compared with the overall collectible maximum.
		int totalItem = Main.GetInstance().pm.GetTotalStat(collectible);
		int maxTotalItem = Main.GetInstance().pm.GetTotalMaxStat(TagEnum.COLLECTIBLES);

		if (totalItem >= maxTotalItem)
		{
			string capacityKey = "collectible_capacity_reached";
			// When the player is at or over the cap, the localized capacity message is used as a
			// format string, and the collectible's icon is passed as its only argument.
			string capacityDisplay = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc(capacityKey), UIMarkup.GetResourceTextIcon(collectible));
			bonusTradeGoodDesc.text = capacityDisplay;
		}
		else
		{
			bonusTradeGoodDesc.text = UIMarkup.GetResourceTextIcon(collectible) + NumericFormatter.ToDelimitedString(amount);
		}
        bonusTradeGoodTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_bonus_diamond_title");
	}
	
	private void CreateTradeGoodSlot(TagEnum collectible, int amount)
	{
		// TagEnum.none entries get no slot.
		if (collectible == TagEnum.none)
			return;

		GameObject newSlot = NGUITools.AddChild(rareItemsGrid.gameObject, rareItemsSlot);
		newSlot.SetActive(true);
		NGUITools.SetActive(newSlot, true);

		// The cloned slot must contain children with exactly these names; otherwise Find returns
		// null and reading .gameObject throws.
		GameObject itemCount = newSlot.transform.FindChild("ItemCountLabel").gameObject;
		GameObject itemPlus = newSlot.transform.FindChild("ItemPlusLabel").gameObject;
		GameObject itemSprite = newSlot.transform.FindChild("ItemSprite").gameObject;
		GameObject capacityErrorLabel = newSlot.transform.FindChild("capacityError").gameObject;
		GameObject capacityErrorLabelBacking = newSlot.transform.FindChild("capacityErrorBacking").gameObject;

		// if the player already has max collectibles, show the capacity error
		int totalItem = Main.GetInstance().pm.GetTotalMaxStat(TagEnum.COLLECTIBLES);
		int total = Main.GetInstance().pm.GetTotalStat(collectible);
		// Below the overall collectible maximum the slot shows normally. At or above it, the
		// capacity error is shown and the label, plus sign and sprite are drawn in a pale tint
		// with alpha 100 out of 255. Each slot is a fresh clone, so the normal branch keeps the
		// template's colours without resetting them.
		if (total < totalItem)
		{
			itemCount.SetActive(true);
			itemSprite.SetActive(true);
			capacityErrorLabel.SetActive(false);
			capacityErrorLabelBacking.SetActive(false);

			itemCount.GetComponent<UILabel>().text = NumericFormatter.ToDelimitedString(amount);
			itemSprite.GetComponent<UISprite>().SetUISpriteNameUsingXmlId(collectible.ToString());
			WinMgr.MakePixelPerfectTimesPercent(itemSprite.GetComponent<UISprite>(), 0.5f);
		}
		else
		{
			itemCount.SetActive(true);
			itemSprite.SetActive(true);
			capacityErrorLabel.SetActive(true);
			capacityErrorLabelBacking.SetActive(true);

			itemCount.GetComponent<UILabel>().text = NumericFormatter.ToDelimitedString(amount);
			itemSprite.GetComponent<UISprite>().SetUISpriteNameUsingXmlId(collectible.ToString());
			WinMgr.MakePixelPerfectTimesPercent(itemSprite.GetComponent<UISprite>(), 0.5f);
			
			// fade the colors to show you cannot collect
			itemCount.GetComponent<UILabel>().color = new Color32(0xff, 0xfc, 0xd5, 100);
			itemPlus.GetComponent<UILabel>().color = new Color32(0xff, 0xfc, 0xd5, 100);
			itemSprite.GetComponent<UISprite>().color = new Color32(0xff, 0xfc, 0xd5, 100);

			// add message 
			string errorText = Main.GetInstance().miscMessagesMgr.GetWithLoc("collectible_at_max");
			capacityErrorLabel.GetComponent<UILabel>().text = errorText;
		}

	}

	private bool HasBonuses() 
	{
		// True when any one of the three bonus flags is set; OnEnable uses it to choose between
		// the bonus rows and the "none" row.
		return battleMgr.GetFoodBonus() || battleMgr.GetGoldBonus() || battleMgr.GetDefensiveBonus();
	}
}
