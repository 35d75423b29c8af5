using ARALib;
using CalriVan;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using RallaRio;
using TBKMath;

namespace Cloanalyst
{
    /// <summary>
    /// Worker that performs vdj analysis
    /// </summary>
    public class vdjWorker : Worker<Polymer<DegNucEnc, byte>, Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>>
    {
        /// <summary>
        /// Lower bound on the measured mutation frequency, used to keep the rescoring time above
        /// zero.
        /// </summary>
        private double minMutationFrequency = 0.001;
        private double initialMutationFrequency = 0.3;

        /// <summary>
        /// Polymer gap probabilities
        /// </summary>
        private GapProbabilities gapProbabilities;

        /// <summary>
        /// Threshold used for recombination analysis
        /// </summary>
        private double threshold;
        /// <summary>
        /// Maximum allowed size for an SHM term.
        /// </summary>
        private int maxLength;

        /// <summary>
        /// Maximum for likelihood count (for error and codon likelihoods)
        /// </summary>
        private int maxCount;

        /// <summary>
        /// Denotes whether the likelihood anlaysis is to be rescored
        /// </summary>
        public bool Rescore;

        /// <summary>
        /// Used for profiling
        /// </summary>
        private Stopwatch timer;

        /// <summary>
        /// Denotes whether alignments are to be written out
        /// </summary>
        private bool writeAlignments;

        /// <summary>
        /// Used for locking to synchronize processing
        /// </summary>
        public static object LockObject = new object();

        /// <summary>
        /// Local has a local instance of a recombination analysis summarizer
        /// </summary>
        private RecombinationAnalysisSummarizer rasr;

        /// <summary>
        /// A gene segment library that can be passed in to the constructor so that it can be used for immunoglobulin or T cell receptor analysis.
        /// </summary>
        private GeneSegmentLibrary<DegNucEnc, byte> geneSegmentLibrary;

        public override event WorkCompletedEventHandler<Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>> OnWorkCompleted;

        public override event StepCompletedEventHandler OnStepCompleted;

        /// <summary>
        /// Creates an immunoglobulin vdjWorker
        /// </summary>
        /// <param name="gp">Parameters for gap insertion</param>
        /// <param name="theta">bivariate threshold for recombination analysis</param>
        /// <param name="maxL">Maximum length for an SHM term</param>
        /// <param name="_writeAlignments">Denotes whether alignments are to be written out</param>
        public vdjWorker(GeneSegmentLibrary<DegNucEnc, byte> ggl, GapProbabilities gp, double initialMutationFrequency, double theta,
            int maxL, int _maxCount, bool _writeAlignments)
        {
            this.initialMutationFrequency = initialMutationFrequency;
            this.geneSegmentLibrary = ggl;
            this.gapProbabilities = gp;
            this.threshold = theta;
            this.maxLength = maxL;
            this.maxCount = _maxCount;
            this.writeAlignments = _writeAlignments;
            this.rasr = new RecombinationAnalysisSummarizer();
            this.timer = new Stopwatch();
        }

        /// <summary>
        /// Performs vdj analysis on an instance of a Tuple that contains as Tuple&lt;IEnumerable&lt;Polymer&lt;DegNucEnc,byte>>,int>. 
        /// The former item contains the objects to be processed and the latter argument is the work step
        /// </summary>
        /// <param name="packet">Tuple&lt;IEnumerable&lt;Polymer&lt;DegNucEnc,byte>>,int> that contains the objects to be processed and the work step</param>
        public override void Task(object packet)
        {
            // The kernel and analyzer are created anew for each packet, so one call to Task does
            // not share the mutable Time or Polymer0 with another call.
            var kernel = new DegNucKernel(gapProbabilities.OpenInsertionProbability, gapProbabilities.ContinueInsertionProbability,
                        new KimuraEvolutionModel(initialMutationFrequency, new double[] { 2 }));
            DegNucPair pair = new DegNucPair();
            var analyzer = new RecombinationAnalyzer<DegNucEnc, byte, DegNucEnc, byte>(maxLength, geneSegmentLibrary, threshold, kernel);
            var tupleList = new List<Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>>();
            var errorList = new List<string>();
            // The packet must be a Tuple of sequences and an int work step, otherwise this cast
            // throws before any sequence is processed.
            var mypack = (Tuple<IEnumerable<Polymer<DegNucEnc, byte>>, int>)packet;
            IEnumerable<Polymer<DegNucEnc, byte>> polymers = mypack.Item1;
            int workID = mypack.Item2;
            StepCompletedEventArgs stepArgs = new StepCompletedEventArgs(workID);
            foreach (Polymer<DegNucEnc, byte> polymerToProcess in polymers)
            {
                timer.Reset();
                timer.Start();
                try
                {
                    RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte> ri = analyzer.ProcessVDJ(polymerToProcess);
                    if (ri.VScores != null)
                    {
                        // UnmatchedScoreArray0 is read straight after this assignment, so the
                        // kernel must hold the current sequence before the cumulative unmatched
                        // scores are built.
                        kernel.Polymer0 = polymerToProcess;
                        double[] unmatchedScoreArray0 = TBKMath.Utilities.Cumulate(kernel.UnmatchedScoreArray0);

                        RecombinationAnalysisSummary summary;
                        if (Rescore)
                        {
                            // The mutation frequency is measured against the best-scoring V
                            // segment, so Rescore only runs when VScores is present.
                            var mutationFrequency = Math.Max(minMutationFrequency,
                                MutationFinder<DegNucEnc, byte, DegNucEnc, byte>.MutationFrequency(pair, ri.VScores.TopItem, 0, 0));
                            // Jukes-Cantor style distance from the observed mismatch frequency p:
                            // t = -3/4 ln(1 - 4p/3). For example, p = 0.3 gives t = -0.75 *
                            // ln(0.6), about 0.383. The floor of minMutationFrequency keeps t
                            // above zero when the top V match has no mutations.
                            kernel.Time = -0.75 * Math.Log(1 - mutationFrequency * 4.0 / 3.0);
                            ri.Rescore(kernel);
                        }
                        summary = rasr.GetSummary(polymerToProcess.UID, ri, threshold, unmatchedScoreArray0, false, false);
                        // MaxCount is static and shared by every summarizer, so workers built with
                        // different maxCount values overwrite each other's setting. It is assigned
                        // after GetSummary, so the first summary in a batch may be made under an
                        // earlier value.
                        RecombinationAnalysisSummarizer.MaxCount = maxCount;
                        if (writeAlignments)
                        {
                            var rAlignment = Recombinator<DegNucEnc, byte, DegNucEnc, byte>.MakeMarkedUAAlignment(summary.RecombPars, ri,
                                geneSegmentLibrary);

                            tupleList.Add(new Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>(summary, rAlignment));
                        }
                        else
                        {
                            tupleList.Add(new Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>(summary, null));
                        }
                    }
                    else
                    {
                        // With no V scores there is no unmatched score array to pass, so the
                        // summary gets null and no alignment is produced.
                        RecombinationAnalysisSummary summary = rasr.GetSummary(polymerToProcess.UID, ri, threshold, null, false, false);
                        RecombinationAnalysisSummarizer.MaxCount = maxCount;
                        tupleList.Add(new Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>(summary, null));
                    }
                    timer.Stop();
                }
                catch (Exception e)
                {
                    // A failing sequence adds nothing to tupleList. Its UID, message and stack
                    // trace go into one tab-separated error line instead, and the batch carries
                    // on.
                    errorList.Add(string.Format("{0}\t{1}\t{2}", polymerToProcess.UID, e.Message, e.StackTrace));
                }
                // Restores the kernel's Time after every sequence, including failed ones, so a
                // rescored time never carries into the next sequence. The value assigned is
                // initialMutationFrequency itself, not a time converted from it.
                kernel.Time = initialMutationFrequency;
                // Raised once per sequence, whether it succeeded or failed. The event is invoked
                // without a null check, so a handler must be attached before Task runs.
                OnStepCompleted(this, stepArgs);
            }
            var woSummary = new WorkCompletedEventArgs<Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>>(tupleList, errorList, stepArgs.ID);
            // The results and errors for the whole batch are delivered together, once all
            // sequences are done. The ID is the work step taken from the packet.
            OnWorkCompleted(this, woSummary);
        }
    }
}
