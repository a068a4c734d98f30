/*
 * Picks which entity a screen touch lands on. Each public entry maps the screen point into iso
 * ground coordinates through the main camera and IsoTransform, then runs DoesIntersect, a
 * rounded-square hit test, against a tag-filtered entity list from Main. GetBestHit ranks
 * overlapping entities by a fixed priority, and GetCitizens returns every overlapping citizen.
 * pickObject wraps GetBestHit and resolves group children to their parent.
 */
using System.Collections.Generic;
using UnityEngine;


public class InputHandlerHelper
{

	public InputHandlerHelper()
{
}

	/// <summary>
	/// Goes through world space with Camera.main, then screen2Iso drops height, so the result lies
	/// on the iso ground plane with z of 0.
	/// </summary>
	private Vector3 GetIsoPos(Vector2 screenPos)
	{
		Vector3 pos = IsoTransform.screen2Iso(Camera.main.ScreenToWorldPoint(screenPos));

		return pos;
	}

	/// <summary>
	/// Tests whether queryPos falls inside the entity's footprint grown by pad, with corners
	/// rounded by cornerRadius; penetrationDist is how far inside the edge the point lies. Example:
	/// boxHalf 1, pad 0.5 and cornerRadius 0.3 give size 1.2; a point offset (1.4, 1.4) has errors
	/// (0.2, 0.2) of magnitude about 0.283, so penetrationDist is about 0.017 and it hits.
	/// </summary>
	private bool DoesIntersect(Vector2 queryPos, EntityController ec, float pad, float cornerRadius, Vector2 baseScreenUpOffset, out bool isMoving, out bool isTiny, out float penetrationDist)
	{
		IsoBody body = ec.isobody;
		Vector2 eCenter = (Vector2) body.position;
		// Shifts the touch target along the screen-up direction, scaled by the body's own offset.
		eCenter += baseScreenUpOffset * body.touchUpOffset;

		float boxHalf = body.box.x * 0.5f;
		// Clamps so the padded half-extent never drops below 0.15, even with negative padding.
		pad = Mathf.Max(-boxHalf + 0.15f, pad + body.touchExtraPadding);

		float boundDist = boxHalf + pad;
		// Cheap square reject before the rounded-corner math; misses report penetrationDist as
		// float.MinValue.
		if (queryPos.x < eCenter.x - boundDist || queryPos.x > eCenter.x + boundDist ||
		    queryPos.y < eCenter.y - boundDist || queryPos.y > eCenter.y + boundDist)
		{
			isTiny = false;
			penetrationDist = float.MinValue;
			isMoving = false;
			return false;
		}

		DBG.Assert(body.box.x == body.box.y, "body.box.x != body.box.y (" + body.box.x + " !=" + body.box.y + ")");
		isTiny = body.box.x <= 1.5f;

		isMoving = body.speed > 0f;

		// Keeps the corner radius between 0 and the padded half-extent so size stays non-negative.
		cornerRadius = Mathf.Min(boxHalf + pad, Mathf.Max(0f, cornerRadius + body.touchExtraCornerRadius));
		float size = boxHalf + pad - cornerRadius;
		Vector2 errors = new Vector2(Mathf.Abs(queryPos.x - eCenter.x) - size, Mathf.Abs(queryPos.y - eCenter.y) - size);
		// Both axes past the straight edges means the point sits in a corner zone, measured from
		// the corner circle's center.
		if(errors.x > 0f && errors.y > 0f)
		{
			penetrationDist = cornerRadius - errors.magnitude;
			return penetrationDist >= 0f;
		}
		else
		{
			// Otherwise the nearest straight edge decides, and the earlier bounds check keeps this
			// non-negative.
			penetrationDist = cornerRadius - Mathf.Max(errors.x, errors.y);
			DBG.Assert(penetrationDist >= 0f, "penetrationDist = " + penetrationDist + " < 0f");
			return true;
		}
	}

	/// <summary>
	/// Returns null while tagQuery is not yet available.
	/// </summary>
	public EntityController GetBestHit(Vector2 screenPos, EntityController currentSelection)
	{
		if(Main.GetInstance().tagQuery == null)
			return null;

		List<EntityController> hitList;
		if (Main.godMode)
			hitList = new List<EntityController>(Main.GetInstance().GetObjectsInSimulation());
		else
			hitList = Main.GetInstance().tagQuery.Get(TagEnum.selectable);

		Vector3 pos = GetIsoPos(screenPos);
		float touchPadding = GlobalVars.TouchPadding;
		float touchCornerRadius = Mathf.Max(0f, GlobalVars.TouchCornerRadius);
		// One pixel up on screen, expressed as a unit direction in iso space.
		Vector2 baseScreenUpOffset = (Vector2) (GetIsoPos(screenPos+new Vector2(0f,1f))-pos).normalized;

		bool	hitMoving = false;
		bool	hitTiny = false;
		float 	hitPenetrationDist = float .MinValue;
		EntityController hit = null;
		bool 	isMoving, isTiny;
		float	penetrationDist;
		// Priority, highest first: the first hit seeds the choice; any other hit displaces the
		// current selection, and the current selection never displaces another hit; a moving
		// entity beats a still one, and a trap beats a road already chosen; then a tiny body beats
		// a larger one; then deeper penetration wins. Ties keep the earlier entity.
		foreach(EntityController e in hitList)
		{
			if (e.display.IsHidden())
				continue;

			if(!DoesIntersect(pos, e, touchPadding, touchCornerRadius, baseScreenUpOffset, out isMoving, out isTiny, out penetrationDist))
				continue;

			bool isCurrentSelection = currentSelection != null && e == currentSelection;
			bool wasCurrentSelection = currentSelection != null && hit == currentSelection;
			
			if(hit == null || (!isCurrentSelection && wasCurrentSelection))
			{
				hit = e;
				hitMoving = isMoving;
				hitTiny = isTiny;
				hitPenetrationDist = penetrationDist;
				continue;
			}
			else if (isCurrentSelection)
				continue;

			// Roads should be selectable, except inside their traps
			else if(  (isMoving && ! hitMoving ) ||
			        (hit.HasTag(TagEnum.road) && e.HasTag(TagEnum.trap)	) )
			{
				hit = e;
				hitMoving = isMoving;
				hitTiny = isTiny;
				hitPenetrationDist = penetrationDist;
				continue;
			}
			else if(isMoving != hitMoving)
				continue;

			// By here both share the same moving state, which is why this branch leaves hitMoving
			// alone.
			if(isTiny && !hitTiny)
			{
				hit = e;
				hitTiny = isTiny;
				hitPenetrationDist = penetrationDist;
				continue;
			}
			else if(isTiny != hitTiny)
				continue;

			// Moving and tiny flags now match, so only depth is left to compare.
			if(penetrationDist > hitPenetrationDist)
			{
				hit = e;
				hitPenetrationDist = penetrationDist;
				continue;
			}
		}

		
		return hit;
	}

	/// <summary>
	/// Same hit test as GetBestHit over citizen-tagged entities, returning every visible overlap
	/// without ranking; null while tagQuery is not available.
	/// </summary>
	public List<EntityController> GetCitizens(Vector2 screenPos)
	{
		if (Main.GetInstance().tagQuery == null)
			return null;
		
		List<EntityController> results = new List<EntityController>();

		List<EntityController> hitList = Main.GetInstance().tagQuery.Get(TagEnum.citizen);
		
		Vector3 pos = GetIsoPos(screenPos);
		float touchPadding = GlobalVars.TouchPadding;
		float touchCornerRadius = Mathf.Max(0f, GlobalVars.TouchCornerRadius);
		Vector2 baseScreenUpOffset = (Vector2) (GetIsoPos(screenPos + new Vector2(0f, 1f)) - pos).normalized;
		
		bool isMoving, isTiny;
		float penetrationDist;
		foreach(EntityController e in hitList)
		{
			if (e.display.IsHidden())
				continue;
			
			if(!DoesIntersect(pos, e, touchPadding, touchCornerRadius, baseScreenUpOffset, out isMoving, out isTiny, out penetrationDist))
				continue;

			results.Add(e);
		}
		
		return results;
	}

	public EntityController pickObject(IInput finger, EntityController currentSelection = null)
	{
		return pickObject(finger.Position, currentSelection);
	}

	public EntityController pickObject(Vector3 screenPos, EntityController currentSelection)
	{
		EntityController hit = GetBestHit(screenPos, currentSelection);

		if(hit == null)
			return null;

		// Entities that carry their own InputHandler are never returned as picks.
		if(hit.GetComponent<InputHandler>())
			return null;

		// Members of a group resolve to the group's parent.
		GroupChild child = hit.GetGroupChild();
		if(child.isChild)
			return child.parent;
		else
			return hit;
	}
}
