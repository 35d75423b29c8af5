/*
 * Runs recombination analysis over one batch of nucleotide polymers as a Worker. Each call to Task
 * builds its own alignment kernel and analyzer. For every polymer it finds the recombination
 * intermediate, estimates the mutation rate from the best V match, rescores and collects
 * probabilities from the summarizer. A step event is raised after each polymer, and the results
 * plus an error log are raised after the batch, tagged with the packet's integer ID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using CalriVan;
using ARALib;
using TBKMath;
using RallaRio;
using System.Threading.Tasks;

namespace Cloanalyst {
    public class rmWorker : Worker<Polymer<DegNucEnc,byte>,ScoreManager2<RecombinationParameters>>
    {
        private GapProbabilities gapProbabilities;

        private double initialMutationFrequency = 0.30;
        /// <summary>
        /// Floor for the estimated mutation frequency, so a perfect V match still gives a positive
        /// kernel time of about 0.001 instead of 0.
        /// </summary>
        private double minMutationFrequency = 0.001;

        private double threshold;

        private int maxLength;
        private int maxCount;
        public bool Rescore = false;


        private Stopwatch timer;

        private bool writeAlignments;

        private RecombinationAnalysisSummarizer rasr;
        private GeneSegmentLibrary<DegNucEnc, byte> geneSegmentLibrary;

        /// <summary>
        /// theta is used both by the analyzer and when the summarizer turns scores into
        /// probabilities.
        /// </summary>
        public rmWorker(GeneSegmentLibrary<DegNucEnc, byte> ggl, GapProbabilities gp, double initialMutationFrequency, double theta, int maxL, int _maxCount, bool _writeAlignments)
        {
            this.initialMutationFrequency = initialMutationFrequency;
            geneSegmentLibrary = ggl;
            gapProbabilities = gp;
            threshold = theta;
            maxLength = maxL;
            maxCount = _maxCount;
            writeAlignments = _writeAlignments;
            rasr = new RecombinationAnalysisSummarizer();
            timer = new Stopwatch();
        }


        /// <summary>
        /// This is where all of the work gets done.
        /// </summary>
        /// <param name="packet"></param>
        public override void Task(object packet)
        {
            DegNucLocKernel kernel = new DegNucLocKernel(gapProbabilities.OpenInsertionProbability, gapProbabilities.ContinueInsertionProbability, new KimuraEvolutionModel(initialMutationFrequency, new double[] { 2.0 }), null);
            DegNucPair pair = new DegNucPair();

            RecombinationAnalyzer<DegNucEnc, byte, DegNucEnc, byte> rma = new RecombinationAnalyzer<DegNucEnc, byte, DegNucEnc, byte>(maxLength, geneSegmentLibrary, threshold, kernel);

            List<ScoreManager2<RecombinationParameters>> results = new List<ScoreManager2<RecombinationParameters>>();
            List<string> errorLog = new List<string>();

            // The packet must be a Tuple holding the polymers and an integer ID; any other type
            // throws InvalidCastException before any work starts.
            Tuple<IEnumerable<Polymer<DegNucEnc, byte>>, int> inputParameters = (Tuple<IEnumerable<Polymer<DegNucEnc, byte>>, int>)packet;
            IEnumerable<Polymer<DegNucEnc, byte>> pList = inputParameters.Item1;
            StepCompletedEventArgs stepArgs = new StepCompletedEventArgs( inputParameters.Item2 );

            foreach (Polymer<DegNucEnc, byte> p in pList)
            {
                // Set up timer
                timer.Reset();
                timer.Start();
                try
                {
                    RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte> ri = rma.ProcessVDJ( p );

                    kernel.Polymer0 = p;

                    // Read after Polymer0 is assigned, so this cumulated array belongs to the
                    // current polymer; it is handed to the summarizer with the rescored
                    // intermediate.
                    double[] unmatchedScoreArray0 = TBKMath.Utilities.Cumulate(kernel.UnmatchedScoreArray0);

                    double mutationFrequency = Math.Max(minMutationFrequency, MutationFinder<DegNucEnc, byte, DegNucEnc, byte>.MutationFrequency(pair, ri.VScores.TopItem, 0, 0));
                    // Converts the mismatch fraction p into a distance with d = -0.75 ln(1 -
                    // 4p/3). For p = 0.30 this is 1 - 0.4 = 0.6, giving d ≈ 0.383; for the floor p
                    // = 0.001, d ≈ 0.0010. At p ≥ 0.75 the log argument is zero or negative,
                    // giving infinity or NaN.
                    kernel.Time = -0.75 * Math.Log(1 - 4.0 / 3.0 * mutationFrequency);
                                       
                    // Rescoring uses the kernel with this polymer's Polymer0 and Time, so it has
                    // to come after both assignments above.
                    ri.Rescore(kernel);

                    results.Add(rasr.GetProbabilities(ri, threshold, unmatchedScoreArray0));
                }
                catch (Exception e)
                {
                    // A failing polymer is logged with its UID, message and stack trace and adds
                    // no result, so results can be shorter than the batch while the loop
                    // continues.
                    errorLog.Add(string.Format("{0}\t{1}\t{2}", p.UID, e.Message, e.StackTrace));
                }

                // Reset kernel timer for next polymer ...
                kernel.Time = initialMutationFrequency;

                // Raised once per polymer, whether or not it failed; both events are invoked
                // without a null check, so handlers must be attached before Task runs.
                OnStepCompleted( this, stepArgs );
            }

            WorkCompletedEventArgs<ScoreManager2<RecombinationParameters>> r = new WorkCompletedEventArgs<ScoreManager2<RecombinationParameters>>( results, errorLog, stepArgs.ID );

            OnWorkCompleted( this, r );
        }

        public override event WorkCompletedEventHandler<ScoreManager2<RecombinationParameters>> OnWorkCompleted;

        public override event StepCompletedEventHandler OnStepCompleted;
    }
}
