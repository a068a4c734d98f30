/*
 * Debug helpers that play one clip repeatedly, exercising clip limits and the source pool, or
 * switch the music stream.
 */
using UnityEngine;

public static class AudioTester
{
    public static void TestAudioClip(TagEnum tag, int level, AudioClipAction action, int number)
    {
        for (int i = 0; i < number; i++)
        {
            AudioMgr.Play(tag, level, action, null);
        }
    }

    public static void TestAudioStream(TagEnum tag)
    {
        AudioMgr.Stream(tag);
    }
}
