/*
 * Drives one card in the market window: it sets itself up from item config, keeps its labels and
 * enabled state current, and starts the matching purchase flow when tapped. init picks a setup
 * path from the item's purchase type and fills the cost, title, sprite and info-button handler.
 * OnEnable and UpdateUI then recompute counts, ramping costs and fill-package prices before
 * deciding whether the card is enabled. OnClick runs CheckPurchaseRequirements and, if it passes,
 * hands off to ItemPurchaser for cash, resource-package, treaty, wonder or building placement. The
 * cost lives in a FuzzedInt read and written with one static coefficient set. m_enabled,
 * m_isFlipped and m_fromStash are shared between the click, check and display paths; init must run
 * first.
 */
using UnityEngine;
using System.Collections.Generic;

public class MarketSlotController : MonoBehaviour {

    /// <summary>
    /// Written only by SetEnabled. OnClick returns early when it is false, and
    /// CheckPurchaseRequirements runs its max-count check only when it is false or the call is
    /// non-interactive.
    /// </summary>
    private bool m_enabled = true;

	/// <summary>
	/// These three values are used only to build costAmountCoefficients below.
	/// </summary>
	private const int FAKE_RANDOM = 123456789;
	private const uint COST_XOR1 = 2901783510;
	private const uint COST_XOR2 = 4007064485;

	/// <summary>
	/// Compared against MarketItemConfig purchaseType in init, OnClick, IsTreaty, IsResourcePackage
	/// and UpdateUI. A value that matches none of them takes the upgradeable-building path.
	/// </summary>
	public const string RESOURCE_PACKAGE	= "resource_package";
	public const string TREATY 				= "treaty";
	public const string UPGRADEABLE_BUILDING= "upgradeable_building";
	public const string WONDER 				= "wonder";

	public MarketItemConfig marketItemConfig;

	private string m_name;
	private string m_displayName;
	private TagEnum m_type;
	/// <summary>
	/// Static, so every slot passes the same instance by ref to each FuzzedInt Create, Get and Set
	/// on m_costAmount.
	/// </summary>
	private static FuzzingCoefficients costAmountCoefficients = new FuzzingCoefficients() {
		random = FAKE_RANDOM, xor1 = COST_XOR1, xor2 = COST_XOR2
	};

	/// <summary>
	/// Set only for fill-resource packages. UpdateUI uses the key and the percent to recompute the
	/// gem price from the player's current deficit on every refresh.
	/// </summary>
	private TagEnum m_fillResourceKey;
	private float m_fillResourcePercent;
	private TagEnum m_costType;
	private int m_numCitizensRequired;
	/// <summary>
	/// Read back through Get with costAmountCoefficients. UpdateUI overwrites it for ramping-cost
	/// items and fill packages, so the value from init is not final.
	/// </summary>
	private FuzzedInt m_costAmount;
	/// <summary>
	/// OnEnable sets this after its first UpdateUI, so the "new" label is hidden from the second
	/// refresh onward.
	/// </summary>
	private bool m_wasSeen;
	private bool m_multiDrop;
	private bool m_draggablePurchase;
	/// <summary>
	/// Set when a placement will come from the stash. It is cleared when the stash is empty or a
	/// placement chain is cancelled.
	/// </summary>
	private bool m_fromStash;
	private float m_buildTime;
	private string m_category;
	private int m_ageReq;
	private ItemPurchaser m_itemPurchaser;
	/// <summary>
	/// Assigned only in InitResourcePackageSlot. UpdateUI reads its store id and resource amount
	/// for cash-priced cards.
	/// </summary>
	private EntityController m_marketItem;

	public UILabel titleLabel;
	public UILabel costLabel;
	public UILabel cooldownLabel;
	public UILabel limitLabel;
    public UILabel timeLabel;
    public UISprite timeBacking;
	public GameObject frontWin;
	public UILabel citizenLabel;
    public UILabel newLabel;
	public UILabel descriptionLabel;
	public UILabel unlockMoreLabel;
	public UISprite descriptionSprite;
	public UISprite descriptionCarat;

    public tkUISprite frontSprite;
	public UISprite backSprite;
    public UISprite buttonSprite;
	public GameObject infoButton;
	public UISprite infoButtonSprite;

	public int order;

	/// <summary>
	/// Entry point and must be called before the card is shown. The FuzzedInt is created before the
	/// switch because every Init method calls Set on it.
	/// </summary>
	public void init(ItemPurchaser itemPurchaser, string name, string category) 
	{
		m_itemPurchaser = itemPurchaser;
		m_name = name;
        m_type = Tag.GetTagFromString(name);
		m_category = category;
		m_costAmount = FuzzedInt.Create(ref costAmountCoefficients);

        // The tag parsed from name selects the config. Unknown purchase types fall through to the
        // building setup in the default case.
        string purchaseType = MarketItemConfig.GetByName(m_type).purchaseType;
        switch(purchaseType) {
		case RESOURCE_PACKAGE:
			InitResourcePackageSlot(name);
            // The purchase callbacks are registered with the purchase manager only for packages
            // whose entity reports a store id other than -1.
            if(m_marketItem != null) {
                int storeId = m_marketItem.GetStoreId();
                if(storeId != -1) {
                    // We are gauranteed to have a store ID if we created a real purchase mgr and not FakePurchaseMgr
                    string itemId = Main.GetInstance().m_purchaseMgr.GetItemStoreStringId(storeId);
                    Main.GetInstance().m_purchaseMgr.RegisterPurchaseCallback(itemId, OnPurchaseSuccess, OnPurchaseFail);
                }
            }
			break;
		case TREATY:
			InitTreatySlot(Tag.GetTagFromString(name));
			break;
		case UPGRADEABLE_BUILDING:
			InitUpgradeableBuildingSlot(name);
			break;
		case WONDER:
			InitWonder();
			break;
		default:
			InitUpgradeableBuildingSlot(name);
			break;
		}	
	}
	
	/// <summary>
	/// Builds a throwaway entity from config, kept inactive, and keeps it as m_marketItem for store
	/// lookups. It reads the display name, cost and description from that entity.
	/// </summary>
	public void InitResourcePackageSlot(string name)
	{
		EntityController entityController = GameObjectFactory.CreateEntityByConfig(Tag.GetTagFromString(name), Main.GetInstance().pm, false);
		m_marketItem = entityController;

        if (entityController.gameObject.activeSelf) {
            entityController.gameObject.SetActive(false);
        }

		m_displayName = entityController.GetMarketDisplayName();
		titleLabel.text = m_displayName;

		// Fill packages are priced in gems for a share of the gap to the cap. For example, max
		// 10000, current 4000 and percent 0.5 gives (10000-4000)*0.5 = 3000, which the int cast
		// truncates and BuyoutCalculator turns into a gem cost.
		if (entityController.IsFillResource())
		{
			m_fillResourceKey = entityController.GetResourceKey();
			m_fillResourcePercent = entityController.GetFillResourcePercent();

			int amountToFill = (int)((Main.GetInstance().pm.GetMaxResourceQuantity(m_fillResourceKey) - Main.GetInstance().pm.GetTotalStat(m_fillResourceKey)) * m_fillResourcePercent);

			m_costType = TagEnum.GEMS;
			m_costAmount.Set(ref costAmountCoefficients, BuyoutCalculator.ConvertResourcesToGems(amountToFill));
			limitLabel.text = "" + amountToFill.ToDelimitedString() + UIMarkup.GetResourceTextIcon(m_fillResourceKey);
		}
		else 
		{
			m_costType = entityController.GetCostType();
			m_costAmount.Set(ref costAmountCoefficients, entityController.GetCostAmount());
		}

		// Resource packages have no build time and never use multi-drop or drag placement, so the
		// placement chain is never entered for them.
		m_buildTime = 0;
		m_multiDrop = false;
        m_draggablePurchase = false;

		// Uses the TK sprite named in UIImageConfig when there is one. Otherwise it falls back to
		// the sprite looked up by the item name, made pixel-perfect at 100%.
		var useTK = false;
		var imageConfig = UIImageConfig.Get(name);
		if (imageConfig != null && !string.IsNullOrEmpty(imageConfig.tkSpriteName))
		{
			useTK = true;
			var tkSpriteName = imageConfig.tkSpriteName;
			frontSprite.UsesTK = true;
			SpriteConversionMgr.GetUISprite(tkSpriteName, frontSprite);
			float scale = 1;
			frontSprite.ScaleVertsToTransform(scale);

			frontSprite.SetUIZPosition(0f);
		}
		
		if (!useTK)
		{
            frontSprite.UsesTK = false;
            frontSprite.SetUISpriteNameUsingXmlId(name, false);
            WinMgr.MakePixelPerfectTimesPercent(frontSprite, 1f);
        }
		descriptionLabel.text = entityController.GetDescription();

		// A tap on the info button logs the event and flips the card, which shows or hides the
		// description through UpdateUI.
		InputHandler inputHandler = infoButton.gameObject.AddComponent<InputHandler>();
		inputHandler.OnClickEventCallback += () =>
		{
			DBG.AddEventHistory("flip_card_click:" + titleLabel.text);
			FlipCard();
		};
    }

    /// <summary>
    /// Treaty cards take their name, cost key, cost amount and description from MarketItemConfig
    /// and PeaceTreatyConfig. They always use the non-TK sprite path.
    /// </summary>
    public void InitTreatySlot(TagEnum name)
    {
		TagEnum treaty = name;
		m_displayName = MarketItemConfig.GetByName(treaty).GetDisplayName();
		titleLabel.text = m_displayName;

		m_costType = PeaceTreatyConfig.Get(treaty).costKey;
		m_costAmount.Set(ref costAmountCoefficients, PeaceTreatyConfig.Get(treaty).GetCostAmount());
		m_buildTime = 0;
		m_multiDrop = false;
        m_draggablePurchase = false;

		frontSprite.UsesTK = false;
		frontSprite.SetUISpriteNameUsingXmlId(name.ToString(), false);
		WinMgr.MakePixelPerfectTimesPercent(frontSprite, 1f);

		frontSprite.SetUIZPosition(0f);

		descriptionLabel.text = PeaceTreatyConfig.Get(treaty).GetTreatyDescription();

		InputHandler inputHandler = infoButton.gameObject.AddComponent<InputHandler>();
		inputHandler.OnClickEventCallback += () =>
		{
			DBG.AddEventHistory("flip_card_click:" + titleLabel.text);
            FlipCard();
        };
    }

	/// <summary>
	/// Reads market data from a temporary inactive entity. Unlike the resource-package path, that
	/// entity is not kept in m_marketItem.
	/// </summary>
	public void InitUpgradeableBuildingSlot(string name)
	{
        EntityController entityController = GameObjectFactory.CreateEntityByConfig(Tag.GetTagFromString(name), Main.GetInstance().pm, false);
        if (entityController.gameObject.activeSelf) {
            entityController.gameObject.SetActive(false);
        }
		EntityController d = entityController;

		// Without market data, only the title (the raw name) and the gem cost type are set. The
		// build time, cost amount and citizen count keep whatever values they had.
		if (d.HasMarketData())
		{
			titleLabel.text = d.GetMarketDisplayName();
			m_displayName = d.GetMarketDisplayName();

			descriptionLabel.text = d.GetDescription();
			m_buildTime = d.GetBuildTime();

			m_costType = d.GetCostType();
			m_costAmount.Set(ref costAmountCoefficients, d.GetCostAmount());
			m_multiDrop = d.IsMultiDrop();
			m_draggablePurchase = d.IsDraggablePurchase();

			m_numCitizensRequired = d.GetNumRequiredCitizens();
		}
		else 
		{
        	titleLabel.text = name;
			m_costType = TagEnum.GEMS;
		}
		
		var useTK = false;
		var imageConfig = UIImageConfig.Get(name);
		if (imageConfig != null && !string.IsNullOrEmpty(imageConfig.tkSpriteName))
		{
			useTK = true;
			var tkSpriteName = imageConfig.tkSpriteName;
			frontSprite.UsesTK = true;
			SpriteConversionMgr.GetUISprite(tkSpriteName, frontSprite);
			float scale = 1;
			frontSprite.ScaleVertsToTransform(scale);

			frontSprite.SetUIZPosition(0f);
		}
		
		if (!useTK)
		{
            frontSprite.UsesTK = false;
            frontSprite.SetUISpriteNameUsingXmlId(name, false);
            WinMgr.MakePixelPerfectTimesPercent(frontSprite, 1f);
        }
		
		InputHandler inputHandler = infoButton.gameObject.AddComponent<InputHandler>();
		inputHandler.OnClickEventCallback += () =>
		{
			DBG.AddEventHistory("flip_card_click:" + titleLabel.text);
			FlipCard();
		};
    }

	/// <summary>
	/// Wonders show a fixed cost of 0 gold. m_ageReq is stored so that GetNumAvailableToBuild can
	/// look up the per-age wonder flag.
	/// </summary>
	public void InitWonder()
	{
        EntityController entityController = GameObjectFactory.CreateEntityByConfig(m_type, Main.GetInstance().pm, false);
        if (entityController.gameObject.activeSelf) {
            entityController.gameObject.SetActive(false);
        }
		m_displayName = entityController.GetMarketDisplayName();

		titleLabel.text = m_displayName;
		descriptionLabel.text = entityController.GetDescription();

		m_costType = TagEnum.GOLD;
		m_costAmount.Set(ref costAmountCoefficients, 0);
        m_ageReq = Util.GetAgeRequirement(m_type, 0, true);
		
		var useTK = false;
		// Uses m_name, which init has already set, instead of a parameter.
		var imageConfig = UIImageConfig.Get(m_name);
		if (imageConfig != null && !string.IsNullOrEmpty(imageConfig.tkSpriteName))
		{
			useTK = true;
			var tkSpriteName = imageConfig.tkSpriteName;
			frontSprite.UsesTK = true;
			SpriteConversionMgr.GetUISprite(tkSpriteName, frontSprite);
			float scale = 1;
            frontSprite.ScaleVertsToTransform(scale);

            frontSprite.SetUIZPosition(0f);
        }
		
		if (!useTK)
		{
            frontSprite.UsesTK = false;
            frontSprite.SetUISpriteNameUsingXmlId(m_name, false);
            WinMgr.MakePixelPerfectTimesPercent(frontSprite, 1f);
        }
		
		InputHandler inputHandler = infoButton.gameObject.AddComponent<InputHandler>();
		inputHandler.OnClickEventCallback += () =>
		{
			DBG.AddEventHistory("flip_card_click:" + titleLabel.text);
			FlipCard();
		};
    }
	
	public string GetCategory()
	{
		return m_category;
	}

	/// <summary>
	/// m_name is null until init runs, so a card enabled before init skips the refresh.
	/// </summary>
	public void OnEnable()
	{
		if (m_name != null)
		{
			UpdateUI();
			m_wasSeen = true;
		}
	}
	
	/// <summary>
	/// Handles a tap on the card itself, as opposed to the info button.
	/// </summary>
	private void OnClick()
	{
		AudioMgr.Play(TagEnum.ui_click);
		DBG.AddEventHistory("market slot click:" + m_name);
        // If the slot is flipped, we want the first button press to turn it back to the front.
        if(m_isFlipped) {
            FlipCard();
            if( !RailsMgr.Instance.IsEnabled() ) {
                return;
            }
        }
        if (!m_enabled) {
            return;
        }

		if (CheckPurchaseRequirements())
		{
			bool firstPlacement = true;
            
            string purchaseType = MarketItemConfig.GetByName(m_type).purchaseType;
            // Gem-priced resource packages and treaties ask for confirmation first. In that case
            // the market is hidden and the cards reset only inside the Yes callback.
            if (m_costType == TagEnum.GEMS && (purchaseType == RESOURCE_PACKAGE || purchaseType == TREATY)) {
                string title = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc(purchaseType + "_popup_buy_confirm_title"), m_displayName);
                string message = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc(purchaseType + "_popup_buy_confirm_body"), m_displayName, m_costAmount.Get(ref costAmountCoefficients).ToDelimitedString(), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
                WinMgr.GetInstance().ShowYesNoPopup(title, message, () => {
                    if (purchaseType == RESOURCE_PACKAGE) {
                        BeginResourcePackagePurchase();
                    } else if (purchaseType == TREATY) {
                        BeginTreatyPurchase();
                    }
                    WinMgr.GetInstance().HideMarket();
                    WinMgr.GetInstance().HidePurchaseCrowns();
                    WinMgr.GetInstance().marketWin.ResetFlippedCards();
                    UpdateUI();
                });
            } else {
                // Resource packages that get here are not gem-priced and go through the store cash
                // flow.
                switch(purchaseType) {
                case RESOURCE_PACKAGE:
                    BeginCashPurchase();
                    Analytics.GetEvent<PaymentEvent>().ProductStep(m_name, "click_package");
                    break;
                case UPGRADEABLE_BUILDING:
                    BeginUpgradeableBuildingPurchase(firstPlacement);
                    break;
                // For wonders, only the purchase waits on the popup. The market is still hidden
                // just below, right after the popup is shown.
                case WONDER:
                    string wonderTitle = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_wonder_title"), m_displayName);
                    string wonderMessage = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_wonder_body"), m_displayName);
                    WinMgr.GetInstance().ShowYesNoPopup(wonderTitle, wonderMessage, false, 0, () => {
                        BeginWonderPurchase();
                    });
                    break;
                default:
                    BeginUpgradeableBuildingPurchase(firstPlacement);
                    break;
                }
                WinMgr.GetInstance().HideMarket();
                WinMgr.GetInstance().HidePurchaseCrowns();
                WinMgr.GetInstance().marketWin.ResetFlippedCards();
                UpdateUI();
            }
		}
	}

	/// <summary>
	/// With interactive false, no popups are shown and the max-count check always runs. modifier
	/// adds to the built count, and ignoreCostChecks skips the resource and citizen checks. Checks
	/// run in this order: purchase in progress, wonder/treaty delegation, package placement space,
	/// cash availability, stash, limits, then cost and citizens.
	/// </summary>
	private bool CheckPurchaseRequirements(bool interactive = true, int modifier = 0, bool ignoreCostChecks = false)
	{
		if (GlobalVars.isPurchasingBuilding)
		{
			return false;
		}

		if (IsWonder())
		{
			return CheckWonderPurchaseRequirements();
		}

		if (IsTreaty())
		{
			return CheckTreatyPurchaseRequirements();
		}

		var main = Main.GetInstance();

        // A package that grants a building needs free ground. Temporary entities are spawned to
        // test for a spot near the camera's iso position.
        if (IsResourcePackage())
        {
            EntityController purchasedResource = GameObjectFactory.CreateEntityByConfig(m_type, Main.GetInstance().pm, false);
            if (purchasedResource.GetBuildingType() != TagEnum.NULL)
            {
                EntityController building = GameObjectFactory.CreateEntityByConfig(purchasedResource.GetBuildingType(), Main.GetInstance().pm);

                Vector3 spot;
                bool canPlaceBuilding = Util.FindCanPlaceSpot(building, out spot, Util.GetCameraIsoPosition());
                if (!canPlaceBuilding)
                {
                    GlobalMessage.Add(main.miscMessagesMgr.GetWithLoc("purchasedresource_building_nospace"));
                    return false;
                }
                GameObject.Destroy(building.gameObject);
            }
            GameObject.Destroy(purchasedResource.gameObject);
        }

		// Cash items depend only on whether the purchase manager can currently buy.
		if (m_costType == TagEnum.CASH)
		{
			return main.m_purchaseMgr.CanCurrentlyPurchase();
		}

        int stashCount = main.pm.GetStashCount(Tag.GetStringFromTag(m_type));
        // In god mode, or when the stash holds this item, every limit, cost and citizen check is
        // skipped and m_fromStash is set.
        if (!Main.godMode && stashCount <= 0)
		{
			if(m_fromStash) {
				m_fromStash = false;
			}

			// For walls, gate_base objects are subtracted from the wall count. For example, 12
			// tagged walls with 2 gates and modifier 0 gives 10.
			int gatesCount = 0;
			if (m_type == TagEnum.wall)
			{
				gatesCount = main.tagQuery.Get(TagEnum.gate_base).Count;
			}
			var numberThatCanBeBuilt = main.tagQuery.Get(m_type).Count + modifier - gatesCount;

			// if the market is in a disabled state, or we are asking for the number that we can actually build
			if (!m_enabled || !interactive)
			{
				int maxQuantity = main.pm.GetTotalMaxStat(m_type);
                if (m_type == TagEnum.town_hall) {
                    maxQuantity = 1;
                }
				// The message depends on the blocker. With no age and no tech requirement it is
				// the plain max; otherwise the age requirement takes precedence over tech. The
				// "add" variants apply when at least one is already built.
				if (numberThatCanBeBuilt >= maxQuantity)
				{
					int ageRequired = Util.GetAgeRequirement(m_type, modifier);
					string techRequired = Util.GetTechRequirement(m_type, modifier);
					string errorMsg = UIMarkup.errorColor;
					if (ageRequired == -1 && techRequired == string.Empty)
					{
						errorMsg += string.Format(main.miscMessagesMgr.GetWithLoc("market_max_built"), m_displayName);
					}
					else if (ageRequired > -1)
					{
						if (numberThatCanBeBuilt > 0)
						{
							errorMsg += string.Format(main.miscMessagesMgr.GetWithLoc("market_add_age_requires"), m_displayName, Age.GetAgeName(ageRequired));
						}
						else
						{
							errorMsg += string.Format(main.miscMessagesMgr.GetWithLoc("market_age_requires"), Age.GetAgeName(ageRequired));					
						}
					}
					else if (techRequired != string.Empty)
					{
						if (numberThatCanBeBuilt > 0)
						{
							errorMsg += string.Format(main.miscMessagesMgr.GetWithLoc("market_add_more_tech_requires"), m_displayName, techRequired);
						}
						else 
						{
							errorMsg += string.Format(main.miscMessagesMgr.GetWithLoc("market_add_tech_requires"), techRequired);
						}
					}
					errorMsg += UIMarkup.endMarkup;
					GlobalMessage.Add(errorMsg);
					return false;
				}
			}

			var playerResourceAmount = main.pm.GetTotalStat(m_costType);
			int resourceRequired = m_costAmount.Get(ref costAmountCoefficients);
			// Ramping costs charge for the next unit. With 3 built and modifier 0, the cost comes
			// from ramping entry 4, which replaces the flat cost for this check.
			if(MarketItemConfig.HasRampingCosts(m_type)) {
				resourceRequired = MarketItemConfig.GetRampingCost(m_type, numberThatCanBeBuilt + 1).GetAmount();
			}
			// When short on the resource, a citizen shortfall gets the combined buy-and-finish
			// popup. Otherwise the resource-buy popup retries OnClick once the purchase completes.
			if (!ignoreCostChecks && playerResourceAmount < resourceRequired)
			{
				if (main.citizenManager.GetNumCitizensAvailable() < m_numCitizensRequired)
				{
					if (interactive)
					{
						WinMgr.GetInstance().ShowResourceBuyAndWorkerFinishPopup(m_numCitizensRequired, resourceRequired - playerResourceAmount, m_costType, "building", m_name, 0, UpdateUI);
					}
					return false;
				}
				else
				{
					if (interactive)
					{
						WinMgr.GetInstance().ShowResourceBuyPopup(resourceRequired - playerResourceAmount, m_costType, "building", m_name, 1, OnClick);
					}
					return false;
				}
			}

			// The citizen shortage check runs even when resources are enough. Rails mode lets it
			// pass anyway.
			if (!ignoreCostChecks && main.citizenManager.GetNumCitizensAvailable() < m_numCitizensRequired)
			{
				if (interactive)
				{
					Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", Tag.GetStringFromTag(m_type), 0);
					WinMgr.GetInstance().ShowWorkerFinishPopup(main.citizenManager.GetNumCitizensAvailable(), m_numCitizensRequired);
				}				
                // bypass building point weirdness for rails test
                if( RailsMgr.Instance.IsEnabled() ) {
                    return true;
                } else {
				    return false;
                }
			}
		}
		else
		{
			m_fromStash = true;
		}

		return true;
	}
	
	/// <summary>
	/// Both callbacks go to the store purchase. A success then grants the package through
	/// OnPurchaseSuccess.
	/// </summary>
	private void BeginCashPurchase()
	{
		m_itemPurchaser.BeginCashPurchase(m_type, OnPurchaseSuccess, OnPurchaseFail);
	}

    /// <summary>
    /// Grants the package tied to the store transaction id and records an analytics event. It is
    /// also registered with the purchase manager in init.
    /// </summary>
    public void OnPurchaseSuccess(string transactionId)
    {
		BeginResourcePackagePurchase(transactionId);
        Adjust.trackEvent("purchaseEvent", null);
    }

	public void OnPurchaseFail(bool cancelled)
	{
		// A user cancel is silent. Only real failures show the popup.
		if (!cancelled) {
			string message = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_purchase_fail");
			string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_purchase_fail_title");
			Util.GenericPopup(title, message, null, null);
		}
	}

	private void BeginResourcePackagePurchase(string transactionId=null)
	{
		m_itemPurchaser.PurchaseResourcePackage(m_type, transactionId);
	}

	/// <summary>
	/// The spend is logged with the balance and cap from before the subtraction, and then the cost
	/// is subtracted. The cooldown start is stored as int-truncated game time and saved. The shield
	/// end is unwarped time plus the treaty length, pushed to the player status and the HUD.
	/// </summary>
	private void BeginTreatyPurchase()
	{
		var playerModel = Main.GetInstance().pm;
		var costResourceAmount = playerModel.GetTotalStat(m_costType);
        int costResourceCap = playerModel.GetTotalMaxStat(m_costType);
        Analytics.Platform.SpendEvent("buy", MarketSlotController.TREATY, string.Empty,
            m_costType, m_costAmount.Get(ref costAmountCoefficients), m_name, 0, 1,
            costResourceAmount, costResourceCap, null);
        playerModel.SimSubtract(m_costType, m_costAmount.Get(ref costAmountCoefficients));

		TagEnum treatyCooldown = Tag.GetTagFromString(m_name + "_cooldown_start");
		playerModel.SetTreatyStartTime(treatyCooldown, (int)Main.getTime());
		Main.GetInstance().SavePlayerModel();

		PlayerStatusModel doberman = Main.GetInstance().player.GetPlayerStatusModel();
		var treaty = Tag.GetTagFromString(m_name);
        double endTime = Main.getUnwarpedTime() + PeaceTreatyConfig.Get(treaty).GetTreatyLength(playerModel);
		doberman.shieldEndTime = endTime;
		PlayerStatusQuery.Update(doberman);
		var hudWin = WinMgr.GetInstance().hudWin;
        hudWin.SetShieldEndTime(doberman.shieldEndTime);
    }

    /// <param name="first_placement">Whether this is the first building to be placed under this purchase</param>
	/// <param name="previouslyPurchased">Previously purchased positions for this building type</param>
	private void BeginUpgradeableBuildingPurchase(bool first_placement, HashSet<Vector3> previouslyPurchased=null)
	{
		ConfirmationOverlay overlay = m_itemPurchaser.StartPurchase(m_type, first_placement, m_multiDrop, previouslyPurchased);
		if(overlay != null) {
			overlay.SetConfirmationAction(() => {
				HashSet<Vector3> purchasedLocations;
				var message = m_itemPurchaser.CompletePurchase(out purchasedLocations);
				// A null message means success. An empty message fails silently, and any other
				// text is shown to the player.
				if(message == null) {
                    if(m_multiDrop || m_draggablePurchase) {
						bool interactive = false;
                        if(CheckPurchaseRequirements(interactive, purchasedLocations.Count + 1, true)) {
							bool firstPlacement = false;
							BeginUpgradeableBuildingPurchase(firstPlacement, purchasedLocations);
                        } else {
							// Just clear the purchase manager so we dont show a purchase in progress
							m_fromStash = false;
							m_itemPurchaser.CancelPurchase();
                        }
                    }
                } else if(!string.IsNullOrEmpty(message)) {
					GlobalMessage.Add(message);
				}
			});

            // The cancel button is hidden only when rails are enabled and report NoCancel.
            bool cancelVisible = !(RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.NoCancel());

            overlay.SetCancelVisibility(cancelVisible);
			overlay.SetCancelAction(() => {
				m_fromStash = false;
                m_itemPurchaser.CancelPurchase();
            });
		}
        // If there is no confimation overlay, either the item cant be purchased because it's already built (maxed out), or
        // it can't be bought at all because it's an issue that's been handled in CanStartPurchase().
	}

	/// <summary>
	/// Wonder and treasure status come from the category string passed to init. Treaty and package
	/// status come from the config purchase type.
	/// </summary>
	bool IsWonder() {
		return m_category == "wonders";
	}

	bool IsTreasure() {
		return m_category == "treasure" || m_category == "crowns";
	}

	public bool IsTreaty()
	{	
        return MarketItemConfig.GetByName(m_type).purchaseType == TREATY;
	}

	public bool IsResourcePackage()
	{
		return MarketItemConfig.GetByName(m_type).purchaseType == RESOURCE_PACKAGE;
	}

	public TagEnum GetEntityType()
	{
		return m_type;
	}

	/// <summary>
	/// Only one wonder may be built per age, tracked by a stat tag built from the age. For example,
	/// required age 3 reads AGE_3_WONDER_BUILT. The player must also have reached that age.
	/// </summary>
	private bool CheckWonderPurchaseRequirements(bool interactive = true) 
	{
		var main = Main.GetInstance();

		int requiredWonderAge = Util.GetAgeRequirement(m_type);
		int hadWonderOfAge = main.pm.GetTotalStat(Tag.GetTagFromString("AGE_" + requiredWonderAge + "_WONDER_BUILT"));
		if (hadWonderOfAge >= 1)
		{
			GlobalMessage.Add(UIMarkup.errorColor + main.miscMessagesMgr.GetWithLoc("market_one_wonder") + UIMarkup.endMarkup);
			return false;
		}

		if (requiredWonderAge > main.pm.GetAge())
		{
			GlobalMessage.Add(UIMarkup.errorColor + string.Format(main.miscMessagesMgr.GetWithLoc("global_requires_age"), Age.GetAgeName(requiredWonderAge)) + UIMarkup.endMarkup);
			return false;
		}

		return true;
	}

	/// <summary>
	/// A treaty is refused while a shield is still running and until its cooldown has passed since
	/// the last start. For example, start 1000, cooldown 3600 and now 2000 leaves 2600 seconds. The
	/// cost check last offers a resource-buy popup that retries OnClick.
	/// </summary>
	private bool CheckTreatyPurchaseRequirements() 
	{
		var main = Main.GetInstance();
		var playerModel = main.pm;

		PlayerStatusModel doberman = main.player.GetPlayerStatusModel();
		if (doberman.shieldEndTime - Main.getTime() > 0)
		{
			GlobalMessage.Add(UIMarkup.errorColor + main.miscMessagesMgr.GetWithLoc("market_treaty_active") + UIMarkup.endMarkup);
			return false;
		}

		var treatyName = Tag.GetTagFromString(m_name);
		TagEnum treatyCooldown = Tag.GetTagFromString(m_name + "_cooldown_start");
		int top = playerModel.GetTotalStat(treatyCooldown);
		var treaty = PeaceTreatyConfig.Get(treatyName);
		double timeUntilTreatyAvailable = (top + treaty.cooldown) - Main.getTime();
		if (timeUntilTreatyAvailable > 0)
		{
			var message = string.Format(main.miscMessagesMgr.GetWithLoc("market_treaty_cooldown"), treaty.GetDisplayName(), UIMarkup.GetTimeString(timeUntilTreatyAvailable));
			GlobalMessage.Add(UIMarkup.errorColor + message + UIMarkup.endMarkup);
			return false;
		}

        var playerResourceAmount = playerModel.GetTotalStat(m_costType);
        int resourceRequired = m_costAmount.Get(ref costAmountCoefficients);
        if (playerResourceAmount < resourceRequired)
        {
            WinMgr.GetInstance().ShowResourceBuyPopup(resourceRequired - playerResourceAmount, m_costType, TREATY, m_name, 0, OnClick);
            return false;
        }

		return true;
	}

	/// <summary>
	/// Always starts as a first placement. On success it sets the per-age wonder flag that
	/// CheckWonderPurchaseRequirements and UpdateUI read, and saves the player model.
	/// </summary>
	private void BeginWonderPurchase() 
	{
		ConfirmationOverlay overlay = m_itemPurchaser.StartPurchase(m_type, true);
        overlay.SetConfirmationAction(() => {
			var message = m_itemPurchaser.CompletePurchase();
		    if (message == null) {
                int requiredWonderAge = Util.GetAgeRequirement(m_type);
                Main.GetInstance().pm.SimAdd(Tag.GetTagFromString("AGE_" + requiredWonderAge + "_WONDER_BUILT"), 1);
                Main.GetInstance().SavePlayerModel();
            } else {
                GlobalMessage.Add(message);
            }
        });
        overlay.SetCancelAction(() => {
            m_itemPurchaser.CancelPurchase();
		});
	}

	/// <summary>
	/// Refreshes every label and the enabled state from the player model and config. Ramping and
	/// fill costs are recomputed before the cost text is built, and the SetEnabled calls near the
	/// end run in order so that later ones override earlier ones.
	/// </summary>
	public void UpdateUI()
	{
		var main = Main.GetInstance();

        descriptionLabel.gameObject.SetActive(m_isFlipped);
        descriptionSprite.gameObject.SetActive(m_isFlipped);
        descriptionCarat.gameObject.SetActive(m_isFlipped);

		int stashCount = main.pm.GetStashCount(m_name);

		// Despite its name, this holds the gate count that is subtracted from the wall count
		// below.
		var numberThatCanBeBuilt = 0;
		if (m_type == TagEnum.wall)
		{
			numberThatCanBeBuilt = main.tagQuery.Get(TagEnum.gate_base).Count;
		}
		
		var numberBuilt = main.tagQuery.Get(m_type).Count - numberThatCanBeBuilt;
        int maxBuilt   = main.pm.GetTotalMaxStat(m_type);
        if (m_type == TagEnum.town_hall) {
            maxBuilt = 1;
        }
        int ageRequired   = Util.GetAgeRequirement(m_type);

        string techRequired = Util.GetTechRequirement(m_type);
		
		//completed wonders, nothing to see here
		if(IsWonder()) {
			// A wonder card hides itself once it has been built with no age requirement, or once
			// this age's wonder flag is set. The method returns before any label changes.
			if(numberBuilt == maxBuilt && maxBuilt == 1 && ageRequired < 0) {
				gameObject.SetActive(false);
				return;
			}
			//there is one wonder per age, so we have to check both the count and the age to see if we can build it.
			if(main.pm.GetTotalStat(Tag.GetTagFromString("AGE_" + ageRequired + "_WONDER_BUILT")) >= 1)
			{
				gameObject.SetActive(false);
				return;
			}
		}

		// Moves both the cost type and the amount to the next ramping step, for example entry 4
		// when 3 are built.
		if(MarketItemConfig.HasRampingCosts(m_type)) {
			m_costType = MarketItemConfig.GetRampingCost(m_type, numberBuilt + 1).tag;
			m_costAmount.Set(ref costAmountCoefficients, MarketItemConfig.GetRampingCost(m_type, numberBuilt + 1).GetAmount());
		}

        if(m_wasSeen) {
            Util.DisableGameObject(newLabel.gameObject);
        }

		// Cost text priority is wonder, then disabled, then stash count, then cash price, then
		// unaffordable (error color), then normal.
		string costText = "";
		if (IsWonder())
		{
			if (!m_enabled)
			{
				costText = main.miscMessagesMgr.GetWithLoc("market_wonder_place");
			}
			else
			{
				costText = main.miscMessagesMgr.GetWithLoc("market_wonder_place");
			}
		}
		else if (!m_enabled)
		{
			costText = m_costAmount.Get(ref costAmountCoefficients).ToDelimitedString() + "" + UIMarkup.GetResourceTextIcon(m_costType);
		}
		else if (stashCount > 0)
		{
			costText = string.Format(main.miscMessagesMgr.GetWithLoc("market_in_stash"), stashCount.ToDelimitedString());
		}
		else if (m_costType == TagEnum.CASH)
		{
			bool priceFetched = false;
			EntityController entityController = m_marketItem;
			if (entityController != null) 
			{
				var storeId = entityController.GetStoreId();
				if (storeId != -1)
				{
					var item = main.m_purchaseMgr.GetItemDescription(storeId);
					costText = item.formattedPrice;
					if (!string.IsNullOrEmpty(costText))
					{
						priceFetched = true;
					}
				}
			}
			// Falls back to the stored cents when the store has no formatted price. For example,
			// 499 gives 499/100 = 4 and 499%100 = 99, so "$4.99"; 5 gives "$0.05".
			if (!priceFetched) 
				costText = "$" + (m_costAmount.Get(ref costAmountCoefficients) / 100).ToDelimitedString() + "." + (m_costAmount.Get(ref costAmountCoefficients) % 100).ToString("00");
		}
		else if (main.pm.GetTotalStat(m_costType) < m_costAmount.Get(ref costAmountCoefficients))
		{
			costText = UIMarkup.errorColor + m_costAmount.Get(ref costAmountCoefficients).ToDelimitedString() + UIMarkup.endMarkup + "" + UIMarkup.GetResourceTextIcon(m_costType);
		}
		else
		{
			costText = m_costAmount.Get(ref costAmountCoefficients).ToDelimitedString() + "" + UIMarkup.GetResourceTextIcon(m_costType);
		}
        costLabel.text = costText;
        
        // Stashed items place with no build time, so the label shows 0.
        if (stashCount <= 0)
        {
            if(MarketItemConfig.HasRampingBuildTimes(m_type)) {
                m_buildTime = MarketItemConfig.GetRampingBuildTime(m_type, numberBuilt + 1);
            }
            timeLabel.text = UIMarkup.timeIcon + "" + UIMarkup.GetTimeString(m_buildTime);
        }
        else
        {
            timeLabel.text = UIMarkup.timeIcon + "0";
        }
        
		if (!IsWonder() && !IsTreasure()) {
			timeLabel.gameObject.SetActive(true);
		} else {
			timeLabel.gameObject.SetActive(false);
		}

		// Shows built out of max. At the cap it shows why more are locked, using the same
		// age-before-tech order as the purchase check. A max of 0 shows a lock with the required
		// age.
		if (maxBuilt > 0)
		{
			if (IsWonder())
			{
				limitLabel.text = Age.GetAgeName(ageRequired);
			}
			else
			{
				limitLabel.text = numberBuilt.ToString() + @"\" + maxBuilt.ToString();
				if (numberBuilt == maxBuilt) {
					if (ageRequired == -1 && techRequired == string.Empty) {
						unlockMoreLabel.text = main.miscMessagesMgr.GetWithLoc("global_object_limit");
					} else if (ageRequired > -1) {
						unlockMoreLabel.text = string.Format(main.miscMessagesMgr.GetWithLoc("market_treaty_display_unlock_more"), Age.GetAgeName(ageRequired));
					} else if (techRequired != string.Empty) {
						unlockMoreLabel.text = string.Format(main.miscMessagesMgr.GetWithLoc("market_unlock_at_library"), techRequired);
					}
				} else {
					unlockMoreLabel.text = "";
				}
			}
		} else {
			limitLabel.text = "[lock]" + Age.GetAgeName(Util.GetAgeRequirement(m_type));
		}

		// Fill packages reprice on each refresh from the current deficit. The time label is reused
		// to show the amount gained, and the limit label is hidden when nothing is left to fill.
		if( MarketItemConfig.GetByName(m_type).purchaseType == RESOURCE_PACKAGE ) {
			if (m_fillResourcePercent > 0)
			{
				var workerAmountToPurchase = (int)((main.pm.GetMaxResourceQuantity(m_fillResourceKey) - main.pm.GetTotalStat(m_fillResourceKey)) * m_fillResourcePercent);
				m_costType = TagEnum.GEMS;
				m_costAmount.Set(ref costAmountCoefficients, BuyoutCalculator.ConvertResourcesToGems(workerAmountToPurchase));
				titleLabel.text = m_displayName;
				limitLabel.text = "";
				timeLabel.gameObject.SetActive(true);
				timeLabel.text = "+" + workerAmountToPurchase.ToDelimitedString() + UIMarkup.GetResourceTextIcon(m_fillResourceKey);
			
				if(workerAmountToPurchase < 1) {
					limitLabel.gameObject.SetActive(false);
				} else { 
					limitLabel.gameObject.SetActive(true);
				}
			}
        }

		// Cash packages show the gems granted, read from m_marketItem, where the time would
		// normally go.
		if (m_costType == TagEnum.CASH)
		{
            limitLabel.gameObject.SetActive(false);
            int amount = m_marketItem.GetResourceAmount();
            timeLabel.text = "+" + amount.ToDelimitedString() + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
            timeLabel.gameObject.SetActive(true);
            timeBacking.gameObject.SetActive(true);
        }

        // Stashed items need no builders. The shortage shows in the error color except in rails
        // mode.
        string buildersText = "";
		if (!m_enabled)
		{
			buildersText = m_numCitizensRequired + UIMarkup.buildersIcon;
		}
		else if (stashCount > 0)
		{
			buildersText = "0" + UIMarkup.buildersIcon;
		}
		else if (main.citizenManager.GetNumCitizensAvailable() < m_numCitizensRequired && !RailsMgr.Instance.IsEnabled() )
		{
			buildersText = UIMarkup.errorColor + m_numCitizensRequired + UIMarkup.endMarkup + UIMarkup.buildersIcon;
		}
		else
		{
			buildersText = m_numCitizensRequired + UIMarkup.buildersIcon;
		}
		citizenLabel.text = buildersText;

		if (!IsWonder() && !IsTreasure()) {
			citizenLabel.gameObject.SetActive(true);
		} else {
			citizenLabel.gameObject.SetActive(false);
		}
		
		
		// Treaty cards reuse the labels. The title becomes a fixed treaty heading, the limit label
		// holds the name, and the citizen label shows the remaining cooldown or the full cooldown
		// length.
		if (IsTreaty()) {
			//special case for treaties
			limitLabel.gameObject.SetActive(true);
			citizenLabel.gameObject.SetActive(true);
			timeLabel.gameObject.SetActive(false);

			TagEnum treaty = Tag.GetTagFromString(m_name);
			TagEnum treatyCooldown = Tag.GetTagFromString(m_name + "_cooldown_start");
			int top = Main.GetInstance().pm.GetTotalStat(treatyCooldown);
			double timeUntilTreatyAvailable = (top + PeaceTreatyConfig.Get(treaty).cooldown) - Main.getTime();
			titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("market_treaty_name_display");
			limitLabel.text = m_displayName;
			if (timeUntilTreatyAvailable > 0)
			{
				cooldownLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("market_treaty_on_cooldown");
				citizenLabel.text = UIMarkup.errorColor + UIMarkup.GetTimeString(timeUntilTreatyAvailable);
			}
			else 
			{
				cooldownLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("market_treaty_on_cooldown");
				citizenLabel.text = UIMarkup.GetTimeString(PeaceTreatyConfig.Get(treaty).cooldown);
			}
		}

		// A card with a max is enabled while below it; a max of 0 disables it. Treasure is
		// disabled below age 2, and treaties are then forced back on.
		if (maxBuilt != 0)
		{
			SetEnabled(numberBuilt < maxBuilt);
		}

		if (maxBuilt == 0)
		{
			SetEnabled(false);
		}
		
		if (m_category == "treasure" && main.pm.GetAge() < 2)
		{
			SetEnabled(false);
		}

		if (IsTreaty()) 
		{
			SetEnabled(true);
		}

        // Once the fill resource is at its cap, the gem price rounds below 1 and the card is
        // disabled.
        if(MarketItemConfig.GetByName(m_type).purchaseType == RESOURCE_PACKAGE && m_fillResourceKey != TagEnum.NULL) {
			int amountToFill = (int)((main.pm.GetMaxResourceQuantity(m_fillResourceKey) - main.pm.GetTotalStat(m_fillResourceKey)) * m_fillResourcePercent);

			m_costAmount.Set(ref costAmountCoefficients, BuyoutCalculator.ConvertResourcesToGems(amountToFill));
			if(m_costAmount.Get(ref costAmountCoefficients) < 1) {
                SetEnabled(false);
            }
        }

		// Cash cards are disabled whenever the store cannot currently take a purchase.
		if( m_costType == TagEnum.CASH && !main.m_purchaseMgr.CanCurrentlyPurchase() ) {
			SetEnabled(false);
		}

    }

	public bool IsEnabled()
	{
		return m_enabled;
	}

	/// <summary>
	/// God mode forces every card enabled. Besides the flag, this swaps the background, shows or
	/// hides the buy button and cost, and moves the sprite and labels. A disabled card makes the
	/// time and citizen labels fully transparent.
	/// </summary>
	private void SetEnabled(bool enabled)
	{
		if (Main.godMode)
		{
			enabled = true;
		}

		Color collectionSlotColor;
		Color collectionLabelColor;

		if (enabled)
		{
			collectionSlotColor = new Color(1, 1, 1);
			collectionLabelColor = new Color(1, 1, 1);

			backSprite.spriteName = "buildingBackground";
			buttonSprite.gameObject.SetActive(true);
			costLabel.gameObject.SetActive(true);
			buttonSprite.spriteName = "ButtonGreen";
            infoButtonSprite.color = new Color32(255, 255, 185, 255);
            costLabel.color = collectionLabelColor;

			unlockMoreLabel.gameObject.SetActive(false);
			frontSprite.gameObject.transform.localPosition = new Vector3(0, 30, 0);
			timeLabel.gameObject.transform.localPosition = new Vector3(-209f, -107f, 0f);
			citizenLabel.gameObject.transform.localPosition = new Vector3(209f, -107f, 0f);
			
			m_enabled = true;

			citizenLabel.color = collectionLabelColor;
			timeLabel.color = collectionLabelColor;
		}
		else
		{
			collectionSlotColor = new Color(0.8f, 0.8f, 0.8f, 0.5f);
			collectionLabelColor = new Color(1, 1, 1, 0.5f);

			backSprite.spriteName = @"buildingBackgroundDEAD";
			buttonSprite.gameObject.SetActive(false);
			costLabel.gameObject.SetActive(false);
            timeBacking.gameObject.SetActive(false);
			unlockMoreLabel.gameObject.SetActive(true);
            infoButtonSprite.color = new Color32(190, 190, 190, 255);
			frontSprite.gameObject.transform.localPosition = new Vector3(0, -40, 0);
			timeLabel.gameObject.transform.localPosition = new Vector3(-209f, -230f, 0f);
			citizenLabel.gameObject.transform.localPosition = new Vector3(209f, -230f, 0f);

			m_enabled = false;

            unlockMoreLabel.color = collectionLabelColor;
			citizenLabel.color = new Color32(0, 0, 0, 0);
			timeLabel.color = new Color32(0, 0, 0, 0);
		}

        frontSprite.color = collectionSlotColor;
        titleLabel.color = collectionLabelColor;
        limitLabel.color = collectionLabelColor;
		// The "new" label is turned off on every call, enabled or not.
		Util.DisableGameObject(newLabel.gameObject);
	}

	/// <summary>
	/// Toggled by FlipCard and cleared by ResetFlipCard. UpdateUI shows the description objects
	/// only while it is true, and OnClick treats a flipped card's first tap as a flip back.
	/// </summary>
	private bool m_isFlipped;
	private void FlipCard()
	{
        m_isFlipped = !m_isFlipped;
		this.UpdateUI();
	}

    /// <summary>
    /// Hides the description objects without clearing m_isFlipped, so the next UpdateUI shows them
    /// again while the flag is still set.
    /// </summary>
    public void CloseInfo() {
        descriptionLabel.gameObject.SetActive(false);
        descriptionSprite.gameObject.SetActive(false);
        descriptionCarat.gameObject.SetActive(false);
    }

    /// <summary>
    /// Only clears the flag. The description stays visible until the next UpdateUI or CloseInfo.
    /// </summary>
    public void ResetFlipCard()
    {
        m_isFlipped = false;
    }

	/// <summary>
	/// Remaining capacity is the max stat minus the built count, with gates excluded for walls. For
	/// example, max 5 with 3 built returns 2. Wonders return 0 once any is built or the flag for
	/// m_ageReq is set.
	/// </summary>
	public int GetNumAvailableToBuild() {
		var main = Main.GetInstance();

		int gatesCount = 0;
		if (m_type == TagEnum.wall) {
			gatesCount = main.tagQuery.Get(TagEnum.gate_base).Count;
		}

		var numberBuilt = main.tagQuery.Get(m_type).Count - gatesCount;
        int numberToBuild   = main.pm.GetTotalMaxStat(m_type);
		
		if (IsWonder()) {
			//completed wonders, nothing to see here
			if (numberBuilt > 0 || main.pm.GetTotalStat(Tag.GetTagFromString("AGE_" + m_ageReq + "_WONDER_BUILT")) > 0) {
				return 0;
			}
		}
		
		return numberToBuild - numberBuilt;
	}
}
