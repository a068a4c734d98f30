/*
 * Stores a long as two separately encoded 32-bit halves through Util.EncodeInt and Util.DecodeInt,
 * sharing one FuzzingCoefficients passed by ref. Get decodes both halves and rejoins them. Add and
 * Remove read the value, adjust it and write it back through Set.
 */
using UnityEngine;

public class FuzzedLong
{
    // Numbers are stored in two parts, and must be reassembled to access
    // part 1 is the top 32 bits, part 2 is the lower 32 bits
    // Each part is encoded separately with its own checksum

    public int upperRand1;
    public int upperRand2;
    public int lowerRand1;
    public int lowerRand2;
    public int upperVal1;
    public int upperVal2;

    public int lowerVal1;
    public int lowerVal2;

    public int upperChecksum;
    public int lowerChecksum;

    public static FuzzedLong Create(ref FuzzingCoefficients fc, long initialAmount)
    {
        FuzzedLong fuzzed = new FuzzedLong();
        fuzzed.Set(ref fc, initialAmount);
        return fuzzed;
    }

    public void Set(ref FuzzingCoefficients fc, long amount)
    {

        // For example, 0x1FFFFFFFF splits into val1 = 1 and val2 = -1, because the low word
        // 0xFFFFFFFF becomes -1 as an int.
        int val1 = (int)(amount >> 32);
        int val2 = (int)(amount & 0xffffffff);

        Util.EncodeInt(fc.xor1, fc.xor2, ref fc.random, val1, out upperVal1, out upperVal2, out upperRand1, out upperRand2, out upperChecksum);
        Util.EncodeInt(fc.xor1, fc.xor2, ref fc.random, val2, out lowerVal1, out lowerVal2, out lowerRand1, out lowerRand2, out lowerChecksum);
    }

    public long Get(ref FuzzingCoefficients fc)
    {
        int val1 = 0;
        int val2 = 0;
        bool uf = Util.DecodeInt(fc.xor1, fc.xor2, upperVal1, upperVal2, upperRand1, upperRand2, upperChecksum, out val1);
        bool lf = Util.DecodeInt(fc.xor1, fc.xor2, lowerVal1, lowerVal2, lowerRand1, lowerRand2, lowerChecksum, out val2);

        // The uint cast stops the low half from sign-extending: val2 = -1 becomes 4294967295, and
        // adding 1 << 32 gives back 8589934591.
        long amount = (long)(uint)val2 + ((long)val1 << 32);
        // A failed check on either half re-encodes both halves from the combined value.
        if (!uf || !lf)
            Set(ref fc, amount);

        return amount;
    }

    public void Remove(ref FuzzingCoefficients fc, long amount)
    {
        Set(ref fc, Get(ref fc) - amount);
    }

    public void Add(ref FuzzingCoefficients fc, long amount)
    {
        Set(ref fc, Get(ref fc) + amount);
    }
}
