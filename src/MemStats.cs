using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/*
To track allocs:
  MemStats.Log(new <Class>(...)); => Accounted: denotes instance in the current scope
  MemStats.Ignore(new <Class>(...)) => Ignored: allows target to skip a file containing necessary allocations

To convert your current code base, do a search and replace on regular expressions:
  Target: Match all new <Class>(...)
  Replace: <Class>(...) => MemStats.Log(<Class>(...))
  Not a valid replacement and needs to be removed afterwards:
    new <List vars>
    new Color

To collect accounted for instances, write to the current scope:
  MemStats.StartScope("Game Start"); //where to begin
  MemStats.EndScope("Game Start"); //how to end scope (the string passed must match what's passed into StartScope)
  MemStats.PrintAllocLog(); //get all names and totals for the current scope during the last session

To fully categorize bad patterns, run several ends:
  MemStats.EndScope("End of Battle");
  MemStats.EndScope("In World");
  MemStats.EndScope("Facebook Mail");
  MemStats.EndScope("Hud and Window Animations");
  MemStats.EndScope("Returning Home");
  MemStats.EndScope("Battle Ended Mail");
  MemStats.PrintAllocLog();
*/
public static class MemStats
{
    public class TextureComparer : IComparer<Texture>
    {
        /// <summary>
        /// Arguments are reversed, so textures sort largest first.
        /// </summary>
        public int Compare(Texture x, Texture y)
        {
            int xvalue = TextureUnloadManager.CalculateTextureSizeBytes(x);
            return TextureUnloadManager.CalculateTextureSizeBytes(y).CompareTo(xvalue);
        }
    }

    public class LogRecord
    {
        public int m_count;
    }

    public class PairLogRecordComparer : IComparer<KeyValuePair<string, LogRecord>>
    {
        public int Compare(KeyValuePair<string, LogRecord> x, KeyValuePair<string, LogRecord> y)
        {
            return y.Value.m_count.CompareTo(x.Value.m_count);
        }
    }
    public static void PrintReport()
    {
        PrintTextureReport(true);
        PrintTextureReport(false);
    }

    public static void PrintTextureReport(bool onlyUncompressed)
    {
        Texture[] tList = Resources.FindObjectsOfTypeAll<Texture>();
        Array.Sort(tList, new TextureComparer());
        int totalTextureMemBytes = 0;
        StringBuilder sb = new StringBuilder();
        sb.Append("Name or Filepath\tSize (bytes)\tWidth\tHeight\tFormat\tBPP\tMip Count");
        int uncompressedCount = 0;
        foreach (Texture tex2d in tList)
        {
            TextureUnloadRecord record = TextureUnloadManager.getInstance().DebugGetTextureUnloadRecord(tex2d);
            string name = (record != null) ? record.m_textureFilepath : tex2d.name;
            int byteSize = TextureUnloadManager.CalculateTextureSizeBytes(tex2d);
            totalTextureMemBytes += byteSize;

            Texture2D tex2dcast = tex2d as Texture2D;
            // A texture that is not a Texture2D fails the cast and is reported as "(not a
            // Texture2D)".
            if ((bool)tex2dcast)
            {
                int bpp = TextureUnloadManager.GetBitsPerPixel(tex2dcast.format);
                // Formats at 8 bits per pixel or less are counted as compressed.
                bool isCompressed = bpp <= 8;
                if (!isCompressed)
                {
                    uncompressedCount++;
                }
                if (!onlyUncompressed || !isCompressed)
                {
                    sb.Append("\n" + name);
                    sb.Append("\t" + byteSize);
                    sb.Append("\t" + tex2dcast.width);
                    sb.Append("\t" + tex2dcast.height);
                    sb.Append("\t" + tex2dcast.format);
                    sb.Append("\t" + bpp);
                    sb.Append("\t" + tex2dcast.mipmapCount);
                }
            }
            else
            {
                if (!onlyUncompressed)
                {
                    sb.Append("\n" + name);
                    sb.Append("\t" + byteSize);
                    sb.Append("\t(not a Texture2D)");
                }
            }
        }

        if (onlyUncompressed)
        {
            if (uncompressedCount > 0)
            {
                Debug.LogError("UNCOMPRESSED TEXTURES\n" + sb);
            }
            else
            {
                Debug.LogError("NO UNCOMPRESSED TEXTURES FOUND");
            }
        }
        else
        {
            Debug.LogError("LOADED TEXTURES\n" + sb);
        }
    }


    /// <summary>
    /// Returns its argument unchanged; it marks allocations that the alloc log should skip.
    /// </summary>
    public static T Ignore<T>(T obj)
    {
        return obj;
    }

    private static bool m_isLogging = true;
    private static Dictionary<string, LogRecord> m_logRecords = Ignore(new Dictionary<string, LogRecord>());
    private static string m_currentScope = string.Empty;

    /// <summary>
    /// Scopes cannot nest: starting a scope asserts that none is open.
    /// </summary>
    public static void StartScope(string scope)
    {
        DBG.Assert(m_currentScope == string.Empty, string.Empty);
        m_currentScope = scope;
    }

    public static void EndScope(string scope)
    {
        DBG.Assert(m_currentScope == scope, string.Empty);
        m_currentScope = string.Empty;
    }

    /// <summary>
    /// Value types are not counted. Counts are keyed by scope plus type, so the same type is
    /// counted separately in each scope.
    /// </summary>
    public static T Log<T>(T obj)
    {
        if (m_isLogging)
        {
            Type type = typeof(T);
            if (type.IsValueType)
            {
                return obj;
            }

            string key = m_currentScope + "\t" + type;
            if (m_logRecords.ContainsKey(key))
            {
                m_logRecords[key].m_count++;
            }
            else
            {
                m_logRecords.Add(key, Ignore(new LogRecord()));
                m_logRecords[key].m_count = 1;
            }
        }
        return obj;
    }

    public static void PrintAllocLog()
    {
        StringBuilder sb = new StringBuilder();
        if (m_logRecords.Count == 0)
        {
            Debug.LogError("No calls to MemStats.Log. See MemStats.cs for instructions on how to use a regex to mark up the codebase with log calls.");
            return;
        }
        sb.Append("MEMSTATS ALLOC LOG\nScope\tType\tCount\tSample Callers (Filename:Line)\n");
        // The pairs are copied into an array so they can be sorted by count, largest first.
        KeyValuePair<string, LogRecord>[] sortedSet = m_logRecords.Select(pair => new KeyValuePair<string, LogRecord>(pair.Key, pair.Value)).ToArray();
        Array.Sort(sortedSet, new PairLogRecordComparer());
        foreach (KeyValuePair<string, LogRecord> pair in sortedSet)
        {
            LogRecord record = pair.Value;
            sb.Append((pair.Key + "\t" + record.m_count).ToString());
            sb.Append("\n");
        }
        Debug.LogError(sb);
    }

    public static void ResetAllocLog()
    {
        m_logRecords.Clear();
    }
}
