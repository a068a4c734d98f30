// Stand-in for the store billing plugin (GoogleIAB, GoogleIABManager, GooglePurchase, GoogleSkuInfo): billing is
// there and knows the products asked for, but takes no payment: a purchase fails as unpaid. Only a test's own
// call (GoogleIAB.answersPaid) makes it answer paid, with a receipt.
// As the plugin's, its answers come back on a later frame, through the manager's events.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class GoogleIAB
{
	// The key the store signs its receipts with; the server stand-in checks the signature with the same key.
	public const string SigningKey = "store stand-in signing key";

	// Set only by a test: the next purchases are paid.
	public static bool answersPaid;

	static int s_lastOrder;

	static readonly Queue<Action> s_answers = new Queue<Action>();
	static GoogleIABAnswers s_answerer;

	// An answer the store gives on the next frame.
	static void Answer(Action answer)
	{
		if (s_answerer == null)
		{
			UnityEngine.GameObject go = new UnityEngine.GameObject("GoogleIABManager");
			UnityEngine.Object.DontDestroyOnLoad(go);
			s_answerer = go.AddComponent<GoogleIABAnswers>();
		}
		s_answers.Enqueue(answer);
	}

	internal static void GiveAnswers()
	{
		int n = s_answers.Count;
		while (n-- > 0) s_answers.Dequeue()();
	}

	public static void init(string publicKey) { Answer(GoogleIABManager.billingSupported); }
	public static void enableLogging(bool shouldEnable) { }
	public static void setAutoVerifySignatures(bool shouldVerify) { }
	public static void unbindService() { }

	// Every product asked for is on sale; its price is the game's own (the store gives none), and nothing is owned.
	public static void queryInventory(string[] skus)
	{
		List<GoogleSkuInfo> products = new List<GoogleSkuInfo>();
		foreach (string sku in skus)
		{
			products.Add(new GoogleSkuInfo { productId = sku, title = sku, description = string.Empty, price = string.Empty });
		}
		Answer(() => GoogleIABManager.queryInventorySucceeded(new List<GooglePurchase>(), products));
	}

	public static void purchaseProduct(string sku)
	{
		if (!answersPaid)
		{
			UnityEngine.Debug.Log("[store] " + sku + ": not paid");
			Answer(() => GoogleIABManager.purchaseFailed("Payment declined: the store takes no payment here"));
			return;
		}
		s_lastOrder++;
		long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		string orderId = "GPA.standin-" + now + "-" + s_lastOrder;
		string receipt = JsonSerializer.Serialize(new Dictionary<string, object>
		{
			{ "orderId", orderId }, { "productId", sku }, { "purchaseTime", now }, { "purchaseState", 0 }, { "purchaseToken", Guid.NewGuid().ToString("N") },
		});
		string signature = Sign(receipt);
		UnityEngine.Debug.Log("[store] " + sku + ": paid, order " + orderId);
		Answer(() =>
		{
			GoogleIABManager.purchaseSucceeded(new GooglePurchase(new Dictionary<string, object> { { "originalJson", receipt }, { "signature", signature } }));
			GoogleIABManager.purchaseCompleteAwaitingVerification(receipt, signature);
		});
	}

	public static void consumeProduct(string sku)
	{
		Answer(() => GoogleIABManager.consumePurchaseSucceeded(new GooglePurchase(new Dictionary<string, object> { { "productId", sku } })));
	}

	// Base64 of the HMAC-SHA256 of the receipt's text.
	public static string Sign(string receipt)
	{
		using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SigningKey)))
		{
			return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(receipt)));
		}
	}
}

// Gives the store's answers, each frame.
public class GoogleIABAnswers : UnityEngine.MonoBehaviour
{
	void Update() { GoogleIAB.GiveAnswers(); }
}

// The events are raised by the stand-in's own answers above, or by a host or a test calling the methods below.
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
