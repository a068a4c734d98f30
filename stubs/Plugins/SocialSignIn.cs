// Stand-in for the social sign-in SDKs (Facebook, Google Play Games, Game Center): a sign-in gives the account that the
// player's `-signin NETWORK=ID:NAME` argument (once a network) or a test's own call (SignInAs) names, else it fails.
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

	static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();

	static SocialSignIn()
	{
		string[] args = Environment.GetCommandLineArgs();
		for (int i = 0; i + 1 < args.Length; i++)
		{
			string[] account = args[i + 1].Split(new[] { '=', ':' }, 3);
			if (args[i] == "-signin" && account.Length == 3) SignInAs(account[0], account[1], account[2]);
		}
	}

	// The account the next sign-in to that network gives (a -signin argument's, or a test's own call).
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
