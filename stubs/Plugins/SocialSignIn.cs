// Stand-in for the social sign-in SDKs (Facebook, Google Play Games, Game Center): nobody is signed in on this machine,
// so a sign-in fails, unless a test's own call (SignInAs) signs an account in.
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
