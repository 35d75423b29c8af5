/*
 * Turns per-position probability vectors over monomer states into mutation-smoothed profiles and
 * scores how well two such profiles match. The single-vector methods mix states with a symmetric
 * kernel that keeps 1 - mu on the same state and spreads mu evenly over all states. The
 * jagged-array overloads apply them position by position and add the results. Z standardizes the
 * summed match H of two profiles with the moments from LogHMoments, which rest on ExpH and
 * ExpHSquared.
 */
using CalriVan;

using System;
using System.Linq;

namespace ARALib
{
    public static class Bayeserizer
    {
        /// <summary>
        /// Multiplies p by a five-state kernel whose rows sum to one, so a p summing to one gives a
        /// post summing to one; e.g. mu = 0.1 with p one-hot on state 0 gives 0.92 there and 0.02
        /// on each other state. Only the first five entries are read and written.
        /// </summary>
        public static double[] Posterior(double[] p, double mu)
        {
            double[] post = new double[p.Length];
            double mth = 1 - mu + mu / 5;
            double mm = mu / 5;

            for (int j = 0; j < 5; j++)
                for (int i = 0; i < 5; i++)
                    post[j] += ((j == i) ? mth : mm) * p[i];

            return post;
        }

        /// <summary>
        /// Same kernel over pmfEnc.Size states, with each output state weighted by prior[j], then
        /// divided by the total so the result sums to one; if every product is zero the division
        /// gives NaN entries.
        /// </summary>
        public static double[] Posterior(double[] p, double[] prior, double mu)
        {
            double[] post = new double[p.Length];

            double mth = 1 - mu + mu / pmfEnc.Size;
            double mm = mu / pmfEnc.Size;

            for (int j = 0; j < pmfEnc.Size; j++)
                for (int i = 0; i < pmfEnc.Size; i++)
                    post[j] += ((j == i) ? mth : mm) * p[i] * prior[j];

            double sum = post.Sum();
            for (int j = 0; j < pmfEnc.Size; j++)
                post[j] /= sum;

            return post;
        }

        /// <summary>
        /// Returns the log of the total that the prior-weighted Posterior divides by, without
        /// normalizing.
        /// </summary>
        public static double LogProb(double[] p, double[] prior, double mu)
        {
            double[] post = new double[p.Length];

            double mth = 1 - mu + mu / pmfEnc.Size;
            double mm = mu / pmfEnc.Size;

            for (int j = 0; j < pmfEnc.Size; j++)
                for (int i = 0; i < pmfEnc.Size; i++)
                    post[j] += ((j == i) ? mth : mm) * p[i] * prior[j];

            return Math.Log(post.Sum());
        }

        public static double[][] Posterior(double[][] p, double mu)
        {
            int n = p.GetLength(0);
            double[][] post = new double[n][];

            for (int i = 0; i < n; i++)
                post[i] = Posterior(p[i], mu);

            return post;
        }

        public static double[][] Posterior(double[][] p, double[][] prior, double mu)
        {
            int n = p.GetLength(0);
            double[][] post = new double[n][];

            for (int i = 0; i < n; i++)
                post[i] = Posterior(p[i], prior[i], mu);

            return post;
        }

        /// <summary>
        /// Adding per-position logs equals the log of their product, so positions are treated as
        /// independent; prior needs at least as many rows as p.
        /// </summary>
        public static double LogProb(double[][] p, double[][] prior, double mu)
        {
            int n = p.GetLength(0);
            double sum = 0;
            double[][] post = new double[n][];

            for (int i = 0; i < n; i++)
                sum += LogProb(p[i], prior[i], mu);

            return sum;
        }

        /// <summary>
        /// Starts from the length and subtracts, per position, the chance that the two profiles
        /// agree; for one-hot profiles this is the plain mismatch count, e.g. length 3 with one
        /// differing position gives 1. p2 must be at least as long as p1.
        /// </summary>
        public static double GenHamming(Polymer<PMFEnc, double[]> p1, Polymer<PMFEnc, double[]> p2)
        {
            double d = p1.Seq.Length;

            for (int i = 0; i < p1.Seq.Length; i++)
                for (int j = 0; j < pmfEnc.Size; j++)
                    d -= p1.Seq[i][j] * p2.Seq[i][j];

            return d;
        }

        /// <summary>
        /// Weights each pair of states by the prior of both, using 1 - mu for a same-state pair and
        /// mu / (pmfEnc.Size - 1) for each different pair.
        /// </summary>
        public static double ExpH(double[] prior, double mu)
        {
            double S = 0;
            for (int i = 0; i < prior.Length; i++)
                for (int j = 0; j < prior.Length; j++)
                    S += (i == j ? 1 - mu : mu / (pmfEnc.Size - 1)) * prior[j] * prior[i];

            return S;
        }

        public static double ExpHSquared(double[] prior, double mu)
        {
            double S = 0;
            for (int i = 0; i < prior.Length; i++)
                for (int j = 0; j < prior.Length; j++)
                    S += (i == j ? 1 - mu : mu / (pmfEnc.Size - 1)) * prior[j] * Math.Pow(prior[i], 2);

            return S;
        }

        /// <summary>
        /// Sums ExpH into Mom[0] and ExpHSquared minus ExpH squared into Mom[1] over every position
        /// of prior.
        /// </summary>
        public static double[] LogHMoments(double[][] prior, double mu)
        {
            double[] Mom = new double[2];

            int nL = prior.GetLength(0);

            for (int i = 0; i < nL; i++)
            {
                double eh = ExpH(prior[i], mu);
                Mom[0] += eh;
                Mom[1] += ExpHSquared(prior[i], mu) - eh * eh;
            }

            return Mom;
        }

        /// <summary>
        /// Sums elementwise products over all positions, taking row lengths from p1.
        /// </summary>
        public static double H(double[][] p1, double[][] p2)
        {
            double H = 0;
            int n = p1.GetLength(0);

            for (int i = 0; i < n; i++)
                for (int j = 0; j < p1[i].Length; j++)
                    H += p1[i][j] * p2[i][j];
            return H;
        }

        /// <summary>
        /// A higher z means H of the two profiles lies further above Mom[0] in units of
        /// sqrt(Mom[1]); a zero Mom[1] gives an infinite or NaN z.
        /// </summary>
        public static double Z(double[][] prior, double[][] p, double mu)
        {
            double z = 0;

            double[] mom = LogHMoments(prior, mu);
            z = (H(prior, p) - mom[0]) / Math.Sqrt(mom[1]);

            return z;
        }

        /// <summary>
        /// Read here only for Size, the state count.
        /// </summary>
        private static PMFEnc pmfEnc = new PMFEnc();
    }
}
