/*
 * Runs the general-training window, showing the active general, one slot per troop type and each
 * slot's cooldown or training progress. Init fills the localized labels and the active-general
 * panel and wires the close, deactivate, next and back buttons. SetCastle must follow, because
 * those handlers and UpdateUI read the castle and factory list it sets. Update polls the troop
 * manager for a change of active general, and FixedUpdate refreshes every slot's progress bar from
 * the castle's cooldown and queue times. Finishing, cancelling and deactivating charge or refund
 * player stats through the castle or Main and then redraw the window.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

// Controller for the TrainGeneral Window
public class TrainGeneralWinController : MonoBehaviour {
	public GameObject generalGrid;		//reference to the grid holding the general slots
	public GameObject generalSlot;		//reference to the slot for the general train
	public GameObject nextButton;
	public GameObject backButton;
	public GameObject dragWin;
	public GameObject sideWin;
	public UILabel generalNameLabel;		//reference to the label for the name of the general
	public UILabel generalLevelLabel;		//reference to the label for the level of the general
	public UILabel generalDescriptionLabel;	//reference to the label for the description of the general
	public UISprite activeGeneralSprite;	//reference to the active sprite of the general
	public KeyValuePairListController generalStatListController;	//reference to the KeyValuePairListController
	public GameObject closeButton;                  //reference to close button game object
	public UILabel titleLabel;
	public UILabel subTitleLabel;
	public UILabel bodyLabel;
	public UILabel deactivateLabel;
	public GameObject deactivateButton;
	public GameObject defendCheckbox;
	public GameObject defendSprite;
	public UILabel defendLabel;
	public GameObject displayTroopsWin;

	/// <summary>
	/// Cached active general; Update compares it with the troop manager every frame, and
	/// TagEnum.NULL means no general is active.
	/// </summary>
	private TagEnum m_general = TagEnum.NULL;			//the general who is currently active
	private List<TrainGeneralSlotController> m_slotControllers = new List<TrainGeneralSlotController>();
	/// <summary>
	/// DoFinish, FinishCooldown and CancelTrain all read this slot's m_general, so it must be set
	/// before any of them runs.
	/// </summary>
	public TrainGeneralSlotController selectedSlot;
	private EntityController m_castle;
	/// <summary>
	/// Rebuilt on every SetCastle call; the next and back handlers walk it as a ring.
	/// </summary>
	private List<EntityController> m_troopFactories;
	/// <summary>
	/// Position of the current castle in m_troopFactories, or -1 from IndexOf if that castle is not
	/// in the list.
	/// </summary>
	private int m_currentFactoryIndex;
	/// <summary>
	/// Set by the first SetCastle so that slots are created once and only rebound afterwards.
	/// </summary>
	private bool m_init;

	/// <summary>
	/// Overwritten for each slot inside UpdateProgressBar, so between frames it holds the last
	/// slot's value.
	/// </summary>
	double m_remainingtime;

	/// <summary>
	/// A slot that is training takes the gem buyout of the queue; a slot only on cooldown takes the
	/// cooldown buyout; a slot in neither state only gets a redraw.
	/// </summary>
	private void DoFinish() {
		DBG.AddEventHistory("train_general_win_finish");
		if (selectedSlot.IsTraining()) {
			FinishTrain();
		} else if (selectedSlot.IsOnCooldown()) {
			FinishCooldown();
		}
		UpdateUI();
		UpdateAllSlotsUI();
	}

	public void Init () {
		// Read first so the labels below reflect the general active when the window opens.
		m_general = Main.GetInstance().troopMgr.GetActiveGeneral();
		WinMgr.BlockInput(gameObject);
		titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_title");
		bodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_body");
		defendLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_defend");
		deactivateLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_deactivate");
		
		// Repeats the header part of UpdateUI, because UpdateUI also dereferences m_castle, which
		// is not set until SetCastle runs.
		if (m_general != TagEnum.NULL) {
			subTitleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_active_subtitle"), TroopConfig.GetDisplayName(m_general));
			deactivateButton.SetActive(true);
			generalNameLabel.text = TroopConfig.GetDisplayName(m_general);
			// With a localized level word "Level" and upgrade level 3 this produces "(Level 3)".
			generalLevelLabel.text = "(" + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_level") + " " + TroopConfig.GetUpgradeLevel(m_general) + ")";
			generalDescriptionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_desc");
			int level = Main.GetInstance().pm.GetTroopLevel(m_general);
			string spriteName = Util.GetUnitSpriteName(m_general, level);
			activeGeneralSprite.SetUISpriteNameUsingXmlId(spriteName);
			WinMgr.MakePixelPerfectTimesPercent(activeGeneralSprite, 1.75f);

			sideWin.SetActive(true);
		} else {
			subTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_inactive_subtitle");
			sideWin.SetActive(false);
		}
		displayTroopsWin.GetComponent<DisplayTroopsWinController>().Init(Main.GetInstance().troopMgr);

		generalGrid.GetComponent<UIGrid>().Reposition();
		dragWin.GetComponent<UIScrollView>().ResetPosition();

		generalStatListController.Init();

		// The template slot stays hidden; SetCastle clones it into the grid and activates each
		// clone.
		NGUITools.SetActive(generalSlot, false);
		
		{
		InputHandler ih = closeButton.AddComponent("InputHandler") as InputHandler;
		ih.OnClickEventCallback += delegate() {
			DBG.AddEventHistory("train_general_win_close");
			WinMgr.GetInstance().HideTrainGeneral();
		};
		}
		
		{
		InputHandler ih = deactivateButton.AddComponent("InputHandler") as InputHandler;
		ih.OnClickEventCallback += delegate() {
			DBG.AddEventHistory("train_general_win_deactivate_general");
			WinMgr.GetInstance().ShowOkCancelPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("message_deactivate_title"), Main.GetInstance().miscMessagesMgr.GetWithLoc("message_deactivate_general_confirmation"), DeactivateGeneral, null);
		};
		}

		{
		InputHandler ih = nextButton.AddComponent("InputHandler") as InputHandler;
		ih.OnClickEventCallback += delegate {
			DBG.AddEventHistory("train_general_win_next");
			// With fewer than two factories there is nothing to cycle to.
			if (m_troopFactories.Count < 2) {
				return;
			}
			// Wraps forward: with 4 factories and current index 3 the candidate becomes 0.
			int index = m_currentFactoryIndex < m_troopFactories.Count - 1 ? m_currentFactoryIndex + 1 : 0;
			// Skips factories that are upgrading; if the search ends back on the current index, no
			// other factory can be shown.
			while (m_troopFactories[index].IsUpgrading())
			{
				index = index < m_troopFactories.Count - 1 ? index + 1 : 0;
			}
			if (index == m_currentFactoryIndex) {
				return; // All others are undergoing tech upgrades, nothing to display.
			}
			// Tags are checked in order spell factory, barracks, mercenary camp; anything else is
			// treated as a castle and rebound in place without closing this window.
			if (m_troopFactories[index].GetTagComponent().HasTag(TagEnum.spell_factory)) {
				WinMgr.GetInstance().HideTrainGeneral();
				WinMgr.GetInstance().ShowTrainSpells(m_troopFactories[index]);
			} else if (m_troopFactories[index].GetTagComponent().HasTag(TagEnum.barracks)){
				WinMgr.GetInstance().HideTrainGeneral();
				WinMgr.GetInstance().ShowTrainTroops(m_troopFactories[index]);
			} else if (m_troopFactories[index].GetTagComponent().HasTag(TagEnum.mercenary_camp)){
				WinMgr.GetInstance().HideTrainGeneral();
				WinMgr.GetInstance().ShowMercWin(m_troopFactories[index]);	
			} else{
				SetCastle(m_troopFactories[index]);
			}
		};
		}

		{
		InputHandler ih = backButton.AddComponent("InputHandler") as InputHandler;
		ih.OnClickEventCallback += delegate {
			DBG.AddEventHistory("train_general_win_back");
			if (m_troopFactories.Count < 2) {
				return;
			}
			// Wraps backward: with 4 factories and current index 0 the candidate becomes 3.
			int index = m_currentFactoryIndex > 0 ? m_currentFactoryIndex - 1 : m_troopFactories.Count - 1;
			while (m_troopFactories[index].IsUpgrading())
			{
				index = index > 0 ? index - 1 : m_troopFactories.Count - 1;
			}
			if (index == m_currentFactoryIndex) {
				return; // All others are undergoing tech upgrades, nothing to display.
			}
			if (m_troopFactories[index].GetTagComponent().HasTag(TagEnum.spell_factory)) {
				WinMgr.GetInstance().HideTrainGeneral();
				WinMgr.GetInstance().ShowTrainSpells(m_troopFactories[index]);
			} else if (m_troopFactories[index].GetTagComponent().HasTag(TagEnum.barracks)){
				WinMgr.GetInstance().HideTrainGeneral();
				WinMgr.GetInstance().ShowTrainTroops(m_troopFactories[index]);
			} else if (m_troopFactories[index].GetTagComponent().HasTag(TagEnum.mercenary_camp)){
				WinMgr.GetInstance().HideTrainGeneral();
				WinMgr.GetInstance().ShowMercWin(m_troopFactories[index]);	
			} else{
				SetCastle(m_troopFactories[index]);
			}

		};
		}
	}
	
	void Update() {
		// Polling picks up a general activated or deactivated elsewhere, since no event from the
		// troop manager is used here.
		TagEnum generalInController = Main.GetInstance().troopMgr.GetActiveGeneral();
		if (m_general != generalInController) {
			m_general = generalInController;
			UpdateUI();
		}
	}

	public void SetCastle(EntityController castle) {	
		m_castle = castle;
		// The insertion order castle, spell factory, barracks, mercenary camp fixes the order the
		// next and back buttons cycle through.
		m_troopFactories = new List<EntityController>();
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.castle));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.spell_factory));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.barracks));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.mercenary_camp));
		m_currentFactoryIndex = m_troopFactories.IndexOf(m_castle);

		if (!m_init) {
			m_init = true;
			// The slot set comes from the troop types of the castle passed on the first call only.
			List<TagEnum> available = m_castle.GetTroopTypes();
			foreach (TagEnum troopType in available) {
				GameObject slot = NGUITools.AddChild(generalGrid, generalSlot);
				NGUITools.SetActive(slot, true);
				TrainGeneralSlotController slotController = slot.GetComponent<TrainGeneralSlotController>();
				// Each clone is named after its troop type so slots can be told apart in the
				// hierarchy.
				slotController.name = troopType.ToString();
				TagEnum type = troopType;
				slotController.Init(type, m_castle);
				m_slotControllers.Add(slotController);
			}
			generalGrid.GetComponent<UIGrid>().Reposition();
		} else {
			// Later calls keep the existing slots and only point them at the new castle, so the
			// troop-type list is not re-read.
			foreach (TrainGeneralSlotController slotController in m_slotControllers) {
				slotController.SetCastle(m_castle);
			}
		}
	}

	// Update the visual panel.
	public void UpdateUI () {
		if (m_general != TagEnum.NULL) {
			subTitleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_active_subtitle"), TroopConfig.GetDisplayName(m_general));
			deactivateButton.SetActive(true);
			generalNameLabel.text = TroopConfig.GetDisplayName(m_general);
			generalLevelLabel.text = "(" + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_level") + " " + TroopConfig.GetUpgradeLevel(m_general) + ")";
			generalDescriptionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_desc");
			int level = Main.GetInstance().pm.GetTroopLevel(m_general);
			string spriteName = Util.GetUnitSpriteName(m_general, level);
			activeGeneralSprite.SetUISpriteNameUsingXmlId(spriteName);
			WinMgr.MakePixelPerfectTimesPercent(activeGeneralSprite, 1.75f);
			sideWin.SetActive(true);
		} else {
			subTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_inactive_subtitle");
			sideWin.SetActive(false);
		}
	
		List<TagEnum> available = m_castle.GetTroopTypes();
		int i = 0;
		for (int x=0; x<available.Count; x++) {
			GameObject slot = generalGrid.transform.GetChild(i).gameObject;
			slot.GetComponent<TrainGeneralSlotController>().UpdateUI();
		}
		// After the slots, the grid is re-laid out, the scroll view reset, the troop display
		// refreshed and the current food amount shown again.
		generalGrid.GetComponent<UIGrid>().Reposition();
		dragWin.GetComponent<UIScrollView>().ResetPosition();
		displayTroopsWin.GetComponent<DisplayTroopsWinController>().UpdateUI();
		WinMgr.GetInstance().ShowTrainingCurrentFood();
	}

	/// <summary>
	/// Returns localized label/value pairs in the order hitpoints, DPS, range, favorite target,
	/// then an optional bonus line, all at the general's current upgrade level. DPS is damage
	/// divided by attack speed, so damage 50 with attack speed 2 shows "25".
	/// </summary>
	public List<KeyValuePair<string, string>> GetGeneralStats(TagEnum general) {
		int upgradeLevel = TroopConfig.GetUpgradeLevel(general);
		List<KeyValuePair<string, string>> stats = new List<KeyValuePair<string, string>>();
		KeyValuePair<string, string> statKeyValuePair = new KeyValuePair<string, string>(Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_hitpoints"), TroopConfig.GetMaxHealth(general, upgradeLevel).ToString());
		stats.Add(statKeyValuePair);
		statKeyValuePair = new KeyValuePair<string, string>(Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps"), (TroopConfig.GetDamage(general, upgradeLevel) / TroopConfig.GetAttackSpeed(general, upgradeLevel)).ToString());
		stats.Add(statKeyValuePair);
		// An attack radius below 2.0 is shown as the localized melee text instead of a number; 1.5
		// reads as melee and 4 reads as "4".
		statKeyValuePair = new KeyValuePair<string, string>(Main.GetInstance().miscMessagesMgr.GetWithLoc("train_range"), TroopConfig.GetAttackRadius(general, upgradeLevel) < 2.0f ? Main.GetInstance().miscMessagesMgr.GetWithLoc("train_melee") : TroopConfig.GetAttackRadius(general, upgradeLevel).ToString());
		stats.Add(statKeyValuePair);
		TagEnum preferredTarget = TroopConfig.GetPreferredTarget(general, upgradeLevel);
		// No preferred target (NULL) is shown as the localized "any" text.
		string targetDescription = preferredTarget == TagEnum.NULL ? Main.GetInstance().miscMessagesMgr.GetWithLoc("train_any") : Tag.GetTagDescription(preferredTarget);
		statKeyValuePair = new KeyValuePair<string, string>(Main.GetInstance().miscMessagesMgr.GetWithLoc("train_favorite_target"), targetDescription);
		stats.Add(statKeyValuePair);
		TagEnum bonus = TroopConfig.GetDamageBonusTarget(general, upgradeLevel);
		// The bonus line appears only when a bonus target exists; a modifier below 1.0 is labelled
		// "bad" and 1.0 or above "good".
		if (bonus != TagEnum.NULL) {
			string bonusTarget = Tag.GetTagDescription(bonus);
			float modifier = TroopConfig.GetDamageBonusModifier(general, upgradeLevel);
			string bonusKey = modifier < 1.0f ? Main.GetInstance().miscMessagesMgr.GetWithLoc("train_bad") : Main.GetInstance().miscMessagesMgr.GetWithLoc("train_good");
			statKeyValuePair = new KeyValuePair<string, string>(bonusKey, bonusTarget);
			stats.Add(statKeyValuePair);
		}
		return stats;
	}
	
	private void FixedUpdate() {
		UpdateProgressBar();
	}

	private void UpdateProgressBar() {
		foreach (TrainGeneralSlotController slot in m_slotControllers) {
			// Only slots on cooldown or training get their bar and labels recomputed, but every
			// slot still gets UpdateUI below.
			bool show = slot.IsOnCooldown() || slot.IsTraining();
			if (show == true) {
				m_remainingtime = 0;
				double totalTime = 0;
				if (slot.IsOnCooldown()) {
					// The tech respawn bonus is a percentage cut: a base of 3600 with a bonus of
					// 25 gives 3600 * 75 / 100 = 2700.
					double cooldownCalc = GlobalVars.generalCooldown * (100 - m_castle.pm.GetTotalStat(TagEnum.TECH_GENERAL_RESPAWN_BONUS)) / 100;
					// Remaining time is the slot's value from GetGeneralCooldown plus the reduced
					// duration minus the current unwarped time.
					m_remainingtime = m_castle.GetGeneralCooldown(slot.m_general) + cooldownCalc - Main.getUnwarpedTime();
					totalTime = cooldownCalc;
					slot.progressTimeLabel.text = UIMarkup.GetTimeString(m_remainingtime);
					int cost = slot.GetCooldownCost();
					// A cooldown cost below 1 shows the localized free text instead of a crown
					// price.
					if (cost < 1) {
						slot.finishButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_free");
					} else {
						slot.finishButtonLabel.text = cost + "[crown]";
					}
				} else {
					// For training, the bar uses the castle queue's remaining and total times, and
					// the time label is cleared.
					m_remainingtime = m_castle.GetRemainingTimeInQueue();
					totalTime = m_castle.GetQueueTime();
					slot.progressTimeLabel.text = "";
				}

				// Filled fraction is 1 minus remaining over total: 900 remaining of 2700 gives
				// about 0.667.
				slot.progressBar.value = 1.0f - (float)(m_remainingtime / totalTime);
				slot.progressBar.gameObject.SetActive(true);
			}
			slot.UpdateUI();
		}
	}

	private int GetLevelRequirement(TagEnum general) {
		return UpgradeHelperConfig.GetUpgradeLevelRequirement(general);
	}

	public void UpdateAllSlotsUI() {
		foreach (TrainGeneralSlotController slot in m_slotControllers) {
			slot.UpdateUI();
		}
	}

	private void FinishTrain() {
		// Converts the queue's remaining time to gems and buys through only when that cost is
		// strictly less than the gems held; on success the player state is saved.
		double remaining = m_castle.GetRemainingTimeInQueue();
		int gemsToFinish = BuyoutCalculator.ConvertTimeToGems(remaining, true);
		int gems = m_castle.pm.GetTotalStat(TagEnum.GEMS);
		if (gemsToFinish < gems) {
		    m_castle.DoTrainingBuyThrough(gemsToFinish);
		    Main.GetInstance().SavePlayerState();
		} else {
		    WinMgr.GetInstance().NotEnoughCrowns();
		}
	}

	private void FinishCooldown() {
		// Recomputes the same reduced cooldown as UpdateProgressBar, but measures the remaining
		// time against Main.getTime.
		double cooldownCalc = GlobalVars.generalCooldown * (100 - m_castle.pm.GetTotalStat(TagEnum.TECH_GENERAL_RESPAWN_BONUS)) / 100;
		double remaining = m_castle.GetGeneralCooldown(selectedSlot.m_general) + cooldownCalc - Main.getTime();
		int gemsToFinish = BuyoutCalculator.ConvertTimeToGems(remaining, true);
		// Integer division by the divisor truncates: 31 gems with a divisor of 3 costs 10.
		gemsToFinish = gemsToFinish / GlobalVars.GeneralCooldownCostDivisor();
		int gems = m_castle.pm.GetTotalStat(TagEnum.GEMS);
		// Gems are subtracted and the cooldown finished only when the cost is strictly below the
		// gems held; otherwise the not-enough-crowns prompt is shown.
		if (gemsToFinish < gems) {
		    Analytics.Platform.SpendEvent("finish", "general_cooldown", "", TagEnum.GEMS, gemsToFinish, Tag.GetStringFromTag(selectedSlot.m_general), 1, 1, gems, 0);
		    m_castle.pm.SimSubtract(TagEnum.GEMS, gemsToFinish);
		    m_castle.FinishGeneralCooldown(selectedSlot.m_general);
		} else {
		    WinMgr.GetInstance().NotEnoughCrowns();
		}
		// Redraws here, and DoFinish redraws again after this returns.
		UpdateUI();
	}

	private void CancelTrain() {
		// Refunds the full build cost at the current upgrade level to Main's player stats, logs
		// it, dequeues the general from the castle and saves.
		int upgradeLevel = TroopConfig.GetUpgradeLevel(selectedSlot.m_general);
		TagEnum costType = TroopConfig.GetBuildCostType(selectedSlot.m_general, upgradeLevel);
		int costAmount = TroopConfig.GetBuildCostAmount(selectedSlot.m_general, upgradeLevel);
		int resource = m_castle.pm.GetTotalStat(costType);
		int resourceMax = m_castle.pm.GetTotalMaxStat(costType);
		Analytics.Platform.EarnEvent("cancel", "train_general", "", costType, costAmount, costAmount, 0, 0, Tag.GetStringFromTag(selectedSlot.m_general), upgradeLevel, 0, 1, resource, resourceMax);
		Main.GetInstance().pm.SimAdd(costType, costAmount);
		m_castle.DequeueTroopProduction(selectedSlot.m_general);
		Main.GetInstance().SavePlayerState();
	}

	/// <summary>
	/// Runs as the OK action of the deactivate confirmation popup; when a general is queued or
	/// active it removes all of the castle's troops, not only the general, before deactivating.
	/// </summary>
	private void DeactivateGeneral() {
		if (HasGeneral()) {
			m_castle.RemoveAllTroops();
			m_castle.DeactivateGeneral();
			Main.GetInstance().UpdateEntity(m_castle);
		}
		displayTroopsWin.GetComponent<DisplayTroopsWinController>().UpdateUI();
		UpdateUI();
	}

	//checks whether a general is queued in any troop factory or is currently active
	private bool HasGeneral() {
		// True if any troop factory has a general queued, otherwise true only when the troop
		// manager reports an active general.
		IList<EntityController> troopsFactories = Main.GetInstance().tagQuery.Get(TagEnum.troop_factory);
		foreach(EntityController entityController in troopsFactories){
			if (entityController.IsGeneralQueued())
				return true;
		}
		return Main.GetInstance().troopMgr.GetActiveGeneral() != TagEnum.NULL;
	}

	// Add as an active window on open.
	void OnEnable() {
		// Registers with WinMgr the same close action the close button uses, so the window manager
		// can close it like a click would.
		Action handlerFunction = () =>
		{
			DBG.AddEventHistory("train_general_win_close");
			WinMgr.GetInstance().HideTrainGeneral();
		};
		WinMgr.GetInstance().AddOpenedWindowWithAction(gameObject, handlerFunction);
	}

	// Remove from the current windows on close.
	void OnDisable() {
		// Unregisters on close so WinMgr stops tracking the hidden window.
		WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
	}
}
