// Stand-in for the attribution SDK's Adjust component and static tracking calls: nothing is recorded or sent.
using System.Collections.Generic;
using UnityEngine;

public class Adjust : MonoBehaviour
{
	public void StartUp() { }
	public static void trackEvent(string eventToken, Dictionary<string, string> parameters = null) { }
	public static void trackRevenue(double cents, string eventToken = null, Dictionary<string, string> parameters = null) { }
}
