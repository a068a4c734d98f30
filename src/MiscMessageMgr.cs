/*
 * Looks up a localized misc message by id. Once the localization manager reports loaded, it reads
 * from the game config; before that it falls back to the pre-config localization table.
 */
using UnityEngine;

public class MiscMessageMgr
{
    public MiscMessageMgr()
    {
    }

    public string GetWithLoc(string id)
    {
        if (LocMgr.instance.IsLoaded())
        {
            if (Main.gameConfig == null)
            {
                return null;
            }
            return Main.gameConfig.miscMessages[id].GetText();
        }
        else
        {
            string localizedString;
            if (PreConfigLocMgr.instance.TryGetValue(id, out localizedString))
            {
                return localizedString;
            }
            else
            {
                DBG.Log("Trying to get misc message: " + id + " before it has been loaded. May need to add case to preConfigLocMgr.", DBG.LogSeverity.WARN, DBG.Category.Localization);
                // A missing pre-config entry is logged as a warning and yields null, as does a
                // loaded localization without a game config.
                return null;
            }
        }
    }
}
