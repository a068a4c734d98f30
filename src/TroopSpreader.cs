/*
 * Hands out attack positions around a target so troops attacking it don't stack. RequestPosition
 * starts at the attacker's own angle to the target. GetTroopSpreadPosition then alternates right
 * and left in steps of pi/50 until CalculatePosition yields a spot farther than TROOP_SPREAD from
 * every spot already taken for that target. Taken spots are kept per target in a static dictionary
 * shared by all callers until FreeTarget drops that target's record.
 */
using System.Collections.Generic;
using UnityEngine;

public class TroopSpreader 
{
	private enum Side
	{
		LEFT,
		RIGHT,
	}
	
	private class TargetRecord
	{
		public List<Vector2> m_takenPositions = new List<Vector2>();
	}
	
	private static Dictionary<EntityController, TargetRecord> m_targetRecords = new Dictionary<EntityController, TargetRecord>();
	
	public static Vector2 RequestPosition(EntityController source, EntityController target)
	{
		return GetTroopSpreadPosition(source, target, Side.RIGHT, 0);
	}
	
	private static Vector2 GetTroopSpreadPosition(EntityController source, EntityController target, Side side, int count)
	{
		TargetRecord targetRecord;
		m_targetRecords.TryGetValue(target, out targetRecord);
		if (targetRecord == null)
		{
			targetRecord = new TargetRecord();
			m_targetRecords.Add(target, targetRecord);
		}
		
		Bounds attackBounds = target.GetAttackBounds();
		Vector2 targetPos = attackBounds.center;
		
		float targetExtentsX = attackBounds.extents.x;
		float targetToAttackerAngle = Mathf.Atan2 ( source.isobody.position.y - targetPos.y, source.isobody.position.x - targetPos.x );
		while(true)
		{
			Vector2 possiblePosition = CalculatePosition(source, targetPos, targetExtentsX, targetToAttackerAngle, side, count);
			// At count 100 the offset reaches 2pi, and the candidate is taken even if crowded,
			// which ends the search.
			if(count >= 100)
			{
				RegisterTakenPosition(targetRecord, possiblePosition);
			}
			else if(IsPositionAvailable(targetRecord, possiblePosition))
			{
				RegisterTakenPosition(targetRecord, possiblePosition);
			}
			else
			{
				// Each count is tried right, then left, and count grows only after a failed left
				// try: R0, L0, R1, L1 and so on. At count 0 both sides give the same angle.
				if(side == Side.LEFT)
				{
					side = Side.RIGHT;
					count++;
					continue;
				}
				else
				{
					side = Side.LEFT;
					continue;
				}
			}
			
			return possiblePosition;
		}
	}
	
	private static void RegisterTakenPosition(TargetRecord targetRecord, Vector2 position)
	{
		targetRecord.m_takenPositions.Add(position);
	}
	
	private static bool IsPositionAvailable(TargetRecord targetRecord, Vector2 possiblePosition)
	{
		bool isAvailable = true;
		
		float guardSqr = GlobalVars.TROOP_SPREAD * GlobalVars.TROOP_SPREAD;
		
		for(int i = 0; i < targetRecord.m_takenPositions.Count; ++i)
		{
			// A spot at or within TROOP_SPREAD of any taken spot counts as taken; comparing
			// squared lengths avoids a square root.
			if((targetRecord.m_takenPositions[i] - possiblePosition).SqrMagnitude() <= guardSqr)
			{
				isAvailable = false;
				break;
			}
		}	

		
		return isAvailable;
	}
	
	private static Vector2 CalculatePosition(EntityController source, Vector2 targetPos, float targetExtentsX, float targetToAttackerAngle, Side side, int count)
	{
		Vector2 attackerPos;
		float attackRadius = source.GetAttackRadius();
		float spreadTheta;
		Vector3 oldPosition = source.isobody.position;
		if ( side == Side.LEFT)
		{
			spreadTheta =  targetToAttackerAngle - ((float)count / 50f * Mathf.PI);
		}
		else
		{
			spreadTheta = targetToAttackerAngle + ((float)count / 50f * Mathf.PI);
		}
		
		
		float cosTargetAttackerAngle = Mathf.Cos ( targetToAttackerAngle ); 
		float sinTargetAttackerAngle = Mathf.Sin ( targetToAttackerAngle );
			
		float cosTheta = Mathf.Cos ( spreadTheta ); 
		float sinTheta = Mathf.Sin ( spreadTheta );
		float side1Distance = targetExtentsX;
		
		
		if(source.IsRangedUnit())
		{
			
			float distToEnemy =  Util.GetAttackDistanceFromObject(targetExtentsX, targetPos, oldPosition);
			float diff = Vector3.Distance(targetPos, oldPosition);
			// A ranged source already in range uses its current offset along the dominant axis as
			// the half size, so it keeps its present distance.
			if(distToEnemy < attackRadius)
			{
				float legMultiplier;
				if(Mathf.Abs(cosTargetAttackerAngle) > Mathf.Abs(sinTargetAttackerAngle))
				{
					legMultiplier = diff * cosTargetAttackerAngle;
				}
				else
				{
					legMultiplier = diff * sinTargetAttackerAngle;
				}
				
				// Dividing by the larger of |cos| and |sin| puts the point on a square around the
				// target, not a circle; at 45 degrees with half size 10 the distance is about
				// 14.1, giving (10, 10).
				if ( Mathf.Abs(cosTheta) > Mathf.Abs(sinTheta) )
				{
					side1Distance = legMultiplier / cosTheta;
				}
				else
				{
					side1Distance = legMultiplier / sinTheta;
				}
				
			}
			else
			{
				if ( Mathf.Abs(cosTheta) > Mathf.Abs(sinTheta) )
				{
					side1Distance = ( attackRadius + targetExtentsX ) / cosTheta ;
				}
				else
				{
					side1Distance = ( attackRadius + targetExtentsX ) / sinTheta ;
				}
			}
			
		}
		else
		{
			if ( Mathf.Abs(cosTheta) > Mathf.Abs(sinTheta) )
			{
				side1Distance = ( attackRadius + targetExtentsX ) / cosTheta;
			}
			else
			{
				side1Distance = ( attackRadius + targetExtentsX ) / sinTheta;
			}
		}
		attackerPos = Mathf.Abs(side1Distance) * new Vector2(cosTheta, sinTheta) + targetPos;
		
		return attackerPos;
	}
	
	public static void FreeTarget(EntityController target)
	{
		if(m_targetRecords.ContainsKey(target))
		{
			m_targetRecords.Remove(target);
		}
	}
}
