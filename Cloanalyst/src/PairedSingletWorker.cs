/*
 * Infers a paired singlet for each sequence pair in a work packet and reports the results through
 * events. Each Task call builds one shared mutation kernel and likelihood kernel, then three
 * founder inferrers, indexed to match the labels "H", "K" and "L". For each pair, Item1 goes to
 * inferrer 0 and Item2 goes to inferrer 1 or 2, chosen by the pair's CloneType. A pair that fails
 * either side is recorded as an error message and skipped. At the end, one work-completed event
 * carries the singlets, the errors and the packet's ID.
 */
using System;
using System.Collections.Generic;
using RallaRio;
using CalriVan;
using ARALib;

namespace Cloanalyst
{
    /// <summary>
    /// Each input item is a tuple of two polymers and a CloneType; each output is a Singlet that
    /// combines the two per-side singlets.
    /// </summary>
    public class PairedSingletWorker : Worker<Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>, CloneType>, Singlet>
    {
        private RecombinationModel[] recombinationModels;
        private CalriVan.GeneReplicator replicator;
        private CalriVan.GapProbabilities gapProbabilities;
        private double initialMutationTime;
        private ARALib.GeneSegmentLibrary<DegNucEnc, byte>[] geneSegmentLibraries;
        private int maxCount;
        private double scoreCutoff;

        public override event WorkCompletedEventHandler<Singlet> OnWorkCompleted;
        public override event StepCompletedEventHandler OnStepCompleted;

        public PairedSingletWorker(ARALib.GeneSegmentLibrary<DegNucEnc, byte>[] gsls,
                                   RecombinationModel[] rms,
                                   CalriVan.GeneReplicator replicator,
                                   CalriVan.GapProbabilities gp,
                                   double initialMutationFrequency,
                                   int _maxCount, double _scoreCutoff)
        {
            this.geneSegmentLibraries = gsls;
            this.recombinationModels = rms;
            this.replicator = replicator;
            this.gapProbabilities = gp;
            // This single value serves as the Kimura model time, the likelihood kernel time, each
            // inferrer's DefaultTime, and the kernel Time reset before each pair.
            initialMutationTime = initialMutationFrequency;
            maxCount = _maxCount;
            scoreCutoff = _scoreCutoff;
        }

        public override void Task(object packet)
        {
            // The model and kernels are created locally, so separate Task calls do not share
            // kernel state.
            KimuraEvolutionModel mutationModel =
                new KimuraEvolutionModel(initialMutationTime, new double[] { 2.0 });
            DegNucKernel kernel = new DegNucKernel(
                this.gapProbabilities.OpenInsertionProbability,
                this.gapProbabilities.ContinueInsertionProbability,
                mutationModel
                );
            LikelihoodDegNucKernel likelihoodKernel = new LikelihoodDegNucKernel(
                this.gapProbabilities.OpenInsertionProbability,
                this.gapProbabilities.ContinueInsertionProbability,
                initialMutationTime);

            string[] geneNames = new string[] { "H", "K", "L" };
            FounderInferrer[] fis = new FounderInferrer[3];
            // The arrays of libraries and recombination models need at least three entries,
            // aligned with geneNames by index.
            for (int i = 0; i < 3; i++)
            {
                fis[i] = new FounderInferrer(
                this.geneSegmentLibraries[i],
                kernel,
                likelihoodKernel,
                this.recombinationModels[i]);
                fis[i].UseLocalMutabilityModel = true;
                fis[i].Replicator = this.replicator;
                fis[i].DefaultTime = this.initialMutationTime;
                fis[i].MaxCount = this.maxCount;
                fis[i].ScoreCutoff = this.scoreCutoff;
            }

            List<Singlet> singlets = new List<Singlet>();
            List<string> errorMessages = new List<string>();
            // The packet must be a Tuple of the sequence enumerable and an int; any other shape
            // makes this cast throw before any work is done.
            var sequences = ((Tuple<IEnumerable<Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>, CloneType>>, int>)packet).Item1;
            // The packet's int becomes the ID of one event-args object, which is reused for every
            // step event and for the final result.
            var ssce = new RallaRio.StepCompletedEventArgs(((Tuple<IEnumerable<Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>, CloneType>>, int>)packet).Item2);
            foreach (var sequence in sequences)
            {
                Singlet[] doubleSinglet = new Singlet[2];

                try
                {
                    // The kernel is shared by all three inferrers, so Time is restored here to
                    // stop a value left from the previous pair carrying over. It is not reset
                    // again before the second side.
                    kernel.Time = this.initialMutationTime;
                    doubleSinglet[0] = fis[0].CreateSinglet(sequence.Item1);
                    // Null is tested first so the MDL access is skipped when it is null. The sum
                    // is NaN if either term is NaN, or if one is +∞ and the other −∞.
                    if (ReferenceEquals(doubleSinglet[0], null) || double.IsNaN(doubleSinglet[0].MDLH + doubleSinglet[0].MDLL))
                    {
                        errorMessages.Add("Singleton: " + sequence.Item1.UID + "Singleton failed");
                        continue;
                    }
                    // Reached only with a non-NaN sum, so this catches the case where at least one
                    // term is +∞ and neither is NaN or −∞.
                    if (double.IsPositiveInfinity(doubleSinglet[0].MDLH + doubleSinglet[0].MDLL))
                    {
                        errorMessages.Add("Singleton: " + sequence.Item1.UID + ": Infinite MD");
                        continue;
                    }
                }
                catch (Exception e)
                {
                    // Exception lines read UID-label, then message and stack trace separated by
                    // tabs.
                    errorMessages.Add(string.Format("{0}-{1}\t{2}\t{3}", sequence.Item1.UID, geneNames[0], e.Message, e.StackTrace));
                    continue;
                }

                try
                {
                    // Light-chain library index: 1 (K) when Item3 equals CloneType.PairedKappa, otherwise 2
                    // (L). The same test is repeated in the catch so the error line names the
                    // library that was tried.
                    int i = (sequence.Item3 == ARALib.CloneType.PairedKappa) ? 1 : 2;
                    doubleSinglet[1] = fis[i].CreateSinglet(sequence.Item2);
                    if (ReferenceEquals(doubleSinglet[1], null) || double.IsNaN(doubleSinglet[1].MDLH + doubleSinglet[1].MDLL))
                    {
                        errorMessages.Add("Singleton: " + sequence.Item2.UID + "Singleton failed");
                        continue;
                    }
                    if (double.IsPositiveInfinity(doubleSinglet[1].MDLH + doubleSinglet[1].MDLL))
                    {
                        errorMessages.Add("Singleton: " + sequence.Item2.UID + ": Infinite MD");
                        continue;
                    }
                }
                catch (Exception e)
                {
                    int i = (sequence.Item3 == ARALib.CloneType.PairedKappa) ? 1 : 2;
                    errorMessages.Add(string.Format("{0}-{1}\t{2}\t{3}", sequence.Item2.UID, geneNames[i], e.Message, e.StackTrace));
                    continue;
                }

                // A pair is added only when both sides passed. Every continue above also skips the
                // step event, so step events count successful pairs only.
                singlets.Add(new Singlet(doubleSinglet[0], doubleSinglet[1]));
                OnStepCompleted(this, ssce);
            }
            // Raised exactly once per Task call; an empty sequence list yields empty singlet and
            // error lists.
            var wcea = new RallaRio.WorkCompletedEventArgs<Singlet>(singlets, errorMessages, ssce.ID);
            this.OnWorkCompleted(this, wcea);
        }
    }
}
