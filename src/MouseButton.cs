/*
 * Numbers the mouse buttons 0 to 2, with Simulated as 3.
 */
using UnityEngine;

public enum MouseButton
{
    Left = 0,
    Right = 1,
    Middle = 2,
    Simulated = 3
}
