// Stand-ins for the engine's Animation and ParticleSystem (which keeps its time): nothing is animated, emitted or drawn.
using System;

namespace UnityEngine
{
	public sealed class Animation : Behaviour
	{
		public void Play() { }
		public void Play(string animation) { }
		public void Stop() { }
		public void Rewind() { }
	}

	public sealed class ParticleSystem : Component
	{
		float m_Time;

		public float duration { get; set; } = 5f;
		public bool loop { get; set; } = true;
		public float startSize { get; set; } = 1f;
		public float time { get { return m_Time; } set { m_Time = Math.Max(0f, value); } }

		public void Play() { }
		public void Stop() { Stop(true); }
		public void Stop(bool withChildren) { }
		public void Clear() { Clear(true); }
		public void Clear(bool withChildren) { }
		public void Emit(int count) { }

		// Sets the system's time to t, wrapped by the duration when it loops.
		public void Simulate(float t) { Simulate(t, true); }
		public void Simulate(float t, bool withChildren)
		{
			Each(withChildren, p => p.m_Time = p.loop && p.duration > 0f ? t % p.duration : Math.Min(t, p.duration));
		}

		void Each(bool withChildren, Action<ParticleSystem> a)
		{
			if (!withChildren) { a(this); return; }
			foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) a(p);
		}
	}
}
