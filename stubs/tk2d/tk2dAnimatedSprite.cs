// Stand-in for 2D Toolkit's animated sprite and its animation data (tk2dSpriteAnimation, clips, frames): the sprite
// steps through its clip's frames in the engine's Update at the clip's fps, by the clip's wrap mode. The blank
// animation that stands in for missing art knows every clip name, as one blank frame.
using System;
using UnityEngine;

public class tk2dSpriteAnimation : MonoBehaviour
{
	public tk2dSpriteAnimationClip[] clips;

	// Set on the placeholder that Resources gives for a missing animation: the blank collection of its frames.
	internal tk2dSpriteCollectionData m_BlankCollection;

	// The placeholder's clip for a name: one blank frame of the blank collection, added when first asked.
	internal tk2dSpriteAnimationClip BlankClip(string name)
	{
		tk2dSpriteAnimationClip clip = new tk2dSpriteAnimationClip();
		clip.name = name;
		tk2dSpriteAnimationFrame frame = new tk2dSpriteAnimationFrame();
		frame.spriteCollection = m_BlankCollection;
		frame.spriteId = m_BlankCollection.BlankSpriteId(name);
		clip.frames = new tk2dSpriteAnimationFrame[] { frame };
		Array.Resize(ref clips, clips.Length + 1);
		clips[clips.Length - 1] = clip;
		return clip;
	}
}

public class tk2dSpriteAnimationClip
{
	public enum WrapMode { Loop, LoopSection, Once, PingPong, RandomLoop }

	public string name;
	public tk2dSpriteAnimationFrame[] frames;
	public float fps = 30f;
	public int loopStart;
	public WrapMode wrapMode = WrapMode.Loop;
}

public class tk2dSpriteAnimationFrame
{
	public tk2dSpriteCollectionData spriteCollection;
	public int spriteId;
}

public class tk2dAnimatedSprite : tk2dSprite
{
	public enum State { Init = 0, Playing = 1 }

	// Combined with each sprite's state: a sprite advances only while (state | globalState) is exactly Playing.
	public static State globalState = State.Init;

	public tk2dSpriteAnimation anim;
	public int clipId;
	public bool playAutomatically;
	public State state;
	// Counts frames, not seconds: each Update adds deltaTime * fps.
	public float clipTime;
	public int previousFrame = -1;
	tk2dSpriteAnimationClip m_clip;

	public tk2dSpriteAnimationClip currentClip { get { return m_clip; } }
	public float ClipFps { get { return m_clip != null ? m_clip.fps : 0f; } }
	public bool Playing { get { return (state & State.Playing) != 0; } }

	void Start() { if (playAutomatically) Play(); }

	// Replays the current clip, or the default clip when none has played yet, from its first frame.
	public void Play() { PlayFromFrame(0); }
	public void Play(string name) { PlayFromFrame(name, 0); }

	public void PlayFromFrame(int frame)
	{
		tk2dSpriteAnimationClip clip = m_clip;
		if (clip == null && anim != null && anim.clips != null && clipId >= 0 && clipId < anim.clips.Length) clip = anim.clips[clipId];
		Begin(clip, frame);
	}

	public void PlayFromFrame(string name, int frame)
	{
		tk2dSpriteAnimationClip clip = null;
		if (anim != null && anim.clips != null)
			foreach (tk2dSpriteAnimationClip c in anim.clips)
				if (c != null && c.name == name) { clip = c; break; }
		if (clip == null && anim != null && anim.m_BlankCollection != null) clip = anim.BlankClip(name);
		if (clip == null) Debug.LogWarning("tk2d: no animation clip \"" + name + "\" on " + gameObject.name);
		Begin(clip, frame);
	}

	void Begin(tk2dSpriteAnimationClip clip, int frame)
	{
		if (clip == null || clip.frames == null || clip.frames.Length == 0) return;
		m_clip = clip;
		clipTime = frame;
		previousFrame = -1;
		state = State.Playing;
		ShowFrameForTime();
	}

	public void Stop() { state &= ~State.Playing; }

	public void SwitchCollectionAndSprite(tk2dSpriteCollectionData newCollection, int newSpriteId)
	{
		if (newCollection != null) Collection = newCollection;
		spriteId = newSpriteId;
		Build();
	}

	void Update()
	{
		if (m_clip == null || (state | globalState) != State.Playing) return;
		clipTime += Time.deltaTime * ClipFps;
		ShowFrameForTime();
	}

	void ShowFrameForTime()
	{
		int n = m_clip.frames.Length, f = Mathf.Max((int)clipTime, 0);
		switch (m_clip.wrapMode)
		{
			case tk2dSpriteAnimationClip.WrapMode.Loop:
			case tk2dSpriteAnimationClip.WrapMode.RandomLoop:
				f %= n;
				break;
			case tk2dSpriteAnimationClip.WrapMode.LoopSection:
				if (m_clip.loopStart >= n) f = Mathf.Min(f, n - 1);
				else if (f >= m_clip.loopStart) f = m_clip.loopStart + (f - m_clip.loopStart) % (n - m_clip.loopStart);
				break;
			case tk2dSpriteAnimationClip.WrapMode.PingPong:
				// A bounce visits the end frames once: 5 frames give a cycle of 8.
				if (n < 2) f = 0;
				else { f %= 2 * n - 2; if (f >= n) f = 2 * n - 2 - f; }
				break;
			case tk2dSpriteAnimationClip.WrapMode.Once:
				if (f >= n)
				{
					ShowFrame(n - 1);
					state &= ~State.Playing;
					previousFrame = -1;
					return;
				}
				break;
		}
		ShowFrame(f);
	}

	void ShowFrame(int f)
	{
		if (previousFrame == f) return;
		tk2dSpriteAnimationFrame frame = m_clip.frames[f];
		SwitchCollectionAndSprite(frame.spriteCollection, frame.spriteId);
		previousFrame = f;
	}
}
