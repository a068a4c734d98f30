/*
 * Holds a short replay summary: names, trophy change, damage percent and stars, loaded from a
 * string-keyed map. The casts need boxed int values. Troop and resource dictionaries stay as
 * constructed, and GetSaveObject hands back this instance itself.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class ReplaySummary
{
    public string attackerName;

    public string defenderName;

    public Dictionary<string, int> troopsExpended;

    public Dictionary<TagEnum, int> resourceDelta;

    public int trophyDelta;

    public int percentDamage;

    public int starsWon;

    public ReplaySummary()
    {
        this.troopsExpended = new Dictionary<string, int>();
        this.resourceDelta = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
    }

    public void LoadObject(Dictionary<string, object> data)
    {
        this.attackerName = (data["attackerName"] as string);
        this.defenderName = (data["defenderName"] as string);
        this.trophyDelta = (int)data["trophyDelta"];
        this.percentDamage = (int)data["percentDamage"];
        this.starsWon = (int)data["starsWon"];
    }

    public object GetSaveObject()
    {
        return this;
    }
}
