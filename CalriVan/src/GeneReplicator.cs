/*
 * Simulates point mutations whose chance depends on the five-base context of each site. The
 * constructor reads a table of context motifs into static lookups shared by every instance, so
 * building a new instance replaces them. Each motif has a base mutability and three
 * substitution-type probabilities. Mutate, NormalizeMutationRate and the rate getters all slide
 * the same five-base window, take the first consistent table motif from Motif, and use its
 * mutability. MutationRate scales that mutability into a per-site probability.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using TBKMath;
using Troschuetz.Random;
using Troschuetz.Random.Distributions.Discrete;
using Troschuetz.Random.Distributions.Continuous;

namespace CalriVan

{
    public class GeneReplicator : IGeneReplicates<DegNucEnc, byte>
    {
        /// <summary>
        /// halfWidth must stay width / 2 so the window is the site plus two bases on each side.
        /// </summary>
        private static int width = 5;
        private const int halfWidth = 2;

        private static readonly DegNucEnc dne = new DegNucEnc();

        private double mutationRate;
        /// <summary>
        /// Motif returns the first consistent entry here, so when table motifs overlap, this order
        /// decides the match.
        /// </summary>
        private static byte[][] motifs;

        /// <summary>
        /// Keys are the single-base codes 1, 2, 4 and 8 for A, G, T and C. Each array lists the
        /// transition, the transversion to the complement, then the other transversion, matching
        /// spectrum outcomes 0, 1 and 2. For Adenine the order is G, T, C.
        /// </summary>
        private static Dictionary<byte, byte[]> newNucleotide = new Dictionary<byte, byte[]>
        {
            {1, new byte[] { 2, 4, 8 }}, // Mutations of Adenine
            {2, new byte[] { 1, 8, 4 }}, // Mutations of Guanine
            {4, new byte[] { 8, 1, 2 }}, // Mutations of Thymine
            {8, new byte[] { 4, 2, 1 }}  // Mutations of Cytosine
        };
        /// <summary>
        /// These dictionaries use the default comparer, so byte[] keys match by reference. Lookups
        /// work only with the arrays held in motifs, which is what Motif returns.
        /// </summary>
        private static Dictionary<byte[], double[]> spectrumProbabilities;

        public static Dictionary<byte[], Dictionary<SubstitutionType, double>> SpectrumDistribution;
        private static Dictionary<byte[], TBKMath.GeneralDiscreteDistribution<int>> SpectrumProbabilities;

        private static Dictionary<byte[], double> baseMutabilities;
               
        private static Troschuetz.Random.Generators.ALFGenerator mt =
            new Troschuetz.Random.Generators.ALFGenerator();
        private static BernoulliDistribution bern =
            new BernoulliDistribution(mt);
               
        public double MutationRate
        {
            get { return mutationRate; }
            set { mutationRate = value; }
        }

        public static Dictionary<byte[], double> MotifMutabilities { get; set; }

        public GeneReplicator(Stream stream)
        {
            readMotifMutability(stream);
            InitializeMutabilities(1);
        }

        public byte[] Motif(byte[] subSeq)
        {
            foreach (byte[] motif in motifs)
                if (matches(motif, subSeq))
                    return motif;

            return new byte[subSeq.Length];
        }

        private static bool matches(byte[] m1, byte[] m2)
        {
            if (m1.Length != m2.Length) return false;
            for (int i = 0; i < m1.Length; i++)
            {
                if (!DegNucEnc.AreConsistent(m1[i], m2[i]))
                    return false;
            }
            return true;
        }

        private void readMotifMutability(Stream stream)
        {
            // In each row, column 0 is the motif and column 1 the base mutability. Columns 2 to 4
            // are the probabilities of transition, transversion to complement and transversion to
            // non-complement. Numbers are parsed in the invariant culture, and a malformed number
            // throws FormatException.
            TBKMath.Table MotifRates = new TBKMath.Table(stream);
            baseMutabilities = new Dictionary<byte[], double>(new ByteArrayEqualityComparer());
            spectrumProbabilities = new Dictionary<byte[], double[]>();
            SpectrumProbabilities = new Dictionary<byte[], TBKMath.GeneralDiscreteDistribution<int>>();
            SpectrumDistribution = new Dictionary<byte[], Dictionary<SubstitutionType, double>>();
            for (int i = 0; i < MotifRates.NRows; i++)
            {
                byte[] motif = dne.FromString(MotifRates.Data[i, 0]);
                // Every SubstitutionType gets an entry of 0 before the three table columns
                // overwrite theirs.
                SpectrumDistribution.Add(motif, new Dictionary<SubstitutionType, double>());
                foreach (SubstitutionType st in Enum.GetValues(typeof(SubstitutionType)))
                {
                    SpectrumDistribution[motif].Add(st, 0);
                }
                baseMutabilities.Add(motif, Double.Parse(MotifRates.Data[i, 1], CultureInfo.InvariantCulture));
                spectrumProbabilities.Add(motif, new double[] { Double.Parse(MotifRates.Data[i, 2], CultureInfo.InvariantCulture), Double.Parse(MotifRates.Data[i, 3], CultureInfo.InvariantCulture), Double.Parse(MotifRates.Data[i, 4], CultureInfo.InvariantCulture) });
                SpectrumProbabilities.Add(motif, new TBKMath.GeneralDiscreteDistribution<int>(new int[] { 0, 1, 2 }, new double[] { Double.Parse(MotifRates.Data[i, 2], CultureInfo.InvariantCulture), Double.Parse(MotifRates.Data[i, 3], CultureInfo.InvariantCulture), Double.Parse(MotifRates.Data[i, 4], CultureInfo.InvariantCulture) }));
                SpectrumDistribution[motif][SubstitutionType.Transition] = Double.Parse(MotifRates.Data[i, 2], CultureInfo.InvariantCulture);
                SpectrumDistribution[motif][SubstitutionType.TransversionToComplement] = Double.Parse(MotifRates.Data[i, 3], CultureInfo.InvariantCulture);
                SpectrumDistribution[motif][SubstitutionType.TransversionToNonComplement] = Double.Parse(MotifRates.Data[i, 4], CultureInfo.InvariantCulture);
            }

            // motifs is filled from baseMutabilities.Keys, so its entries are the very arrays used
            // as keys elsewhere.
            motifs = new byte[baseMutabilities.Count][];

            int mI = 0;
            foreach (byte[] key in baseMutabilities.Keys)
            {
                motifs[mI] = key;
                mI++;
            }
        }

        /// <summary>
        /// Raises each positive base mutability to the given power and sets the rest to 0; without
        /// that check, 0 to the power 0 would give 1. Example: 4 and 0.25 with exponent 0.5 become
        /// 2 and 0.5.
        /// </summary>
        public static void InitializeMutabilities(double exponent)
        {
            MotifMutabilities = new Dictionary<byte[], double>(new ByteArrayEqualityComparer());
            foreach (KeyValuePair<byte[], double> kvp in baseMutabilities)
            {
                if (kvp.Value > 0)
                    MotifMutabilities.Add(kvp.Key, Math.Pow(kvp.Value, exponent));
                else
                    MotifMutabilities.Add(kvp.Key, 0);
            }
        }
                        
        /// <summary>
        /// Returns a mutated copy. Only sites with two bases on each side are tried, so the first
        /// and last two bases never mutate. Windows are cut from the unchanged input, so an earlier
        /// mutation never changes a later site's context.
        /// </summary>
        public byte[] Mutate(byte[] seq)
        {
            byte[] mSeq = (byte[])seq.Clone();
            for (int i = halfWidth; i < seq.Length - halfWidth; i++)
            {
                byte[] mot = new byte[width];
                Array.Copy(seq, i - halfWidth, mot, 0, width);
                byte[] motif = Motif(mot);
                // A window that matches no table motif has no mutability, so its site never
                // mutates.
                if (!MotifMutabilities.ContainsKey(motif))
                    continue;

                // This product is the site's mutation probability, so it must lie between 0 and 1.
                bern.Alpha = MutationRate * MotifMutabilities[motif];
                if (bern.Next() == 1)
                    mSeq[i] = newNucleotide[seq[i]][SpectrumProbabilities[motif].Next()];
            }

            return mSeq;
        }

        /// <summary>
        /// Uses the same newNucleotide columns as the spectrum draw; any other type returns the
        /// base unchanged.
        /// </summary>
        public static byte Mutate(byte nucleotide, SubstitutionType sType)
        {
            switch (sType)
            {
                case SubstitutionType.Transition:
                    return newNucleotide[nucleotide][0];
                case SubstitutionType.TransversionToComplement:
                    return newNucleotide[nucleotide][1];
                case SubstitutionType.TransversionToNonComplement:
                    return newNucleotide[nucleotide][2];
                default:
                    return nucleotide;
            }
        }

        /// <summary>
        /// Sets MutationRate to targetRate divided by the mean mutability of the windowed sites,
        /// with unmatched sites counting as 0, so the expected mutations per site equal targetRate.
        /// Example: mutabilities 1, 2 and 3 with target 0.01 give 3 × 0.01 / 6 = 0.005. A sequence
        /// under five bases gives NaN from 0/0.
        /// </summary>
        public void NormalizeMutationRate(double targetRate, byte[] seq)
        {
            double totalMutability = 0;
            int N = 0;
            for (int i = halfWidth; i < seq.Length - halfWidth; i++)
            {
                byte[] mot = new byte[width];
                Array.Copy(seq, i - halfWidth, mot, 0, width);
                byte[] motif = Motif(mot);
                if (MotifMutabilities.ContainsKey(motif))
                    totalMutability += MotifMutabilities[motif];
                N++;
            }

            MutationRate = N * targetRate / totalMutability;
        }

        /// <summary>
        /// Returns -1 for a window that is not five bases long or that matches no motif.
        /// </summary>
        public double GetMutationRate(byte[] motif)
        {
            if (motif.Length != width)
                return -1;
            byte[] matched = Motif(motif);
            if (MotifMutabilities.ContainsKey(matched))
                return MotifMutabilities[matched];
            else
                return -1;
        }

        /// <summary>
        /// Edge sites that lack a full window, and sites whose window matches no table motif, get a
        /// fixed rate of 1 rather than a motif mutability.
        /// </summary>
        public double[] GetMutationRates(Polymer<DegNucEnc, byte> p)
        {
            double[] ret = new double[p.Seq.Length];

            for (int i = 0; i < halfWidth; i++)
                ret[i] = 1;
            for (int i = halfWidth; i < p.Seq.Length - halfWidth; i++)
            {
                byte[] mot = new byte[width];
                Array.Copy(p.Seq, i - halfWidth, mot, 0, width);
                byte[] motif = Motif(mot);
                ret[i] = MotifMutabilities.ContainsKey(motif) ? MotifMutabilities[motif] : 1;
            }
            for (int i = p.Seq.Length - halfWidth; i < p.Seq.Length; i++)
                ret[i] = 1;

            return ret;
        }
    }
}
