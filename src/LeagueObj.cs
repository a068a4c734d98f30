/*
 * Stores a player's league membership (id, division, season), where -1 in a field means unset, and
 * converts it to and from a string-keyed dictionary for saving.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class LeagueObj
{
    public int   id;
    public int   division;
    public int   season;

    public LeagueObj() { Reset(); }

    public void Reset()
    {
        id                       = -1;
        division                 = -1;
        season                   = -1;
    }

    public object GetSaveObject()
    {
        Dictionary<string, object> node = new Dictionary<string, object>();
        node["id"]                       = id;
        node["division"]                 = division;
        node["season"]                   = season;

        return node;
    }

    /// <summary>
    /// Missing keys leave the current values in place; Convert.ToInt32 accepts any numeric type the
    /// loaded data holds.
    /// </summary>
    public void LoadObject(object obj)
    {
        Dictionary<string, object> root    = obj as Dictionary<string, object>;
        if (root.ContainsKey("id"))
        {
            id                           = Convert.ToInt32(root["id"]);
        }
        if (root.ContainsKey("division"))
        {
            division                     = Convert.ToInt32(root["division"]);
        }
        if (root.ContainsKey("season"))
        {
            season                       = Convert.ToInt32(root["season"]);
        }
    }
}
