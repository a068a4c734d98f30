// Stand-in for the engine's Component and Behaviour: the part attached to a GameObject, lookups through it,
// and the enabled flag (which drives OnEnable/OnDisable through the frame loop in Engine.cs).
using System;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject m_GameObject = Engine.s_Constructing;
		internal bool m_Awoken, m_Live, m_Started;

		public GameObject gameObject { get { return m_GameObject; } }
		public Transform transform { get { return m_GameObject.transform; } }
		public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }

		public Renderer renderer { get { return m_GameObject.renderer; } }
		public Collider collider { get { return m_GameObject.collider; } }

		public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
		public Component GetComponent(string type) { return m_GameObject.GetComponent(type); }
		public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
		public Component[] GetComponents(Type type) { return m_GameObject.GetComponents(type); }
		public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(); }
		public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
	}

	public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

	public class Behaviour : Component
	{
		[SerializeField] internal bool m_Enabled = true;
		public bool enabled
		{
			get { return m_Enabled; }
			set
			{
				if (m_Enabled == value) return;
				m_Enabled = value;
				if (m_GameObject != null && !m_Destroyed && m_GameObject.activeInHierarchy)
				{
					if (value) Engine.Activate(this); else Engine.Deactivate(this);
				}
			}
		}
	}
}
