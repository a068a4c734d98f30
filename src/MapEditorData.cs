/*
 * Holds entity positions plus a list of int values for entities still to be placed.
 */
using UnityEngine;
using System.Collections.Generic;
using Facebook.MiniJSON;

public struct MapEditorData
{
	public List<EntityPosition> entityPositions;
	public List<int> entitiesToBePlaced;
}
