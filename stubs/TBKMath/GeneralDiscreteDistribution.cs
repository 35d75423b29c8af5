// Stand-in for the outside TBKMath library (not served by any package registry): a discrete
// distribution over arbitrary values.
using System;

namespace TBKMath
{
    /// <summary>
    /// Draws one of a fixed set of values with probability proportional to its weight, from its
    /// own random number generator. The weights need not sum to 1.
    /// </summary>
    public class GeneralDiscreteDistribution<T>
    {
        private readonly T[] values;
        private readonly double[] cumulativeWeights;
        private readonly Random random = new Random();

        public GeneralDiscreteDistribution(T[] values, double[] weights)
        {
            this.values = values;
            cumulativeWeights = Utilities.Cumulate(weights);
        }

        /// <summary>Draws a value.</summary>
        public T Next()
        {
            double u = random.NextDouble() * cumulativeWeights[cumulativeWeights.Length - 1];
            for (int i = 0; i < cumulativeWeights.Length - 1; i++)
            {
                if (u < cumulativeWeights[i])
                {
                    return values[i];
                }
            }
            return values[values.Length - 1];
        }
    }
}
