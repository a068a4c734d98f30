// Stand-in for the social sign-in SDKs (Facebook, Google Play Games, Game Center): nobody is signed in on this machine,
// so a sign-in fails, unless a test signs an account in: in its own process with SignInAs, or for the game it starts
// with "-signin NETWORK:id:name[:friendId,friendId…]" on the command line (one such pair a network).
using System;
using System.Collections.Generic;

public static class SocialSignIn
{
	// A signed-in account: its id and name on the network, and the ids of its friends there.
	public class Account
	{
		public string id;
		public string name;
		public List<string> friends = new List<string>();
	}

	static Dictionary<string, Account> s_accounts;

	static Dictionary<string, Account> Accounts
	{
		get
		{
			if (s_accounts == null)
			{
				s_accounts = new Dictionary<string, Account>();
				string[] args = Environment.GetCommandLineArgs();
				for (int i = 0; i + 1 < args.Length; i++)
				{
					if (args[i].ToLowerInvariant() != "-signin") continue;
					string[] parts = args[i + 1].Split(':');
					if (parts.Length < 3) continue;
					SignInAs(parts[0], parts[1], parts[2], parts.Length > 3 ? parts[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0]);
				}
			}
			return s_accounts;
		}
	}

	// A test's own call: the account the next sign-in to that network gives.
	public static void SignInAs(string network, string id, string name, params string[] friends)
	{
		Account account = new Account { id = id, name = name };
		account.friends.AddRange(friends);
		Accounts[network.ToUpperInvariant()] = account;
	}

	// Calls back with the signed-in account, or null when nobody is signed in to that network.
	public static void SignIn(string network, Action<Account> done)
	{
		Account account;
		Accounts.TryGetValue(network.ToUpperInvariant(), out account);
		done(account);
	}
}
