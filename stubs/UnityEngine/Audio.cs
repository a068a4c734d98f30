// Stand-ins for the engine's AudioSource and AudioClip: play state and settings are kept, no sound is made.
namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		public float length { get; internal set; }
	}

	public sealed class AudioSource : Behaviour
	{
		bool m_Playing;
		float m_StartedAt;
		AudioClip m_Clip;

		public AudioClip clip { get { return m_Clip; } set { if (value != m_Clip) m_Playing = false; m_Clip = value; } }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public float dopplerLevel { get; set; } = 1f;
		public float panLevel { get; set; } = 1f;

		// A clip that does not loop stops by itself once its length has passed.
		public bool isPlaying
		{
			get
			{
				if (!m_Playing || m_Clip == null) return false;
				if (!loop && Time.realtimeSinceStartup - m_StartedAt >= m_Clip.length / System.Math.Max(System.Math.Abs(pitch), 1e-3f)) m_Playing = false;
				return m_Playing;
			}
		}
		public void Play() { if (m_Clip == null) return; m_Playing = true; m_StartedAt = Time.realtimeSinceStartup; }
		public void Stop() { m_Playing = false; }
	}
}
