/*
 * Tests for encoding, gap maps, mutation finding, file readers, a motif-driven replicator, gap
 * states on a tree, and the copying, conversion and merging of alignments. Most tests build small
 * sequences from strings with the shared encoder, run one operation and compare the result with
 * hand-worked values. The locale test changes the current culture and puts it back in a finally
 * block, so later tests never run under the comma locale.
 */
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
        /// <summary>
        /// Shared by every test to turn text into byte codes and back; it is read-only.
        /// </summary>
        private static readonly DegNucEnc enc = new DegNucEnc();

        /// <summary>
        /// Encodes the text to bytes, then turns each code into a probability vector, giving the
        /// PMF-typed polymer that references and pair partners need.
        /// </summary>
        private static Polymer<PMFEnc, double[]> pmfPolymer(string uid, string sequence)
        {
            return new Polymer<PMFEnc, double[]>(uid, enc.ToPMFs(enc.FromString(sequence)));
        }

        [Fact]
        public void GappedSequenceIsRebuiltFromItsMap()
        {
            byte[] seq = enc.FromString("-AC-G");
            // The map gives, for each column, the index of the last residue at or before it, or -1
            // before the first; "-AC-G" therefore maps to -1,0,1,1,2, with the gap at column 3
            // repeating 1.
            int[] map = Maps.GapsToMaps<DegNucEnc, byte>(ref seq);
            byte[] gapped = Maps.MapsToGaps<DegNucEnc, byte>(ref map, seq);
            Assert.Equal("-AC-G", new string(enc.ToChars(gapped)));
            Assert.Equal(new[] { -1, 0, 1, 1, 2 }, map);
        }

        [Fact]
        public void InsertionBeforeAColumnGappedInBothIsCounted()
        {
            // Columns: A C G - T over A - - - T; the insertion CG ends at the column gapped in both.
            int[] map0 = { 0, 1, 2, 2, 3 }, map1 = { 0, 0, 0, 0, 1 };
            // In map1 the value stays at 0 through columns 1 to 3, so r is gapped there; in map0
            // the value 2 repeats at column 3, so q is gapped only there, and the Detail is
            // expected as "2" and "CG" joined by a tab.
            var deg = new PolymerPair<DegNucEnc, byte, DegNucEnc, byte>(
                new Polymer<DegNucEnc, byte>("q", "ACGT"), new Polymer<DegNucEnc, byte>("r", "AT"), map0, map1);
            Assert.Equal("2\tCG", MutationFinder.GetMutations(deg).Mutations.Single(m => m.Type == MutationType.Insertion).Detail);
            // Run with the same maps, the pure-nucleotide encoder must agree and count two
            // inserted bases.
            var pure = new PolymerPair<PureNucEnc, byte, PureNucEnc, byte>(
                new Polymer<PureNucEnc, byte>("q", "ACGT"), new Polymer<PureNucEnc, byte>("r", "AT"), map0, map1);
            Assert.Equal(2, MutationFinder.GetMutations(pure).NucleotidesInserted);
        }

        [Fact]
        public void AlignmentMutationsReachTheLastColumn()
        {
            // As the intermediates summary does: the UCA row of an aligned FASTA is the reference.
            SequenceFileReader.ReadFASTA(">UCA\nAC-GT\n>m\nACCGA\n", out Tuple<string, Dictionary<string, int[]>> aligned);
            // Against UCA "AC-GT", m "ACCGA" has a C in the UCA gap and an A under the last T,
            // which gives one insertion and one substitution in the final column.
            var pa = new PolymerAlignment<DegNucEnc, byte>(new PolymerCollection<DegNucEnc, byte>(aligned.Item1, SequenceFileFormat.FASTA), aligned.Item2);
            // The UCA row becomes the PMF reference and keeps its own map; it is then removed so
            // that only m is scored.
            pa.SetReference(TypeConverter.AsPolyPMF(pa["UCA"]), pa.Map["UCA"]);
            pa.RemoveMember("UCA");
            MutationList m = MutationFinder.GetMutations(pa, 0.01)["m"];
            Assert.Equal(1, m.NucleotidesInserted);
            Assert.Equal(1, m.TotalSubstitutions);
        }

        [Fact]
        public void MutationTextWithCrlfLineEndsIsRead()
        {
            // The text has CRLF line ends and a trailing blank line, and both parsers must still
            // give exactly one mutation, keyed by the read name r1.
            string text = MutationList.Header + "\r\nr1\tSubstitution\t5\tA\tG\t1\tK\tR\r\n\r\n";
            Assert.Single(MutationList.FromString(text).Mutations);
            Assert.Equal(new[] { "r1" }, MutationList.FromStringToDictionary(text).Keys);
        }

        [Fact]
        public void FastqReadersTakeEmptyInputAndBlankLines()
        {
            // Each record is followed by a blank line; the string and stream readers must skip
            // these and return nothing for empty input.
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
            // In de-DE the decimal separator is a comma, so a parse that used the current culture
            // would misread "0.25".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                PolymerCollection<PMFEnc, double[]> pc = SequenceFileReader.ReadNPMF(
                    "a\t1\t2\nA\t0.25\t1\nG\t0.25\t0\nT\t0.25\t0\nC\t0.25\t0\n-\t0\t0\nError\t0.75\t0\n");
                // The first position's first probability must read as 0.25, not as a value scaled
                // by a misread separator.
                Assert.Equal(0.25, pc["a"].Seq[0][0]);
                // What the program writes it reads back the same.
                Assert.Equal(0.25, SequenceFileReader.ReadNPMF(Writer.WriteNPMF(pc["a"], new int[] { 0, 1 }))["a"].Seq[0][0]);
                // Both writers, one given a two-column map, must produce text that reads back to
                // the same value.
                Assert.Equal(0.25, SequenceFileReader.ReadNPMF(Polymer<PMFEnc, double[]>.ToNPMF(pc["a"]))["a"].Seq[0][0]);

                // The rate in the motif table must also parse under the comma locale; ACGTA is
                // expected to get 0.5.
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
            // Only index 2 changes, G to A; every other window misses the table, so those sites
            // stay as they were.
            Assert.Equal("ACATACGT", new string(enc.ToChars(replicator.Mutate(enc.FromString("ACGTACGT")))));
            // Like the edge sites, sites without a table motif get rate 1 for the aligner.
            Assert.Equal(new double[] { 1, 1, 2, 1, 1, 1, 1, 1 }, replicator.GetMutationRates(new Polymer<DegNucEnc, byte>("s", "ACGTACGT")));
            replicator.NormalizeMutationRate(0.01, enc.FromString("ACGTACGT"));
            // For a target of 0.01 on this sequence the rate is expected to be 0.02, compared to
            // ten places because it is computed in floating point.
            Assert.Equal(0.02, replicator.MutationRate, 10);
        }

        [Fact]
        public void GapStatesAccumulateAtInternalNodes()
        {
            // Column 2 is gapped in a but holds a G in b, which is the case the test checks.
            var pa = new PolymerAlignment<DegNucEnc, byte>(new PolymerCollection<DegNucEnc, byte>(">a\nAC-T\n>b\nACGT\n"));
            pa.SetReference(pmfPolymer("Reference", "ACGT"), PolymerAlignment.MakeIdentityMap(4));
            var analyst = new TreeAnalyst(pa, new KimuraEvolutionModel(0.3, new double[] { 2 }), 0.001, 0.9);
            var gaps = new Dictionary<string, double[][]>();
            // Leaves a and b hang under the internal node I1; the backward pass fills the
            // dictionary with per-column vectors for each node.
            analyst.ComputeGapPlacementsBackward2(new Tree<string>("(a:0.1,b:0.1)I1;"), gaps);
            Assert.Equal(new double[] { 1, 0, 1 }, gaps["I1"][2]);
        }

        [Fact]
        public void CollectionRefusesAnEncoderOfAnotherType()
        {
            var pc = new PolymerCollection<PureNucEnc, byte>();
            // A different encoder type is rejected with a plain Exception, and the collection
            // keeps its original encoder.
            Assert.Throws<Exception>(() => pc.Encoder = new DegNucEnc());
            Assert.IsType<PureNucEnc>(pc.Encoder);
        }

        [Fact]
        public void CopiedAndConvertedAlignmentsKeepTheirMapsAndReference()
        {
            var pa = new PolymerAlignment<DegNucEnc, byte>(new PolymerCollection<DegNucEnc, byte>(">a\nAC-GT\n>b\nACCGT\n"));
            // The copy constructor must keep a's gap at column 2 even before any reference is set.
            Assert.Equal(GapType.Open, new PolymerAlignment<DegNucEnc, byte>(pa).IsGap("a", 2));

            pa.SetReference(pmfPolymer("Reference", "ACCGT"), PolymerAlignment.MakeIdentityMap(5));
            var copy = new PolymerAlignment<DegNucEnc, byte>(pa);
            Assert.Equal(pa.RefSeq(3), copy.RefSeq(3));

            PolymerAlignment<PMFEnc, double[]> pmf = PolymerAlignment<DegNucEnc, byte>.ToPolymerPMFAlignment(pa);
            Assert.Equal(GapType.Open, pmf.IsGap("a", 2));
            Assert.Equal(pa.RefSeq(3), pmf.RefSeq(3));
            // Removing a key from the converted alignment's map must leave the source's map
            // intact, so the two do not share one dictionary.
            pmf.Map.Remove("b");
            Assert.True(pa.Map.ContainsKey("b"));
        }

        [Fact]
        public void MemberOverhangingTheReferenceStartIsAdded()
        {
            var pa = new PolymerAlignment<DegNucEnc, byte>();
            pa.AddAlignedMember(new Polymer<DegNucEnc, byte>("a", "ACGT"), PolymerAlignment.MakeIdentityMap(4));
            pa.SetReference(pmfPolymer("Reference", "ACGT"), PolymerAlignment.MakeIdentityMap(4));
            // b starts two bases before the reference; c, added after it, does not.
            pa.AddMemberViaPair(new PolymerPair<DegNucEnc, byte, PMFEnc, double[]>(
                new Polymer<DegNucEnc, byte>("b", "TTACGT"), pmfPolymer("r", "ACGT"), new[] { 0, 1, 2, 3, 4, 5 }, new[] { -1, -1, 0, 1, 2, 3 }));
            // b's two leading T bases add two columns before the reference, so a's earlier map
            // shifts to -1,-1,0,1,2,3, while b keeps an identity map over six columns.
            pa.AddMemberViaPair(new PolymerPair<DegNucEnc, byte, PMFEnc, double[]>(
                new Polymer<DegNucEnc, byte>("c", "ACGA"), pmfPolymer("r", "ACGT"), new[] { 0, 1, 2, 3 }, new[] { 0, 1, 2, 3 }));
            Assert.Equal(new[] { -1, -1, 0, 1, 2, 3 }, pa.Map["a"]);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, pa.Map["b"]);
            // c, added after the shift, is placed on the widened columns as well.
            Assert.Equal(new[] { -1, -1, 0, 1, 2, 3 }, pa.Map["c"]);
        }

        [Fact]
        public void AddingAMemberKeepsTheAlignmentsTrailingColumns()
        {
            // a runs two bases past the end of the germline, so the alignment has two more columns
            // than the pair of b, which does not.
            string germline = CalriVanTests.Germline;
            int n = germline.Length;
            // The reference's last index repeats over the two extra columns, where a's TT
            // overhangs the germline.
            int[] refMap = PolymerAlignment.MakeIdentityMap(n).Concat(new[] { n - 1, n - 1 }).ToArray();
            var pa = new PolymerAlignment<DegNucEnc, byte>(new PolymerPair<DegNucEnc, byte, PMFEnc, double[]>(
                new Polymer<DegNucEnc, byte>("a", germline + "TT"), pmfPolymer("UCA", germline), PolymerAlignment.MakeIdentityMap(n + 2), refMap));
            Assert.True(pa.AddAndAlignMember(new PolymerPair<DegNucEnc, byte, PMFEnc, double[]>(
                new Polymer<DegNucEnc, byte>("b", germline), pmfPolymer("UCA", germline), PolymerAlignment.MakeIdentityMap(n), PolymerAlignment.MakeIdentityMap(n)), 0.001, 0.9));
            // Adding b, which does not reach the overhang, must keep all n+2 columns and leave a's
            // map unchanged; b's last residue repeats over the trailing columns.
            Assert.Equal(n + 2, pa.Length);
            Assert.Equal(PolymerAlignment.MakeIdentityMap(n + 2), pa.Map["a"]);
            Assert.Equal(refMap, pa.Map["b"]);
        }

        [Fact]
        public void ThreeWayMergeEndsWhenTheMainMapRunsOutFirst()
        {
            Dictionary<string, List<int>> merged = PolymerAlignment.MergeMaps(
                new[] { 0, 1 }, new[] { 0, 1, 2, 3 }, new[] { new[] { 0, 1, 2 }, new[] { 0, 1, 2 } });
            // The first map has only two entries, yet each merged list must end at its own input's
            // last index (1, 3 and 2), so no input is cut short when the first map runs out.
            Assert.Equal(new[] { 1, 3, 2 }, new[] { merged["0"].Last(), merged["1"].Last(), merged["R"].Last() });
        }
    }
}
