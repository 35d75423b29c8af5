using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARALib;
using CalriVan;
using Cloanalyst;
using RallaRio;
using Utilities = Cloanalyst.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The app's jobs below their windows, run as the handlers call them, on the shipped data
    /// folder and on files the tests make.
    /// </summary>
    public class AppTests : ShippedDataFolder
    {
        [Fact]
        public void ModelViewChoicesReachBothProviders()
        {
            var providers = StartProviders();
            GeneSegmentLibraryProvider gslProvider = providers.Item2;
            RecombinationModelProvider rmProvider = providers.Item3;

            // As MainWindow hands the providers to the view's model.
            VDJModelViewModel vm = new VDJModelViewModel();
            vm.GSLProvider = gslProvider;
            vm.RMProvider = rmProvider;

            // Start-up choices: the providers' libraries and the first model of each chain, so
            // the jobs that read the selected model no longer throw.
            Assert.Equal("UNIFORM", rmProvider.SelectedKappaModelName);
            Assert.NotNull(rmProvider.SelectedRecombinationModel(ChainType.Heavy));
            Assert.Equal(gslProvider.AvailableLibraries(vm.SelectedSpecies, ChainType.Heavy), vm.HeavyLibraries);

            vm.SelectedLambdaLibrary = "SAMPLE Unf";
            Assert.Equal("SAMPLE Unf", gslProvider.SelectedGeneSegmentLibrary(ChainType.Lambda).Name);
            vm.SelectedHeavyModel = vm.HeavyModels.Last();
            Assert.Equal(vm.HeavyModels.Last(), rmProvider.SelectedHeavyModelName);
        }

        [Fact]
        public void ImgtTableShowsEachRecordAndAMalformedOneWithItsParseMessage()
        {
            // The IMGT tab's table of the shipped reference file, with a record of four fields added.
            string fasta = File.ReadAllText(Path.Combine(root, @"dependencies\gene segments", "imgtrefseq_sample.fasta"))
                + ">X1|IGHV1*01|Homo sapiens|F\nACGT\n";
            string[] rows = IMGTAnnotation.AnnotationTable(fasta).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(IMGTAnnotation.Header, rows[0]);
            Assert.Equal(9, rows.Length);
            string[] first = rows[1].Split('\t');
            Assert.Equal(new[] { "SMPL0001", "IGHV1-S1*01", "Homo sapiens", "F" }, first.Take(4));
            Assert.Equal(IMGTAnnotation.Header.Split('\t').Length, first.Length);
            Assert.Equal("X1|IGHV1*01|Homo sapiens|F\tThe descriptor is malformed.", rows[8]);
        }

        [Fact]
        public void ReaderTakesFastqByItsExtensionAndTheSequencesAreAssessedAndDeduplicated()
        {
            string fastq = Path.Combine(root, "reads.fastq");
            File.WriteAllText(fastq, "@r1 sample\nACGTAC\n+\nIIIIII\n@r2\nACGTAC\n+\nIIIIII\n@r3\nACGTRC\n+\nIIIIII\n@r4\nACGTA\n+\nIIIII\n");
            FileManager fManager = new FileManager();
            PolymerCollection<DegNucEnc, byte> pc = fManager.readPolymerCollection(fastq);
            Assert.Equal("reads", pc.Name);
            Assert.True(pc.Contains("r1"));
            Assert.Equal(root, fManager.PCInputDirectory.FullName);

            Dictionary<string, bool> purities = Utilities.AssessPurities(pc);
            Assert.False(purities["r3"]);
            Assert.True(purities["r1"]);

            // r2 repeats r1, and r4 is r1 less its last base; r3 differs.
            var groups = Utilities.RemoveDuplicates(pc);
            Assert.Equal(2, groups.Count);
            var duplicates = groups.Single(g => g.Value.Count > 0);
            Assert.Equal(new[] { "r1", "r2", "r4" }, duplicates.Value.Select(p => p.UID).Append(duplicates.Key.UID).OrderBy(u => u));
        }

        [Fact]
        public void NewGeneIsPairedWithItsClosestLibraryMember()
        {
            PolymerCollection<DegNucEnc, byte> library = new PolymerCollection<DegNucEnc, byte>(
                ">IGHV1-1*01\n" + CalriVanTests.Germline + "\n>IGHV3-1*01\nCAGGTACAGCTGCAGGAGTCGGGCCCAGGACTGGTGAAGCCTTCGGAGACCCTGTCCCTCACCTGCACTGTCTCTGGTGGCTCCATCAGC\n",
                SequenceFileFormat.FASTA);
            char[] changed = CalriVanTests.Germline.ToCharArray();
            changed[40] = changed[40] == 'C' ? 'T' : 'C';
            Polymer<DegNucEnc, byte> query = new Polymer<DegNucEnc, byte>("new", new string(changed));

            // As AddSequenceToGeneSegmentLibrary does before it names the new allele.
            PolymerPair<DegNucEnc, byte, DegNucEnc, byte> pair = Utilities.FindBestMatch(query, library);
            Assert.Equal("IGHV1-1*01", pair.Polymer1.UID);
            MutationList muts = MutationFinder.GetMutations(pair, 0, 0, 0);
            Assert.Equal(1, muts.TotalSubstitutions);
        }

        [Fact]
        public void LikelihoodIsComputedFromThePartitionFilesOfAClone()
        {
            // A clone folder as Make partition writes it: the UCA row and the members, and a
            // clonogram whose root leaf is UCA.
            string clone = Directory.CreateDirectory(Path.Combine(root, "Partition", "Clone1")).FullName;
            File.WriteAllText(Path.Combine(clone, "HeavyIntermediates.fasta"),
                ">UCA\nACGTACGTACGTTTGA\n>a\nACGTACGTACGTTTGA\n>b\nACGTACGAACGTTTGA\n>c\nACGTACGTACCTTTGA\n");
            File.WriteAllText(Path.Combine(clone, "HeavyClonogram.nwk"), "(a:0.05,b:0.06,c:0.04,UCA:0.02);");

            // The steps of the Test UCA job on the folder Make partition wrote: its clones are in Partition.
            FileManager fManager = new FileManager();
            var providers = StartProviders();
            string dir = Assert.Single(fManager.GetDirectories(Path.Combine(root, "Partition")));
            PolymerCollection<DegNucEnc, byte> col = fManager.readPolymerCollection(Path.Combine(dir, "HeavyIntermediates.fasta"));
            string treeString = fManager.ReadText(Path.Combine(dir, "HeavyClonogram.nwk"), false);
            col.RemoveMember("UCA");
            var pa = new PolymerAlignment<DegNucEnc, byte>();
            foreach (Polymer<DegNucEnc, byte> p in col)
            {
                pa.AddAlignedMember(p, PolymerAlignment.MakeIdentityMap(p.Seq.Length));
            }
            KimuraEvolutionModel kem = new KimuraEvolutionModel(0.3, new double[] { 2.0 });
            DegNucPMFKernel dnpk = new DegNucPMFKernel(0.001, 0.9, kem);
            Polymer<PMFEnc, double[]> consensus = new AlignmentAnalyst<DegNucEnc, byte>(dnpk).GetAdditiveConsensus(pa);
            consensus.UID = "UCA";
            pa.SetReference(consensus, PolymerAlignment.MakeIdentityMap(pa.Length));
            FounderInferrer fi = new FounderInferrer(providers.Item2.SelectedGeneSegmentLibrary(ChainType.Heavy),
                new DegNucKernel(0.001, 0.9, kem), new LikelihoodDegNucKernel(0.001, 0.9, 0.3), null);

            Polymer<PMFEnc, double[]> likelihood = fi.ComputeLikelihood(treeString, pa);
            Assert.Equal(16, likelihood.Seq.Length);
            // Each site's PMF over A, C, G, T favours the base all three members share.
            Assert.All(likelihood.Seq, pmf => Assert.False(double.IsNaN(pmf.Sum())));
            Assert.Equal(Array.IndexOf(likelihood.Seq[0], likelihood.Seq[0].Max()), Array.IndexOf(new PMFEnc().FromChar('A'), 1.0));
        }

        [Fact]
        public void VolumeIsSplitIntoTwoGroups()
        {
            var similarity = new Dictionary<string, Dictionary<string, double>>
            {
                { "a1", new Dictionary<string, double> { { "a1", 10 }, { "a2", 9 }, { "b1", 1 }, { "b2", 2 } } },
                { "a2", new Dictionary<string, double> { { "a2", 10 }, { "b1", 2 }, { "b2", 1 } } },
                { "b1", new Dictionary<string, double> { { "b1", 10 }, { "b2", 9 } } },
                { "b2", new Dictionary<string, double> { { "b2", 10 } } },
            };
            // The split of lowest cross-group similarity, each group under the seed that names it.
            Dictionary<string, List<string>> partition = Utilities.PartitionBySimilarity(similarity);
            Assert.Equal(new[] { "a1 a2", "b1 b2" }, partition.Values.Select(g => string.Join(" ", g.OrderBy(n => n))).OrderBy(g => g));
            Assert.All(partition, group => Assert.Contains(group.Key, group.Value));
        }

        [Fact]
        public void LansatorFilesAreOrganizedByGroupInTheChosenFolder()
        {
            // The folder the user chose; the code names the key and the group folders with a
            // backslash after it, which on Linux is part of the file name.
            string chosen = Directory.CreateDirectory(Path.Combine(root, "batch")).FullName;
            File.WriteAllText(chosen + "\\sorting key.txt", "pair\tgroup\tl_c\np1\tG1\tK\np2\tG1\tL\np3\tG2\tK\n");
            File.WriteAllText(Path.Combine(chosen, "CollectedHeavies.fasta"), ">p1\nACGT\n>p2\nGGGG\n>p3\nTTTT\n");
            File.WriteAllText(Path.Combine(chosen, "CollectedKappas.fasta"), ">p1\nCCCC\n>p3\nAAAA\n");
            File.WriteAllText(Path.Combine(chosen, "CollectedLambdas.fasta"), ">p2\nGATC\n");
            Utilities.FManager = new FileManager();

            Assert.True(Utilities.OrganizeLansatorFiles(chosen));
            var heavies = new PolymerCollection<DegNucEnc, byte>(File.ReadAllText(chosen + "\\G1\\HeavyChains.fasta"), SequenceFileFormat.FASTA);
            Assert.Equal(new[] { "p1", "p2" }, heavies.GetUIDs().OrderBy(u => u));
            Assert.Contains(">p2", File.ReadAllText(chosen + "\\G1\\LambdaChains.fasta"));
            Assert.Contains(">p3", File.ReadAllText(chosen + "\\G2\\KappaChains.fasta"));

            // Without the sorting key nothing is done.
            Assert.False(Utilities.OrganizeLansatorFiles(Directory.CreateDirectory(Path.Combine(root, "empty")).FullName));
        }

        [Fact]
        public void EverySequenceOfAPacketStartsFromTheWorkersInitialFrequency()
        {
            GeneSegmentLibrary<DegNucEnc, byte> gsl = StartProviders().Item2.SelectedGeneSegmentLibrary(ChainType.Heavy);
            // A rearrangement of trimmed sample segments joined by two N regions.
            var segments = new PolymerCollection<DegNucEnc, byte>(File.ReadAllText(Path.Combine(root, @"dependencies\gene segments", "Gene segment libraries[SAMPLE].fasta")), SequenceFileFormat.FASTA);
            string v = segments["IGHV1-S1*01"].SeqAsString(), d = segments["IGHD1-S1*01"].SeqAsString(), j = segments["IGHJ-S1*01"].SeqAsString();
            Polymer<DegNucEnc, byte> p = new Polymer<DegNucEnc, byte>("r1", v.Substring(0, v.Length - 6) + "ACG" + d.Substring(7, d.Length - 15) + "ACG" + j.Substring(5));

            // The same sequence twice, by a worker whose initial frequency is not 0.3: both get the same scores.
            var worker = new rmWorker(gsl, new GapProbabilities(), 0.05, 5.0, p.Seq.Length, 1000, false);
            WorkCompletedEventArgs<TBKMath.ScoreManager2<RecombinationParameters>> done = null;
            worker.OnStepCompleted += (sender, e) => { };
            worker.OnWorkCompleted += (sender, e) => done = e;
            worker.Task(new Tuple<IEnumerable<Polymer<DegNucEnc, byte>>, int>(new List<Polymer<DegNucEnc, byte>> { p, p }, 0));
            Assert.Empty(done.Exceptions);
            var scores = new List<string>();
            foreach (TBKMath.ScoreManager2<RecombinationParameters> result in done.Results)
            {
                var line = new List<string>();
                foreach (TBKMath.ScoredObject<RecombinationParameters> so in result) line.Add(so.Item + " " + so.Score);
                scores.Add(string.Join("; ", line));
            }
            Assert.Equal(2, scores.Count);
            Assert.Equal(scores[0], scores[1]);
        }

        [Fact]
        public void RelativeNameWithALeadingBackslashIsWrittenInTheOutputFolder()
        {
            // WriteText's relative names begin with a backslash, as its documentation asks.
            FileManager fManager = new FileManager();
            fManager.OutputDirectory = Directory.CreateDirectory(Path.Combine(root, "out"));
            fManager.WriteText(@"\notes.txt", "text", true);
            Assert.Equal("text", File.ReadAllText(Path.Combine(root, "out", "notes.txt")));
        }

        [Fact]
        public void PairsAreDuplicatesOnlyWhenBothChainsMatch()
        {
            var heavies = new PolymerCollection<DegNucEnc, byte>(">h1\nACGTACGT\n>h2\nACGTACGT\n>h3\nACGTACGT\n", SequenceFileFormat.FASTA);
            var lights = new PolymerCollection<DegNucEnc, byte>(">h1\nGGCCAA\n>h2\nGGCCAA\n>h3\nGGCCTT\n", SequenceFileFormat.FASTA);
            Dictionary<string, List<string>> groups = Utilities.RemoveDuplicatePairs(heavies, lights);
            Assert.Equal(new List<string> { "h2" }, groups["h1"]);
            Assert.Empty(groups["h3"]);
        }
    }
}
