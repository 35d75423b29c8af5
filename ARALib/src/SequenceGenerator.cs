/*
 * Generates random strings through the single Next() method of IRandomSequenceGenerator. One
 * generator draws whole sequences from a weighted table. The two others build nucleotide strings
 * whose length comes from a zero-inflated count model: a Bernoulli draw first decides whether the
 * result is empty, then a Poisson or geometric draw gives the length, and each letter is drawn
 * from a categorical distribution over the pure-nucleotide symbols. Each instance owns one
 * Mersenne Twister generator that all of its distributions share.
 */
using System.Collections.Generic;
using System.Text;

using Troschuetz.Random.Distributions.Continuous;
using Troschuetz.Random.Distributions.Discrete;
using Troschuetz.Random.Generators;

using TBKMath;
using CalriVan;

namespace ARALib
{
    public interface IRandomSequenceGenerator
    {
        string Next();
    }

    public class NRegionGeneratorCat : IRandomSequenceGenerator
    {
        private string[] sequences;
        private double[] weights;
        private CategoricalDistribution dist;
        /// <summary>
        /// Field initializers run before the constructor body, so gen already exists when the
        /// distribution is built below.
        /// </summary>
        MT19937Generator gen = new MT19937Generator();

        /// <summary>
        /// Copies keys and values into parallel arrays in the dictionary's enumeration order, so an
        /// index k drawn from the categorical distribution maps back to sequences[k].
        /// </summary>
        public NRegionGeneratorCat(Dictionary<string, double> items)
        {
            sequences = new string[items.Count];
            weights = new double[items.Count];
            int i = 0;
            foreach(KeyValuePair<string, double> pair in items)
            {
                sequences[i] = pair.Key;
                weights[i] = pair.Value;
                i++;
            }

            dist = new CategoricalDistribution(gen, weights);
        }

        public string Next()
        {
            return sequences[dist.Next()];
        }
    }

    /// <summary>
    /// A NRegionGeneratorZIP generates random nucleotide sequences, based on a zero-inflated Poisson distribution model for
    /// region N
    /// </summary>
    public class NRegionGeneratorZIP : IRandomSequenceGenerator
    {
        /// <summary>
        /// The setter also pushes the array into the categorical distribution, so later draws use
        /// it; entry k weights symbol k of SymbolSets.ValidSymbols(MonomerType.PureNucleotide).
        /// </summary>
        public double[] NucleotideProbabilities
        {
            get
            {
                return nucleotideProbabilities;
            }
            set
            {
                nucleotideProbabilities = value;
                nucleotideDistribution.Weights = nucleotideProbabilities;
            }
        }

        /// <summary>
        /// The value becomes the Bernoulli Alpha; a Bernoulli draw of 0 in Next yields an empty
        /// string.
        /// </summary>
        public double PNonZero
        {
            get
            {
                return pNonZero;
            }
            set
            {
                pNonZero = value;
                bernoulli.Alpha = pNonZero;
            }
        }


        public double PoissonLambda
        {
            get
            {
                return poissonLambda;
            }
            set
            {
                poissonLambda = value;
                // Reads back through the property getter, which returns the field just assigned,
                // so the Poisson lambda and the stored value agree.
                poisson.Lambda = PoissonLambda;
            }
        }

        private BernoulliDistribution bernoulli;
        private PoissonDistribution poisson;
        private CategoricalDistribution nucleotideDistribution;
        private double pNonZero;
        private double poissonLambda;

        MT19937Generator gen = new MT19937Generator();
        /// <summary>
        /// Default weights give each of the four nucleotide symbols equal weight until
        /// NucleotideProbabilities is set.
        /// </summary>
        private double[] nucleotideProbabilities = new double[] { 0.25, 0.25, 0.25, 0.25 };

        public NRegionGeneratorZIP(double pNonZero, double poissonLambda)
        {
            this.pNonZero = pNonZero;
            this.poissonLambda = poissonLambda;

            poisson = new PoissonDistribution(gen);
            poisson.Lambda = poissonLambda;

            bernoulli = new BernoulliDistribution(gen);
            bernoulli.Alpha = pNonZero;

            nucleotideDistribution = new CategoricalDistribution(gen, nucleotideProbabilities);
        }

        public string Next()
        {
            // The empty string can arise two ways: a Bernoulli draw of 0, or a draw of 1 followed
            // by a Poisson count of 0.
            if (bernoulli.Next() == 0) return "";
            int count = poisson.Next();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                // The categorical draw is an index into the symbol set, so the weight array must
                // list weights in that symbol set's order.
                sb.Append(SymbolSets.ValidSymbols(MonomerType.PureNucleotide)[nucleotideDistribution.Next()]);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// A NRegionGeneratorZINB generates random nucleotide sequences, based on a zero-inflated Negative Binomial distribution model for
    /// region N
    /// </summary>
    public class NRegionGeneratorZINB : IRandomSequenceGenerator
    {
        public double[] NucleotideProbabilities
        {
            get
            {
                return nucleotideProbabilities;
            }
            set
            {
                nucleotideProbabilities = value;
                // As in the Poisson variant, the new weights take effect on the next draw.
                nucleotideDistribution.Weights = nucleotideProbabilities;
            }
        }

        public double PNonZero
        {
            get
            {
                return pNonZero;
            }
            set
            {
                pNonZero = value;
                bernoulli.Alpha = pNonZero;
            }
        }


        public double NegBinomP
        {
            get
            {
                return negBinomP;
            }
            set
            {
                negBinomP = value;
                negBinom.Alpha = negBinomP;
            }
        }

        private BernoulliDistribution bernoulli;
        /// <summary>
        /// The count comes from a geometric distribution whose Alpha is taken from NegBinomP.
        /// </summary>
        private GeometricDistribution negBinom;
        private CategoricalDistribution nucleotideDistribution;
        private double pNonZero;
        private double negBinomP;

        MT19937Generator gen = new MT19937Generator();
        private double[] nucleotideProbabilities = new double[] { 0.25, 0.25, 0.25, 0.25 };

        public NRegionGeneratorZINB(double pNonZero, double negBinomP)
        {
            this.pNonZero = pNonZero;
            this.negBinomP = negBinomP;

            negBinom = new GeometricDistribution(gen);
            negBinom.Alpha = negBinomP;

            bernoulli = new BernoulliDistribution(gen);
            bernoulli.Alpha = pNonZero;

            nucleotideDistribution = new CategoricalDistribution(gen, nucleotideProbabilities);
        }

        public string Next()
        {
            if (bernoulli.Next() == 0) return "";
            // Same zero-inflation as the Poisson variant; only the source of the length differs.
            int count = negBinom.Next();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                sb.Append(SymbolSets.ValidSymbols(MonomerType.PureNucleotide)[nucleotideDistribution.Next()]);
            }
            return sb.ToString();
        }
    }
}
