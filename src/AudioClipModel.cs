using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A sound effect from the audio configuration: the sound of one tag and action at the listed
/// levels, played from one of its files at random, with random volume and pitch spread. Loaded
/// clips are counted while sources hold them and unloaded when the last one lets go.
/// </summary>
public class AudioClipModel : AudioModel
{
	private static Dictionary<TagEnum, List<AudioClipModel>> s_models = new Dictionary<TagEnum, List<AudioClipModel>>();

	private AudioClipConfig m_config;
	private AudioClipAction m_action;
	private Dictionary<string, AudioClip> m_loaded = new Dictionary<string, AudioClip>();
	private Dictionary<AudioClip, int> m_references = new Dictionary<AudioClip, int>();

	private AudioClipModel(AudioClipConfig config)
	{
		m_config = config;
		m_action = string.IsNullOrEmpty(config.action) ? AudioClipAction.Null : AudioClipActionHelper.GetAudioClipActionFromString(config.action);
	}

	public static void Initialize()
	{
		s_models = new Dictionary<TagEnum, List<AudioClipModel>>();
		if (Main.gameConfig == null || Main.gameConfig.audio == null || Main.gameConfig.audio.audioClips == null)
		{
			return;
		}
		foreach (AudioClipConfig config in Main.gameConfig.audio.audioClips)
		{
			List<AudioClipModel> list;
			if (!s_models.TryGetValue(config.tag, out list))
			{
				s_models[config.tag] = list = new List<AudioClipModel>();
			}
			list.Add(new AudioClipModel(config));
		}
	}

	/// <summary>
	/// The model for this level, or else the one for level 0 (also used by clips that list no
	/// levels); null when there is none or none of its files loads.
	/// </summary>
	public static AudioClipModel GetAudioClipModel(TagEnum tag, int level, AudioClipAction action)
	{
		List<AudioClipModel> list;
		if (!s_models.TryGetValue(tag, out list))
		{
			return null;
		}
		AudioClipModel fallback = null;
		foreach (AudioClipModel model in list)
		{
			if (model.Action != action)
			{
				continue;
			}
			foreach (int l in model.Levels)
			{
				if (l == level)
				{
					return model.HasClip() ? model : null;
				}
				if (l == 0 && fallback == null)
				{
					fallback = model;
				}
			}
		}
		return fallback != null && fallback.HasClip() ? fallback : null;
	}

	public TagEnum Tag { get { return m_config.tag; } }
	public AudioClipAction Action { get { return m_action; } }
	public int[] Levels { get { return m_config.levels; } }
	public int Limit { get { return m_config.limit; } }
	public float Interval { get { return m_config.interval; } }
	public float Delay { get { return m_config.delay; } }
	public override bool Loop { get { return m_config.loop; } }

	/// <summary>
	/// The configured volume, moved at random by up to randomVolume, within 0..1.
	/// </summary>
	public override float Volume
	{
		get { return Mathf.Clamp01(m_config.volume + Random.Range(-m_config.randomVolume, m_config.randomVolume)); }
	}

	/// <summary>
	/// 1, moved at random by up to randomPitch.
	/// </summary>
	public float Pitch
	{
		get { return 1f + Random.Range(-m_config.randomPitch, m_config.randomPitch); }
	}

	private AudioClip Load(string file)
	{
		AudioClip clip;
		if (!m_loaded.TryGetValue(file, out clip) || clip == null)
		{
			clip = LoadClip(file);
			if (clip != null)
			{
				m_loaded[file] = clip;
			}
		}
		return clip;
	}

	private bool HasClip()
	{
		foreach (string file in m_config.files)
		{
			if (Load(file) != null)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// One of the files at random; when it does not load, the first file that does.
	/// </summary>
	public override AudioClip AudioClip
	{
		get
		{
			string[] files = m_config.files;
			if (files == null || files.Length == 0)
			{
				return null;
			}
			AudioClip clip = Load(files[Random.Range(0, files.Length)]);
			for (int i = 0; clip == null && i < files.Length; i++)
			{
				clip = Load(files[i]);
			}
			return clip;
		}
	}

	public void AddReference(AudioClip clip)
	{
		if (clip == null)
		{
			return;
		}
		int count;
		m_references.TryGetValue(clip, out count);
		m_references[clip] = count + 1;
	}

	/// <summary>
	/// The last release unloads the clip; the next play loads it again.
	/// </summary>
	public void RemoveReference(AudioClip clip)
	{
		int count;
		if (clip == null || !m_references.TryGetValue(clip, out count))
		{
			return;
		}
		if (count > 1)
		{
			m_references[clip] = count - 1;
			return;
		}
		m_references.Remove(clip);
		foreach (KeyValuePair<string, AudioClip> kvp in m_loaded)
		{
			if (kvp.Value == clip)
			{
				m_loaded.Remove(kvp.Key);
				break;
			}
		}
		Resources.UnloadAsset(clip);
	}
}
