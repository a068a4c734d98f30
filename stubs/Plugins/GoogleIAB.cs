// Stand-in for the store billing plugin (GoogleIAB, GoogleIABManager, GooglePurchase, GoogleSkuInfo): billing is
// never available here, so init reports it unsupported, inventory comes back empty and every purchase fails.
using System;
using System.Collections.Generic;
using System.Text.Json;

public static class GoogleIAB
{
	public static void init(string publicKey) { GoogleIABManager.billingNotSupported("Billing is not available on this platform"); }
	public static void enableLogging(bool shouldEnable) { }
	public static void setAutoVerifySignatures(bool shouldVerify) { }
	public static void unbindService() { }
	public static void queryInventory(string[] skus) { GoogleIABManager.queryInventorySucceeded(new List<GooglePurchase>(), new List<GoogleSkuInfo>()); }
	public static void purchaseProduct(string sku) { GoogleIABManager.purchaseFailed("Billing is not available on this platform"); }
	public static void consumeProduct(string sku) { GoogleIABManager.consumePurchaseFailed("Item not owned: " + sku); }
}

// The events are raised only by the stand-in's own answers above, or by a host or a test calling the methods below.
public static class GoogleIABManager
{
	public static event Action billingSupportedEvent;
	public static event Action<string> billingNotSupportedEvent;
	public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
	public static event Action<string> queryInventoryFailedEvent;
	public static event Action<string, string> purchaseCompleteAwaitingVerificationEvent;
	public static event Action<GooglePurchase> purchaseSucceededEvent;
	public static event Action<string> purchaseFailedEvent;
	public static event Action<GooglePurchase> consumePurchaseSucceededEvent;
	public static event Action<string> consumePurchaseFailedEvent;

	public static void billingSupported() { if (billingSupportedEvent != null) billingSupportedEvent(); }
	public static void billingNotSupported(string error) { if (billingNotSupportedEvent != null) billingNotSupportedEvent(error); }
	public static void queryInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus) { if (queryInventorySucceededEvent != null) queryInventorySucceededEvent(purchases, skus); }
	public static void queryInventoryFailed(string error) { if (queryInventoryFailedEvent != null) queryInventoryFailedEvent(error); }
	public static void purchaseCompleteAwaitingVerification(string purchaseData, string signature) { if (purchaseCompleteAwaitingVerificationEvent != null) purchaseCompleteAwaitingVerificationEvent(purchaseData, signature); }
	public static void purchaseSucceeded(GooglePurchase purchase) { if (purchaseSucceededEvent != null) purchaseSucceededEvent(purchase); }
	public static void purchaseFailed(string error) { if (purchaseFailedEvent != null) purchaseFailedEvent(error); }
	public static void consumePurchaseSucceeded(GooglePurchase purchase) { if (consumePurchaseSucceededEvent != null) consumePurchaseSucceededEvent(purchase); }
	public static void consumePurchaseFailed(string error) { if (consumePurchaseFailedEvent != null) consumePurchaseFailedEvent(error); }
}

// A purchase read from the plugin's dictionary; a missing productId is read from the receipt JSON in originalJson.
public class GooglePurchase
{
	public string productId;
	public string originalJson;
	public string signature;

	public GooglePurchase(Dictionary<string, object> dict)
	{
		object v;
		if (dict.TryGetValue("originalJson", out v)) originalJson = v as string;
		if (dict.TryGetValue("signature", out v)) signature = v as string;
		if (dict.TryGetValue("productId", out v)) productId = v as string;
		else if (!string.IsNullOrEmpty(originalJson))
		{
			try
			{
				using (JsonDocument doc = JsonDocument.Parse(originalJson))
				{
					JsonElement e;
					if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("productId", out e) && e.ValueKind == JsonValueKind.String) productId = e.GetString();
				}
			}
			catch (JsonException) { }
		}
	}
}

public class GoogleSkuInfo
{
	public string productId;
	public string title;
	public string description;
	public string price;
}
