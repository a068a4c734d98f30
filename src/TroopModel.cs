/*
 * Holds the level, nation and count for one troop type, and LoadObject fills these fields from a
 * dictionary with string keys.
 */
using System.Collections.Generic;

public class TroopModel 
{
	public int level;
	public TagEnum troopType;
	public int numTroops;
    public TagEnum nation = TagEnum.DEFAULT;

	public TroopModel (TagEnum type, int level, TagEnum nation, int numTroops)
	{
		troopType = type;
		this.level = level;
        this.nation = nation;
		this.numTroops = numTroops;
	}

    public TroopModel() {
        
    }

    /// <summary>
    /// Every key must be present, and level and numTroops must be boxed ints, or the lookups and
    /// casts throw.
    /// </summary>
    public void LoadObject(Dictionary<string, object> data) {
        this.nation = Tag.GetTagFromString(data["nation"] as string);
        this.level = (int) data["level"];
        this.troopType = Tag.GetTagFromString(data["troopType"] as string);
        this.numTroops = (int) data["numTroops"];
    }
}
