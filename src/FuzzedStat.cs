/*
 * Pairs a tag with an encoded int; NULL is one shared instance holding the default tag and a null
 * fuzzedInt.
 */
using UnityEngine;

public class FuzzedStat
{
    public static FuzzedStat NULL = new FuzzedStat();

    public TagEnum tag;
    public FuzzedInt fuzzedInt;

    public static FuzzedStat Create(ref FuzzingCoefficients fc, TagEnum tag, int initialAmount)
    {
        return new FuzzedStat() { tag = tag, fuzzedInt = FuzzedInt.Create(ref fc, initialAmount) };        
    }
}
