/*
 * Declares an empty MonoBehaviour base class with no members.
 */
using UnityEngine;

public class DebugQAWinController : MonoBehaviour		
{
}
