/*
 * Gameplay helpers for one shared static class, grouped by purpose. Save data is signed with a
 * salted MD5 digest and checked against it later, and text is loaded from bundled resources or, on
 * mobile, from a local save file. Area effects turn a game position into world grid coordinates
 * and ask the world for units or static objects within a radius. Each effect applies to every
 * match and reports whether any were hit. Placement checks combine the playable bounds, grid-code
 * bits under a footprint and tag rules for overlapping buildings. Every list the world returns is
 * handed back with ReleaseLastList once it has been read or copied, so that order must be kept.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Pathfinding.Serialization.JsonFx;
using UnityEngine;
using GridCode = World.GridCode;

/// <summary>
/// 
/// This class is dedicated to holding functions that are essential (mostly) to gameplay.
/// They will be general to all games and should hold on to as few data objects as needed.
/// </summary>
public static partial class Util
{	
	/***** File Validation *****/
	public static bool CheckHashForFile(string fileData, string hash, int seed) {
		// Undoes the XOR done in GetHashForFile: the caller passes the stored seedhash, and XOR
		// with the same constant on the low 32 bits gives back the original random seed. The
		// string is then rebuilt in the same order, original seed, data, seedhash, so it matches
		// what was hashed.
		int converedSeed = (int)(seed ^ 3031741620);
		StringBuilder m_stb = new StringBuilder();		
		m_stb.Append(converedSeed.ToString());
		m_stb.Append(fileData);
		m_stb.Append(seed.ToString());
		byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(m_stb.ToString());
		// The MD5 instance belongs to Main, so Main must exist before any hash is computed or
		// checked.
		byte[] hashBytes = Main.GetInstance().m_md5.ComputeHash(inputBytes);
		
		StringBuilder m_sb = new StringBuilder();
		// Each byte is written as a decimal number with no padding or separator, so the digest
		// string is 16 to 48 digits long and is only ever compared as a whole.
		foreach (byte b in hashBytes) {
			m_sb.Append(b.ToString());
		}
		string hashTotal = m_sb.ToString();
		
		// Exact ordinal string match, so any change to the data, the seed or the digit formatting
		// gives false.
		if(hashTotal.Equals(hash)) {
			return true;
		}
		else{
			return false;
		}
	}

	public static void GetHashForFile(string fileData, out string hash, out int seedhash) {
		// The upper bound of the integer Random.Range is exclusive, so the seed falls between
		// 1234567 and 1234567889.
		int seed = UnityEngine.Random.Range(1234567, 1234567890);
		// Only seedhash leaves this method. CheckHashForFile XORs it again to get back the seed
		// used as the first salt.
		seedhash = (int)(seed ^ 3031741620);
		StringBuilder m_stb = new StringBuilder();		
		// The salts are ordered as seed, data, seedhash; CheckHashForFile must build the same
		// order.
		m_stb.Append(seed.ToString());
		m_stb.Append(fileData);
		m_stb.Append(seedhash.ToString());
		byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(m_stb.ToString());
		byte[] hashBytes = Main.GetInstance().m_md5.ComputeHash(inputBytes);
		
		StringBuilder m_sb = new StringBuilder();
		foreach (byte b in hashBytes) {
			m_sb.Append(b.ToString());
		}
		hash = m_sb.ToString();
	}
	/***** File Validation *****/
	
	public static string loadFromFile (string fileName)
	{
		// Bundled Resources take priority. A resource name that exists always wins over a save
		// file of the same name.
		TextAsset text = Resources.Load(fileName, typeof(TextAsset)) as TextAsset;
		if(text != null) {
			return text.text;
		} else if(Util.IsMobileDevice()) {
			string filename = fileName + ".txt";
			string filePath = IOUtil.GetLocalFilePath(filename, "Saves");
			string fileData = IOUtil.ReadTextFile(filePath);
			return fileData;
		} else {
			return string.Empty;
		}
	}

	/// <summary>
	/// The second argument false makes callers get a compiler warning, not an error.
	/// </summary>
	[System.Obsolete("DO NOT USE. This should never called. If it was called unintentional that would be very bad",false)]
	public static void saveToFile (string data, string fileName)
	{
		StreamWriter sw;
		string filename = fileName + ".txt";
		
		string filePath = string.Empty;
		
		// A relative path, so it resolves against the process working directory.
		filePath = "Assets/Resources/" + filename;
		
		DBG.Log("Writing save to "+filePath,DBG.LogSeverity.INFO,DBG.Category.Player);
		
		// StreamWriter creates the file or overwrites an existing one.
		sw = new StreamWriter(filePath);
		sw.Write(data);
		sw.Close();
	}
	
	/// <summary>
	/// Aura variants act on the one target passed in, with no radius, tag or attackability check.
	/// </summary>
	public static void DoAuraHeal(float amount, EntityController target)
	{
		target.UpdateHealth(amount);
	}

	public static void DoAoeHeal(float amount, float radius, Vector3 targetLocation)
	{
		// The radius is truncated to an int for the world query, so a radius of 2.9 searches 2
		// cells.
		Vector3 worldCoordinates = GetWorldCoordinatesOfPosition(targetLocation);
		List<EntityController> hits = m_world.GetUnitsInAreaOfType((int)worldCoordinates.x, (int)worldCoordinates.y, (int)radius, TagEnum.player_troop);

		foreach (EntityController hit in hits)
		{
			// Units that cannot be attacked are also left unhealed.
			if (hit.CanBeAttacked(null))
			{
				hit.UpdateHealth(amount);
			}
		}
		// Must follow the loop, because hits is the world's own list and is only valid until
		// released.
		m_world.ReleaseLastList();
	}

	public static void DoAuraInvulnerable(EntityController target, double duration)
	{
		target.SetInvulnerable(true, duration);
	}

    /// <summary>
    /// Searches player troops in the radius, and troopType narrows them further unless it is
    /// TagEnum.NULL. The same pattern is used by the protection, empower and quick-march area
    /// effects.
    /// </summary>
    public static bool DoAoeInvulnerable(float radius, Vector3 targetLocation, TagEnum troopType, double duration)
    {
		bool hitSomething = false;
        Vector3 worldCoordinates = GetWorldCoordinatesOfPosition(targetLocation);
        List<EntityController> hits = m_world.GetUnitsInAreaOfType((int)worldCoordinates.x, (int)worldCoordinates.y, (int)radius, TagEnum.player_troop);

        foreach (EntityController hit in hits)
        {
            // TagEnum.NULL means every player troop in range is affected.
            if (troopType != TagEnum.NULL)
            {
                if (hit.GetTagComponent().HasTag(troopType))
                {
                    hit.SetInvulnerable(true, duration);
					hitSomething = true;
                }
            }
            else
            {
                hit.SetInvulnerable(true, duration);
				hitSomething = true;
            }
        }
		m_world.ReleaseLastList();
		// True if at least one troop received the effect, so a caller can tell a cast that hit
		// nothing.
		return hitSomething;
    }

	public static bool DoAoeProtection(float radius, Vector3 targetLocation, TagEnum troopType, double duration, float protection)
    {
		bool hitSomething = false;
        Vector3 worldCoordinates = GetWorldCoordinatesOfPosition(targetLocation);
        List<EntityController> hits = m_world.GetUnitsInAreaOfType((int)worldCoordinates.x, (int)worldCoordinates.y, (int)radius, TagEnum.player_troop);

        foreach (EntityController hit in hits)
        {
            if (troopType != TagEnum.NULL)
            {
                if (hit.GetTagComponent().HasTag(troopType))
                {
                    hit.StartProtection(duration, protection);
					hitSomething = true;
                }
            }
            else
            {
                hit.StartProtection(duration, protection);
				hitSomething = true;
            }
        }
		m_world.ReleaseLastList();
		return hitSomething;
    }

	public static void DoAuraEmpower(EntityController target, double duration, float attackSpeedBonus, float damageBonus)
	{
		target.SetBerserk(true, duration, damageBonus, attackSpeedBonus);
	}

    public static bool DoAoeEmpower(float radius, Vector3 targetLocation, TagEnum troopType, double duration, float attackSpeedBonus, float damageBonus)
    {
		bool hitSomething = false;
        Vector3 worldCoordinates = GetWorldCoordinatesOfPosition(targetLocation);
        List<EntityController> hits = m_world.GetUnitsInAreaOfType((int)worldCoordinates.x, (int)worldCoordinates.y, (int)radius, TagEnum.player_troop);

        foreach (EntityController hit in hits)
        {
            if (troopType != TagEnum.NULL)
            {
                if (hit.GetTagComponent().HasTag(troopType))
                {
					// SetBerserk takes the damage bonus before the attack-speed bonus, the reverse
					// of this method's parameter order.
					hit.SetBerserk(true, duration, damageBonus, attackSpeedBonus);
					hitSomething = true;
                }
            }
            else
            {
				hit.SetBerserk(true, duration, damageBonus, attackSpeedBonus);
				hitSomething = true;
            }
        }
		m_world.ReleaseLastList();
		return hitSomething;
    }

	/// <summary>
	/// Converts at most amount enemy defenders in the radius. Cavalry go first, and each converted
	/// unit loses a share of its max health before it is pulled out of combat.
	/// </summary>
	public static bool DoAoeConvert(float radius, Vector3 targetLocation, TagEnum troopType, int amount, float convertReduction)
    {
		bool hitSomething = false;
        Vector3 worldCoordinates = GetWorldCoordinatesOfPosition(targetLocation);
		// Unlike the other area effects, the query uses troopType itself rather than player_troop.
		List<EntityController> hits = m_world.GetUnitsInAreaOfType((int)worldCoordinates.x, (int)worldCoordinates.y, (int)radius, troopType);

		List<EntityController> sortedHits = new List<EntityController>();
		List<EntityController> convertedHits = new List<EntityController>();
		foreach(EntityController entity in hits) {
			// Only defenders whose troop type is not a general are candidates.
			if(entity.HasTag(TagEnum.defender) && TroopConfig.GetType(entity.entityId) != TagEnum.general) {
				if(entity.entityId == TagEnum.defender_cavalry) {
					// Inserting at the front makes cavalry convert before other defenders. Among
					// cavalry, the order is reversed from the query.
					sortedHits.Insert(0,entity);
				} else {
					sortedHits.Add(entity);
				}
			}
		}
		
		// sortedHits is a separate list, so the world's list can be released before conversion
		// starts.
		m_world.ReleaseLastList();
		int converted = 0;
		foreach(EntityController hit in sortedHits) {
			hit.DoConvert(convertReduction);
			// Health loss scales with max health: max 200 and reduction 0.25 gives a change of
			// -50.
			hit.UpdateHealth(-(hit.GetMaxHealth() * convertReduction));
			convertedHits.Add(hit);
			hitSomething = true;
			converted++;
			// The count is checked after converting, so amount 0 or less still converts the first
			// candidate.
			if(converted >= amount) {
				break;
			}
		}
		
		// Runs after all conversions, so each unit's targets and attackers are reset only once
		// every chosen unit has changed sides.
		foreach(EntityController hit in convertedHits) {			
			hit.ClearNextTarget();
			hit.ClearTarget();
			hit.RetargetAttackers();
			// The battle manager records a converted defender the same way as a killed one.
			Main.GetInstance().battleMgr.RecordDefenderDeath(hit);
			
			World localWorld = Main.GetInstance().GetWorld();
			int xPos = 0, yPos = 0;
			Vector3 position = hit.isobody.position;
			xPos = localWorld.GamePosToWorldPosX(position);
			yPos = localWorld.GamePosToWorldPosY(position);
				
			// Removing and re-adding at the cell of its current position re-registers the unit in
			// the world grid.
			localWorld.RemoveUnit(xPos, yPos, hit);
			localWorld.AddUnit(xPos, yPos, hit);
		}
		return hitSomething;
    }
	
	public static void DoAuraQuickMarch(EntityController target, double duration, float speedBonus)
	{
		target.StartQuickMarch(duration, speedBonus);
	}
	
	public static bool DoAoeQuickMarch(float radius, Vector3 targetLocation, TagEnum troopType, double duration, float speedBonus)
	{
		bool hitSomething = false;
        Vector3 worldCoordinates = GetWorldCoordinatesOfPosition(targetLocation);
        List<EntityController> hits = m_world.GetUnitsInAreaOfType((int)worldCoordinates.x, (int)worldCoordinates.y, (int)radius, TagEnum.player_troop);

        foreach (EntityController hit in hits)
        {
            if (troopType != TagEnum.NULL)
            {
                if (hit.GetTagComponent().HasTag(troopType))
                {
                    hit.StartQuickMarch(duration, speedBonus);
					hitSomething = true;
                }
            }
            else
            {
                hit.StartQuickMarch(duration, speedBonus);
				hitSomething = true;
            }
        }
		m_world.ReleaseLastList();
		return hitSomething;
	}
	
	/// <summary>
	/// Every static object of buildType in the radius is locked down, with no attackability or
	/// extra tag filter.
	/// </summary>
	public static bool DoAoeLockdown(float radius, Vector3 targetLocation, TagEnum buildType, double duration)
	{
		bool hitSomething = false;
		Vector3 worldCoordinates = GetWorldCoordinatesOfPosition(targetLocation);
		List<EntityController> hits = m_world.GetStaticObjectsInAreaofType((int)worldCoordinates.x, (int)worldCoordinates.y, (int)radius, buildType );
		foreach (EntityController hit in hits)
		{
			hit.SetLockdown(true, duration);
			hitSomething = true;
		}
		m_world.ReleaseLastList();
		return hitSomething;
	}
	
    /// <summary>
    /// Sends player troops carrying troopTag that pass RangeCheck to rally at a location. Returns
    /// true only if at least one was sent.
    /// </summary>
    public static bool DoSetTroopsTarget(Vector3 targetLocation, float range, TagEnum troopTag)
    {
        IList<EntityController> attackers = Main.GetInstance().tagQuery.Get(troopTag);
        // No tagged units means nothing to rally. The range loop is skipped.
        if (attackers.Count < 1)
        {
            return false;
        }

        int hitCount = 0;
        List<EntityController> hits = new List<EntityController>();
        foreach (EntityController attacker in attackers)
        {
            if (RangeCheck(range, targetLocation, attacker))
            {
                // Units that carry troopTag but are not player troops are skipped.
                if (attacker.GetTagComponent().HasTag(TagEnum.player_troop))
                {
                    hits.Add(attacker);
                    hitCount++;
                }
            }
        }

        DoRallyToLocation(hits, targetLocation);

        return hitCount > 0;
    }

    private static void DoRallyToLocation(List<EntityController> hits, Vector3 targetLocation)
    {
        foreach (EntityController hit in hits)
        {
            hit.RallyToLocation(targetLocation);
        }
    }

    /// <summary>
    /// Same selection as the location overload, but range is measured by AttackerRangeCheck against
    /// the victim, and the rally is staggered over frames.
    /// </summary>
    public static bool DoSetTroopsTarget(EntityController victim, float range, TagEnum troopTag)
    {
        IList<EntityController> attackers = Main.GetInstance().tagQuery.Get(troopTag);
        if (attackers.Count < 1)
        {
            return false;
        }

        int hitCount = 0;
        List<EntityController> hits = new List<EntityController>();
        foreach (EntityController attacker in attackers)
        {
            if (AttackerRangeCheck(victim, attacker, range))
            {
                if (attacker.GetTagComponent().HasTag(TagEnum.player_troop))
                {
                    hits.Add(attacker);
                    hitCount++;
                }
            }
        }

        // The victim blips even when no troop was in range.
        victim.display.Blip();
        // The coroutine issues one rally per fixed update: three troops take three physics steps
        // to all be ordered.
        Main.GetInstance().battleCoroutines.StartCoroutine(DoRallyToTarget(hits, victim));

        return hitCount > 0;
    }

    private static IEnumerator DoRallyToTarget(List<EntityController> hits, EntityController target)
    {
        foreach (EntityController hit in hits)
        {
            // The empty callback means nothing happens when a rally completes.
            hit.RallyToTarget(target, () => {});
            yield return new WaitForFixedUpdate();
        }
    }

    /// <summary>
    /// Each unit with troopTag in range fires at the victim right away. Unlike DoSetTroopsTarget,
    /// there is no player_troop filter.
    /// </summary>
    public static bool DoVolleyTarget(EntityController victim, float range, TagEnum troopTag)
    {
        IList<EntityController> attackers = Main.GetInstance().tagQuery.Get(troopTag);
        if (attackers.Count < 1)
        {
            return false;
        }

        int hitCount = 0;
        foreach (EntityController attacker in attackers)
        {
            if (AttackerRangeCheck(victim, attacker, range))
            {
                attacker.ShootAtTarget(victim);
                hitCount++;
            }
        }

        victim.display.Blip();

        return hitCount > 0;
    }

	/// <summary>
	/// Sets the attack preference of rallyable player troops inside range of the location.
	/// </summary>
	public static bool DoSetTroopsPeference(Vector3 targetLocation, TagEnum pref, float range)
	{
		IList<EntityController> attackers = Main.GetInstance().tagQuery.Get(TagEnum.can_rally);
		if(attackers.Count<1)
		{
			return false;	
		}
		
		int hitCount = 0;
		foreach(EntityController attacker in attackers)
		{
			if(RangeCheck(range, targetLocation, attacker))
			{
				if(attacker.GetTagComponent().HasTag(TagEnum.player_troop))
				{
					attacker.AttackType(pref);
					hitCount++;
				}
			}
		}
		
		return hitCount > 0;
	}

	/// <summary>
	/// Damages everything in the radius except untargettable units and player troops. Moving units
	/// are hit in one pass and static objects in a second.
	/// </summary>
	public static void DoAoeDamage(float amount, float radius, Vector3 isoLocation, PlayerModel playerDoingDamage)
	{
		Vector3 worldCoordinates = GetWorldCoordinatesOfPosition(isoLocation);
		// TagEnum.NULL is passed as the type for both world queries.
		List<EntityController> hits = m_world.GetUnitsInAreaOfType((int)worldCoordinates.x, (int)worldCoordinates.y, (int)radius, TagEnum.NULL);

		foreach (EntityController hit in hits)
		{
			if (hit.CanBeAttacked(null))
			{
                bool untargettable = hit.GetTagComponent().HasTag(TagEnum.no_target);
				bool isTroop = hit.GetTagComponent().HasTag(TagEnum.player_troop);
				if (!untargettable && !isTroop)
				{
					hit.ApplyAttackDamage(amount, playerDoingDamage);
				}
			}
		}
		m_world.ReleaseLastList();

		// The first list is released before this second query, as each world list must be.
		hits = m_world.GetStaticObjectsInAreaofType((int)worldCoordinates.x, (int)worldCoordinates.y, (int)radius, TagEnum.NULL);

		foreach (EntityController hit in hits)
		{
			if (hit.CanBeAttacked(null))
			{
                bool untargettable = hit.GetTagComponent().HasTag(TagEnum.no_target);
				bool isTroop = hit.GetTagComponent().HasTag(TagEnum.player_troop);
				if (!untargettable && !isTroop)
				{
					hit.ApplyAttackDamage(amount, playerDoingDamage);
				}
			}
		}
		m_world.ReleaseLastList();
	}

	/// <summary>
	/// Picks one spawn area at random and returns a point on the edge of its base bounds. The
	/// ForBattle variants differ only in using the ForBattle random helpers.
	/// </summary>
	public static Vector3 GetRandomPointOnSpawnableAreaEdgeForBattle()
    {
        IList<EntityController> spawnableAreas = Main.GetInstance().tagQuery.Get(TagEnum.spawn_area);
        if (spawnableAreas.Count < 1)
        {
            Debug.Log("No spawnable areas found returning 0,0");
            return new Vector3(0, 0, 0);
        }
        // The index is drawn between 0 and the area count, and the chosen area's base bounds are
        // passed on.
        Bounds moveToCenter = spawnableAreas[RandomRangeForBattle(0, spawnableAreas.Count)].isobody.GetBaseBounds();
        return GetRandomOnBoundsEdgeForBattle(moveToCenter, false);
    }
	
	/// <summary>
	/// Same as the battle version, but it uses the general random helpers.
	/// </summary>
	public static Vector3 GetRandomPointOnSpawnableAreaEdge()
    {
        IList<EntityController> spawnableAreas = Main.GetInstance().tagQuery.Get(TagEnum.spawn_area);
        if (spawnableAreas.Count < 1)
        {
            Debug.Log("No spawnable areas found returning 0,0");
            return new Vector3(0, 0, 0);
        }
        Bounds moveToCenter = spawnableAreas[RandomRange(0, spawnableAreas.Count)].isobody.GetBaseBounds();
        return GetRandomOnBoundsEdge(moveToCenter, false);
    }
	
	/// <summary>
	/// Returns a point inside, rather than on the edge of, a random spawn area's base bounds.
	/// </summary>
	public static Vector3 GetRandomPointInSpawnableArea()
	{
		IList<EntityController> spawnableAreas = Main.GetInstance().tagQuery.Get(TagEnum.spawn_area);
		if(spawnableAreas.Count<1)
		{
			Debug.Log("No spawnable areas found returning 0,0");
			return new Vector3(0,0,0);	
		}
		
		Bounds rect = spawnableAreas[RandomRange(0, spawnableAreas.Count)].isobody.GetBaseBounds();
		return GetRandomInBounds(rect);
	}

    public static Vector3 GetRandomPointInSpawnableAreaForBattle()
    {
        IList<EntityController> spawnableAreas = Main.GetInstance().tagQuery.Get(TagEnum.spawn_area);
        if (spawnableAreas.Count < 1)
        {
            Debug.Log("No spawnable areas found returning 0,0");
            return new Vector3(0, 0, 0);
        }

        Bounds rect = spawnableAreas[RandomRangeForBattle(0, spawnableAreas.Count)].isobody.GetBaseBounds();
        return GetRandomInBoundsForBattle(rect);
    }
	
	
	/// <summary>
	/// With no expansion areas, falls back to a random point on the playable edge.
	/// </summary>
	public static Vector3 GetRandomPointInExpansionArea()
	{
		IList<EntityController> expansionArea = Main.GetInstance().tagQuery.Get(TagEnum.expansion);
		if(expansionArea.Count<1)
		{
			return GetRandomPointOnPlayableEdge();
		}
		
		Bounds rect = expansionArea[RandomRange(0, expansionArea.Count)].isobody.GetBaseBounds();
		return GetRandomInBounds(rect);
	}
	

    public static Vector3 GetRandomPointOnPlayableEdgeForBattle()
    {
        // Picks one of four edges of the square from -21 to 21 and an integer offset along it.
        int randomEdge = RandomRangeInclusiveForBattle(0, 3);
        int randomAmount = RandomRangeInclusiveForBattle(-21, 21);

        int xPlayableLeft = -21;
        int xPlayableRight = 21;
        int yPlayableUp = 21;
        int yPlayableDown = -21;

        switch (randomEdge)
        {
            default: return Vector3.zero;
            // Edges 0 and 1 fix x, and 2 and 3 fix y. Edge 2 with offset 7 gives (7, -21, 0). Any
            // other edge value returns the origin.
            case 0: return new Vector3(xPlayableLeft, (float)randomAmount, 0);
            case 1: return new Vector3(xPlayableRight, (float)randomAmount, 0);
            case 2: return new Vector3((float)randomAmount, yPlayableDown, 0);
            case 3: return new Vector3((float)randomAmount, yPlayableUp, 0);
        }
    }
	
	/// <summary>
	/// Same as the battle version, drawn from the general random helpers.
	/// </summary>
	public static Vector3 GetRandomPointOnPlayableEdge()
    {
        int randomEdge = RandomRangeInclusive(0, 3);
		int randomAmount = RandomRangeInclusive(-21, 21);

        int xPlayableLeft = -21;
        int xPlayableRight = 21;
        int yPlayableUp = 21;
        int yPlayableDown = -21;

        switch (randomEdge)
        {
            default: return Vector3.zero;
            case 0: return new Vector3(xPlayableLeft, (float)randomAmount, 0);
            case 1: return new Vector3(xPlayableRight, (float)randomAmount, 0);
            case 2: return new Vector3((float)randomAmount, yPlayableDown, 0);
            case 3: return new Vector3((float)randomAmount, yPlayableUp, 0);
        }
    }

    public static Vector3 GetRandomPointOnWorldEdge()
    {
        // A float offset on a square edge at ±20.5, half a unit inside the ±21 playable edge.
        float worldLeft = -20.5f;
        float worldRight = 20.5f;
        int randomEdge = RandomRangeInclusive(0, 3);
        float randomAmount = RandomFloatBetween(worldLeft, worldRight);
        switch (randomEdge)
        {
            default: return Vector3.zero;
            case 0: return new Vector3(worldLeft, randomAmount, 0);
            case 1: return new Vector3(worldRight, randomAmount, 0);
            // Cases 2 and 3 reuse the left and right limits as the bottom and top y values.
            case 2: return new Vector3(randomAmount, worldLeft, 0);
            case 3: return new Vector3(randomAmount, worldRight, 0);
        }
    }
	
    public static Vector3 GetRandomPointOnWorldEdgeForBattle()
    {
        float worldLeft = -20.5f;
        float worldRight = 20.5f;
		
        int randomEdge = RandomRangeInclusiveForBattle(0, 3);
        float randomAmount = RandomFloatBetweenForBattle(worldLeft, worldRight);
        switch (randomEdge)
        {
            default: return Vector3.zero;
            case 0: return new Vector3(worldLeft, randomAmount, 0);
            case 1: return new Vector3(worldRight, randomAmount, 0);
            case 2: return new Vector3(randomAmount, worldLeft, 0);
            case 3: return new Vector3(randomAmount, worldRight, 0);
        }
    }

	/// <summary>
	/// Snaps a dragged entity to the grid, recolours its footprint by whether placement is allowed
	/// there, and then tells its display a move has started.
	/// </summary>
	public static void DoDirectMove(EntityController thingToMove, Vector3 newPosition, HashSet<EntityController> expandedSelection=null)
	{
		// Snapping depends on footprint width. An odd rounded width goes through ClampV3, and any
		// other width is floored and offset by half a cell.
		if (Mathf.Round(thingToMove.isobody.box.x) % 2 == 1)
		{
			thingToMove.isobody.position = ClampV3(newPosition, 1);
		}
		else
		{
			// Floor plus 0.5 puts the position on a cell centre: (3.7, 2.2) becomes (3.5, 2.5).
			thingToMove.isobody.position = FloorV3(newPosition) + new Vector3(0.5f, 0.5f);
		}

		// expandedSelection is passed through so entities moving together do not block each other.
		bool placementAllowed = BuildingPlacementAllowed(thingToMove, expandedSelection);
		if (!placementAllowed)
		{
			thingToMove.display.SetFootprintColor(Color.red);
		}
		else
		{
			thingToMove.display.SetFootprintColor(Color.green);
		}

		thingToMove.display.OnMoveStart();
	}

	/// <summary>
	/// Checks whether a multidrop can be placed at place. The rules are like
	/// BuildingPlacementAllowed without the gate, wall and selection rules, and the overlap check
	/// looks only at builds in the cell of place.
	/// </summary>
	public static bool MultidropPlacementAllowed(EntityController multidrop, Vector3 place)
	{

		//cheaty check for instasnaptiles
		Tag tags = multidrop.GetTagComponent();
		if (tags != null && tags.HasTag(TagEnum.place_anywhere))
		{
			return true;
		}


		Vector3 size = multidrop.isobody.box;
		// Half the width less half a cell: a box of width 3 gives an xRadius of 1.
		float xRadius = size.x / 2f - 0.5f;
		Vector3 worldPosition = place;
		
		if (!IsInPlayableArea(xRadius, worldPosition))
		{
			return false;
		}

		// A STATIC_HP or DECORATION_COLLISION bit anywhere under the footprint rejects placement.
		int gridCode = Main.GetInstance().GetWorld().GetGridCodesUnderIsoBodyAtPosition(multidrop.isobody, place);
		bool bunkerPresent = (gridCode & (int)GridCode.STATIC_HP) > 0;
		bool decorationPresent = (gridCode & (int)GridCode.DECORATION_COLLISION) > 0;
		if (bunkerPresent || decorationPresent)
		{
			return false;
		}
		
		
		//check to see if there are any places where this building isnt allowed to exist
		//texture check would not handle all cases
						
		World world = Main.GetInstance().GetWorld();		
		List<EntityController> localBuildingsOfType = world.GetBuildsOfType(m_world.GamePosToWorldPosX(place), m_world.GamePosToWorldPosY(place), TagEnum.NULL);
		// The builds are copied into the shared static list because the world's list is released
		// next. BuildingPlacementAllowed reuses the same list.
		if (m_buildingsOfType == null)
		{
			m_buildingsOfType = new List<EntityController>();
		}
		
		m_buildingsOfType.Clear();
		m_buildingsOfType.AddRange(localBuildingsOfType);
		world.ReleaseLastList();
		
		foreach (EntityController controller in m_buildingsOfType)
		{
			if (multidrop == controller)
			{
				continue;
			}
			

			// Inactive objects never block placement.
			if (!controller.gameObject.activeSelf)
			{
				continue;
			}
			
			//check for mixing walls and roads
			Tag tag = controller.GetTagComponent();
			// A build with no Tag component, or one tagged expansion, skips the rules below and
			// rejects placement.
			if (tag != null)
			{
				//mixing wall and roads
				if (!tag.HasTag(TagEnum.expansion))
				{
					
					//ignore things that wont block movement
					bool ignore = tag.HasTag(TagEnum.path_blocker) ;
					// Despite its name, ignore is true for path blockers, and only path blockers
					// go on to the wall and road check. Any other build is passed over.
					if (!ignore)
					{
						continue;
					}
					
					if (tags != null)
					{
						// One of the pair must be a wall and the other a road for the surrounding
						// check to run.
						bool wallAndRoadMix = (tag.HasTag(TagEnum.wall) && tags.HasTag(TagEnum.road) || (tag.HasTag(TagEnum.road)) && (tags.HasTag(TagEnum.wall)));
						if (wallAndRoadMix)
						{
							List<EntityController> buildsOnRoad = m_world.GetSurroundingBuildsOfType(place, TagEnum.NULL);
							m_world.ReleaseLastList();
							foreach (EntityController buildOnRoad in buildsOnRoad)
							{
								bool hasRoad = false;
								bool hasWall = false;
								if(buildOnRoad.GetTagComponent().HasTag(TagEnum.wall))
									hasWall = true;
								if(buildOnRoad.GetTagComponent().HasTag(TagEnum.road))
									hasRoad = true;
								// A single surrounding build tagged both wall and road rejects
								// placement. Otherwise the overlap is allowed.
								if(hasRoad && hasWall)
									return false;
							}
							continue;
						}
						
					}
				}
			}
			// Any overlapping build that reaches here, including a path blocker when multidrop has
			// no Tag component, rejects placement.
			return false;	
		}
				
		return true;
	}


	/// <summary>
	/// Checks one grid square at a game position: both corners must be valid cells, with no
	/// static-HP or decoration bits and an open square.
	/// </summary>
	public static bool IsPlacementAllowed(Vector3 loc)
	{
		Vector3 xyz = GetWorldCoordinatesOfPosition(loc);
		// Ceil of ±0.5 around the world coordinate spans two cells per axis. World (4, 7) checks
		// the rectangle from (4, 7) to (5, 8).
		int x1 = Mathf.CeilToInt(xyz.x - 0.5f);
		int y1 = Mathf.CeilToInt(xyz.y - 0.5f);
		int x2 = Mathf.CeilToInt(xyz.x + 0.5f);
		int y2 = Mathf.CeilToInt(xyz.y + 0.5f);
		if (!Main.GetInstance().GetWorld().IsValid(x1, y1) || !Main.GetInstance().GetWorld().IsValid(x2, y2))
		{
			return false;
		}
		
		int gridCode = Main.GetInstance().GetWorld().GetGridCodesInArea(x1, y1, x2, y2);
		bool bunkerPresent = (gridCode & (int)GridCode.STATIC_HP) > 0;
		bool decorationPresent = (gridCode & (int)GridCode.DECORATION_COLLISION) > 0;
		// IsCompletelyOpenGridSquare takes the game position, not the converted coordinates.
		bool placementAllowed = IsCompletelyOpenGridSquare(loc);
		bool isStaticObjx = !bunkerPresent;
		return isStaticObjx && placementAllowed && !decorationPresent;
	}
	
	/// <summary>
	/// Forces a display refresh on builds with the given tag in the four cells beside position.
	/// </summary>
	public static void ForceUpdateAdjacentDisplays( Vector3 position, TagEnum tag)
	{
		List<EntityController> adjacentLeft = GetBuildsByTagByLocation( tag, position + new Vector3(-1, 0, 0));
		foreach( EntityController entity in adjacentLeft ){
			entity.ForcedUpdateDisplay();
		}
		
		List<EntityController> adjacentRight = GetBuildsByTagByLocation(  tag, position + new Vector3(1, 0, 0));
		foreach( EntityController entity in adjacentRight ){
			entity.ForcedUpdateDisplay();
		}
		
		// Up is y - 1 and down is y + 1 in this coordinate space.
		List<EntityController> adjacentUp = GetBuildsByTagByLocation(  tag, position + new Vector3(0, -1, 0));
		foreach( EntityController entity in adjacentUp ){
			entity.ForcedUpdateDisplay();
		}
		
		List<EntityController> adjacentDown = GetBuildsByTagByLocation( tag, position + new Vector3(0, 1, 0));
		foreach( EntityController entity in adjacentDown ){
			entity.ForcedUpdateDisplay();
		}
		
	}
	
	
	/// <summary>
	/// Finds the world grid coordinates
	/// It will round down the position you give it to find these coordinates.
	/// the idea here is that exactly 0.0 position == 0,0 WORLD space rather than -1,-1 or something
	/// </summary>
	/// <returns>
	/// The world coordinates for the grid position. z value is always 0.
	/// </returns>
	/// <param name='entity'>
	/// Entity that you want the world coordinates of
	/// </param>
	public static Vector3 GetWorldCoordinatesOfEntity(EntityController entity)
	{
		return GetWorldCoordinatesOfPosition(entity.isobody.position);
	}
	
	public static Vector3 GetWorldCoordinatesOfPosition(Vector3 position)
	{
		// Uses the static m_world, and z is always 0.
		return new Vector3(m_world.GamePosToWorldPosX(position), m_world.GamePosToWorldPosY(position), 0);
	}
	

	/// <summary>
	/// For callers that only need the yes or no answer. The road, wall and gate flags are
	/// discarded.
	/// </summary>
	public static bool BuildingPlacementAllowed(EntityController building, HashSet<EntityController> expandedSelection=null)
	{
		bool roadHere;
		bool wallHere;
		bool gateHere;
		return BuildingPlacementAllowed(building, out roadHere, out wallHere, out gateHere, expandedSelection);
	}
	
	
	/// <summary>
	/// Checks, in order: place_anywhere, playable bounds, blocking grid bits, gate or wall rules,
	/// then every overlapping build. The first failing check returns false.
	/// </summary>
	public static bool BuildingPlacementAllowed(EntityController building, out bool roadHere, out bool wallHere, out bool gateHere, HashSet<EntityController> expandedSelection=null)
	{
		// The flags are cleared first so that every return path leaves them defined.
		roadHere = false;
		wallHere = false;
		gateHere = false;
		
		Tag tags = building.GetTagComponent();
		if (tags != null && tags.HasTag(TagEnum.place_anywhere))
		{
			return true;
		}
		
		Vector3 size = building.isobody.box;
		// The playable-area check uses the base centre with half the width less half a cell: width
		// 4 gives 1.5.
		float xRadius = size.x / 2f - 0.5f;
		Vector3 worldPosition = building.isobody.GetBaseCenter();
		
		if (!IsInPlayableArea(xRadius, worldPosition))
		{
			return false;
		}
		
		// Grid codes are read under the entity's own current footprint, so the entity must already
		// be positioned, as DoDirectMove does before calling.
		int gridCode = Main.GetInstance().GetWorld().GetGridCodesUnderEntityController(building);
		bool bunkerPresent = (gridCode & (int)GridCode.STATIC_HP) > 0;
		bool decorationPresent = (gridCode & (int)GridCode.DECORATION_COLLISION) > 0;
		if (bunkerPresent || decorationPresent)
		{
			return false;
		}
		

		if (tags != null)
		{
			// Gates must pass the entity's own gate check and must have no other gate nearby
			// unless that gate is part of the same moving selection.
			if (tags.HasTag(TagEnum.gate_base))
			{	//its a gate
				if (!building.IsGatePlacementAllowed())
				{
					return false;
				}
				
				//getting near other gates already count and thus is not allowed
				
				List<EntityController> gates = m_world.GetSurroundingBuildsOfType(building.isobody.position, TagEnum.gate_base);
				foreach (EntityController gate in gates)
				{
					if (gate != building)
					{
						if (expandedSelection == null || !expandedSelection.Contains(gate))
						{
							// The list is released on this early return as well as after the loop.
							m_world.ReleaseLastList();
							return false;
						}
					}
				}
				m_world.ReleaseLastList();
			}
			else if (tags.HasTag(TagEnum.wall))
			{
				// Walls only add their own placement check. Other buildings skip straight to the
				// overlap rules.
				if (!building.IsWallPlacementAllowed())
				{
					return false;
				}
			}

		}
						
		// Builds overlapping the footprint, including the building itself, which the loop skips.
		List<EntityController> localBuildingsOfType = m_world.GetBuildsInEntityOfType(building, TagEnum.NULL);
		if (m_buildingsOfType == null)
		{
			m_buildingsOfType = new List<EntityController>();
		}
		
		m_buildingsOfType.Clear();
		m_buildingsOfType.AddRange(localBuildingsOfType);
		m_world.ReleaseLastList();

		foreach (EntityController controller in m_buildingsOfType)
		{
			if (building == controller)
			{
				continue;
			}
			

			if (!controller.gameObject.activeSelf)
			{
				continue;
			}
			
			
			// Builds moving in the same selection do not block each other.
			if (expandedSelection != null && expandedSelection.Contains(controller))
			{
				continue;
			}

			//check for mixing walls and roads
			Tag tag = controller.GetTagComponent();
			if (tag != null)
			{
				//mixing wall and roads
				if (!tag.HasTag(TagEnum.expansion))
				{
					
					//ignore things that wont block movement
					bool ignore = tag.HasTag(TagEnum.path_blocker) ;
					// Builds that are not path blockers are passed over. Expansion builds go
					// straight to the town hall rule.
					if (!ignore)
					{
						continue;
					}
					
					if (tags != null)
					{
						// The flags accumulate only over path blockers seen before the loop ends
						// or returns, so a rejection can leave them partly filled.
						roadHere |= tag.HasTag(TagEnum.road);
						gateHere |= tag.HasTag(TagEnum.gate_base);
						wallHere |= tag.HasTag(TagEnum.wall);
						
						// A gate and a road may share cells in either direction, whether a gate
						// goes onto a road or a road onto a gate.
						bool wallAndRoadMix = (tag.HasTag(TagEnum.gate_base) && tags.HasTag(TagEnum.road) && !tag.HasTag(TagEnum.road) || (tag.HasTag(TagEnum.road) && tags.HasTag(TagEnum.gate_base)));
						if (wallAndRoadMix)
						{
							continue;
							
						}
						// Buildings tagged place_on_road may overlap roads, and those tagged
						// place_on_trap may overlap traps.
						if (tag.HasTag(TagEnum.road) && tags.HasTag(TagEnum.place_on_road))
						{
							continue;
							
						}
						if( tag.HasTag(TagEnum.trap) && tags.HasTag(TagEnum.place_on_trap))
						{
							continue;
						}
					}
				}
				
				// While no town hall exists, a town hall may overlap anything that is not a
				// building, a gatherable or an expansion.
				if(building.entityId == TagEnum.town_hall && Main.GetInstance().tagQuery.Get(TagEnum.town_hall).Count == 0 && !tag.HasTag(TagEnum.building) && !tag.HasTag(TagEnum.gatherable) && !tag.HasTag(TagEnum.expansion))
				{
					continue;
				}
			}
			
			// Every other overlap rejects placement.
			return false;	
		}
				
		return true;
	}
	
	/// <summary>
	/// A null node or missing attribute gives defaultValue. A value present but not numeric,
	/// including an empty one, makes Convert.ToInt32 throw.
	/// </summary>
	public static int XmlInt(XmlNode node, string attr, int defaultValue) {
		if(node == null) {
			return defaultValue;
		}
        XmlAttribute attribute = node.Attributes[attr];
        if (attribute == null)
        {
            return defaultValue;
        }
        // Convert.ToInt32 parses with the current culture.
        return Convert.ToInt32(attribute.Value);
	}

    public static int XmlInt(XmlNode node, string attr)
    {
        return XmlInt(node, attr, 0);
    }
	
	public static string XmlString(XmlNode node, string attr)
	{
		return XmlString(node, attr, string.Empty);
	}
	
	/// <summary>
	/// Unlike XmlInt, node must not be null. Both a missing and an empty attribute give the
	/// default.
	/// </summary>
	public static string XmlString(XmlNode node, string attr, string defaultString)
	{
        XmlAttribute attribute = node.Attributes[attr];
        if (attribute == null || string.IsNullOrEmpty(attribute.Value))
        {
            return defaultString;
        }
		return attribute.Value;
	}
	
	public static bool XmlBool(XmlNode node, string attr)
	{
		return XmlBool(node, attr, false);
	}
	
	public static bool XmlBool(XmlNode node, string attr, bool defaultValue)
	{
        XmlAttribute attribute = node.Attributes[attr];
        if (attribute == null)
        {
            return defaultValue;
        }
        bool returnValue = defaultValue;
        
        string str = Convert.ToString(attribute.Value);
        // Only the exact lowercase strings "true", "false", "1" and "0" are recognised. "True" or
        // "yes" fall back to defaultValue.
        if (str == "false")
        {
            return false;
        }
        else if (str == "true")
        {
            return true;
        }
        else if (str == "0")
        {
            return false;
        }
        else if (str == "1")
        {
            return true;
        }
		return returnValue;
	}

    public static float XmlFloat(XmlNode node, string attr)
    {
        return XmlFloat(node, attr, 0);
    }

    /// <summary>
    /// A missing attribute gives defaultValue. Parsing uses the invariant culture, so "1.5" reads
    /// the same on any device locale, and an empty or bad value throws.
    /// </summary>
    public static float XmlFloat(XmlNode node, string attr, float defaultValue)
    {
        XmlAttribute attribute = node.Attributes[attr];
        if (attribute == null)
        {
            return defaultValue;
        }
        return (float)Convert.ToDouble(attribute.Value, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// A missing attribute gives 0. There is no default parameter, and a bad value makes
    /// double.Parse throw.
    /// </summary>
    public static double XmlDouble(XmlNode node, string attr)
    {
        XmlAttribute attribute = node.Attributes[attr];
        if (attribute == null)
        {
            return 0;
        }
        return double.Parse(attribute.Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Saved floats are written with the invariant culture; values that older saves wrote in the
    /// device's culture are still read.
    /// </summary>
    public static float ParseSavedFloat(string s)
    {
        float value;
        // The invariant parse is tried first, so "1.5" always means one and a half. A value like
        // "1,5" fails here and is read by the current culture, giving 1.5 under a comma-decimal
        // locale.
        if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return value;
        // If both parses fail, float.Parse throws.
        return float.Parse(s);
    }

    /// <summary>
    /// Saved doubles (timestamps in seconds) are written with the invariant culture; values that
    /// older saves wrote in the device's culture are still read.
    /// </summary>
    public static double ParseSavedDouble(string s)
    {
        double value;
        // Same fallback as ParseSavedFloat, for doubles.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return value;
        return double.Parse(s);
    }
	
	/// <summary>
	/// Unlike XmlTagEnumNoEdit, node is not checked for null.
	/// </summary>
	public static TagEnum XmlStatEnum(XmlNode node, string attr)
	{        
        XmlAttribute attribute = (node.Attributes[attr]);
        if (attribute == null)
        {
            return TagEnum.NULL;
        }
        return Tag.GetTagFromString(attribute.Value);
	}
	
	public static TagEnum XmlTagEnumNoEdit(XmlNode node, string attr)
	{
		if(node==null) {
			return TagEnum.NULL;
		}
        XmlAttribute attribute = node.Attributes[attr];
        if (attribute == null)
        {
            return TagEnum.NULL;
        }
        return Tag.GetTagFromString(attribute.Value);
	}

	/// <summary>
	/// Whenever the two-argument lookup gives TagEnum.NULL, defaultTag is returned instead.
	/// </summary>
	public static TagEnum XmlTagEnum(XmlNode node, string attr, TagEnum defaultTag)
	{
		TagEnum outValue = XmlTagEnum(node, attr);
		if (outValue == TagEnum.NULL) { return defaultTag; }
		return outValue;
	}
}
