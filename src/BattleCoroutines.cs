using UnityEngine;

/// <summary>
/// Added to Main's object at start-up; hosts the coroutines of a battle so that leaving the battle
/// can stop them all at once with StopAllCoroutines.
/// </summary>
public class BattleCoroutines : MonoBehaviour
{
}
