/*
 * Summarises two aligned polymers column by column. TotalFluxes totals agreement, transition and
 * transversion flux over columns where both sides hold a residue, and it counts gapped columns;
 * EstimateKimuraTime turns those totals into a divergence time. GetConsensus merges the two sides
 * by multiplying their probabilities, and GetAverageSequence merges them by a weighted mix.
 * End-gap columns are left out of the gap count, and in both merges a side with an End gap
 * contributes nothing of its own.
 */
using System;
using System.Linq;

namespace CalriVan
{
    public static class PairAnalyst
    {
        public static Double[] TotalFluxes(PolymerPair<PMFEnc, Double[], PMFEnc, Double[]> pair)
        {
            Double[] fluxes = new Double[4];
            // 0 -> nuc agreement
            // 1 -> transitions
            // 2 -> transversions
            // 3 -> nuc in 0, gap in 1
            for (Int32 i = 0; i < pair.Length; i++)
            {
                // Index 3 counts every column where either side is gapped, provided neither side's
                // gap is an End gap, not only gaps on side 1.
                if (pair.IsGap(0, i) == GapType.None && pair.IsGap(1, i) == GapType.None)
                {
                    fluxes[0] += PMFEnc.IDFlux(pair.Seq1(i), pair.Seq0(i));
                    fluxes[1] += PMFEnc.TransitionFlux(pair.Seq1(i), pair.Seq0(i));
                    fluxes[2] += PMFEnc.TransversionFlux(pair.Seq1(i), pair.Seq0(i));
                }
                else if (pair.IsGap(0, i) != GapType.End && pair.IsGap(1, i) != GapType.End)
                {
                    fluxes[3] += 1;
                }
            }
            return fluxes;
        }

        public static Double[] TotalFluxes(PolymerPair<DegNucEnc, Byte, PMFEnc, Double[]> pair)
        {
            DegNucEnc dne = new DegNucEnc();
            Double[] fluxes = new Double[4];
            // 0 -> nuc agreement
            // 1 -> transitions
            // 2 -> transversions
            // 3 -> nuc in 0, gap in 1
            for (Int32 i = 0; i < pair.Length; i++)
            {
                if (pair.IsGap(0, i) == GapType.None && pair.IsGap(1, i) == GapType.None)
                {
                    // Side-0 symbols are expanded to probability vectors so the same PMFEnc flux
                    // functions apply.
                    Double[] pmf = dne.ToPMF(pair.Seq0(i));
                    fluxes[0] += PMFEnc.IDFlux(pair.Seq1(i), pmf);
                    fluxes[1] += PMFEnc.TransitionFlux(pair.Seq1(i), pmf);
                    fluxes[2] += PMFEnc.TransversionFlux(pair.Seq1(i), pmf);
                }
                else if (pair.IsGap(0, i) != GapType.End && pair.IsGap(1, i) != GapType.End)
                {
                    fluxes[3] += 1;
                }
            }
            return fluxes;
        }

        

        public static Polymer<PMFEnc, Double[]> GetConsensus(PolymerPair<PMFEnc, Double[], PMFEnc, Double[]> pair)
        {
            Polymer<PMFEnc, Double[]> cons = new Polymer<PMFEnc, Double[]>("consensus", (string)null, null, -33);
            cons.Seq = new Double[pair.Length][];
            for (Int32 i = 0; i < pair.Length; i++)
            {
                Double[] Lprob = new Double[5];
                Double sum = 0;
                // Log probabilities from both sides are added, so the two vectors are multiplied
                // entry by entry; a zero entry becomes negative infinity and then 0 after
                // Math.Exp.
                if (pair.IsGap(0, i) == GapType.None)
                {
                    for (Int32 j = 0; j < 5; j++)
                    {
                        Lprob[j] += Math.Log(pair.Seq0(i)[j]);
                    }
                }
                else if (pair.IsGap(0, i) != GapType.End)
                {
                    // An interior gap is modelled from the quality score. Example: Qual 20 gives
                    // error 0.01, so each base gets ln 0.0025 and the gap entry gets ln 0.99. An
                    // End gap adds nothing, leaving the other side's vector as it is.
                    Double errorProb = Math.Pow(10, -pair.Qual0(i) / 10);
                    for (Int32 j = 0; j < 4; j++)
                    {
                        Lprob[j] += Math.Log(errorProb / 4);
                    }
                    Lprob[4] += Math.Log(1 - errorProb);
                }

                if (pair.IsGap(1, i) == GapType.None)
                {
                    for (Int32 j = 0; j < 5; j++)
                    {
                        Lprob[j] += Math.Log(pair.Seq1(i)[j]);
                    }
                }
                else if (pair.IsGap(1, i) != GapType.End)
                {
                    Double errorProb = Math.Pow(10, -pair.Qual1(i) / 10);
                    for (Int32 j = 0; j < 4; j++)
                    {
                        Lprob[j] += Math.Log(errorProb / 4);
                    }
                    Lprob[4] += Math.Log(1 - errorProb);
                }

                cons.Seq[i] = new Double[5];
                for (Int32 j = 0; j < 5; j++)
                {
                    cons.Seq[i][j] = Math.Exp(Lprob[j]);
                }
                sum = cons.Seq[i].Sum();
                // When no entry survives the product, for example two residue vectors with no
                // shared support, the column falls back to the plain average of both sides'
                // vectors.
                if (sum > 0)
                {
                    for (Int32 j = 0; j < 5; j++)
                        cons.Seq[i][j] /= sum;
                }
                else
                {
                    for (Int32 j = 0; j < 5; j++)
                        cons.Seq[i][j] = 0.5 * (pair.Seq0(i)[j] + pair.Seq1(i)[j]);
                }
            }
            return cons;
        }

        public static Polymer<PMFEnc, Double[]> GetAverageSequence(PolymerPair<PMFEnc, Double[], PMFEnc, Double[]> pair, Double[] weights)
        {
            // this will only be done in 2 sequence alignments
            Double weightSum = weights.Sum();
            // The first two weights are divided by the sum of all weights, in the caller's own
            // array: {1, 3} becomes {0.25, 0.75}. A zero sum gives NaN weights.
            for (Int32 i = 0; i < 2; i++)
            {
                weights[i] = weights[i] / weightSum;
            }

            Polymer<PMFEnc, Double[]> cons = new Polymer<PMFEnc, Double[]>("consensus", (string)null, null, -33);
            cons.Seq = new Double[pair.Length][];
            for (Int32 i = 0; i < pair.Length; i++)
            {
                cons.Seq[i] = new Double[5];
                // Two residues are mixed by weight, and a residue facing an End gap is copied
                // unchanged. A residue facing an interior gap is scaled by its own weight, with
                // the gap side's weight added to the gap entry. Two gaps give a pure gap vector.
                if (pair.IsGap(0, i) == GapType.None)
                {
                    if (pair.IsGap(1, i) == GapType.None)
                    {
                        for (Int32 j = 0; j < 5; j++)
                            cons.Seq[i][j] = weights[0] * pair.Seq0(i)[j] + weights[1] * pair.Seq1(i)[j];
                    }
                    else if (pair.IsGap(1, i) == GapType.End)
                    {
                        for (Int32 j = 0; j < 5; j++)
                            cons.Seq[i][j] = pair.Seq0(i)[j];
                    }
                    else if (pair.IsGap(1, i) == GapType.Continue || pair.IsGap(1, i) == GapType.Open)
                    {
                        // Example: with weights 0.25 and 0.75, side 0 {0.9, 0.1, 0, 0, 0} and an
                        // open gap on side 1, the result is {0.225, 0.025, 0, 0, 0.75}.
                        for (Int32 j = 0; j < 4; j++)
                            cons.Seq[i][j] = weights[0] * pair.Seq0(i)[j];
                        // Gap probability mixes sequence 0's own gap mass with the full weight of
                        // sequence 1's gap. The base entries carry sequence 0's weight.
                        cons.Seq[i][4] = weights[0] * pair.Seq0(i)[4] + weights[1];
                    }
                }
                else if (pair.IsGap(0, i) == GapType.End)
                {
                    if (pair.IsGap(1, i) == GapType.None)
                    {
                        for (Int32 j = 0; j < 5; j++)
                            cons.Seq[i][j] = pair.Seq1(i)[j];
                    }
                    else if (pair.IsGap(1, i) != GapType.None)
                    {
                        cons.Seq[i] = new Double[5] { 0, 0, 0, 0, 1 };
                    }
                }
                else if (pair.IsGap(0, i) == GapType.Open || pair.IsGap(0, i) == GapType.Continue)
                {
                    if (pair.IsGap(1, i) == GapType.None)
                    {
                        for (Int32 j = 0; j < 4; j++)
                            cons.Seq[i][j] = weights [1] *pair.Seq1(i)[j];
                        cons.Seq[i][4] = weights[1] * pair.Seq1(i)[4] + weights[0];
                    }
                    else if (pair.IsGap(1, i) != GapType.None)
                    {
                        cons.Seq[i] = new Double[5] { 0, 0, 0, 0, 1 };
                    }
                }
            }
            return cons;
        }


        public static Double EstimateKimuraTime(PolymerPair<DegNucEnc, Byte, PMFEnc, Double[]> pair)
        {
            Double time;
            Double[] fluxes = PairAnalyst.TotalFluxes(pair);
            Double length = fluxes.Sum();
            // With no differences and no gaps the log term would be zero, so a small time of
            // 0.5/length is returned instead; an empty pair yields positive infinity.
            if (fluxes[0] == length)
            {
                time = 0.5 / length;
            }
            else
            {
                // length includes the gap count fluxes[3]. Example: length 100 with 5 transition
                // and 4 transversion flux gives 1 - 12/100 = 0.88, so time ≈ 0.0852. Once
                // 2·transitions + transversions/2 reaches length, the result is infinite or NaN.
                time = -0.6666666666666666 * Math.Log(1 - (2 * fluxes[1] + fluxes[2] / 2) / length);
            }
            return time;
        }
    }
}
