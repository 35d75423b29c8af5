using System;
using System.Text;

namespace CalriVan
{
    #region AlignmentKernels
    /// <summary>
    /// The abstract kernel used for aligning two polymers.
    /// </summary>
    /// <typeparam name="U1">Encoder type for Polymer0.</typeparam>
    /// <typeparam name="T1">Monomer type for Polymer0.</typeparam>
    /// <typeparam name="U2">Encoder type for Polymer1.</typeparam>
    /// <typeparam name="T2">Monomer type for Polymer1.</typeparam>
    public abstract class AlignmentKernel<U1, T1, U2, T2>
        where U1 : MonomerEncoder<T1>, new()
		where U2 : MonomerEncoder<T2>, new()
    {
        /// <summary> Log of the probability of the monomer type used to encode Polymer1. </summary>
        protected double logPrior1;

        /// <summary> Polymer0 being aligned. </summary>
        protected Polymer<U1, T1> polymer0;

        /// <summary> Polymer1 being aligned. </summary>
        protected Polymer<U2, T2> polymer1;

        /// <summary> The probability of a gap opening. </summary>
        protected double openGapProbability;

        /// <summary> The probability of a gap continuing. </summary>
        protected double continueGapProbability;

        /// <summary> The probability of a gap opening, log transformed. </summary>
        protected double openGapScore;

        /// <summary> The probability of a gap continuing, log transformed. </summary>
        protected double continueGapScore;

        /// <summary> The cost of not aligning a base in Polymer0. </summary>
        protected double[] unmatchedScoreArray0;

        /// <summary> The cost of not aligning a base in Polymer1. </summary>
        protected double[] unmatchedScoreArray1;

        /// <summary> The time at which the sequences in Polymer0 and Polymer1 differ. </summary>
        protected double time;

        /// <summary> The cost of a mutation. </summary>
        protected double mutationCost;

        /// <summary> The probability of a mutation. </summary>
        protected double mutationProbability;

        /// <summary> Base probabilities for an insertion in Polymer0. </summary>
        protected double[] indelBaseProbability0;

        /// <summary> Base probabilities for an insertion in Polymer1. </summary>
        protected double[] indelBaseProbability1;

        /// <summary> Base transition model. </summary>
        protected MonomerEvolutionModel model;

        /// <summary>
        /// Polymer0 being aligned.
        /// </summary>
        public abstract Polymer<U1, T1> Polymer0 { get; set; }

        /// <summary>
        /// Polymer1 being aligned.
        /// </summary>
        public abstract Polymer<U2, T2> Polymer1 { get; set; }

        /// <summary>
        /// Each Polymer0 or Polymer1 setter that allocates an indelBaseProbability array calls this
        /// right afterwards, passing 0 for Polymer0 or 1 for Polymer1, so an override can fill the
        /// freshly sized array.
        /// </summary>
        public abstract void ComputeIndelBaseProbability(int sequenceNumber);

        #region Score functions
        /// <summary>
        /// Computes alignment score of Polymer0.base[posIn0] and Polymer1.base[posIn1] in the context
        /// </summary>
        /// <param name="posIn0">Index of Polymer0 to compute overlap(match or mismatch) score.</param>
        /// <param name="posIn1">Index of Polymer1 to compute overlap(match or mismatch) score.</param>
        /// <returns></returns>
        public abstract double ComparisonScore(int posIn0, int posIn1);

        /// <summary>
        /// Computes alignment score for opening a gap before position posIn1 of Polymer1.
        /// </summary>
        /// <param name="posIn0">Index of Polymer0 for computation, not used in current version.</param>
        /// <param name="posIn1">Index of Polymer1 to compute open-gap score.</param>
        /// <returns></returns>
        public abstract double OpenGapScore0(int posIn0, int posIn1);

        /// <summary>
        /// Compute alignment score for opening a gap before position posIn0 of Polymer0.
        /// </summary>
        /// <param name="posIn0">Index of Polymer0 to compute open-gap score.</param>
        /// <param name="posIn1">Index of Polumer1 for computation, not used in current version.</param>
        /// <returns></returns>
        public abstract double OpenGapScore1(int posIn0, int posIn1);

        /// <summary>
        /// Compute alignment score for continuing a gap coming from a dele at position posIn0 of Polymer0 before position posIn1 of Polymer1.
        /// </summary>
        /// <param name="posIn0">Index of Polymer0 for computation(not used in current version)</param>
        /// <param name="posIn1">Index of Polymer1 to compute continue-gap score.</param>
        /// <returns></returns>
        public abstract double ContinueGapScore0(int posIn0, int posIn1);

        /// <summary>
        /// Compute alignment score for continuing a gap before position posIn0 of Polymer0 from a ins at position posIn1 of Polymer1
        /// </summary>
        /// <param name="posIn0">Index of Polymer0 to compute continue-gap score.</param>
        /// <param name="posIn1">Index of Polymer1 for computation(not used in current version).</param>
        /// <returns></returns>
        public abstract double ContinueGapScore1(int posIn0, int posIn1);
        #endregion

        /// <summary>
        /// Equals log(1/4), about -1.386, the log probability of one of four equally likely bases.
        /// It is set by a field initializer, so it holds before any constructor body runs.
        /// logPrior1 has no initializer and stays 0 until LogPrior1 is assigned.
        /// </summary>
        protected double logPrior0 = -Math.Log(4);

        /// <summary>
        /// Gap probabilities are stored both raw and as natural logs. A probability of 0 gives a
        /// log of negative infinity, and a negative one gives NaN, so callers should pass values in
        /// (0, 1].
        /// </summary>
        protected AlignmentKernel(double openGapProb, double continueGapProb)
        {
            openGapProbability = openGapProb;
            // Assigning through the property sets continueGapScore as well. The next lines then
            // recompute both logs directly from the stored probabilities.
            ContinueGapProbability = continueGapProb;
            openGapScore = Math.Log(openGapProbability);
            continueGapScore = Math.Log(continueGapProbability);
        }

        /// <summary>
        /// The probability of a gap opening.
        /// </summary>
        public double OpenGapProbability
        {
            // Reads the raw probability, while openGapScore holds its log for the score methods.
            get { return openGapProbability; }
            set
            {
                // The setter is the only path that keeps openGapScore in sync. Writing
                // openGapProbability directly from a subclass would leave a stale log score.
                openGapProbability = value;
                openGapScore = Math.Log(openGapProbability);
            }
        }

        /// <summary>
        /// The probability of a gap continuing.
        /// </summary>
        public double ContinueGapProbability
        {
            get { return continueGapProbability; }
            set
            {
                // Same pairing as OpenGapProbability: the log in continueGapScore is refreshed on
                // every assignment. For example, 0.5 gives about -0.693.
                continueGapProbability = value;
                continueGapScore = Math.Log(continueGapProbability);
            }
        }

        /// <summary>
        /// Cost of not aligning a base in Polymer0.
        /// </summary>
        public double[] UnmatchedScoreArray0
        {
            // One entry per Polymer0 position, filled with logPrior0 by the Polymer0 setters in
            // this file, or built from the query PMFs in the Likelihood kernels.
            get { return unmatchedScoreArray0; }
            // Replaces the array wholesale. The Polymer0 setters in the nucleotide kernels only
            // rebuild it when it is null or its length differs from the new polymer, so a supplied
            // array of matching length survives a change of polymer.
            set { unmatchedScoreArray0 = value; }
        }

        /// <summary>
        /// Cost of not aligning a base in Polymer1.
        /// </summary>
        public double[] UnmatchedScoreArray1
        {
            // One entry per Polymer1 position. The Polymer1 setters in this file fill it with
            // logPrior1 as it stands at that moment.
            get { return unmatchedScoreArray1; }
            // As with UnmatchedScoreArray0, a replacement of the same length as the next Polymer1
            // is kept when Polymer1 is assigned.
            set { unmatchedScoreArray1 = value; }
        }

        /// <summary>
        ///  Log of the probability of the monomer type used to encode Polymer0.
        /// </summary>
        public double LogPrior0
        {
            // Used as the unaligned-base prior for Polymer0 in OpenGapScore1, ContinueGapScore1
            // and NScore.
            get { return logPrior0; }
            // Changing this does not rewrite unmatchedScoreArray0. Entries already filled keep the
            // prior that was current when the array was built.
            set { logPrior0 = value; }
        }

        /// <summary>
        ///  Log of the probability of the monomer type used to encode Polymer1.
        /// </summary>
        public double LogPrior1
        {
            // Added to comparison scores and Polymer1-side gap scores. Its default of 0 means no
            // prior is applied until it is set.
            get { return logPrior1; }
            // Set this before assigning Polymer1, because the Polymer1 setters copy its current
            // value into unmatchedScoreArray1.
            set { logPrior1 = value; }
        }

        /// <summary>
        /// Base transition model.
        /// </summary>
        public virtual MonomerEvolutionModel Model
        {
            // The model whose transition probabilities drive comparison scores and the mutation
            // cost.
            get { return model; }
            set
            {
                // A null value throws at the next line when model.Time is read.
                model = value;
                // Takes the model's own time, so any earlier assignment to Time is overwritten
                // when the model is set.
                time = model.Time;
                // The mutation probability is the chance of leaving state 0 over the model's time.
                // For example, TransitionProbability(0, 0) = 0.9 gives 0.1 and a mutationCost of
                // log 0.1, about -2.303.
                mutationProbability = 1.0 - model.TransitionProbability(0, 0);
                mutationCost = Math.Log(mutationProbability);
            }
        }

        /// <summary>
        /// The time at which the sequences in Polymer0 and Polymer1 differ.
        /// </summary>
        public virtual double Time
        {
            // Mirrors model.Time after either setter runs.
            get { return time; }
            set
            {
                // Stored even with no model attached, but a later Model assignment replaces it
                // with that model's time.
                time = value;
                if (model != null)
                {
                    // Pushes the new time into the shared model object, so every holder of the
                    // same model sees the change.
                    model.Time = time;
                    // Recomputed because the probability of staying in state 0 depends on the time
                    // just set.
                    mutationProbability = 1.0 - model.TransitionProbability(0, 0);
                    mutationCost = Math.Log(mutationProbability);
                }
            }
        }

        /// <summary>
        /// Compute the score for at position qPosition of Polymer0.
        /// </summary>
        /// <param name="qPosition">Index of Polymer0.</param>
        /// <returns>Score for the nucleotide.</returns>
        public virtual double NScore(int qPosition)
        {
            // The base version ignores the position and returns the flat Polymer0 prior.
            // LikelihoodDegNucKernel overrides it to use the query column's base mass.
            return logPrior0;
        }
    }
    #endregion

    #region PureNucLocKernel
    /// <summary>
    /// Nucleotide kernel with a per-site rate: every score that involves the model evaluates it at
    /// model.Time multiplied by a normalized rate for the Polymer1 position.
    /// </summary>
    public class PureNucLocKernel : AlignmentKernel<PureNucEnc, byte, PureNucEnc, byte>
    {
        /// <summary>
        /// Supplies raw per-position rates for Polymer1 and defaults to a FlatReplicator when none
        /// is given.
        /// </summary>
        IGeneReplicates<PureNucEnc, byte> replicator;
        /// <summary>
        /// Rates from the replicator, rescaled by computeMutationRateArray to average 1. Indexed by
        /// posIn1 in every score method, including the Polymer0-side OpenGapScore1.
        /// </summary>
        double[] mutationRate;
		
		/// <summary>
		/// No polymers are set here, so mutationRate stays null until Polymer1 is assigned through
		/// its property. Score methods that read it will fail before then.
		/// </summary>
		public PureNucLocKernel(double openGapProb, double continueGapProb, MonomerEvolutionModel model, IGeneReplicates<PureNucEnc, byte> replicator = null) : base(openGapProb, continueGapProb)
        {
            if (replicator == null)
            {
                this.replicator = new FlatReplicator<PureNucEnc, byte>();
            }
            else
            {
                this.replicator = replicator;
            }

            // Goes through the Model property so time, mutationProbability and mutationCost are
            // derived from the model.
            Model = model;
        }

        /// <summary>
        /// Assigns the polymer fields directly, bypassing the setters, so the unmatched-score and
        /// indel arrays are not built here. Only the mutation rates are computed.
        /// </summary>
        public PureNucLocKernel(double openGapProb, double continueGapProb, MonomerEvolutionModel model, Polymer<PureNucEnc, byte> polymer0, Polymer<PureNucEnc, byte> polymer1, IGeneReplicates<PureNucEnc, byte> replicator = null) : base(openGapProb, continueGapProb)
        {
            if (replicator == null)
            {
                this.replicator = new FlatReplicator<PureNucEnc, byte>();
            }
            else
            {
                this.replicator = replicator;
            }
            this.polymer0 = polymer0;
            this.polymer1 = polymer1;

            // Must follow the replicator and polymer assignments, and precedes the rate
            // computation, which needs polymer1.
            Model = model;
            computeMutationRateArray();
        }

        public override double ComparisonScore(int posIn0, int posIn1)
        {
            // Evaluates the transition from the Polymer0 base to the Polymer1 base at a
            // site-scaled time, then adds logPrior1. For example, with Time 0.1 and a rate of 1.5,
            // the model is queried at time 0.15.
            return Math.Log(model.TransitionProbability(polymer0.Seq[posIn0], polymer1.Seq[posIn1], model.Time * mutationRate[posIn1])) + this.logPrior1;
        }

        public override double OpenGapScore0(int posIn0, int posIn1)
        {
            // Symbol code 4 in Polymer1 scores 0, so skipping that position adds nothing to the
            // alignment total.
            if (polymer1.Seq[posIn1] == 4) return 0;

            // 1 - exp(-t·r) is the chance of at least one event at rate r over time t. For
            // example, t = 0.1 and r = 2 give 1 - exp(-0.2) ≈ 0.181, whose log is about -1.708,
            // added to the open-gap log and the prior.
            return LogPrior1 + (openGapScore + Math.Log(1 - Math.Exp(-model.Time * mutationRate[posIn1])));
        }

        public override double OpenGapScore1(int posIn0, int posIn1)
        {
            // Mirrors OpenGapScore0 for the Polymer0 side: code 4 there costs nothing.
            if (polymer0.Seq[posIn0] == 4) return 0;

            // Uses the Polymer0 prior but the rate of the Polymer1 position, so the same
            // site-specific factor appears on both gap sides.
            return logPrior0 + (openGapScore + Math.Log(1 - Math.Exp(-model.Time * mutationRate[posIn1])));
        }

        public override double ContinueGapScore0(int posIn0, int posIn1)
        {
            if (polymer1.Seq[posIn1] == 4) return 0;

            // Continuing a gap carries no rate term, only the continue-gap log and the prior of
            // the skipped Polymer1 base.
            return continueGapScore + logPrior1;
        }

        public override double ContinueGapScore1(int posIn0, int posIn1)
        {
            if (polymer0.Seq[posIn0] == 4) return 0;

            // Same as ContinueGapScore0 but with the Polymer0 prior, and zero for code 4 at
            // posIn0.
            return continueGapScore + logPrior0;
        }

        public override Polymer<PureNucEnc, byte> Polymer0
        {
            get
            {
                return polymer0;
            }
            set
            {
                // Stores the polymer before sizing arrays from polymer0.Seq.Length. A null value
                // throws on that length read.
                polymer0 = value;
                if (unmatchedScoreArray0 == null || unmatchedScoreArray0.Length != polymer0.Seq.Length)
                {
                    // Rebuilt only when missing or of the wrong length. Each entry takes logPrior0
                    // as it is now.
                    unmatchedScoreArray0 = new double[polymer0.Seq.Length];
                    for (int i = 0; i < unmatchedScoreArray0.Length; i++)
                    {
                        unmatchedScoreArray0[i] = logPrior0;
                    }
                }

                // A new zeroed array on every assignment, passed to ComputeIndelBaseProbability(0)
                // to fill.
                indelBaseProbability0 = new double[polymer0.Seq.Length];
                ComputeIndelBaseProbability(0);
            }
        }

        public override Polymer<PureNucEnc, byte> Polymer1
        {
            get
            {
                return polymer1;
            }
            set
            {
                polymer1 = value;
                if (unmatchedScoreArray1 == null || unmatchedScoreArray1.Length != polymer1.Seq.Length)
                {
                    unmatchedScoreArray1 = new double[polymer1.Seq.Length];
                    for (int i = 0; i < unmatchedScoreArray1.Length; i++)
                    {
                        // Copies the current logPrior1, which is 0 unless LogPrior1 was set
                        // beforehand.
                        unmatchedScoreArray1[i] = logPrior1;
                    }
                }

                indelBaseProbability1 = new double[polymer1.Seq.Length];
                // Rates depend on Polymer1, so they are recomputed here before indel
                // probabilities. This is the only path that fills mutationRate for a kernel built
                // without polymers.
                computeMutationRateArray();
                ComputeIndelBaseProbability(1);
            }
        }

        public override void ComputeIndelBaseProbability(int sequenceNumber)
        {

        }

        /// <summary>
        /// Divides each rate by the mean of all rates so they average 1, leaving the model's
        /// overall time scale unchanged. For example, rates {1, 2, 3} have a mean of 2 and become
        /// {0.5, 1, 1.5}.
        /// </summary>
        private void computeMutationRateArray() //This is in here because we need to normalize the mutation rates when we change Polymer1.
        {
            // The array returned by the replicator is rescaled in place below.
            mutationRate = replicator.GetMutationRates(polymer1);
            double temp = 0;
            for (int i = 0; i < mutationRate.Length; i++)
            {
                temp += mutationRate[i];
            }
            for (int i = 0; i < mutationRate.Length; i++)
            {
                // temp / Length is the mean rate, recomputed on each pass through the loop from
                // the unchanged total.
                mutationRate[i] /= (temp / mutationRate.Length);
            }
        }
    }
    #endregion

    #region PureNucKernel
    /// <summary>
    /// Nucleotide kernel without per-site rates: match scores come from a 4x4 table of log
    /// transition probabilities at the model's current time, and gap opens use the single
    /// mutationCost.
    /// </summary>
    public class PureNucKernel : AlignmentKernel<PureNucEnc, byte, PureNucEnc, byte>
    {
        /// <summary>
        /// logProbability[a, b] is log TransitionProbability(a, b) for codes 0 to 3. Any code of 4
        /// or more falls outside the table.
        /// </summary>
        private double[,] logProbability;

        /// <summary>
        /// Evaluates the model at whatever time it currently holds, so it must be called after
        /// every change to the model or its time.
        /// </summary>
        private void computeLogProbability()
        {
            logProbability = new double[4, 4];
            for (byte i1 = 0; i1 < 4; i1++)
            {
                for (byte i2 = 0; i2 < 4; i2++)
                {
                    logProbability[i1, i2] = Math.Log(model.TransitionProbability(i1, i2));
                }
            }
        }

        public PureNucKernel(double openGapProb, double continueGapProb, MonomerEvolutionModel model) : base(openGapProb, continueGapProb)
        {
            // The Model override builds the transition table on the first assignment, because
            // model is still null then.
            Model = model;
        }

        /// <summary>
        /// Polymer fields are assigned directly, so the unmatched-score and indel arrays are not
        /// built until the polymer properties are set.
        /// </summary>
        public PureNucKernel(double openGapProb, double continueGapProb, MonomerEvolutionModel model, Polymer<PureNucEnc, byte> polymer0, Polymer<PureNucEnc, byte> polymer1) : base(openGapProb, continueGapProb)
        {
            this.polymer0 = polymer0;
            this.polymer1 = polymer1;

            Model = model;
        }

        public override double ComparisonScore(int posIn0, int posIn1)
        {
            // A table lookup replaces a model call for each cell. Both symbols must be codes 0 to
            // 3, or the index falls outside the 4x4 table.
            return logProbability[polymer0.Seq[posIn0], polymer1.Seq[posIn1]] + this.logPrior1;
        }

        public override double OpenGapScore0(int posIn0, int posIn1)
        {
            // Code 4 in Polymer1 contributes nothing.
            if (polymer1.Seq[posIn1] == 4) return 0;

            // mutationCost, the log of 1 - P(0,0) at the model's time, replaces the per-site rate
            // term used in PureNucLocKernel.
            return LogPrior1 + openGapScore + mutationCost;
        }

        public override double OpenGapScore1(int posIn0, int posIn1)
        {
            if (polymer0.Seq[posIn0] == 4) return 0;

            // Polymer0-side counterpart of OpenGapScore0, using logPrior0.
            return logPrior0 + openGapScore + mutationCost;
        }

        public override double ContinueGapScore0(int posIn0, int posIn1)
        {
            if (polymer1.Seq[posIn1] == 4) return 0;

            // Extending a gap adds only the continue-gap log and the skipped base's prior.
            return continueGapScore + logPrior1;
        }

        public override double ContinueGapScore1(int posIn0, int posIn1)
        {
            if (polymer0.Seq[posIn0] == 4) return 0;

            // Zero for code 4 in Polymer0; otherwise the continue-gap log plus logPrior0.
            return continueGapScore + logPrior0;
        }

        public override MonomerEvolutionModel Model
        {
            get { return model; }
            set
            {
                // Assigning the same model instance again skips the recomputation. Changes made to
                // that model's time since then are picked up only through the Time property.
                if (model != value)
                {
                    model = value;
                    time = model.Time;
                    mutationProbability = 1.0 - model.TransitionProbability(0, 0);
                    mutationCost = Math.Log(mutationProbability);
                    // Rebuilt last, after the derived mutation values, so the table matches the
                    // new model.
                    computeLogProbability();
                }
            }
        }

        public override double Time
        {
            get { return time; }
            set
            {
                // Skips all work when the time is unchanged, which avoids rebuilding the 16-entry
                // table.
                if (time != value)
                {
                    // The base setter updates the model's time and mutation cost, and the table
                    // rebuild that follows then sees the new time.
                    base.Time = value;
                    // With no model there is nothing to tabulate, and the value waits in time
                    // until a model arrives. Assigning Model then overwrites it with model.Time.
                    if (model != null) computeLogProbability();
                }
            }
        }

        public override void ComputeIndelBaseProbability(int sequenceNumber)
        {

        }

        public override Polymer<PureNucEnc, byte> Polymer0
        {
            get
            {
                return polymer0;
            }
            set
            {
                polymer0 = value;
                // Fills unmatched scores with logPrior0 only when the existing array is missing or
                // of a different length.
                if (unmatchedScoreArray0 == null || unmatchedScoreArray0.Length != polymer0.Seq.Length)
                {
                    unmatchedScoreArray0 = new double[polymer0.Seq.Length];
                    for (int i = 0; i < unmatchedScoreArray0.Length; i++)
                    {
                        unmatchedScoreArray0[i] = logPrior0;
                    }
                }

                // A fresh zeroed array for ComputeIndelBaseProbability(0).
                indelBaseProbability0 = new double[polymer0.Seq.Length];
                ComputeIndelBaseProbability(0);
            }
        }

        public override Polymer<PureNucEnc, byte> Polymer1
        {
            get
            {
                return polymer1;
            }
            set
            {
                polymer1 = value;
                // As in Polymer0, an existing array of matching length is kept along with its
                // values.
                if (unmatchedScoreArray1 == null || unmatchedScoreArray1.Length != polymer1.Seq.Length)
                {
                    unmatchedScoreArray1 = new double[polymer1.Seq.Length];
                    for (int i = 0; i < unmatchedScoreArray1.Length; i++)
                    {
                        unmatchedScoreArray1[i] = logPrior1;
                    }
                }

                // Unlike PureNucLocKernel, no rate array depends on Polymer1 here, so only the
                // indel array is refreshed.
                indelBaseProbability1 = new double[polymer1.Seq.Length];
                ComputeIndelBaseProbability(1);
            }
        }
    }
    #endregion

    #region DegNucLocKernel
    /// <summary>
    /// Site-rate kernel for ambiguity-coded nucleotides: each symbol is expanded into a base PMF
    /// and the transition probability is averaged over all base pairs at a time scaled per Polymer1
    /// position.
    /// </summary>
    public class DegNucLocKernel : AlignmentKernel<DegNucEnc, byte, DegNucEnc, byte>
    {
        IGeneReplicates<DegNucEnc, byte> replicator;
        /// <summary>
        /// Rates for Polymer1 positions, averaging 1 after computeMutationRateArray.
        /// </summary>
        double[] mutationRate;
        /// <summary>
        /// Encoder instance used only to turn symbol codes into base PMFs.
        /// </summary>
        DegNucEnc dne = new DegNucEnc();

        public DegNucLocKernel(double openGapProb, double continueGapProb, MonomerEvolutionModel model, GeneReplicator replicator = null) : base(openGapProb, continueGapProb)
        {
            if (replicator == null)
            {
                this.replicator = new FlatReplicator<DegNucEnc, byte>();
            }
            else
            {
                this.replicator = replicator;
            }

            // Only the model is set; mutation rates appear once Polymer1 is assigned through its
            // property.
            Model = model;
        }

        /// <summary>
        /// Assigns polymers directly, so unmatched-score and indel arrays wait for the property
        /// setters; the mutation rates are computed here.
        /// </summary>
        public DegNucLocKernel(double openGapProb, double continueGapProb, MonomerEvolutionModel model, Polymer<DegNucEnc, byte> polymer0, Polymer<DegNucEnc, byte> polymer1, GeneReplicator replicator = null) : base(openGapProb, continueGapProb)
        {
            if (replicator == null)
            {
                this.replicator = new FlatReplicator<DegNucEnc, byte>();
            }
            else
            {
                this.replicator = replicator;
            }
            this.polymer0 = polymer0;
            this.polymer1 = polymer1;
            
            Model = model;
            computeMutationRateArray();
        }
        
        public override double ComparisonScore(int posIn0, int posIn1)
        {
            // Both symbols are turned into PMFs on every call. Only their first four entries enter
            // the sum below.
            double[] pmf1 = dne.ToPMF(polymer1.Seq[posIn1]);
            double[] pmf0 = dne.ToPMF(polymer0.Seq[posIn0]);
            double prob = 0;
            for (byte b1 = 0; b1 < 4; b1++)
            {
                for (byte b0 = 0; b0 < 4; b0++)
                {
                    // Weights each ordered base pair by both PMFs and the transition probability
                    // at the site-scaled time. If both PMFs are one-hot, this reduces to a single
                    // transition probability.
                    prob += (pmf1[b1] * pmf0[b0] * model.TransitionProbability(b1, b0, (model.Time * mutationRate[posIn1])));
                }
            }
            // A zero sum, when no base pair has weight, gives negative infinity here.
            return (Math.Log(prob) + this.logPrior1);
        }
		
		public override double OpenGapScore0(int posIn0, int posIn1)
        {
            // A Polymer1 symbol equal to DegNucEnc.NSymbols scores 0, so gaps over it cost
            // nothing.
            if (polymer1.Seq[posIn1] == DegNucEnc.NSymbols) return 0;

            // Same site-specific gap-open form as PureNucLocKernel: log(1 - exp(-t·r)) plus the
            // open-gap log and the Polymer1 prior.
            return LogPrior1 + (openGapScore + Math.Log(1 - Math.Exp(-model.Time * mutationRate[posIn1])));
        }

        public override double OpenGapScore1(int posIn0, int posIn1)
        {
            // Zero for a Polymer0 symbol equal to DegNucEnc.NSymbols.
            if (polymer0.Seq[posIn0] == DegNucEnc.NSymbols) return 0;

            // Uses the Polymer1 position's rate even for a gap opened in Polymer0.
            return logPrior0 + (openGapScore + Math.Log(1 - Math.Exp(-model.Time * mutationRate[posIn1])));
        }

        public override double ContinueGapScore0(int posIn0, int posIn1)
        {
            if (polymer1.Seq[posIn1] == DegNucEnc.NSymbols) return 0;

            // Continuing a gap adds only the continue-gap log and logPrior1.
            return continueGapScore + logPrior1;
        }

        public override double ContinueGapScore1(int posIn0, int posIn1)
        {
            if (polymer0.Seq[posIn0] == DegNucEnc.NSymbols) return 0;

            // Zero for the DegNucEnc.NSymbols code in Polymer0; otherwise the continue-gap log
            // plus logPrior0.
            return continueGapScore + logPrior0;
        }

        public override Polymer<DegNucEnc, byte> Polymer0
        {
            get
            {
                return polymer0;
            }
            set
            {
                polymer0 = value;
                // An array of the same length is kept as is; otherwise it is rebuilt with
                // logPrior0.
                if (unmatchedScoreArray0 == null || unmatchedScoreArray0.Length != polymer0.Seq.Length)
                {
                    unmatchedScoreArray0 = new double[polymer0.Seq.Length];
                    for (int i = 0; i < unmatchedScoreArray0.Length; i++)
                    {
                        unmatchedScoreArray0[i] = logPrior0;
                    }
                }

                // A fresh indel array for ComputeIndelBaseProbability(0).
                indelBaseProbability0 = new double[polymer0.Seq.Length];
                ComputeIndelBaseProbability(0);
            }
        }

        public override Polymer<DegNucEnc, byte> Polymer1
        {
            get
            {
                return polymer1;
            }
            set
            {
                polymer1 = value;
                if (unmatchedScoreArray1 == null || unmatchedScoreArray1.Length != polymer1.Seq.Length)
                {
                    unmatchedScoreArray1 = new double[polymer1.Seq.Length];
                    for (int i = 0; i < unmatchedScoreArray1.Length; i++)
                    {
                        unmatchedScoreArray1[i] = logPrior1;
                    }
                }

                indelBaseProbability1 = new double[polymer1.Seq.Length];
                // Rates follow Polymer1, so they are renormalized here before the indel
                // probabilities.
                computeMutationRateArray();
                ComputeIndelBaseProbability(1);
            }
        }

        /// <summary>
        /// Divides by the mean rate so the rates average 1. For example, {2, 2, 8} has a mean of 4
        /// and becomes {0.5, 0.5, 2}.
        /// </summary>
        private void computeMutationRateArray() //This is in here because we need to normalize the mutation rates when we change Polymer1.
        {
            mutationRate = replicator.GetMutationRates(polymer1);
            double temp = 0;
            for (int i = 0; i < mutationRate.Length; i++)
            {
                temp += mutationRate[i];
            }
            for (int i = 0; i < mutationRate.Length; i++)
            {
                mutationRate[i] /= (temp / mutationRate.Length);
            }
        }

        public override void ComputeIndelBaseProbability(int sequenceNumber)
        {

        }
    }
    #endregion

    #region DegNucKernel
    /// <summary>
    /// Precomputes a 17x17 log-probability table over symbol codes 0 to 16. Each entry sums the
    /// transition probability over all base pairs, weighted by both symbols' base probabilities.
    /// </summary>
    public class DegNucKernel : AlignmentKernel<DegNucEnc, byte, DegNucEnc, byte>
    {
        /// <summary>
        /// A 17x17 table indexed by the symbol codes of Polymer0 and Polymer1, as looked up in
        /// ComparisonScore.
        /// </summary>
        private double[,] logProbability;
        /// <summary>
        /// Encoder used to expand each symbol code into a base PMF when the table is built.
        /// </summary>
        DegNucEnc dne = new DegNucEnc();

        /// <summary>
        /// Evaluates the model at its current time for all 289 code pairs, 16 base pairs each. It
        /// must run again whenever the model or its time changes.
        /// </summary>
        private void computeLogProbability()
        {
            logProbability = new double[17, 17];
            for (byte i1 = 0; i1 < 17; i1++)
            {
                for (byte i2 = 0; i2 < 17; i2++)
                {
                    double[] pmf1 = dne.ToPMF(i1);
                    double[] pmf0 = dne.ToPMF(i2);
                    double prob = 0;
                    for (byte b1 = 0; b1 < 4; b1++)
                    {
                        for (byte b0 = 0; b0 < 4; b0++)
                        {
                            prob += (pmf0[b1] * pmf1[b0] * model.TransitionProbability(b1, b0));
                        }
                    }
                    // A pair with no overlapping base weight produces log 0, negative infinity.
                    logProbability[i1, i2] = Math.Log(prob);
                }
            }
        }

        public DegNucKernel(double openGapProb, double continueGapProb, MonomerEvolutionModel model) : base(openGapProb, continueGapProb)
        {
            // The first Model assignment already builds the table because model starts out null;
            // the next line rebuilds it again.
            Model = model;
            computeLogProbability();
        }

        /// <summary>
        /// Polymer fields are set directly, so the unmatched-score arrays wait for the properties.
        /// </summary>
        public DegNucKernel(double openGapProb, double continueGapProb, MonomerEvolutionModel model, Polymer<DegNucEnc, byte> polymer0, Polymer<DegNucEnc, byte> polymer1) : base(openGapProb, continueGapProb)
        {
            this.polymer0 = polymer0;
            this.polymer1 = polymer1;

            Model = model;
            computeLogProbability();
        }
        
        public override double ComparisonScore(int posIn0, int posIn1)
        {
            // Both codes must lie in 0 to 16 to index the precomputed table.
            return logProbability[polymer0.Seq[posIn0], polymer1.Seq[posIn1]] + this.logPrior1;
        }
		
		public override double OpenGapScore0(int posIn0, int posIn1)
        {
            // A Polymer1 symbol equal to DegNucEnc.NSymbols contributes nothing.
            if (polymer1.Seq[posIn1] == DegNucEnc.NSymbols) return 0;

            // Uses the global mutationCost rather than a per-site term.
            return LogPrior1 + openGapScore + mutationCost;
        }

        public override double OpenGapScore1(int posIn0, int posIn1)
        {
            if (polymer0.Seq[posIn0] == DegNucEnc.NSymbols) return 0;

            // Polymer0-side counterpart, with logPrior0.
            return logPrior0 + openGapScore + mutationCost;
        }

        public override double ContinueGapScore0(int posIn0, int posIn1)
        {
            if (polymer1.Seq[posIn1] == DegNucEnc.NSymbols) return 0;

            // The continue-gap log plus the Polymer1 prior.
            return continueGapScore + logPrior1;
        }

        public override double ContinueGapScore1(int posIn0, int posIn1)
        {
            if (polymer0.Seq[posIn0] == DegNucEnc.NSymbols) return 0;

            // The continue-gap log plus the Polymer0 prior, or 0 for the DegNucEnc.NSymbols code.
            return continueGapScore + logPrior0;
        }

        public override Polymer<DegNucEnc, byte> Polymer0
        {
            get
            {
                return polymer0;
            }
            set
            {
                polymer0 = value;
                // Rebuilt with logPrior0 only when missing or of a different length. This setter
                // refreshes nothing else.
                if (unmatchedScoreArray0 == null || polymer0.Seq.Length != unmatchedScoreArray0.Length)
                {
                    unmatchedScoreArray0 = new double[polymer0.Seq.Length];
                    for (int i = 0; i < polymer0.Seq.Length; i++)
                    {
                        unmatchedScoreArray0[i] = logPrior0;
                    }
                }
            }
        }

        public override Polymer<DegNucEnc, byte> Polymer1
        {
            get
            {
                return polymer1;
            }
            set
            {
                polymer1 = value;
                // Keeps an existing array of matching length; otherwise refills it with logPrior1.
                if (unmatchedScoreArray1 == null || unmatchedScoreArray1.Length != polymer1.Seq.Length)
                {
                    unmatchedScoreArray1 = new double[polymer1.Seq.Length];
                    for (int i = 0; i < unmatchedScoreArray1.Length; i++)
                    {
                        unmatchedScoreArray1[i] = logPrior1;
                    }
                }

                // A fresh indel array for ComputeIndelBaseProbability(1).
                indelBaseProbability1 = new double[polymer1.Seq.Length];
                ComputeIndelBaseProbability(1);
            }
        }

        public override MonomerEvolutionModel Model
        {
            get { return model;}
            set
            {
                // Reassigning the same instance skips the recomputation below.
                if (model != value)
                {
                    model = value;
                    time = model.Time;
                    mutationProbability = 1.0 - model.TransitionProbability(0, 0);
                    mutationCost = Math.Log(mutationProbability);
                    // Rebuilds the 17x17 table with the new model's transition probabilities.
                    computeLogProbability();
                }
            }
        }
        
        public override double Time
        {
            get { return time; }
            set
            {
                // Nothing is recomputed when the time is unchanged.
                if (time != value)
                {
                    time = value;
                    if (model != null)
                    {
                        // Sets the time on the shared model before the model is queried for P(0,0)
                        // and the table.
                        model.Time = time;
                        mutationProbability = 1.0 - model.TransitionProbability(0, 0);
                        mutationCost = Math.Log(mutationProbability);
                        // The table depends on the model's time, so it is rebuilt after the time
                        // changes.
                        computeLogProbability();
                    }
                }
            }
        }

        public override void ComputeIndelBaseProbability(int sequenceNumber)
        {

        }

    }
    #endregion

    #region Abstract LikelihoodKernel
    /// <summary>
    /// An abstract kernel used for aligning PMFEncPolymers with DegNucEncPolymers
    /// </summary>
    /// <typeparam name="U2">Encoder type for the DegNucEncPolymer.</typeparam>
    /// <typeparam name="T2">Monomer type for the DegNucEncPolymer.</typeparam>
    public abstract class LikelihoodKernel<U2, T2> : AlignmentKernel<PMFEnc, double[], U2, T2>
		where U2 : MonomerEncoder<T2>, new()
    {
        public abstract double[] NScoreArray();

        protected LikelihoodKernel(double openGapProbab, double continueGapProb) : base(openGapProbab, continueGapProb) { }
    }
    #endregion

    #region LikelihoodDegNucKernel
    /// <summary>
    /// The kernel used for aligning PMFEncPolymers( PMFEnc ) with DegNucEncPolymers ( nt,x,r,y,m,k,s,w,b,h,v,d,n ).
    /// </summary>
    public class LikelihoodDegNucKernel : LikelihoodKernel<DegNucEnc, byte>
    {
        /// <summary> loglikelihood[0...n][ 0...16 ] is the log-likelihood of the base  0..NTYPES - 1 in the nth PMFEnc of PMFEncPolymer </summary>
        double[][] loglikelihood;

        /// <summary> likelihood[0...n][0..NTYPES - 1] is the exp of log-likelihood of the base NT...N in the nth PMFEnc of PMFEncPolymer </summary>
        double[][] likelihood;

        /// <summary>
        /// Expands reference symbol codes into base PMFs while the log-likelihood table is built.
        /// </summary>
        DegNucEnc dne = new DegNucEnc();

        /// <summary>
        /// No evolution model is attached; the mutation probability is given directly, and its log
        /// becomes mutationCost.
        /// </summary>
        public LikelihoodDegNucKernel(double openGapProb, double continueGapProb, double mutationProbability) : base(openGapProb, continueGapProb)
        {
            this.mutationProbability = mutationProbability;
            this.mutationCost = Math.Log(mutationProbability);
        }

        /// <summary>
        /// Assigns the fields directly, so only the log-likelihood table is built here.
        /// unmatchedScoreArray0 and the indel arrays wait for the property setters.
        /// </summary>
        public LikelihoodDegNucKernel(double openGapProb, double continueGapProb, double mutationProbability, Polymer<PMFEnc, double[]> query, Polymer<DegNucEnc, byte> reference) : base(openGapProb, continueGapProb)
        {
            this.mutationProbability = mutationProbability;
            this.mutationCost = Math.Log(mutationProbability);
            this.polymer0 = query;
            this.polymer1 = reference;
            makeLogLikelihood();
        }

        /// <summary>
        /// Compute loglikelihood[0..][0..NTYPES - 1] with PMFEncPolymer.
        /// </summary>
        private void makeLogLikelihood()
        {
            // Overwritten by each ToPMF call below; only the reference is replaced.
            double[] pmf = new double[5];

            loglikelihood = new double[polymer0.Seq.Length][];
            for (int i = 0; i < polymer0.Seq.Length; i++)
            {
                loglikelihood[i] = new double[17];
                // Fills codes 0 to NSymbols - 1. The slot at NSymbols is set separately after the
                // loop.
                for (byte j = 0; j < DegNucEnc.NSymbols; j++)
                {
                    pmf = dne.ToPMF(j);

                    double sum = 0;
                    // The overlap of the symbol's PMF with the query PMF over five components.
                    // Each query PMF must therefore hold at least five entries.
                    for (int k = 0; k < 5; k++)
                    {
                        sum += pmf[k] * polymer0.Seq[i][k];
                    }

                    double deletion = 0;
                    // The symbol's base mass times the query's fifth component. This is scaled by
                    // mutationProbability times openGapProbability to add a deletion path.
                    for (int k = 0; k < 4; k++)
                    {
                        deletion += pmf[k] * polymer0.Seq[i][4];
                    }
                    deletion *= mutationProbability * openGapProbability;

                    // Example: with a query of {0.7, 0.1, 0.1, 0, 0.1}, a PMF from ToPMF of {1, 0,
                    // 0, 0, 0}, mutationProbability 0.1 and openGapProbability 0.05, sum = 0.7,
                    // deletion = 1 × 0.1 × 0.005 = 0.0005, and the entry is log 0.7005.
                    loglikelihood[i][j] = Math.Log(sum + deletion);
                }

                // The slot at code NSymbols holds the log of the query's fifth component alone,
                // with no base overlap.
                loglikelihood[i][DegNucEnc.NSymbols] = Math.Log(polymer0.Seq[i][4]);
            }
        }

        /// <summary>
        /// Compute the alignment score of polymer0[posInPolymer0], which is a pmf, and polymer1[posInPolymer1], which is an single nucleotide.
        /// </summary>
        /// <param name="posInQuery"> Position in Polymer0 </param>
        /// <param name="posInReference"> Position in Polymer1  </param>
        /// <returns></returns>
        public override double ComparisonScore(int posInQuery, int posInReference)
        {
            // A table lookup keyed by query position and reference code. It is valid only after
            // makeLogLikelihood has run for the current Polymer0.
            return loglikelihood[posInQuery][polymer1.Seq[posInReference]];
        }

        /// <summary>
        /// For each nt in polymer0, we compute its unmatchScore from loglikelihood[i][15] and logPrior1.
        /// </summary>
        private void computeUnmatchedScoreArray0()
        {
            // Rebuilt on every Polymer0 assignment. This kernel ignores any earlier array.
            unmatchedScoreArray0 = new double[polymer0.Seq.Length];
            for (int i = 0; i < unmatchedScoreArray0.Length; i++)
            {
                // Reads column 15 of the log-likelihood row for position i and adds logPrior1.
                unmatchedScoreArray0[i] = this.loglikelihood[i][15] + this.logPrior1;
            }
        }

        public override double[] NScoreArray()
        {

            // Each entry is log of the query's total base mass plus logPrior0. For example, a mass
            // of 0.9 gives -0.105 + -1.386 ≈ -1.491.
            double[] prob = new double[polymer0.Seq.Length];
            double[] chosenNPMF = new double[]{0.25, 0.25, 0.25, 0.25, 0};
            for (int i = 0; i < polymer0.Seq.Length; i++)
            {
                double temp = 0.0;
                temp = 0.0;
                for (int j = 0; j < 4; j++)
                {
                    temp += this.polymer0.Seq[i][j];
                }
                prob[i] = Math.Log(temp) + this.logPrior0;
            }

            // The per-position values are passed through TBKMath.Utilities.Cumulate, and its
            // result is what the caller receives.
            prob = TBKMath.Utilities.Cumulate(prob);

            return prob;
        }

        public override double NScore(int qPosition)
        {
            // Rejects positions outside the query with IndexOutOfRangeException before indexing.
            if (qPosition >= polymer0.Seq.Length | qPosition < 0) throw new IndexOutOfRangeException();

            double pReal = 0.0;
            pReal = 0.0;
            for (int j = 0; j < 4; j++)
            {
                pReal += this.polymer0.Seq[qPosition][j];
            }
            // Log of the first four PMF components plus logPrior0. A column with all its mass in
            // the fifth component gives negative infinity.
            return Math.Log(pReal) + this.logPrior0;
        }

        /// <summary>
        /// Seq the PMFEncPolymer being aligned to a new polymer0, we need make the loglikelihood[][] again.
        /// </summary>
        public override Polymer<PMFEnc, double[]> Polymer0
        {
            get
            {
                return polymer0;
            }
            set
            {
                // The order matters: the log-likelihood table must exist before
                // computeUnmatchedScoreArray0 reads column 15 of it.
                polymer0 = value;
                this.makeLogLikelihood();
                this.computeUnmatchedScoreArray0();
                indelBaseProbability0 = new double[polymer0.Seq.Length];
                ComputeIndelBaseProbability(0);
            }
        }

        public override Polymer<DegNucEnc, byte> Polymer1
        {
            get
            {
                return polymer1;
            }
            set
            {
                polymer1 = value;
                // The same reuse rule as the nucleotide kernels: a matching-length array keeps its
                // values.
                if (unmatchedScoreArray1 == null || unmatchedScoreArray1.Length != polymer1.Seq.Length)
                {
                    unmatchedScoreArray1 = new double[polymer1.Seq.Length];
                    for (int i = 0; i < unmatchedScoreArray1.Length; i++)
                    {
                        unmatchedScoreArray1[i] = logPrior1;
                    }
                }

                indelBaseProbability1 = new double[polymer1.Seq.Length];
                ComputeIndelBaseProbability(1);
            }
        }

        public override double OpenGapScore0(int posIn0, int posIn1)
        {
            // A reference symbol equal to DegNucEnc.NSymbols contributes nothing.
            if (polymer1.Seq[posIn1] == DegNucEnc.NSymbols) return 0;

            // Reference-side gap open: prior, open-gap log and the fixed mutationCost.
            return LogPrior1 + openGapScore + mutationCost;
        }

        public override double OpenGapScore1(int posIn0, int posIn1)
        {
            // The query column's base mass, used to weigh the gap against the fifth component.
            double nSum = 0;
            for (int i = 0; i < 4; i++)
            {
                nSum += polymer0.Seq[posIn0][i];
            }
            // Depends only on the query column. For example, a fifth component of 0.1, base mass
            // 0.9, openGapProbability 0.05 and mutationProbability 0.2 give log(0.1 + 0.009) ≈
            // -2.216.
            return Math.Log(polymer0.Seq[posIn0][4] + nSum * openGapProbability * mutationProbability);
        }

        public override double ContinueGapScore0(int posIn0, int posIn1)
        {
            if (polymer1.Seq[posIn1] == DegNucEnc.NSymbols) return 0;

            // Reference-side extension: prior plus continue-gap log, or 0 for the
            // DegNucEnc.NSymbols code.
            return LogPrior1 + continueGapScore;
        }

        public override double ContinueGapScore1(int posIn0, int posIn1)
        {
            double nSum = 0;
            for (int i = 0; i < 4; i++)
            {
                nSum += polymer0.Seq[posIn0][i];
            }
            // For example, a fifth component of 0.1, base mass 0.9 and continueGapProbability 0.4
            // give log(0.1 + 0.09) ≈ -1.661.
            return Math.Log(polymer0.Seq[posIn0][4] + nSum * continueGapProbability / 4);
        }

        public override void ComputeIndelBaseProbability(int sequenceNumber)
        {

        }

        public double MutationProbability
        {
            // Read on every OpenGapScore1 call, so changes reach that method at once.
            get { return mutationProbability; }
            // The log-likelihood table uses the value held when makeLogLikelihood last ran, so set
            // this before assigning Polymer0.
            set { mutationProbability = value; }
        }

    }
    #endregion

    #region LikelihoodPureNucKernel
    /// <summary>
    /// The kernel used for aligning PMFEncPolymers( PMFEnc ) with PureNucEncPolymers.
    /// </summary>
    public class LikelihoodPureNucKernel : LikelihoodKernel<PureNucEnc, byte>
    {
        /// <summary> loglikelihood[0...n][ 0...5 ] is the log-likelihood of the base  0..NTYPES - 1 in the nth PMFEnc of PMFEncPolymer </summary>
        double[][] loglikelihood;

        /// <summary>
        /// Expands reference codes 0 to 4 into PMFs when the table is built.
        /// </summary>
        PureNucEnc pne = new PureNucEnc();

        /// <summary>
        /// The mutation probability is given directly; no model is attached.
        /// </summary>
        public LikelihoodPureNucKernel(double openGapProb, double continueGapProb, double mutationProbability) : base(openGapProb, continueGapProb)
        {
            this.mutationProbability = mutationProbability;
            this.mutationCost = Math.Log(mutationProbability);
        }

        /// <summary>
        /// Fields are set directly, so only the log-likelihood table is built. unmatchedScoreArray0
        /// waits for the Polymer0 setter.
        /// </summary>
        public LikelihoodPureNucKernel(double openGapProb, double continueGapProb, double mutationProbability, Polymer<PMFEnc, double[]> query, Polymer<PureNucEnc, byte> reference) : base(openGapProb, continueGapProb)
        {
            this.mutationProbability = mutationProbability;
            this.mutationCost = Math.Log(mutationProbability);
            this.polymer0 = query;
            this.polymer1 = reference;
            makeLogLikelihood();
        }

        /// <summary>
        /// Compute loglikelihood[0..][0..NTYPES - 1] with PMFEncPolymer.
        /// </summary>
        private void makeLogLikelihood()
        {
            double[] pmf = new double[5];

            loglikelihood = new double[polymer0.Seq.Length][];
            for (int i = 0; i < polymer0.Seq.Length; i++)
            {
                loglikelihood[i] = new double[6];
                // Covers reference codes 0 to 4; slot 5 is filled after the loop.
                for (byte j = 0; j < 5; j++)
                {
                    pmf = pne.ToPMF(j);

                    double sum = 0;
                    for (int k = 0; k < 5; k++)
                    {
                        // Query components that are zero or negative are skipped, so only positive
                        // query mass counts. If none overlap, sum stays 0 and the entry is
                        // negative infinity.
                        if (polymer0.Seq[i][k] > 0)
                        {
                            sum += pmf[k] * polymer0.Seq[i][k];
                        }
                    }
                    // No deletion term here, unlike LikelihoodDegNucKernel: the entry is just the
                    // log of the PMF overlap.
                    loglikelihood[i][j] = Math.Log(sum);
                }
                // Slot 5 is the log of the query's fifth component.
                loglikelihood[i][5] = Math.Log(polymer0.Seq[i][4]);
            }
        }

        /// <summary>
        /// Compute the alignment score of polymer0[posInPolymer0], which is a pmf, and polymer1[posInPolymer1], which is an single nucleotide.
        /// </summary>
        /// <param name="posInQuery"> Position in Polymer0 </param>
        /// <param name="posInReference"> Position in Polymer1  </param>
        /// <returns></returns>
        public override double ComparisonScore(int posInQuery, int posInReference)
        {
            // Reference codes must be 0 to 5 to index a row.
            return loglikelihood[posInQuery][polymer1.Seq[posInReference]];
        }

        /// <summary>
        /// For each nt in polymer0, we compute its unmatchScore from the log-likelihood of a base
        /// drawn evenly from the four, log(base mass / 4), and logPrior1.
        /// </summary>
        private void computeUnmatchedScoreArray0()
        {
            unmatchedScoreArray0 = new double[polymer0.Seq.Length];
            for (int i = 0; i < unmatchedScoreArray0.Length; i++)
            {
                // For example, a base mass of 0.8 gives log 0.2 ≈ -1.609, plus logPrior1.
                unmatchedScoreArray0[i] = Math.Log((polymer0.Seq[i][0] + polymer0.Seq[i][1] + polymer0.Seq[i][2] + polymer0.Seq[i][3]) / 4) + this.logPrior1;
            }
        }

        public override double[] NScoreArray()
        {
            // A fixed log(1/4) is used here instead of logPrior0, so changes to LogPrior0 do not
            // affect this array.
            double logprior = -Math.Log(4);
            double[] prob = new double[polymer0.Seq.Length];
            double[] chosenNPMF = new double[] { 0.25, 0.25, 0.25, 0.25, 0 };
            for (int i = 0; i < polymer0.Seq.Length; i++)
            {
                double temp = 0.0;
                temp = 0.0;
                for (int j = 0; j < 4; j++)
                {
                    temp += this.polymer0.Seq[i][j];
                }
                // Log of the column's base mass plus the flat prior. A column whose mass is all in
                // the fifth component gives negative infinity.
                prob[i] = Math.Log(temp) + logprior;
            }

            // The result of TBKMath.Utilities.Cumulate on the per-position values is returned.
            prob = TBKMath.Utilities.Cumulate(prob);

            return prob;
        }

        /// <summary>
        /// Seq the PMFEncPolymer being aligned to a new polymer0, we need make the loglikelihood[][] again.
        /// </summary>
        public override Polymer<PMFEnc, double[]> Polymer0
        {
            get
            {
                return polymer0;
            }
            set
            {
                polymer0 = value;
                // The table is built first, then the unmatched scores, which read the query PMFs
                // directly.
                this.makeLogLikelihood();
                this.computeUnmatchedScoreArray0();
                indelBaseProbability0 = new double[polymer0.Seq.Length];
                ComputeIndelBaseProbability(0);
            }
        }

        public override Polymer<PureNucEnc, byte> Polymer1
        {
            get
            {
                return polymer1;
            }
            set
            {
                polymer1 = value;
                // A matching-length array is kept; otherwise it is refilled with logPrior1.
                if (unmatchedScoreArray1 == null || unmatchedScoreArray1.Length != polymer1.Seq.Length)
                {
                    unmatchedScoreArray1 = new double[polymer1.Seq.Length];
                    for (int i = 0; i < unmatchedScoreArray1.Length; i++)
                    {
                        unmatchedScoreArray1[i] = logPrior1;
                    }
                }
                indelBaseProbability1 = new double[polymer1.Seq.Length];
                ComputeIndelBaseProbability(1);
            }
        }

        public override double OpenGapScore0(int posIn0, int posIn1)
        {
            // Reference code 4 contributes nothing.
            if (polymer1.Seq[posIn1] == 4) return 0;

            // Prior, open-gap log and the fixed mutationCost from the constructor.
            return LogPrior1 + openGapScore + mutationCost;
        }

        public override double OpenGapScore1(int posIn0, int posIn1)
        {
            double nSum = 0;
            for (int i = 0; i < 4; i++)
            {
                nSum += polymer0.Seq[posIn0][i];
            }
            // log(q[4] + base mass × openGapProbability × mutationProbability), taken from the
            // query column alone.
            return Math.Log(polymer0.Seq[posIn0][4] + nSum * openGapProbability * mutationProbability);
        }

        public override double ContinueGapScore0(int posIn0, int posIn1)
        {
            // Reference code 4 contributes nothing.
            if (polymer1.Seq[posIn1] == 4) return 0;

            // Reference-side extension: prior plus the continue-gap log.
            return LogPrior1 + continueGapScore;
        }

        public override double ContinueGapScore1(int posIn0, int posIn1)
        {
            double nSum = 0;
            for (int i = 0; i < 4; i++)
            {
                nSum += polymer0.Seq[posIn0][i];
            }

            // The base mass is spread over four bases at the continue-gap probability. For
            // example, 0.05 + 0.95 × 0.5 / 4 ≈ 0.169, whose log is about -1.777.
            return Math.Log(polymer0.Seq[posIn0][4] + nSum * continueGapProbability / 4);
        }

        public override void ComputeIndelBaseProbability(int sequenceNumber)
        {

        }
    }
    #endregion
}
