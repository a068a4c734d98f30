using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A music track from the audio configuration, with the fade times and curves that
/// AudioSourceExtensions.FadeIn and FadeOut follow.
/// </summary>
public class AudioStreamModel : AudioModel
{
	private static Dictionary<TagEnum, AudioStreamModel> s_models = new Dictionary<TagEnum, AudioStreamModel>();

	private AudioStreamConfig m_config;
	private AudioClip m_clip;

	private AudioStreamModel(AudioStreamConfig config)
	{
		m_config = config;
	}

	public static void Initialize()
	{
		s_models = new Dictionary<TagEnum, AudioStreamModel>();
		if (Main.gameConfig == null || Main.gameConfig.audio == null || Main.gameConfig.audio.audioStreams == null)
		{
			return;
		}
		foreach (AudioStreamConfig config in Main.gameConfig.audio.audioStreams)
		{
			s_models[config.tag] = new AudioStreamModel(config);
		}
	}

	public static AudioStreamModel GetAudioStreamModel(TagEnum tag)
	{
		AudioStreamModel model;
		s_models.TryGetValue(tag, out model);
		return model;
	}

	public override float Volume { get { return m_config.volume; } }
	public override bool Loop { get { return m_config.loop; } }
	public float FadeInTime { get { return m_config.fadeInTime; } }
	public float FadeOutTime { get { return m_config.fadeOutTime; } }
	public AudioCurve FadeInCurve { get { return m_config.fadeInCurve; } }
	public AudioCurve FadeOutCurve { get { return m_config.fadeOutCurve; } }

	/// <summary>
	/// Loaded on first use and kept, since a track comes back often.
	/// </summary>
	public override AudioClip AudioClip
	{
		get
		{
			if (m_clip == null)
			{
				m_clip = LoadClip(m_config.file);
			}
			return m_clip;
		}
	}
}
