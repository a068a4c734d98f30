// Stand-in for the engine's Camera: Camera.main by the "MainCamera" tag, orthographic/perspective projection
// settings, and the screen/viewport/world conversions computed from the camera's transform; nothing is rendered.
using System;

namespace UnityEngine
{
	public sealed class Camera : Behaviour
	{
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public int cullingMask { get; set; } = -1;
		public int pixelWidth { get { return Screen.width; } }
		public int pixelHeight { get { return Screen.height; } }
		public float aspect { get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } }

		// The first enabled camera, on an active object, tagged "MainCamera".
		public static Camera main
		{
			get
			{
				foreach (GameObject go in GameObject.FindGameObjectsWithTag("MainCamera"))
				{
					Camera c = go.GetComponent<Camera>();
					if (c != null && c.enabled) return c;
				}
				return null;
			}
		}

		// Half extents of the view at distance z in front of the camera.
		Vector2 HalfView(float z)
		{
			float h = orthographic ? orthographicSize : z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			return new Vector2(h * aspect, h);
		}

		public Vector3 ViewportToWorldPoint(Vector3 p)
		{
			Vector2 h = HalfView(p.z);
			Vector3 local = new Vector3((p.x * 2f - 1f) * h.x, (p.y * 2f - 1f) * h.y, p.z);
			return transform.position + transform.rotation * local;
		}
		public Vector3 WorldToViewportPoint(Vector3 p)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
			Vector2 h = HalfView(local.z);
			if (h.x == 0f || h.y == 0f) return new Vector3(0.5f, 0.5f, local.z);
			return new Vector3(local.x / h.x * 0.5f + 0.5f, local.y / h.y * 0.5f + 0.5f, local.z);
		}
		public Vector3 ScreenToViewportPoint(Vector3 p) { return new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z); }
		public Vector3 ViewportToScreenPoint(Vector3 p) { return new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z); }
		public Vector3 ScreenToWorldPoint(Vector3 p) { return ViewportToWorldPoint(ScreenToViewportPoint(p)); }
		public Vector3 WorldToScreenPoint(Vector3 p) { return ViewportToScreenPoint(WorldToViewportPoint(p)); }

		// Starts on the near plane; orthographic rays run along the view direction, perspective ones away from the eye.
		public Ray ScreenPointToRay(Vector3 p)
		{
			Vector3 start = ScreenToWorldPoint(new Vector3(p.x, p.y, nearClipPlane));
			Vector3 dir = orthographic ? transform.rotation * Vector3.forward : start - transform.position;
			return new Ray(start, dir);
		}
	}
}
