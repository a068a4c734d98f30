using System.Collections.Generic;

/// <summary>
/// A shipment provider (the ship) offers one shipment at a time, picked at random from the
/// recipes whose level range holds the building's level. Delivering it pays the cost, places the
/// contents (contents.Value items of type contents.Key, each confirmed on the map like a purchase)
/// and grants the reward; then the next shipment is picked.
/// </summary>
public class ShipmentHelper
{
	private EntityController ec;
	private Shipment m_currentShipment;
	private ItemPurchaser m_itemPurchaser;

	public ShipmentHelper(EntityController ec)
	{
		this.ec = ec;
	}

	private ShipmentHelperConfig Config()
	{
		return ec.c.shipmentHelperConfig;
	}

	public void InitOnceOnCreateNew()
	{
		PickShipment();
	}

	private Shipment GetShipment(string recipeName)
	{
		foreach (Shipment s in Config().shipments)
		{
			if (s.name == recipeName)
			{
				return s;
			}
		}
		return null;
	}

	private bool InLevelRange(Shipment s)
	{
		return ec.GetLevel() >= s.minLevel && ec.GetLevel() <= s.maxLevel;
	}

	private void PickShipment()
	{
		List<Shipment> available = new List<Shipment>();
		foreach (Shipment s in Config().shipments)
		{
			if (InLevelRange(s))
			{
				available.Add(s);
			}
		}
		m_currentShipment = available.Count > 0 ? available[Util.RandomRange(0, available.Count)] : null;
	}

	/// <summary>
	/// A new shipment is picked when there is none yet or the building's level has left its range.
	/// </summary>
	public void FixedUpdate()
	{
		if (Main.GetInstance().IsAtPeacefulHome() && (m_currentShipment == null || !InLevelRange(m_currentShipment)))
		{
			PickShipment();
		}
	}

	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		if (ec.IsUpgrading() || ec.GetLevel() == 0 || m_currentShipment == null)
		{
			return;
		}

		string recipeName = m_currentShipment.name;
		ActionIconData data = new ActionIconData();
		data.id = "action_shipment";
		data.title = GetRecipeDisplayName(recipeName);
		data.icon = "shipment";
		data.action = delegate {
			if (RecipeComponentCheck(recipeName))
			{
				StartRecipeDelivery();
			}
			else
			{
				foreach (TagEnum missing in GetMissingComponents(recipeName).Keys)
				{
					GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_resource_not_enough"), UIMarkup.errorColor, UIMarkup.endMarkup, UIMarkup.GetResourceTextIcon(missing), UIMarkup.errorColor, UIMarkup.endMarkup));
				}
			}
		};
		actionIconDataList.Add(data);
	}

	public string GetRecipeDisplayName(string recipeName)
	{
		Shipment s = GetShipment(recipeName);
		return s == null ? string.Empty : LocMgr.instance.Get(s.displayName, s.displayNameID);
	}

	public bool RecipeComponentCheck(string recipeName)
	{
		Shipment s = GetShipment(recipeName);
		return s != null && ec.pm.GetTotalStat(s.cost.Key) >= s.cost.Value;
	}

	public Dictionary<TagEnum, int> GetMissingComponents(string recipeName)
	{
		Dictionary<TagEnum, int> result = new Dictionary<TagEnum, int>();
		Shipment s = GetShipment(recipeName);
		if (s != null)
		{
			int extra = s.cost.Value - ec.pm.GetTotalStat(s.cost.Key);
			if (extra > 0)
			{
				result[s.cost.Key] = extra;
			}
		}
		return result;
	}

	/// <summary>
	/// Delivers the offered shipment; nothing is paid until the first item is placed.
	/// </summary>
	public void StartRecipeDelivery()
	{
		if (m_currentShipment == null || !RecipeComponentCheck(m_currentShipment.name))
		{
			return;
		}
		m_itemPurchaser = new ItemPurchaser();
		PlaceContents(m_currentShipment, System.Math.Max(1, m_currentShipment.contents.Value), true);
	}

	private void PlaceContents(Shipment s, int remaining, bool first)
	{
		ItemPurchaser purchaser = m_itemPurchaser;
		ConfirmationOverlay overlay = purchaser.StartPurchase(s.contents.Key, first);
		if (overlay == null)
		{
			return;
		}

		overlay.SetConfirmationAction(() =>
		{
			string error = purchaser.CompletePurchase();
			if (error != null)
			{
				GlobalMessage.Add(error);
				return;
			}
			if (first)
			{
				ec.pm.SimSubtract(s.cost.Key, s.cost.Value);
				if (s.reward.Key != TagEnum.NULL && s.reward.Value > 0)
				{
					ec.pm.SimAdd(s.reward.Key, s.reward.Value);
				}
				GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("trade_received"), LocMgr.instance.Get(s.displayName, s.displayNameID)));
				PickShipment();
			}
			Main.GetInstance().SavePlayerState();
			// Later items are placed beside the one just placed.
			if (remaining > 1)
			{
				PlaceContents(s, remaining - 1, false);
			}
		});

		bool disableOverlayCancel = RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.NoCancel();
		overlay.SetCancelVisibility(!disableOverlayCancel);
		overlay.SetCancelAction(() => purchaser.CancelPurchase());
	}

	public void CancelShipment()
	{
		if (m_itemPurchaser != null)
		{
			m_itemPurchaser.CancelPurchase();
		}
	}
}
