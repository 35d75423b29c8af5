/*
 * Checks the recombination code against a small synthetic heavy-chain library of three Vs, three
 * Ds and two Js whose positions are known. Library builds it through GeneSegmentLibraryBuilder
 * from FASTA text and a tab-separated annotation table, and Model writes a recombination model in
 * text form with capped trims. Tests synthesize rearrangements with Recombinator and check what
 * the vdjWorker and rmWorker jobs, FounderInferrer, RecombinationAnalyzer with its summarizer, and
 * RecombinationParameterProcessor recover from them. Other tests check MakePMFSequence and GetUA
 * directly. Letters turns PMF rows into letters so results compare as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ARALib;
using CalriVan;
using Cloanalyst;
using RallaRio;
using TBKMath;
using Xunit;

namespace Tests
{
    public class RecombinatorTests
    {
        /// <summary>
        /// V1 and V2 are 96 bases long, with the second-cysteine codon at 0-based 84 to 86 and 9
        /// bases after it. D1 is 18 bases, D2 20 and D3 22, and both Js are 49 long with FR4 from
        /// 0-based 16.
        /// </summary>
        private const string V1 = "GCTAAAGACAATTACATAACATACACGTCAGCACGAAACTTGTTGGCCCAGTGTGAATCGCTTAAGGGTGTAAGTGTGATGCATTGTACGCCTTTA";
        private const string V2 = "CTTGCTGTGTCCACCCCATCGGACTGGCATTTTTATTACACTCAGAAACAGAACTCGGGTAATTTTGACAGGTCACGCAGAGGCTGTGCGCCCTCC";
        /// <summary>Three bases longer than V1 and V2 at its 5' end, so its landmarks lie 3 further on.</summary>
        private const string V3 = "GGCAGTGCGTGGACACTCGCTATGAATCTCTTTACCCACTCTGCCAAACTCCAGCGCGGTCAGTTCCATCACCCTAAGCCGAATAATTGTGCGTTCGCT";
        private const string D1 = "CTATTGACTACGACGCGC";
        private const string D2 = "TCATTCCCTTGTCGGAGAGT";
        private const string D3 = "TATGGAACAAGGACGCTGTCTG";
        private const string J4 = "AGACTAGAAGACAGATTGGAGTGCACACGACCGGCGTCGGAGAAACTCT";
        private const string J6 = "ATTTGCCGCCTGACAATGGGTCAATGCGATCCGTAGGGGCAGCGCAGTA";

        /// <summary>
        /// The names pair with the sequences by position: vNames[i] goes with the V of number i +
        /// 1, dNames with D1 to D3, and jNames with J4 and J6. D relies on this order.
        /// </summary>
        private static readonly string[] vNames = { "IGHV1-2*01", "IGHV3-7*01", "IGHV4-4*02" };
        private static readonly string[] dNames = { "IGHD2-2*01", "IGHD3-10*01", "IGHD6-13*01" };
        private static readonly string[] jNames = { "IGHJ4*02", "IGHJ6*02" };

        /// <summary>
        /// A heavy-chain library built the way the app builds one: sequences and an annotation
        /// table (one-based positions) through GeneSegmentLibraryBuilder. Every segment is
        /// complete at both ends, so pExtension P nucleotides are added. UIDs differ from the gene
        /// names, as accession numbers do.
        /// </summary>
        private static GeneSegmentLibrary<DegNucEnc, byte> Library(int pExtension = 0)
        {
            // FASTA UIDs are the names prefixed with "id", and the table's UID column repeats
            // them. The Name column holds the plain name, which the tests use for lookups.
            var sequences = new PolymerCollection<DegNucEnc, byte>(
                ">id" + vNames[0] + "\n" + V1 + "\n>id" + vNames[1] + "\n" + V2 + "\n>id" + vNames[2] + "\n" + V3
                + "\n>id" + dNames[0] + "\n" + D1 + "\n>id" + dNames[1] + "\n" + D2 + "\n>id" + dNames[2] + "\n" + D3
                + "\n>id" + jNames[0] + "\n" + J4 + "\n>id" + jNames[1] + "\n" + J6 + "\n", SequenceFileFormat.FASTA);
            var table = new StringBuilder("UID\tSpecies\tLocus\tSegment\tName\tFamilyName\tGeneName\tAllele\tIsComplete5Prime\tIsComplete3Prime"
                + "\tCys2CodonStart\tCDR1Start\tFR2Start\tCDR2Start\tFR3Start\tCDR3Start\tFR4Start\n");
            for (int i = 0; i < 3; i++)
            {
                // Positions are one-based: Cys2CodonStart 85 is 0-based 84, and CDR3Start 88 is
                // 87, the first base after the codon. V3's shift of 3 moves these to 88 and 91.
                int s = i == 2 ? 3 : 0;
                table.Append("id" + vNames[i] + "\tHomo sapiens\tH\tV\t" + vNames[i] + "\tIGHV\t" + i + "\t1\tTRUE\tTRUE\t"
                    + (85 + s) + "\t" + (25 + s) + "\t" + (37 + s) + "\t" + (52 + s) + "\t" + (61 + s) + "\t" + (88 + s) + "\t\n");
            }
            for (int i = 0; i < 3; i++)
            {
                // Ds carry no positional annotation, so every position column is empty.
                table.Append("id" + dNames[i] + "\tHomo sapiens\tH\tD\t" + dNames[i] + "\tIGHD\t" + i + "\t1\tTRUE\tTRUE\t\t\t\t\t\t\t\n");
            }
            // FR4Start 17 is 0-based 16, which leaves 33 of the J's 49 bases from FR4 to the J's
            // end.
            table.Append("idIGHJ4*02\tHomo sapiens\tH\tJ\tIGHJ4*02\tIGHJ\t4\t2\tTRUE\tTRUE\t\t\t\t\t\t\t17\n");
            table.Append("idIGHJ6*02\tHomo sapiens\tH\tJ\tIGHJ6*02\tIGHJ\t6\t2\tTRUE\tTRUE\t\t\t\t\t\t\t17\n");
            var builder = new GeneSegmentLibraryBuilder<DegNucEnc, byte>(sequences, GeneSegmentAnnotation.FromString(table.ToString()))
            {
                // With the default of 0 no P nucleotides are added, so segments keep their plain
                // lengths.
                MaxPExtension = pExtension
            };
            return builder.BuildLibrary("Homo sapiens", ChainType.Heavy, null);
        }

        /// <summary>
        /// A model in the text form the app reads: up to 3 bases trimmed from the V and J, and
        /// up to 2 from each end of the D.
        /// </summary>
        private static RecombinationModel Model()
        {
            var text = new StringBuilder();
            foreach (string name in vNames.Concat(jNames))
            {
                // Vs and Js get lines of name, cut and weight for cuts 0 to 3. Ds get name, 5'
                // cut, 3' cut and weight, with each cut from 0 to 2. Every weight is 0.1.
                for (int cut = 0; cut < 4; cut++) text.AppendLine(name + "\t" + cut + "\t0.1");
            }
            foreach (string name in dNames)
            {
                for (int cut1 = 0; cut1 < 3; cut1++)
                {
                    for (int cut2 = 0; cut2 < 3; cut2++) text.AppendLine(name + "\t" + cut1 + "\t" + cut2 + "\t0.1");
                }
            }
            return RecombinationModel.FromString(text.ToString());
        }

        private static string Letters(double[][] pmfs)
        {
            // Each PMF row becomes a degenerate nucleotide and then its letter; unfilled rows come
            // out as N, as the P-sequence test expects.
            return new string(new DegNucEnc().ToChars(TypeConverter.ToDegNucs(pmfs)));
        }

        [Fact]
        public void SynthesizedRearrangementsAreAnalysedBackToTheirSegmentsWithMarkedUAs()
        {
            GeneSegmentLibrary<DegNucEnc, byte> gsl = Library();
            var recombinator = new Recombinator<DegNucEnc, byte, DegNucEnc, byte>(gsl, Model());
            // RANDOM lets MakeVDJs pick each segment, and the N generator chooses among three
            // inserts of equal weight for both N regions.
            var template = new RecombinationParameters { VGeneName = "RANDOM", DGeneName = "RANDOM", JGeneName = "RANDOM" };
            var nRegions = new NRegionGeneratorCat(new Dictionary<string, double> { { "ACG", 1 }, { "TTC", 1 }, { "GA", 1 } });
            PolymerCollection<DegNucEnc, byte> vdjs = recombinator.MakeVDJs(6, template, nRegions, nRegions);
            Assert.Equal(6, vdjs.Count);

            // The VDJ job, writing alignments, as the recombination analysis runs it.
            var worker = new vdjWorker(gsl, new GapProbabilities(), 0.3, 5.0, 200, 1000, true);
            WorkCompletedEventArgs<Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>> done = null;
            // The step handler does nothing. done is read right after Task, so the test relies on
            // OnWorkCompleted being raised before Task returns.
            worker.OnStepCompleted += (sender, e) => { };
            worker.OnWorkCompleted += (sender, e) => done = e;
            var packet = new List<Polymer<DegNucEnc, byte>>();
            foreach (Polymer<DegNucEnc, byte> p in vdjs) packet.Add(p);
            worker.Task(new Tuple<IEnumerable<Polymer<DegNucEnc, byte>>, int>(packet, 0));
            Assert.Empty(done.Exceptions);
            Assert.Equal(6, done.Results.Count);

            var allowedMarkers = new HashSet<char>("1234ABVNDJ");
            foreach (Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>> result in done.Results)
            {
                RecombinationAnalysisSummary summary = result.Item1;
                // QueryName links each summary back to its read, and recombinator.Parameters gives
                // the segments used to make it.
                Polymer<DegNucEnc, byte> p = vdjs[summary.QueryName];
                RecombinationParameters made = recombinator.Parameters[p.UID];
                Assert.Equal(made.VGeneName, summary.RecombPars.VGeneName);
                Assert.Equal(made.DGeneName, summary.RecombPars.DGeneName);
                Assert.Equal(made.JGeneName, summary.RecombPars.JGeneName);
                // The junction: after the V's second-cysteine codon (0-based 84-86, 3 more in
                // V3) up to the J's FR4 start (0-based 16 of a 49-base J).
                int cdr3Start = made.VGeneName == vNames[2] ? 90 : 87;
                string junction = p.SeqAsString().Substring(cdr3Start, p.Seq.Length - 33 - cdr3Start);
                Assert.Equal(junction, summary.CDR3);

                // The SimpleMarkedUAs records, written and read back as the app does.
                var records = new PolymerCollection<LetterEnc, char>(result.Item2.ToString(SequenceFileFormat.FASTA), SequenceFileFormat.FASTA);
                List<string> uids = records.GetUIDs();
                Assert.Equal(3, uids.Count);
                Assert.Equal(p.UID, uids[0]);
                Assert.Equal(p.UID, uids[1].Split('|')[0]);
                Assert.Equal(p.UID, uids[2].Split('|')[0]);
                string query = new string(records[uids[0]].Seq);
                string ua = new string(records[uids[1]].Seq);
                string markers = new string(records[uids[2]].Seq);
                Assert.Equal(query.Length, ua.Length);
                Assert.Equal(query.Length, markers.Length);
                Assert.Equal(p.SeqAsString(), query.Replace("-", ""));
                // With gaps removed, the UA is exactly the letters of MakePMFSequence for the
                // called parameters.
                Assert.Equal(Letters(recombinator.MakePMFSequence(summary.RecombPars)), ua.Replace("-", ""));
                var uaMarkers = new StringBuilder();
                for (int i = 0; i < ua.Length; i++)
                {
                    // Markers are read only in UA columns that are not gaps.
                    if (ua[i] == '-') continue;
                    Assert.Contains(markers[i], allowedMarkers);
                    uaMarkers.Append(markers[i]);
                    // The query is unmutated; only junction ends may be called against it.
                    if ("1A2B34".IndexOf(markers[i]) >= 0) Assert.Equal(query[i], ua[i]);
                }
                // D letters kept equal D length minus both trims; for D1 (18) with RD1 1 and RD2
                // 2, the pattern needs exactly 15 Ds.
                int dKept = D(summary.RecombPars.DGeneName).Length - summary.RecombPars.RD1 - summary.RecombPars.RD2;
                // Markers must run in this order, with 1, A, 2, B, 3, J and 4 each present at
                // least once and the V and N runs possibly empty.
                Assert.Matches("^1+A+2+B+3+V*N*D{" + dKept + "}N*J+4+$", uaMarkers.ToString());
            }
        }

        [Fact]
        public void EstimatedModelFavoursTheCutPointsOfUntrimmedRearrangements()
        {
            GeneSegmentLibrary<DegNucEnc, byte> gsl = Library();
            // Rearrangements with nothing trimmed from any segment.
            var untrimmed = new StringBuilder();
            // Every V and J puts all weight on cut 0, and every D puts it on 0 at both ends, so no
            // synthesized read is trimmed.
            foreach (string name in vNames.Concat(jNames)) untrimmed.AppendLine(name + "\t0\t1");
            foreach (string name in dNames) untrimmed.AppendLine(name + "\t0\t0\t1");
            var recombinator = new Recombinator<DegNucEnc, byte, DegNucEnc, byte>(gsl, RecombinationModel.FromString(untrimmed.ToString()));
            // V and J are fixed, and only the D is drawn.
            var template = new RecombinationParameters { VGeneName = "IGHV1-2*01", DGeneName = "RANDOM", JGeneName = "IGHJ4*02" };
            var nRegions = new NRegionGeneratorCat(new Dictionary<string, double> { { "ACG", 1 }, { "TTC", 1 } });
            var packet = new List<Polymer<DegNucEnc, byte>>();
            foreach (Polymer<DegNucEnc, byte> p in recombinator.MakeVDJs(4, template, nRegions, nRegions)) packet.Add(p);

            // The Estimate recombination model job: the worker's probabilities folded into the
            // UNIFORM prior, which weighs every cut point alike.
            var worker = new rmWorker(gsl, new GapProbabilities(), 0.3, 5.0, 200, 1000, true) { Rescore = true };
            WorkCompletedEventArgs<ScoreManager2<RecombinationParameters>> done = null;
            worker.OnStepCompleted += (sender, e) => { };
            worker.OnWorkCompleted += (sender, e) => done = e;
            worker.Task(new Tuple<IEnumerable<Polymer<DegNucEnc, byte>>, int>(packet, 0));
            Assert.Empty(done.Exceptions);
            RecombinationModel model = RecombinationModel.ComputeUniformPrior(gsl);
            foreach (ScoreManager2<RecombinationParameters> scores in done.Results)
            {
                // Each result's scores are folded in turn into the uniform prior. That prior
                // starts with equal weight on every cut, so a cut that comes out on top was
                // favoured by the reads.
                RecombinationModel.UpdateRecombinationModel(scores, model);
            }
            Assert.Equal(0, model.RVonVPMF["IGHV1-2*01"].OrderByDescending(cut => cut.Value).First().Key);
            Assert.Equal(0, model.RJonJPMF["IGHJ4*02"].OrderByDescending(cut => cut.Value).First().Key);
        }

        private static string D(string name)
        {
            // Looks up a D sequence by the position of its name in dNames; a name not listed, such
            // as "No D", gives index -1 and the array access throws.
            return new[] { D1, D2, D3 }[Array.IndexOf(dNames, name)];
        }

        [Fact]
        public void FounderOfARearrangementIsItsUAAgainstEveryQueryBase()
        {
            GeneSegmentLibrary<DegNucEnc, byte> gsl = Library();
            RecombinationModel model = Model();
            var recombinator = new Recombinator<DegNucEnc, byte, DegNucEnc, byte>(gsl, model);
            var template = new RecombinationParameters { VGeneName = "IGHV3-7*01", DGeneName = "IGHD3-10*01", JGeneName = "IGHJ6*02" };
            var nRegions = new NRegionGeneratorCat(new Dictionary<string, double> { { "ACG", 1 } });
            // One read from fixed segments with ACG in both N regions; MemberByIndex(0) takes it.
            Polymer<DegNucEnc, byte> p = recombinator.MakeVDJs(1, template, nRegions, nRegions).MemberByIndex(0);

            var kernel = new DegNucKernel(0.02, 0.9, new KimuraEvolutionModel(0.3, new double[] { 2 }));
            // No likelihood kernel is passed; only the singlet's heavy-chain pair is checked.
            Singlet singlet = new FounderInferrer(gsl, kernel, null, model).CreateSinglet(p);

            // The refined ancestor (GetUA) sits on the first pass's pair maps (MakePMFPair).
            PolymerPair<DegNucEnc, byte, PMFEnc, double[]> pair = singlet.HeavyChainPair;
            Assert.Equal("UCA", pair.Polymer1.UID);
            Assert.Equal(p.Seq.Length, pair.Length);
            var pmf = new PMFEnc();
            // The read is unmutated, so every column must be gapless on the UCA side and carry the
            // same letter as the read.
            for (int i = 0; i < pair.Length; i++)
            {
                Assert.Equal(GapType.None, pair.IsGap(1, i));
                Assert.Equal(new DegNucEnc().ToChar(pair.Seq0(i)), pmf.ToChar(pair.Seq1(i)));
            }
        }

        [Fact]
        public void PMFSequenceKeepsTheCutSegmentsTheirPNucleotidesAndTheNRegions()
        {
            // Library(2) adds two P nucleotides at each complete end.
            var recombinator = new Recombinator<DegNucEnc, byte, DegNucEnc, byte>(Library(2), Model());
            var pmf = new PMFEnc();
            var rp = new RecombinationParameters
            {
                VGeneName = "IGHV1-2*01", DGeneName = "IGHD2-2*01", JGeneName = "IGHJ4*02",
                RV = -2, RD1 = 1, RD2 = 2, RJ = 3,
                VDN = pmf.FromString("AC"), nVDN = 2,
                // Rows the processor leaves unfilled are unknown bases.
                DJN = new double[2][], nDJN = 2
            };
            // A cut of -2 keeps the two P nucleotides that mirror the V's last bases (...TA).
            string expected = V1 + "TA" + "AC" + D1.Substring(1, 15) + "NN" + J4.Substring(3);
            // D1 trimmed 1 at the 5' end and 2 at the 3' end keeps its bases 1 to 15, and J4 with
            // RJ 3 loses its first three. Positive cuts remove real bases, so the D and J add no P
            // nucleotides.
            Assert.Equal(expected, Letters(recombinator.MakePMFSequence(rp)));
        }

        /// <summary>The VDJ job's analysis of one read: its intermediate and cumulative unmatched scores.</summary>
        private static Tuple<RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte>, double[]> Analyse(Polymer<DegNucEnc, byte> p)
        {
            var kernel = new DegNucKernel(0.02, 0.9, new KimuraEvolutionModel(0.3, new double[] { 2 }));
            // The analyzer uses the library without P nucleotides; the returned array feeds both
            // the summarizer and RecombinationParameterProcessor.
            var analyzer = new RecombinationAnalyzer<DegNucEnc, byte, DegNucEnc, byte>(200, Library(), 5.0, kernel);
            RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte> ri = analyzer.ProcessVDJ(p);
            kernel.Polymer0 = p;
            return Tuple.Create(ri, TBKMath.Utilities.Cumulate(kernel.UnmatchedScoreArray0));
        }

        [Fact]
        public void SummaryGivesSegmentProbabilitiesAndAssembliesAreScoredWithoutAnNSequence()
        {
            // An unmutated read of V2, D2 and J6 with ACG and TTC as its N regions; V2 is named
            // IGHV3-7*01, so that must be the V call.
            var p = new Polymer<DegNucEnc, byte>("q", V2 + "ACG" + D2 + "TTC" + J6);
            var analysis = Analyse(p);

            RecombinationAnalysisSummary summary = new RecombinationAnalysisSummarizer().GetSummary(p.UID, analysis.Item1, 5.0, analysis.Item2);
            Assert.Equal("IGHV3-7*01", summary.RecombPars.VGeneName);
            // Each segment probability must be at least 0.01; the upper bound allows rounding just
            // above 1.
            Assert.All(summary.VProbs.Concat(summary.DProbs).Concat(summary.JProbs), prob => Assert.InRange(prob, 0.01, 1.0000001));
            Assert.DoesNotContain("NaN", summary.ToString());

            // The N sequence is optional: assemblies with and without a D are scored on NScores alone.
            var rpp = new RecombinationParameterProcessor<DegNucEnc, byte, DegNucEnc, byte>(5.0);
            rpp.ComputeLogLikelihood(analysis.Item1, analysis.Item2);
            Assert.Equal(dNames[1], rpp.LogLikelihoods.TopItem.DGeneName);
            Assert.Equal(jNames[1], rpp.LogLikelihoods.TopItem.JGeneName);
            // With DScores cleared, the processor can only build assemblies without a D, reported
            // as "No D", while the J call stays the same.
            analysis.Item1.DScores = null;
            rpp.ComputeLogLikelihood(analysis.Item1, analysis.Item2);
            Assert.Equal("No D", rpp.LogLikelihoods.TopItem.DGeneName);
            Assert.Equal(jNames[1], rpp.LogLikelihoods.TopItem.JGeneName);
        }

        [Fact]
        public void DWithoutJLeavesTheDBetweenItsInsertions()
        {
            // A long V-D insertion, so the D lies far into the query.
            var p = new Polymer<DegNucEnc, byte>("q", V2 + "GGAGGAGGAGGAGGAGGAGGAGGA" + D2 + "TTC" + J6);
            var analysis = Analyse(p);
            Assert.Equal(dNames[1], analysis.Item1.DScores.TopItem.GeneSegment.Name);
            // Clearing JScores leaves only assemblies that end with the D, with what follows it
            // counted as insertion.
            analysis.Item1.JScores = null;

            var rpp = new RecombinationParameterProcessor<DegNucEnc, byte, DegNucEnc, byte>(5.0);
            rpp.ComputeLogLikelihood(analysis.Item1, analysis.Item2);
            // At least one assembly must be scored, and each must leave 1 to 20 letters (D2's
            // length) for the D.
            Assert.NotEqual(0, rpp.LogLikelihoods.Count);
            foreach (ScoredObject<RecombinationParameters> so in rpp.LogLikelihoods)
            {
                // What follows the V end is the V-D insertion, the D, then nDJN + 1 letters.
                int dLetters = p.Seq.Length - (V2.Length - so.Item.RV) - so.Item.nVDN - (so.Item.nDJN + 1);
                Assert.InRange(dLetters, 1, D2.Length);
            }
        }

        [Fact]
        public void UAIsAveragedWithTheVsLaidOnTheirSecondCysteine()
        {
            var recombinator = new Recombinator<DegNucEnc, byte, DegNucEnc, byte>(Library(), Model());
            var pmf = new PMFEnc();
            var probabilities = new ScoreManager2<RecombinationParameters>(false);
            // V3 is three bases longer at its 5' end than V1; both have 9 bases after the codon.
            probabilities.Add(new RecombinationParameters { VGeneName = "IGHV1-2*01", DGeneName = "IGHD2-2*01", JGeneName = "IGHJ4*02",
                VDN = pmf.FromString("AC"), nVDN = 2, DJN = new double[0][] }, Math.Log(0.75));
            probabilities.Add(new RecombinationParameters { VGeneName = "IGHV4-4*02", DGeneName = "IGHD2-2*01", JGeneName = "IGHJ4*02",
                VDN = pmf.FromString("AG"), nVDN = 2, DJN = new double[0][] }, Math.Log(0.25));
            probabilities.ExponentiateAndNormalize();

            Polymer<PMFEnc, double[]> ua = recombinator.GetUA(probabilities);

            // In the frame of the top item (V1): the V3 hypothesis is shifted 3 to the left.
            Assert.Equal(V1.Length + 2 + D1.Length + J4.Length, ua.Seq.Length);
            // In V1's frame the codon at 84 to 86 reads TGT.
            Assert.Equal("TGT", Letters(ua.Seq.Skip(84).Take(3).ToArray()));
            // The second inserted column mixes C from V1's hypothesis at 0.75 with G from V3's at
            // 0.25; rounding to 9 places absorbs floating error.
            Assert.Equal(new double[] { 0, 0.25, 0, 0.75, 0 }, ua.Seq[V1.Length + 1].Select(x => Math.Round(x, 9)));
            // D1 and J4 are shared by both hypotheses, so these columns hold single letters.
            Assert.Equal(D1 + J4, Letters(ua.Seq.Skip(V1.Length + 2).ToArray()));
        }
    }
}
