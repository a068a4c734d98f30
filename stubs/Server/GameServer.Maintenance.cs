// Stand-in for the game server's operator switches: maintenance (506), the time-cheat check (503), a forced client
// update (310 at login, forceUpdate in a sync) and another device on the account (406). Each is off unless the server's
// command line (Program) or a test turns it on.
using System.Collections.Generic;

namespace LocalServer
{
	public partial class GameServer
	{
		// While set, every call but ping is answered 506 with this text as the maintenance message.
		public string Maintenance { get; set; }
		// While set, the players' calls (users/...) are answered 503: the client's time is judged wrong.
		public bool TimeError { get; set; }
		// While set, a login is answered 310 and a sync carries forceUpdate: the client must update.
		public bool ForceUpdate { get; set; }
		// While set, the players' calls (users/...) are answered 406: another device logged in to the account.
		public bool OtherDevice { get; set; }

		// parts: the path after callalio/ and the api version.
		bool TryOperatorSwitch(Request req, List<string> parts, out string reply)
		{
			reply = null;
			bool ping = parts.Count == 1 && parts[0] == "ping";
			bool login = parts.Count == 1 && parts[0] == "api" + ApiVersion;
			bool playerCall = parts.Count >= 3 && parts[0] == "users";
			if (Maintenance != null && !ping)
			{
				req.Did = "under maintenance (506)";
				reply = Json(w =>
				{
					w.WriteStartObject();
					w.WriteNumber("status_code", 506);
					w.WriteString("message", Maintenance);
					w.WriteEndObject();
				});
			}
			else if (ForceUpdate && login)
			{
				req.Did = "client must update (310)";
				reply = "{\"status_code\":310}";
			}
			else if (ForceUpdate && playerCall && parts.Count == 3 && parts[2] == "sync")
			{
				req.Player = parts[1];
				req.Did = "synced, client must update";
				reply = "{\"status_code\":200,\"data\":{\"forceUpdate\":true}}";
			}
			else if (TimeError && playerCall)
			{
				req.Player = parts[1];
				req.Did = "time error (503)";
				reply = "{\"status_code\":503}";
			}
			else if (OtherDevice && playerCall)
			{
				req.Player = parts[1];
				req.Did = "another device (406)";
				reply = "{\"status_code\":406}";
			}
			return reply != null;
		}
	}
}
