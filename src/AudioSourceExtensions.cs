using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// AudioMgr's additions to the engine's AudioSource: the AudioModel a source is playing, and the
/// volume fades of the music stream, which follow the stream model's fade times and curves.
/// </summary>
public static class AudioSourceExtensions
{
	private static readonly ConditionalWeakTable<AudioSource, AudioModel> s_models = new ConditionalWeakTable<AudioSource, AudioModel>();

	public static AudioModel GetModel(this AudioSource source)
	{
		AudioModel model;
		s_models.TryGetValue(source, out model);
		return model;
	}

	public static void SetModel(this AudioSource source, AudioModel model)
	{
		s_models.AddOrUpdate(source, model);
	}

	public static void RemoveModel(this AudioSource source)
	{
		s_models.Remove(source);
	}

	// Volume share (0..1) at fade position s (0..1) of a curve, and back.
	private static float Curve(AudioCurve curve, float s)
	{
		return curve == AudioCurve.Exponential ? s * s : s;
	}

	private static float InverseCurve(AudioCurve curve, float share)
	{
		return curve == AudioCurve.Exponential ? Mathf.Sqrt(share) : share;
	}

	// Moves the volume from its share of full toward 0 (direction -1) or full (+1) by deltaTime
	// over a fade lasting time; a curve of None or no time jumps straight to the end.
	private static float Step(float share, float full, AudioCurve curve, float time, float deltaTime, int direction)
	{
		if (curve == AudioCurve.None || time <= 0f || full <= 0f)
		{
			return direction > 0 ? full : 0f;
		}
		float s = Mathf.Clamp01(InverseCurve(curve, Mathf.Clamp01(share)) + direction * deltaTime / time);
		if (s >= 1f) return full;
		if (s <= 0f) return 0f;
		return full * Curve(curve, s);
	}

	/// <summary>
	/// Raises the volume toward the model's Volume; true once it is exactly there.
	/// </summary>
	public static bool FadeIn(this AudioSource source, float deltaTime)
	{
		AudioModel model = source.GetModel();
		if (model == null)
		{
			return true;
		}
		float target = model.Volume;
		if (source.volume >= target)
		{
			source.volume = target;
			return true;
		}
		AudioStreamModel stream = model as AudioStreamModel;
		source.volume = stream == null ? target
			: Step(source.volume / target, target, stream.FadeInCurve, stream.FadeInTime, deltaTime, 1);
		return source.volume == target;
	}

	/// <summary>
	/// Lowers the volume toward 0 as the given stream fades out (at once without one); true once
	/// silent.
	/// </summary>
	public static bool FadeOut(this AudioSource source, AudioStreamModel model, float deltaTime)
	{
		if (source.volume <= 0f)
		{
			source.volume = 0f;
			return true;
		}
		source.volume = model == null ? 0f
			: Step(source.volume / model.Volume, model.Volume, model.FadeOutCurve, model.FadeOutTime, deltaTime, -1);
		return source.volume <= 0f;
	}
}
