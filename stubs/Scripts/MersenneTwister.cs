// Stand-in for the copied MersenneTwister script: the MT19937 generator (init_genrand seeding), so that one seed
// always gives one stream. Next(min, max) excludes max; NextSingle is in [0, 1).
using System;

public class MersenneTwister
{
	const int N = 624, M = 397;
	readonly uint[] mt = new uint[N];
	int mti;

	public MersenneTwister() : this(Environment.TickCount) { }
	public MersenneTwister(int seed)
	{
		mt[0] = (uint)seed;
		for (mti = 1; mti < N; mti++) mt[mti] = 1812433253u * (mt[mti - 1] ^ (mt[mti - 1] >> 30)) + (uint)mti;
	}

	uint NextUInt()
	{
		uint y;
		if (mti >= N)
		{
			int k;
			for (k = 0; k < N - M; k++) { y = (mt[k] & 0x80000000u) | (mt[k + 1] & 0x7fffffffu); mt[k] = mt[k + M] ^ (y >> 1) ^ ((y & 1u) * 0x9908b0dfu); }
			for (; k < N - 1; k++) { y = (mt[k] & 0x80000000u) | (mt[k + 1] & 0x7fffffffu); mt[k] = mt[k + (M - N)] ^ (y >> 1) ^ ((y & 1u) * 0x9908b0dfu); }
			y = (mt[N - 1] & 0x80000000u) | (mt[0] & 0x7fffffffu);
			mt[N - 1] = mt[M - 1] ^ (y >> 1) ^ ((y & 1u) * 0x9908b0dfu);
			mti = 0;
		}
		y = mt[mti++];
		y ^= y >> 11;
		y ^= (y << 7) & 0x9d2c5680u;
		y ^= (y << 15) & 0xefc60000u;
		y ^= y >> 18;
		return y;
	}

	// One 32-bit draw scaled onto [min, max) by integer arithmetic only; max <= min gives min.
	public int Next(int min, int max)
	{
		if (max <= min) return min;
		return (int)(min + (long)(((ulong)NextUInt() * (ulong)((long)max - min)) >> 32));
	}

	// The top 24 bits of one draw, so every value is an exact float below 1.
	public float NextSingle() { return (NextUInt() >> 8) * (1f / 16777216f); }
}
