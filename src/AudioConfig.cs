/*
 * Builds the game's audio settings from an XML node as two lists: short clip entries and streamed
 * tracks. Each child element becomes a config object through its own static GetByXml. Most fields
 * are read through the Util XML helpers, while the fade curves are parsed here straight from
 * attributes. The objects are plain public data, filled once during parsing and not changed by
 * this code afterwards.
 */
using System;
using System.Xml;
using System.Collections.Generic;

public class AudioConfig
{
    public List<AudioClipConfig> audioClips;
    public List<AudioStreamConfig> audioStreams;

    public AudioConfig() {}

    /// <summary>
    /// Both lists are created before their loops, so a node with no AudioClips or AudioStreams
    /// children yields empty lists rather than null. Entries keep document order.
    /// </summary>
    public static AudioConfig GetByXml(XmlNode xml)
    {
        AudioConfig config = new AudioConfig();
        config.audioClips = new List<AudioClipConfig>();
        foreach (XmlNode node in xml.SelectNodes("AudioClips/AudioClip"))
        {
            AudioClipConfig clip = AudioClipConfig.GetByXml(node);
            config.audioClips.Add(clip);
        }

        config.audioStreams = new List<AudioStreamConfig>();
        foreach (XmlNode node in xml.SelectNodes("AudioStreams/AudioStream"))
        {
            AudioStreamConfig stream = AudioStreamConfig.GetByXml(node);
            config.audioStreams.Add(stream);
        }
        return config;
    }
}

public class AudioStreamConfig
{
    public TagEnum tag;
    public string file;
    public float fadeInTime;
    public float fadeOutTime;
    public AudioCurve fadeInCurve;
    public AudioCurve fadeOutCurve;
    public float volume;
    public bool loop;

    public AudioStreamConfig() {}

    public static AudioStreamConfig GetByXml(XmlNode xml)
    {
        // A missing fadeInCurve or fadeOutCurve attribute gives AudioCurve.None. Otherwise
        // Enum.Parse reads the text ignoring letter case, and a name that is not in AudioCurve
        // makes it throw.
        return new AudioStreamConfig()
        {
            tag = Util.XmlTagEnumNoEdit(xml, "tag"),
            file = Util.XmlString(xml, "file"),
            volume = Util.XmlFloat(xml, "volume", 1f),
            fadeInTime = Util.XmlFloat(xml, "fadeIn"),
            fadeOutTime = Util.XmlFloat(xml, "fadeOut"),
            fadeInCurve = xml.Attributes["fadeInCurve"] == null ? AudioCurve.None : (AudioCurve)Enum.Parse(typeof(AudioCurve), xml.Attributes["fadeInCurve"].Value, true),
            fadeOutCurve = xml.Attributes["fadeOutCurve"] == null ? AudioCurve.None : (AudioCurve)Enum.Parse(typeof(AudioCurve), xml.Attributes["fadeOutCurve"].Value, true),
            loop = Util.XmlBool(xml, "loop")
        };
    }
}

public class AudioClipConfig
{
    public TagEnum tag;
    public string action;
    public int[] levels;
    public string[] files;
    public float volume;
    public float randomPitch;
    public float randomVolume;
    public float delay;
    public int limit;
    public float interval;
    public bool loop;

    public AudioClipConfig() {}

    public static AudioClipConfig GetByXml(XmlNode xml)
    {
        AudioClipConfig clip = new AudioClipConfig();
        clip.tag = Util.XmlTagEnumNoEdit(xml, "tag");
        clip.action = Util.XmlString(xml, "action");

        // Handle levels and null
        string[] strLevels = Util.XmlString(xml, "levels").Replace(" ", string.Empty).Split(new char[] {','},StringSplitOptions.RemoveEmptyEntries);
        // Spaces are stripped and empty pieces dropped, so " 1, 2,,3" becomes {1, 2, 3}. A
        // non-numeric piece makes Convert.ToInt32 throw. When nothing is left, levels is a
        // one-element array holding 0.
        if ( strLevels.Length > 0 )
        {
            clip.levels = new int[strLevels.Length];
            for ( int x=0; x<strLevels.Length; x++ )
                clip.levels[x] = Convert.ToInt32(strLevels[x]);
        }
        else { clip.levels = new int[1]; }
        // Unlike levels, empty pieces are kept here, so a trailing comma in "a,b," yields a third,
        // empty file name.
        clip.files = Util.XmlString(xml, "files").Replace(" ", string.Empty).Split(new char[] {','});

        clip.volume = Util.XmlFloat(xml, "volume", 1f);
        clip.randomPitch = Util.XmlFloat(xml, "randomPitch");
        clip.randomVolume = Util.XmlFloat(xml, "randomVolume");
        clip.limit = Util.XmlInt(xml, "limit", 3);
        clip.delay = Util.XmlFloat(xml, "delay");
        // The extra argument scales GlobalVars.AUDIO_STACKING_THRESHOLD_MS by 0.001, so a constant
        // of 150 would pass 0.15.
        clip.interval = Util.XmlFloat(xml, "interval", GlobalVars.AUDIO_STACKING_THRESHOLD_MS * .001f);
        clip.loop = Util.XmlBool(xml, "loop");
        return clip;
    }
}
