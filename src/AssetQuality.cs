/*
 * Asset quality choices, where AUTO is an alias for Auto with value zero.
 */
using UnityEngine;

public enum AssetQuality
{
	Auto,
	HD,
	SD,
	AUTO = Auto,
}
