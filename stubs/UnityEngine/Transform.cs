// Stand-in for the engine's Transform: parent/child hierarchy, Find by path, and local/world position,
// rotation and scale (world values composed through the parents), no rendering.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform m_Parent;
		internal readonly List<Transform> m_Children = new List<Transform>();
		Vector3 m_LocalPosition;
		Quaternion m_LocalRotation = Quaternion.Euler(0f, 0f, 0f);
		Vector3 m_LocalScale = new Vector3(1f, 1f, 1f);

		public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }
		public void SetParent(Transform parent) { SetParent(parent, true); }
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
		public Vector3 localEulerAngles { get { return ToEuler(m_LocalRotation); } set { m_LocalRotation = Quaternion.Euler(value.x, value.y, value.z); } }

		// parent space -> world space
		internal Vector3 TransformPointInternal(Vector3 p)
		{
			for (Transform t = this; t != null; t = t.m_Parent)
				p = Add(t.m_LocalPosition, Rot(t.m_LocalRotation, Mul(t.m_LocalScale, p)));
			return p;
		}
		Vector3 InverseTransformPointInternal(Vector3 p)
		{
			if (m_Parent != null) p = m_Parent.InverseTransformPointInternal(p);
			p = Rot(Inv(m_LocalRotation), new Vector3(p.x - m_LocalPosition.x, p.y - m_LocalPosition.y, p.z - m_LocalPosition.z));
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
			get { return m_Parent == null ? m_LocalRotation : QMul(m_Parent.rotation, m_LocalRotation); }
			set { m_LocalRotation = m_Parent == null ? value : QMul(Inv(m_Parent.rotation), value); }
		}
		public Vector3 eulerAngles { get { return ToEuler(rotation); } set { rotation = Quaternion.Euler(value.x, value.y, value.z); } }
		public Vector3 lossyScale { get { Vector3 s = m_LocalScale; for (Transform t = m_Parent; t != null; t = t.m_Parent) s = Mul(t.m_LocalScale, s); return s; } }

		public void Translate(Vector3 translation) { position = Add(position, Rot(rotation, translation)); }
		public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z)); }
		public void Rotate(Vector3 eulerAngles) { m_LocalRotation = QMul(m_LocalRotation, Quaternion.Euler(eulerAngles.x, eulerAngles.y, eulerAngles.z)); }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Vector3 o = position, ex = Sub(TransformPointInternal2(1, 0, 0), o), ey = Sub(TransformPointInternal2(0, 1, 0), o), ez = Sub(TransformPointInternal2(0, 0, 1), o);
				Matrix4x4 m = new Matrix4x4();
				m.m00 = ex.x; m.m10 = ex.y; m.m20 = ex.z;
				m.m01 = ey.x; m.m11 = ey.y; m.m21 = ey.z;
				m.m02 = ez.x; m.m12 = ez.y; m.m22 = ez.z;
				m.m03 = o.x; m.m13 = o.y; m.m23 = o.z; m.m33 = 1f;
				return m;
			}
		}
		Vector3 TransformPointInternal2(float x, float y, float z) { return TransformPointInternal(new Vector3(x, y, z)); }

		static float Div(float a, float b) { return b == 0f ? 0f : a / b; }
		static Vector3 Add(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		static Vector3 Sub(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		static Vector3 Mul(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
		static Quaternion Q(float x, float y, float z, float w) { Quaternion q = new Quaternion(); q.x = x; q.y = y; q.z = z; q.w = w; return q; }
		static Quaternion Inv(Quaternion q) { return Q(-q.x, -q.y, -q.z, q.w); }
		static Quaternion QMul(Quaternion a, Quaternion b)
		{
			return Q(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
				a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		}
		static Vector3 Rot(Quaternion q, Vector3 v)
		{
			Quaternion r = QMul(QMul(q, Q(v.x, v.y, v.z, 0f)), Inv(q));
			return new Vector3(r.x, r.y, r.z);
		}
		// The engine's Euler order is Z, then X, then Y; angles come back in [0, 360).
		static Vector3 ToEuler(Quaternion q)
		{
			double x = q.x, y = q.y, z = q.z, w = q.w;
			double sx = 2 * (w * x - y * z);
			sx = Math.Max(-1.0, Math.Min(1.0, sx));
			double ax = Math.Asin(sx), ay, az;
			if (Math.Abs(sx) < 0.9999)
			{
				ay = Math.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
				az = Math.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
			}
			else { ay = Math.Atan2(-2 * (x * z - w * y), 1 - 2 * (y * y + z * z)); az = 0; }
			return new Vector3(Deg(ax), Deg(ay), Deg(az));
		}
		static float Deg(double r) { double d = r * 180.0 / Math.PI % 360.0; if (d < 0) d += 360.0; if (d >= 359.9999) d = 0; return (float)d; }
	}
}
