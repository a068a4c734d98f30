/*
 * Base for touch and mouse inputs: the current position and per-frame delta, plus an origin, start
 * time and id that only subclasses set. IsOnLayer raycasts from the screen position and passes the
 * hits through InputFilter.
 */
using UnityEngine;

public abstract class IInput
{
	public Vector2 Position;
	public Vector2 DeltaPosition;
	public float DeltaTime;

	public Vector2 OriginalPosition 
	{
		get;
		protected set;
	}

	public double TimeOfOrigin
	{
		get;
		protected set;
	}
	
	public int Id 
	{
		get; 
		protected set;
	}

	public bool IsOnLayer(Camera camera, int layer)
	{
		// layer is a layer index; the shift turns it into a one-bit mask for the raycast.
		int layerMask = 1 << layer;
		
		if (camera == null) return false;
		
		// perspective
		if (_IsOnLayer(camera, layerMask)) return true;
		
		return false;
	}

	// Determine whether the input is on the specified layer.
	private bool _IsOnLayer(Camera camera, int layerMask)
	{
		if (RailsMgr.Instance == null)
			return false;
		
		Ray ray = camera.ScreenPointToRay(Position);
		RaycastHit[] hits = Physics.RaycastAll(ray, camera.farClipPlane - camera.nearClipPlane, layerMask);
		hits = InputFilter.ProcessRaycastHits(hits);
		
		return hits.Length > 0;
	}
}
