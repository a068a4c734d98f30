// Stand-in for the engine's Transform: parent/child hierarchy, Find by path, and local/world position,
// rotation and scale (world values composed through the parents), no rendering.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform m_Parent;
		internal readonly List<Transform> m_Children = new List<Transform>();
		Vector3 m_LocalPosition;
		Quaternion m_LocalRotation = Quaternion.identity;
		Vector3 m_LocalScale = new Vector3(1f, 1f, 1f);

		public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }
		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (parent == m_Parent) return;
			for (Transform p = parent; p != null; p = p.m_Parent) if (p == this) return;
			Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
			bool wasActive = m_GameObject.activeInHierarchy;
			if (m_Parent != null) m_Parent.m_Children.Remove(this);
			m_Parent = parent;
			if (parent != null) parent.m_Children.Add(this);
			if (worldPositionStays)
			{
				position = pos; rotation = rot;
				Vector3 ps = parent != null ? parent.lossyScale : new Vector3(1f, 1f, 1f);
				m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
			}
			if (wasActive != m_GameObject.activeInHierarchy) Engine.HierarchyActiveChanged(m_GameObject, !wasActive);
		}
		public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
		public int childCount { get { return m_Children.Count; } }
		public Transform GetChild(int index) { return m_Children[index]; }
		public IEnumerator GetEnumerator() { return m_Children.ToArray().GetEnumerator(); }
		public void DetachChildren() { foreach (Transform c in m_Children.ToArray()) c.SetParent(null, true); }
		public Transform FindChild(string name) { return Find(name); }
		// Finds a descendant by a path of child names separated by '/', inactive children included.
		public Transform Find(string name)
		{
			Transform t = this;
			foreach (string part in name.Split('/'))
			{
				if (part.Length == 0) continue;
				Transform next = null;
				foreach (Transform c in t.m_Children) if (c.m_GameObject.name == part) { next = c; break; }
				if (next == null) return null;
				t = next;
			}
			return t;
		}

		public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
		public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value; } }
		public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }
		public Vector3 localEulerAngles { get { return m_LocalRotation.eulerAngles; } set { m_LocalRotation = Quaternion.Euler(value); } }

		// parent space -> world space
		internal Vector3 TransformPointInternal(Vector3 p)
		{
			for (Transform t = this; t != null; t = t.m_Parent)
				p = t.m_LocalPosition + t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, p);
			return p;
		}
		Vector3 InverseTransformPointInternal(Vector3 p)
		{
			if (m_Parent != null) p = m_Parent.InverseTransformPointInternal(p);
			p = Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition);
			return new Vector3(Div(p.x, m_LocalScale.x), Div(p.y, m_LocalScale.y), Div(p.z, m_LocalScale.z));
		}
		public Vector3 TransformPoint(Vector3 position) { return TransformPointInternal(position); }
		public Vector3 InverseTransformPoint(Vector3 position) { return InverseTransformPointInternal(position); }
		public Vector3 position
		{
			get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPointInternal(m_LocalPosition); }
			set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPointInternal(value); }
		}
		public Quaternion rotation
		{
			get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
			set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
		}
		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
		public Vector3 lossyScale { get { Vector3 s = m_LocalScale; for (Transform t = m_Parent; t != null; t = t.m_Parent) s = Vector3.Scale(t.m_LocalScale, s); return s; } }

		public void Translate(Vector3 translation) { position = position + rotation * translation; }
		public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z)); }
		public void Rotate(Vector3 eulerAngles) { m_LocalRotation = m_LocalRotation * Quaternion.Euler(eulerAngles); }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Vector3 o = position, ex = TransformPointInternal(Vector3.right) - o, ey = TransformPointInternal(Vector3.up) - o, ez = TransformPointInternal(Vector3.forward) - o;
				Matrix4x4 m = new Matrix4x4();
				m.m00 = ex.x; m.m10 = ex.y; m.m20 = ex.z;
				m.m01 = ey.x; m.m11 = ey.y; m.m21 = ey.z;
				m.m02 = ez.x; m.m12 = ez.y; m.m22 = ez.z;
				m.m03 = o.x; m.m13 = o.y; m.m23 = o.z; m.m33 = 1f;
				return m;
			}
		}

		static float Div(float a, float b) { return b == 0f ? 0f : a / b; }
	}
}
