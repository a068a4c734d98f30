using UnityEngine;

/// <summary>
/// What an AudioSource plays (AudioSourceExtensions.GetModel): a sound effect (AudioClipModel) or
/// a music stream (AudioStreamModel).
/// </summary>
public abstract class AudioModel
{
	/// <summary>
	/// The clip to put on the source; null when no file of the model can be loaded.
	/// </summary>
	public abstract AudioClip AudioClip { get; }
	public abstract float Volume { get; }
	public abstract bool Loop { get; }

	/// <summary>
	/// Loads a clip from the audio asset bundles; null when the file is not there.
	/// </summary>
	protected static AudioClip LoadClip(string file)
	{
		if (string.IsNullOrEmpty(file))
		{
			return null;
		}
		string path = AudioMgr.GetBundledAssetPath(file);
		return path == null ? null : AssetBundleLoader.Load<AudioClip>(path);
	}
}
