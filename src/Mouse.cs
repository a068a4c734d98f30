/*
 * Holds mouse state for a frame: the pointer position, movement and scroll deltas, and MouseClick
 * entries keyed by button, in a dictionary the constructor creates empty.
 */
using System.Collections.Generic;

using UnityEngine;

public class Mouse
{
    public Mouse()
    {
        Clicks = new Dictionary<MouseButton, MouseClick>();
    }
    
    public Vector2 Position
    {
        get;
        set;
    }

    public Vector2 DeltaPosition
    {
        get;
        set;
    }

    public float DeltaTime
    {
        get;
        set;
    }

    public float DeltaScroll
    {
        get;
        set;
    }

    public Dictionary<MouseButton, MouseClick> Clicks
    {
        get; 
        private set;
    }
}
