// Stand-in for the engine's player loop (not an engine type): Engine.Run steps frames (Start, FixedUpdate at
// Time.fixedDeltaTime steps, Update, coroutines, Invoke, LateUpdate, end of frame, destroys) until Application.Quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
		static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
		class Invocation { public MonoBehaviour mb; public string name; public float at; public bool dead; }
		static readonly List<Invocation> s_Invokes = new List<Invocation>();
		static readonly List<KeyValuePair<Object, float>> s_Destroys = new List<KeyValuePair<Object, float>>();
		static readonly Dictionary<(Type, string, bool), MethodInfo> s_Methods = new Dictionary<(Type, string, bool), MethodInfo>();
		static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();
		[ThreadStatic] internal static GameObject s_Constructing;
		internal static bool s_QuitRequested;
		static int s_Pass;

		/// <summary>Runs frames until Application.Quit is called, or until maxFrames frames have run (0: no limit).
		/// Returns the number of frames run. After a quit, OnApplicationQuit is sent and every object is destroyed.</summary>
		public static int Run(int maxFrames = 0)
		{
			int n = 0;
			while (!s_QuitRequested && (maxFrames <= 0 || n < maxFrames)) { Frame(); n++; }
			if (s_QuitRequested)
			{
				s_QuitRequested = false;
				foreach (MonoBehaviour mb in s_Behaviours.ToArray()) if (Alive(mb)) CallMessage(mb, "OnApplicationQuit", null, false);
				foreach (GameObject go in s_GameObjects.ToArray()) if (!go.m_Destroyed && go.transform.m_Parent == null) DestroyNow(go);
				s_Destroys.Clear();
				Compact();
			}
			return n;
		}

		/// <summary>Sends OnApplicationPause(paused) to the scripts of active objects, as the engine does when the app is paused or resumed.</summary>
		public static void SendApplicationPause(bool paused)
		{
			foreach (MonoBehaviour mb in s_Behaviours.ToArray()) if (Alive(mb)) CallMessage(mb, "OnApplicationPause", paused, true);
		}

		static void Frame()
		{
			// Every frame lasts exactly 1/targetFrameRate seconds (1/60 when unset), whereas the
			// engine measures the real time between frames.
			float udt = Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / 60f;
			Time.s_Realtime += udt;
			Time.s_DeltaTime = Math.Min(udt, Time.maximumDeltaTime) * Time.timeScale;
			Time.s_Time += Time.s_DeltaTime;
			Time.s_FrameCount++;
			Input.NextFrame();
			StartPass();
			float fdt = Time.fixedDeltaTime;
			while (fdt > 0f && Time.s_FixedTime + fdt <= Time.s_Time)
			{
				Time.s_FixedTime += fdt;
				Time.s_InFixedStep = true;
				try { Phase("FixedUpdate"); Resume(0); }
				finally { Time.s_InFixedStep = false; }
			}
			StartPass();
			Phase("Update");
			Resume(1);
			RunInvokes();
			Phase("LateUpdate");
			Resume(2);
			for (int i = 0; i < s_Destroys.Count; i++)
			{
				KeyValuePair<Object, float> d = s_Destroys[i];
				if (d.Value > Time.s_Time) continue;
				s_Destroys.RemoveAt(i--);
				if (!d.Key.m_Destroyed) DestroyNow(d.Key);
			}
			Compact();
		}

		static void Compact()
		{
			s_GameObjects.RemoveAll(g => g.m_Destroyed);
			s_Behaviours.RemoveAll(b => b.m_Destroyed);
			s_Coroutines.RemoveAll(c => c.m_Done);
			s_Invokes.RemoveAll(v => v.dead);
		}

		static bool Alive(MonoBehaviour mb) { return mb != null && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy; }

		static void StartPass()
		{
			foreach (MonoBehaviour mb in s_Behaviours.ToArray())
			{
				if (!mb.m_Live || mb.m_Started || mb.m_Destroyed) continue;
				mb.m_Started = true;
				IEnumerator routine = CallMessage(mb, "Start", null, false) as IEnumerator;
				if (routine != null) StartCoroutine(mb, routine, null);
			}
		}

		static void Phase(string method)
		{
			foreach (MonoBehaviour mb in s_Behaviours.ToArray())
				if (mb.m_Live && mb.m_Started && !mb.m_Destroyed) CallMessage(mb, method, null, false);
		}

		internal static void Register(GameObject go) { s_GameObjects.Add(go); }
		internal static void Register(Component c) { MonoBehaviour mb = c as MonoBehaviour; if (mb != null) s_Behaviours.Add(mb); }

		internal static Component NewComponent(Type type, GameObject go)
		{
			GameObject prev = s_Constructing;
			s_Constructing = go;
			try { return (Component)Activator.CreateInstance(type, true); }
			catch (TargetInvocationException e) { throw e.InnerException; }
			finally { s_Constructing = prev; }
		}

		internal static Type FindType(string name)
		{
			Type t;
			if (s_Types.TryGetValue(name, out t)) return t;
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
				foreach (Type x in types)
					if (x != null && (x.Name == name || x.FullName == name) && typeof(Component).IsAssignableFrom(x)) { t = x; break; }
				if (t != null) break;
			}
			s_Types[name] = t;
			return t;
		}

		internal static List<Object> FindObjects(Type type, bool includeInactive)
		{
			List<Object> r = new List<Object>();
			foreach (GameObject go in s_GameObjects)
			{
				if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
				if (type.IsInstanceOfType(go)) r.Add(go);
				foreach (Component c in go.m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) r.Add(c);
			}
			return r;
		}

		// Awake (once) and OnEnable, when a component is on an object active in the hierarchy.
		internal static void Activate(Component c)
		{
			if (c.m_Destroyed || c.m_GameObject.m_Template || !c.m_GameObject.activeInHierarchy) return;
			if (!c.m_Awoken)
			{
				c.m_Awoken = true;
				if (c is MonoBehaviour) CallMessage(c, "Awake", null, false);
			}
			Behaviour b = c as Behaviour;
			if (b != null && b.m_Enabled && !c.m_Live && !c.m_Destroyed && c.m_GameObject.activeInHierarchy)
			{
				c.m_Live = true;
				if (c is MonoBehaviour) CallMessage(c, "OnEnable", null, false);
			}
		}

		internal static void Deactivate(Component c)
		{
			if (!c.m_Live) return;
			c.m_Live = false;
			if (c is MonoBehaviour) CallMessage(c, "OnDisable", null, false);
		}

		// Called after an object's activeInHierarchy changed: walks the objects below whose own flag is set.
		internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
		{
			foreach (Component c in go.m_Components.ToArray())
			{
				if (nowActive) Activate(c);
				else
				{
					Deactivate(c);
					MonoBehaviour mb = c as MonoBehaviour;
					if (mb != null) StopCoroutines(mb, x => true);
				}
			}
			foreach (Transform ch in go.transform.m_Children.ToArray())
				if (ch.m_GameObject.m_ActiveSelf && !ch.m_GameObject.m_Destroyed) HierarchyActiveChanged(ch.m_GameObject, nowActive);
		}

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			s_Destroys.Add(new KeyValuePair<Object, float>(obj, delay > 0f ? Time.time + delay : float.MinValue));
		}

		internal static void DestroyNow(Object obj)
		{
			GameObject go = obj as GameObject;
			if (go != null)
			{
				List<GameObject> all = new List<GameObject>();
				Gather(go, all);
				foreach (GameObject g in all) foreach (Component c in g.m_Components.ToArray()) Deactivate(c);
				foreach (GameObject g in all)
					foreach (Component c in g.m_Components.ToArray())
						if (c.m_Awoken && c is MonoBehaviour && !c.m_Destroyed) CallMessage(c, "OnDestroy", null, false);
				Transform p = go.transform.m_Parent;
				if (p != null) p.m_Children.Remove(go.transform);
				foreach (GameObject g in all)
				{
					g.m_Destroyed = true;
					foreach (Component c in g.m_Components) c.m_Destroyed = true;
				}
				return;
			}
			Component comp = obj as Component;
			if (comp is Transform) { Debug.LogError("Can't destroy Transform component of '" + comp.name + "'."); return; }
			if (comp != null)
			{
				Deactivate(comp);
				if (comp.m_Awoken && comp is MonoBehaviour) CallMessage(comp, "OnDestroy", null, false);
				comp.m_GameObject.m_Components.Remove(comp);
			}
			obj.m_Destroyed = true;
		}

		static void Gather(GameObject go, List<GameObject> into)
		{
			into.Add(go);
			foreach (Transform ch in go.transform.m_Children) Gather(ch.m_GameObject, into);
		}

		// Messages: methods found by name (any access, declared on the class or a base), with 0 or 1 parameter.

		static MethodInfo FindMethod(Type type, string name, bool hasArg)
		{
			(Type, string, bool) key = (type, name, hasArg);
			MethodInfo found;
			if (s_Methods.TryGetValue(key, out found)) return found;
			for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo zero = null, one = null;
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name != name || m.IsGenericMethodDefinition) continue;
					int n = m.GetParameters().Length;
					if (n == 0) zero = m; else if (n == 1) one = m;
				}
				found = hasArg ? (one ?? zero) : (zero ?? one);
			}
			s_Methods[key] = found;
			return found;
		}

		// Calls the named method if the component has it; returns its result (null when absent).
		internal static object CallMessage(Component c, string name, object arg, bool hasArg)
		{
			MethodInfo m = FindMethod(c.GetType(), name, hasArg);
			if (m == null) return null;
			return Call(c, m, arg);
		}

		static object Call(Component c, MethodInfo m, object arg)
		{
			object[] args = null;
			ParameterInfo[] ps = m.GetParameters();
			if (ps.Length == 1)
			{
				Type pt = ps[0].ParameterType;
				args = new object[] { arg ?? (pt.IsValueType ? Activator.CreateInstance(pt) : null) };
			}
			try { return m.Invoke(c, args); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
		}

		internal static bool Send(GameObject go, string name, object arg)
		{
			if (!go.activeInHierarchy) return false;
			bool any = false;
			foreach (Component c in go.m_Components.ToArray())
			{
				if (!(c is MonoBehaviour) || c.m_Destroyed) continue;
				MethodInfo m = FindMethod(c.GetType(), name, true);
				if (m == null) continue;
				any = true;
				Call(c, m, arg);
			}
			return any;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string name)
		{
			if (routine == null) return null;
			if (!mb.m_GameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
				return null;
			}
			Coroutine co = new Coroutine(routine, mb);
			co.m_Name = name;
			s_Coroutines.Add(co);
			Step(co);
			return co;
		}

		static void Step(Coroutine co)
		{
			co.m_Frame = Time.s_FrameCount;
			co.m_Pass = s_Pass;
			bool more;
			try { more = co.m_Routine.MoveNext(); }
			catch (Exception e) { Debug.LogException(e); more = false; }
			if (!more || co.m_Done) { co.m_Done = true; return; }
			object y = co.m_Routine.Current;
			WaitForSeconds w = y as WaitForSeconds;
			if (w != null) co.m_WaitUntil = Time.time + w.m_Seconds;
			IEnumerator nested = y as IEnumerator;
			if (nested != null) y = StartCoroutine(co.m_Owner, nested, null);
			co.m_Wait = y;
		}

		// kind 0: after a fixed step (WaitForFixedUpdate); 1: after Update (null, numbers, WaitForSeconds,
		// Coroutine, WWW, AsyncOperation: next frame or later); 2: end of frame (WaitForEndOfFrame).
		static void Resume(int kind)
		{
			s_Pass++;
			int n = s_Coroutines.Count;
			for (int i = 0; i < n; i++)
			{
				Coroutine co = s_Coroutines[i];
				if (co.m_Done) continue;
				if (!Alive(co.m_Owner)) { co.m_Done = true; continue; }
				object w = co.m_Wait;
				bool ready;
				if (kind == 0) ready = w is WaitForFixedUpdate && co.m_Pass < s_Pass;
				else if (kind == 2) ready = w is WaitForEndOfFrame && co.m_Pass < s_Pass;
				else if (w is WaitForFixedUpdate || w is WaitForEndOfFrame || co.m_Frame == Time.s_FrameCount) ready = false;
				else if (w is WaitForSeconds) ready = Time.s_Time >= co.m_WaitUntil;
				else if (w is YieldInstruction) ready = !((YieldInstruction)w).keepWaiting;
				else ready = true;
				if (ready) Step(co);
			}
			s_Coroutines.RemoveAll(c => c.m_Done);
		}

		internal static void StopCoroutines(MonoBehaviour mb, Predicate<Coroutine> match)
		{
			foreach (Coroutine co in s_Coroutines) if (co.m_Owner == (object)mb && !co.m_Done && match(co)) co.m_Done = true;
		}

		internal static void AddInvoke(MonoBehaviour mb, string name, float time)
		{
			Invocation v = new Invocation();
			v.mb = mb; v.name = name; v.at = Time.time + time;
			s_Invokes.Add(v);
		}

		static void RunInvokes()
		{
			int n = s_Invokes.Count;
			for (int i = 0; i < n; i++)
			{
				Invocation v = s_Invokes[i];
				if (v.dead) continue;
				if (v.mb.m_Destroyed) { v.dead = true; continue; }
				if (Time.s_Time < v.at) continue;
				v.dead = true;
				if (FindMethod(v.mb.GetType(), v.name, false) == null) Debug.LogError("Trying to Invoke method: " + v.mb.GetType().Name + "." + v.name + " couldn't be called.");
				else CallMessage(v.mb, v.name, null, false);
			}
		}
	}
}
