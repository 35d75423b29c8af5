// Stand-in for the outside Troschuetz.Random library: the discrete distributions the project draws
// from.
using System;
using Troschuetz.Random.Generators;

namespace Troschuetz.Random.Distributions.Discrete
{
    /// <summary>Bernoulli distribution: 1 with probability Alpha, else 0.</summary>
    public class BernoulliDistribution
    {
        private readonly IGenerator generator;

        public BernoulliDistribution(IGenerator generator)
        {
            this.generator = generator;
        }

        /// <summary>Probability of 1. Values of 1 or more always give 1, values of 0 or less 0.</summary>
        public double Alpha { get; set; }

        public int Next()
        {
            return generator.NextDouble() < Alpha ? 1 : 0;
        }
    }

    /// <summary>Poisson distribution with mean Lambda.</summary>
    public class PoissonDistribution
    {
        // Knuth's product method underflows for large means, so a large mean is drawn as a sum of
        // Poisson draws with means of at most this size.
        private const double MaxPartLambda = 500;

        private readonly IGenerator generator;

        public PoissonDistribution(IGenerator generator)
        {
            this.generator = generator;
        }

        public double Lambda { get; set; }

        public int Next()
        {
            int count = 0;
            double remaining = Lambda;
            while (remaining > 0)
            {
                double part = Math.Min(remaining, MaxPartLambda);
                count += nextKnuth(part);
                remaining -= part;
            }
            return count;
        }

        private int nextKnuth(double lambda)
        {
            double limit = Math.Exp(-lambda);
            double product = generator.NextDouble();
            int k = 0;
            while (product >= limit)
            {
                product *= generator.NextDouble();
                k++;
            }
            return k;
        }
    }

    /// <summary>
    /// Geometric distribution: the number of Bernoulli(Alpha) trials up to and including the first
    /// success, so the support is 1, 2, ...
    /// </summary>
    public class GeometricDistribution
    {
        private readonly IGenerator generator;

        public GeometricDistribution(IGenerator generator)
        {
            this.generator = generator;
        }

        /// <summary>Success probability.</summary>
        public double Alpha { get; set; }

        public int Next()
        {
            int n = 1;
            while (generator.NextDouble() >= Alpha)
            {
                n++;
            }
            return n;
        }
    }

    /// <summary>
    /// Categorical distribution over 0 .. n-1 with probabilities proportional to the weights, which
    /// need not sum to 1. The weight array is kept, not copied, so later changes to it are seen.
    /// </summary>
    public class CategoricalDistribution
    {
        private readonly IGenerator generator;

        public CategoricalDistribution(IGenerator generator, double[] weights)
        {
            this.generator = generator;
            Weights = weights;
        }

        public double[] Weights { get; set; }

        public int Next()
        {
            double total = 0;
            foreach (double w in Weights)
            {
                total += w;
            }
            double u = generator.NextDouble() * total;
            double sum = 0;
            for (int i = 0; i < Weights.Length - 1; i++)
            {
                sum += Weights[i];
                if (u < sum)
                {
                    return i;
                }
            }
            return Weights.Length - 1;
        }
    }

    /// <summary>Uniform distribution over the integers Alpha .. Beta, both included.</summary>
    public class DiscreteUniformDistribution
    {
        private readonly IGenerator generator = new MT19937Generator();

        public int Alpha { get; set; }

        public int Beta { get; set; }

        public int Next()
        {
            long width = (long)Beta - Alpha + 1;
            return (int)(Alpha + (long)(generator.NextDouble() * width));
        }
    }
}
