/*
 * Plain data holders for store purchasing: a product's listing and price fields, its per-store
 * product IDs, and success and failure callbacks.
 */
using System;
using UnityEngine;
using JsonFx.Json;

public class StoreItem
{
	public string productIdentifier;
	public string title;
	public string description;
	public string price;
	public string currencySymbol;
	public string currencyCode;
	public string formattedPrice;
	public string countryCode;
}
	
public class PurchaseItemInit
{
	public string iTunesProductId;
	public string googleProductId;
}
										
public class PurchaseCallback
{
	public Action<string> onSuccess;
	public Action<bool> onFail;
}
