/*
 * Replay step for a spell cast: it stores the spell tag and the two cast coordinates and saves
 * them as a dictionary tagged with TYPE. On Execute it asks Main to cast that spell immediately. A
 * loaded command is built with the empty constructor and filled by LoadObject before Execute.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class SpellCastReplayCommand : IReplayCommand
{
    public const string TYPE = "SpellCastReplayCommand";

    SpellMgr.CastSpellConfig m_castSpellConfig;

    public SpellCastReplayCommand()
    {

    }

    public SpellCastReplayCommand(SpellMgr.CastSpellConfig castSpellConfig)
    {
        m_castSpellConfig = castSpellConfig;
    }

    /// <summary>
    /// The player model is ignored; the cast config alone defines the command.
    /// </summary>
    public void SetPlayerModel(PlayerModel pm)
    {
        // nothing to see here...
    }

    public void Execute()
    {
        Main.GetInstance().InternalCastQueuedSpellNow(m_castSpellConfig);
    }

    public object GetSaveObject()
    {
        var data = new Dictionary<string, object>();
        data["type"] = TYPE;
        // Positions are written with the invariant culture; loading also accepts older saves
        // written in the current culture.
        data["posX"] = m_castSpellConfig.posX.ToString(CultureInfo.InvariantCulture);
        data["posY"] = m_castSpellConfig.posY.ToString(CultureInfo.InvariantCulture);
        data["spell"] = m_castSpellConfig.spellToCast.ToString();
        return data;
    }

    public void LoadObject(object _data)
    {
        // Expects the dictionary shape written by GetSaveObject; posX and posY come back through
        // Util.ParseSavedFloat.
        var data = _data as Dictionary<string, object>;

        m_castSpellConfig = new SpellMgr.CastSpellConfig()
        {
            spellToCast = Tag.GetTagFromString(data["spell"] as string),
            posX = Util.ParseSavedFloat(data["posX"] as string),
            posY = Util.ParseSavedFloat(data["posY"] as string)
        };
    }
}
