// Stand-in for the engine's prefab assets (not an engine type): reads a prefab's plain XML file into template objects
// for Resources.Load. A fault in the file is logged with Debug.LogError (file and line) and skipped, and reading goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace UnityEngine
{
	static class PrefabReader
	{
		const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		// Builds the objects and components first, hands the root to 'built', then sets the fields, as they may
		// name any object of the prefab.
		internal static GameObject Read(string file, string name, Action<GameObject> built)
		{
			XDocument doc;
			try { doc = XDocument.Load(file, LoadOptions.SetLineInfo); }
			catch (Exception e) when (e is XmlException || e is IOException) { Error(file, null, e.Message); return null; }
			if (doc.Root.Name.LocalName != "GameObject") { Error(file, doc.Root, "the root element must be <GameObject>"); return null; }
			List<KeyValuePair<Component, XElement>> components = new List<KeyValuePair<Component, XElement>>();
			GameObject root = Build(file, doc.Root, null, name, components);
			built(root);
			foreach (KeyValuePair<Component, XElement> p in components) SetFields(file, root, p.Key, p.Value);
			return root;
		}

		static GameObject Build(string file, XElement e, Transform parent, string defaultName, List<KeyValuePair<Component, XElement>> components)
		{
			XAttribute nameAttr = e.Attribute("name");
			if (nameAttr == null) Error(file, e, "<GameObject> has no name");
			GameObject go = new GameObject(nameAttr != null ? nameAttr.Value : defaultName, true);
			if (parent != null)
			{
				go.transform.m_Parent = parent;
				parent.m_Children.Add(go.transform);
			}
			foreach (XAttribute a in e.Attributes())
			{
				object v;
				string fault = null;
				switch (a.Name.LocalName)
				{
					case "name": break;
					case "active":
						fault = Parse(a.Value, typeof(bool), go, out v);
						if (fault == null) go.m_ActiveSelf = (bool)v;
						break;
					case "layer":
						int layer;
						if (!int.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out layer)) layer = LayerMask.NameToLayer(a.Value);
						if (layer < 0 || layer > 31) fault = "'" + a.Value + "' is no layer";
						else go.layer = layer;
						break;
					case "tag": go.tag = a.Value; break;
					case "position":
						fault = Parse(a.Value, typeof(Vector3), go, out v);
						if (fault == null) go.transform.localPosition = (Vector3)v;
						break;
					case "scale":
						fault = Parse(a.Value, typeof(Vector3), go, out v);
						if (fault == null) go.transform.localScale = (Vector3)v;
						break;
					default: fault = "<GameObject> has no attribute '" + a.Name.LocalName + "'"; break;
				}
				if (fault != null) Error(file, a, fault);
			}
			List<Component> claimed = new List<Component>();
			foreach (XElement c in e.Elements())
			{
				string typeName = c.Name.LocalName;
				if (typeName == "GameObject") { Build(file, c, go.transform, "GameObject", components); continue; }
				Type t = Engine.FindType(typeName);
				if (t == null || t.IsAbstract) { Error(file, c, "<" + typeName + "> is not a component type"); continue; }
				// The Transform, or a component that RequireComponent added for an earlier element, takes this element's fields.
				Component comp = go.m_Components.Find(x => x.GetType() == t && !claimed.Contains(x)) ?? go.AddComponent(t);
				claimed.Add(comp);
				components.Add(new KeyValuePair<Component, XElement>(comp, c));
			}
			return go;
		}

		static void SetFields(string file, GameObject root, Component comp, XElement e)
		{
			foreach (XAttribute a in e.Attributes())
			{
				FieldInfo f = FindField(comp.GetType(), a.Name.LocalName);
				if (f == null) { Error(file, a, comp.GetType().Name + " has no serialized field '" + a.Name.LocalName + "'"); continue; }
				object v;
				string fault = Parse(a.Value, f.FieldType, root, out v);
				if (fault != null) { Error(file, a, comp.GetType().Name + "." + f.Name + ": " + fault); continue; }
				f.SetValue(comp, v);
			}
		}

		// A serialized field: public or [SerializeField], not [NonSerialized], declared on the type or a base class.
		static FieldInfo FindField(Type type, string name)
		{
			for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, Fields);
				if (f != null && !f.IsLiteral && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
					return f;
			}
			return null;
		}

		// Gives null on success, else what is wrong with the text.
		static string Parse(string s, Type t, GameObject root, out object v)
		{
			v = null;
			if (t == typeof(string)) { v = s; return null; }
			if (t.IsEnum)
			{
				try { v = Enum.Parse(t, s.Trim()); return null; }
				catch (ArgumentException) { return "'" + s + "' is no " + t.Name; }
			}
			if (t.IsPrimitive)
			{
				try { v = Convert.ChangeType(s.Trim(), t, CultureInfo.InvariantCulture); return null; }
				catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) { return "'" + s + "' is no " + t.Name; }
			}
			if (t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) || t == typeof(Color) || t == typeof(Color32))
			{
				string[] parts = s.Split(',');
				float[] n = new float[parts.Length];
				for (int i = 0; i < parts.Length; i++)
					if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return "'" + s + "' is no comma list of numbers";
				if (t == typeof(Vector2) && n.Length == 2) v = new Vector2(n[0], n[1]);
				else if (t == typeof(Vector3) && n.Length == 3) v = new Vector3(n[0], n[1], n[2]);
				else if (t == typeof(Vector4) && n.Length == 4) v = new Vector4(n[0], n[1], n[2], n[3]);
				else if (t == typeof(Color) && (n.Length == 3 || n.Length == 4)) v = new Color(n[0], n[1], n[2], n.Length == 4 ? n[3] : 1f);
				else if (t == typeof(Color32) && (n.Length == 3 || n.Length == 4)) v = new Color32((byte)n[0], (byte)n[1], (byte)n[2], n.Length == 4 ? (byte)n[3] : (byte)255);
				else return "'" + s + "' has the wrong count of numbers for a " + t.Name;
				return null;
			}
			Type item = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
			if (item != null)
			{
				string[] parts = s.Length == 0 ? new string[0] : s.Split(';');
				IList list = t.IsArray ? (IList)Array.CreateInstance(item, parts.Length) : (IList)Activator.CreateInstance(t);
				for (int i = 0; i < parts.Length; i++)
				{
					object x;
					string fault = Parse(item == typeof(string) ? parts[i] : parts[i].Trim(), item, root, out x);
					if (fault != null) return "item " + (i + 1) + ": " + fault;
					if (t.IsArray) list[i] = x; else list.Add(x);
				}
				v = list;
				return null;
			}
			if (t == typeof(EventDelegate))
			{
				int colon = s.LastIndexOf(':');
				Transform on = colon < 0 ? null : s.Substring(0, colon) == "." ? root.transform : root.transform.Find(s.Substring(0, colon));
				if (on == null) return "'" + s + "' is no <path>:<method> of the prefab";
				foreach (MonoBehaviour mb in on.GetComponents<MonoBehaviour>())
					if (mb.GetType().GetMethod(s.Substring(colon + 1), Type.EmptyTypes) != null) { v = new EventDelegate(mb, s.Substring(colon + 1)); return null; }
				return "no component of '" + s.Substring(0, colon) + "' has a public method " + s.Substring(colon + 1) + "()";
			}
			if (!typeof(Object).IsAssignableFrom(t)) return "a field of type " + t.Name + " can't be set from a prefab";
			if (s.Length == 0) return null;
			if (s.StartsWith("res:"))
			{
				v = Resources.Load(s.Substring(4), t);
				return v == null ? "'" + s + "' loads no " + t.Name : null;
			}
			if (t != typeof(GameObject) && !typeof(Component).IsAssignableFrom(t)) return "a " + t.Name + " field takes res:<resource path>";
			Transform found = s == "." ? root.transform : root.transform.Find(s);
			if (found == null) return "no object '" + s + "' in the prefab";
			v = t == typeof(GameObject) ? (object)found.gameObject : found.gameObject.GetComponent(t);
			return v == null ? "'" + s + "' has no " + t.Name : null;
		}

		static void Error(string file, IXmlLineInfo at, string message)
		{
			Debug.LogError("Prefab " + file + (at != null && at.HasLineInfo() ? ":" + at.LineNumber : "") + ": " + message);
		}
	}
}
