/*
 * Tests of the ARALib and CalriVan code, each building its own small inputs and checking results
 * against hand-computed numbers. The recombination model is checked for its text round trip, its
 * handling of chains without a D segment and its concentration update. Other tests cover the
 * mutation rate posterior, counting of deletions and insertions in an alignment, function calls on
 * an empty intermediate and building gene segment libraries. One test reads the sample gene
 * segment files under "dependencies/gene segments" in the output directory, so those files must be
 * copied there, and the last test works in a fresh temporary directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARALib;
using CalriVan;
using TBKMath;
using Xunit;

namespace Tests
{
    public class ARALibTests
    {
        [Fact]
        public void RecombinationModelIsWrittenAndReadBack()
        {
            // V and J rows carry gene, one integer and a probability; D rows carry one more
            // integer field, so D entries are indexed by two numbers.
            string text = "IGHV1-1*01\t0\t0.75\nIGHV1-1*01\t2\t0.25\nIGHJ1*01\t1\t1\nIGHD1-1*01\t0\t3\t0.5\nIGHD1-1*01\t1\t2\t0.5\n";
            RecombinationModel model = RecombinationModel.FromString(text);
            // The model is written out and parsed again, so the asserts check that values survive
            // both writing and reading.
            RecombinationModel again = RecombinationModel.FromString(RecombinationModel.Write(model));

            Assert.Equal(0.25, again.VRVPMF["IGHV1-1*01"][2]);
            Assert.Equal(1.0, again.JRJPMF["IGHJ1*01"][1]);
            // The D table is indexed [gene][first][second]: the row "IGHD1-1*01 1 2 0.5" gives
            // 0.5.
            Assert.Equal(0.5, again.DRDPMF["IGHD1-1*01"][1][2]);
            // A light-chain model has no D rows, and its D table stays null.
            Assert.Null(RecombinationModel.FromString("IGKV1*01\t0\t1\nIGKJ1*01\t0\t1\n").DRDPMF);
        }

        [Fact]
        public void ModelWithoutDKeepsNoDTableThroughCopiesAndMarginalsAndNoDIsScored()
        {
            RecombinationModel light = RecombinationModel.FromString("IGKV1*01\t0\t1\nIGKJ1*01\t0\t1\n");
            var rp = new RecombinationParameters { VGeneName = "IGKV1*01", JGeneName = "IGKJ1*01", DGeneName = "No D" };
            RecombinationModel copy = new RecombinationModel(light);
            Assert.Null(copy.DRDPMF);
            // With one V and one J, each of probability 1, the "No D" case scores 1.0 on the copy.
            Assert.Equal(1.0, copy.Probability(rp));
            Assert.Null(RecombinationModel.MarginalizeOverAlleles(light).DRDPMF);
            Assert.Null(RecombinationModel.MarginalizeOverGenes(light).DRDPMF);

            // A heavy model read from text, never factorized: "No D" takes one share per D gene.
            RecombinationModel heavy = RecombinationModel.FromString("IGHV1-1*01\t0\t0.75\nIGHJ1*01\t1\t1\nIGHD1-1*01\t0\t3\t0.5\nIGHD2-2*01\t0\t3\t0.5\n");
            rp = new RecombinationParameters { VGeneName = "IGHV1-1*01", RV = 0, JGeneName = "IGHJ1*01", RJ = 1, DGeneName = "No D" };
            // 0.375 is the V entry 0.75 at RV 0, times the J entry 1 at RJ 1, times 0.5 for "No D"
            // with two D genes.
            Assert.Equal(0.375, heavy.Probability(rp));
        }

        [Fact]
        public void UpdateGrowsTheConcentrationOfEachObservedGene()
        {
            RecombinationModel model = RecombinationModel.FromString("IGHV1-1*01\t0\t0.5\nIGHV1-1*01\t2\t0.5\nIGHJ1*01\t1\t1\nIGHD1-1*01\t0\t3\t1\n");
            // The starting concentrations are set by hand so that the expected values are known:
            // each should end one higher.
            model.RVonVConc = new Dictionary<string, double> { { "IGHV1-1*01", 2 } };
            model.RJonJConc = new Dictionary<string, double> { { "IGHJ1*01", 1 } };
            model.RDonDConc = new Dictionary<string, double> { { "IGHD1-1*01", 1 } };
            var scores = new ScoreManager2<RecombinationParameters>(false);
            // A single parameter set with score 0; the asserts expect it to add exactly 1 to each
            // named gene's concentration (2 to 3 for V, 1 to 2 for J and D).
            scores.Add(new RecombinationParameters { VGeneName = "IGHV1-1*01", RV = 2, JGeneName = "IGHJ1*01", RJ = 1, DGeneName = "IGHD1-1*01", RD1 = 0, RD2 = 3 }, 0);

            RecombinationModel.UpdateRecombinationModel(scores, model);

            Assert.Equal(3, model.RVonVConc["IGHV1-1*01"], 9);
            Assert.Equal(2, model.RJonJConc["IGHJ1*01"], 9);
            Assert.Equal(2, model.RDonDConc["IGHD1-1*01"], 9);
        }

        [Fact]
        public void PosteriorSpreadsTheRateOverAllFiveSymbols()
        {
            double[] oneHot = { 1, 0, 0, 0, 0 };
            // With rate 0.1, each of the five symbols gets 0.1 / 5 = 0.02 and the observed one
            // keeps 0.9 + 0.02 = 0.92; rounding to 12 places lets the arrays compare exactly.
            Assert.Equal(new[] { 0.92, 0.02, 0.02, 0.02, 0.02 }, Bayeserizer.Posterior(oneHot, 0.1).Select(x => Math.Round(x, 12)));
            // A one-hot observation scored against itself gives the log of that 0.92.
            Assert.Equal(Math.Log(0.92), Bayeserizer.LogProb(oneHot, oneHot, 0.1), 12);
        }

        [Fact]
        public void MutationsCountAWholeDeletionAndAnInsertionAtTheEnd()
        {
            var gene = new GeneSegment<DegNucEnc, byte>(new Polymer<DegNucEnc, byte>("g", "AAACCCGGGTTT"));
            // The gene's CCC is missing from the query: one gap run of three columns.
            var deleted = new VRGPair<DegNucEnc, byte, DegNucEnc, byte>(new Polymer<DegNucEnc, byte>("q", "AAAGGGTTT"), gene,
                new[] { 0, 1, 2, 2, 2, 2, 3, 4, 5, 6, 7, 8 }, Enumerable.Range(0, 12).ToArray());
            // The query index stays at 2 for columns 3 to 5 while the gene index advances, which
            // is how this alignment encodes the three gene letters CCC with no query letter.
            VRGMutationList ml = VRGMutationFinder.GetMutations(deleted);
            Assert.Equal(3, ml.NucleotidesDeleted);
            Assert.Equal(MutationType.Deletion, Assert.Single(ml.Mutations).Type);

            // Two query letters after the gene's last one, up to the last column.
            var inserted = new VRGPair<DegNucEnc, byte, DegNucEnc, byte>(new Polymer<DegNucEnc, byte>("q", "AAACCCGGGTTTAC"), gene,
                Enumerable.Range(0, 14).ToArray(), Enumerable.Range(0, 12).Concat(new[] { 11, 11 }).ToArray());
            ml = VRGMutationFinder.GetMutations(inserted);
            Assert.Equal(2, ml.NucleotidesInserted);
            // The detail is tab-delimited; the expected value starts with 2 and the inserted
            // letters AC and leaves the other three fields empty.
            Assert.Equal("2\tAC\t\t\t", Assert.Single(ml.Mutations).Detail);
        }

        [Fact]
        public void UnmatchedQueryGetsUndeterminedResidues()
        {
            var summary = new RecombinationAnalysisSummary("q");
            // A default intermediate has no matched segments; the test expects X for each of the
            // three checked residues.
            RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte>.DetermineFunction(new RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte>(), summary);
            Assert.Equal("XXX", summary.AAatCys1 + summary.AAatCys2 + summary.AAatTrp);
        }

        [Fact]
        public void LibraryBuiltFromSequencesTakesStructuredVolumes()
        {
            var v = new PolymerCollection<DegNucEnc, byte>(">v1\nACGTACGTACGT\n", SequenceFileFormat.FASTA);
            var j = new PolymerCollection<DegNucEnc, byte>(">j1\nTGGGGCCAAGG\n", SequenceFileFormat.FASTA);
            // No D collection is passed for a kappa library.
            var gsl = new GeneSegmentLibrary<DegNucEnc, byte>(ChainType.Kappa, v, null, j, null);
            // The test adds the structured V volume itself; its tree is expected to hold one child
            // for the single V gene, named v1.
            gsl.StructuredGeneSegmentVolumes.Add(SegmentType.V, GeneSegmentVolume<DegNucEnc, byte>.MakeStructuredVolume(gsl.GeneSegmentVolumes[SegmentType.V]));
            Assert.Equal("v1", Assert.Single(gsl.StructuredGeneSegmentVolumes[SegmentType.V].GeneSegmentTree.Children).Name);
        }

        [Fact]
        public void RejectedMemberLeavesTheCloneItsGeneSegmentMarginals()
        {
            // The sample files are read relative to the test output directory.
            string folder = Path.Combine(AppContext.BaseDirectory, "dependencies", "gene segments");
            var segments = new PolymerCollection<DegNucEnc, byte>(File.ReadAllText(Path.Combine(folder, "Gene segment libraries[SAMPLE].fasta")), SequenceFileFormat.FASTA);
            var annotations = GeneSegmentAnnotation.FromString(File.ReadAllText(Path.Combine(folder, "Gene segment libraries[SAMPLE]Annotations.txt")));
            var heavy = new GeneSegmentLibraryBuilder<DegNucEnc, byte>(segments, annotations).BuildLibrary("Homo sapiens", ChainType.Heavy, null);
            var kappa = new GeneSegmentLibraryBuilder<DegNucEnc, byte>(segments, annotations).BuildLibrary("Homo sapiens", ChainType.Kappa, null);
            RecombinationModel hModel = RecombinationModel.ComputeUniformPrior(heavy), kModel = RecombinationModel.ComputeUniformPrior(kappa);
            var kem = new KimuraEvolutionModel(0.02, new double[] { 2.0 });
            var hInferrer = new FounderInferrer(heavy, new DegNucKernel(1e-3, 0.9, kem), new LikelihoodDegNucKernel(1e-3, 0.9, 0.02), hModel);
            var kInferrer = new FounderInferrer(kappa, new DegNucKernel(1e-3, 0.9, kem), new LikelihoodDegNucKernel(1e-3, 0.9, 0.02), kModel);
            // Turns a gene segment's encoded sequence back into text so that reads can be
            // assembled from known segments.
            Func<string, string> seq = uid => new DegNucEnc().ToString(segments[uid].Seq);
            // Two members of one rearrangement, then a third with the same V and J but other junctions.
            string[] h = { seq("IGHV1-S1*01") + "GGT" + seq("IGHD1-S1*01") + "GGT" + seq("IGHJ-S1*01"), "", seq("IGHV1-S1*01") + "CCATAGCA" + seq("IGHD3-S1*01") + "CCATAGCA" + seq("IGHJ-S1*01") };
            string[] k = { seq("IGKV1-S1*01") + "GGT" + seq("IGKJ-S1*01"), "", seq("IGKV1-S1*01") + "CCATAGCATT" + seq("IGKJ-S1*01") };
            // The second member is the first with the letter at index 20 replaced by A, so it
            // differs from the first by at most one substitution.
            h[1] = h[0].Remove(20, 1).Insert(20, "A");
            k[1] = k[0].Remove(20, 1).Insert(20, "A");
            // The same three reads are run once with heavy chains alone and once paired with their
            // kappa chains.
            foreach (bool paired in new[] { false, true })
            {
                // A new analyst for each pass, so that each pass starts from an empty clone.
                var analyst = new CloanAnalyst(0.02, heavy, kappa, hModel, kModel, new DegNucPMFKernel(1e-3, 0.9, kem)) { OverlapMin = 0.01 };
                for (int i = 0; i < 3; i++)
                {
                    Singlet singlet = hInferrer.CreateSinglet(new Polymer<DegNucEnc, byte>("h" + i, h[i]));
                    if (paired) singlet = new Singlet(singlet, kInferrer.CreateSinglet(new Polymer<DegNucEnc, byte>("k" + i, k[i])));
                    // The marginals are captured before each attempt; Cloan is null before the
                    // first member, hence the null-conditional access.
                    GeneSegmentMarginals hgsm = analyst.Cloan?.HGSM, lgsm = analyst.Cloan?.LGSM;
                    // The third does not shorten the description, so it is turned away.
                    Assert.Equal(i < 2, analyst.TryAddMember(singlet));
                    if (i < 2) continue;
                    // Assert.Same requires that the rejected third read leaves the very same
                    // marginal objects in place, not recomputed equal ones.
                    Assert.Same(hgsm, analyst.Cloan.HGSM);
                    Assert.Same(lgsm, analyst.Cloan.LGSM);
                }
            }
        }

        [Fact]
        public void FastPartitionWritesIntegerCloneIdsAndTheSetOfEachFile()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Each summary file starts with this header line, and its data rows follow directly
            // below it.
            string header = "UID\tVGene\tJGene\tCDR3\t#VBases\t#VSubstitutions\n";
            string first = Path.Combine(dir, "RecombinationSummaries1.txt");
            string second = Path.Combine(dir, "RecombinationSummaries2.txt");
            File.WriteAllText(first, header +
                "r1\tIGHV1-2*02\tIGHJ4*02\tGCGAGAGATTACTACGGTATGGACGTC\t280\t5\n" +
                "r2\tIGHV3-23*01\tIGHJ6*02\tGCGAAAGGGGGCAGCAGCTGGTACTTT\t280\t2\n");
            File.WriteAllText(second, header +
                "r3\tIGHV1-2*02\tIGHJ4*02\tGCGAGAGATTACTACGGTATGGACGTC\t280\t7\n");

            ProgressivePartitioner pp = new ProgressivePartitioner();
            pp.AddSummary(first);
            pp.AddSummary(second);
            pp.MakeAssignments();
            // The second string returned by Write is the assignment table, parsed here by its
            // header names.
            StringTable assignments = StringTable.FromString(pp.Write()[1], '\t');

            Dictionary<string, string> cloneOfRead = new Dictionary<string, string>();
            for (int i = 0; i < assignments.NRows; i++)
            {
                Assert.True(int.TryParse(assignments["CloneID", i], out _));
                // Read IDs come back prefixed with their set label (S1| or S2|), and clone ID plus
                // set label are stored together for the checks below.
                cloneOfRead.Add(assignments["ReadID", i], assignments["CloneID", i] + assignments["Set", i]);
            }
            // Every read, the first of each file included, is assigned; r1 and r3 share a clone
            // across the two sets.
            Assert.Equal(3, cloneOfRead.Count);
            // Stripping the set labels leaves the bare clone IDs, which must match for r1 and r3
            // because they share V, J and CDR3.
            Assert.Equal(cloneOfRead["S1|r1"].Replace("S1", ""), cloneOfRead["S2|r3"].Replace("S2", ""));
            Assert.EndsWith("S2", cloneOfRead["S2|r3"]);
            Assert.NotEqual(cloneOfRead["S1|r1"], cloneOfRead["S1|r2"]);
            Directory.Delete(dir, true);
        }
    }
}
