/*
 * Holds one BonusBar per tag. Init registers a single Test bar with a reset of 60 and nine
 * thresholds, and Update and Get forward to that bar by tag.
 */
using JsonFx.Json;
using System.Collections.Generic;

public class BonusBarMgr {

    Dictionary<TagEnum, BonusBar> m_bonusBars;

    public BonusBarMgr() {
        this.m_bonusBars = new Dictionary<TagEnum, BonusBar>(TagEnumComparer.Instance);
    }

    public void Tick() {
    }

    public void Init() {
        BonusBar b = new BonusBar();
        b.Configure(TagEnum.Test, 60, new List<int>() { 2, 6, 10, 16, 24, 32, 64, 128, 256 });
        this.m_bonusBars[b.GetTagType()] = b;
    }

    public void Update(TagEnum type, int amount) {
        // The dictionary indexer throws KeyNotFoundException for a tag that has no registered bar.
        BonusBar b = this.m_bonusBars[type];
        b.Update(amount);
    }

    public BonusBar Get(TagEnum type) {
        return this.m_bonusBars[type];
    }
}
