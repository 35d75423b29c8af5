/*
 * Computes figures for a whole sequence of probability vectors. One is the expected error, the sum
 * of one minus each position's largest probability. The other is a copy rescaled so that each
 * position sums to one.
 */
using System;
using System.Linq;

namespace CalriVan
{
    public static class PolymerAnalyst
    {
        public static Double GetExpectedError(Polymer<PMFEnc, Double[]> p)
        {
            // Example: positions with maxima 0.9 and 0.6 give 0.1 + 0.4 = 0.5; an empty polymer
            // gives 0.
            Double error = p.Seq.Length;
            foreach (Double[] pmf in p.Seq)
            {
                error -= pmf.Max();
            }
            return error;
        }

        public static Polymer<PMFEnc, Double[]> Normalize(Polymer<PMFEnc, Double[]> p)
        {
            Double[][] pmfSeq = new Double[p.Seq.Length][];
            for (Int32 i = 0; i < pmfSeq.Length; i++)
            {
                Double sum = 0;
                for (Int32 j = 0; j < 5; j++)
                {
                    sum += p.Seq[i][j];
                }
                // A position whose entries sum to zero is left null in the new sequence; the input
                // polymer is not modified.
                if (sum != 0)
                {
                    pmfSeq[i] = new Double[5];
                    for (Int32 j = 0; j < 5; j++)
                    {
                        pmfSeq[i][j] = p.Seq[i][j] / sum;
                    }
                }
            }
           
            Polymer<PMFEnc, Double[]> np = new Polymer<PMFEnc, Double[]>(p.UID + "-normalized", (string)null, null, -33);
            np.Seq = pmfSeq;
            return np;
        }
    }
}
