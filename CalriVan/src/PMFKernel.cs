/*
 * Scores alignment steps between two polymers of five-entry probability vectors, entry 4 being the
 * gap probability. Each polymer setter precomputes, for every position, one minus that vector's
 * IDFlux with itself. The open-gap scores average this value over adjacent positions, while match
 * and continue-gap scores use the vectors directly. Side 1's prior is fixed at log(1/4).
 */
using System;
using TBKMath;

namespace CalriVan
{
    public class PMFKernel: AlignmentKernel<PMFEnc, Double[], PMFEnc, Double[]>
    {
        public PMFKernel(Double openGapProb, Double continueGapProb) : base(openGapProb, continueGapProb)
        {
            // ln(1/4) ≈ -1.386, the uniform prior over four bases, added to every match score.
            this.logPrior1 = -Math.Log(4);
        }

        public PMFKernel(Double openGapProb, Double continueGapProb, Polymer<PMFEnc, Double[]> sequence0, Polymer<PMFEnc, Double[]> sequence1) : base(openGapProb, continueGapProb)
        {
            this.logPrior1 = -Math.Log(4);
            this.Polymer0 = sequence0;
            this.Polymer1 = sequence1;
            this.ComputeIndelBaseProbability(0);
            this.ComputeIndelBaseProbability(1);
        }

        /// <summary>
        /// Reads the polymer chosen by sequenceNumber, so that polymer must be set first; any value
        /// other than 0 or 1 changes nothing.
        /// </summary>
        public override void ComputeIndelBaseProbability(Int32 sequenceNumber)
        {
            switch (sequenceNumber)
            {
                case 0:
                    this.indelBaseProbability0 = new Double[this.polymer0.Seq.Length];
                    for (Int32 i = 0; i < this.polymer0.Seq.Length; i++)
                    {
                        this.indelBaseProbability0[i] = 1 - PMFEnc.IDFlux(this.polymer0.Seq[i], this.polymer0.Seq[i]);
                    }
                    break;
                case 1:
                    this.indelBaseProbability1 = new Double[this.polymer1.Seq.Length];
                    for (Int32 i = 0; i < this.polymer1.Seq.Length; i++)
                    {
                        this.indelBaseProbability1[i] = 1 - PMFEnc.IDFlux(this.polymer1.Seq[i], this.polymer1.Seq[i]);
                    }
                    break;
            }
        }

        public override Double ComparisonScore(Int32 posIn0, Int32 posIn1)
        {
            // A zero flux gives negative infinity.
            Double flux = PMFEnc.IDFlux(polymer0.Seq[posIn0], polymer1.Seq[posIn1]);
            return Math.Log(flux) + logPrior1;
        }

        public override Double ContinueGapScore0(Int32 posIn0, Int32 posIn1)
        {
            // Side 1's gap mass is added to a quarter of continueGapProbability. Example: gap mass
            // 0 and continueGapProbability 0.8 give ln 0.2 ≈ -1.61.
            return Math.Log(polymer1.Seq[posIn1][4] + continueGapProbability / 4); 
        }

        public override Double ContinueGapScore1(Int32 posIn0, Int32 posIn1)
        {
            return Math.Log(polymer0.Seq[posIn0][4] + continueGapProbability / 4); 
        }

        public override Double OpenGapScore0(Int32 posIn0, Int32 posIn1)
        {
            Double indel = this.indelBaseProbability0[posIn0];
            // Away from the last position, the value is averaged with the next one. Example: 0.1
            // and 0.3 give 0.2; with openGapProbability 0.02 and no gap mass the score is ln 0.001
            // ≈ -6.91.
            if (posIn0 < this.indelBaseProbability0.Length - 1)
            {
                indel = (indel + this.indelBaseProbability0[posIn0 + 1]) / 2;
            }
            return Math.Log(indel * openGapProbability / 4 + polymer1.Seq[posIn1][4]);
        }

        /// <summary>
        /// Mirror of OpenGapScore0 with the two sides swapped.
        /// </summary>
        public override Double OpenGapScore1(Int32 posIn0, Int32 posIn1)
        {
            Double indel = this.indelBaseProbability1[posIn1];
            if (posIn1 < this.indelBaseProbability1.Length - 1)
            {
                indel = (indel + this.indelBaseProbability1[posIn1 + 1]) / 2;
            }
            return Math.Log(indel * openGapProbability / 4 + polymer0.Seq[posIn0][4]);
        }

        public override Polymer<PMFEnc, Double[]> Polymer0
        {
            get { return this.polymer0; }
            set
            {
                this.polymer0 = value;
                if (this.unmatchedScoreArray0 == null || this.unmatchedScoreArray0.Length != this.polymer0.Seq.Length)
                {
                    this.unmatchedScoreArray0 = new Double[this.polymer0.Seq.Length];
                    for (Int32 i = 0; i < this.unmatchedScoreArray0.Length; i++)
                    {
                        this.unmatchedScoreArray0[i] = logPrior0;
                    }
                }
                // Indel probabilities are recomputed on every assignment, unlike the
                // unmatched-score array, which is rebuilt only when the length changes.
                this.indelBaseProbability0 = new Double[this.polymer0.Seq.Length];
                this.ComputeIndelBaseProbability(0);
            }
        }

        public override Polymer<PMFEnc, Double[]> Polymer1
        {
            get { return this.polymer1; }
            set
            {
                this.polymer1 = value;
                if (this.unmatchedScoreArray1 == null || this.unmatchedScoreArray1.Length != this.polymer1.Seq.Length)
                {
                    this.unmatchedScoreArray1 = new Double[this.polymer1.Seq.Length];
                    for (Int32 i = 0; i < this.unmatchedScoreArray1.Length; i++)
                    {
                        this.unmatchedScoreArray1[i] = this.logPrior1;
                    }
                }
                this.indelBaseProbability1 = new Double[this.polymer1.Seq.Length];
                this.ComputeIndelBaseProbability(1);
            }
        }
    }
}
