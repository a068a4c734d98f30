/*
 * Looks up a flavor text by id in the game config and returns its text.
 */
using UnityEngine;
using StableModelBindings;

public class FlavorTextMgr
{
    public string GetWithLoc(string id)
    {
       return Main.gameConfig.flavorTexts[id].GetText();
    }
}
