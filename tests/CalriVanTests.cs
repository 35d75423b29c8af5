using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CalriVan;
using Xunit;

// Several classes keep static state (GeneReplicator's motif tables, the current directory the
// FileManager reads from), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CalriVanTests
    {
        /// <summary>The germline-like sequence most tests start from.</summary>
        public const string Germline = "GAGGTGCAGCTGGTGGAGTCTGGGGGAGGCTTGGTACAGCCTGGGGGGTCCCTGAGACTCTCCTGTGCAGCCTCTGGATTCACCTTTAGC";

        [Fact]
        public void FastaAndFastqAreReadAndWrittenBack()
        {
            var fasta = new PolymerCollection<DegNucEnc, byte>(">a\nACGTN\nacgt\n\n>b\nGGCC\n", SequenceFileFormat.FASTA);
            Assert.Equal("ACGTNACGT", new string(new DegNucEnc().ToChars(fasta["a"].Seq)));
            var again = new PolymerCollection<DegNucEnc, byte>(fasta.ToString(SequenceFileFormat.FASTA), SequenceFileFormat.FASTA);
            Assert.Equal(fasta.GetUIDs(), again.GetUIDs());
            Assert.Equal(fasta["a"].Seq, again["a"].Seq);

            var fastq = new PolymerCollection<DegNucEnc, byte>("@r1\nACGT\n+\nII#5\n@r2\nGG\n+\nAB\n", SequenceFileFormat.FASTQ);
            Assert.Equal(2, fastq.Count);
            var fastqAgain = new PolymerCollection<DegNucEnc, byte>(fastq.ToString(SequenceFileFormat.FASTQ), SequenceFileFormat.FASTQ);
            Assert.Equal(fastq["r1"].Qual, fastqAgain["r1"].Qual);
            Assert.Equal(fastq["r2"].Seq, fastqAgain["r2"].Seq);
        }

        [Fact]
        public void FastqRecordWithQualityOfAnotherLengthIsRefused()
        {
            Assert.Throws<ArgumentException>(() => SequenceFileReader.ReadFASTQ("@r1\nACGT\n+\nII\n"));
        }

        /// <summary>Aligns two sequences as the app's pairwise jobs do.</summary>
        public static PolymerPair<DegNucEnc, byte, DegNucEnc, byte> Align(string query, string reference)
        {
            var kernel = new DegNucLocKernel(1e-3, 0.9, new KimuraEvolutionModel(0.3, new double[] { 2 }));
            var aligner = new PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte>(kernel);
            kernel.Polymer0 = new Polymer<DegNucEnc, byte>("query", query);
            kernel.Polymer1 = new Polymer<DegNucEnc, byte>("reference", reference);
            return aligner.TraceBack(aligner.FillScoreMatrix(1.0, 1.0));
        }

        [Fact]
        public void AlignmentWithADeletionAndASubstitutionGivesThoseMutations()
        {
            // The mutated copy lacks three bases (positions 30-32) and has one substitution at 60.
            StringBuilder copy = new StringBuilder(Germline.Remove(30, 3));
            copy[57] = copy[57] == 'A' ? 'G' : 'A';
            var pair = Align(copy.ToString(), Germline);

            int gapColumns = 0;
            for (int p = 0; p < pair.Length; p++)
            {
                if (pair.IsGap(0, p) != GapType.None) { gapColumns++; }
            }
            Assert.Equal(3, gapColumns);

            MutationList mutations = MutationFinder.GetMutations(pair, 0, 0, 0);
            Assert.Equal(1, mutations.TotalSubstitutions);
            Assert.Equal(3, mutations.NucleotidesDeleted + mutations.NucleotidesInserted);
            Assert.Contains(mutations.Mutations, m => m.Type == MutationType.Substitution && m.Position == 60);
        }

        [Fact]
        public void CodonsTranslateByTheStandardCode()
        {
            Assert.Equal("C", Translator.Translate("TGT"));
            Assert.Equal("W", Translator.Translate("tgg"));
            Assert.Equal("*", Translator.Translate("TAA"));
            Assert.Equal("X", Translator.Translate("TN-"));
        }

        [Fact]
        public void ReplicatorMutatesEveryInnerSiteByTheMotifTable()
        {
            // One motif that matches every window: always mutable, always a transition.
            var table = new MemoryStream(Encoding.ASCII.GetBytes("NNNNN\t1\t1\t0\t0\n"));
            var replicator = new GeneReplicator(table) { MutationRate = 1.0 };
            DegNucEnc enc = new DegNucEnc();
            byte[] mutated = replicator.Mutate(enc.FromString("ACGTACGT"));
            // The first and last two sites have no full window and stay; the rest undergo a
            // transition (A<->G, C<->T).
            Assert.Equal("ACACGTGT", new string(enc.ToChars(mutated)));

            replicator.MutationRate = 0;
            Assert.Equal("ACGTACGT", new string(enc.ToChars(replicator.Mutate(enc.FromString("ACGTACGT")))));
        }

        [Fact]
        public void EncodersHandleTheGapAndUnknownCharacters()
        {
            // The gap code 16 shares no base with A and matches only itself.
            Assert.Equal(0.0, DegNucEnc.InnerProduct(16, 1));
            Assert.Equal(1.0, DegNucEnc.InnerProduct(16, 16));

            PureNucEnc pure = new PureNucEnc();
            Assert.Equal("AC-T", pure.ToString(pure.FromString("AC-T")));

            // An unknown character has no mass, prints as '#', and the invalid value is not valid.
            PMFEnc pmf = new PMFEnc();
            Assert.Equal("A#C", pmf.ToString(pmf.FromString("AXC")));
            Assert.False(pmf.IsValid(pmf.InvalidValue));
        }

        [Fact]
        public void PmfTextRoundTripsUnderADecimalCommaCulture()
        {
            CultureInfo before = CultureInfo.CurrentCulture;
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            try
            {
                CultureInfo.CurrentCulture = comma;
                PMFEnc enc = new PMFEnc();
                double[][] seq = { new double[] { 0.25, 0.5, 0.125, 0.125, 0 }, new double[] { 1, 0, 0, 0, 0 } };
                Assert.Equal(seq, enc.FromStringNative(enc.ToStringNative(seq)));
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }
        }

        [Fact]
        public void JukesCantorTypeProbabilitiesSumToOne()
        {
            double p = 0.75 * (1 - Math.Exp(-0.5));
            double[] types = new JCEvolutionModel(0.1).TypeProbabilities(0.5);
            Assert.Equal(new double[] { 1 - p, p / 3, 2 * p / 3 }, types);
            Assert.Equal(1.0, types.Sum(), 12);
        }

        [Fact]
        public void LikelihoodPureNucKernelSkipsReferenceGapsAndScoresUnmatchedQuery()
        {
            var kernel = new LikelihoodPureNucKernel(1e-3, 0.9, 0.1);
            kernel.Polymer1 = new Polymer<PureNucEnc, byte>("reference", "A-G");
            // Skipping the reference gap symbol is free, whether the gap opens or continues there.
            Assert.Equal(0.0, kernel.OpenGapScore0(0, 1));
            Assert.Equal(0.0, kernel.ContinueGapScore0(0, 1));

            // An unmatched query base scores as a base drawn evenly from the four.
            kernel.Polymer0 = new Polymer<PMFEnc, double[]>("query", "AR");
            Assert.Equal(new double[] { Math.Log(0.25), Math.Log(0.25) }, kernel.UnmatchedScoreArray0);
        }

        [Fact]
        public void PmfKernelScoresAlikeFromEitherConstructor()
        {
            var a = new Polymer<PMFEnc, double[]>("a", "ACGT");
            var b = new Polymer<PMFEnc, double[]>("b", "ACGA");
            var set = new PMFKernel(1e-3, 0.9) { Polymer0 = a, Polymer1 = b };
            var built = new PMFKernel(1e-3, 0.9, a, b);
            Assert.Equal(set.ComparisonScore(0, 0), built.ComparisonScore(0, 0));
            Assert.Equal(set.UnmatchedScoreArray0, built.UnmatchedScoreArray0);
            Assert.Equal(set.UnmatchedScoreArray1, built.UnmatchedScoreArray1);
        }

        [Fact]
        public void AverageSequenceWeighsAResidueAgainstAnInternalGap()
        {
            var s0 = new Polymer<PMFEnc, double[]>("s0", "AGT");
            var s1 = new Polymer<PMFEnc, double[]>("s1", "AT");
            var pair = new PolymerPair<PMFEnc, double[], PMFEnc, double[]>(s0, s1, new[] { 0, 1, 2 }, new[] { 0, 0, 1 });
            // Column 1 holds G in sequence 0 and a gap in sequence 1, with equal weights.
            var average = PairAnalyst.GetAverageSequence(pair, new double[] { 1, 1 });
            Assert.Equal(new double[] { 0, 0.5, 0, 0, 0.5 }, average.Seq[1]);
        }

        /// <summary>The score of a global end, with a flat reference unmatched cost when below 1.</summary>
        static double GlobalEndScore(string query, string reference, double rowScore)
        {
            var kernel = new DegNucLocKernel(1e-3, 0.9, new KimuraEvolutionModel(0.3, new double[] { 2 }));
            var aligner = new PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte>(kernel);
            kernel.Polymer0 = new Polymer<DegNucEnc, byte>("query", query);
            kernel.Polymer1 = new Polymer<DegNucEnc, byte>("reference", reference);
            aligner.FillScoreMatrix(1.0, rowScore, null, null, true, false);
            return aligner.AlignmentScore;
        }

        [Fact]
        public void ReferenceOnlyStepsAtTheEndsScoreAsElsewhere()
        {
            // A trailing reference base costs its unmatched score, here -2.
            Assert.Equal(GlobalEndScore(Germline, Germline, -2) - 2, GlobalEndScore(Germline, Germline + "A", -2), 6);
            // A trailing reference gap symbol is skipped free in the last column as in the
            // interior; the trailing query base then costs its unmatched score, log(1/4).
            Assert.Equal(GlobalEndScore(Germline, Germline, 1) - Math.Log(4), GlobalEndScore(Germline + "T", Germline + "-", 1), 6);
        }

        [Fact]
        public void DegNucKernelAlignsAQueryHoldingAGapSymbol()
        {
            var kernel = new DegNucKernel(1e-3, 0.9, new KimuraEvolutionModel(0.3, new double[] { 2 }));
            var aligner = new PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte>(kernel);
            kernel.Polymer0 = new Polymer<DegNucEnc, byte>("query", Germline.Insert(45, "-"));
            kernel.Polymer1 = new Polymer<DegNucEnc, byte>("reference", Germline);
            // The gap symbol is skipped as a query-only column; every base still pairs.
            var pair = aligner.TraceBack(aligner.FillScoreMatrix(1.0, 1.0));
            Assert.Equal(Germline.Length + 1, pair.Length);
        }
    }
}
