/*
 * Plays short sound clips and one music stream through Unity AudioSources under a root object that
 * follows the main camera. Initialize builds a fixed pool of clip sources and one stream source
 * and hooks OnUpdate to the fixed update event. Play, Stop and Stream do nothing until Initialize
 * has run. Play claims a free source, subject to per-clip limits, replay intervals and delays.
 * OnUpdate frees sources once they stop, starts delayed clips, and drives the music fades
 * requested by Stream, ToggleMusic and the fade methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class AudioMgr
{
    private static AudioSource streamSource;

    private static AudioStreamModel previousStreamModel;
    /// <summary>
    /// recentlyPlayedClips holds each model's last start time for the Interval check. delayedClips
    /// holds the seconds waited so far for a clip whose Delay has not yet elapsed, with one entry
    /// per model.
    /// </summary>
    private static Dictionary<AudioClipModel, double> recentlyPlayedClips;
    private static Dictionary<AudioClipModel, double> delayedClips;
    private static AudioSource[] clipSources;
    private static GameObject root = null;

    private static bool initialized;

    /// <summary>
    /// OnUpdate checks switchStreams, then forceFadeOut, then forceFadeIn, so only one kind of fade
    /// runs per update.
    /// </summary>
    private static bool switchStreams;
    private static bool forceFadeIn;
    private static bool forceFadeOut;

    private static bool MusicEnabled
    {
        get { return (Main.GetInstance() != null && Main.GetInstance().player != null) ? Main.GetInstance().player.IsMusicEnabled() : false; }
    }

    private static bool SoundEnabled
    {
        get { return (Main.GetInstance() != null && Main.GetInstance().player != null) ? Main.GetInstance().player.IsSoundEnabled() : false; }
    }

    /// <summary>
    /// Initializes the sound manager's clip and stream sources
    /// </summary>
    public static void Initialize()
    {
        // The initialized guard stops repeat calls from subscribing OnUpdate more than once. The
        // rest of the method rebuilds all sources and clears pending clips and fades.
        if (!initialized)
        {
            UpdateDelegate.FixedUpdated += OnUpdate;
        }

        AudioClipModel.Initialize();
        AudioStreamModel.Initialize();

        // All clip sources sit on one GameObject, so destroying the first source's object removes
        // the whole old pool.
        if (clipSources != null && clipSources.Length > 0)
        {
            GameObject existence_check = clipSources[0].gameObject;
            if (existence_check != null)
            {
                GameObject.Destroy(existence_check);
            }
        }

        int clipSourceCount = GlobalVars.AUDIO_MAX_CONCURRENT_CLIPS;
        // Low-CPU and low-memory devices get the smaller SD pool, which caps how many clips can
        // sound at once.
        if (ScalabilityMgr.IsLowCPU() || ScalabilityMgr.IsLowMem())
        {
            clipSourceCount = GlobalVars.AUDIO_MAX_CONCURRENT_CLIPS_SD;
        }

        clipSources = new AudioSource[clipSourceCount];

        GameObject clip_object = new GameObject("AudioClips");
        clip_object.transform.position = Vector3.zero;
        for (int i = 0; i < clipSources.Length; i++)
        {
            AudioSource s = clip_object.AddComponent<AudioSource>();
            clipSources[i] = s;
        }

        if (streamSource != null)
        {
            GameObject.Destroy(streamSource.gameObject);
        }
        GameObject stream_object = new GameObject("AudioStream");
        streamSource = stream_object.AddComponent<AudioSource>();
        // The stream starts silent so that the first Stream call fades it in.
        streamSource.volume = 0;
        streamSource.gameObject.transform.position = Vector3.zero;

        // The old root is destroyed before the new objects are parented to the new root, so they
        // are not destroyed with it.
        if (root != null)
        {
            GameObject.Destroy(root);
        }

        root = new GameObject("AudioRoot");
        clip_object.transform.parent = root.transform;
        clip_object.transform.localPosition = new Vector3(0,0,0f);

        streamSource.transform.parent = root.transform;
        streamSource.transform.localPosition = new Vector3(0,0,0f);

        recentlyPlayedClips = new Dictionary<AudioClipModel, double>();
        delayedClips = new Dictionary<AudioClipModel, double>();
        previousStreamModel = null;
        switchStreams = false;
        forceFadeIn = false;
        forceFadeOut = false;

        initialized = true;
    }

    #region ASSET_BUNDLE_HELPER_FUNCTIONS
    public static string GetBundledAssetPath(string assetName)
    {
        // The name is lowercased before lookup, so names that differ only in case give the same
        // path.
        string asset_name = assetName.ToLower();
        string asset_bundle_path = AssetBundleLoader.InferAssetPath("Audio", asset_name);
        return asset_bundle_path;
    }
    #endregion

    public static void Stream(TagEnum tag)
    {
       if (!initialized)
       {
           return;
       }

       AudioStreamModel model = AudioStreamModel.GetAudioStreamModel(tag);
       // Asking for the stream that is already set does nothing, so repeated calls do not restart
       // the fade.
       if (model == null || streamSource.GetModel() == model)
           return;

        if (streamSource != null)
        {
            // Only the model is swapped here. The old clip keeps playing until SwtichStreams fades
            // it out and clears it; OnUpdate then starts the new model's clip.
            switchStreams = true;
            previousStreamModel = streamSource.GetModel() as AudioStreamModel;
            streamSource.SetModel(model);
        }
    }

    public static bool Play(EntityController entityController, AudioClipAction action)
    {
        if (!SoundEnabled || !initialized)
            return false;

        TagEnum tag = entityController.entityId;
        int level = entityController.GetLevel();
        return Play(tag, level, action, null);
    }

    public static bool Play(TagEnum tag)
    {
        if (!SoundEnabled || !initialized)
            return false;
        return Play(tag, 0, AudioClipAction.Null, null);
    }

    public static bool Play(TagEnum tag, Action OnComplete)
    {
        if (!SoundEnabled || !initialized)
            return false;
        return Play(tag, 0, AudioClipAction.Null, OnComplete);
    }

    public static bool Play(TagEnum tag, AudioClipAction action)
    {
        if (!SoundEnabled || !initialized)
            return false;
        return Play(tag, 0, action, null);
    }

    public static bool Play(TagEnum tag, int level, AudioClipAction action, Action OnComplete = null)
    {
        if (!SoundEnabled || !initialized)
            return false;

        AudioClipModel model = AudioClipModel.GetAudioClipModel(tag, level, action);

        if (model != null)
        {
            // Limit counts sources holding this model, whether playing or still waiting on a
            // delay. For example, with Limit 2 and two such sources, the second match returns
            // false.
            if (model.Limit > 0)
            {
                int count = 0;
                foreach (AudioSource source in clipSources)
                {
                    if (source.clip != null && source.GetModel() == model)
                    {
                        if (++count >= model.Limit)
                            return false;
                    }
                }
            }

            foreach (AudioSource source in clipSources)
            {
                if (source.clip == null)
                {
                    double currentTime = Main.getUnwarpedTime();
                    double lastPlayedTime;
                    // The interval check runs only once a free source is found, so a call with no
                    // free source returns false without updating the last played time. For
                    // example, with Interval 0.5 and a last play 0.3 seconds ago, the play is
                    // rejected.
                    if (recentlyPlayedClips.TryGetValue(model, out lastPlayedTime) && model.Interval > 0)
                    {
                        if ((currentTime - lastPlayedTime) < model.Interval)
                        {
                            return false;
                        }
                    }

                    recentlyPlayedClips[model] = currentTime;
                    source.SetModel(model);
                    source.volume = model.Volume;
                    source.pitch = model.Pitch;
                    source.clip = model.AudioClip;

                    // Delayed clips are loaded but not started; OnUpdate counts the delay and then
                    // plays them. Because delayedClips is keyed by model, two delayed plays of one
                    // model share one timer.
                    if (model.Delay > 0)
                    {
                        delayedClips[model] = 0;
                    }
                    else
                    {
                        source.Play();
                    }
                    // loop is only ever set to true here. OnUpdate resets it to false when the
                    // source is freed.
                    if (model.Loop)
                    {
                        source.loop = true;
                    }
                    // Zero pan level and zero doppler make clips play as 2D sounds, unaffected by
                    // position or motion.
                    source.panLevel = 0;
                    source.dopplerLevel = 0;
                    // Each AddReference is matched by a RemoveReference in OnUpdate once the
                    // source stops.
                    model.AddReference(source.clip);

                    if (OnComplete != null)
                    {
                        // The callback fires the clip's length in seconds after this call, without
                        // allowing for Delay, pitch or looping.
                        Main.GetInstance().StartCoroutine(_WaitSeconds(source.clip.length, OnComplete));
                    }

                    return true;
                }
            }
        }
        return false;
    }

    public static void Stop(EntityController entityController, AudioClipAction action)
    {
        if (!SoundEnabled || !initialized)
            return;

        TagEnum tag = entityController.entityId;
        int level = entityController.GetLevel();

        Stop(tag, level, action);
    }

    public static void Stop(TagEnum tag)
    {
        if (!SoundEnabled || !initialized)
            return;
        Stop(tag, 0, AudioClipAction.Null);
    }

    public static void Stop(TagEnum tag, AudioClipAction action)
    {
        if (!SoundEnabled || !initialized)
            return;
        Stop(tag, 0, action);
    }

    public static void Stop(TagEnum tag, int level, AudioClipAction action)
    {
        if (!SoundEnabled || !initialized)
            return;

        // Stops only the first playing source whose tag, action and level list match, and OnUpdate
        // then frees it. A clip still waiting on its delay is not playing, so it is not stopped.
        foreach (AudioSource source in clipSources)
        {
            AudioClipModel soundClip = source.GetModel() as AudioClipModel;
            if (soundClip != null && source.isPlaying && soundClip.Tag == tag && soundClip.Action == action)
            {
                foreach (int levelInSoundClip in soundClip.Levels)
                {
                    if (levelInSoundClip == level)
                    {
                        source.Stop();
                        return;
                    }
                }
            }
        }
    }

    private static IEnumerator _WaitSeconds(float time, Action OnComplete)
    {
        yield return new WaitForSeconds(time);
        OnComplete();
    }

    private static void OnUpdate(double deltaTime)
    {
        if (!initialized)
        {
            return;
        }

        if(Camera.main != null)
        {
            root.transform.position = Camera.main.transform.position;
        }
        foreach (AudioSource source in clipSources)
        {
            AudioClipModel model = source.GetModel() as AudioClipModel;
            // A source that has a model but is not playing has finished, been stopped, or is
            // waiting on a delay. The delayedClips lookup tells these apart.
            if (model != null && !source.isPlaying)
            {
                double time = 0;
                if (delayedClips.Count == 0 || !delayedClips.TryGetValue(model, out time))
                {
                    model.RemoveReference(source.clip);
                    source.RemoveModel();
                    source.clip = null;
                    source.loop = false;
                }
                else
                {
                    // The delay advances by Time.deltaTime, not by the deltaTime argument. For
                    // example, Delay 0.5 at 0.02 per update starts the clip on the 25th update.
                    time += Time.deltaTime;
                    if (time >= model.Delay)
                    {
                        source.Play();
                        delayedClips.Remove(model);
                    }
                    else
                    {
                        delayedClips[model] = time;
                    }
                }
            }
        }

        // Starts the stream's clip once SwtichStreams has cleared the old clip, or for the first
        // model set after Initialize.
        if (!streamSource.isPlaying && streamSource.GetModel() != null && streamSource.clip == null)
        {
            streamSource.loop = streamSource.GetModel().Loop;
            streamSource.clip = streamSource.GetModel().AudioClip;
            streamSource.Play();
        }
        if (switchStreams)
        {
            SwtichStreams(deltaTime);
        }
        else if (forceFadeOut)
        {
            // FadeOut and FadeIn return true when they finish, which clears the flag.
            forceFadeOut = !streamSource.FadeOut(streamSource.GetModel() as AudioStreamModel, (float)deltaTime);
        }
        else if (forceFadeIn)
        {
            forceFadeIn = !streamSource.FadeIn((float)deltaTime);
        }
    }

    public static void FadeOutMusic()
    {
        if (MusicEnabled)
            forceFadeOut = true;
    }

    public static void FadeInMusic()
    {
        if (MusicEnabled)
            forceFadeIn = true;
    }

    /// <summary>
    /// Unlike FadeOutMusic and FadeInMusic, this ignores MusicEnabled, and it cancels any stream
    /// switch in progress.
    /// </summary>
    public static void ToggleMusic(bool onOff)
    {
        if (onOff)
        {
            forceFadeIn = true;
            forceFadeOut = false;
            switchStreams = false;
        }
        else
        {
            forceFadeOut = true;
            forceFadeIn = false;
            switchStreams = false;
        }
    }

    private static void SwtichStreams(double deltaTime)
    {
        // Phase one fades out while an old model is pending; phase two fades the new model in
        // until the volume reaches its Volume. For example, after Stream, previousStreamModel is
        // set, so the old clip fades. At volume 0 the clip and previous model are cleared,
        // OnUpdate starts the new clip, and later updates fade it in.
        bool fadeOutPrevious = previousStreamModel != null || streamSource.volume >= streamSource.GetModel().Volume;
        bool fadeInCurrent = !(fadeOutPrevious) && streamSource.GetModel() != null && streamSource.volume < streamSource.GetModel().Volume;

        // With music off, the current model is faded out instead and nothing fades in.
        if (!MusicEnabled)
        {
            fadeOutPrevious = true;
            fadeInCurrent = false;
        }

        if (fadeOutPrevious)
        {
            if (MusicEnabled)
            {
                streamSource.FadeOut(previousStreamModel, (float)deltaTime);
                if (streamSource.volume <= 0)
                {
                    streamSource.clip = null;
                    previousStreamModel = null;
                }
            }
            else
            {
                streamSource.FadeOut(streamSource.GetModel() as AudioStreamModel, (float)deltaTime);
            }
        }

        if (fadeInCurrent)
        {
            streamSource.FadeIn((float)deltaTime);
        }

        // The switch keeps running until the volume exactly equals the model's Volume.
        switchStreams = streamSource.volume != streamSource.GetModel().Volume;
    }
}
