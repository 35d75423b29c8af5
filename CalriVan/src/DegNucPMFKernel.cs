/*
 * Scores alignment steps between a polymer of degenerate nucleotide symbols on side 0 and a
 * polymer of five-entry probability vectors on side 1, entry 4 being the gap probability. Side-0
 * symbols are turned into vectors with DegNucEnc.ToPMF, and a match scores the log of the expected
 * transition probability under the model. The Model setter caches the mutation cost that both
 * open-gap scores add.
 */
using System;

namespace CalriVan
{
    public class DegNucPMFKernel : AlignmentKernel<DegNucEnc, Byte, PMFEnc, Double[]>
    {
        DegNucEnc dne = new DegNucEnc();
        PMFEnc pmfe = new PMFEnc();

        public DegNucPMFKernel(Double openGapProb, Double continueGapProb, MonomerEvolutionModel model)
            : base(openGapProb, continueGapProb)
        {
            // Assigning through the property rather than the field runs the setter that derives
            // mutationCost.
            this.Model = model;
        }

        public override Double ComparisonScore(Int32 posIn0, Int32 posIn1)
        {
            Double[] p0 = dne.ToPMF(polymer0.Seq[posIn0]);
            Double expectation = 0;
            for (Byte j = 0; j < 5; j++)
            {
                // Side-1 entries with no mass are skipped; a zero total expectation gives negative
                // infinity.
                if (polymer1.Seq[posIn1][j] != 0)
                {
                    for (Byte i = 0; i < 5; i++)
                    {
                        expectation += p0[i] * polymer1.Seq[posIn1][j] * model.TransitionProbability(j, i);
                    }
                }
            }
            return Math.Log(expectation);
        }

        public override Double OpenGapScore0(Int32 posIn0, Int32 posIn1)
        {
            // Scaled by side 1's non-gap mass: a column with gap probability 1 costs nothing, and
            // one with gap probability 0.25 costs three quarters.
            return (1 - polymer1.Seq[posIn1][4]) * (logPrior1 + this.openGapScore + this.mutationCost);
        }

        public override Double OpenGapScore1(Int32 posIn0, Int32 posIn1)
        {
            if (polymer0.Seq[posIn0] == DegNucEnc.NSymbols)
                return 0;
            return logPrior0 + this.openGapScore + this.mutationCost;
        }

        public override Double ContinueGapScore0(Int32 posIn0, Int32 posIn1)
        {
            // Only the continue cost is scaled by the non-gap mass; logPrior1 is added in full.
            return (1 - polymer1.Seq[posIn1][4]) * this.continueGapScore + logPrior1;
        }

        public override Double ContinueGapScore1(Int32 posIn0, Int32 posIn1)
        {
            if (polymer0.Seq[posIn0] == DegNucEnc.NSymbols)
                return 0;
            return this.continueGapScore + logPrior0;
        }

        public override Polymer<DegNucEnc, Byte> Polymer0
        {
            get { return this.polymer0; }
            set
            {
                this.polymer0 = value;
                // Rebuilt and filled with logPrior0 only when the length changes; an equal-length
                // polymer keeps the old values.
                if (unmatchedScoreArray0 == null || polymer0.Seq.Length != unmatchedScoreArray0.Length)
                {
                    unmatchedScoreArray0 = new Double[polymer0.Seq.Length];
                    for (Int32 i = 0; i < polymer0.Seq.Length; i++)
                    {
                        unmatchedScoreArray0[i] = logPrior0;
                    }
                }
            }
        }

        public override Polymer<PMFEnc, Double[]> Polymer1
        {
            get { return this.polymer1; }
            set
            {
                this.polymer1 = value;
                if (unmatchedScoreArray1 == null || polymer1.Seq.Length != unmatchedScoreArray1.Length)
                {
                    unmatchedScoreArray1 = new Double[polymer1.Seq.Length];
                    for (Int32 i = 0; i < polymer1.Seq.Length; i++)
                    {
                        unmatchedScoreArray1[i] = logPrior1;
                    }
                }
            }
        }

        public override MonomerEvolutionModel Model
        {
            get { return this.model; }
            set
            {
                if (this.model != value)
                {
                    this.model = value;
                    this.time = this.model.Time;
                    // Example: TransitionProbability(0, 0) = 0.97 gives mutationProbability 0.03
                    // and mutationCost ln 0.03 ≈ -3.51.
                    this.mutationProbability = 1 - this.model.TransitionProbability(0, 0);
                    this.mutationCost = Math.Log(this.mutationProbability);
                }
            }
        }

        /// <summary>
        /// No score in this kernel reads per-position indel probabilities, so this does nothing.
        /// </summary>
        public override void ComputeIndelBaseProbability(Int32 sequenceNumber)
        {
            return;
        }
    }
}
