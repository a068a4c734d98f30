/*
 * Runs the building placement flow: StartPurchase or StartReplace spawns a preview entity, locks
 * input selection to it and attaches a confirmation overlay, and CompletePurchase or
 * CancelPurchase later ends the flow. State carries across calls: m_itemToPurchase is the pending
 * preview, m_lastPurchased is the anchor kept after a completed purchase, and m_multidropHelpers
 * and arrows are previews laid on free neighbor cells of that anchor for chained multidrop
 * placement. Calls with firstPurchase false read m_lastPurchased, so an earlier CompletePurchase
 * must have set it. StartPurchase raises GlobalVars.isPurchasingBuilding, and a successful
 * completion or a cancel lowers it again. Cash and resource package purchases take their own short
 * paths and only borrow m_itemToPurchase.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ItemPurchaser
{
	/// <summary>
	/// Preview entity awaiting confirmation; cleared to null by a successful CompletePurchase and
	/// by CancelPurchase.
	/// </summary>
	private EntityController m_itemToPurchase;
	/// <summary>
	/// Pool of preview copies of the anchor, reused across adjustments; it only grows until
	/// CancelPurchase pools and clears it.
	/// </summary>
	private ICollection<EntityController> m_multidropHelpers;
	/// <summary>
	/// Anchor for multidrop; set by CompletePurchase only on a first or draggable purchase, or
	/// replaced through MoveMultidropPurchase and SetMultidropPurchase.
	/// </summary>
	private EntityController m_lastPurchased;
	/// <summary>
	/// Selects fresh placement versus a multidrop continuation; CancelPurchase resets it to true.
	/// </summary>
	private bool m_firstPurchase;
	/// <summary>
	/// Arrows keyed by the unit offsets GetOpenPositions returns; created lazily and set back to
	/// null on cancel.
	/// </summary>
	private Dictionary<Vector3, MultidropArrow> arrows;
	private ConfirmationOverlay m_confirmationOverlay;
	private EntityController m_oldItemBeingReplaced;

	public ItemPurchaser()
	{
		m_multidropHelpers = new List<EntityController>();
	}

	public bool IsPurchaseAllowed()
	{
		return Util.BuildingPlacementAllowed(m_itemToPurchase, null);
	}

	/// <summary>
	/// When true, a failed spot search squeezes the base and retries the search from the world
	/// origin instead of the camera.
	/// </summary>
	public static bool baseSqueezeEnabled = false;
	/// <summary>
	/// Has three modes: a fresh placement, a single follow-up next to the anchor, or a multidrop
	/// overlay on the anchor; returns null when a follow-up finds no free neighbor.
	/// </summary>
	public ConfirmationOverlay StartPurchase(
		TagEnum itemName, bool firstPurchase, bool multiDrop=false,
		HashSet<Vector3> previouslyPurchased=null)
	{
		m_firstPurchase = firstPurchase;
		GlobalVars.isPurchasingBuilding = true;

		if (firstPurchase)
		{
			m_itemToPurchase = GameObjectFactory.CreateEntityByConfig(itemName, Main.GetInstance().pm);
			Vector3 canPlaceSpot;
			// The first search for a free spot starts from the camera's iso position, so the
			// preview appears near what the player is viewing.
			bool canPlace = Util.FindCanPlaceSpot(m_itemToPurchase, out canPlaceSpot, Util.GetCameraIsoPosition());
			if (baseSqueezeEnabled && !canPlace)
			{
				Main.GetInstance().SqueezeBase();
				canPlace = Util.FindCanPlaceSpot(m_itemToPurchase, out canPlaceSpot, Vector3.zero);
			}
			m_itemToPurchase.gameObject.SetActive(true);
			m_itemToPurchase.ForcePosition(canPlaceSpot);

			if (m_itemToPurchase.HasTag(TagEnum.road))
			{
				if (Main.GetInstance().pm.attribs.attribs.ContainsKey("road_level"))
				{
					// The road level comes from a player attribute string; int.Parse throws if
					// that string is not a whole number.
					m_itemToPurchase.SetLevel(int.Parse(Main.GetInstance().pm.attribs.attribs["road_level"]));
				}
				WinMgr.GetInstance().hudWin.ShowPlacementLabel();
			}
			else if (m_itemToPurchase.IsStashable())
			{
				int level = Main.GetInstance().pm.HighestLevelFromStash(m_itemToPurchase.name);
				// A negative result means none of this building is in the stash, so the configured
				// level stays.
				if (level >= 0)
				{
					m_itemToPurchase.SetLevel(level);
				}
			}

			Display display = m_itemToPurchase.display;
			display.SetMoveMode(true);
			m_itemToPurchase.UpdateDisplay();

			if (m_itemToPurchase.GetTagComponent().HasTag(TagEnum.road))
			{
				Util.ShowRoadCircuit();
			}

			GameInputArbitrator gameInput = Main.GetInstance().GameInput;

			m_itemToPurchase.StartPurchaseMode();
			// Locks selection so input stays on the preview until the flow ends.
			gameInput.LockSelection(m_itemToPurchase);

			// animate position on screen
			Util.CenterCameraOnIsoPosition(m_itemToPurchase.isobody.position, () => {
			});
			
			CameraHelper.OrthographicSize = GlobalVars.CAMERA_DEFAULT_ZOOM;
		}
		else if (!multiDrop)
		{
			bool showHelper = false;
			// These are unit offsets around the anchor, not absolute positions.
			List<Vector3> openPositions = GetOpenPositions(m_lastPurchased.isobody.position);
			Vector3 singleOpenPosition = Vector3.zero;
			// With a set of absolute positions already bought, an offset counts only if anchor
			// plus offset is absent; the last such offset wins. Example: offsets (-1,0,0) and
			// (1,0,0), anchor (5,5,0), set holds (4,5,0): only (1,0,0) qualifies.
			if (previouslyPurchased != null)
			{
				foreach(Vector3 v in openPositions)
				{
					if (!previouslyPurchased.Contains(v + m_lastPurchased.isobody.position))
					{
						showHelper = true;
						singleOpenPosition = v;
					}
				}
			}
			else if (openPositions.Count > 0)
			{
				// Without the set, singleOpenPosition stays zero, so the preview is later placed
				// on the anchor's own position.
				showHelper = true;
			}

			if (!showHelper)
			{
				// No free neighbor ends the whole flow, and the caller gets null.
				CancelPurchase();
				return null;
			}

			m_itemToPurchase = GameObjectFactory.CreateEntityByConfig(itemName, Main.GetInstance().pm);
			m_itemToPurchase.gameObject.SetActive(true);
			if (m_itemToPurchase.HasTag(TagEnum.road))
			{
				if (Main.GetInstance().pm.attribs.attribs.ContainsKey("road_level"))
				{
					m_itemToPurchase.SetLevel(int.Parse(Main.GetInstance().pm.attribs.attribs["road_level"]));
				}
			}

			Display display = m_itemToPurchase.display;
			display.SetMoveMode(true);
			m_itemToPurchase.UpdateDisplay();

			GameInputArbitrator gameInput = Main.GetInstance().GameInput;

			// Converts the chosen offset back to an absolute position.
			m_itemToPurchase.SetPosition(singleOpenPosition + m_lastPurchased.isobody.position);
			m_itemToPurchase.StartPurchaseMode();
			// HACK: SetDragger needs to be called after SetPosition because something
			// is getting un-dropped, and this is the quickest way to fix it.
			m_itemToPurchase.SetDragger(m_lastPurchased.isobody.position);
			gameInput.LockSelection(m_itemToPurchase);
		}

		ConfirmationOverlay confirmationOverlay;
		// A multidrop continuation (multiDrop true and firstPurchase false) creates no new
		// preview, so m_itemToPurchase may be null here; hence the null check below.
		if (!multiDrop || firstPurchase)
		{
			confirmationOverlay= m_itemToPurchase.gameObject.AddComponent<SimpleConfirmationOverlay>();
			confirmationOverlay.Init(null, null);
			m_confirmationOverlay = confirmationOverlay;
		}
		else
		{
			// Passing true skips re-initializing the old overlay, because a new overlay is created
			// on the next line.
			AdjustMultidropHelpers(true);
			confirmationOverlay = m_lastPurchased.gameObject.AddComponent<MultidropConfirmationOverlay>();
			confirmationOverlay.Init(m_lastPurchased, m_multidropHelpers);
			m_confirmationOverlay = confirmationOverlay;
		}
		ActionWinController.GetInstance().HideActionWin();
		if (m_itemToPurchase != null)
		{
			m_itemToPurchase.display.FullFrontal();
		}

		return confirmationOverlay;
	}
	
	/// <summary>
	/// Removes the old building from the world first, so its cells do not block the new one, and
	/// sets m_firstPurchase so CompletePurchase checks placement.
	/// </summary>
	public ConfirmationOverlay StartReplace(TagEnum itemName, EntityController oldItem)
	{
		m_oldItemBeingReplaced = oldItem;
		Main.GetInstance().GetWorld().RemoveObjectBuilding(m_oldItemBeingReplaced);
		
		
		m_firstPurchase = true;
		m_itemToPurchase = GameObjectFactory.CreateEntityByConfig(itemName, Main.GetInstance().pm);
		m_itemToPurchase.gameObject.SetActive(true);
		Display display = m_itemToPurchase.display;
		display.SetMoveMode(true);
		m_itemToPurchase.UpdateDisplay();
		
		GameInputArbitrator gameInput = Main.GetInstance().GameInput;
		
		Vector3 o_oldLocation = oldItem.isobody.position;
		// Jitters x and y by up to 1 each way and keeps z; e.g. old (10,10,0) may become
		// (10.4,9.3,0) before EntityClamp adjusts it.
		Vector3 v = new Vector3(o_oldLocation.x + Util.RandomFloatBetween(-1.0F, 1.0F), o_oldLocation.y + Util.RandomFloatBetween(-1.0F, 1.0F), o_oldLocation.z);
		Vector3 m_vector = UnityEngine.Vector3.zero;

		m_vector = Util.EntityClamp(m_itemToPurchase, v);
		m_itemToPurchase.isobody.position = m_vector;
		
		display.FullFrontal();

		gameInput.LockSelection(m_itemToPurchase);
		
		ConfirmationOverlay confirmationOverlay= m_itemToPurchase.gameObject.AddComponent<SimpleConfirmationOverlay>();
		confirmationOverlay.Init(null, null);
		Util.CenterCameraOnIsoPosition(m_itemToPurchase.isobody.position, () => {
		});
		
		ActionWinController.GetInstance().HideActionWin();
		m_confirmationOverlay = confirmationOverlay;
		return confirmationOverlay;
	}

	/// <summary>
	/// Maps iso axis offsets to screen directions: +x to NW, -x to SE, +y to NE, -y to SW; the keys
	/// match GetOpenPositions so the lookup in AdjustMultidropHelpers finds them.
	/// </summary>
	private void CreateMultidropArrows()
	{
		MultidropArrow left, down;
		var up = new MultidropArrow(MultidropArrow.Direction.NW, this);
		var right = new MultidropArrow(MultidropArrow.Direction.NE, this);
		left = new MultidropArrow(MultidropArrow.Direction.SW, this);
		down = new MultidropArrow(MultidropArrow.Direction.SE, this);

		arrows = new Dictionary<Vector3, MultidropArrow>();
		arrows.Add(Vector3.right, up);
		arrows.Add(Vector3.left, down);
		arrows.Add(Vector3.up, right);
		arrows.Add(Vector3.down, left);
	}

	/// <summary>
	/// Only adds helpers until the pool reaches desiredAmount; existing ones are kept, and new ones
	/// start hidden and linked back to this purchaser.
	/// </summary>
	private void CreateMultidropHelpers(int desiredAmount)
	{
		bool isRoad = false;
		if (m_lastPurchased.HasTag(TagEnum.road))
		{
			if (Main.GetInstance().pm.attribs.attribs.ContainsKey("road_level"))
			{
				isRoad = true;
			}
		}
		while (m_multidropHelpers.Count < desiredAmount)
		{
			var e = GameObjectFactory.CreateEntityByConfig(m_lastPurchased.entityId, Main.GetInstance().pm);
			e.gameObject.SetActive(true);
			if (isRoad)
			{
				e.SetLevel(int.Parse(Main.GetInstance().pm.attribs.attribs["road_level"]));
			}
			e.display.Hide();
			e.UpdateDisplay();
			e.SetPurchaser(this);
			m_multidropHelpers.Add(e);
		}
	}

	/// <summary>
	/// Parents helpers and arrows to the anchor so their local placement follows it; all arrows
	/// start inactive until AdjustMultidropHelpers turns on those with an open slot.
	/// </summary>
	private void ReparentMultidropHelpers()
	{
		foreach (EntityController e in m_multidropHelpers)
		{
			Util.Parent(e.gameObject, m_lastPurchased.gameObject);
		}

		foreach (MultidropArrow arrow in arrows.Values)
		{
			Util.Parent(arrow.arrow, m_lastPurchased.gameObject);
			arrow.arrow.SetActive( false );
		}
	}

	// fill in all open spots with multidrop previews
	public void AdjustMultidropHelpers(bool newOverlay = false)
	{
		// Helper positions hold offsets relative to the anchor, as the offset comparison in
		// OnArrowClicked and the addition in SetMultidropPurchase both rely on.
		List<Vector3> openPositions = GetOpenPositions(m_lastPurchased.isobody.position);

		CreateMultidropHelpers(openPositions.Count);
		if (arrows == null)
		{
			CreateMultidropArrows();
		}
		ReparentMultidropHelpers();

		// The i-th helper takes the i-th open offset and any surplus is hidden; e.g. 4 helpers and
		// 2 open offsets show helpers 0 and 1 and hide 2 and 3.
		int i = 0;
		foreach (EntityController e in m_multidropHelpers)
		{
			if (i < openPositions.Count)
			{
				Util.DoDirectMove(e, new Vector3(openPositions[i].x, openPositions[i].y, 0), null);
				e.display.Show();
				var arrow = arrows[openPositions[i]];
				// The arrow sits at twice the offset in screen space, one step past its helper.
				arrow.arrow.transform.localPosition = IsoTransform.iso2Screen(2 * openPositions[i]);
				arrow.arrow.SetActive(true);
			}
			else
			{
				e.display.Hide();
			}
			i++;
		}

		// On a re-layout, the existing overlay is re-pointed at the current anchor and helpers,
		// and its action is applied again.
		if (!newOverlay)
		{
			m_confirmationOverlay.Init(m_lastPurchased, m_multidropHelpers);
			m_confirmationOverlay.ApplyConfirmationAction();
		}
	}

	/// <summary>
	/// Finds the offset whose arrow has the clicked direction, then the helper sitting at that
	/// offset; the last match wins, and null is passed on if no helper matches.
	/// </summary>
	public void OnArrowClicked(MultidropArrow clicked)
	{
		EntityController helperClicked = null;
		Vector3 dir = Vector3.zero;
		foreach (KeyValuePair<Vector3, MultidropArrow> i in arrows)
		{
			if (i.Value.direction == clicked.direction)
			dir = i.Key;
		}
		foreach (EntityController e in m_multidropHelpers)
		{
			Vector3 position = e.isobody.position;
			if (position == dir)
			{
				helperClicked = e;
			}
		}
		Main.GetInstance().inputHandler.OnHomeObjectTap(helperClicked);
	}

	/// <summary>
	/// Probes the four neighbors one footprint away, in order -x, +x, -y, +y, and returns unit
	/// offsets. Example: box (2,2,1) and origin (4,4,0) probe (2,4), (6,4), (4,2) and (4,6).
	/// </summary>
	private List<Vector3> GetOpenPositions(Vector3 origin)
	{
		List<Vector3> result = new List<Vector3>();
		Vector3 bounds = m_lastPurchased.isobody.box;
		Vector3 proposedLocation;

		proposedLocation = origin;
		proposedLocation.x += -1 * bounds.x;
		proposedLocation.y += 0 * bounds.y;
		if (Util.MultidropPlacementAllowed(m_lastPurchased,proposedLocation))
		{
			result.Add(new Vector3(-1, 0, 0));
		}
		
		proposedLocation = origin;
		proposedLocation.x += 1 * bounds.x;
		proposedLocation.y += 0 * bounds.y;
		if (Util.MultidropPlacementAllowed(m_lastPurchased,proposedLocation))
		{
			result.Add(new Vector3(1, 0, 0));
		}
		
		proposedLocation = origin;
		proposedLocation.x += 0 * bounds.x;
		proposedLocation.y += -1 * bounds.y;
		if (Util.MultidropPlacementAllowed(m_lastPurchased,proposedLocation))
		{
			result.Add(new Vector3(0, -1, 0));
		}

		proposedLocation = origin;
		proposedLocation.x += 0 * bounds.x;
		proposedLocation.y += 1 * bounds.y;
		if (Util.MultidropPlacementAllowed(m_lastPurchased,proposedLocation))
		{
			result.Add(new Vector3(0, 1, 0));
		}

		return result;
	}

	public bool IsUpgradable()
	{
		return true;
	}

	/// <summary>
	/// Needs StartReplace to have set the old item; citizens move to the new building before the
	/// normal completion runs.
	/// </summary>
	public string CompleteReplacement()
	{
		m_oldItemBeingReplaced.TransferCitizens( m_itemToPurchase );
		return CompletePurchase();
	}
	
	public string CompletePurchase()
	{
		HashSet<Vector3> _;
		return CompletePurchase(out _);
	}

	/// <summary>
	/// The coroutine runs up to its yield at once and resumes after a fixed update, by which time
	/// InsertEntity in CompletePurchase has already run in the same frame.
	/// </summary>
	IEnumerator DelayedShowRoadCircuit() 
	{
		yield return new WaitForFixedUpdate();
		if (Util.GetCurrentWorldTownHall() != null)
		{
			Util.GetCurrentWorldTownHall().CheckTownHallConnections(true);
		}
		Util.ShowRoadCircuit();
	}

	IEnumerator DelayedHideRoadCircuit() 
	{
		yield return new WaitForFixedUpdate();
		Util.HideRoadCircuit();
	}

	/// <summary>
	/// Returns null on success or an error message; the out set stays null on early failures.
	/// </summary>
	public string CompletePurchase(out HashSet<Vector3> o_previouslyPurchasedThisUpdate)
	{
		o_previouslyPurchasedThisUpdate = null;
		
		// Because && binds tighter, placement is checked for a first purchase, or while the
		// pending item is being dragged.
		if (m_firstPurchase || m_itemToPurchase != null && m_itemToPurchase.IsDragging())
		{
			if (!Util.BuildingPlacementAllowed(m_itemToPurchase, null))
			{
				return Main.GetInstance().miscMessagesMgr.GetWithLoc("global_cant_place");
			}
			if (m_itemToPurchase.GetTagComponent().HasTag(TagEnum.town_hall) )
			{
				
				ICollection<EntityController> buildsNearTile = Main.GetInstance().GetWorld().GetBuildsInEntityOfType(m_itemToPurchase, TagEnum.debris);
				Main.GetInstance().GetWorld().ReleaseLastList();
				// Debris inside the new town hall's footprint is deleted and removed from the
				// simulation.
				foreach (EntityController tile in buildsNearTile)
				{
					Main.GetInstance().DeleteGameObject(tile);
					Main.GetInstance().RemoveFromSimulation(tile);
				}
				
				ICollection<EntityController> goodyHuts = Main.GetInstance().GetWorld().GetBuildsInEntityOfType(m_itemToPurchase, TagEnum.goody_hut);
				Main.GetInstance().GetWorld().ReleaseLastList();
				foreach (EntityController tile in goodyHuts)
				{
					// Each goody hut is taken out of the world index, moved to a point derived
					// from the town hall's attack bounds, then re-added so the index matches its
					// new position.
					Vector3 toLocation = Util.SquareIntersect(tile.isobody.position, m_itemToPurchase.GetAttackBounds(), 1, 30);
					Main.GetInstance().GetWorld().RemoveObjectBuilding(tile);
					tile.ForcePosition(toLocation);
					tile.isobody.MarkPositionSafeForPersistence();
					Main.GetInstance().GetWorld().AddObjectBuilding(tile);
					Main.GetInstance().UpdateEntity(tile);
				}
			}
		}

		if (m_itemToPurchase != null)
		{
			// A non-null message aborts here, after any town hall clearing above has already run.
			string damnErrorString = m_itemToPurchase.CanMakeDraggablePurchase(m_confirmationOverlay);
			if (damnErrorString != null)
			{
				return damnErrorString;
			}
		}

		// Otherwise the current anchor, for example a helper promoted by SetMultidropPurchase, is
		// what gets completed.
		if (m_firstPurchase || (m_itemToPurchase != null && m_itemToPurchase.IsDraggablePurchase()))
		{
			m_lastPurchased = m_itemToPurchase;
		}

		EntityController thisRoundPurchased = m_lastPurchased;
		HashSet<Vector3> draggablesPurchased = thisRoundPurchased.GetPreviouslyPurchasedThisUpdate();
		o_previouslyPurchasedThisUpdate = draggablesPurchased;

		// A non-negative index means the building came from the stash; non-road buildings take
		// that index as their level, while roads keep the level set earlier.
		int stashIndex = Main.GetInstance().pm.RemoveFromStash(thisRoundPurchased.name);
		if (stashIndex >= 0)
		{
			thisRoundPurchased.OnCompletePurchase(true, draggablesPurchased.Count, false, 0);
			if (!thisRoundPurchased.HasTag(TagEnum.road))
			{
				thisRoundPurchased.SetLevel(stashIndex);
			}
		}
		else
		{
			thisRoundPurchased.isobody.MarkPositionSafeForPersistence();
			thisRoundPurchased.OnCompletePurchase(false, draggablesPurchased.Count, false, 0);
		}

		if (thisRoundPurchased.GetTagComponent().HasTag(TagEnum.road))
		{
			Main.GetInstance().StartCoroutine(DelayedShowRoadCircuit());
		}

		// A first purchase or a non-multidrop item ends the flow and unlocks input; a multidrop
		// item also puts every instance with the same entityId into purchase mode so each can
		// spawn further drops.
		if (m_firstPurchase || !thisRoundPurchased.IsMultiDrop())
		{
			Main.GetInstance().GameInput.UnlockSelection(false);
			Main.GetInstance().GameInput.SetMoveHappened(false);
			if (thisRoundPurchased.IsMultiDrop())
			{
				thisRoundPurchased.SetPurchaser(this);
				foreach (EntityController c in Main.GetInstance().tagQuery.Get(thisRoundPurchased.entityId))
				{
					c.StartPurchaseMode();
				}
			}
			// Select the new building because it's just the right UX
			if (thisRoundPurchased.GetTagComponent().HasTag(TagEnum.citizen_home))
			{
				Main.GetInstance().GameInput.ChangeSelection(null, false);
			}
			else
			{
				Main.GetInstance().GameInput.ChangeSelection(thisRoundPurchased, true);
			}
			
		}
		else
		{
			// During a multidrop chain, selection stays locked and only the highlight is dropped.
			thisRoundPurchased.display.EndFullFrontal();
		}
		
		Main.GetInstance().SavePlayerState();
		
		Main.GetInstance().InsertEntity(thisRoundPurchased);
		
		if (thisRoundPurchased.HasTag(TagEnum.blessing))
		{
			Util.ShowOnPurchaseBuildingBuffEffect(thisRoundPurchased, thisRoundPurchased.GetBoostType());
		}
		
		m_itemToPurchase = null;
		
		if (m_confirmationOverlay != null)
		{
			m_confirmationOverlay.Destroy();
			// The overlay gets its own cleanup first, then Unity removes the component.
			Object.Destroy(m_confirmationOverlay);
			m_confirmationOverlay = null;
		}
		GlobalVars.isPurchasingBuilding = false;

		return null;
	}

	/// <summary>
	/// Switches the anchor, detaching the old one, and lays the helpers out around the new one with
	/// the existing overlay.
	/// </summary>
	public void MoveMultidropPurchase(EntityController other)
	{
		if (m_lastPurchased != null)
		{
			m_lastPurchased.RemovePurchaser();
			m_lastPurchased.display.EndFullFrontal();
		}
		m_lastPurchased = other;
		AdjustMultidropHelpers(false);
	}

	/// <summary>
	/// Promotes a helper to anchor: its relative offset becomes absolute by adding the old anchor
	/// position, e.g. (1,0,0) + (4,4,0) = (5,4,0), so this addition must run before m_lastPurchased
	/// is replaced. Removing it from the list keeps CancelPurchase from pooling it.
	/// </summary>
	public void SetMultidropPurchase(EntityController purchase)
	{
		m_lastPurchased.RemovePurchaser();
		purchase.isobody.position += m_lastPurchased.isobody.position;
		m_lastPurchased = purchase;
		m_multidropHelpers.Remove(m_lastPurchased);
		
		m_lastPurchased.display.SetAlphaMode(false);
	}
	
	/// <summary>
	/// Tears down every piece of purchase state and returns previews to the pools; a multidrop
	/// pending item skips its own CancelPurchase.
	/// </summary>
	public void CancelPurchase()
	{
		if (m_itemToPurchase != null)
		{
			if (!m_itemToPurchase.IsMultiDrop())
			{
				m_itemToPurchase.CancelPurchase();
			}
			// With an anchor present, the road circuit is hidden in the anchor branch below
			// instead.
			if (m_lastPurchased == null && m_itemToPurchase.GetTagComponent().HasTag(TagEnum.road))
			{
				Main.GetInstance().StartCoroutine(DelayedHideRoadCircuit());
			}
			
			if (m_itemToPurchase.display != null)
			{
				m_itemToPurchase.display.EndFullFrontal();
			}
			GameObjectFactory.AddToEntityPool(m_itemToPurchase.entityId, m_itemToPurchase);
			if (m_itemToPurchase.HasTag(TagEnum.road))
			{
				WinMgr.GetInstance().hudWin.HidePlacementLabel();
			}
			m_itemToPurchase = null;
		}

		if (m_multidropHelpers.Count > 0)
		{
			foreach (EntityController e in m_multidropHelpers)
			{
				e.RemovePurchaser();
				e.display.Show();
				e.display.EndFullFrontal();
				GameObjectFactory.AddToEntityPool(e.entityId, e);
			}
			m_multidropHelpers.Clear();
		}

		if (m_lastPurchased != null)
		{
			if (m_lastPurchased.GetTagComponent().HasTag(TagEnum.road))
			{
				Main.GetInstance().StartCoroutine(DelayedHideRoadCircuit());
			}
			m_lastPurchased.RemovePurchaser();
			m_lastPurchased.display.EndFullFrontal();
			if (m_lastPurchased.IsMultiDrop())
			{
				// Ends purchase mode on every instance of the entity, mirroring the loop in
				// CompletePurchase.
				foreach (EntityController c in Main.GetInstance().tagQuery.Get(m_lastPurchased.entityId))
				{
					c.EndPurchaseMode();
				}
			}
			m_lastPurchased.EndPurchaseMode();
			if (m_lastPurchased.HasTag(TagEnum.road))
			{
				WinMgr.GetInstance().hudWin.HidePlacementLabel();
			}
			m_lastPurchased = null;
		}

		if (arrows != null)
		{
			foreach (MultidropArrow arrow in arrows.Values)
			{
				GameObjectFactory.AddToSpritePool(arrow.arrow.name, arrow.arrow);
			}
			// Cleared so the next AdjustMultidropHelpers builds fresh arrows.
			arrows = null;
		}

		if (m_confirmationOverlay != null)
		{
			m_confirmationOverlay.Destroy();
			Object.Destroy(m_confirmationOverlay);
			m_confirmationOverlay = null;
		}

		Main.GetInstance().GameInput.UnlockSelection(false);
		Main.GetInstance().GameInput.DoUnselect(false);
		m_firstPurchase = true;
		GlobalVars.isPurchasingBuilding = false;
		ActionWinController.GetInstance().SetOnMove(false);
	}

	/// <summary>
	/// A store id of -1 fails at once with onFail(false); otherwise the purchase manager reports
	/// through the callbacks.
	/// </summary>
	public void BeginCashPurchase(
		TagEnum itemName,
		System.Action<string> onSuccess, System.Action<bool> onFail)
	{
		m_itemToPurchase = GameObjectFactory.CreateEntityByConfig(itemName, Main.GetInstance().pm);
		int storeId = m_itemToPurchase.GetStoreId();
		if (storeId == -1)
		{
			onFail(false);
			return;
		}
		Main.GetInstance().m_purchaseMgr.PurchaseItem(storeId, 1, onSuccess, onFail);
	}
	
	/// <summary>
	/// Creates the entity only to grant its reward and read its cost, then destroys it.
	/// </summary>
	public void PurchaseResourcePackage(TagEnum itemName,string transactionId = null)
	{
		m_itemToPurchase = GameObjectFactory.CreateEntityByConfig(itemName, Main.GetInstance().pm);
		
		m_itemToPurchase.OnCompletePurchase(false, 0, true, 0);
		if (m_itemToPurchase.GetCostType() == TagEnum.CASH)
		{
			int gems = Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
			// The cost is stored in hundredths, so 499 becomes 4.99 for the revenue reports; the
			// last call receives the raw integer amount.
			double costAmount = (double)m_itemToPurchase.GetCostAmount()/(double)100;
			Analytics.Platform.RevenueEvent(
				(int)gems,
				"usd",
				"store",
				0,
				itemName,
				(double)costAmount,
				m_itemToPurchase.GetResourceAmount(),
				transactionId
				);
			
			SocialNetworkMgr.instance.LogPurchaseFacebook ((float)costAmount, "USD", null);
			
			Adjust.trackRevenue(m_itemToPurchase.GetCostAmount(), null, null);
		}
	
		Object.Destroy(m_itemToPurchase.gameObject);
		m_itemToPurchase = null;
	}
}
