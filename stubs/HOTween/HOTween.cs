// Stand-in for the HOTween v1 tweening library: tweens move named float, Vector3, Color or Quaternion (toward Euler angles)
// members of their target with ease-out-quad,
// stepped by Time.deltaTime in the engine's frame loop; sequences run their parts in order.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Holoville.HOTween
{
	public static class HOTween
	{
		internal static readonly List<ABSTweenComponent> s_running = new List<ABSTweenComponent>();
		static HOTweenComponent s_component;

		public static Tweener To(object target, float duration, TweenParms parms)
		{
			Tweener t = new Tweener(target, duration, parms);
			Run(t);
			return t;
		}

		// Kills every tween, and every sequence holding a tween, whose target is this object; no OnComplete is called.
		public static int Kill(object target)
		{
			int n = 0;
			foreach (ABSTweenComponent c in s_running.ToArray())
				if (c.HasTarget(target)) { c.Kill(); n++; }
			return n;
		}

		public static int Kill()
		{
			int n = s_running.Count;
			foreach (ABSTweenComponent c in s_running.ToArray()) c.Kill();
			return n;
		}

		internal static void Run(ABSTweenComponent c)
		{
			if (!s_running.Contains(c)) s_running.Add(c);
			if (s_component == null)
			{
				GameObject go = new GameObject("HOTween");
				UnityEngine.Object.DontDestroyOnLoad(go);
				s_component = go.AddComponent<HOTweenComponent>();
			}
		}

		internal static void Step(float dt)
		{
			foreach (ABSTweenComponent c in s_running.ToArray())
				if (!c.m_killed && !c.m_paused) c.Step(dt);
		}
	}

	// The hidden object whose Update drives all running tweens.
	internal class HOTweenComponent : MonoBehaviour
	{
		void Update() { HOTween.Step(Time.deltaTime); }
	}

	public abstract class ABSTweenComponent
	{
		internal bool m_killed, m_paused, m_complete;
		internal TweenDelegate.TweenCallback m_onComplete;

		internal abstract void Step(float dt);
		internal abstract bool HasTarget(object target);

		public void Kill()
		{
			m_killed = true;
			HOTween.s_running.Remove(this);
		}

		internal void Finish()
		{
			m_complete = true;
			HOTween.s_running.Remove(this);
			if (m_onComplete != null) m_onComplete();
		}
	}

	public class Tweener : ABSTweenComponent
	{
		readonly object m_target;
		readonly float m_duration;
		readonly List<TweenParms.PropInfo> m_props;
		object[] m_from;
		float m_elapsed;

		internal Tweener(object target, float duration, TweenParms parms)
		{
			m_target = target;
			m_duration = duration;
			m_props = parms.m_props;
			m_onComplete = parms.m_onComplete;
		}

		internal override bool HasTarget(object target) { return ReferenceEquals(m_target, target); }

		internal bool TargetGone { get { UnityEngine.Object o = m_target as UnityEngine.Object; return m_target == null || ((object)o != null && o == null); } }

		internal override void Step(float dt)
		{
			if (TargetGone) { Kill(); return; }
			if (Advance(dt) >= 0f) Finish();
		}

		// Moves the tween on by dt and returns the time left over past its end, or -1 while it still runs.
		internal float Advance(float dt)
		{
			if (TargetGone) return dt;
			if (m_from == null)
			{
				m_from = new object[m_props.Count];
				for (int i = 0; i < m_props.Count; i++) m_from[i] = m_props[i].Get(m_target);
			}
			m_elapsed += dt;
			float t = m_duration > 0f ? Math.Min(m_elapsed / m_duration, 1f) : 1f;
			float e = t * (2f - t);
			for (int i = 0; i < m_props.Count; i++)
				if (m_from[i] != null) m_props[i].Set(m_target, t >= 1f ? m_props[i].End(m_from[i]) : m_props[i].Lerp(m_from[i], e));
			return t >= 1f ? m_elapsed - m_duration : -1f;
		}

		// Puts the target back to the values it had when the tween began (for sequence loops and Restart).
		internal void Rewind()
		{
			if (m_from != null && !TargetGone)
				for (int i = m_props.Count - 1; i >= 0; i--)
					if (m_from[i] != null) m_props[i].Set(m_target, m_from[i]);
			m_elapsed = 0f;
		}
	}

	public class Sequence : ABSTweenComponent
	{
		readonly List<object> m_items = new List<object>();
		int m_index, m_loopsDone;
		float m_intervalElapsed;
		public int loops = 1;

		public Sequence() { m_paused = true; }
		public Sequence(SequenceParms parms) : this() { m_onComplete = parms.m_onComplete; }

		public void Append(Tweener tweener)
		{
			HOTween.s_running.Remove(tweener);
			m_items.Add(tweener);
		}

		public void AppendInterval(float duration) { m_items.Add(duration); }

		public void Play()
		{
			if (m_killed || m_complete) return;
			m_paused = false;
			HOTween.Run(this);
		}

		public void Restart()
		{
			if (m_killed) return;
			RewindAll();
			m_loopsDone = 0;
			m_complete = false;
			Play();
		}

		void RewindAll()
		{
			for (int i = m_items.Count - 1; i >= 0; i--)
			{
				Tweener t = m_items[i] as Tweener;
				if (t != null) t.Rewind();
			}
			m_index = 0;
			m_intervalElapsed = 0f;
		}

		internal override bool HasTarget(object target)
		{
			foreach (object o in m_items) { Tweener t = o as Tweener; if (t != null && t.HasTarget(target)) return true; }
			return false;
		}

		internal override void Step(float dt)
		{
			bool idlePass = false;
			while (!m_killed)
			{
				if (m_index >= m_items.Count)
				{
					m_loopsDone++;
					if (loops >= 0 && m_loopsDone >= loops) { Finish(); return; }
					RewindAll();
					if (idlePass) return; // a pass that took no time ends this frame's stepping
					idlePass = true;
					continue;
				}
				Tweener t = m_items[m_index] as Tweener;
				float left;
				if (t != null)
				{
					left = t.Advance(dt);
					if (left >= 0f && t.m_onComplete != null && !t.TargetGone) t.m_onComplete();
				}
				else
				{
					float d = (float)m_items[m_index];
					m_intervalElapsed += dt;
					left = m_intervalElapsed >= d ? m_intervalElapsed - d : -1f;
				}
				if (left < 0f) return;
				if (left < dt) idlePass = false;
				dt = left;
				m_intervalElapsed = 0f;
				m_index++;
			}
		}
	}

	public class TweenParms
	{
		internal readonly List<PropInfo> m_props = new List<PropInfo>();
		internal TweenDelegate.TweenCallback m_onComplete;

		public TweenParms Prop(string propName, object endVal)
		{
			m_props.Add(new PropInfo(propName, endVal));
			return this;
		}

		public TweenParms OnComplete(TweenDelegate.TweenCallback function) { m_onComplete = function; return this; }
		public TweenParms OnComplete(TweenDelegate.TweenCallbackWParms function, params object[] funcParms)
		{
			// funcParms is ignored and the callback always gets an empty TweenEvent, whereas
			// HOTween hands the extra arguments to it through its TweenEvent.
			m_onComplete = () => function(new TweenEvent());
			return this;
		}

		// One tweened member: found by name on the target's type (public property or field) when first read.
		internal class PropInfo
		{
			readonly string m_name;
			readonly object m_end;
			PropertyInfo m_prop;
			FieldInfo m_field;

			internal PropInfo(string name, object end) { m_name = name; m_end = end; }

			Type Find(object target)
			{
				MemberInfo known = (MemberInfo)m_prop ?? m_field;
				if (known != null && !known.DeclaringType.IsInstanceOfType(target)) { m_prop = null; m_field = null; }
				if (m_prop == null && m_field == null)
					for (Type t = target.GetType(); t != null && m_prop == null && m_field == null; t = t.BaseType)
					{
						m_prop = t.GetProperty(m_name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
						if (m_prop == null) m_field = t.GetField(m_name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
					}
				return m_prop != null ? m_prop.PropertyType : m_field != null ? m_field.FieldType : null;
			}

			internal object Get(object target)
			{
				if (Find(target) == null) { Debug.LogWarning("HOTween: " + target.GetType().Name + " has no public member \"" + m_name + "\""); return null; }
				return m_prop != null ? m_prop.GetValue(target, null) : m_field.GetValue(target);
			}

			internal void Set(object target, object value)
			{
				if (m_prop != null) m_prop.SetValue(target, value, null); else m_field.SetValue(target, value);
			}

			internal object End(object from)
			{
				if (from is Quaternion && m_end is Vector3) return Quaternion.Euler((Vector3)m_end);
				return from is float ? Convert.ToSingle(m_end) : m_end;
			}

			internal object Lerp(object from, float t)
			{
				if (from is float) { float a = (float)from; return a + (Convert.ToSingle(m_end) - a) * t; }
				if (from is Vector3) { Vector3 a = (Vector3)from, b = (Vector3)m_end; return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
				if (from is Quaternion)
				{
					Vector3 a = ((Quaternion)from).eulerAngles, b = m_end is Quaternion ? ((Quaternion)m_end).eulerAngles : (Vector3)m_end;
					return Quaternion.Euler(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
				}
				if (from is Color) { Color a = (Color)from, b = (Color)m_end; return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
				// Only float, Vector3, Quaternion and Color can be tweened here; HOTween's plugins
				// also cover types such as int and Vector2.
				throw new NotSupportedException("HOTween stand-in cannot tween a " + from.GetType().Name + " (\"" + m_name + "\")");
			}
		}
	}

	public class SequenceParms
	{
		internal TweenDelegate.TweenCallback m_onComplete;

		public SequenceParms OnComplete(TweenDelegate.TweenCallback function) { m_onComplete = function; return this; }
	}

	public class TweenDelegate
	{
		public delegate void TweenCallback();
		public delegate void TweenCallbackWParms(TweenEvent p_callbackData);
	}

	public class TweenEvent { }
}
