/*
 * Shows a purchasable special deal in one or two item slots and starts its cash purchase. Init
 * wires the buy, info and close buttons. ShowSpecialDeal then loads the deal config by id into
 * m_deal, which the buy handler and the slot setup read, so it must run before the buy button is
 * clicked. The body text and some slot texts and sprites have variants chosen by the player's
 * nation. Purchase results come back through OnPurchaseSuccess and OnPurchaseFail, either from
 * ItemPurchaser or from the callbacks that RegisterSpecialDealCallbacks installs for every
 * configured deal. OnEnable and OnDisable keep WinMgr's list of open windows in step with whether
 * the object is active.
 */
using UnityEngine;
using System;

using OptionalGameApiWrapperAccess;

public class SpecialDealWinController : MonoBehaviour
{
	public GameObject buyButton;
    public GameObject closeButton;
    public UILabel buyButtonLabel;
    public UILabel titleLabel;
	public UILabel bodyLabel;
	
	//slot specific vars
	public GameObject slotOne;
	public GameObject slotTwo;
	public GameObject slotCenter;
	
	public UILabel slotOneTitle;
	public UILabel slotOnePrice;
	public UISprite slotOneSprite;
    public GameObject slotOneInfoButton;
    public UILabel slotOneDescriptionLabel;
    public UISprite slotOneDescriptionSprite;
    public UISprite slotOneDescriptionCarat;

	
	public UILabel slotTwoTitle;
	public UILabel slotTwoPrice;
	public UISprite slotTwoSprite;
	public GameObject slotTwoInfoButton;
    public UILabel slotTwoDescriptionLabel;
    public UISprite slotTwoDescriptionSprite;
    public UISprite slotTwoDescriptionCarat;

	
	public UILabel slotCenterTitle;
	public UILabel slotCenterPrice;
	public UISprite slotCenterSprite;
    public GameObject slotCenterInfoButton;
    public UILabel slotCenterDescriptionLabel;
    public UISprite slotCenterDescriptionSprite;
    public UISprite slotCenterDescriptionCarat;

	public GameObject plusSprite;

    /// <summary>
    /// The deal currently on screen; null until ShowSpecialDeal runs.
    /// </summary>
    private SpecialDealConfig m_deal;
    private ItemPurchaser m_itemPurchaser;
	
	public void Init()
	{
        m_itemPurchaser = new ItemPurchaser();

		// Order on click: log the event, send the analytics step, start the purchase, hide the
		// window, then reset the deal. packageKey is passed to the purchaser before ResetDeal
		// runs.
		UIEventListener.Get(buyButton).onClick += delegate(GameObject go)
		{
            DBG.AddEventHistory("special_deal_" + titleLabel.text + "_do_click");
            Analytics.GetEvent<PaymentEvent>().ProductStep(Tag.GetStringFromTag(m_deal.packageKey), "click_package");
            BeginCashPurchase();
            WinMgr.GetInstance().HideSpecialDeal();
            SpecialDealMgr.instance.ResetDeal();
		};

        UIEventListener.Get(slotOneInfoButton).onClick += delegate(GameObject go)
        {
            FlipOneCard();
        };
        UIEventListener.Get(slotTwoInfoButton).onClick += delegate(GameObject go)
        {
            FlipTwoCard();
        };
        UIEventListener.Get(slotCenterInfoButton).onClick += delegate(GameObject go)
        {
            FlipCenterCard();
        };

        // Hands the window and its close button to WinMgr's shared modal setup.
        WinMgr.ModalInitHelper(gameObject, closeButton, null);
	}

    /// <summary>
    /// The label's active state decides for all three parts, so the description, its backing sprite
    /// and its pointer switch together.
    /// </summary>
    private void FlipOneCard()
    {
        bool activate = !slotOneDescriptionLabel.gameObject.activeSelf;

        slotOneDescriptionLabel.gameObject.SetActive(activate);
        slotOneDescriptionSprite.gameObject.SetActive(activate);
        slotOneDescriptionCarat.gameObject.SetActive(activate);
    }

    private void FlipTwoCard()
    {
        bool activate = !slotTwoDescriptionLabel.gameObject.activeSelf;

        slotTwoDescriptionLabel.gameObject.SetActive(activate);
        slotTwoDescriptionSprite.gameObject.SetActive(activate);
        slotTwoDescriptionCarat.gameObject.SetActive(activate);
    }

    private void FlipCenterCard()
    {
        bool activate = !slotCenterDescriptionLabel.gameObject.activeSelf;

        slotCenterDescriptionLabel.gameObject.SetActive(activate);
        slotCenterDescriptionSprite.gameObject.SetActive(activate);
        slotCenterDescriptionCarat.gameObject.SetActive(activate);
    }
	
	public void ShowSpecialDeal(int id)
	{
        // Loads the config for this id; every later step reads m_deal.
        m_deal = SpecialDealConfig.Get(id);

        // Set up title, body and button labels.
        titleLabel.text = m_deal.GetTitleLabel();

        // altNationOne is tested first, so if both alternates equal the player's nation the first
        // variant wins. Any other nation gets the default text.
        if (Main.GetInstance().pm.GetNation() == m_deal.altNationOne)
        {
            bodyLabel.text = m_deal.GetBodyLabelAltOne();
        }
        else if(Main.GetInstance().pm.GetNation() == m_deal.altNationTwo)
        {
            bodyLabel.text = m_deal.GetBodyLabelAltTwo();
        }
        else
        {
            bodyLabel.text = m_deal.GetBodyLabel();
        }

        bool validPrice = false;
        string price = string.Empty;

        // Get pricing information from the EntityController, if it's a cash deal.
        EntityController entityFactory = GameObjectFactory.CreateEntityByConfig(m_deal.packageKey, Main.GetInstance().pm);
        // A store price is used only when the package maps to a store item (an id other than -1)
        // with a non-empty formatted price. Otherwise the configured buy-button label is shown;
        // for example, a package whose store id is -1 keeps the config label.
        if (entityFactory != null)
        {
            int cashPackageId = entityFactory.GetStoreId();
            if (cashPackageId != -1)
            {
                StoreItem item = Main.GetInstance().m_purchaseMgr.GetItemDescription(cashPackageId);
                price = item.formattedPrice;
                if (!String.IsNullOrEmpty(price))
                {
                    validPrice = true;
                }
            }
        }

        if (!validPrice)
        {
            price = m_deal.GetBuyButtonLabel();
        }
        buyButtonLabel.text = price;
				
        // item slot ui clean up. hide everything and turn things on only if we need to
		if(m_deal.numSlots > 1)
        {
			// More than one slot uses the left and right slots joined by a plus sign; one slot, or
			// zero, uses the centre slot alone.
			InitDoubleItemSlots();
		}
        else
        {
            InitSingleItemSlot();
        }
        
        // Log to analytics.
        Analytics.GetEvent<PaymentEvent>().ProductStep(Tag.GetStringFromTag(m_deal.packageKey), "view_special_deal");
    }
	
	/// <summary>
	/// Shows only the centre slot, filled from the deal's slot-one fields, with its sprite at 1.25
	/// times its pixel-perfect size.
	/// </summary>
	void InitSingleItemSlot()
	{
		slotOne.SetActive(false);
		slotTwo.SetActive(false);
		slotCenter.SetActive(true);

		plusSprite.SetActive(false);
		
		slotCenterSprite.SetUISpriteNameUsingXmlId(m_deal.slotOneSprite);
        WinMgr.MakePixelPerfectTimesPercent(slotCenterSprite, 1.25f);

        if (Main.GetInstance().pm.GetNation() == m_deal.altNationOne)
        {
            slotCenterTitle.text = m_deal.GetSlotOneTitleAltOne();
        }
        else if(Main.GetInstance().pm.GetNation() == m_deal.altNationTwo)
        {
            slotCenterTitle.text = m_deal.GetSlotOneTitleAltTwo();
        }
        else
        {
            slotCenterTitle.text = m_deal.GetSlotOneTitle();
        }
		

		// The price line is the configured amount text followed by one resource icon for each key
		// in slotOneResourceKey.
		slotCenterPrice.text = m_deal.slotOneAmount;

        foreach (TagEnum resource in m_deal.slotOneResourceKey)
        {
            slotCenterPrice.text += UIMarkup.GetResourceTextIcon(resource);
        }

        slotCenterDescriptionLabel.text = m_deal.GetSlotOneDesc();
	}
	
	/// <summary>
	/// Shows the left and right slots joined by the plus sprite. Slot one gets nation variants for
	/// its sprite and title and a scale of 1.5; slot two uses the default text and a scale of 1.25.
	/// </summary>
	void InitDoubleItemSlots()
	{
		slotOne.SetActive(true);
		slotTwo.SetActive(true);
		slotCenter.SetActive(false);

		plusSprite.SetActive(true);
		
		if (Main.GetInstance().pm.GetNation() == m_deal.altNationOne)
        {
            slotOneSprite.SetUISpriteNameUsingXmlId(m_deal.slotOneSpriteAltOne);
        }
        else if(Main.GetInstance().pm.GetNation() == m_deal.altNationTwo)
        {
            slotOneSprite.SetUISpriteNameUsingXmlId(m_deal.slotOneSpriteAltTwo);
        }
        else
        {
            slotOneSprite.SetUISpriteNameUsingXmlId(m_deal.slotOneSprite);
        }
        
        WinMgr.MakePixelPerfectTimesPercent(slotOneSprite, 1.5f);

        if (Main.GetInstance().pm.GetNation() == m_deal.altNationOne)
        {
            slotOneTitle.text = m_deal.GetSlotOneTitleAltOne();
        }
        else if(Main.GetInstance().pm.GetNation() == m_deal.altNationTwo)
        {
            slotOneTitle.text = m_deal.GetSlotOneTitleAltTwo();
        }
        else
        {
            slotOneTitle.text = m_deal.GetSlotOneTitle();
        }
		
		slotTwoSprite.SetUISpriteNameUsingXmlId(m_deal.slotTwoSprite);
        WinMgr.MakePixelPerfectTimesPercent(slotTwoSprite, 1.25f);

		slotTwoTitle.text = m_deal.GetSlotTwoTitle();
		
		slotOnePrice.text = m_deal.slotOneAmount;

		foreach (var resourceKey in m_deal.slotOneResourceKey)
		{
			slotOnePrice.text += UIMarkup.GetResourceTextIcon(resourceKey);;
		}

		slotTwoPrice.text = m_deal.slotTwoAmount;

        foreach (var resourceKey in m_deal.slotTwoResourceKey)
        {
            slotTwoPrice.text += UIMarkup.GetResourceTextIcon(resourceKey);;
        }

        slotOneDescriptionLabel.text = m_deal.GetSlotOneDesc();
        slotTwoDescriptionLabel.text = m_deal.GetSlotTwoDesc();
	}
	
	/// <summary>
	/// Success and failure go to the same handlers that RegisterSpecialDealCallbacks installs.
	/// </summary>
	private void BeginCashPurchase()
	{
        m_itemPurchaser.BeginCashPurchase(m_deal.packageKey, OnPurchaseSuccess, OnPurchaseFail);
    }
	
	/// <summary>
	/// Registers the success and failure handlers with the purchase manager under the product id
	/// string of every configured deal.
	/// </summary>
	public void RegisterSpecialDealCallbacks()
	{
		foreach (SpecialDealConfig deal in Main.gameConfig.specialDeals)
        {
            Main.GetInstance().m_purchaseMgr.RegisterPurchaseCallback(
                deal.productId.ToString(),
                OnPurchaseSuccess, OnPurchaseFail);
        }		
	}

	/// <summary>
	/// Clears the current deal and reports the purchase to Adjust; transactionId is not used.
	/// </summary>
	private void OnPurchaseSuccess(string transactionId) 
    {
        SpecialDealMgr.instance.ResetDeal();

        // Send the adjust event "purchaseEvent"
        Adjust.trackEvent("purchaseEvent");
    }

    /// <summary>
    /// A purchase the user cancelled shows nothing; any other failure shows the localized failure
    /// popup.
    /// </summary>
    private void OnPurchaseFail(bool cancelled) 
    {
        if (!cancelled) {
            string body = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_purchase_fail");
            string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_purchase_fail_title");
            Util.GenericPopup(title, body);
        }
	}

	void OnEnable()
    {
		WinMgr.GetInstance().AddOpenedWindow(this.gameObject);
	}

	/// <summary>
	/// Besides unregistering the window, collapses every slot description, so the next showing
	/// starts with no card flipped.
	/// </summary>
	void OnDisable()
    {
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);

        slotOneDescriptionLabel.gameObject.SetActive(false);
        slotOneDescriptionSprite.gameObject.SetActive(false);
        slotOneDescriptionCarat.gameObject.SetActive(false);

        slotTwoDescriptionLabel.gameObject.SetActive(false);
        slotTwoDescriptionSprite.gameObject.SetActive(false);
        slotTwoDescriptionCarat.gameObject.SetActive(false);

        slotCenterDescriptionLabel.gameObject.SetActive(false);
        slotCenterDescriptionSprite.gameObject.SetActive(false);
        slotCenterDescriptionCarat.gameObject.SetActive(false);
	}
}
