/*
 * Keeps a whitelist of colliders that limits which raycast hits count as input. The game's input
 * is disabled while the list is non-empty and enabled again when it empties. ProcessRaycastHits
 * drops hits that are not whitelisted. While a rails step is active and no popup or persistence
 * error is showing, it then narrows the hits to the one collider the step names. Init must run
 * before any other member, since the list starts null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class InputFilter
{
    static List<Collider> s_whiteList;

    public static bool Enabled { get { return s_whiteList.Count > 0; } }

    public static void Init()
    {
        s_whiteList = new List<Collider>();
    }

    public static void Whitelist(Collider collider)
    {
        if (collider == null) return;
        // Input is disabled when the first collider joins. Adding the same collider twice stores
        // it twice, so each Whitelist needs its own Blacklist before the list empties.
        if (s_whiteList.Count == 0 &&
            !s_whiteList.Contains(collider))
        {
            Main.GetInstance().GameInput.DisableInput();
        }
        s_whiteList.Add(collider);
    }

    public static void Blacklist(Collider collider)
    {
        if (collider == null) return;
        if (s_whiteList.Remove(collider))
        {
            if (s_whiteList.Count == 0) Main.GetInstance().GameInput.EnableInput();
        }
    }
    public static void Clear()
    {
        // Input is re-enabled only when something was listed, matching the disable in Whitelist.
        if (s_whiteList.Count == 0) return;
        s_whiteList.Clear();
        Main.GetInstance().GameInput.EnableInput();
    }

    public static bool IsWhiteListed(RaycastHit hit)
    {
        if (!Enabled) return true;
        foreach (Collider collider in s_whiteList)
        {
            if (collider == hit.collider) return true;
        }
        return false;
    }
    
    public static RaycastHit[] ProcessRaycastHits(RaycastHit[] hits)
    {
        if (Enabled)
        {
            for (int i = 0; i < hits.Length; i++)
            {
                if (!IsWhiteListed(hits[i]))
                {
                    // The index is stepped back after a removal, so the element that shifts
                    // into slot i is checked next.
                    hits = hits.RemoveAt(i);
                    i--;
                }
            }
        }
        
        // Do we negate the array if it's processed by these scripts and not in a currently popped state?
        if( RailsMgr.Instance != null && RailsMgr.Instance.IsEnabled() && GlobalVars.inPersistenceError != true
           && !( WinMgr.GetInstance() != null && WinMgr.GetInstance().IsPopupUp() ) )
        {
            RailStep rs = RailsMgr.Instance.CurrentStep();
            
            if(rs != null && 
               !rs.HasTags(TagEnum.allow_freedom) &&
               hits != null && hits.Length > 0)
            {
                // Steps tagged click or filter_raycasts keep only the first hit whose collider
                // name equals the step's object name, ignoring case; with no match every hit is
                // dropped. Other steps pass the hits unchanged.
                if( rs.HasTags(TagEnum.click) || rs.HasTags(TagEnum.filter_raycasts) )
                {
                    foreach( RaycastHit hit in hits )
                    {
                        if( String.Equals( hit.collider.name , rs.GetGameObjectName() , StringComparison.CurrentCultureIgnoreCase ) )
                        {
                            return new RaycastHit[] { hit };
                        }
                    }
                    
                    return new RaycastHit[] { };
                }
            }
        }
        
        return hits;
    }
}
