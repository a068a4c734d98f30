/*
 * Checks that a replayed battle moves troops and defenders the same way as the first run. Each
 * Tick sums the position hash codes of every player troop and defender at the current fixed-update
 * count. Frames at or past the highest count seen so far are recorded; earlier frames are compared
 * with that record. A mismatch logs a severe message once, prints each entity whose position
 * differs, and pauses via Debug.Break.
 */
using System.Collections.Generic;
using UnityEngine;

public class ReplayTester
{
    /// <summary>
    /// Number of mismatches so far; only the first one logs a severe message.
    /// </summary>
    private int m_count;

    private int m_maxRecordedFixedUpdateCount;

    private Dictionary<int, int> m_troopPositionHashes;

    private Dictionary<int, List<Vector3>> m_troopPositions;

    private Dictionary<int, int> m_attackeLimiterTest;

    public ReplayTester()
    {
        this.m_troopPositionHashes = new Dictionary<int, int>();
        this.m_troopPositions = new Dictionary<int, List<Vector3>>();
        this.m_attackeLimiterTest = new Dictionary<int, int>();
        this.m_maxRecordedFixedUpdateCount = 0;
    }

    public void Tick()
    {
        int fixedUpdateCount = Main.GetInstance().GetFixedUpdateCount();
        List<EntityController> entities = new List<EntityController>();
        entities.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.player_troop));
        entities.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.defender));
        int troopHash = 0;
        List<Vector3> positions = new List<Vector3>();
        foreach (EntityController entity in entities)
        {
            troopHash += entity.isobody.position.GetHashCode();
            positions.Add(entity.isobody.position);
        }
        // Recording branch. An equal count overwrites the entry, so a repeated count keeps the
        // latest values.
        if (fixedUpdateCount >= this.m_maxRecordedFixedUpdateCount)
        {
            this.m_maxRecordedFixedUpdateCount = fixedUpdateCount;
            this.m_troopPositionHashes[fixedUpdateCount] = troopHash;
            this.m_troopPositions[fixedUpdateCount] = positions;
            this.m_attackeLimiterTest[fixedUpdateCount] = AttackLimiter.GetTestInt();
            return;
        }
        // Because of the short-circuit, m_count++ runs only when the limiter values differ, so a
        // matching frame does not use up the single log.
        if (this.m_attackeLimiterTest[fixedUpdateCount] != AttackLimiter.GetTestInt() && this.m_count++ == 0)
        {
            DBG.Log("Attack limiter Mismatch at frame " + fixedUpdateCount, DBG.LogSeverity.SEVERE);
        }
        if (this.m_troopPositionHashes[fixedUpdateCount] != troopHash)
        {
            if (this.m_count++ == 0)
            {
                DBG.Log("Replay hash mismatch at frame " + fixedUpdateCount, DBG.LogSeverity.SEVERE);
            }
            // Pairs the current entities with the recorded positions by list index. Any nonzero
            // distance is printed.
            int index = 0;
            foreach (EntityController entity in entities)
            {
                Vector3 oldPosition = this.m_troopPositions[fixedUpdateCount][index];
                Vector3 position = entity.isobody.position;
                float distance = Vector3.Distance(oldPosition, position);
                if (distance != 0f)
                {
                    Debug.Log(string.Concat(new object[]
                    {
                        "frame: ",
                        Main.GetInstance().GetFixedUpdateCount(),
                        " id: ",
                        Util.RegisterObjectReferenceForDebug(entity),
                        " : ",
                        entity.entityId.ToString(),
                        " old: ",
                        oldPosition.ToString(),
                        " cur: ",
                        position.ToString(),
                        " dist: ",
                        distance.ToString()
                    }));
                }
                index++;
            }
            Debug.Break();
        }
    }
}
