/*
 * Turns a batch of sequences into Singlet results, with a failure message for each sequence that
 * does not yield a usable Singlet. The constructor stores the gene library, recombination model,
 * replicator, gap probabilities and limits. Each Task call builds its own mutation model, kernels
 * and founder inferrer from those settings, then handles the batch's sequences one by one. It
 * raises a step event after every sequence and a single completion event at the end carrying the
 * batch ID.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ARALib;
using CalriVan;
using MathNet.Numerics.Statistics;
using RallaRio;
using MathNet.Numerics.LinearAlgebra.Complex;
namespace Cloanalyst
{
    public class SingletWorker : Worker<Polymer<DegNucEnc, byte>, Singlet>
    {
        public override event WorkCompletedEventHandler<Singlet> OnWorkCompleted;

        public override event StepCompletedEventHandler OnStepCompleted;

        #region -- Local Variables --

        /// <summary>
        /// Timer
        /// </summary>
        private Stopwatch timer = new Stopwatch();

        private ARALib.RecombinationModel recombinationModel = null;

        private GeneReplicator replicator = null;
            
        private GapProbabilities gapProbabilities = null;

        /// <summary>
        /// Holds the constructor's initialMutationFrequency. It is used as the kernel time and the
        /// inferrer's default time.
        /// </summary>
        private double initialMutationTime = 0;
        /// <summary>
        /// The gene segment library. Should be uniform and of type DegNucEnc.
        /// </summary>
        private GeneSegmentLibrary<DegNucEnc, byte> geneSegmentLibrary;

        /// <summary>
        /// Passed on to the founder inferrer as MaxCount in Task.
        /// </summary>
        private int maxCount;
        private double scoreCutoff;

        #endregion

        #region -- Constructor --
        /// <summary>
        /// Construct a worker for creating singletons from sequences.
        /// </summary>
        /// <param name="ggl">The gene library</param>
        /// <param name="rm">The recombination model. It is factorized here if it has not been already.</param>
        public SingletWorker(ARALib.GeneSegmentLibrary<DegNucEnc, byte> ggl, ARALib.RecombinationModel rm,GeneReplicator replicator,
            GapProbabilities gp, double initialMutationFrequency, int _maxCount, double _scoreCutoff) 
        {
            geneSegmentLibrary = ggl;
            recombinationModel = rm;
            // Factorizes only when VPMF is still null, so a model that is already factorized is
            // not redone. Factorizing changes the shared model object in place.
            if (recombinationModel.VPMF == null)
                RecombinationModel.Factorize(recombinationModel);
            this.replicator = replicator;
            this.gapProbabilities = gp;
            this.initialMutationTime = initialMutationFrequency;
            this.maxCount = _maxCount;
            timer = new Stopwatch();
            this.scoreCutoff = _scoreCutoff;
        }
        #endregion

        #region -- Inherited Methods --
        /// <summary>
        /// Create a collection of Singlet objects from sequences
        /// </summary>
        /// <param name="packet">The sequences. Expects a Tuple of IEnumerable of Polymer and int,
        /// where Item2 is the batch ID variable</param>
        public override void Task(object packet) 
        {
            // The model, kernel and inferrer are created fresh on each Task call, so batches do
            // not share a kernel whose Time is changed.
            var mutationModel = new KimuraEvolutionModel(initialMutationTime, new double[] { 2 });
            var kernel = new DegNucKernel(gapProbabilities.OpenInsertionProbability, gapProbabilities.ContinueInsertionProbability, mutationModel);
            var founderInferrer = new FounderInferrer(geneSegmentLibrary, kernel,
                new LikelihoodDegNucKernel(gapProbabilities.OpenInsertionProbability, gapProbabilities.ContinueInsertionProbability, initialMutationTime), 
                recombinationModel);
            founderInferrer.ScoreCutoff = this.scoreCutoff;
            founderInferrer.MaxCount = maxCount;
            founderInferrer.DefaultTime = initialMutationTime;
            founderInferrer.Replicator = replicator;
            founderInferrer.UseLocalMutabilityModel = true;
            var singles = new List<Singlet>();
            var error = new List<string>();

            // The cast throws InvalidCastException unless the packet is exactly this tuple type.
            // Item2 is the batch ID.
            var tuple = (Tuple<IEnumerable<Polymer<DegNucEnc, byte>>, int>)packet;
            IEnumerable<Polymer<DegNucEnc, byte>> polys = tuple.Item1;
            StepCompletedEventArgs sceargs = new StepCompletedEventArgs(tuple.Item2);
            foreach (var poly in polys)
            {
                // Both times are set back before each sequence, so a change made while handling
                // the previous sequence does not carry over.
                founderInferrer.DefaultTime = initialMutationTime;
                kernel.Time = initialMutationTime;
                try
                {
                    var sng = founderInferrer.CreateSinglet(poly);
                    // A NaN in either score makes the sum NaN. A +∞ plus a −∞ also gives NaN and
                    // lands here, not in the infinity branch. For example, MDLH = +∞ with MDLL = 5
                    // sums to +∞ and is caught next.
                    if (sng == null || Double.IsNaN(sng.MDLH + sng.MDLL))
                    {
                        error.Add("Singleton: " + poly.UID + "Singleton failed");
                    }
                    else if (Double.IsPositiveInfinity(sng.MDLH + sng.MDLL))
                    {
                        error.Add("Singleton: " + poly.UID + ": Infinite MD");
                    }
                    else
                    {
                        singles.Add(sng);
                    }
                }
                catch (Exception e)
                {
                    // A failing sequence is caught here, so the rest of the batch still runs. The
                    // record is tab-separated: UID, message, stack trace.
                    error.Add(poly.UID + "\t" + e.Message + "\t" + e.StackTrace);
                }
                // Raised once per sequence, whether it succeeded, failed or threw.
                OnStepCompleted(this, sceargs);
            }

            // Successful singlets and all error strings are returned together under the batch ID.
            WorkCompletedEventArgs<Singlet> sargs = new WorkCompletedEventArgs<Singlet>(singles, error, sceargs.ID);
            OnWorkCompleted(this, sargs);
        }
        #endregion
    }
}
