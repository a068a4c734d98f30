// Stand-in for the support SDK's Helpshiftandroid.Helpshift: install keeps nothing, showFAQs only logs that no
// support screen is available here.
using System.Collections.Generic;

namespace Helpshiftandroid
{
	public class Helpshift
	{
		public void install(string apiKey, string domainName, string appId) { }
		public void showFAQs(Dictionary<string, object> configMap) { UnityEngine.Debug.Log("[helpshift] FAQs are not available on this platform"); }
	}
}
