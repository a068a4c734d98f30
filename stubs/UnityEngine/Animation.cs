// Stand-ins for the engine's Animation (clips by name and their play state), AnimationClip, AnimationState and
// ParticleSystem (play state, time and particle count): nothing is animated, emitted or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class AnimationClip : Object { }

	public sealed class AnimationState
	{
		internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; }
		public AnimationClip clip { get; private set; }
		public string name { get; private set; }
		public bool enabled { get; set; }
		public float time { get; set; }
	}

	public sealed class Animation : Behaviour
	{
		readonly List<AnimationState> m_States = new List<AnimationState>();

		public AnimationClip clip { get; set; }

		public AnimationState this[string name] { get { return m_States.Find(s => s.name == name); } }
		public AnimationClip GetClip(string name) { AnimationState s = this[name]; return s != null ? s.clip : null; }
		public void AddClip(AnimationClip clip, string newName)
		{
			m_States.RemoveAll(s => s.name == newName);
			m_States.Add(new AnimationState(clip, newName));
		}

		public bool isPlaying { get { return m_States.Exists(s => s.enabled); } }
		public bool IsPlaying(string name) { AnimationState s = this[name]; return s != null && s.enabled; }

		// Play with no name plays the default clip; play starts from where the state's time is.
		public bool Play()
		{
			if (clip == null) return false;
			if (this[clip.name] == null) AddClip(clip, clip.name);
			return Play(clip.name);
		}
		public bool Play(string animation)
		{
			AnimationState st = this[animation];
			if (st == null) return false;
			foreach (AnimationState s in m_States) if (s != st) { s.enabled = false; s.time = 0f; }
			st.enabled = true;
			return true;
		}
		public void Stop() { foreach (AnimationState s in m_States) { s.enabled = false; s.time = 0f; } }
		public void Rewind() { foreach (AnimationState s in m_States) s.time = 0f; }
	}

	public sealed class ParticleSystem : Component
	{
		bool m_Playing, m_Paused;
		float m_Time;

		public float duration { get; set; } = 5f;
		public bool loop { get; set; } = true;
		public float startSize { get; set; } = 1f;
		public int particleCount { get; private set; }
		public bool isPlaying { get { return m_Playing && !m_Paused; } }
		public float time { get { return m_Time; } set { m_Time = Math.Max(0f, value); } }

		// The withChildren forms act on the ParticleSystems below this one as well, as in the engine.
		public void Play() { Each(true, p => { p.m_Playing = true; p.m_Paused = false; }); }
		public void Stop() { Stop(true); }
		public void Stop(bool withChildren) { Each(withChildren, p => { p.m_Playing = false; p.m_Paused = false; }); }
		public void Clear() { Clear(true); }
		public void Clear(bool withChildren) { Each(withChildren, p => p.particleCount = 0); }
		public void Emit(int count) { particleCount += Math.Max(0, count); }

		// Restarts the system and advances its time by t, leaving it paused as in the engine.
		public void Simulate(float t) { Simulate(t, true); }
		public void Simulate(float t, bool withChildren)
		{
			Each(withChildren, p =>
			{
				float nt = t;
				p.m_Time = p.loop && p.duration > 0f ? nt % p.duration : Math.Min(nt, p.duration);
				p.m_Playing = true; p.m_Paused = true;
			});
		}

		void Each(bool withChildren, Action<ParticleSystem> a)
		{
			if (!withChildren) { a(this); return; }
			foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) a(p);
		}
	}
}
