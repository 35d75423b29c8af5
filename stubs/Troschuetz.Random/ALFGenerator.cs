// Stand-in for the outside Troschuetz.Random library: an additive lagged Fibonacci generator.
using System;
using System.Security.Cryptography;

namespace Troschuetz.Random.Generators
{
    /// <summary>
    /// Additive lagged Fibonacci generator x[n] = x[n-24] + x[n-55] mod 2^32 (Knuth, TAOCP vol. 2,
    /// 3.2.2), seeded from system entropy. Not thread-safe.
    /// </summary>
    public class ALFGenerator : IGenerator
    {
        private const int LongLag = 55;
        private const int ShortLag = 24;

        private readonly uint[] state = new uint[LongLag];
        private int oldest;

        public ALFGenerator()
        {
            // The lag table is filled by an LCG from the seed; at least one odd entry is needed for
            // the full period.
            uint seed = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0);
            for (int i = 0; i < LongLag; i++)
            {
                seed = 1664525U * seed + 1013904223U;
                state[i] = seed;
            }
            state[0] |= 1U;
            for (int i = 0; i < 10 * LongLag; i++)
            {
                nextUInt();
            }
        }

        private uint nextUInt()
        {
            // state[oldest] holds x[n-55]; x[n-24] sits 31 places further round the ring.
            uint x = state[oldest] + state[(oldest + LongLag - ShortLag) % LongLag];
            state[oldest] = x;
            oldest = (oldest + 1) % LongLag;
            return x;
        }

        /// <summary>Returns a uniform double in [0, 1).</summary>
        public double NextDouble()
        {
            return nextUInt() * (1.0 / 4294967296.0);
        }
    }
}
