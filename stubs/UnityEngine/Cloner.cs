// Stand-in for the engine's Instantiate copy (used by Object.Instantiate): copies a GameObject with its children and
// components, their serialized fields (public or [SerializeField]), and points references inside the copy at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	static class Cloner
	{
		const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
		{
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject src = original as GameObject;
			if (src == null && original is Component) src = ((Component)original).gameObject;
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			if (src == null)
			{
				Object copy = Object.Create(original.GetType());
				map[original] = copy;
				CopyFields(original, copy, map);
				copy.name = original.name + "(Clone)";
				return copy;
			}
			GameObject root = CopyTree(src, null, map);
			// CopyTree has built each Transform's place in the copy (its fields would hand it the original's children).
			foreach (KeyValuePair<Object, Object> p in new List<KeyValuePair<Object, Object>>(map))
				if (p.Key is Component && !(p.Key is Transform)) CopyFields(p.Key, p.Value, map);
			root.name = src.name + "(Clone)";
			root.transform.localPosition = position ?? src.transform.position;
			root.transform.localRotation = rotation ?? src.transform.rotation;
			root.transform.localScale = src.transform.localScale;
			root.m_ActiveSelf = src.m_ActiveSelf;
			if (root.m_ActiveSelf) Engine.HierarchyActiveChanged(root, true);
			return map[original];
		}

		// Builds the copied objects inactive, so that no Awake runs before the fields are in place.
		static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
		{
			GameObject go = new GameObject(src.name);
			go.m_ActiveSelf = parent == null ? false : src.m_ActiveSelf;
			go.tag = src.tag;
			go.layer = src.layer;
			go.hideFlags = src.hideFlags;
			map[src] = go;
			map[src.transform] = go.transform;
			if (parent != null)
			{
				go.transform.m_Parent = parent;
				parent.m_Children.Add(go.transform);
				go.transform.localPosition = src.transform.localPosition;
				go.transform.localRotation = src.transform.localRotation;
				go.transform.localScale = src.transform.localScale;
			}
			foreach (Component c in src.m_Components)
			{
				if (c is Transform || c.m_Destroyed) continue;
				Component copy = Engine.NewComponent(c.GetType(), go);
				go.m_Components.Add(copy);
				Engine.Register(copy);
				Behaviour b = c as Behaviour;
				if (b != null) ((Behaviour)copy).m_Enabled = b.m_Enabled;
				map[c] = copy;
			}
			foreach (Transform ch in src.transform.m_Children) CopyTree(ch.m_GameObject, go.transform, map);
			return go;
		}

		// The engine's own components (UnityEngine namespace) keep their whole state; scripts keep what is serialized.
		static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
		{
			for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
			{
				bool engine = t.Namespace == "UnityEngine" && t.Assembly == typeof(Object).Assembly;
				foreach (FieldInfo f in t.GetFields(Fields))
				{
					if (f.IsLiteral || (f.IsInitOnly && !engine)) continue;
					if (!engine && (f.IsDefined(typeof(NonSerializedAttribute), false) || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) || !Serializable(f.FieldType))) continue;
					f.SetValue(dst, CopyValue(f.GetValue(src), map, engine, 0));
				}
			}
		}

		static bool Serializable(Type t)
		{
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			// Nested arrays and lists pass as serializable here and get copied; Unity does not
			// serialize an array or list whose elements are arrays or lists.
			if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
			if (t.Namespace == "UnityEngine" && t.IsValueType) return true;
			return !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);
		}

		static object CopyValue(object v, Dictionary<Object, Object> map, bool shallow, int depth)
		{
			if (v == null) return null;
			Object o = v as Object;
			if (o != null) { Object m; return map.TryGetValue(o, out m) ? m : (o.m_Destroyed ? null : o); }
			Type t = v.GetType();
			if (shallow || t.IsPrimitive || t.IsEnum || v is string || depth > 7) return v;
			Array a = v as Array;
			if (a != null)
			{
				Array r = Array.CreateInstance(t.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, false, depth + 1), i);
				return r;
			}
			IList list = v as IList;
			if (list != null && t.IsGenericType)
			{
				IList r = (IList)Activator.CreateInstance(t);
				foreach (object x in list) r.Add(CopyValue(x, map, false, depth + 1));
				return r;
			}
			if (t.Namespace == "UnityEngine" && t.IsValueType) return v;
			object copy = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
				? System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t) : Activator.CreateInstance(t, true);
			for (Type b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
				foreach (FieldInfo f in b.GetFields(Fields))
				{
					if (f.IsLiteral || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) || !Serializable(f.FieldType)) continue;
					f.SetValue(copy, CopyValue(f.GetValue(v), map, false, depth + 1));
				}
			return copy;
		}
	}
}
