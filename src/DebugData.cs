/*
 * Component holding one public object count, starting at zero.
 */
using UnityEngine;

public class DebugData : MonoBehaviour
{
	public int objectCount = 0;
}
