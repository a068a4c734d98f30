/*
 * Shared static helpers for a tile-based isometric game, kept in a partial Util class that also
 * relies on the world grid (m_world), two random generators and some resource caches. Some helpers
 * read typed values from XML attributes and score requirement nodes against the player's stats.
 * Others test grid positions for building placement, spell casting and troop drops. There are also
 * direction and range maths, a step-by-step line walk, random points in or on bounds, and tools to
 * show, hide, recolour, load and pool sprites and effects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using UnityEngine;
using Holoville.HOTween;
using Holoville.HOTween.Core;

public static partial class Util
{
	/// <summary>
	/// Reads an attribute as a tag and removes every "MAX_" in the text before the lookup, so
	/// "MAX_GOLD" and "GOLD" give the same tag. A missing attribute gives TagEnum.NULL.
	/// </summary>
	public static TagEnum XmlTagEnum(XmlNode node, string attr)
	{
		XmlAttribute attribute = node.Attributes[attr];
		if (attribute == null)
		{
			return TagEnum.NULL;
		}
		if (attribute.Value.Contains("MAX_"))
		{
			return Tag.GetTagFromString(attribute.Value.Replace("MAX_", string.Empty));
		}
		return Tag.GetTagFromString(attribute.Value);
	}

	/// <summary>
	/// A missing attribute gives the zero-tick DateTime. A present one goes through DateTime.Parse,
	/// so text that can't be parsed throws instead of falling back.
	/// </summary>
	public static DateTime XmlDateTime(XmlNode node, string attr)
	{
		XmlAttribute attribute = node.Attributes[attr];
		if (attribute == null)
		{
			return new DateTime(0L);
		}
		return DateTime.Parse(attribute.Value);
	}

	/// <summary>
	/// Only exact, case-sensitive English day names match. A missing attribute returns Sunday
	/// quietly; any other text logs an error first, then returns Sunday.
	/// </summary>
	public static DayOfWeek XmlDayOfWeek(XmlNode node, string attr)
	{
		XmlAttribute attribute = node.Attributes[attr];
		if (attribute == null)
		{
			return DayOfWeek.Sunday;
		}
		string value = attribute.Value;
		switch (value)
		{
			case "Sunday":
				return DayOfWeek.Sunday;
			case "Monday":
				return DayOfWeek.Monday;
			case "Tuesday":
				return DayOfWeek.Tuesday;
			case "Wednesday":
				return DayOfWeek.Wednesday;
			case "Thursday":
				return DayOfWeek.Thursday;
			case "Friday":
				return DayOfWeek.Friday;
			case "Saturday":
				return DayOfWeek.Saturday;
			default:
				DBG.Log("Failed to pick a proper day of week value", DBG.LogSeverity.ERROR);
				return DayOfWeek.Sunday;
		}
	}

	/// <summary>
	/// Tests whether a bonus object may stay where it is. The place_anywhere tag passes at once.
	/// Otherwise its footprint must lie inside the playable area, and no other active,
	/// non-expansion path_blocker may share its space, except for a wall and road pair.
	/// </summary>
	public static bool ExpansionBonusObjectPlacementAllowed(EntityController bonusObj)
	{
		Tag bonusTagComponent = bonusObj.GetTagComponent();
		if (bonusTagComponent != null && bonusTagComponent.HasTag(TagEnum.place_anywhere))
		{
			return true;
		}
		// Turns the box width into the grid radius that IsInPlayableArea expects: a 3-wide box
		// gives 3/2 - 0.5 = 1, so one cell on each side of the centre.
		float num = bonusObj.isobody.box.x / 2f - 0.5f;
		Vector3 position = bonusObj.isobody.position;
		if (!IsInPlayableArea(num, position))
		{
			return false;
		}
		// The world's list is copied into m_buildingsOfType before ReleaseLastList, so the loop
		// below works on this class's own copy and not on the list handed back to m_world.
		List<EntityController> buildsInEntityOfType = m_world.GetBuildsInEntityOfType(bonusObj);
		m_buildingsOfType.Clear();
		m_buildingsOfType.AddRange(buildsInEntityOfType);
		m_world.ReleaseLastList();
		// Any building that reaches the final return false blocks placement. All the continue
		// branches name the cases that are allowed to share the space.
		foreach (EntityController buildingType in m_buildingsOfType)
		{
			if (!(bonusObj == buildingType))
			{
				if (!buildingType.gameObject.activeSelf)
				{
					continue;
				}
				Tag tagComponent = buildingType.GetTagComponent();
				if (tagComponent.HasTag(TagEnum.expansion))
				{
					continue;
				}
				if (tagComponent != null)
				{
					bool isPlacementBlocker = tagComponent.HasTag(TagEnum.path_blocker);
					if (!isPlacementBlocker)
					{
						continue;
					}
					if (bonusTagComponent != null)
					{
						// A wall and a road may overlap in either order, so both pairings are
						// tested.
						bool isRoadAndWall = (tagComponent.HasTag(TagEnum.wall) && bonusTagComponent.HasTag(TagEnum.road)) ||
							(tagComponent.HasTag(TagEnum.road) && bonusTagComponent.HasTag(TagEnum.wall));
						if (isRoadAndWall)
						{
							continue;
						}
					}
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Clears the player model and then seeds the starting stats. The reset must come first, or
	/// SimAdd would add to old values.
	/// </summary>
	public static void InitPlayer()
	{
		PlayerModel pm = Main.GetInstance().pm;
		pm.PlayerModelReset();
		pm.SimAdd(TagEnum.GOLD, 500);
		pm.SimAdd(TagEnum.FOOD, 500);
		pm.SimAdd(TagEnum.GEMS, 200);
		pm.SimAdd(TagEnum.CAMPAIGN_VICTORIES, 0);
		pm.SimAdd(TagEnum.EXPANSIONS_PURCHASED, 0);
	}

	public static void CameraShake(float intensity, float decay)
	{
		// Needs a CameraShake component on the main camera's object.
		Camera.main.gameObject.GetComponent<CameraShake>().Shake(intensity, decay);
	}

	/// <summary>
	/// Maps a direction to one of the eight compass tags, which are turned 45 degrees to fit the
	/// isometric view: +y gives nw, +x gives ne, -y gives se and -x gives sw. The y thresholds are
	/// about cos 22.5, 45 and 67.5 degrees. Only the x sign picks the side. includeNS lets n (right
	/// side) and s (left side) appear, and includeEW does the same for e and w. For example, (1,1)
	/// normalises to y of about 0.7071, which is above 0.707, so it gives n with includeNS and nw
	/// without it.
	/// </summary>
	public static TagEnum GetDirectionFromV3(Vector3 dir, bool includeNS, bool includeEW)
	{
		Vector3 normDir = dir.normalized;
		if (normDir.x >= 0)
		{
			if (normDir.y > 0.92f)
			{
				return TagEnum.nw;
			}
			else if (normDir.y > 0.707f)
			{
				return includeNS ? TagEnum.n : TagEnum.nw;
			}
			else if (normDir.y > 0.38f)
			{
				return includeNS ? TagEnum.n : TagEnum.ne;
			}
			else if (normDir.y > 0.0f)
			{
				return TagEnum.ne;
			}
			else if (normDir.y > -0.38f)
			{
				return TagEnum.ne;
			}
			else if (normDir.y > -0.707f)
			{
				return includeEW ? TagEnum.e : TagEnum.ne;
			}
			else if (normDir.y > -0.92f)
			{
				return includeEW ? TagEnum.e : TagEnum.se;
			}
			else
			{
				return TagEnum.se;
			}
		}
		else
		{
			if (normDir.y > 0.92f)
			{
				return TagEnum.nw;
			}
			else if (normDir.y > 0.707f)
			{
				return includeEW ? TagEnum.w : TagEnum.nw;
			}
			else if (normDir.y > 0.38f)
			{
				return includeEW ? TagEnum.w : TagEnum.sw;
			}
			else if (normDir.y > 0.0f)
			{
				return TagEnum.sw;
			}
			else if (normDir.y > -0.38f)
			{
				return TagEnum.sw;
			}
			else if (normDir.y > -0.707f)
			{
				return includeNS ? TagEnum.s : TagEnum.sw;
			}
			else if (normDir.y > -0.92f)
			{
				return includeNS ? TagEnum.s : TagEnum.se;
			}
			else
			{
				return TagEnum.se;
			}
		}
	}

	/// <summary>
	/// Sixteen-way version of the mapping above. It uses 22.5-degree bands with edges at about cos
	/// 11.25, 33.75, 56.25 and 78.75 degrees, and it ignores the include flags. For example, (1,0)
	/// has y = 0, which falls in the -0.195..0.195 band on the right side and gives ne.
	/// </summary>
	public static TagEnum GetDirectionFromV3(Vector3 dir, bool includeNS, bool includeEW, bool sixteenDirections)
	{
		if (!sixteenDirections)
		{
			return GetDirectionFromV3(dir, includeNS, includeEW);
		}
		Vector3 normDir = dir.normalized;
		if (normDir.x >= 0)
		{
			if (normDir.y > 0.981f)
			{
				return TagEnum.nw;
			}
			else if (normDir.y > 0.831f)
			{
				return TagEnum.nw_n;
			}
			else if (normDir.y > 0.555f)
			{
				return TagEnum.n;
			}
			else if (normDir.y > 0.195f)
			{
				return TagEnum.n_ne;
			}
			else if (normDir.y > -0.195f)
			{
				return TagEnum.ne;
			}
			else if (normDir.y > -0.555f)
			{
				return TagEnum.ne_e;
			}
			else if (normDir.y > -0.831f)
			{
				return TagEnum.e;
			}
			else if (normDir.y > -0.981f)
			{
				return TagEnum.e_se;
			}
			else
			{
				return TagEnum.se;
			}
		}
		else
		{
			if (normDir.y > 0.981f)
			{
				return TagEnum.nw;
			}
			else if (normDir.y > 0.831f)
			{
				return TagEnum.w_nw;
			}
			else if (normDir.y > 0.555f)
			{
				return TagEnum.w;
			}
			else if (normDir.y > 0.195f)
			{
				return TagEnum.w_sw;
			}
			else if (normDir.y > -0.195f)
			{
				return TagEnum.sw;
			}
			else if (normDir.y > -0.555f)
			{
				return TagEnum.s_sw;
			}
			else if (normDir.y > -0.831f)
			{
				return TagEnum.s;
			}
			else if (normDir.y > -0.981f)
			{
				return TagEnum.se_s;
			}
			else
			{
				return TagEnum.se;
			}
		}
	}

	/// <summary>
	/// Troops tagged player_troop look for buildings; every other attacker looks for units. The
	/// result is a one-bit mask built from the layer's index.
	/// </summary>
	public static int GetAttackerTargetLayerMask(EntityController attacker)
	{
		int targetMask;
		if (Tag.HasTag(attacker, TagEnum.player_troop))
		{
			targetMask = 1 << LayerMask.NameToLayer(Main.COLLISION_LAYER_BUILDINGS);
		}
		else
		{
			targetMask = 1 << LayerMask.NameToLayer(Main.COLLISION_LAYER_UNITS);
		}
		return targetMask;
	}

	public static int GetDefenderTargetLayerMask()
	{
		int targetMask = 1 << LayerMask.NameToLayer(Main.COLLISION_LAYER_UNITS);
		return targetMask;
	}

	public static bool IsDead(EntityController go)
	{
		return go.IsDead();
	}

	/// <summary>
	/// Builds a save record with a components array that always has two slots: slot 0 holds the
	/// IsoBody data and slot 1 holds the EntityController data. A slot stays null when its
	/// component fails Unity's object test.
	/// </summary>
	public static Dictionary<string, object> GameObjectToDictionary(EntityController go)
	{
		Dictionary<string, object> result = new Dictionary<string, object>();
		Dictionary<string, object>[] components = new Dictionary<string, object>[2];
		result["entityId"] = Tag.GetStringFromTag(go.entityId);
		if (go.isobody)
		{
			Dictionary<string, object> IsoBody = new Dictionary<string, object>();
			IsoBody["componentType"] = "IsoBody";
			IsoBody["data"] = go.isobody.GetSaveObject();
			components[0] = IsoBody;
		}
		if (go)
		{
			Dictionary<string, object> EntityController = new Dictionary<string, object>();
			EntityController["componentType"] = "EntityController";
			EntityController["data"] = go.GetSaveObject();
			components[1] = EntityController;
		}
		result["components"] = components;
		return result;
	}

	public static int GetCollisionLayerMask()
	{
		// Bitwise OR of the ground, buildings and units layer bits, for use as a raycast or
		// overlap mask over all three.
		return (1 << LayerMask.NameToLayer(Main.COLLISION_LAYER_GROUND)) |
			(1 << LayerMask.NameToLayer(Main.COLLISION_LAYER_BUILDINGS)) |
			(1 << LayerMask.NameToLayer(Main.COLLISION_LAYER_UNITS));
	}

	/// <summary>
	/// Times fn with a Stopwatch and logs the elapsed time. If fn throws, the exception passes
	/// through and nothing is logged.
	/// </summary>
	public static void DoDiagnostics(string prefix, Action fn)
	{
		Stopwatch s = new Stopwatch();
		s.Start();

		fn();

		s.Stop();
		UnityEngine.Debug.Log(prefix + ": " + s.Elapsed);
	}

	/// <summary>
	/// Turns the origin into grid cells and tests the square of the given radius around it. Every
	/// edge must be strictly inside the grid, so a footprint that touches column or row 0, or
	/// reaches Width or Height, fails. Example: a cell at (5,5) with radius 1 gives edges 4..6,
	/// which passes on a grid at least 7 wide and 7 tall.
	/// </summary>
	public static bool IsInPlayableArea(float radius, Vector3 origin)
	{
		int gridX = m_world.GamePosToWorldPosX(origin);
		int gridY = m_world.GamePosToWorldPosY(origin);
		int intRadius = (int)radius;

		int LEFT = gridX - intRadius;
		int BOTTOM = gridY - intRadius;
		int RIGHT = gridX + intRadius;
		int TOP = gridY + intRadius;
		if (LEFT > 0 && BOTTOM > 0 && RIGHT < m_world.Width && TOP < m_world.Height)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Spell rules: the buffer zone is open everywhere except in single-player attacks. Expansion
	/// cells allow casting only when they are also partial expansions. Unplayable cells block it.
	/// Everything else, including buildings, allows it.
	/// </summary>
	public static TroopDropResult CanCastSpell(Vector3 origin)
	{
		int gridX = m_world.GamePosToWorldPosX(origin);
		int gridY = m_world.GamePosToWorldPosY(origin);

		if (!m_world.IsValid(gridX, gridY))
		{
			return TroopDropResult.InvalidLocation;
		}

		if (m_world.HasCode(gridX, gridY, World.GridCode.BufferTroopZone) &&
			!Main.GetInstance().IsInSinglePlayerAttack())
		{
			return TroopDropResult.CanPlace;
		}

		if (m_world.HasCode(gridX, gridY, World.GridCode.Expansion))
		{
			if (m_world.HasCode(gridX, gridY, World.GridCode.PartialExpansion))
			{
				return TroopDropResult.CanPlace;
			}
			return TroopDropResult.InvalidLocation;
		}

		if (m_world.HasCode(gridX, gridY, World.GridCode.Unplayable))
		{
			return TroopDropResult.InvalidLocation;
		}

		return TroopDropResult.CanPlace;
	}

	/// <summary>
	/// Troop drop rules, in order: the buffer zone is open outside single-player attacks, then
	/// unplayable cells and locked expansions are refused, then no-troop zones return their own
	/// result, then roads are allowed before the Plain|Permanent check. So a road cell that also
	/// carries those codes still accepts troops.
	/// </summary>
	public static TroopDropResult CanPlaceTroops(Vector3 origin)
	{
		int gridX = m_world.GamePosToWorldPosX(origin);
		int gridY = m_world.GamePosToWorldPosY(origin);

		if (!m_world.IsValid(gridX, gridY))
		{
			return TroopDropResult.InvalidLocation;
		}

		if (m_world.HasCode(gridX, gridY, World.GridCode.BufferTroopZone) &&
			!Main.GetInstance().IsInSinglePlayerAttack())
		{
			return TroopDropResult.CanPlace;
		}

		if (m_world.HasCode(gridX, gridY, World.GridCode.Unplayable))
		{
			return TroopDropResult.InvalidLocation;
		}

		if (m_world.HasCode(gridX, gridY, World.GridCode.Expansion))
		{
			if (m_world.HasCode(gridX, gridY, World.GridCode.PartialExpansion))
			{
				return TroopDropResult.CanPlace;
			}
			return TroopDropResult.InvalidLocation;
		}

		if (m_world.IsNoTroopZone(gridX, gridY))
		{
			return TroopDropResult.NoTroopZone;
		}

		if (m_world.HasCode(gridX, gridY, World.GridCode.Road))
		{
			return TroopDropResult.CanPlace;
		}

		if (m_world.HasCode(gridX, gridY, World.GridCode.Plain | World.GridCode.Permanent))
		{
			return TroopDropResult.InvalidLocation;
		}

		return TroopDropResult.CanPlace;
	}

	/// <summary>
	/// Scans the 3x3 cells around origin row by row, starting at (-1,-1), and writes the first
	/// droppable spot into newPos. newPos keeps its own z. If nothing is found it returns false,
	/// and newPos is left at origin + (1,1).
	/// </summary>
	public static bool CanPlaceTroopsNearby(Vector3 origin, ref Vector3 newPos)
	{
		for (int i = -1; i <= 1; ++i)
		{
			for (int j = -1; j <= 1; ++j)
			{
				newPos.x = origin.x + j;
				newPos.y = origin.y + i;
				if (CanPlaceTroops(newPos) == TroopDropResult.CanPlace)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Sets up a Bresenham line walk. Call ContinueLineWalk over and over on the returned object;
	/// it changes that same object and returns null once the end has been reached. The walk ends
	/// only when curX and curY land exactly on the end point, because each step is plus or minus 1,
	/// so the start and end coordinates should be whole numbers.
	/// </summary>
	public static LineWalkInfo StartLineWalk(float startx, float starty, float endx, float endy)
	{
		LineWalkInfo info = new LineWalkInfo();

		info.x0 = startx;
		info.x1 = endx;
		info.y0 = starty;
		info.y1 = endy;
		info.dx = System.Math.Abs(endx - startx);
		info.dy = System.Math.Abs(endy - starty);
		info.sx = -1;
		info.sy = -1;
		if (startx < endx)
		{
			info.sx = 1;
		}
		if (starty < endy)
		{
			info.sy = 1;
		}
		info.curError = info.dx - info.dy;
		info.curX = startx;
		info.curY = starty;

		return info;
	}

	/// <summary>
	/// Trace from (0,0) to (3,1), with dx=3, dy=1 and error 2: the walk goes to (1,0), then (2,1),
	/// then (3,1), and the next call returns null. The check after the x step returns as soon as
	/// that step reaches the end, without also stepping y.
	/// </summary>
	public static LineWalkInfo ContinueLineWalk(LineWalkInfo info)
	{
		if (info.curX == info.x1 && info.curY == info.y1)
		{
			return null;
		}

		float e2 = 2f * info.curError;
		if (e2 > -info.dy)
		{
			info.curError = info.curError - info.dy;
			info.curX += info.sx;
		}
		if (info.curX == info.x1 && info.curY == info.y1)
		{
			return info;
		}

		if (e2 < info.dx)
		{
			info.curError = info.curError + info.dx;
			info.curY += info.sy;
		}

		return info;
	}

	/// <summary>
	/// Plays one hit effect at a random spot inside the target's footprint. A battering ram that
	/// has not used its skill, hitting a wall, plays the sapper effect even in SD quality. Hits on
	/// buildings and walls, and hits on everything else, are skipped in SD.
	/// </summary>
	public static void ShowDamageAnimation(EntityController source, EntityController target)
	{
		float spread = 0;
		Vector3 position;
		Vector3 animationPosition;
		bool isLowQuality = ScalabilityMgr.GetAssetQuality() == AssetQuality.SD;

		Tag targetTagComponent = target.GetTagComponent();
		if (source.entityId == TagEnum.batteringram && !source.HasUsedBatteringRamSkill() && target.HasTag(TagEnum.wall))
		{
			spread = target.GetFootprintSize() / 5;
			// A random point in the unit sphere, with z set to zero and scaled by spread, gives a
			// flat offset around the target's iso position. That position is then converted to
			// screen space.
			position = UnityEngine.Random.insideUnitSphere;
			position.z = 0;
			position.Scale(Vector3.one * spread);
			animationPosition = position + target.isobody.position;
			ParticleEffectsMgr.instance.Play(TagEnum.sapper_hit, IsoTransform.iso2Screen(animationPosition), target.GetFootprintSize(), -1, target);
		}
		else if (targetTagComponent.HasTag(TagEnum.building) || targetTagComponent.HasTag(TagEnum.wall))
		{
			if (isLowQuality)
			{
				return;
			}
			spread = target.GetFootprintSize() / 3;
			position = UnityEngine.Random.insideUnitSphere;
			position.z = 0;
			position.Scale(Vector3.one * spread);
			animationPosition = position + target.isobody.position;
			ParticleEffectsMgr.instance.Play(TagEnum.Building_Hit, IsoTransform.iso2Screen(animationPosition), target.GetFootprintSize(), -1, target);
		}
		else
		{
			if (isLowQuality)
			{
				return;
			}
			spread = target.GetFootprintSize() / 5;
			position = UnityEngine.Random.insideUnitSphere;
			position.z = 0;
			position.Scale(Vector3.one * spread);
			animationPosition = position + target.isobody.position;
			ParticleEffectsMgr.instance.Play(TagEnum.Unit_Hit, IsoTransform.iso2Screen(animationPosition), target.GetFootprintSize(), -1, target);
		}
	}


	/// <summary>
	/// Plays the "heal" sprite on the entity for 1 second at scale 1, pushed 500 units along
	/// forward.
	/// </summary>
	public static void ShowHealAnimation(EntityController go)
	{
		Vector3 position = go.isobody.position;
		string name = "heal";
		ShowAnimation(name, IsoTransform.iso2Screen(position), 1, 1, 500);
	}

	/// <summary>
	/// Takes a sprite from the factory, places it, scales it, and pushes it along local forward by
	/// layer to set its depth. A HOTween sequence then waits time seconds and returns the sprite to
	/// the pool. The TweenHandles component is reused when present so that HOTween.Kill(th) can end
	/// tweens on it in that callback.
	/// </summary>
	public static void ShowAnimation(string animationName, Vector3 location, float time, float scale, float layer)
	{
		GameObject animation = GameObjectFactory.createSpriteByConfig(animationName);
		TweenHandles th = (animation.GetComponent<TweenHandles>() == null) ? (animation.AddComponent<TweenHandles>()) : (animation.GetComponent<TweenHandles>());

		animation.SetActive(true);
		animation.transform.localPosition = location;
		animation.transform.localScale = Vector3.one * scale;
		animation.transform.Translate(Vector3.forward * layer);
		Sequence s = new Sequence(new SequenceParms().OnComplete((() =>
		{
			GameObjectFactory.AddToSpritePool(animation.name, animation);
			HOTween.Kill(th);
		})));
		s.AppendInterval(time);
		s.Play();
	}

	/// <summary>
	/// Empties the sprite, particle, projectile and entity pools. The particle manager is skipped
	/// when it has no instance.
	/// </summary>
	public static void FlushAllPools()
	{
		GameObjectFactory.EmptySpritePool();
		if (ParticleEffectsMgr.instance != null)
		{
			ParticleEffectsMgr.instance.FlushAllPools();
		}
		Projectile.FlushPool();
		GameObjectFactory.FlushEntityPool();
	}

	/// <summary>
	/// Square (Chebyshev) range test on whole cells. The target's half width is floored and added
	/// to the range before rounding up. Example: range 2.5 with a 3-wide target gives ceil(2.5 + 1)
	/// = 4, so an origin in cell (10,3) reaches a target centre in cell (14,6).
	/// </summary>
	public static bool GridRangeCheck(float range, Vector3 origin, EntityController target)
	{
		Vector3 targetPosition = target.isobody.GetBaseCenter();
		int targetPositionX = (int)Mathf.Floor(targetPosition.x);
		int targetPositionY = (int)Mathf.Floor(targetPosition.y);
		float targetOffset = Mathf.Floor(target.isobody.box.x / 2);

		int originPositionX = (int)Mathf.Floor(origin.x);
		int originPositionY = (int)Mathf.Floor(origin.y);

		int distX = System.Math.Abs(originPositionX - targetPositionX);
		int distY = System.Math.Abs(originPositionY - targetPositionY);

		int intRange = (int)Mathf.Ceil(range + targetOffset);

		if (distX <= intRange && distY <= intRange)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Straight-line distance between the floored cells, with z set to zero. Half the target's
	/// width is subtracted before the strict comparison with range.
	/// </summary>
	public static bool RangeCheck(float range, Vector3 origin, EntityController target)
	{
		Vector3 targetBottomCenter = target.isobody.GetBaseCenter();
		targetBottomCenter.x = Mathf.Floor(targetBottomCenter.x);
		targetBottomCenter.y = Mathf.Floor(targetBottomCenter.y);
		targetBottomCenter.z = 0;

		Vector3 newOrigin = new Vector3(Mathf.Floor(origin.x), Mathf.Floor(origin.y), 0);

		float distance = Vector3.Distance(newOrigin, targetBottomCenter);

		// prevent big buildings from being out of attackable range
		float targetOffsetDistance = distance - (target.isobody.box.x / 2);

		if (targetOffsetDistance < range)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// The "type" attribute is read but no case changes the result. The "type" and "amount"
	/// attributes must both exist, and "amount" must be an integer, or this throws. The test is
	/// total stat greater than or equal to amount.
	/// </summary>
	public static bool EvaluateRequirement(PlayerModel pm, XmlNode requirement)
	{
		switch (requirement.Attributes["type"].Value)
		{
			case "INVENTORY":
				break;
		}
		return (pm.GetTotalStat(XmlTagEnum(requirement, "name")) >= int.Parse(requirement.Attributes["amount"].Value));
	}

	/// <summary>
	/// Sorts each direct &lt;requirement&gt; child into successes or failures. An element with no
	/// such children gives two empty lists.
	/// </summary>
	public static RequirementsResult EvaluateRequirements(PlayerModel pm, XmlNode requirements)
	{
		RequirementsResult results = new RequirementsResult();

		foreach (XmlNode req in requirements.SelectNodes("requirement"))
		{
			if (EvaluateRequirement(pm, req))
			{
				results.successes.Add(req);
			}
			else
			{
				results.failures.Add(req);
			}
		}

		return results;
	}

	/// <summary>
	/// Distance on the x/y plane only, ignoring z, and inclusive at the edge, unlike the entity
	/// RangeCheck, which uses a strict comparison.
	/// </summary>
	public static bool RangeCheck(float range, Vector3 origin, Vector3 target)
	{
		float distance = (float)Math.Sqrt(Mathf.Pow(origin.x - target.x, 2) + Mathf.Pow(origin.y - target.y, 2));
		return distance <= range;
	}

	/// <summary>
	/// Uses the centre of the attacker's base as the origin and the attacker's attack radius as the
	/// range.
	/// </summary>
	public static bool AttackerGridRangeCheck(EntityController target, EntityController attacker)
	{
		Vector3 origin = attacker.isobody.GetBaseBounds().center;
		return GridRangeCheck(attacker.GetAttackRadius(), origin, target);
	}

	public static bool DefenderGridRangeCheck(EntityController target, EntityController attacker)
	{
		Vector3 origin = attacker.isobody.GetBaseBounds().center;
		return GridRangeCheck(attacker.GetAttackRadius(), origin, target);
	}

	/// <summary>
	/// Maps the generator's unit value onto the range min..max. The ForBattle versions draw only
	/// from m_randomForBattle, so they never advance m_random, and the reverse is also true.
	/// </summary>
	public static float RandomFloatBetweenForBattle(float min, float max)
	{
		return (m_randomForBattle.NextSingle() * (max - min)) + min;
	}

	public static float RandomFloatBetween(float min, float max)
	{
		return (m_random.NextSingle() * (max - min)) + min;
	}

	public static int RandomRangeForBattle(int min, int max)
	{
		return m_randomForBattle.Next(min, max);
	}

	public static int RandomRange(int min, int max)
	{
		return m_random.Next(min, max);
	}

	/// <summary>
	/// Next excludes its upper bound, so max + 1 makes max a possible result. For example, (0,3)
	/// gives 0, 1, 2 or 3.
	/// </summary>
	public static int RandomRangeInclusiveForBattle(int min, int max)
	{
		return m_randomForBattle.Next(min, max + 1);
	}

	public static int RandomRangeInclusive(int min, int max)
	{
		return m_random.Next(min, max + 1);
	}

	/// <summary>
	/// Picks an edge, then a random spot along it. Each spot is inset from both ends by half of
	/// extents.x, which is a quarter of the box width, on both axes. With bottomHalfOnly, only the
	/// left (min x) edge or the bottom (min y) edge can be picked.
	/// </summary>
	public static Vector3 GetRandomOnBoundsEdge(Bounds bounds, bool bottomHalfOnly = false)
	{
		float x = 0f;
		float y = 0f;
		float boundsSizeBy2 = bounds.extents.x / 2;
		if (bottomHalfOnly)
		{
			switch (RandomRangeInclusive(0, 1))
			{
				case 0:
					x = bounds.min.x;
					y = RandomFloatBetween(bounds.min.y + boundsSizeBy2, bounds.max.y - boundsSizeBy2);
					break;
				case 1:
					y = bounds.min.y; //Bottom
					x = RandomFloatBetween(bounds.min.x + boundsSizeBy2, bounds.max.x - boundsSizeBy2);
					break;
			}
		}
		else
		{
			switch (RandomRangeInclusive(0, 3))
			{
				case 0:
					x = bounds.max.x; //Right
					y = RandomFloatBetween(bounds.min.y + boundsSizeBy2, bounds.max.y - boundsSizeBy2);
					break;
				case 1:
					x = bounds.min.x; //Left
					y = RandomFloatBetween(bounds.min.y + boundsSizeBy2, bounds.max.y - boundsSizeBy2);
					break;
				case 2:
					y = bounds.max.y; //Top
					x = RandomFloatBetween(bounds.min.x + boundsSizeBy2, bounds.max.x - boundsSizeBy2);
					break;
				case 3:
					y = bounds.min.y; //Bottom
					x = RandomFloatBetween(bounds.min.x + boundsSizeBy2, bounds.max.x - boundsSizeBy2);
					break;
			}
		}
		return new Vector3(x, y, 0f);
	}

	/// <summary>
	/// Same edge choice as GetRandomOnBoundsEdge, with no inset from the corners, using the battle
	/// generator.
	/// </summary>
	public static Vector3 GetRandomOnBoundsEdgeForBattle(Bounds bounds, bool bottomHalfOnly = false)
	{
		float x = 0f;
		float y = 0f;
		if (bottomHalfOnly)
		{
			switch (RandomRangeInclusiveForBattle(0, 1))
			{
				case 0:
					x = bounds.min.x;
					y = RandomFloatBetweenForBattle(bounds.min.y, bounds.max.y);
					break;
				case 1:
					y = bounds.min.y; //Bottom
					x = RandomFloatBetweenForBattle(bounds.min.x, bounds.max.x);
					break;
			}
		}
		else
		{
			switch (RandomRangeInclusiveForBattle(0, 3))
			{
				case 0:
					x = bounds.max.x; //Right
					y = RandomFloatBetweenForBattle(bounds.min.y, bounds.max.y);
					break;
				case 1:
					x = bounds.min.x; //Left
					y = RandomFloatBetweenForBattle(bounds.min.y, bounds.max.y);
					break;
				case 2:
					y = bounds.max.y; //Top
					x = RandomFloatBetweenForBattle(bounds.min.x, bounds.max.x);
					break;
				case 3:
					y = bounds.min.y; //Bottom
					x = RandomFloatBetweenForBattle(bounds.min.x, bounds.max.x);
					break;
			}
		}
		return new Vector3(x, y, 0f);
	}

	/// <summary>
	/// Picks the bottom or the left edge, as the bottomHalfOnly branch above does, but with the two
	/// cases' indices swapped.
	/// </summary>
	public static Vector3 GetRandomOnFrontEdgeForBattle(Bounds bounds)
	{
		float x = 0f;
		float y = 0f;
		switch (RandomRangeInclusiveForBattle(0, 1))
		{
			case 0:
				y = bounds.min.y; //Bottom
				x = RandomFloatBetweenForBattle(bounds.min.x, bounds.max.x);
				break;
			case 1:
				x = bounds.min.x;
				y = RandomFloatBetweenForBattle(bounds.min.y, bounds.max.y);
				break;
		}
		return new Vector3(x, y, 0f);
	}

	public static Vector3 GetRandomInBoundsForBattle(Bounds bounds)
	{
		float x = RandomFloatBetweenForBattle(bounds.min.x, bounds.max.x);
		float y = RandomFloatBetweenForBattle(bounds.min.y, bounds.max.y);
		float z = RandomFloatBetweenForBattle(bounds.min.z, bounds.max.z);
		return new Vector3(x, y, z);
	}

	public static Vector3 GetRandomInBounds(this Bounds bounds)
	{
		float x = RandomFloatBetween(bounds.min.x, bounds.max.x);
		float y = RandomFloatBetween(bounds.min.y, bounds.max.y);
		float z = RandomFloatBetween(bounds.min.z, bounds.max.z);
		return new Vector3(x, y, z);
	}

	/// <summary>
	/// Draws a random point in all three axes; index and max take no part in the result.
	/// </summary>
	public static Vector3 GetInBoundsInFile(Bounds bounds, int index, int max)
	{
		float x = RandomFloatBetween(bounds.min.x, bounds.max.x);
		float y = RandomFloatBetween(bounds.min.y, bounds.max.y);
		float z = RandomFloatBetween(bounds.min.z, bounds.max.z);
		return new Vector3(x, y, z);
	}

	/// <summary>
	/// Disables the children from last to first, then detaches them all in one step.
	/// </summary>
	public static void DetachAndDisableChildren(GameObject go)
	{
		for (int i = go.transform.childCount - 1; i >= 0; i--)
		{
			DisableGameObject(go.transform.GetChild(i).gameObject);
		}
		go.transform.DetachChildren();
	}

	public static void DestroyChildren(GameObject go, bool immediate = false)
	{
		// Goes backwards because DestroyImmediate removes the child at once, which would shift the
		// indices of the children still ahead in a forward loop.
		for (int i = go.transform.childCount - 1; i >= 0; i--)
		{
			if (immediate)
			{
				GameObject.DestroyImmediate(go.transform.GetChild(i).gameObject);
			}
			else
			{
				GameObject.Destroy(go.transform.GetChild(i).gameObject);
			}
		}
	}

	/// <summary>
	/// Sets the colour on a UILabel and on a tk2dSprite, whichever of them are present on the
	/// object.
	/// </summary>
	public static void ChangeColor(GameObject go, Color color)
	{
		if (go == null)
		{
			return;
		}
		UILabel label = go.GetComponent<UILabel>();
		tk2dSprite sprite = go.GetComponent<tk2dSprite>();
		if (label != null)
		{
			label.color = color;
		}
		if (sprite != null)
		{
			sprite.color = color;
		}
	}

	/// <summary>
	/// Keeps hue and saturation and only replaces the brightness. The sprite may cache its mesh
	/// only while brightness is exactly 1.
	/// </summary>
	public static void ChangeBrightness(GameObject go, float brightness)
	{
		if (go == null)
		{
			return;
		}
		UILabel label = go.GetComponent<UILabel>();
		tk2dSprite sprite = go.GetComponent<tk2dSprite>();
		if (label != null)
		{
			HSBColor factoryPrefabCol = HSBColor.FromColor(label.color);
			factoryPrefabCol.b = brightness;
			label.color = HSBColor.ToColor(factoryPrefabCol);
		}
		if (sprite != null)
		{
			if (brightness != 1)
			{
				sprite.SetCanCacheMesh(false);
			}
			else
			{
				sprite.SetCanCacheMesh(true);
			}
			HSBColor factoryPrefabCol = HSBColor.FromColor(sprite.color);
			factoryPrefabCol.b = brightness;
			sprite.color = HSBColor.ToColor(factoryPrefabCol);
		}
	}

	public static void Show(EntityController ent)
	{
		EnableGameObject(ent.gameObject);
	}

	public static void Hide(EntityController ent)
	{
		DisableGameObject(ent.gameObject);
	}

	/// <summary>
	/// A tk2dSprite takes precedence; the animated sprite is changed only when there is no
	/// tk2dSprite.
	/// </summary>
	public static void ChangeAlpha(GameObject go, float alpha)
	{
		tk2dSprite sprite = go.GetComponent<tk2dSprite>();
		tk2dAnimatedSprite animatedSprite = go.GetComponent<tk2dAnimatedSprite>();
		if (sprite != null)
		{
			Color color = sprite.color;
			color.a = alpha;
			sprite.color = color;
		}
		else if (animatedSprite != null)
		{
			Color color = animatedSprite.color;
			color.a = alpha;
			animatedSprite.color = color;
		}
	}

	/// <summary>
	/// Does nothing for null or already-inactive objects. Otherwise it deactivates the object and
	/// also turns off its renderer.
	/// </summary>
	public static void DisableGameObject(GameObject go)
	{
		if (go == null || go.activeSelf == false)
		{
			return;
		}
		go.SetActive(false);
		if (go.renderer)
		{
			go.renderer.enabled = false;
		}
	}

	public static void EnableGameObject(GameObject go)
	{
		if (go == null || go.activeSelf == true)
		{
			return;
		}
		go.SetActive(true);
		if (go.renderer)
		{
			go.renderer.enabled = true;
		}
	}

	/// <summary>
	/// Rounds to the nearest multiple of amount: Clamp(7.3, 2) gives Round(3.65) * 2 = 8.
	/// </summary>
	public static float Clamp(float num, float amount)
	{
		return (Mathf.Round(num / amount) * amount);
	}

	public static Vector3 FloorV3(Vector3 v3)
	{
		return new Vector3(Mathf.Floor(v3.x), Mathf.Floor(v3.y), Mathf.Floor(v3.z));
	}

	public static Vector3 ClampV3(Vector3 v3, float amount)
	{
		return new Vector3((Mathf.Round(v3.x / amount) * amount), (Mathf.Round(v3.y / amount) * amount), (Mathf.Round(v3.z / amount) * amount));
	}

	/// <summary>
	/// Returns the loaded asset itself, not a scene instance. The result is null when nothing at
	/// that path loads as a GameObject.
	/// </summary>
	public static GameObject Create3d(string path, string filename)
	{
		GameObject go = Resources.Load(path + "/" + filename) as GameObject;
		return go;
	}

	public static GameObject CreateSprite(string pathToPrefab, string identifier, GameObject gameObject = null)
	{
		tk2dSpriteCollectionData collection;
		// Loaded collections are cached by path, including null ones. A path that failed once is
		// not loaded again, but it logs again on every call.
		if (!m_collectionCache.TryGetValue(pathToPrefab, out collection))
		{
			collection = LoadResource<tk2dSpriteCollectionData>(pathToPrefab, ".prefab");
			m_collectionCache[pathToPrefab] = collection;
		}
		if (collection == null)
		{
			DBG.Log(string.Format("Path: {0}, Identifier: {1}", pathToPrefab, identifier), DBG.LogSeverity.SEVERE);
		}
		if (gameObject == null)
		{
			gameObject = new GameObject(identifier);
		}
		// The tk2dSprite is always added, but it is set up and built only when a collection
		// exists.
		tk2dSprite sprite = gameObject.AddComponent<tk2dSprite>();
		if (collection != null)
		{
			sprite.Collection = collection;
			sprite.spriteId = sprite.GetSpriteIdByName(identifier);
			sprite.Build();
		}
		return gameObject;
	}

	public static GameObject CreateAnimatedSprite(string pathToPrefab, string identifier, GameObject gameObject = null)
	{
		// Any failure is caught and logged, and the caller's gameObject is returned as it was.
		// That is null if none was passed and the failure happened before one was created.
		try
		{
			tk2dSpriteAnimation animation;
			if (!m_animationCache.TryGetValue(pathToPrefab, out animation))
			{
				animation = LoadResource<tk2dSpriteAnimation>(pathToPrefab, ".prefab");
				// Failed paths are not cached, so each later call tries the load again.
				if (animation == null)
				{
					DBG.Log("Failed to load animation prefab " + pathToPrefab + ".prefab", DBG.LogSeverity.ERROR);
					animation = LoadResource<tk2dSpriteAnimation>("Units/0m_soldier/animation", ".prefab");
					throw new Exception("Failed loading prefab");
				}
				m_animationCache[pathToPrefab] = animation;
			}
			if (gameObject == null)
			{
				gameObject = new GameObject(pathToPrefab);
			}
			tk2dAnimatedSprite animatedSprite = gameObject.AddComponent<tk2dAnimatedSprite>();
			animatedSprite.anim = animation;
			animatedSprite.Play(identifier);
		}
		catch
		{
			DBG.Log("unhandled_exception\" CreateAnimatedSprite_error=" + pathToPrefab + "/" + identifier, DBG.LogSeverity.ERROR);
		}
		return gameObject;
	}
}
