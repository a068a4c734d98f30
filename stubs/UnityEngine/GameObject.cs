// Stand-in for the engine's GameObject: a named, tagged, activatable holder of components with a Transform,
// component lookups (generic, Type and string forms), Find by name/path/tag, SendMessage, and prefab templates (outside the scene).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_Components = new List<Component>();
		Transform m_Transform;
		internal bool m_ActiveSelf = true;
		string m_Tag = "Untagged";
		// A loaded prefab's object (see Resources): not in the scene, so no search or frame sees it and its components
		// never wake; Instantiate copies it into the scene.
		internal readonly bool m_Template;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, null) { }
		public GameObject(string name, params Type[] components) : this(name, false)
		{
			if (components != null) foreach (Type t in components) AddComponent(t);
		}
		internal GameObject(string name, bool template)
		{
			this.name = name;
			m_Template = template;
			if (!template) Engine.Register(this);
			m_Transform = (Transform)AddComponent(typeof(Transform));
		}

		public Transform transform { get { return m_Transform; } }
		public GameObject gameObject { get { return this; } }
		/// <summary>
		/// Any string is accepted, and null becomes Untagged; Unity rejects tags not defined in the
		/// project.
		/// </summary>
		public string tag { get { return m_Tag; } set { m_Tag = value ?? "Untagged"; } }
		/// <summary>
		/// Any value is kept; Unity rejects layers outside 0 to 31.
		/// </summary>
		public int layer { get; set; }

		public bool activeSelf { get { return m_ActiveSelf; } }
		public bool activeInHierarchy
		{
			get
			{
				for (Transform t = m_Transform; t != null; t = t.m_Parent)
					if (!t.m_GameObject.m_ActiveSelf) return false;
				return true;
			}
		}
		public void SetActive(bool value)
		{
			if (m_ActiveSelf == value || m_Destroyed) return;
			bool was = activeInHierarchy;
			m_ActiveSelf = value;
			if (was != activeInHierarchy) Engine.HierarchyActiveChanged(this, !was);
		}

		public Renderer renderer { get { return GetComponent<Renderer>(); } }
		public Collider collider { get { return GetComponent<Collider>(); } }
		public Camera camera { get { return GetComponent<Camera>(); } }

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(string className)
		{
			Type t = Engine.FindType(className);
			if (t == null) { Debug.LogError("AddComponent: the class '" + className + "' could not be found."); return null; }
			return AddComponent(t);
		}
		public Component AddComponent(Type componentType)
		{
			// Only m_Type0 is added here; Unity also adds the second and third types a
			// RequireComponent names.
			foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
				if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
			Component c = Engine.NewComponent(componentType, this);
			m_Components.Add(c);
			if (c is Transform || m_Template) return c;
			Engine.Register(c);
			if (activeInHierarchy) Engine.Activate(c);
			return c;
		}

		static bool Live(Component c) { return !c.m_Destroyed; }

		public T GetComponent<T>()
		{
			foreach (Component c in m_Components) if (c is T && Live(c)) return (T)(object)c;
			return default(T);
		}
		public Component GetComponent(Type type)
		{
			foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && Live(c)) return c;
			return null;
		}
		public Component GetComponent(string type)
		{
			foreach (Component c in m_Components) if (c.GetType().Name == type && Live(c)) return c;
			return null;
		}
		public T[] GetComponents<T>()
		{
			List<T> r = new List<T>();
			foreach (Component c in m_Components) if (c is T && Live(c)) r.Add((T)(object)c);
			return r.ToArray();
		}
		public Component[] GetComponents(Type type)
		{
			List<Component> r = new List<Component>();
			foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && Live(c)) r.Add(c);
			return r.ToArray();
		}
		// In the engine, the child searches skip inactive objects unless asked (the object itself included).
		internal void Collect(Type type, bool includeInactive, List<Component> into, bool firstOnly)
		{
			if (!includeInactive && !activeInHierarchy) return;
			foreach (Component c in m_Components)
				if (type.IsInstanceOfType(c) && Live(c)) { into.Add(c); if (firstOnly) return; }
			foreach (Transform ch in m_Transform.m_Children.ToArray())
			{
				ch.m_GameObject.Collect(type, includeInactive, into, firstOnly);
				if (firstOnly && into.Count > 0) return;
			}
		}
		public Component GetComponentInChildren(Type type)
		{
			List<Component> r = new List<Component>();
			Collect(type, false, r, true);
			return r.Count > 0 ? r[0] : null;
		}
		public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T)); }
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<Component> r = new List<Component>();
			Collect(typeof(T), includeInactive, r, false);
			return r.ConvertAll(c => (T)(object)c).ToArray();
		}

		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			bool rooted = name[0] == '/';
			string path = rooted ? name.Substring(1) : name;
			string first = path.Split('/')[0];
			foreach (GameObject go in Engine.s_GameObjects)
			{
				if (go.m_Destroyed || !go.activeInHierarchy) continue;
				if (rooted && go.m_Transform.m_Parent != null) continue;
				if (path.IndexOf('/') < 0) { if (go.name == path) return go; continue; }
				if (go.name != first) continue;
				Transform t = go.m_Transform.Find(path.Substring(first.Length + 1));
				if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
			}
			return null;
		}
		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			// An undefined tag gives an empty array here, while Unity throws.
			return Engine.s_GameObjects.FindAll(go => !go.m_Destroyed && go.m_Tag == tag && go.activeInHierarchy).ToArray();
		}

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			if (!Engine.Send(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}
	}
}
