/*
 * Runs one entry in the troop training window: it shows a troop's picture, cost and lock state,
 * and lets the player queue that troop by clicking or by holding the buy button. Init caches the
 * cost for the player's troop level and wires the info and buy handlers. TryToBuyTroop checks
 * queue room, unlock state and resources before BuyTroop charges the cost and enqueues the troop
 * in the factory. After each purchase or sale the slot refreshes the shared train troops window
 * through WinMgr, and FixedUpdate keeps the enabled state in step with the unlock status.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TrainTroopSlotController : MonoBehaviour
{
	/// <summary>
	/// True when the troop is unlocked and can be bought; SetValid(false) forces it off.
	/// </summary>
	private bool m_enabled = true;
	
	private string m_name;
	private TagEnum m_type;
	private TagEnum m_costType;
	/// <summary>
	/// Base cost for the troop level read in Init; siege troops get a further discount in
	/// GetTroopCostAmount.
	/// </summary>
	private int m_costAmount;
	
	/// <summary>
	/// False hides the slot's picture and buttons and turns TryToBuyTroop into a no-op.
	/// </summary>
	private bool m_valid;
	
	private EntityController m_troopFactory;
	
	public UILabel costLabel;
	public UILabel reqLabel;
	public UILabel nameLabel;
	public UISprite itemSprite;
	public UISprite backSprite;
	public GameObject buyButton;
	public UISprite buyFrame;
	public GameObject infoButton;
	public UISprite infoSprite;
	public GameObject lockSprite;
		
	private ButtonRepeater m_buyRepeater;
	
	
	/// <summary>
	/// Last type logged by BuyTroop, so repeated buys of one troop are logged only once.
	/// </summary>
	private TagEnum m_lastType;

	public void Init(TagEnum troopType, EntityController troopFactory)
	{	
		m_name = troopType.ToString();
		buyButton.name = m_name;
		
		m_type = troopType;
		m_troopFactory = troopFactory;
		
		m_valid = true;

		int troopLevel = Main.GetInstance().pm.GetTroopLevel(m_type);

		TroopLevelConfig levelConfig = TroopConfig.GetLevelConfig(m_type, troopLevel);
		m_costType = levelConfig.buildCostType;
		m_costAmount = levelConfig.buildCostAmount;

		string spriteName = Util.GetUnitSpriteName(m_type, troopLevel);
		itemSprite.SetUISpriteNameUsingXmlId(spriteName);
		
		WinMgr.MakePixelPerfectTimesPercent(itemSprite, 1.5f);
		
		// Handlers are added only when missing, so calling Init again does not stack them; they
		// read m_type at click time and so follow the latest Init.
		if(infoButton.GetComponent<InputHandler>() == null)
		{
			InputHandler infoIH = (InputHandler)infoButton.AddComponent("InputHandler");
			infoIH.OnClickEventCallback += delegate() 
			{ 
				DBG.AddEventHistory("spell_win_info");
				WinMgr.GetInstance().ShowTroopInfoWin(TroopConfig.Get(m_type), 0); 
			};
		}

		m_buyRepeater = buyButton.GetComponent<ButtonRepeater>();
		if(buyButton.GetComponent<InputHandler>() == null)
		{
			InputHandler buyIH = (InputHandler)buyButton.AddComponent("InputHandler");
			buyIH.OnClickEventCallback += delegate()
			{	
				// Ignores the click while the repeater is active, so a hold is not also counted as
				// a click purchase.
				if(!m_buyRepeater.IsActive())
				{	
					TryToBuyTroop();
				}
			};
		}
		
		UpdateUI();
		
		SetEnabled(TroopUnlocked());
	}
	
	public void OnOpen()
	{
		UpdateUI();
	}
	
	/// <summary>
	/// Checks, in order, queue room, unlock state, resources and the enabled flag. A shortfall
	/// opens a buy popup for the difference, for example asking for 180 when the cost is 500 and
	/// 320 is held, and passes this method along so the purchase is retried after buying.
	/// </summary>
	public void TryToBuyTroop()
	{
		if(!m_valid)
		{
			return;
		}
			
		if(AtQueueMax())
		{
			GlobalMessage.Add( string.Format(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("traintroop_queue_cap_error") + UIMarkup.endMarkup, TroopConfig.GetDisplayName(m_type), TroopConfig.GetQueueCost(m_type, TroopConfig.GetUpgradeLevel(m_type))));
			return;
		}
		
		if(!TroopUnlocked())
		{
			int blacksmithLevel = Util.GetBlacksmithRequirement(m_type);
			GlobalMessage.Add( string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("traintroop_research_building"), blacksmithLevel, m_troopFactory.GetDisplayName()));
			return;
		}
		
		Main main = Main.GetInstance();
		int holding = main.pm.GetTotalStat(m_costType);
		if(main.pm.GetTotalStat(m_costType) < GetTroopCostAmount() && (holding < GetTroopCostAmount()))
		{
			int amount = GetTroopCostAmount() - holding;
			WinMgr.GetInstance().ShowResourceBuyPopup(amount, m_costType, "troops", m_name, TroopConfig.GetUpgradeLevel(m_type), TryToBuyTroop);
		}
		else if(m_enabled)
		{
			BuyTroop();
			UpdateUI();
			WinMgr.GetInstance().trainTroopsWin.UpdateQueueWin();
			WinMgr.GetInstance().trainTroopsWin.UpdateMessageWin();
		}
	}
	
	void Update()
	{
		// While holding is allowed, each ready tick of the repeater records a click and attempts
		// one more purchase.
		if(RailsMgr.Instance.CanHoldRepeatClick() && m_buyRepeater.IsClickReady())
		{
			m_buyRepeater.RegisterClick();
			TryToBuyTroop();
		}
	}
	
	public void UpdateUI()
	{
		NGUITools.SetActive(itemSprite.gameObject, m_valid);
		NGUITools.SetActive(buyButton, m_valid);
		NGUITools.SetActive(infoButton.gameObject, m_valid);
		NGUITools.SetActive(reqLabel.gameObject, m_valid);
		// For valid slots, the lock sprite state set here is overridden by the enabled or disabled
		// branch below.
		NGUITools.SetActive(lockSprite, m_valid);
		
		nameLabel.text = TroopConfig.GetDisplayName(m_type);
		
		if(!m_valid)
		{
			return;
		}
		
		if(m_enabled)
		{
			backSprite.color = new Color(1f, 0.45f, 1f, 1.0f);
			nameLabel.color = new Color(1f, 1f, 1f, 1f);
			infoSprite.color = new Color32(255, 164, 137, 255);
			backSprite.spriteName = "buildingBackground";
			itemSprite.color = Color.white;
			reqLabel.gameObject.SetActive(false);
			buyButton.SetActive(true);
			lockSprite.SetActive(false);
		}
		else
		{
			backSprite.color = new Color(1f, 1f, 1f, 1f);
			nameLabel.color = new Color(1f, 1f, 1f, 0.5f);
			infoSprite.color = new Color32(180, 180, 180, 255);
			backSprite.spriteName = "buildingBackgroundDEAD";
			itemSprite.color = new Color(0.5f, 0.5f, 0.5f, 0.65f);
			reqLabel.gameObject.SetActive(true);
			int blacksmithLevel = Util.GetBlacksmithRequirement(m_type);
			reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("traintroop_research_building"), blacksmithLevel,Main.GetInstance().miscMessagesMgr.GetWithLoc("blacksmith_postfix"));
			buyButton.SetActive(false);
			lockSprite.SetActive(true);
		}
				
		string amount = string.Empty;	
		
		// The cost text gets the error color prefix when the player holds less than the cost.
		amount = NumericFormatter.ToDelimitedString(GetTroopCostAmount()) + string.Empty +  UIMarkup.GetResourceTextIcon(m_costType);
		
		if(Main.GetInstance().pm.GetTotalStat(m_costType) < GetTroopCostAmount())
		{
			costLabel.text = UIMarkup.errorColor + amount;
		}
		else
		{
			costLabel.text = amount;
		}
	}
	
	/// <summary>
	/// Redraws only on a real change, which keeps the per-step polling in FixedUpdate cheap.
	/// </summary>
	public void SetEnabled(bool enabled)
	{
		if(m_enabled == enabled)
		{
			return;
		}
		
		m_enabled = enabled;
		UpdateUI();
	}
	
	/// <summary>
	/// Marking a slot invalid also disables it, and FixedUpdate re-checks the unlock only for valid
	/// slots.
	/// </summary>
	public void SetValid(bool valid)
	{
		m_valid = valid;
		if(!m_valid)
		{
			m_enabled = false;
		}
		
		UpdateUI();
	}
	
	/// <summary>
	/// Releases the repeater's press so a hold in progress does not carry over once the slot is
	/// disabled.
	/// </summary>
	public void OnDisable()
	{
		if(m_buyRepeater)
			m_buyRepeater.OnPress(false);
	}
	
	public void FixedUpdate()
	{
		if(m_valid)
			SetEnabled(TroopUnlocked());
	}
	
	private bool CanAfford()
	{	
		Main main = Main.GetInstance();	
		int holding = main.pm.GetTotalStat(m_costType);
		bool canAfford = (holding >= GetTroopCostAmount());
		
		return canAfford;
	}
	
	private bool TroopUnlocked()
	{
		return Main.GetInstance().pm.IsTroopUnlocked(m_type);
	}
	
	/// <summary>
	/// Adds troop population queued in every troop factory to the troops already owned, plus one
	/// more unit of this type, and compares the sum with capacity. For example, 20 queued, 150
	/// owned and a cost of 5 stays within capacity 175, but not within 174.
	/// </summary>
	private bool AtQueueMax()
	{
		int toBeTrainedPopulation = 0;
		
		IList<EntityController> troopFactories = Main.GetInstance().tagQuery.Get(TagEnum.troop_factory);
		foreach(EntityController troopFactory in troopFactories)
		{
			toBeTrainedPopulation += troopFactory.GetEnqueuedTroopPopulation();
		}
		
		int currentTroopPopulation = toBeTrainedPopulation + Main.GetInstance().troopMgr.GetTotalTroopPopulation();
		
		int troopLevel = Main.GetInstance().pm.GetTroopLevel(m_type);
		int troopPopPerUnit = TroopConfig.GetQueueCost(m_type, troopLevel);

		return currentTroopPopulation + troopPopPerUnit > Main.GetInstance().troopMgr.GetTroopCapacity();
	}
	
	public string GetTroopName()
	{
		return m_name;
	}
	
	public TagEnum GetTroopType()
	{
		return m_type;
	}
	
	/// <summary>
	/// Siege troops get a percentage discount, truncated by the int cast; for example, a cost of
	/// 1000 with a discount of 25 gives 750.
	/// </summary>
	public int GetTroopCostAmount()
	{
		int costAmount = m_costAmount;
		if( TroopConfig.IsSiege(m_type))
		{
			costAmount = (int)( costAmount * ((100f-Main.GetInstance().pm.GetTotalStat(TagEnum.SIEGE_COST_DISCOUNT))/100f));
		}
		return costAmount;
	}
	
	/// <summary>
	/// Reports the buy, deducts the cost, records it with RailsMgr and enqueues the troop, then
	/// refreshes the window's capacity label and slots so the new count shows.
	/// </summary>
	public void BuyTroop()
	{
		if(m_lastType != m_type)
		{
			DBG.AddEventHistory("buy troops: " + m_type.ToString());
			m_lastType = m_type;
		}
		
		WinMgr.GetInstance().OnTroopBuy(m_type, m_costType, GetTroopCostAmount());
		Main.GetInstance().pm.SimSubtract(m_costType, GetTroopCostAmount());
		RailsMgr.Instance.OnPurchase(m_type, 1);
		m_troopFactory.EnqueueTroopProduction(m_type);
		
		WinMgr.GetInstance().trainTroopsWin.UpdateCapacityLabel();
		WinMgr.GetInstance().trainTroopsWin.RefreshSlots();
	}
	
	/// <summary>
	/// Mirrors BuyTroop: it refunds the current cost, which for siege troops uses the discount at
	/// sale time, and removes one troop from the queue.
	/// </summary>
	public void SellTroop()
	{
		WinMgr.GetInstance().OnTroopSell(m_type, m_costType, GetTroopCostAmount());
		Main.GetInstance().pm.SimAdd(m_costType, GetTroopCostAmount());
		m_troopFactory.DequeueTroopProduction(m_type);
		
		WinMgr.GetInstance().trainTroopsWin.UpdateCapacityLabel();
		WinMgr.GetInstance().trainTroopsWin.RefreshSlots();
	}
}
