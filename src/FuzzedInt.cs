/*
 * Holds an int as two encoded parts, two random values and a checksum, all produced by
 * Util.EncodeInt from a FuzzingCoefficients passed by ref. Reads go through Get, and Add and
 * Remove read the value, adjust it and encode it again.
 */
using UnityEngine;

public class FuzzedInt
{
    // Numbers are stored in two parts, and must be reassembled to access
    // A checksum is stored alongside the two parts


    public int rand1;
    public int val1;

    public int rand2;
    public int val2;

    public int checksum;

    public static FuzzedInt Create(ref FuzzingCoefficients fc, int initialAmount = 0)
    {
        FuzzedInt fuzzed = new FuzzedInt();
        fuzzed.Set(ref fc, initialAmount);
        return fuzzed;
    }

    public void Set(ref FuzzingCoefficients fc, int amount)
    {
        Util.EncodeInt(fc.xor1, fc.xor2, ref fc.random, amount, out val1, out val2, out rand1, out rand2, out checksum);
    }

    public int Get(ref FuzzingCoefficients fc)
    {
        int amount;
        // When DecodeInt reports a failed check, the decoded amount is encoded again, so the
        // stored fields match it before it is returned.
        if (!Util.DecodeInt(fc.xor1, fc.xor2, val1, val2, rand1, rand2, checksum, out amount))
            Set(ref fc, amount);

        return amount;
    }

    public void Remove(ref FuzzingCoefficients fc, int amount)
    {
        Set(ref fc, Get(ref fc) - amount);
    }

    public void Add(ref FuzzingCoefficients fc, int amount)
    {
        Set(ref fc, Get(ref fc) + amount);
    }
}
