// The server stand-in's store calls: google_verify (a store receipt checked and kept under players/<id>/purchases/)
// and, in the sync reply, the crowns and special deals that the kept receipts bought.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LocalServer
{
	public partial class GameServer
	{
		// The key the store stand-in (stubs/Plugins/GoogleIAB.cs) signs its receipts with.
		const string StoreSigningKey = "store stand-in signing key";
		// The client's PURCHASE_VERIFICATION_FAILED.
		const int PurchaseVerificationFailed = 103;

		// google_verify, and users/{id}/sync for a player whose receipts bought something.
		bool TryStore(Request req, List<string> parts, out string reply)
		{
			reply = null;
			int id;
			if (parts.Count == 1 && parts[0] == "google_verify")
			{
				reply = VerifyReceipt(req);
				return true;
			}
			if (parts.Count == 3 && parts[0] == "users" && int.TryParse(parts[1], out id) && parts[2] == "sync" && PurchaseFiles(id).Length > 0)
			{
				req.Player = parts[1];
				reply = SyncPurchases(req, id);
				return true;
			}
			return false;
		}

		string PurchasesFolder(int id)
		{
			return Path.Combine(DataFolder, "players", id.ToString(), "purchases");
		}

		string[] PurchaseFiles(int id)
		{
			return Directory.Exists(PurchasesFolder(id)) ? Directory.GetFiles(PurchasesFolder(id), "*.json") : new string[0];
		}

		// POST google_verify, body data={user_id, receipt: "{"receipt":<store receipt>,"signature":"..."}"}: a receipt the
		// store signed, for an order not kept yet, is kept and answered with the ts/a proof over the receipt string.
		string VerifyReceipt(Request req)
		{
			int id;
			string userId;
			if (!req.Query.TryGetValue("user_id", out userId) || !int.TryParse(userId, out id) || !m_store.Exists(id))
			{
				req.Did = "receipt refused: unknown player";
				return "{\"status_code\":" + PurchaseVerificationFailed + "}";
			}
			string sent;
			using (JsonDocument body = JsonDocument.Parse(FormData(req)))
			{
				sent = body.RootElement.GetProperty("receipt").GetString();
			}
			string orderId, productId, why = null;
			using (JsonDocument doc = JsonDocument.Parse(sent))
			{
				JsonElement receipt = doc.RootElement.GetProperty("receipt");
				string signature = doc.RootElement.GetProperty("signature").GetString();
				orderId = receipt.GetProperty("orderId").GetString();
				productId = receipt.GetProperty("productId").GetString();
				if (signature != Sign(receipt.GetRawText()))
				{
					why = "bad signature";
				}
			}
			string file = Path.Combine(PurchasesFolder(id), SafeName(orderId) + ".json");
			foreach (string dir in Directory.GetDirectories(Path.Combine(DataFolder, "players")))
			{
				if (why == null && File.Exists(Path.Combine(dir, "purchases", SafeName(orderId) + ".json")))
				{
					why = "order " + orderId + " already redeemed";
				}
			}
			if (why != null)
			{
				req.Did = "receipt refused: " + why;
				return "{\"status_code\":" + PurchaseVerificationFailed + "}";
			}
			Directory.CreateDirectory(PurchasesFolder(id));
			File.WriteAllText(file, sent);
			req.Did = "receipt for " + productId + " verified and kept";
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			return Json(w =>
			{
				w.WriteStartObject();
				w.WriteNumber("status_code", 200);
				w.WriteStartObject("data");
				w.WriteString("ts", ProofHash(now, sent));
				w.WriteNumber("a", now ^ ReturnKeySalt);
				w.WriteEndObject();
				w.WriteEndObject();
			});
		}

		// The sync reply for a player with kept receipts: crownsAndStarter holds every crown bought ("crowns<N>" buys N)
		// and, for each special deal id, how often it was bought ("deal<N>" is deal N); purchases holds the crowns not
		// reported yet.
		string SyncPurchases(Request req, int id)
		{
			int crowns = 0, fresh = 0;
			List<int> deals = new List<int>();
			foreach (string file in PurchaseFiles(id))
			{
				string productId;
				using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
				{
					productId = doc.RootElement.GetProperty("receipt").GetProperty("productId").GetString();
				}
				int n;
				if (productId.StartsWith("crowns", StringComparison.Ordinal) && int.TryParse(productId.Substring(6), out n))
				{
					crowns += n;
					string reported = Path.ChangeExtension(file, ".reported");
					if (!File.Exists(reported))
					{
						fresh += n;
						File.WriteAllText(reported, "");
					}
				}
				else if (productId.StartsWith("deal", StringComparison.Ordinal) && int.TryParse(productId.Substring(4), out n) && n > 0)
				{
					while (deals.Count < n)
					{
						deals.Add(0);
					}
					deals[n - 1]++;
				}
			}
			req.Did = "synced, " + crowns + " crown(s) bought" + (fresh > 0 ? " (" + fresh + " new)" : "") + ", deals [" + string.Join(",", deals) + "]";
			return Json(w =>
			{
				w.WriteStartObject();
				w.WriteNumber("status_code", 200);
				w.WriteStartObject("data");
				w.WriteStartObject("crownsAndStarter");
				w.WriteNumber("serverCrowns", crowns);
				w.WriteStartArray("serverDeals");
				foreach (int d in deals)
				{
					w.WriteNumberValue(d);
				}
				w.WriteEndArray();
				w.WriteEndObject();
				if (fresh > 0)
				{
					w.WriteStartArray("purchases");
					w.WriteNumberValue(fresh);
					w.WriteEndArray();
				}
				w.WriteEndObject();
				w.WriteEndObject();
			});
		}

		static string Sign(string receipt)
		{
			using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(StoreSigningKey)))
			{
				return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(receipt)));
			}
		}

		static string SafeName(string orderId)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in orderId)
			{
				sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_');
			}
			return sb.ToString();
		}
	}
}
