/*
 * Wraps the Google Play billing plugin for the game. Init attaches private handlers to the
 * plugin's events and starts the service, AddPurchasableItem builds a list that maps integer
 * handles to product ids, and GetAllItemsFromStore queries inventory for those ids. The inventory
 * reply stores product details, enables purchasing, fires the init callbacks and keeps any owned
 * purchases as pending. PurchaseItem stores the caller's callbacks and starts a buy. The plugin's
 * completion event sends receipt and signature to the game server, and OnVerify grants the item
 * through a stored or per-product callback, then consumes it. m_isInPurchase and
 * m_isPurchasingSpecial block new purchases until each flow ends.
 */
using System;
using System.Collections.Generic;
using MiniJSON;
using static TELRILIOPurchasing;

public class PurchaseMgr
{
	/// <summary>
	/// Product ids in registration order; an id's index here is the integer handle that callers
	/// pass to PurchaseItem and GetItemDescription.
	/// </summary>
	private List<string> m_ItemsAvailable;

	/// <summary>
	/// Product details from the first non-empty inventory reply, which later replies do not
	/// replace; null or empty means store data has not arrived yet.
	/// </summary>
	private List<GoogleSkuInfo> m_ItemData;

	/// <summary>
	/// Owned purchases from the latest inventory reply, plus completions that arrived before store
	/// data; ProcessPendingPayments flushes them.
	/// </summary>
	private List<GooglePurchase> m_pendingTransactions;

	/// <summary>
	/// Set when pending payments were requested but could not run yet; the next inventory reply
	/// retries them once.
	/// </summary>
	private bool m_wantToProcessPending;

	private bool m_canCurrentlyPurchase;

	private bool m_canMakePayments;

	private Action m_initSuccessFunc;

	private Action m_initFailureFunc;

	/// <summary>
	/// Callbacks of the purchase last started by PurchaseItem. They take precedence over
	/// m_defaultCompletionCallbacks and are not cleared when a purchase ends.
	/// </summary>
	private Action<string> m_purchaseSuccessFunc;

	private Action<bool> m_purchaseFailFunc;

	private bool m_isInPurchase;

	/// <summary>
	/// Allows one special-deal purchase at a time.
	/// </summary>
	private bool m_isPurchasingSpecial;

	/// <summary>
	/// Per-product callbacks, used only when no per-purchase callback is stored.
	/// </summary>
	private Dictionary<string, PurchaseCallback> m_defaultCompletionCallbacks;

	private bool m_successfulPurchase;

	private string publicKey = "YOUR_GOOGLE_PLAY_DEV_PUBLIC_KEY";

	/// <summary>
	/// When set, a suffix is appended to each signature before server verification.
	/// </summary>
	public static bool corruptPurchases = false;

	public void Init(Action onSuccess, Action onFail)
	{
		SetupInternalCallbacks();
		m_initSuccessFunc = onSuccess;
		m_initFailureFunc = onFail;
		m_ItemsAvailable = new List<string>();
		m_canCurrentlyPurchase = false;
		m_isInPurchase = false;
		// Starts true so that special-deal purchases are refused until OnQueryInventorySucceeded
		// clears it.
		m_isPurchasingSpecial = true;
		m_canMakePayments = false;
		// On Kindle the Google plugin is not initialized.
		if (!ScalabilityMgr.IsKindle())
		{
			BuildVersion buildVersion = Main.GetInstance().buildVersion;
			// Only ship builds on the Live or LiveADK branch use the live key; every other build
			// keeps the dev key.
			if (GlobalVars.isShipBuild && (buildVersion.Branch == BuildVersion.BuildBranch.Live || buildVersion.Branch == BuildVersion.BuildBranch.LiveADK))
			{
				publicKey = "YOUR_GOOGLE_PLAY_LIVE_PUBLIC_KEY";
			}
			// A failed plugin init is only logged, and the completion flag is still set below.
			try
			{
				GoogleIAB.init(publicKey);
				if (!GlobalVars.isShipBuild)
				{
					GoogleIAB.enableLogging(true);
				}
			}
			catch (Exception ex)
			{
				DBG.Log("Error initializing purchasing: " + ex.Message, DBG.LogSeverity.ERROR, DBG.Category.IAP);
			}
			DBG.Log("GOOGLEPLAY: PURCHASING initialized");
		}
		else
		{
			Main.GetInstance().initPurchasingComplete = true;
		}
		Main.GetInstance().initPurchasingComplete = true;
		// Created only here, so RegisterPurchaseCallback must not run before Init.
		m_defaultCompletionCallbacks = new Dictionary<string, PurchaseCallback>();
		DBG.Log("Purchase Mgr inited.  CanMakePayments=" + m_canMakePayments, DBG.LogSeverity.INFO, DBG.Category.IAP);
	}

	public bool IsInPurchase()
	{
		return m_isInPurchase;
	}

	private void OnBillingSupported()
	{
		DBG.Log("GOOGLEPLAY: Billing is supported");
		m_canMakePayments = true;
		Main.GetInstance().initPurchasingComplete = true;
		DBG.Log("GOOGLEPLAY: Setting receipt autoverify false");
		// Plugin-side signature checks are turned off; the game server verifies receipts in
		// OnPurchaseCompleteAwaitingVerification.
		GoogleIAB.setAutoVerifySignatures(false);
	}

	private void OnBillingNotSupported(string error)
	{
		m_canMakePayments = false;
		Main.GetInstance().initPurchasingComplete = true;
		DBG.Log("GOOGLEPLAY: Billing is not supported: " + error, DBG.LogSeverity.INFO, DBG.Category.IAP);
		Analytics.GetEvent<PaymentEvent>(this).PurchasingNotAvailable();
	}

	public void SetCanMakePayments(bool canMake)
	{
	}

	/// <summary>
	/// A duplicate id returns its existing handle. For example, registering A, B, then A again
	/// returns 0, 1, then 0.
	/// </summary>
	public int AddPurchasableItem(PurchaseItemInit item)
	{
		if (m_ItemsAvailable.Contains(item.googleProductId))
		{
			return m_ItemsAvailable.IndexOf(item.googleProductId);
		}
		DBG.Log("Adding store item : " + item.googleProductId, DBG.LogSeverity.INFO, DBG.Category.IAP);
		m_ItemsAvailable.Add(item.googleProductId);
		return m_ItemsAvailable.Count - 1;
	}

	/// <summary>
	/// Replaces any callback already registered for the same product id.
	/// </summary>
	public void RegisterPurchaseCallback(string realStoreName, Action<string> OnPurchaseSuccess, Action<bool> OnPurchaseFail)
	{
		PurchaseCallback callback = new PurchaseCallback
		{
			onSuccess = OnPurchaseSuccess,
			onFail = OnPurchaseFail
		};
		if (!m_defaultCompletionCallbacks.ContainsKey(realStoreName))
		{
			m_defaultCompletionCallbacks.Add(realStoreName, callback);
		}
		else
		{
			m_defaultCompletionCallbacks[realStoreName] = callback;
		}
	}

	public void GetAllItemsFromStore()
	{
		// Queries only while store data is missing; once purchasing is enabled or item data is
		// non-empty, repeated calls do nothing.
		if (!m_canCurrentlyPurchase && (m_ItemData == null || m_ItemData.Count == 0))
		{
			DBG.Log("GOOGLEPLAY: Querying store for items (" + m_ItemsAvailable.Count + ")", DBG.LogSeverity.INFO, DBG.Category.IAP);
			GoogleIAB.queryInventory(m_ItemsAvailable.ToArray());
		}
	}

	public void Close()
	{
		// Handlers are detached before unbinding so that later plugin events no longer reach this
		// instance.
		RemoveInternalCallbacks();
		GoogleIAB.unbindService();
	}

	public string GetItemStoreStringId(int id)
	{
		// Returns an empty string for -1 or an index past the end.
		if (id == -1 || id >= m_ItemsAvailable.Count)
		{
			return string.Empty;
		}
		return m_ItemsAvailable[id];
	}

	/// <summary>
	/// Defers when store data is missing. With store data but nothing pending, it re-queries
	/// inventory to fetch owned purchases and retries when the reply arrives. Otherwise it sends
	/// each pending purchase through server verification and clears the list.
	/// </summary>
	public void ProcessPendingPayments()
	{
		if (m_ItemData == null || m_ItemData.Count == 0)
		{
			DBG.Log("PURCHASING: Not processing pending payments since store data not received", DBG.LogSeverity.INFO, DBG.Category.IAP);
			m_wantToProcessPending = true;
		}
		else if (m_pendingTransactions.Count == 0)
		{
			// Blocks special deals until the refresh reply clears the flag.
			m_isPurchasingSpecial = true;
			RefreshPurchases();
			m_wantToProcessPending = true;
		}
		else
		{
			foreach (GooglePurchase pendingTransaction in m_pendingTransactions)
			{
				DBG.Log("GOOGLEPLAY: Flushing pending item " + pendingTransaction.productId);
				if (SpecialDealConfig.Get(pendingTransaction.productId) != null)
				{
					m_isPurchasingSpecial = true;
				}
				// Results go to m_purchaseSuccessFunc or m_purchaseFailFunc if one is stored from
				// an earlier purchase, otherwise to the product's default callback.
				OnPurchaseCompleteAwaitingVerification(pendingTransaction.originalJson, pendingTransaction.signature);
			}
			m_pendingTransactions.Clear();
		}
	}

	public StoreItem GetItemDescription(int id)
	{
		// Missing data or an out-of-range handle yields an empty StoreItem; the error is logged
		// only when purchasing is enabled.
		if (m_ItemData == null || m_ItemsAvailable == null || id >= m_ItemData.Count)
		{
			if (m_canMakePayments && m_canCurrentlyPurchase)
			{
				DBG.Log("GOOGLEPLAY: Invalid item data requested from purchaser: " + id, DBG.LogSeverity.ERROR, DBG.Category.IAP);
			}
			return new StoreItem();
		}
		if (id >= m_ItemsAvailable.Count)
		{
			DBG.Log("GOOGLEPLAY: Invalid item data requested from purchaser (2): " + id, DBG.LogSeverity.ERROR, DBG.Category.IAP);
			return new StoreItem();
		}
		string productId = m_ItemsAvailable[id];
		int index = 0;
		// A linear search by product id leaves index at the matching entry in m_ItemData.
		foreach (GoogleSkuInfo skuInfo in m_ItemData)
		{
			if (skuInfo.productId == productId)
			{
				break;
			}
			index++;
		}
		StoreItem storeItem = new StoreItem();
		GoogleSkuInfo googleSkuInfo = m_ItemData[index];
		storeItem.description = googleSkuInfo.description;
		// formattedPrice and price both receive the plugin's price string.
		storeItem.formattedPrice = googleSkuInfo.price;
		storeItem.price = googleSkuInfo.price;
		storeItem.productIdentifier = googleSkuInfo.productId;
		storeItem.title = googleSkuInfo.title;
		return storeItem;
	}

	public bool CanMakePayments()
	{
		return m_canMakePayments;
	}

	public bool CanCurrentlyPurchase()
	{
		// Requires store data, billing support and no purchase in flight.
		return m_canCurrentlyPurchase && m_canMakePayments && !m_isInPurchase;
	}

	public void PurchaseItem(int id, int quantity, Action<string> success, Action<bool> failure)
	{
		// The failure argument is false for a handle past the end, and true when the buy is
		// blocked by a purchase in flight, a kill stat or another special deal.
		if (id >= m_ItemsAvailable.Count)
		{
			DBG.Log("Invalid id passed to PurchaseItem " + id, DBG.LogSeverity.ERROR, DBG.Category.IAP);
			failure(obj: false);
		}
		else
		{
			if (m_isInPurchase)
			{
				failure(obj: true);
				return;
			}
			string productId = m_ItemsAvailable[id];
			SpecialDealConfig specialDealConfig = SpecialDealConfig.Get(productId);
			if (specialDealConfig != null)
			{
				// A special deal whose nonzero killStat already has a positive total for the
				// player cannot be bought again; a killStat of 0 skips this check.
				if (specialDealConfig.killStat != 0 && Main.GetInstance().pm.GetTotalStat(specialDealConfig.killStat) > 0)
				{
					failure(obj: true);
					return;
				}
				if (m_isPurchasingSpecial)
				{
					failure(obj: true);
					return;
				}
				m_isPurchasingSpecial = true;
			}
			// Stays true until OnPurchaseFailed or OnVerify runs.
			m_isInPurchase = true;
			m_purchaseSuccessFunc = success;
			m_purchaseFailFunc = failure;
			DBG.Log("Purchasing item " + m_ItemsAvailable[id]);
			GoogleIAB.purchaseProduct(m_ItemsAvailable[id]);
			Analytics.GetEvent<PaymentEvent>(null).EnterPayment(m_ItemsAvailable[id], "initiate_payment");
		}
	}

	public void OnPurchaseSuccessfulEvent(string transactionId)
	{
	}

	public void OnStoreProductsReceived(List<IAPItem> products)
	{
	}

	private void RefreshPurchases()
	{
		// Re-queries inventory; the reply reports owned purchases, which become pending.
		DBG.Log("GOOGLEPLAY: Querying store for items / purchases (" + m_ItemsAvailable.Count + ")", DBG.LogSeverity.INFO, DBG.Category.IAP);
		GoogleIAB.queryInventory(m_ItemsAvailable.ToArray());
	}

	private void SetupInternalCallbacks()
	{
		GoogleIABManager.billingSupportedEvent += OnBillingSupported;
		GoogleIABManager.billingNotSupportedEvent += OnBillingNotSupported;
		GoogleIABManager.queryInventorySucceededEvent += OnQueryInventorySucceeded;
		GoogleIABManager.queryInventoryFailedEvent += OnQueryInventoryFailed;
		GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += OnPurchaseCompleteAwaitingVerification;
		GoogleIABManager.purchaseSucceededEvent += OnPurchaseSucceeded;
		GoogleIABManager.purchaseFailedEvent += OnPurchaseFailed;
		GoogleIABManager.consumePurchaseSucceededEvent += OnConsumePurchaseSucceeded;
		GoogleIABManager.consumePurchaseFailedEvent += OnConsumePurchaseFailed;
	}

	private void RemoveInternalCallbacks()
	{
		GoogleIABManager.billingSupportedEvent -= OnBillingSupported;
		GoogleIABManager.billingNotSupportedEvent -= OnBillingNotSupported;
		GoogleIABManager.queryInventorySucceededEvent -= OnQueryInventorySucceeded;
		GoogleIABManager.queryInventoryFailedEvent -= OnQueryInventoryFailed;
		GoogleIABManager.purchaseCompleteAwaitingVerificationEvent -= OnPurchaseCompleteAwaitingVerification;
		GoogleIABManager.purchaseSucceededEvent -= OnPurchaseSucceeded;
		GoogleIABManager.purchaseFailedEvent -= OnPurchaseFailed;
		GoogleIABManager.consumePurchaseSucceededEvent -= OnConsumePurchaseSucceeded;
		GoogleIABManager.consumePurchaseFailedEvent -= OnConsumePurchaseFailed;
	}

	private void OnQueryInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> products)
	{
		DBG.Log("GOOGLEPLAY: Received products from GooglePlay : #=" + products.Count, DBG.LogSeverity.INFO, DBG.Category.IAP);
		bool hasItemData = false;
		// Product data and the init callbacks are handled only on the first non-empty reply. An
		// empty product list fires the init failure and leaves m_ItemData empty, so a later query
		// can still succeed.
		if (m_ItemData != null && m_ItemData.Count > 0)
		{
			hasItemData = true;
		}
		if (purchases != null)
		{
			DBG.Log("GOOGLEPLAY: Found pending purchases: " + purchases.Count);
			m_pendingTransactions = purchases;
		}
		if (!hasItemData)
		{
			m_ItemData = products;
			if (products.Count != 0)
			{
				m_canCurrentlyPurchase = true;
				m_initSuccessFunc();
				Analytics.GetEvent<PaymentEvent>(this).PurchasingAvailable();
			}
			else
			{
				m_initFailureFunc();
			}
		}
		// Every reply releases the special-deal lock, including the reply requested by
		// ProcessPendingPayments.
		m_isPurchasingSpecial = false;
		if (m_wantToProcessPending)
		{
			// Pending payments are flushed only at the peaceful home screen; otherwise the request
			// is dropped until ProcessPendingPayments is called again.
			if (Main.GetInstance().IsAtPeacefulHome())
			{
				ProcessPendingPayments();
			}
			m_wantToProcessPending = false;
		}
	}

	private void OnQueryInventoryFailed(string error)
	{
		DBG.Log("GOOGLEPLAY: PurchaseMgr Error: " + error, DBG.LogSeverity.ERROR, DBG.Category.IAP);
		Analytics.GetEvent<PaymentEvent>(this).PurchasingNotAvailable();
		// Fires the init failure callback on any failed query, including refreshes after init.
		m_initFailureFunc();
	}

	private void OnPurchaseSucceeded(GooglePurchase purchase)
	{
		DBG.Log("GOOGLEPLAY: PURCHASE SUCCESS EVENT for " + purchase.productId);
		Analytics.GetEvent<PaymentEvent>(null).Step("payment_pass");
	}

	private void OnPurchaseCompleteAwaitingVerification(string purchaseData, string signature)
	{
		// Before store data exists, the completion is queued as a GooglePurchase built from the
		// receipt JSON and signature, and server verification waits.
		if (m_ItemData == null || m_ItemData.Count == 0)
		{
			Dictionary<string, object> transaction = new Dictionary<string, object>
			{
				{
					"originalJson",
					purchaseData
				},
				{
					"signature",
					signature
				}
			};
			GooglePurchase item = new GooglePurchase(transaction);
			m_pendingTransactions.Add(item);
			return;
		}
		DBG.Log("GOOGLEPLAY: OnPurchaseCompleteAwaiting " + purchaseData);
		if (corruptPurchases)
		{
			signature += "bad_sig";
		}
		// The receipt is embedded as a raw JSON object and the signature as a quoted string. For
		// example, receipt {"productId":"x"} and signature s give
		// {"receipt":{"productId":"x"},"signature":"s"}.
		string pArg = "{\"receipt\":" + purchaseData + ",\"signature\":\"" + signature + "\"}";
		Main.GetInstance().GetServer().VerifyReceipt(pArg, delegate(bool success)
		{
			// purchaseData is captured so that OnVerify can read the productId and orderId from
			// it.
			OnVerify(success, purchaseData);
		});
	}

	private void OnPurchaseFailed(string error)
	{
		DBG.Log("GOOGLEPLAY: PURCHASE FAILED :" + error);
		// An error text containing "-1005" or "User canceled" is reported as a cancel (true); any
		// other error reports false.
		if (error.Contains("-1005") || error.Contains("User canceled"))
		{
			Analytics.GetEvent<PaymentEvent>(null).Step("payment_cancel");
			m_purchaseFailFunc(obj: true);
			m_isInPurchase = false;
			m_isPurchasingSpecial = false;
		}
		else
		{
			Analytics.GetEvent<PaymentEvent>(null).Step("payment_fail");
			m_purchaseFailFunc(obj: false);
			m_isInPurchase = false;
			m_isPurchasingSpecial = false;
		}
	}

	private void GiveItemToPlayer(Dictionary<string, object> transaction)
	{
		// Reads productId and orderId from the parsed receipt and passes orderId to the stored
		// per-purchase callback, or else to the product's default callback.
		object productIdValue = transaction["productId"];
		string productId = productIdValue as string;
		object orderIdValue = transaction["orderId"];
		string orderId = orderIdValue as string;
		if (SpecialDealConfig.Get(productId) != null)
		{
			// Releases the special-deal lock once a special deal is granted.
			m_isPurchasingSpecial = false;
		}
		Main.GetInstance().player.ServiceHeartbeat();
		if (m_purchaseSuccessFunc != null)
		{
			m_purchaseSuccessFunc(orderId);
		}
		else if (m_defaultCompletionCallbacks.ContainsKey(productId))
		{
			m_defaultCompletionCallbacks[productId].onSuccess(orderId);
		}
		else
		{
			DBG.Log("No default callback registered for store item : " + productId, DBG.LogSeverity.ERROR, DBG.Category.IAP);
		}
	}

	private void OnVerify(bool success, string transaction)
	{
		DBG.Log("GOOGLEPLAY: OnVerify " + success);
		// Both outcomes consume the product and clear m_isInPurchase; only a successful
		// verification grants the item.
		Dictionary<string, object> transactionData = Json.Deserialize(transaction) as Dictionary<string, object>;
		object productIdValue = transactionData["productId"];
		string productId = productIdValue as string;
		if (success)
		{
			GiveItemToPlayer(transactionData);
			GoogleIAB.consumeProduct(productId);
			Analytics.GetEvent<PaymentEvent>(null).Step("verification_pass");
			m_isInPurchase = false;
		}
		else
		{
			if (SpecialDealConfig.Get(productId) != null)
			{
				m_isPurchasingSpecial = false;
			}
			CallFailureFunc(productId, false);
			// The product is consumed on failure too, so later inventory queries do not report it
			// as owned.
			GoogleIAB.consumeProduct(productId);
			Analytics.GetEvent<PaymentEvent>(null).Step("verification_fail");
			m_isInPurchase = false;
		}
	}

	private void CallFailureFunc(string productId, bool wasCancel)
	{
		// A stored per-purchase fail callback takes precedence; if neither it nor a default
		// callback exists, nothing is called.
		if (m_purchaseFailFunc != null)
		{
			m_purchaseFailFunc(wasCancel);
		}
		else if (m_defaultCompletionCallbacks.ContainsKey(productId))
		{
			m_defaultCompletionCallbacks[productId].onFail(wasCancel);
		}
	}

	private void OnConsumePurchaseSucceeded(GooglePurchase purchase)
	{
		DBG.Log("GOOGLEPLAY: PURCHASE CONSUME EVENT for " + purchase.productId);
	}

	private void OnConsumePurchaseFailed(string error)
	{
		DBG.Log("GOOGLEPLAY: PURCHASE CONSUME FAILED :" + error);
	}
}
