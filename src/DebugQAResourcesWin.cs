/*
 * Declares an empty subclass of DebugQAWinController that adds no members.
 */
using UnityEngine;

public class DebugQAResourcesWin : DebugQAWinController
{
}
