// Stand-in for the UI toolkit's tweens (UITweener, TweenAlpha, TweenScale, TweenPosition, TweenColor), the
// AnimationOrTween enums and ActiveAnimation: tweens run in the engine stand-in's frame loop and call onFinished.
using System.Collections.Generic;
using UnityEngine;

namespace AnimationOrTween
{
	public enum Direction { Reverse = -1, Forward = 1 }
}

// Moves a factor 0->1 (forward) or 1->0 (reverse) over duration after delay, eased by method, shown through OnUpdate;
// Once ends there (disables itself, runs onFinished), Loop starts over, PingPong turns back.
public abstract class UITweener : MonoBehaviour
{
	public enum Method { Linear, EaseIn, EaseOut, EaseInOut }
	public enum Style { Once, Loop, PingPong }

	public Method method = Method.Linear;
	public Style style = Style.Once;
	public float delay = 0f;
	public float duration = 1f;
	public List<EventDelegate> onFinished = new List<EventDelegate>();

	float mFactor;
	float mDirection = 1f;
	bool mStarted;
	float mStartTime;

	protected abstract void OnUpdate(float factor, bool isFinished);

	void Update()
	{
		if (!mStarted) { mStarted = true; mStartTime = Time.time + delay; }
		if (Time.time < mStartTime) return;
		mFactor += (duration > 0f ? Time.deltaTime / duration : 1f) * mDirection;
		bool finished = false;
		if (style == Style.Loop)
		{
			mFactor -= Mathf.Floor(mFactor);
		}
		else if (style == Style.PingPong)
		{
			if (mFactor > 1f) { mFactor = 2f - mFactor; mDirection = -mDirection; }
			else if (mFactor < 0f) { mFactor = -mFactor; mDirection = -mDirection; }
			mFactor = Mathf.Clamp01(mFactor);
		}
		else if (mDirection > 0f ? mFactor >= 1f : mFactor <= 0f)
		{
			mFactor = Mathf.Clamp01(mFactor);
			finished = true;
		}
		Sample(mFactor, finished);
		if (finished)
		{
			enabled = false;
			EventDelegate.Execute(onFinished);
		}
	}

	void Sample(float f, bool isFinished)
	{
		if (method == Method.EaseIn) f = f * f;
		else if (method == Method.EaseOut) f = 1f - (1f - f) * (1f - f);
		else if (method == Method.EaseInOut) f = f * f * (3f - 2f * f);
		OnUpdate(f, isFinished);
	}

	// Runs on from where the tween is, towards 1 (forward) or 0.
	public void Play(bool forward)
	{
		mDirection = forward ? 1f : -1f;
		enabled = true;
	}

	public void PlayForward() { Play(true); }
	public void PlayReverse() { Play(false); }

	// Back to the start of the current direction, the delay waited again.
	public void ResetToBeginning()
	{
		mStarted = false;
		mFactor = mDirection > 0f ? 0f : 1f;
		Sample(mFactor, false);
	}

	public void Reset() { ResetToBeginning(); }

	// The object's tween of this kind (added when missing), started afresh: forward, once, no callbacks.
	protected static T Begin<T>(GameObject go, float duration) where T : UITweener
	{
		T comp = go.GetComponent<T>();
		if (comp == null) comp = go.AddComponent<T>();
		comp.mStarted = false;
		comp.mFactor = 0f;
		comp.mDirection = 1f;
		comp.duration = duration;
		comp.style = Style.Once;
		comp.onFinished.Clear();
		comp.enabled = true;
		return comp;
	}

	protected void EndAtOnce()
	{
		if (duration > 0f) return;
		Sample(1f, true);
		enabled = false;
	}
}

// Fades the UIWidget or UIPanel on its object.
public class TweenAlpha : UITweener
{
	public float from = 1f;
	public float to = 1f;

	protected override void OnUpdate(float factor, bool isFinished)
	{
		UIRect r = GetComponent<UIRect>();
		if (r != null) r.alpha = Mathf.Lerp(from, to, factor);
	}
}

public class TweenScale : UITweener
{
	public Vector3 from = Vector3.one;
	public Vector3 to = Vector3.one;

	protected override void OnUpdate(float factor, bool isFinished) { transform.localScale = from * (1f - factor) + to * factor; }

	public static TweenScale Begin(GameObject go, float duration, Vector3 scale)
	{
		TweenScale comp = Begin<TweenScale>(go, duration);
		comp.from = go.transform.localScale;
		comp.to = scale;
		comp.EndAtOnce();
		return comp;
	}
}

public class TweenPosition : UITweener
{
	public Vector3 from;
	public Vector3 to;

	protected override void OnUpdate(float factor, bool isFinished) { transform.localPosition = from * (1f - factor) + to * factor; }
}

// Tints the UIWidget on its object.
public class TweenColor : UITweener
{
	public Color from = Color.white;
	public Color to = Color.white;

	protected override void OnUpdate(float factor, bool isFinished)
	{
		UIWidget w = GetComponent<UIWidget>();
		if (w != null) w.color = Color.Lerp(from, to, factor);
	}

	public static TweenColor Begin(GameObject go, float duration, Color color)
	{
		TweenColor comp = Begin<TweenColor>(go, duration);
		UIWidget w = go.GetComponent<UIWidget>();
		comp.from = w != null ? w.color : Color.white;
		comp.to = color;
		comp.EndAtOnce();
		return comp;
	}
}

// Plays an Animation component. The engine stand-in's clips run forward only, so Reverse stops the animation.
public class ActiveAnimation : MonoBehaviour
{
	public static ActiveAnimation Play(Animation anim, AnimationOrTween.Direction playDirection)
	{
		if (anim == null) return null;
		NGUITools.SetActive(anim.gameObject, true);
		if (playDirection == AnimationOrTween.Direction.Reverse) anim.Stop(); else anim.Play();
		ActiveAnimation aa = anim.GetComponent<ActiveAnimation>();
		return aa != null ? aa : anim.gameObject.AddComponent<ActiveAnimation>();
	}
}
