/*
 * Specializes an aligned pair whose second polymer is a gene segment. It exposes the segment's
 * annotated landmarks in alignment terms by looking each one up in inverseMap[1], returning -1
 * when the landmark is negative or beyond that map. It can also recompute the per-column scores
 * from an alignment kernel. The second constructor copies scores and alignment bounds from an
 * existing pair and demands that its second polymer be the given segment.
 */
using System;

using CalriVan;
using TBKMath;

namespace ARALib
{
    public class VRGPair<U1, T1, U2, T2> : PolymerPair<U1, T1, U2, T2> where U1 : MonomerEncoder<T1>, new() where U2 : MonomerEncoder<T2>, new()
    {
        public int QueryOffset
        {
            get
            {
                return queryOffset;
            }
            set
            {
                queryOffset = value;
            }
        }

        /// <summary>
        /// Every landmark property uses the same guard: a coordinate of -1, or one at or past
        /// inverseMap[1].Length, returns -1 rather than indexing out of range.
        /// </summary>
        public int First
        {
            get
            {
                if (geneSegment.First < 0 || geneSegment.First >= inverseMap[1].Length) return -1;
                return inverseMap[1][geneSegment.First];
            }
        }

        public int Last
        {
            get
            {
                if (geneSegment.Last < 0 || geneSegment.Last >= inverseMap[1].Length) return -1;
                return inverseMap[1][geneSegment.Last];
            }
        }

        public int Cys1CodonStart
        {
            get
            {
                if (geneSegment.Cys1CodonStart < 0 || geneSegment.Cys1CodonStart >= inverseMap[1].Length) return -1;
                return inverseMap[1][geneSegment.Cys1CodonStart];
            }
        }

        public int Cys2CodonStart
        {
            get
            {
                if (geneSegment.Cys2CodonStart < 0 || geneSegment.Cys2CodonStart >= inverseMap[1].Length) return -1;
                return inverseMap[1][geneSegment.Cys2CodonStart];
            }
        }

        public int CDR1Start
        {
            get
            {
                if (geneSegment.CDR1Start < 0 || geneSegment.CDR1Start >= inverseMap[1].Length) return -1;
                return inverseMap[1][geneSegment.CDR1Start];
            }
        }

        public int CDR2Start
        {
            get
            {
                if (geneSegment.CDR2Start < 0 || geneSegment.CDR2Start >= inverseMap[1].Length) return -1;
                return inverseMap[1][geneSegment.CDR2Start];
            }
        }

        public int CDR3Start
        {
            get
            {
                if (geneSegment.CDR3Start < 0 || geneSegment.CDR3Start >= inverseMap[1].Length) return -1;
                return inverseMap[1][geneSegment.CDR3Start];
            }
        }

        public int FR2Start
        {
            get
            {
                if (geneSegment.FR2Start < 0 || geneSegment.FR2Start >= inverseMap[1].Length) return -1;
                return inverseMap[1][geneSegment.FR2Start];
            }
        }

        public int FR3Start
        {
            get
            {
                if (geneSegment.FR3Start < 0 || geneSegment.FR3Start >= inverseMap[1].Length) return -1;
                return inverseMap[1][geneSegment.FR3Start];
            }
        }

        public int FR4Start
        {
            get
            {
                if (geneSegment.FR4Start < 0 || geneSegment.FR4Start >= inverseMap[1].Length) return -1;
                return inverseMap[1][geneSegment.FR4Start];
            }
        }

        public GeneSegment<U2, T2> GeneSegment
        {
            get
            {
                return geneSegment;
            }
        }

        /// <summary>
        /// Query is another name for Polymer0.
        /// </summary>
        public Polymer<U1, T1> Query
        {
            get
            {
                return Polymer0;
            }
        }

        private int queryOffset;
        private GeneSegment<U2, T2> geneSegment;

        /// <summary>
        /// The segment is passed to the base as the second polymer and also kept typed as a
        /// GeneSegment for the landmark lookups.
        /// </summary>
        public VRGPair(Polymer<U1, T1> query, GeneSegment<U2, T2> geneSegment, int[] map0, int[] map1) : base(query, geneSegment, map0, map1)
        {
            this.geneSegment = geneSegment;
        }

        public VRGPair(PolymerPair<U1, T1, U2, T2> pair, GeneSegment<U2, T2> geneSegment) : base(pair.Polymer0, geneSegment, pair.Map[0], pair.Map[1])
        {
            Score = pair.Score;
            AlignmentScore = pair.AlignmentScore;
            AlignmentLeft = pair.AlignmentLeft;
            AlignmentRight = pair.AlignmentRight;
            // The check runs after the base constructor and the score copies, so a mismatched
            // segment throws only after that work is done.
            if (pair.Polymer1 != geneSegment) throw new ArgumentException("The second polynucleotide in the pair must be identical to the polynucleotide in the geneSegment");
            this.geneSegment = geneSegment;
        }

        public void Rescore(AlignmentKernel<U1, T1, U2, T2> kernel)
        {
            Rescore(this, kernel);
        }

        /// <summary>
        /// Recalculate the score of the rangeVRGPair using the provided kernel object.
        /// </summary>
        public static void Rescore(VRGPair<U1, T1, U2, T2> vrgp, AlignmentKernel<U1, T1, U2, T2> kernel)
        {
            // The new array is sized from the existing Score, so Score must already cover every
            // alignment column.
            double[] score = new double[vrgp.Score.Length];
            for (int j = 0; j < vrgp.Score.Length; j++)
            {
                // Both sides present uses the comparison score; a query residue facing an Open or
                // Continue gap in the segment uses the gap-in-1 scores.
                if (vrgp.IsGap(0, j) == GapType.None)
                {
                    if (vrgp.IsGap(1, j) == GapType.None)
                    {
                        score[j] = kernel.ComparisonScore(vrgp.Map[0][j], vrgp.Map[1][j]);
                    }
                    else if (vrgp.IsGap(1, j) == GapType.Open)
                    {
                        score[j] = kernel.OpenGapScore1(vrgp.Map[0][j], vrgp.Map[1][j]);
                    }
                    else if (vrgp.IsGap(1, j) == GapType.Continue)
                    {
                        score[j] = kernel.ContinueGapScore1(vrgp.Map[0][j], vrgp.Map[1][j]);
                    }
                    else if (vrgp.IsGap(1, j) == GapType.End)
                    {
                        // A query residue with an unmatched (End) partner scores only by the query's
                        // unmatched score.
                        score[j] = kernel.UnmatchedScoreArray0[vrgp.Map[0][j]];
                    }
                }
                else if (vrgp.IsGap(0, j) == GapType.Open)
                {
                    // Query-side Open or Continue gaps are scored only when the segment has a
                    // residue; a column gapped on both sides keeps score 0.
                    if (vrgp.IsGap(1, j) == GapType.None)
                    {
                        score[j] = kernel.OpenGapScore0(vrgp.map[0][j], vrgp.map[1][j]);
                    }
                }
                else if (vrgp.IsGap(0, j) == GapType.Continue)
                {
                    if (vrgp.IsGap(1, j) == GapType.None)
                    {
                        score[j] = kernel.ContinueGapScore0(vrgp.Map[0][j], vrgp.map[1][j]);
                    }
                }
                else if (vrgp.IsGap(0, j) == GapType.End)
                {
                    // An unmatched (End) query column scores only by the segment residue's unmatched
                    // score.
                    score[j] = kernel.UnmatchedScoreArray1[vrgp.Map[1][j]];
                }
            }
            // Score is replaced by Utilities.Cumulate of the per-column values, not by the raw
            // array.
            vrgp.Score = Utilities.Cumulate(score);
        }
    }
}
