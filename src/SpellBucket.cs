/*
 * A spell type paired with a count, plus static helpers. One turns a list of buckets into an array
 * of string dictionaries for saving; the other appends buckets back from such data. Both use the
 * keys spellType and count, with the tag written as its string form and the count as decimal text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SpellBucket
{
    public TagEnum spellType;
    public int count;

    public SpellBucket(TagEnum spellType, int count)
    {
        this.spellType = spellType;
        this.count = count;
    }

    /// <summary>
    /// Two buckets give a two-element array, and a count of 3 is saved as the text 3.
    /// </summary>
    public static object GetSaveObject(List<SpellBucket> spellBuckets)
    {
        var data = new Dictionary<string, string>[spellBuckets.Count];
        int index = 0;
        foreach (var spellBucket in spellBuckets)
        {
            var dict = new Dictionary<string, string>()
            {
                { "spellType", Tag.GetStringFromTag(spellBucket.spellType) },
                { "count", spellBucket.count.ToString() }
            };

            data[index++] = dict;
        }

        return data;
    }

    /// <summary>
    /// Appends to the given list without clearing it, so loading into a filled list keeps the old
    /// buckets. Entries that are not dictionaries are skipped, and int.Parse throws if count is not
    /// integer text.
    /// </summary>
    public static void LoadObject(List<SpellBucket> spellBuckets, object array)
    {
        // Anything other than a collection of dictionaries loads nothing and leaves the list
        // unchanged.
        var dicts = array as IEnumerable;

        if (dicts == null)
        {
            return;
        }

        foreach (var item in dicts)
        {
            var data = item as IDictionary;
            if (data == null)
            {
                continue;
            }
            var spellBucket = new SpellBucket(Tag.GetTagFromString(data["spellType"] as string), int.Parse(data["count"] as string));
            spellBuckets.Add(spellBucket);
        }
    }
}
