/*
 * Collects notifications from game entities and queues them with LocalNotificationService. It
 * covers troop factories, upgrades, expansion clearing, citizens, farm and caravan caps, peace
 * treaties and CTW events. ScheduleLocalNotifications clears widget timers, runs each category,
 * and then has the service send all queued notifications in one pass. Several categories send only
 * the single latest or longest-running entity rather than one per entity. Upgrade, troop and
 * shield timers also go to AddWidgetTimer.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

public class LocalNotificationCenter
{

	[DllImport ("__Internal")]
	private static extern void SetWidgetTimers(string timerDictionary);

	//singleton
	static LocalNotificationCenter s_instance = null;

	LocalNotificationCenter()
	{
	}

	public static LocalNotificationCenter Instance
	{
		get
		{
			if(s_instance == null)
			{
				s_instance = new LocalNotificationCenter();
			}
			return s_instance;
		}
	}


	public void ScheduleLocalNotifications()
	{
		ClearWidgetTimers();
		
		// Troop factory timers are skipped only while RailsMgr reports the "train" rail.
		if(RailsMgr.Instance == null || RailsMgr.Instance.RailId != "train")
		{
			ScheduleTroopFactoryLocalNotifications();
		}
		ScheduleUpgradeLocalNotifications();
		ScheduleClearingLocalNotifications();
		ScheduleCitizenLocalNotifications();
		ScheduleFarmCapLocalNotifications();
		ScheduleCaravanCapLocalNotifications();
		SchedulePeaceTreatyLocalNotifications();
		ScheduleCTWNotifications();
		
		// Runs after every category has queued, since only collected notifications are sent.
		LocalNotificationService.Instance.FinalizeNotifications();
		RegisterWidgetTimers();
	}
	
	public void InvalidateLocalNotifications()
	{
		LocalNotificationService.Instance.InvalidateAllNotifications();
	}
	
	private void ScheduleTroopFactoryLocalNotifications()
	{
		// Only the factory with the latest fire date is kept, and it gets just a widget timer, no
		// system notification.
		LocalNotification latest = null;
		List<EntityController> troopFactories = Main.GetInstance().tagQuery.Get(TagEnum.troop_factory);
		if(troopFactories != null)
		{
			foreach(EntityController troopFactory in troopFactories)
			{
				LocalNotification notification = troopFactory.GetTroopFactoryLocalNotification();
				if(notification != null)
				{
					//Keep only the latest notification
					if(latest == null)
					{
						latest = notification;
					}
					else if(notification.fireDate > latest.fireDate)
					{
						latest = notification;
					}
				}
			}
			if(latest != null)
			{
				AddWidgetTimer(TagEnum.notif_troops, latest.fireDate);
			}
		}
	}
	
	private void ScheduleUpgradeLocalNotifications()
	{
		// One hour, in seconds.
		int SECOND_LIMIT = 3600;
		foreach (EntityController building in Main.GetInstance().tagQuery.Get(TagEnum.building))
		{
			LocalNotification notification = building.GetUpgradeLocalNotification();
			if (notification != null && building.IsUpgrading())
			{
				// Every upgrading building with a notification gets a widget timer, but only jobs
				// with an hour or more left get a system notification; 1800 seconds left means a
				// timer only.
				AddWidgetTimer(building.entityId, notification.fireDate, building.GetDisplayName(), (building.GetLevel() == 0));
				
				if (building.GetJobTimeLeft() >= SECOND_LIMIT) {
					LocalNotificationService.Instance.ScheduleNotification(notification);
				}
			}
		}
		
		foreach (EntityController trap in Main.GetInstance().tagQuery.Get(TagEnum.trap))
		{
			// Traps and alliance gates need an hour or more left before they get either a timer or
			// a notification.
			if (trap.IsUpgrading() && trap.GetJobTimeLeft() >= SECOND_LIMIT)
			{
				LocalNotification notification = trap.GetUpgradeLocalNotification();
				if (notification != null)
				{
					AddWidgetTimer(trap.entityId, notification.fireDate, trap.GetDisplayName(), (trap.GetLevel() == 0));
					LocalNotificationService.Instance.ScheduleNotification(notification);
				}
			}
		}
		
		foreach (EntityController allyGate in Main.GetInstance().tagQuery.Get(TagEnum.alliance_gate))
		{
			if (allyGate.IsUpgrading() && allyGate.GetJobTimeLeft() >= SECOND_LIMIT)
			{
				LocalNotification notification = allyGate.GetUpgradeLocalNotification();
				if (notification != null)
				{
					AddWidgetTimer(allyGate.entityId, notification.fireDate, allyGate.GetDisplayName(), (allyGate.GetLevel() == 0));
					LocalNotificationService.Instance.ScheduleNotification(notification);
				}
			}
		}
		
		IList<EntityController> rds = Main.GetInstance().tagQuery.Get(TagEnum.road);
		// The Count check keeps rds[0] in range, and only the first road is asked whether the
		// network is upgrading.
		if (rds.Count > 0 && rds[0].IsRoadNetworkUpgrading())
		{
			foreach (EntityController rd in rds)
			{
				if (rd.GetJobTimeLeft() >= SECOND_LIMIT)
				{
					// Each road with an hour or more left points to the road being upgraded, and
					// that entity's notification is the one used.
					EntityController ct = rd.GetUpgradingRoad();
					if(ct != null)
					{
					LocalNotification notification = ct.GetUpgradeLocalNotification();
					if (notification != null)
					{
						AddWidgetTimer(ct.entityId, notification.fireDate, ct.GetDisplayName(), (ct.GetLevel() == 0));
						LocalNotificationService.Instance.ScheduleNotification(notification);
							}
						}
					}
				}
			}
		}
	
	private void ScheduleClearingLocalNotifications()
	{
		foreach(EntityController expansion in Main.GetInstance().tagQuery.Get(TagEnum.expansion))
		{
			if (expansion.IsBeingCleared())
			{
				LocalNotification notification = expansion.GetClearingLocalNotification();
				if (notification != null)
				{
					LocalNotificationService.Instance.ScheduleNotification(notification);
				}
			}
		}
	}

	private void ScheduleCitizenLocalNotifications()
	{
		List<EntityController> citizenBuildings = Main.GetInstance().tagQuery.Get(TagEnum.citizen);
		citizenBuildings.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.citizen_f));
		EntityController latestBuilding = null;
		
		foreach (EntityController citizenBuilding in citizenBuildings)
		{
			// Picks the citizen building with the most job time left; ties keep the earlier one.
			if (latestBuilding == null || citizenBuilding.GetJobTimeLeft() > latestBuilding.GetJobTimeLeft())
			{
				latestBuilding = citizenBuilding;
			}
		}
		
		if (latestBuilding != null)
		{
			LocalNotification notification = latestBuilding.GetCitizenLocalNotification();
			if (notification != null)
			{
				// Fires one hour after the building's own notification time.
				notification.fireDate = notification.fireDate.AddMinutes(60);
				LocalNotificationService.Instance.ScheduleNotification(notification);
			}
		}
	}
	
	private void ScheduleFarmCapLocalNotifications()
	{
		double longestTime = 0.0;
		LocalNotification longestNotification = null;
		foreach (EntityController farm in Main.GetInstance().tagQuery.Get(TagEnum.food_mine))
		{
			// Only farms whose stored food does not exceed the cap are considered.
			if (farm.GetFoodAvailableInGenerator() <= farm.GetGeneratorFoodCap())
			{
				double timeUntilCap = farm.GetTimeUntilCap();
				
				// Strictly greater than a starting value of 0, so with times of 120 and 300 the
				// 300 one wins, and a farm at 0 is never chosen.
				if (timeUntilCap > longestTime)
				{
					longestTime = timeUntilCap;
					longestNotification = farm.GetFarmCapNotification();
				}
			}
		}
		
		if (longestNotification != null)
		{
			LocalNotificationService.Instance.ScheduleNotification(longestNotification);
		}
	}
	
	private void ScheduleCaravanCapLocalNotifications()
	{
		double longestTime = 0.0;
		LocalNotification longestNotification = null;
		foreach (EntityController caravan in Main.GetInstance().tagQuery.Get(TagEnum.caravan))
		{
			if (caravan.GetGoldAvailableInGenerator() <= caravan.GetGeneratorGoldCap())
			{
				double timeUntilCap = caravan.GetTimeUntilCap();
				
				// Greater-or-equal, so a caravan at 0 can be chosen and ties go to the later
				// caravan in the list.
				if (timeUntilCap >= longestTime)
				{
					longestTime = timeUntilCap;
					longestNotification = caravan.GetGoldCapNotification();
				}
			}
		}
		
		if (longestNotification != null)
		{
			LocalNotificationService.Instance.ScheduleNotification(longestNotification);
		}
	}
	
	private void SchedulePeaceTreatyLocalNotifications()
	{
		PlayerStatusModel playerStatus = Main.GetInstance().player.GetPlayerStatusModel();
		if (playerStatus != null)
		{
			LocalNotification notification = playerStatus.GetPeaceTreatyLocalNotification();
			if (notification != null)
			{
				LocalNotificationService.Instance.ScheduleNotification(notification);
				// The shield widget timer runs 15 minutes past the notification's fire date.
				AddWidgetTimer(TagEnum.notif_shield, notification.fireDate.AddMinutes(15));
			}
		}
	}
	
	private void ScheduleCTWNotifications()
	{
		if(!GlobalVars.CTW_EVENTS_ENABLED)
			return;
		
		// If CTW Event is inactive get CTW event info for player from server and store it
		if(!GlobalVars.CTW_EVENT_ACTIVE)
		{
			CTWEventMgr ctwMgr = Main.GetInstance().campaignMgr.GetCTWEventMgr();
			// Check player meets age requirements for CTW event
			if(ctwMgr != null && ctwMgr.DoesPlayerMeetAgeRequirement(Main.GetInstance().pm))
			{
				LocalNotification ctwNotification = ctwMgr.GetCTWNotification();
				// Current time built from epochStart plus Main.getTime() seconds, so a past fire
				// date is dropped.
				DateTime present = Main.epochStart.AddSeconds(Main.getTime());
				// schedule notification if the notification fire date is in the future
				if (ctwNotification != null && ctwNotification.fireDate > present)
				{
					LocalNotificationService.Instance.ScheduleNotification(ctwNotification);
				}
			}
		}
	}

	public void ClearWidgetTimers()
	{
	}

	void InitializeWidgetNotificationDictionary(){}
	
	public void AddWidgetTimer(TagEnum key, DateTime finishTime, string name = "", bool initialBuild = false){}

	public void RegisterWidgetTimers(){}
}
