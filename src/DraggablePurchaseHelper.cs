/*
 * Places a dragged entity and its copies, or buys a single entity through confirm and cancel
 * actions. SetDragger must come before OnMoveStart, because it creates the copy list that the
 * waypoint callback and GetBridge index into. OnMoveStart creates the waypoint and pathing helpers
 * and starts pathing with the wall evaluator when ec is a wall, otherwise the road evaluator.
 * OnMoving marks each vacated cell as Traced and, once input settles, searches a path from the
 * anchor; the waypoint callback then lays pooled copies along it and counts the usable ones in
 * m_bridgeIndex. CanMakeDraggablePurchase checks cost and cap before calling PurchaseBridges,
 * while CancelPurchase returns every copy to the pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DraggablePurchaseHelper
{
	/// <summary>
	/// The entity being dragged or bought; its entityId decides which type of copy is created and
	/// which pool copies return to.
	/// </summary>
	EntityController ec;

	//	prepurchase mode vars
	private bool m_prepurchase = false;
	ItemPurchaser m_purchaser;
	Action m_confirmAction;
	Action m_cancelAction;
	private bool m_purchaseMode = false;

	//	draggable mode vars
	private bool m_dragger = false;
	/// <summary>
	/// Start point of every path search; only SetDragger sets it.
	/// </summary>
	private Vector3 m_anchor;
	private Vector3 m_lastPosition;
	private List<Vector3> m_tracedPositions = null; //positions that have been occupied by the bridge being drawn

	private bool m_stopping = false;
	private bool m_placeable = false;
	/// <summary>
	/// Number of copies in use on the current path: m_bridges[0, m_bridgeIndex) are placed by
	/// PurchaseBridges, the rest are hidden or pooled. It is also the quantity shown in the cost
	/// label.
	/// </summary>
	private int m_bridgeIndex = 0;
	/// <summary>
	/// Kept across path recalculations so copies are created only when a path grows; null outside
	/// drag mode.
	/// </summary>
	private List<EntityController> m_bridges = null;

	private SelectedInfoWinController m_selectedInfoWinController = null;

	WaypointHelper m_waypointer = null;
	PathingHelper m_pathingHelper = null;

	public DraggablePurchaseHelper(EntityController ec)
	{
		this.ec = ec;
	}

	public bool IsDragging()
	{
		return m_dragger;
	}

	public void SetDragger(Vector3 anchor)
	{
		m_dragger = true;
		m_anchor = anchor;
		m_bridges = new List<EntityController>();
	}

	public void SetSelectedInfoWin(SelectedInfoWinController controller)
	{
		m_selectedInfoWinController = controller;
		// The label is set one fixed update later through Main's coroutine runner, with a count of
		// zero; the waypoint callback updates it once a path exists.
		Main.GetInstance().StartCoroutine(DelaySetCost());
	}

	private IEnumerator DelaySetCost()
	{
		yield return new WaitForFixedUpdate();

		m_selectedInfoWinController.SetCostLabel(ec, 0, 0);
	}

	public void OnMoveStart()
	{
		if (m_dragger)
		{
			if (m_waypointer == null)
			{
				m_waypointer = new WaypointHelper(ec);
				// Each new path re-lays copies from index 0, so a shorter path reuses the first
				// copies and hides the rest.
				m_waypointer.allWaypointsAddedCallback = delegate{
					if (!m_dragger)
					{
						return;
					}

					List<Vector3> waypoints = m_waypointer.GetAllWaypoints();
					m_placeable = true;
					m_bridgeIndex = 0;
					// With fewer than 3 waypoints nothing changes, not even the label. Otherwise
					// waypoints 2 to Count-2 get copies: with 6 waypoints, indices 2, 3 and 4.
					if (waypoints != null && waypoints.Count >= 3)
					{
						for (int i = 2; i < waypoints.Count-1; i++)
						{
							Vector3 point = waypoints[i];
							EntityController bridge = GetBridge(m_bridgeIndex);
							// Only x and y come from the waypoint; z is the dragged entity's last
							// position.
							bridge.SetPosition(new Vector3(point.x, point.y, m_lastPosition.z));
							bool roadToNotMatch;
							bool wallToNotMatch;
							bool roadFromNotMatch;
							if (Util.BuildingPlacementAllowed(bridge, out roadToNotMatch, out wallToNotMatch, out roadFromNotMatch))
							{
								bridge.display.SetFootprintColor(Color.green);
							}
							else
							{
								// A wall failing on any road or wall match, or a road failing on
								// the road-to match or on wall-to without road-from, is skipped
								// rather than marked red. The decrement cancels the increment
								// below, so the same copy moves to the next waypoint and
								// placeability is unaffected. A copy skipped at the last waypoint
								// sits at m_bridgeIndex and is hidden by the loop below.
								if ((bridge.entityId == TagEnum.wall && (roadToNotMatch || wallToNotMatch || roadFromNotMatch))
									|| (bridge.entityId == TagEnum.road && (roadToNotMatch || (wallToNotMatch && !roadFromNotMatch))))
								{
									m_bridgeIndex--;
								}
								else{
									bridge.display.SetFootprintColor(Color.red);
									m_placeable = false;
								}
							}
							m_bridgeIndex++;
						}

						//hide the bridges that are not used
						for (int i = m_bridgeIndex; i < m_bridges.Count; i++)
						{
							m_bridges[i].display.SetMoveMode(false);
							m_bridges[i].display.Hide();
						}

						//fixes the cost in the info win
						if (m_selectedInfoWinController != null)
						{
							m_selectedInfoWinController.SetCostLabel(ec, m_bridgeIndex, 0);
						}
					}
				};
			}

			if (m_pathingHelper == null)
			{
				m_pathingHelper = new PathingHelper(ec, m_waypointer);
			}

			// The start position becomes the first cell traced when OnMoving sees a change.
			m_lastPosition = ec.isobody.position;
			if (ec.IsWall())
			{
				m_pathingHelper.Start(ec, PathEvaluatorMgr.WallEvaluator);
			}
			else
			{
				m_pathingHelper.Start(ec, PathEvaluatorMgr.RoadEvaluator);
			}
		}
	}

	public void OnMoving(Vector3 endPosition)
	{
		if (m_dragger)
		{

			Vector3 newPos = endPosition;
			// Repeated events at the same position start no extra trace or coroutine.
			if (m_lastPosition != newPos)
			{
				if (m_tracedPositions == null)
				{
					m_tracedPositions = new List<Vector3>();
				}

				//track where the last position was
				m_tracedPositions.Add(m_lastPosition);
				Main.GetInstance().GetWorld().SetCode(m_lastPosition, World.GridCode.Traced, true);
				m_lastPosition = newPos;

				// Every change starts its own delayed coroutine. Only one whose captured position
				// still equals m_lastPosition after the delay searches, so a burst of moves yields
				// one search.
				Main.GetInstance().StartCoroutine(TryStartPathing(m_lastPosition));
			}
		}
	}

	private IEnumerator TryStartPathing(Vector3 position)
	{
		yield return new WaitForSeconds(GlobalVars.PLACEMENT_FIND_PATH_DELAY);

		//if the position is the same, our input has calmed down
		if (position == m_lastPosition)
		{
			// Results arrive through the allWaypointsAddedCallback set in OnMoveStart.
			m_pathingHelper.FindPathImmed(m_anchor, m_lastPosition, m_waypointer);
		}
	}

	/**
	 *	Frees up tiles that were previously blocked during drag phase
	 */
	public void ClearTracedCodes()
	{
		// Does nothing outside drag mode; the list is emptied but kept for the next drag.
		if (m_dragger && m_tracedPositions != null)
		{
			World world = Main.GetInstance().GetWorld();
			foreach (Vector3 pos in m_tracedPositions)
			{
				world.SetCode(pos, World.GridCode.Traced, false);
			}

			m_tracedPositions.Clear();
		}
	}

	EntityController GetBridge(int index)
	{
		// Copies are made lazily. Callers raise the index by at most one per step, so it is never
		// more than one past the end.
		if (m_bridges.Count-1 < index)
		{
			EntityController bridge = GameObjectFactory.CreateEntityByConfig(ec.entityId, Main.GetInstance().pm);
			bridge.gameObject.SetActive(true);

			//Special handling for ageable roads
			if (Tag.HasTag(bridge, TagEnum.road))
			{
				if (Main.GetInstance().pm.attribs.attribs.ContainsKey("road_level"))
				{
					// int.Parse throws if the stored road_level is not an integer.
					bridge.SetLevel(int.Parse(Main.GetInstance().pm.attribs.attribs["road_level"]));
				}
			}

			bridge.display.FullFrontal();
			bridge.UpdateDisplay();
			m_bridges.Add(bridge);
		}

		// Reused copies hidden by an earlier, longer path are shown again here.
		m_bridges[index].display.SetMoveMode(true);
		m_bridges[index].display.Show();
		return m_bridges[index];
	}

	void ClearBridges()
	{
		// The loop variable shadows the field, so the pool key is read through this.ec. Every copy
		// is pooled, including those in use.
		foreach (EntityController ec in m_bridges)
		{
			ec.display.EndFullFrontal();
			ec.display.SetMoveMode(false);
			ec.display.Show();
			GameObjectFactory.AddToEntityPool(this.ec.entityId, ec);
		}
	}

	void PurchaseBridges()
	{
		using (new DeferSavePlayerStateObject())
		{
			//don't use all bridges, just the ones you can afford
			int i = 0;
			List<EntityController> bridgePlaced = new List<EntityController>();
			for (; i < m_bridgeIndex; i++)
			{
				EntityController bridge = m_bridges[i];
				bridge.display.EndFullFrontal();
				bridge.display.SetMoveMode(false);
				bridge.display.Show();

				// A non-negative result is treated as a stashed item: the copy completes as
				// from-stash and, unless it is a road, takes that value as its level. A negative
				// result completes as a normal purchase, passing the index and the total count.
				int ageToPlace = Main.GetInstance().pm.RemoveFromStash(bridge.name);
				if (ageToPlace >= 0)
				{
					bridge.OnCompletePurchase(true, i);

					if (!Tag.HasTag(bridge, TagEnum.road))
					{
						bridge.SetLevel(ageToPlace);
					}
				}
				else{
					bridge.OnCompletePurchase(false, i, false, m_bridgeIndex);
				}

				//Houston we have a bridge
				bridgePlaced.Add(bridge);
			}

			if (bridgePlaced.Count > 0)
			{
				// All placed copies are inserted in one call, under the player id of the first
				// copy.
				Main.GetInstance().InsertEntitiesOfPlayer(bridgePlaced[0].pm.id, bridgePlaced);
			}

			//return the rest to pool
			i = m_bridgeIndex;
			for (; i < m_bridges.Count; i++)
			{
				EntityController bridge = m_bridges[i];
				bridge.display.EndFullFrontal();
				bridge.display.SetMoveMode(false);
				bridge.display.Show();
				GameObjectFactory.AddToEntityPool(ec.entityId, bridge);
			}
		}
	}

	void EndDragger()
	{
		m_dragger = false;
		m_placeable = false;
		// The list is dropped without pooling; callers handle the copies first through
		// ClearBridges or PurchaseBridges.
		m_bridges = null;
	}

	public HashSet<Vector3> GetPreviouslyPurchasedThisUpdate()
	{
		HashSet<Vector3> previouslyPurchased = new HashSet<Vector3>();
		// Outside drag mode this returns an empty set.
		if (m_dragger)
		{
			for(int i = 0; i < m_bridgeIndex; ++i)
			{
				previouslyPurchased.Add(m_bridges[i].isobody.position);
			}
		}
		return previouslyPurchased;
	}

	/**
	 * Returns the error message, if any, when making a draggable purchase.
	 */
	public string CanMakeDraggablePurchase(ConfirmationOverlay overlay)
	{
		if (m_dragger)
		{
			// Goes on when every copy is placeable, or when none is in use and only the dragged
			// entity itself counts.
			if (m_placeable || m_bridgeIndex == 0)
			{
				int numExistingGatesBases = 0;
				if (ec.entityId == TagEnum.wall)
				{
					// For walls, gate bases are subtracted from the count of entities with the
					// same id.
					numExistingGatesBases = Main.GetInstance().tagQuery.Get(TagEnum.gate_base).Count;
				}
				int numExistingEntitiesOfSameType = Main.GetInstance().tagQuery.Get(ec.entityId).Count - numExistingGatesBases;

				//number of additional stashed entities we have that can be placed without a purchase
				int numStashed = Main.GetInstance().pm.GetStashCount(ec.name);
				//total amount of objects of this type we can currently support
				int supportCap = Main.GetInstance().pm.GetTotalMaxStat(ec.entityId);

				bool hasRampingCosts = MarketItemConfig.HasRampingCosts(this.ec.entityId);
				TagEnum costType;
				if (hasRampingCosts)
				{
					costType = MarketItemConfig.GetRampingCost(this.ec.entityId, numExistingEntitiesOfSameType + 1).tag;
				}
				else
				{
					costType = ec.GetCostType();
				}

				//total number of entities with this name that will be present in the world
				int totalDraggableCount = numExistingEntitiesOfSameType + m_bridgeIndex + 1;
				// Stashed items are used before buying; a zero or negative result means nothing is
				// paid.
				int numNeedsPurchased = (m_bridgeIndex + 1) - numStashed;
				int totalPlayerCurrency = Main.GetInstance().pm.GetTotalStat(costType);
				int totalActualCost = 0;

				if (hasRampingCosts)
				{
					while (numNeedsPurchased > 0)
					{
						// Each bought item is priced at its position in the final count. For a
						// total of 15 with 3 to buy, the ramping costs at 13, 14 and 15 are
						// summed.
						totalActualCost += MarketItemConfig.GetRampingCost(this.ec.entityId, totalDraggableCount - (numNeedsPurchased - 1)).GetAmount();
						numNeedsPurchased--;
					}
				}
				else if (numNeedsPurchased > 0)
				{
					totalActualCost = numNeedsPurchased * ec.GetCostAmount();
				}

				if (totalActualCost > totalPlayerCurrency)
				{
					// On a shortfall, a buy popup opens for the missing amount with the overlay's
					// confirmation action. The method then returns an empty string, not null or a
					// message.
					WinMgr.GetInstance().ShowResourceBuyPopup(totalActualCost - totalPlayerCurrency, costType, string.Empty, ec.name, 1, overlay.GetConfirmationAction());
					return string.Empty;
				}

				// Over the support cap, the message depends on whether Util reports an age
				// requirement for the larger count.
				if(totalDraggableCount > supportCap)
				{
					int ageRequirement = Util.GetAgeRequirement(ec.entityId, m_bridgeIndex + 1, false);
					if(ageRequirement < 0)
					{
						return UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("global_object_limit");
					}
					else
					{
						return UIMarkup.errorColor + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_requires_age"), Age.GetAgeName(ageRequirement));
					}
				}
				else
				{
					// Copies are placed only here, once cost and cap pass; the method then returns
					// null, as it does outside drag mode.
					PurchaseBridges();
				}
			}
			else
			{
				return Main.GetInstance().miscMessagesMgr.GetWithLoc("global_cant_place");
			}
		}
		return null;
	}

	public void Select()
	{
		// Acts only in prepurchase mode with a confirmation action set.
		if (m_prepurchase && m_confirmAction != null)
		{
			m_purchaser.SetMultidropPurchase(ec);
			m_confirmAction.Invoke();
		}
	}

	public bool IsPurchaseMode()
	{
		return m_purchaseMode;
	}

	public bool IsPrepurchase()
	{
		return m_prepurchase;
	}

	public void StartPurchaseMode()
	{
		m_purchaseMode = true;
		if (m_selectedInfoWinController != null)
		{
			m_selectedInfoWinController.SetLevelLabel(ec);
		}
	}

	public void EndPurchaseMode()
	{
		m_purchaseMode = false;
		if (m_selectedInfoWinController != null)
		{
			m_selectedInfoWinController.SetLevelLabel(ec);
		}
	}

	public void CancelPurchase()
	{
		if (m_dragger)
		{
			ClearBridges();
			EndDragger();
		}

		//cancel operation for the purchase
		if (m_purchaseMode && m_cancelAction != null)
		{
			m_cancelAction.Invoke();
		}
		// Runs even outside drag and purchase modes, so every cancel resets the move flag and the
		// level label.
		Main.GetInstance().GameInput.SetMoveHappened(false);
		EndPurchaseMode();
	}

	public void SetPurchaser(ItemPurchaser purchaser)
	{
		m_purchaser = purchaser;
		// Setting a purchaser also switches purchase mode on.
		m_purchaseMode = true;
	}

	public void RemovePurchaser()
	{
		m_prepurchase = false;
		m_purchaser = null;
		ec.display.SetAlphaMode(false);
	}

	public void SetConfirmationAction(Action action)
	{
		m_prepurchase = true;
		m_confirmAction = action;
		// Alpha mode stays on until RemovePurchaser switches it off.
		ec.display.SetAlphaMode(true);
	}

	public void SetCancelAction(Action action)
	{
		m_cancelAction = action;
	}

	public void OnCompletePurchase(bool fromStash)
	{
		EndDragger();
		m_prepurchase = false;
		EndPurchaseMode();
	}

}
