// Stand-in for the outside Troschuetz.Random library: the Mersenne Twister MT19937 generator.
using System;
using System.Security.Cryptography;

namespace Troschuetz.Random.Generators
{
    /// <summary>
    /// Mersenne Twister MT19937 (Matsumoto and Nishimura, 1998), seeded from system entropy.
    /// Not thread-safe.
    /// </summary>
    public class MT19937Generator : IGenerator
    {
        private const int N = 624;
        private const int M = 397;
        private const uint MatrixA = 0x9908b0dfU;
        private const uint UpperMask = 0x80000000U;
        private const uint LowerMask = 0x7fffffffU;

        private readonly uint[] mt = new uint[N];
        private int mti;

        public MT19937Generator()
        {
            uint seed = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0);
            mt[0] = seed;
            for (mti = 1; mti < N; mti++)
            {
                mt[mti] = 1812433253U * (mt[mti - 1] ^ (mt[mti - 1] >> 30)) + (uint)mti;
            }
        }

        private uint nextUInt()
        {
            if (mti >= N)
            {
                int k;
                uint y;
                for (k = 0; k < N - M; k++)
                {
                    y = (mt[k] & UpperMask) | (mt[k + 1] & LowerMask);
                    mt[k] = mt[k + M] ^ (y >> 1) ^ ((y & 1U) * MatrixA);
                }
                for (; k < N - 1; k++)
                {
                    y = (mt[k] & UpperMask) | (mt[k + 1] & LowerMask);
                    mt[k] = mt[k + (M - N)] ^ (y >> 1) ^ ((y & 1U) * MatrixA);
                }
                y = (mt[N - 1] & UpperMask) | (mt[0] & LowerMask);
                mt[N - 1] = mt[M - 1] ^ (y >> 1) ^ ((y & 1U) * MatrixA);
                mti = 0;
            }
            uint x = mt[mti++];
            x ^= x >> 11;
            x ^= (x << 7) & 0x9d2c5680U;
            x ^= (x << 15) & 0xefc60000U;
            x ^= x >> 18;
            return x;
        }

        /// <summary>Returns a uniform double in [0, 1) with 53 random bits.</summary>
        public double NextDouble()
        {
            uint a = nextUInt() >> 5;
            uint b = nextUInt() >> 6;
            return (a * 67108864.0 + b) * (1.0 / 9007199254740992.0);
        }
    }
}
