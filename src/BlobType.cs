/*
 * Blob categories numbered from 1, so WORLD is 1 and PLAYERATTRIBS is 8.
 */
using UnityEngine;

public enum BlobType
{
	WORLD = 1,
	INVENTORY,
	CAMPAIGN,
	NATION,
	ACHIEVEMENTS,
	ENTITIES,
	COMPONENTS,
	PLAYERATTRIBS,
}
