/*
 * Supports a building entity that holds troops donated by alliance members. It keeps a list of
 * TroopModel entries, decrements them as donated units die, and saves and loads that list. It also
 * supplies the building's action icons, info bars, level display state and first-selection
 * tutorial. The EntityController passed at construction provides the player model, level and
 * display that these UI methods read.
 */
using System;
using System.Collections.Generic;

public class AllianceGateHelper
{
	private EntityController ec;
	private List<TroopModel> m_donatedTroops;
	
	public AllianceGateHelper(EntityController ec)
	{
		this.ec = ec;
		m_donatedTroops = new List<TroopModel>();
	}
	
	public void AddDonatedTroop(TroopModel model)
	{
		m_donatedTroops.Add(model);
	}
	
	public void ClearDonatedTroops()
	{
		m_donatedTroops.Clear();
	}
	
	public List<TroopModel> GetDonatedTroops()
	{
		return m_donatedTroops;
	}
	
	/// <summary>
	/// Returns true at the first entry with a positive count; an empty list, or one holding only
	/// zero counts, gives false.
	/// </summary>
	public bool HasDonatedTroops()
	{
		foreach (TroopModel model in m_donatedTroops)
		{
			if (model.numTroops > 0)
				return true;
		}
		return false;
	}
	
	/// <summary>
	/// The parameter shadows the field, so the match is against the dying unit's nation, level and
	/// entityId as troop type. Only the first matching entry with troops left is decremented, so
	/// one death costs one troop. For example, an entry at numTroops 1 drops to 0 and is removed.
	/// </summary>
	public void OnDonatedTroopDeath(EntityController ec)
	{
		// Removal waits for a second loop because the list cannot be changed while foreach is
		// enumerating it.
		List<TroopModel> toRemove = new List<TroopModel>();
		foreach (TroopModel model in m_donatedTroops)
		{
			if (model.nation == ec.GetNation() && model.level == ec.GetLevel() && model.troopType == ec.entityId && model.numTroops > 0)
			{
				model.numTroops--;
				if (model.numTroops <= 0)
				{
					toRemove.Add(model);
				}
				break;
			}
		}
		foreach (TroopModel model in toRemove)
		{
			m_donatedTroops.Remove(model);
		}
	}
	
	public void Reset()
	{
		m_donatedTroops.Clear();
	}
	
	public object GetSaveObject()
	{
		Dictionary<string, object> data = new Dictionary<string, object>();
		// The live list itself goes into the dictionary, not a copy, so later changes to it are
		// visible through the saved object.
		data["m_donatedTroops"] = m_donatedTroops;
		return data;
	}

	public void LoadObject(object obj)
	{
		var d = obj as Dictionary<string, object>;
		// Only an array of dictionaries is accepted; any other shape leaves the list as it was.
		// Loaded entries are appended to any entries already held rather than replacing them.
		if (d.ContainsKey("m_donatedTroops") && d["m_donatedTroops"] is Dictionary<string, object>[])
		{
			foreach (var x in d["m_donatedTroops"] as Dictionary<string, object>[])
			{
				TroopModel model = new TroopModel();
				model.LoadObject(x);
				m_donatedTroops.Add(model);
			}
		}
	}
	
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		ActionIconData ad = new ActionIconData();
		ad.id = "action_alliance";
		ad.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_alliance");
		ad.icon = "alliance_action_icon";
		ad.action = ()=>
		{
			// Open alliance manager dialog
			WinMgr.GetInstance().ShowAllianceManagerWin();
		};
		actionIconDataList.Add(ad);
		
		// The donate icon is offered only to alliance members, and CanDonate decides whether it
		// can be used.
		if (ec.pm.IsInAlliance())
		{
			ad = new ActionIconData();
			ad.id = "action_donate";
			ad.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_donate");
			ad.icon = ec.pm.GetAllianceCrestSprite();
			ad.canDo = CanDonate;
			// The branches are checked in order. A clan id of -1 gives the join error, an allowed
			// request sends it, and a running cooldown shows the time remaining. Any other case
			// shows the capacity-full message.
			ad.action = ()=>
			{
				// Send a troop request to the alliance
				if (ec.pm.GetClanId()==-1)
				{
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_join_error"));
				}
				else if (ec.pm.CanTroopRequest())
				{
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("action_requested_troops"));
					ec.pm.SendOutTroopRequest();
				}
				else if (ec.pm.GetTroopRequestTimeRemaining() > 0)
				{
					GlobalMessage.Add(String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_request_again"), UIMarkup.GetTimeString(ec.pm.GetTroopRequestTimeRemaining())));
				}
				else
				{
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_request_troops_full"));
				}
			};
			actionIconDataList.Add(ad);
		}
	}
	
	public bool CanDonate()
	{
		bool canDo = false;
		if (ec.pm.IsInAlliance())
		{
			if (ec.pm.CanTroopRequest()) // The alliance gate can accept more troops from the player
			{
				canDo = true;
			}
		}
		return canDo;
	}
	
	public void UpdateDisplay()
	{
		Display display = ec.display;
		// For example, level 3 maps to state "level_3". A level with no matching state leaves the
		// display unchanged.
		var tobeState = "level_"+ec.GetLevel();
		if (display.HasState(tobeState))
		{
			display.changeState(tobeState, false, true);
		}
	}
	
	public void Select()
	{
		// The gate tutorial starts only after the initial tutorial has finished and only once,
		// because the stat is raised to 1 just below. It never starts in map editor mode.
		if (ec.pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0 &&
			ec.pm.GetTotalStat(TagEnum.STAT_FTUE_ALLIANCE_GATE) < 1 &&
			!GlobalVars.inMapEditorMode)
		{
			// Start alliance gate FTUE
			RailsMgr.Instance.Go("alliance_gate", true);
			ec.pm.SimAdd(TagEnum.STAT_FTUE_ALLIANCE_GATE, 1);
			// Saved right away so the tutorial stat persists beyond this session.
			Main.GetInstance().SavePlayerModel();
		}
	}
	
	public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
	{
		int current = ec.GetCurrentLevelAmount(TagEnum.DONATE);
		// No capacity bar is added when the current donate capacity is zero or less.
		if (current > 0)
		{
			InfoBarData ib;
			ib = new InfoBarData();
			ib.current = current;
			ib.max = ec.GetMaxLevelAmount(TagEnum.DONATE);
			ib.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_donate_capacity");
			ib.title = current.ToString();
			ib.spriteId = "icon_action_donate_capacity";
			infoBarDataList.Add(ib);
		}
	}
	 
	public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
	{
		// This bar appears only if the next level grants donate capacity. It shows the current
		// amount, with the next-level amount as the change.
		int future = ec.GetNextLevelAmount(TagEnum.DONATE);
		if (future > 0)
		{
			int current = ec.GetCurrentLevelAmount(TagEnum.DONATE);
			InfoBarData ib;
			ib = new InfoBarData();
			ib.current = current;
			ib.max = ec.GetMaxLevelAmount(TagEnum.DONATE);
			ib.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_donate_capacity");
			ib.title = current.ToString();
			ib.changedAmount = future.ToString();
			ib.spriteId = "icon_action_donate_capacity";
			infoBarDataList.Add(ib);
		}
	}

	public void DoDoubleTapAction()
	{
		// Open alliance manager dialog
		WinMgr.GetInstance().ShowAllianceManagerWin();
	}
}
