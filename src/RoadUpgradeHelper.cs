/*
 * Builds the action icons for road upgrades and tracks the road whose upgrade is running. The
 * private wrappers forward to upgradingRoad and return false, 0 or a default pair when it is null.
 * An upgrade icon appears only when no road at all is upgrading, while the finish and cancel icons
 * appear while the tracked road upgrades. At peaceful home, FixedUpdate clears the tracked road on
 * every road once its upgrade has ended.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class RoadUpgradeHelper
{
	#region initial

	private EntityController ec;

	public RoadUpgradeHelper (EntityController ec)
	{
		this.ec = ec;
	}

	#endregion

	#region instance varibales

	private EntityController upgradingRoad = null;

	#endregion

	#region public methods

	public void SetUpgradingRoad (EntityController road)
	{
		upgradingRoad = road;
	}

	public EntityController GetUpgradingRoad ()
	{
		return upgradingRoad;
	}

	public bool IsUpgrading ()
	{
		if (upgradingRoad != null) {
			return upgradingRoad.IsUpgrading ();
		}
		return false;
	}
	#region delegate methods

	/// <summary>
	/// Any upgrading road anywhere blocks a new upgrade, so only one road upgrade runs at a time.
	/// </summary>
	private bool IsOtherRoadUpgrading ()
	{
		IList<EntityController> roads = Main.GetInstance ().tagQuery.Get (TagEnum.road);
		foreach (EntityController road in roads) {
			if (road.IsUpgrading ()) {
				return true;
			}
		}
		return false;
	}

	private bool CanBuyThrough ()
	{
		if (upgradingRoad != null) {
			return upgradingRoad.CanBuyThrough ();
		}
		return false;
	}

	private int GetJobBuyThroughCost ()
	{
		if (upgradingRoad != null) {
			return upgradingRoad.GetJobBuyThroughCost ();
		}
		return 0;
	}

	private void DoBuyThrough ()
	{
		if (upgradingRoad != null) {
			upgradingRoad.DoBuyThrough ();
		}
	}

	private float GetUpgradeTime ()
	{
		if (upgradingRoad != null) {
			return upgradingRoad.GetUpgradeTime ();
		}
		return 0;
	}

	private double GetJobTimeLeft ()
	{
		if (upgradingRoad != null) {
			return upgradingRoad.GetJobTimeLeft ();
		}
		return 0;
	}

	private KeyValuePair <TagEnum, int> GetRefund ()
	{
		if (upgradingRoad != null) {
			return upgradingRoad.GetRefund ();
		}
		// With no tracked road the refund is the default pair: the enum's default key and an
		// amount of 0.
		return new KeyValuePair<TagEnum, int> ();
	}

	private void CancelUpgrade ()
	{
		if (upgradingRoad != null) {
			upgradingRoad.CancelUpgrade ();
		}
	}
	#endregion
	#endregion

	#region private methods
	
	private void _FillActionIconDataList (List<ActionIconData> actionIconDataList)
	{
		//Instant complete
		if (IsUpgrading ()) {
			ActionIconData data = new ActionIconData ();
			data.id = "action_finish";
			data.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_finish");
			// The gem cost is captured when the list is built, but affordability is checked only
			// when the icon is tapped.
			data.cost = GetJobBuyThroughCost ();
			data.costType = TagEnum.GEMS;
			data.icon = "finish";
			data.action = delegate {
				if (CanBuyThrough ()) {
					DoBuyThrough ();
				} else {
					WinMgr.GetInstance ().NotEnoughCrowns ();
				}
			};
			actionIconDataList.Add (data);
		}

		if (IsUpgrading () && (!RailsMgr.Instance.IsEnabled () || RailsMgr.Instance.AllowFreeUnderFive ())) {
			// Instant Cancel
			ActionIconData data = new ActionIconData ();
			data.id = "action_cancel";
			data.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cancel");
			data.icon = "cancel";
			data.action = delegate {
				string msg = "popup_upgrade_refund_half";
				// Elapsed time is the full upgrade time minus the time left. With a time of 600
				// and 580 left, 20 have passed, and if that is under FREE_CANCEL_BUFFER the
				// full-refund message is shown. Only the message text is chosen here; the amount
				// always comes from GetRefund.
				double duration = GetUpgradeTime () - GetJobTimeLeft ();
				if (duration < GlobalVars.FREE_CANCEL_BUFFER) {
					msg = "popup_upgrade_refund_full";
				}
				string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
				string content = String.Format (Main.GetInstance().miscMessagesMgr.GetWithLoc (msg),
				                                NumericFormatter.ToDelimitedString (GetRefund().Value),
				                                UIMarkup.GetResourceTextIcon (GetRefund().Key));
				WinMgr.GetInstance ().ShowYesNoPopup (title, content, delegate {
					// Checked again on confirmation, since the upgrade may have finished while the
					// popup was open.
					if (IsUpgrading ()) {
						CancelUpgrade ();
					}
				});
			};
			actionIconDataList.Add (data);
		}
	}

	#region special circuimstances for roads

	private ActionIconData _GetActionIconData ()
	{
		return new ActionIconData () {
			id = "action_upgrade",
			title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_upgrade"),
			icon = "upgrade",
			costType = ec.GetUpgradeType (),
			cost = ec.GetUpgradeAmount (),
			citizensConsumed = ec.NumCitizensConsumed (),
			action = delegate {
				WinMgr.GetInstance ().ShowUpgradeWin (ec);
			}
		};
	}
	#endregion
	#endregion

	#region public methods

	public void FillActionIconDataList (List<ActionIconData> actionIconDataList)
	{
		// The upgrade icon, when present, is added ahead of the finish and cancel icons.
		if (ec.HasNextUpgradeLevel () && !IsUpgrading () && !IsOtherRoadUpgrading ()) {
			ActionIconData data = _GetActionIconData ();
			actionIconDataList.Add (data);
		}

		_FillActionIconDataList (actionIconDataList);
	}

	public void FixedUpdate ()
	{
		if (!Main.GetInstance ().IsAtPeacefulHome ()) {
			return;
		}

		// Outside peaceful home nothing happens, so a finished upgrade is cleared only once the
		// player is back home.
		if (upgradingRoad != null && !IsUpgrading ()) {
			FinishUpgrade ();
		}
	}

	/// <summary>
	/// Clears the tracked road on every road, not just this one, so no helper keeps pointing at the
	/// finished upgrade.
	/// </summary>
	private void FinishUpgrade ()
	{
		IList<EntityController> roads = Main.GetInstance ().tagQuery.Get (TagEnum.road);
		foreach (EntityController road in roads) {
			road.SetUpgradingRoad (null);
		}
	}

	public void Reset ()
	{
		upgradingRoad = null;
	}
	#endregion
}
