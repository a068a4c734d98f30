/*
 * Static grid helpers for a tile world: finding the buildings that border a building's footprint,
 * finding which sides of a building are free for expansion, deciding whether a step from one point
 * to another crosses a wall given the wall's shape, pushing a position off a wall cell, measuring
 * attack distance to a square footprint, picking approach points on such a footprint, and small
 * HOTween sprite effects. Some helpers read the static m_world, which SetWorld assigns, so that
 * call must come first. Others go through Main.GetInstance().GetWorld() instead. Each
 * GetBuildsOfType call is paired with a ReleaseLastList call on the same world. The two seed
 * setters replace the MersenneTwister instances held in static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Holoville.HOTween;
using NemesisPathing;
using NPack;

public static partial class Util
{
	/// <summary>
	/// Collects every build standing in the one-cell ring just outside the entity's footprint. The
	/// footprint comes from the isobody bounds extents around the entity's world cell. The HashSet
	/// keeps a build that touches several ring cells to a single entry. The loops cover only the
	/// four edges, so the four diagonal corner cells are never visited.
	/// </summary>
	public static HashSet<EntityController> GetAdjacentEntities( EntityController entity )
	{
		HashSet<EntityController> set = new HashSet<EntityController>();
		
		Vector3 positionInWorld = GetWorldCoordinatesOfEntity( entity );
		Vector3 extents = entity.isobody.GetBounds().extents;
		
		// get integer portions of extends
		int N = ( int )extents.x;
		// Both extents are truncated toward zero. For example, extents (1.5, 2.0) give N = 1 and W
		// = 2.
		int W = ( int )extents.y;
		
		// A fractional extent pushes the south and east probes one cell further out. With extents
		// (1.5, 2.0), additionalN = 1 and additionalW = 0, so the east column is probed at x + 2
		// and the south row at y + 2.
		int additionalN = extents.x != N ? 1 : 0;
		int additionalW = extents.y != W ? 1 : 0;
		
		// Walks the north and south rows across x - N .. x + N. The north row is always at y - W -
		// 1. The south row is at y + W + additionalW.
		for( int i = -N; i <= N; i++ )
		{
			Vector3 locN = new Vector3( positionInWorld.x + i, positionInWorld.y - W - 1, 0.0f );
			// Cells off the grid are skipped rather than queried, so a building at the map edge
			// simply yields fewer neighbours.
			if( locN.x >= 0 && locN.y >= 0 && locN.x < m_world.Width && locN.y < m_world.Height )
			{
				foreach( EntityController build in m_world.GetBuildsOfType( (int)locN.x, (int)locN.y, TagEnum.NULL ) )
				{
					set.Add( build );
				}
				// The release follows the foreach, after the returned list has been fully read.
				// The same pattern repeats for each probe below.
				m_world.ReleaseLastList();
			}
			
			Vector3 locS = new Vector3( positionInWorld.x + i, positionInWorld.y + W + additionalW, 0.0f );
			if( locS.x >= 0 && locS.y >= 0 && locS.x < m_world.Width && locS.y < m_world.Height )
			{
				foreach( EntityController build in m_world.GetBuildsOfType( (int)locS.x, (int)locS.y, TagEnum.NULL ) )
				{
					set.Add( build );
				}
				m_world.ReleaseLastList();
			}
		}
		
		// Walks the west and east columns across y - W .. y + W. The west column is at x - N - 1
		// and the east column at x + N + additionalN.
		for( int i = -W; i <= W; i++ )
		{
			Vector3 locW = new Vector3( positionInWorld.x - N - 1, positionInWorld.y + i, 0.0f );
			if( locW.x >= 0 && locW.y >= 0 && locW.x < m_world.Width && locW.y < m_world.Height )
			{
				foreach( EntityController build in m_world.GetBuildsOfType( (int)locW.x, (int)locW.y, TagEnum.NULL ) )
				{
					set.Add( build );
				}
				m_world.ReleaseLastList();
			}
			
			Vector3 locE = new Vector3( positionInWorld.x + N + additionalN, positionInWorld.y + i, 0.0f );
			if( locE.x >= 0 && locE.y >= 0 && locE.x < m_world.Width && locE.y < m_world.Height )
			{
				foreach( EntityController build in m_world.GetBuildsOfType( (int)locE.x, (int)locE.y, TagEnum.NULL ) )
				{
					set.Add( build );
				}
				m_world.ReleaseLastList();
			}
		}
		
		return set;
	}
	
	/// <summary>
	/// Averages the isobody positions of the entities and rounds each axis to a whole number. For
	/// example, (0,0) and (3,1) average to (1.5, 0.5), which Mathf.Round turns into (2, 0), since
	/// halves round to the even integer. Z is ignored.
	/// </summary>
	public static Vector2 GetCenterOfMass( IEnumerable<EntityController> entities )
	{
		// A null sequence and an empty one both return Vector2.zero, so callers cannot tell "no
		// entities" apart from a true centre at the origin.
		if( entities == null )
		{
			return Vector2.zero;
		}
		
		float xTotal = 0;
		float yTotal = 0;
		int totalCount = 0;
		
		foreach( EntityController entity in entities )
		{
			Vector3 position = entity.isobody.position;
			xTotal += position.x;
			yTotal += position.y;
			totalCount++;
		}
		
		// This guard stops the division below from producing NaN when the sequence had no items.
		if( totalCount == 0 )
		{
			return Vector2.zero;
		}
		
		return new Vector2( Mathf.Round( xTotal / totalCount ), Mathf.Round( yTotal / totalCount ) );
	}
	
	/// <summary>
	/// Probes the cell one step past each face of the entity's bounds and returns the sides that
	/// are playable and not already expansion. For example, extents (2, 2) probe the offsets (0,3),
	/// (0,-3), (3,0) and (-3,0). The list order is Left, Right, Up, Down, and a side is left out
	/// when its probe fails.
	/// </summary>
	public static List<ExpansionSide> GetOpenExpansionSides( EntityController entityController )
	{
		List<ExpansionSide> list = new List<ExpansionSide>();
		IsoBody isoBody = entityController.isobody;
		Vector2 coordinate = GetWorldCoordinatesOfEntity( entityController );
		Vector3 extents = isoBody.GetBounds().extents;
		Vector2 offset;

		// Check if expansion can move to the top left
		offset = new Vector2( 0.0f, extents.y + 1.0f );
		CheckAndAppendCoordinates( coordinate, offset, list, ExpansionSide.Left );
		
		// Check if expansion can move to the bottom right
		offset = new Vector2( 0.0f, -extents.y - 1.0f );
		CheckAndAppendCoordinates( coordinate, offset, list, ExpansionSide.Right );
		
		// Check if expansion can move to the top right
		offset = new Vector2( extents.x + 1.0f, 0.0f );
		CheckAndAppendCoordinates( coordinate, offset, list, ExpansionSide.Up );
		
		// Check if expansion can move to the bottom left
		offset = new Vector2( -extents.x - 1.0f, 0.0f );
		CheckAndAppendCoordinates( coordinate, offset, list, ExpansionSide.Down );
		
		return list;
	}
	
	/// <summary>
	/// Only the base coordinate is range-checked. The grid code is then read at coordinate +
	/// offset, whose components are truncated toward zero by the int casts. The method returns true
	/// when that cell lacks the Unplayable code.
	/// </summary>
	public static bool IsPlayable( Vector2 coordinate, Vector2 offset )
	{
		Vector2 check = coordinate + offset;
		
		if( IsValidGridCoordinate( coordinate ) )
		{
			World world = Main.GetInstance().GetWorld();
			if( !world.HasCode( (int)check.x, (int)check.y, World.GridCode.Unplayable ) )
			{
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// A cell is open only when both conditions hold. IsExpansion is evaluated only when IsPlayable
	/// returned true.
	/// </summary>
	public static bool IsCoordinateOpen( Vector2 coordinate, Vector2 offset )
	{
		return IsPlayable( coordinate, offset ) && !IsExpansion( coordinate, offset );
	}
	
	/// <summary>
	/// Like IsPlayable, this range-checks the base coordinate and tests the offset cell for the
	/// Expansion code. An out-of-range base coordinate gives false.
	/// </summary>
	public static bool IsExpansion( Vector2 coordinate, Vector2 offset )
	{
		Vector2 check = coordinate + offset;
		
		if( IsValidGridCoordinate( coordinate ) )
		{
			World world = Main.GetInstance().GetWorld();
			return world.HasCode( (int)check.x, (int)check.y, World.GridCode.Expansion );
		}
		return false;
	}
	
	private static void CheckAndAppendCoordinates( Vector2 coordinate, Vector2 offset, List<ExpansionSide> list, ExpansionSide side )
	{
		if( IsCoordinateOpen( coordinate, offset ) )
		{
			list.Add( side );
		}
	}
	
	/// <summary>
	/// The lower bounds are strict, so row 0 and column 0 are rejected. The upper bounds are
	/// exclusive. With a width of 40, x values from just above 0 up to just below 40 pass.
	/// </summary>
	private static bool IsValidGridCoordinate( Vector2 coordinate )
	{
		int width = Main.GetInstance().GetWorld().Width;
		int height = Main.GetInstance().GetWorld().Height;
		
		return coordinate.x > 0 && coordinate.y > 0 && coordinate.x < width && coordinate.y < height;
	}
	
	/// <summary>
	/// If a wall entity stands at the position, this moves the point to just inside the
	/// neighbouring cell on the side where it already lies relative to the wall's centre. The
	/// chosen axes depend on the wall's shape. If there is no wall, or the wall is a gate and
	/// gatesAsWalls is false, the position comes back unchanged. Z is never altered.
	/// </summary>
	public static Vector3 GetFirstPositionFromWall( Vector3 position, bool gatesAsWalls )
	{
		// Each pushed coordinate lands this far back from a rounded cell coordinate. For an NE
		// wall at y = 5.0 and a point at y = 5.3, Round(6.3) = 6 minus 0.4 gives 5.6. For a point
		// at y = 4.7, Round(3.7) = 4 plus 0.4 gives 4.4.
		float wallOffset = 0.4f;
		EntityController entityController = m_world.GetEntityWithTag( position, TagEnum.wall );
		if (entityController == null)
			return position;
		Vector3 wallPosition = entityController.isobody.position;
		Vector3 offsetPosition = position;
		
		// Gates are treated as walls only when gatesAsWalls is set. Otherwise the switch is
		// skipped and the original position is returned.
		if( gatesAsWalls || !entityController.IsGate() )
		{
			WallType wallType = entityController.GetWallType();
			
			switch( wallType )
			{
				case WallType.NONE : offsetPosition = position; break;
				case WallType.NE : 
				{
					if( position.y > wallPosition.y )
					{
						offsetPosition = new Vector3( position.x, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
					}
					else
					{
						offsetPosition = new Vector3( position.x, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
					}
				} break;
				case WallType.NW :
				{
					if( position.x > wallPosition.x )
					{
						offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, position.y, position.z ); 
					}
					else
					{
						offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, position.y, position.z );
					}
				} break;
				case WallType.N :
				{
					if( position.y > wallPosition.y )
					{
						// Above the wall and to its right, the fractional parts choose the axis.
						// For a point at (3.7, 5.2) with the wall at (3, 5), 0.7 > 0.2, so x
						// becomes Round(4.7) - 0.4 = 4.6 and y stays. Math.Abs keeps the
						// comparison on magnitudes for negative coordinates.
						if( position.x > wallPosition.x && Math.Abs( position.x % 1 ) > Math.Abs( position.y % 1 ) )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, position.y, position.z );
						}
						else
						{
							offsetPosition = new Vector3( position.x, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
						}
					}
					else
					{
						if( position.x > wallPosition.x )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, position.y, position.z ); 
						}
						else
						{
							// This is the only N branch that moves both axes, placing the point
							// diagonally down and to the left of the wall cell.
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
						}
					}
				} break;
				case WallType.S :
				{
					if( position.y > wallPosition.y )
					{
						if( position.x > wallPosition.x )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, position.y, position.z );
						}
					}
					else
					{
						// Below the wall, being to its right or having the larger x fraction sends
						// the point down in y. Otherwise it goes left in x.
						if( position.x > wallPosition.x || Math.Abs( position.x % 1 ) > Math.Abs( position.y % 1 ) )
						{
							offsetPosition = new Vector3( position.x, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, position.y, position.z );
						}
					}
				} break;
				case WallType.E : 
				{
					if( position.y > wallPosition.y )
					{
						if( position.x > wallPosition.x )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, position.y, position.z ); 
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
						}
					}
					else
					{
						// The x fraction is compared with one minus the y fraction. For a point at
						// (3.8, 4.1) to the right of and below the wall, 0.8 > 0.9 is false, so it
						// is pushed down in y.
						if( position.x > wallPosition.x && Math.Abs( position.x % 1 ) > ( 1 - Math.Abs( position.y % 1 ) ) )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, position.y, position.z );
						}
						else
						{
							offsetPosition = new Vector3( position.x, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
						}
					}
				} break;
				case WallType.W : 
				{
					if( position.y > wallPosition.y )
					{
						if( position.x > wallPosition.x || ( 1 - Math.Abs( position.x % 1 ) < Math.Abs( position.y % 1 ) ) )
						{
							offsetPosition = new Vector3( position.x, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, position.y, position.z );
						}
					}
					else
					{
						if( position.x > wallPosition.x )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, position.y, position.z );
						}
					}
				} break;
				// For an X wall every quadrant moves both axes, always away from the wall on each
				// side the point already occupies.
				case WallType.X :
				{
					if( position.y > wallPosition.y )
					{
						if( position.x > wallPosition.x )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
						}
					}
					else
					{
						if( position.x > wallPosition.x )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
						}
					}
				} break;
				// For the T-shaped walls, one side of the wall is pushed along a single axis,
				// while the other side is pushed diagonally depending on which half the point is
				// in.
				case WallType.NE_T : 
				{
					if( position.x > wallPosition.x )
					{
						if( position.y > wallPosition.y )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
						}
					}
					else
					{
						offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, position.y, position.z );
					}
				} break;
				case WallType.NW_T :
				{
					if( position.y > wallPosition.y )
					{
						if( position.x > wallPosition.x )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
						}
					}
					else
					{
						offsetPosition = new Vector3( position.x, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
					}
				} break;
				case WallType.SE_T :
				{
					if( position.y > wallPosition.y )
					{
						offsetPosition = new Vector3( position.x,  Mathf.Round( position.y + 1 ) - wallOffset, position.z ) ;
					}
					else
					{
						if( position.x > wallPosition.x )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
						}
					}
				} break;
				case WallType.SW_T :
				{
					if( position.x > wallPosition.x )
					{
						offsetPosition = new Vector3( Mathf.Round( position.x + 1 ) - wallOffset, position.y, position.z );
					}
					else
					{
						if( position.y > wallPosition.y )
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, Mathf.Round( position.y + 1 ) - wallOffset, position.z );
						}
						else
						{
							offsetPosition = new Vector3( Mathf.Round( position.x - 1 ) + wallOffset, Mathf.Round( position.y - 1 ) + wallOffset, position.z );
						}
					}
				} break;
			}
		}
		return offsetPosition;
	}
	
	/// <summary>
	/// Decides whether a step from position to nextLocation may pass the given wall. It works out
	/// which side of the wall centre the current position is on, then rejects targets whose offset
	/// from the wall centre lies on a blocked side for this wall shape. Dead walls, NONE walls and
	/// gates (unless gatesAsWalls is set) let the step through. Any shape without a rejecting test
	/// falls through to true.
	/// </summary>
	public static bool CanMoveThroughWall( Vector3 position, Vector3 nextLocation, EntityController wall, bool gatesAsWalls = false )
	{
		if( wall.IsDead() )
		{ return true; }
		
		Vector3 wallPosition = wall.isobody.position;
		// This is the target relative to the wall centre. Several cases recompute the same value
		// as worldRelativePos.
		Vector3 relocatedPosition = nextLocation - wallPosition;
		
		if( gatesAsWalls || !wall.IsGate() )
		{
			WallType wallType = wall.GetWallType();
			
			switch( wallType )
			{
				case WallType.NONE : return true;
				case WallType.NE : 
				{
					// For an NE wall at y = 5.0, a mover at y = 5.3 stepping to y = 4.8 has a
					// relocated y of -0.2, which is below 0, so the step is refused. A mover
					// exactly at the wall's y takes the else branch, where a relocated y of
					// exactly 0 is still allowed.
					if( position.y > wall.isobody.position.y )
					{
						if( relocatedPosition.y < 0 )
						{ return false; }
					}
					else
					{
						if( relocatedPosition.y > 0 )
						{ return false; }
					}
				} break;
				case WallType.NW :
				{
					if( position.x > wall.isobody.position.x )
					{
						if( relocatedPosition.x < 0 )
						{ return false; }
					}
					else
					{
						if( relocatedPosition.x > 0 )
						{ return false; }
					}
				} break;
				case WallType.N :
				{
					// Above or to the right of an N wall, a step is refused only when the target
					// is both below and left of the centre. From the other side, moving up or
					// right in either axis is refused.
					if( position.y > wall.isobody.position.y || position.x > wall.isobody.position.x )
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( worldRelativePos.y < 0 && worldRelativePos.x < 0 )
						{
							return false;
						}
					}
					else
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( worldRelativePos.y > 0 || worldRelativePos.x > 0 )
						{
							return false;
						}
					}
				} break;
				case WallType.S :
				{
					// S mirrors N. From below or left, the target must not be both above and
					// right. From the other side, any step below or left of the centre is refused.
					if( position.y < wall.isobody.position.y || position.x < wall.isobody.position.x )
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( worldRelativePos.y > 0 && worldRelativePos.x > 0 )
						{
							return false;
						}
					}
					else
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( worldRelativePos.y < 0 || worldRelativePos.x < 0 )
						{
							return false;
						}
					}
				} break;
				case WallType.E :
				{
					if( position.y < wall.isobody.position.y || position.x > wall.isobody.position.x )
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( worldRelativePos.y > 0 && worldRelativePos.x < 0 )
						{
							return false;
						}
					}
					else
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( worldRelativePos.y < 0 || worldRelativePos.x > 0 )
						{
							return false;
						}
					}
				} break;
				case WallType.W :
				{
					if( position.y > wall.isobody.position.y || position.x < wall.isobody.position.x )
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( worldRelativePos.y < 0 && worldRelativePos.x > 0 )
						{
							return false;
						}
					}
					else
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( worldRelativePos.y > 0 || worldRelativePos.x < 0 )
						{
							return false;
						}
					}
				} break;
				// For an X wall the mover is confined to its own quadrant. A target with either
				// relative axis crossing into another quadrant is refused.
				case WallType.X :
				{
					if( position.y > wall.isobody.position.y )
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( position.x > wall.isobody.position.x )
						{
							if( worldRelativePos.y < 0 || worldRelativePos.x < 0 )
							{
								return false;
							}
						}
						else
						{
							if( worldRelativePos.y < 0 || worldRelativePos.x > 0 )
							{
								return false;
							}
						}
					}
					else
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( position.x > wall.isobody.position.x )
						{
							if( worldRelativePos.y > 0 || worldRelativePos.x < 0 )
							{
								return false;
							}
						}
						else
						{
							if( worldRelativePos.y > 0 || worldRelativePos.x > 0 )
							{
								return false;
							}
						}
					}
				} break;
				case WallType.NE_T :
				{
					// On the left of an NE_T wall only x is tested. On the right, the mover must
					// stay in its own upper or lower half and must not cross left of the centre.
					if( position.x < wall.isobody.position.x )
					{
						if( nextLocation.x - wall.isobody.position.x > 0 )
						{
							return false;
						}
					}
					else
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( position.y > wall.isobody.position.y )
						{
							if( worldRelativePos.y < 0 || worldRelativePos.x < 0 )
							{
								return false;
							}
						}
						else
						{
							if( worldRelativePos.y > 0 || worldRelativePos.x < 0 )
							{
								return false;
							}
						}
					}
				} break;
				case WallType.NW_T :
				{
					if( position.y < wall.isobody.position.y )
					{
						if( relocatedPosition.y > 0 )
						{
							return false;
						}
					}
					else
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( position.x > wall.isobody.position.x )
						{
							if( worldRelativePos.y < 0 || worldRelativePos.x < 0 )
							{
								return false;
							}
						}
						else
						{
							if( worldRelativePos.y < 0 || worldRelativePos.x > 0 )
							{
								return false;
							}
						}
					}
				} break;
				case WallType.SE_T :
				{
					if( position.y > wall.isobody.position.y )
					{
						if( nextLocation.y - wall.isobody.position.y < 0 )
						{
							return false;
						}
					}
					else
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( position.x > wall.isobody.position.x )
						{
							if( worldRelativePos.y > 0 || worldRelativePos.x < 0 )
							{
								return false;
							}
						}
						else
						{
							if( worldRelativePos.y > 0 || worldRelativePos.x > 0 )
							{
								return false;
							}
						}
					}
				} break;
				case WallType.SW_T :
				{
					if( position.x > wall.isobody.position.x )
					{
						if( relocatedPosition.x < 0 )
						{
							return false;
						}
					}
					else
					{
						Vector3 worldRelativePos = nextLocation - wall.isobody.position;
						if( position.y > wall.isobody.position.y )
						{
							if( worldRelativePos.y < 0 || worldRelativePos.x > 0 )
							{
								return false;
							}
						}
						else
						{
							if( worldRelativePos.y > 0 || worldRelativePos.x > 0 )
							{
								return false;
							}
						}
					}
				} break;
			}
		}
		return true;
	}
	
	/// <summary>
	/// Looks up the walls in the grid cell containing position and tests the step against the first
	/// one only. A cell with no wall allows the move.
	/// </summary>
	public static bool CanMoveToNextWaypoint( Vector3 position, Vector3 nextLocation, bool gatesAsWalls )
	{
		Vector3 coordinates = GetWorldCoordinatesOfPosition( position );
		List<EntityController> walls = Main.GetInstance().GetWorld().GetBuildsOfType( (int)coordinates.x, (int)coordinates.y, TagEnum.wall );
		Main.GetInstance().GetWorld().ReleaseLastList();
		if( walls.Count > 0 )
		{
			EntityController wall = walls[ 0 ];
			return CanMoveThroughWall( position, nextLocation, wall, gatesAsWalls );
		}
		return true;
	}
	
	/// <summary>
	/// The grid-coordinate overload converts both cells to game positions with WorldToGame before
	/// the same wall test.
	/// </summary>
	public static bool CanMoveToNextWaypoint( int worldSourceX, int worldSourceY, int worldNextX, int worldNextY, bool gatesAsWalls )
	{
		List<EntityController> walls = Main.GetInstance().GetWorld().GetBuildsOfType( worldSourceX, worldSourceY, TagEnum.wall );
		Main.GetInstance().GetWorld().ReleaseLastList();
		if( walls.Count > 0 )
		{
			EntityController wall = walls[ 0 ];
			return CanMoveThroughWall( WorldToGame( worldSourceX, worldSourceY ), WorldToGame( worldNextX, worldNextY ), wall, gatesAsWalls );
		}
		return true;
	}
	
	/// <summary>
	/// Assigns the static world read by GetAdjacentEntities, GetFirstPositionFromWall and the
	/// tag/area queries. Those helpers need this call to have happened first.
	/// </summary>
	public static void SetWorld( World world )
	{
		m_world = world;
	}
	
	/// <summary>
	/// A new MersenneTwister is created from the seed. The same seed yields the same sequence, so
	/// repeated battle runs can reproduce their random draws.
	/// </summary>
	public static void SetGlobalRandomSeedForBattle( int seed )
	{
		m_randomForBattle = new MersenneTwister( seed );
	}
	
	public static void SetGlobalRandomSeed( int seed )
	{
		m_random = new MersenneTwister( seed );
	}
	
	/// <summary>
	/// Returns the unit vector from srcPos toward targetPos. Unity's Normalize gives a zero vector
	/// when the two points coincide.
	/// </summary>
	public static Vector3 CalcDirection( Vector3 srcPos, Vector3 targetPos ) {
		Vector3 dir = targetPos - srcPos;
		dir.Normalize();
		return dir;
	}
	
	public static Vector3 Waypoint2World( Vector3 waypoint ) {
		return Main.GetInstance().worldOffset + waypoint;
	}
	
	/// <summary>
	/// Reads the grid codes of the cell under the floored waypoint, shifted by Main's worldOffset,
	/// and maps the four partial-position flags to ±PARTIAL_GRID_OFFSET per axis. The negative
	/// flags are checked last, so if PartialPosX and PartialNegX are both set, offsetX ends up
	/// negative. With no flags set, both outputs stay 0.
	/// </summary>
	public static void GetPositionOffset( Vector3 waypoint, out float offsetX, out float offsetY )
	{
		offsetX = 0;
		offsetY = 0;
		
		int codesAtMyPosition = Main.GetInstance().m_world.GetCodes( (int)(Mathf.Floor(waypoint.x) + Main.GetInstance().worldOffset.x ), (int)(Mathf.Floor(waypoint.y) + Main.GetInstance().worldOffset.y ));
		
		if( World.CheckCodeBit( codesAtMyPosition, World.GridCode.PartialPosX ))
		{
			offsetX = Util.PARTIAL_GRID_OFFSET;
		}
		if( World.CheckCodeBit( codesAtMyPosition, World.GridCode.PartialPosY ))
		{
			offsetY = Util.PARTIAL_GRID_OFFSET;
		}
		if( World.CheckCodeBit( codesAtMyPosition, World.GridCode.PartialNegX ))
		{
			offsetX = -Util.PARTIAL_GRID_OFFSET;
		}
		if( World.CheckCodeBit( codesAtMyPosition, World.GridCode.PartialNegY ))
		{
			offsetY = -Util.PARTIAL_GRID_OFFSET;
		}
	}
	
	/// <summary>
	/// Returns the isobody position for path queries. The cell is found from the position with its
	/// partial offset removed, but the returned point starts from the raw position. When a wall
	/// occupies that cell, the point is moved one unit directly away from the wall centre. For
	/// example, a unit at (3.2, 5) with a wall at (3.5, 5) gets direction (1, 0) and returns (2.2,
	/// 5).
	/// </summary>
	public static Vector3 GetCurrentIsoPositionForPathfinding( EntityController gameObject ) {
		Vector3 worldLocation = gameObject.isobody.position;
		
		World world = Main.GetInstance().GetWorld();
		
		// get our position in grid coords
		int myWorldX = world.GamePosToWorldPosX( IsoPositionWithoutPartialOffset( gameObject ) );
		int myWorldY = world.GamePosToWorldPosY( IsoPositionWithoutPartialOffset( gameObject ) );

		EntityController wall = world.GetEntityWithTag( myWorldX, myWorldY, TagEnum.wall );
		if( wall != null )
		{
			// If you're standing on a wall (Wall is hidden from pathfinding), our pathing fails because we're standing on an "unknown" wall.
			// So just offset your position by 1 space in the opposite direction of the wall. We could take this as you actually pathing against the wall instead of away
			// from it, but it shouldn't matter because we recalc paths every time a gate opens or a wall is destroyed
			
			Vector3 direction = Util.CalcDirection( gameObject.isobody.position, wall.isobody.position );
			direction *= 1.0f;
			worldLocation -= direction;
		}

		return worldLocation;
	}

	/// <summary>
	/// Removes the per-cell partial offset reported by GetPositionOffset, so a unit nudged within
	/// its cell maps back to the unshifted coordinate.
	/// </summary>
	public static Vector3 IsoPositionWithoutPartialOffset( EntityController gameObject )
	{
		Vector3 adjustedPosition = gameObject.isobody.position;
		
		float offsetX = 0;
		float offsetY = 0;
		
		Util.GetPositionOffset( adjustedPosition, out offsetX, out offsetY );
		
		adjustedPosition.x -= offsetX;
		adjustedPosition.y -= offsetY;

		return adjustedPosition;
	}
	
	/// <summary>
	/// Returns the distance from sourcePos to the edge of a square with half-size targetExtents
	/// centred on targetPos, measured along the line between them. Dividing by the larger of |cos|
	/// and |sin| gives the ray length from the centre to the square's edge. For a target at the
	/// origin, a source at (4, 3) and extents 1: cos 0.8 &gt; sin 0.6, scale = 1.25, and the result
	/// is 5 - 1.25 = 3.75. A source inside the square yields a negative value.
	/// </summary>
	public static float GetAttackDistanceFromObject( float targetExtents, Vector3 targetPos, Vector3 sourcePos )
	{
		// calculate what we want to intersect with the bounds
		Vector3 diff = sourcePos - targetPos;
		float angle = Mathf.Atan2( diff.y, diff.x );
		float scale;
		
		if( Mathf.Abs( Mathf.Cos( angle ) ) > Mathf.Abs( Mathf.Sin( angle ) ) )
		{
			scale = targetExtents / Mathf.Cos( angle );
		}
		else
		{
			scale = targetExtents / Mathf.Sin( angle );
		}
		return  diff.magnitude - Mathf.Abs( scale );
	}
	
	/// <summary>
	/// This overload uses the x extent of the target's attack bounds as the half-size. When the two
	/// positions coincide, atan2 gives 0, and the result is minus that extent.
	/// </summary>
	public static float GetAttackDistanceFromObject( EntityController target, EntityController source )
	{
		Vector3 targetPos = target.isobody.position;
		Vector3 sourcePos = source.isobody.position;
		// calculate what we want to intersect with the bounds
		Vector3 diff = sourcePos - targetPos;
		float angle = Mathf.Atan2( diff.y, diff.x );
		float scale;
		
		if( Mathf.Abs( Mathf.Cos( angle ) ) > Mathf.Abs( Mathf.Sin( angle ) ) )
		{
			scale = target.GetAttackBounds().extents.x / Mathf.Cos( angle );
		}
		else
		{
			scale = target.GetAttackBounds().extents.x / Mathf.Sin( angle );
		}
		return  diff.magnitude - Mathf.Abs( scale );
	}
	
	/// <summary>
	/// The attacker is in range when the radius reaches the edge of the target's attack square, not
	/// its centre.
	/// </summary>
	public static bool AttackerRangeCheck( EntityController target, EntityController attacker, float attackRadius ) {
		return attackRadius >= GetAttackDistanceFromObject( target, attacker );
	}
	
	/*
		It's possible for the battle location to intersect with the wall so adding in a factor for how much distance we want to spread out the battle location
	*/
	public static Vector3 SquareIntersectForBattle( Vector3 srcPosition, Bounds bounds, float pad = 0, float randomPercentDistribution = 0 )
	{
		// Picks a point on a square around bounds.center, with half-size extents.x + pad, along
		// the direction from the centre toward srcPosition. randomPercentDistribution p turns that
		// direction by an amount drawn from 0 .. 2πp/100 minus πp/100, so p = 25 gives at most
		// ±π/4. With no turn, centre (0,0), extents.x 1, pad 0.5 and src (5,0), the result is
		// (1.5, 0, 0). Only extents.x is used, and z comes from the centre.
		Vector3 center = bounds.center;
		Vector3 srcPos = srcPosition;
		
		// calculate the angle between the src and the center of the bounds
		Vector3 relativePosition = srcPos - center;
		float randomRange = randomPercentDistribution;
		float srcAngle = Mathf.Atan2( relativePosition.y, relativePosition.x );
		// increase chances we hit an adjacnet space by spreading our angle a bit and scaling everything out
		float angle = srcAngle + RandomFloatBetweenForBattle( 0, ( randomRange / 100 ) * ( 2 * Mathf.PI ) ) - ( randomRange / 100 ) * Mathf.PI;
		
		// calculate what we want to intersect with the bounds
		float scale;
		if( Mathf.Abs( Mathf.Cos( angle ) ) > Mathf.Abs( Mathf.Sin( angle ) ) )
		{
			scale = ( bounds.extents.x + pad ) / Mathf.Cos( angle );
		}
		else
		{
			scale = ( bounds.extents.x + pad ) / Mathf.Sin( angle );
		}
		
		// adjust where we want to actually move to in order to be near the object
		Vector3 intersection = Mathf.Abs( scale ) * new Vector3( Mathf.Cos( angle ), Mathf.Sin( angle ), 0 ) + center;
		
		return intersection;
	}
	
	/// <summary>
	/// Same geometry as SquareIntersectForBattle. The only difference is that the angle spread is
	/// drawn through RandomFloatBetween instead of the battle variant.
	/// </summary>
	public static Vector3 SquareIntersect( Vector3 srcPosition, Bounds bounds, float pad = 0, float randomPercentDistribution = 0 )
	{
		Vector3 center = bounds.center;
		Vector3 srcPos = srcPosition;
		
		// calculate the angle between the src and the center of the bounds
		Vector3 relativePosition = srcPos - center;
		float randomRange = randomPercentDistribution;
		float srcAngle = Mathf.Atan2( relativePosition.y, relativePosition.x );
		// increase chances we hit an adjacnet space by spreading our angle a bit and scaling everything out
		float angle = srcAngle + RandomFloatBetween( 0, ( randomRange / 100 ) * ( 2 * Mathf.PI ) ) - ( randomRange / 100 ) * Mathf.PI;
		
		// calculate what we want to intersect with the bounds
		float scale;
		if( Mathf.Abs( Mathf.Cos( angle ) ) > Mathf.Abs( Mathf.Sin( angle ) ) )
		{
			scale = ( bounds.extents.x + pad ) / Mathf.Cos( angle );
		}
		else
		{
			scale = ( bounds.extents.x + pad ) / Mathf.Sin( angle );
		}
		
		// adjust where we want to actually move to in order to be near the object
		Vector3 intersection = Mathf.Abs( scale ) * new Vector3( Mathf.Cos( angle ), Mathf.Sin( angle ), 0 ) + center;
		
		return intersection;
	}
		
	/// <summary>
	/// Shows a pooled sprite at the screen projection of location, holds it at full alpha for one
	/// second, then fades it out over 0.25 s. The completion callback returns the sprite to the
	/// pool under its name and kills any tweens still on its TweenHandles. The TweenHandles
	/// component is added only if the sprite lacks one, so reused pool objects are not given
	/// duplicates.
	/// </summary>
	public static void FlashImage( Vector3 location, string imageName )
	{
		var go = GameObjectFactory.createSpriteByConfig(imageName);
		var th = (go.GetComponent<TweenHandles>()==null) ? go.AddComponent<TweenHandles>() : go.GetComponent<TweenHandles>();
		go.transform.localPosition = IsoTransform.iso2Screen(location);
		go.SetActive( true );
		th.alpha = 1.0f;
		var hops = new Sequence(new SequenceParms().OnComplete(()=>{
			GameObjectFactory.AddToSpritePool(go.name, go);
			HOTween.Kill(th);
		}));
		hops.AppendInterval( 1.0f );
		hops.Append( HOTween.To( th, 0.25f, new TweenParms().Prop( "alpha", 0.0f ) ) );
		hops.Play();
	}
	
	public static void FlashMoveToImage( Vector3 location )
	{
		FlashImage( location, "moveToImage" );
	}
	
	/// <summary>
	/// Converts the game position to a grid cell and queries static objects with the tag around it.
	/// The radius is truncated to an int, so 2.9 searches with 2 and the default 0 searches with 0.
	/// </summary>
	public static List<EntityController> GetBuildsByTagByLocation(TagEnum tag, Vector3 location, float radius = 0)
	{
		int x = m_world.GamePosToWorldPosX(location);
		int y = m_world.GamePosToWorldPosY(location);
		return m_world.GetStaticObjectsInAreaofType(x, y, (int)radius, tag);
	}
	
	/// <summary>
	/// This is the unit counterpart of GetBuildsByTagByLocation, with the same cell conversion and
	/// radius truncation.
	/// </summary>
	public static List<EntityController> GetUnitsByTagByLocation(TagEnum tag, Vector3 location, float radius)
	{
		int x = m_world.GamePosToWorldPosX( location );
		int y = m_world.GamePosToWorldPosY( location );
		
		return m_world.GetUnitsInAreaOfType( x, y, (int)radius, tag );
	}
	
	/// <summary>
	/// Converts a grid cell to a game position by subtracting the world's grid offset.
	/// XYPairToWorldV3 below applies the same subtraction to an XYPair.
	/// </summary>
	public static Vector3 WorldToGame( int x, int y )
	{
		return new Vector3( x, y, 0 ) - Main.GetInstance().GetWorld().GetGridWorldOffset();
	}
	
	public static Vector3 XYPairToWorldV3( XYPair xyPair )
	{
		return new Vector3( xyPair.x, xyPair.y, 0 ) - Main.GetInstance().GetWorld().GetGridWorldOffset();
	}
	
	/// <summary>
	/// Despite the name, this only activates the object. No tween runs.
	/// </summary>
	public static void FadeInArrow( GameObject arrow )
	{
		arrow.SetActive( true );
	}
	
	public static void FadeOutArrow( GameObject arrow )
	{
		arrow.SetActive( false );
	}
	
	/// <summary>
	/// Builds a pointer over an entity. A pooled sprite is parented under a new "arrow" object,
	/// offset by (0, 200, 500) and rotated 180° about z. The parent is placed at the entity's
	/// screen position, and UIFollowTarget is pointed at the entity's display transform. The
	/// sprite's local position is set before FtueArrowBounce, because the bounce captures it as the
	/// rest point. The caller receives the parent object.
	/// </summary>
	public static GameObject BounceArrowOnObject( EntityController go )
	{
		var sprite = GameObjectFactory.createSpriteByConfig("ftue_arrow");
		sprite.SetActive( true );
		FadeIn( sprite, 1.0f );
		GameObject arrow = new GameObject("arrow");
		Parent(sprite, arrow);
		sprite.transform.localPosition = new Vector3(0.0f, 200.0f, 500.0f );
		sprite.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, 180.0f);
		arrow.transform.localPosition = IsoTransform.iso2Screen( go.isobody.position );
		arrow.AddComponent< UIFollowTarget >().target = go.display.display.transform;
		FtueArrowBounce(sprite);
		
		return arrow;
	}
	
	/// <summary>
	/// Tweens the object's local y down 30 units and back, 0.5 s each way, and loops forever
	/// because loops = -1. Both endpoints are taken from the local position at call time, so moving
	/// the object afterwards does not shift the bounce.
	/// </summary>
	public static void FtueArrowBounce(GameObject go)
    {
		Sequence cycle = new Sequence();
		
		// Move up
		var moveUp = go.transform.localPosition;
		moveUp.y -= 30.0f;
		var moveDown = go.transform.localPosition;
		cycle.Append( HOTween.To( go.transform, 0.5f, new TweenParms().Prop( "localPosition", moveUp)));
		cycle.Append( HOTween.To( go.transform, 0.5f, new TweenParms().Prop( "localPosition", moveDown)));
		cycle.loops = -1;
		cycle.Play();
		
	}
}
