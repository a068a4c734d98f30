// Stand-ins for the engine's colliders, Physics ray casts and LayerMask: ray tests run against the world boxes of the
// enabled colliders on active objects; there is no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		internal virtual Bounds LocalBox { get { return new Bounds(); } }
		public Bounds bounds { get { return Physics.WorldBox(LocalBox, transform); } }
	}

	public sealed class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
		internal override Bounds LocalBox { get { return new Bounds(center, size); } }
	}

	public sealed class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
		internal override Bounds LocalBox { get { return sharedMesh != null ? sharedMesh.bounds : new Bounds(); } }
	}

	public struct RaycastHit
	{
		public Collider collider { get; internal set; }
		public Transform transform { get { return collider != null ? collider.transform : null; } }
		public float distance { get; internal set; }
	}

	public static class Physics
	{
		public const int IgnoreRaycastLayer = 4;
		public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

		// Hits sorted nearest first (the engine leaves RaycastAll unordered; nearest first is one such order).
		public static RaycastHit[] RaycastAll(Ray ray, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
		{
			List<RaycastHit> hits = new List<RaycastHit>();
			foreach (Object o in Object.FindObjectsOfType(typeof(Collider)))
			{
				Collider c = (Collider)o;
				float d;
				if (!c.enabled || ((1 << c.gameObject.layer) & layerMask) == 0) continue;
				if (c.bounds.IntersectRay(ray, out d) && d <= distance)
					hits.Add(new RaycastHit { collider = c, distance = d });
			}
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits.ToArray();
		}

		// The world-space axis-aligned box around a local box under a transform.
		internal static Bounds WorldBox(Bounds local, Transform t)
		{
			Matrix4x4 m = t.localToWorldMatrix;
			Vector3 mn = local.min, mx = local.max;
			Bounds b = new Bounds(m.MultiplyPoint3x4(mn), Vector3.zero);
			for (int i = 1; i < 8; i++)
				b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
			return b;
		}
	}

	// Layer names: the engine's built-in layers, and each other name gets the next free user layer (8..31) when first asked,
	// standing in for the project's layer table.
	public struct LayerMask
	{
		static readonly List<string> s_Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null };

		public static int NameToLayer(string layerName)
		{
			int i = s_Names.IndexOf(layerName);
			if (i >= 0 || string.IsNullOrEmpty(layerName)) return i;
			if (s_Names.Count >= 32) return -1;
			s_Names.Add(layerName);
			return s_Names.Count - 1;
		}
	}
}
