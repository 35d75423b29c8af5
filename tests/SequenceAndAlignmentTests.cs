using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CalriVan;
using TBKMath;
using Xunit;

namespace Tests
{
    public class SequenceAndAlignmentTests
    {
        private static readonly DegNucEnc enc = new DegNucEnc();

        private static Polymer<PMFEnc, double[]> pmfPolymer(string uid, string sequence)
        {
            return new Polymer<PMFEnc, double[]>(uid, enc.ToPMFs(enc.FromString(sequence)));
        }

        [Fact]
        public void InsertionBeforeAColumnGappedInBothIsCounted()
        {
            // Columns: A C G - T over A - - - T; the insertion CG ends at the column gapped in both.
            int[] map0 = { 0, 1, 2, 2, 3 }, map1 = { 0, 0, 0, 0, 1 };
            var deg = new PolymerPair<DegNucEnc, byte, DegNucEnc, byte>(
                new Polymer<DegNucEnc, byte>("q", "ACGT"), new Polymer<DegNucEnc, byte>("r", "AT"), map0, map1);
            Assert.Equal("2\tCG", MutationFinder.GetMutations(deg).Mutations.Single(m => m.Type == MutationType.Insertion).Detail);
            var pure = new PolymerPair<PureNucEnc, byte, PureNucEnc, byte>(
                new Polymer<PureNucEnc, byte>("q", "ACGT"), new Polymer<PureNucEnc, byte>("r", "AT"), map0, map1);
            Assert.Equal(2, MutationFinder.GetMutations(pure).NucleotidesInserted);
        }

        [Fact]
        public void AlignmentMutationsReachTheLastColumn()
        {
            // As the intermediates summary does: the UCA row of an aligned FASTA is the reference.
            SequenceFileReader.ReadFASTA(">UCA\nAC-GT\n>m\nACCGA\n", out Tuple<string, Dictionary<string, int[]>> aligned);
            var pa = new PolymerAlignment<DegNucEnc, byte>(new PolymerCollection<DegNucEnc, byte>(aligned.Item1, SequenceFileFormat.FASTA), aligned.Item2);
            pa.SetReference(TypeConverter.AsPolyPMF(pa["UCA"]), pa.Map["UCA"]);
            pa.RemoveMember("UCA");
            MutationList m = MutationFinder.GetMutations(pa, 0.01)["m"];
            Assert.Equal(1, m.NucleotidesInserted);
            Assert.Equal(1, m.TotalSubstitutions);
        }

        [Fact]
        public void MutationTextWithCrlfLineEndsIsRead()
        {
            string text = MutationList.Header + "\r\nr1\tSubstitution\t5\tA\tG\t1\tK\tR\r\n\r\n";
            Assert.Single(MutationList.FromString(text).Mutations);
            Assert.Equal(new[] { "r1" }, MutationList.FromStringToDictionary(text).Keys);
        }

        [Fact]
        public void FastqReadersTakeEmptyInputAndBlankLines()
        {
            string fastq = "@r1\nACGT\n+\nIIII\n\n@r2\nGG\n+\nAB\n\n";
            Assert.Empty(SequenceFileReader.ReadFASTQ(""));
            Assert.Equal(2, SequenceFileReader.ReadFASTQ(fastq).Count);
            Assert.Equal(0, SequenceFileReader<DegNucEnc, byte>.ReadFASTQ(new MemoryStream()).Count);
            Assert.Equal(2, SequenceFileReader<DegNucEnc, byte>.ReadFASTQ(new MemoryStream(Encoding.ASCII.GetBytes(fastq))).Count);
        }

        [Fact]
        public void FileNumbersAreReadTheSameUnderACommaLocale()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                PolymerCollection<PMFEnc, double[]> pc = SequenceFileReader.ReadNPMF(
                    "a\t1\t2\nA\t0.25\t1\nG\t0.25\t0\nT\t0.25\t0\nC\t0.25\t0\n-\t0\t0\nError\t0.75\t0\n");
                Assert.Equal(0.25, pc["a"].Seq[0][0]);

                var replicator = new GeneReplicator(new MemoryStream(Encoding.ASCII.GetBytes("NNNNN\t0.5\t1\t0\t0\n")));
                Assert.Equal(0.5, replicator.GetMutationRate(enc.FromString("ACGTA")));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ReplicatorLeavesSitesWhoseWindowMatchesNoMotif()
        {
            // Only the first window, ACGTA, is in the table; its centre G always makes a transition.
            var replicator = new GeneReplicator(new MemoryStream(Encoding.ASCII.GetBytes("ACGTA\t2\t1\t0\t0\n"))) { MutationRate = 0.5 };
            Assert.Equal("ACATACGT", new string(enc.ToChars(replicator.Mutate(enc.FromString("ACGTACGT")))));
            // Like the edge sites, sites without a table motif get rate 1 for the aligner.
            Assert.Equal(new double[] { 1, 1, 2, 1, 1, 1, 1, 1 }, replicator.GetMutationRates(new Polymer<DegNucEnc, byte>("s", "ACGTACGT")));
            replicator.NormalizeMutationRate(0.01, enc.FromString("ACGTACGT"));
            Assert.Equal(0.02, replicator.MutationRate, 10);
        }
    }
}
