using UnityEngine;

/// <summary>
/// Hosts Main's start-up and background tick coroutines (Main.initCoroutines), apart from Main's
/// own so that a soft reset can stop and restart them.
/// </summary>
public class InitCoroutines : MonoBehaviour
{
}
