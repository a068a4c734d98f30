/*
 * Holds parallax tuning values and scene object references as mutable static globals. config does
 * nothing. The offset, anchor and object fields without initializers stay zero or null until
 * assigned.
 */
using UnityEngine;

public class ParallaxConfig
{
	public static void config(Main main)
	{
	}

	public static float background_offset = 200f;

	public static float background_anchor = -800f;

	public static float midground_close_move_speed = 8f;

	public static float midground_far_move_speed = 4f;

	public static float background_move_speed = 1f;

	public static float midground_close_zoom_factor = 0.02f;

	public static float midground_far_zoom_factor = 0.02f;

	public static float background_zoom_factor = -0.05f;

	public static float bgContainer_offset;

	public static float midground_close_offset;

	public static float midground_close_anchor;

	public static float midground_far_offset;

	public static float midground_far_anchor;

	public static GameObject background;

	public static GameObject midground_far;

	public static GameObject midground_close;
}
