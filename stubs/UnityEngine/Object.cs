// Stand-in for the engine's Object: name, Instantiate (prefab-style copy), Destroy at the end of the frame,
// FindObjectOfType(s) and the engine's null semantics (a destroyed object equals null and converts to false).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Object
	{
		internal static int s_NextId;
		internal int m_InstanceID = ++s_NextId;
		internal bool m_Destroyed;
		internal bool m_DontDestroyOnLoad;
		string m_Name = "";

		// A new instance for the engine's own making of assets: the parameterless constructor if any, else a blank one.
		internal static Object Create(Type type)
		{
			if (type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
				return (Object)Activator.CreateInstance(type, true);
			Object o = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
			o.m_InstanceID = ++s_NextId;
			o.m_Name = "";
			return o;
		}

		public virtual string name { get { return m_Name; } set { m_Name = value; } }
		public HideFlags hideFlags { get; set; }
		public int GetInstanceID() { return m_InstanceID; }

		static bool IsNull(Object o) { return (object)o == null || o.m_Destroyed; }
		public static bool operator ==(Object a, Object b)
		{
			bool an = IsNull(a), bn = IsNull(b);
			if (an || bn) return an && bn;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return !IsNull(o); }
		public override bool Equals(object other)
		{
			Object o = other as Object;
			if (other != null && o == null) return false;
			return this == o;
		}
		public override int GetHashCode() { return m_InstanceID; }
		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		public static void Destroy(Object obj) { Destroy(obj, 0f); }
		public static void Destroy(Object obj, float t)
		{
			if (IsNull(obj)) return;
			Engine.ScheduleDestroy(obj, t);
		}
		public static void DestroyObject(Object obj) { Destroy(obj, 0f); }
		public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) Engine.DestroyNow(obj); }
		public static void DontDestroyOnLoad(Object target)
		{
			if (IsNull(target)) return;
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true; else target.m_DontDestroyOnLoad = true;
		}

		public static Object Instantiate(Object original) { return Cloner.Clone(original, null, null); }

		public static Object FindObjectOfType(Type type)
		{
			foreach (Object o in Engine.FindObjects(type, false)) return o;
			return null;
		}
		// The array's element type is the type asked for, so callers may cast it to that type's array.
		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> found = Engine.FindObjects(type, false);
			Object[] r = (Object[])Array.CreateInstance(type, found.Count);
			found.CopyTo(r);
			return r;
		}
	}
}
