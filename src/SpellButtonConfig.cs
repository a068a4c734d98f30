/*
 * Holds a spell button's click handler and a fixed display name.
 */
using System;
using UnityEngine;


public class SpellButtonConfig
{
    public System.Action OnClick;

    public SpellButtonConfig()
    {
    }

    public string GetDisplayName()
    {
        return "Decimate";
    }
}
