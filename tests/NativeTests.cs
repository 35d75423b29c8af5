/*
 * Exercises the tree and alignment wrappers on small inputs. GeneTree and DnamlSharp.GeneTree
 * build, grow, shrink and refine trees from FASTA rows. DNAMLWrapper runs on a PolymerAlignment
 * with a separate reference and reroots Newick text, and ClustalWrapper aligns unaligned
 * sequences. CloanAnalyst grows a clone's heavy-chain tree one member at a time. Most tests share
 * the Aligned rows and read tree shapes back only through Leaves, so they check names and counts
 * rather than exact topologies. The culture test changes the thread's current culture and restores
 * it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ARALib;
using CalriVan;
using TBKMath;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tree and alignment jobs through the C# wrappers of the native libraries, which run
    /// Debian's dnaml and clustalw.
    /// </summary>
    public class NativeTests
    {
        /// <summary>Four aligned rows: a reference and three members, one with a gap.</summary>
        private const string Aligned =
            ">UCA\nGAGGTGCAGCTGGTGGAGTCTGGGGGAGGCTTGGTACAGCC\n" +
            ">member-with-a-long-name-1\nGAGGTGCAGCTGGTGGAGTCTGGGGGAGGCTTGGTACAGTC\n" +
            ">member-with-a-long-name-2\nGAGGTGCAGCTGGTCGAGTCTGGGGCAGGCTTGGTACAGTC\n" +
            ">m3\nGAGGTACAGCTGGTCGAGTC---GGCAGGCTTGGTACAGTC\n";

        /// <summary>The leaf names of a Newick tree.</summary>
        private static List<string> Leaves(string newick)
        {
            // The regex takes each name that follows an opening parenthesis or a comma, up to the
            // next parenthesis, comma, colon or semicolon. Branch lengths are therefore dropped,
            // and a label after a closing parenthesis, such as a root name, is not counted.
            // Ordinal sorting puts upper case first: "UCA" comes before "m3", and "m3" before
            // "member-..." because '3' sorts before 'e'.
            return Regex.Matches(newick, @"[(,]([^(),:;]+)").Select(m => m.Groups[1].Value).OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        [Fact]
        public void GeneTreeOfFourAlignedSequencesNamesThemAllAndHasALikelihood()
        {
            // Each row in Aligned is 41 columns long, m3's three gaps included; default
            // TreeOptions are used.
            GeneTree tree = new GeneTree(Aligned, new TreeOptions());

            Assert.Equal(new List<string> { "UCA", "m3", "member-with-a-long-name-1", "member-with-a-long-name-2" }, Leaves(tree.NewickTree));
            Assert.EndsWith(";", tree.NewickTree);
            // The value must be negative, so it is read as a log-likelihood rather than a
            // probability.
            Assert.True(tree.Likelihood < 0);
            // With default options the tree comes without ancestral sequences.
            Assert.Null(tree.AncestorSequences);
        }

        [Fact]
        public void CloneOfOneMemberStillGetsItsTree()
        {
            // The clonal UCA job aligns a clone of one member with its reference only: two rows,
            // which dnaml alone cannot take.
            string two = string.Join("\n", Aligned.Split('\n').Take(4)) + "\n";
            // Take(4) keeps the UCA header and row and member 1's header and row; the added
            // newline ends the last record.
            GeneTree tree = new GeneTree(two, new TreeOptions());

            Assert.Equal(new List<string> { "UCA", "member-with-a-long-name-1" }, Leaves(tree.NewickTree));
            // Rerooting on UCA makes the two-leaf tree read as UCA over a single child, whichever
            // way dnaml returned it.
            Tree<string> parsed = Tree<string>.Reroot(new Tree<string>(tree.NewickTree), "UCA");
            Assert.Equal("member-with-a-long-name-1", Assert.Single(parsed.Children).Name);
            Assert.True(tree.Likelihood < 0);
        }

        [Fact]
        public void RowsOfUnequalLengthMakeGeneTreeThrow()
        {
            // Only the UCA row ends in GGTACAGCC, so it alone loses two bases and is 39 long
            // against 41 for the others.
            string ragged = Aligned.Replace("GGTACAGCC\n", "GGTACAG\n");
            Exception e = Assert.ThrowsAny<Exception>(() => new GeneTree(ragged, new TreeOptions()));
            // The exception type is left open; only its message is checked.
            Assert.Equal("error in MakeTree", e.Message);
        }

        [Fact]
        public void CloneGrowsItsHeavyChainTreeOneMemberAtATime()
        {
            // Reads the sample files straight from the test output folder rather than from a
            // laid-out temporary copy.
            string folder = Path.Combine(AppContext.BaseDirectory, "dependencies", "gene segments");
            var segments = new PolymerCollection<DegNucEnc, byte>(File.ReadAllText(Path.Combine(folder, "Gene segment libraries[SAMPLE].fasta")), SequenceFileFormat.FASTA);
            var annotations = GeneSegmentAnnotation.FromString(File.ReadAllText(Path.Combine(folder, "Gene segment libraries[SAMPLE]Annotations.txt")));
            GeneSegmentLibrary<DegNucEnc, byte> library = new GeneSegmentLibraryBuilder<DegNucEnc, byte>(segments, annotations).BuildLibrary("Homo sapiens", ChainType.Heavy, null);
            RecombinationModel model = RecombinationModel.ComputeUniformPrior(library);
            // The same branch time feeds the Kimura model, the likelihood kernel and the analyst.
            double time = 0.02;
            var kem = new KimuraEvolutionModel(time, new double[] { 2.0 });
            var inferrer = new FounderInferrer(library, new DegNucKernel(1e-3, 0.9, kem), new LikelihoodDegNucKernel(1e-3, 0.9, time), model);

            // One rearrangement (V, N, D, N, J) and members that share some of their mutations.
            DegNucEnc enc = new DegNucEnc();
            // Each V and D is followed by GGT as a three-base N region; the J ends the
            // rearrangement with nothing after it.
            string rearranged = "";
            foreach (string uid in new[] { "IGHV1-S1*01", "IGHD1-S1*01", "IGHJ-S1*01" })
            {
                rearranged += enc.ToString(segments[uid].Seq) + (uid.StartsWith("IGHJ") ? "" : "GGT");
            }
            // Every member carries the mutation at 20; s2 extends s1, s4 extends s3 and s5 extends
            // s2, which gives nested families. Every position must lie inside the rearranged
            // sequence, which reaches at least index 260.
            int[][] mutations = { new[] { 20, 100 }, new[] { 20, 100, 150 }, new[] { 20, 200 }, new[] { 20, 200, 250 }, new[] { 20, 100, 150, 260 } };
            var analyst = new CloanAnalyst(time, library, null, model, null, new DegNucPMFKernel(1e-3, 0.9, kem)) { OverlapMin = 0.01 };
            for (int i = 0; i < mutations.Length; i++)
            {
                char[] seq = rearranged.ToCharArray();
                foreach (int p in mutations[i])
                {
                    // Toggles each listed base: an A becomes G and any other letter becomes A, so
                    // every listed position differs from the germline.
                    seq[p] = seq[p] == 'A' ? 'G' : 'A';
                }
                Singlet singlet = inferrer.CreateSinglet(new Polymer<DegNucEnc, byte>("s" + (i + 1), new string(seq)));
                Assert.True(analyst.TryAddMember(singlet));
                Assert.Equal(i + 1, analyst.Cloan.Count);
                // The tree is compared only once the clone has two members. Its leaves are then
                // every member so far plus the heavy-chain reference UID.
                if (i > 0)
                {
                    var expected = Enumerable.Range(1, i + 1).Select(k => "s" + k).Append(analyst.Cloan.HeavyChainAlignment.Reference.UID).OrderBy(s => s, StringComparer.Ordinal).ToList();
                    Assert.Equal(expected, Leaves(analyst.Cloan.HTreeDescriptor));
                }
            }
        }

        [Fact]
        public void DnamlWrapperReturnsATreeRootedOnTheReference()
        {
            // Skip(2) drops the UCA header and row, so the alignment holds only the three members.
            // The UCA row at index 1 becomes the reference through an identity map of its 41
            // columns.
            var rows = new PolymerCollection<DegNucEnc, byte>(string.Join("\n", Aligned.Split('\n').Skip(2)), SequenceFileFormat.FASTA);
            var alignment = new PolymerAlignment<DegNucEnc, byte>(rows);
            string reference = Aligned.Split('\n')[1];
            Assert.True(alignment.SetReference(new Polymer<PMFEnc, double[]>("UCA", reference), PolymerAlignment.MakeIdentityMap(reference.Length)));

            // Item2 holds dnaml's text output, checked at the end for the likelihood line.
            Tuple<Tree<Polymer<DegNucEnc, byte>>, string> result = DNAMLWrapper.RunDNAML(alignment);

            Tree<Polymer<DegNucEnc, byte>> tree = result.Item1;
            Assert.Equal("UCA", tree.Name);
            var leaves = new List<string>();
            // Depth-first walk with an explicit stack, starting from the root's children and
            // collecting every childless node.
            var stack = new Stack<Tree<Polymer<DegNucEnc, byte>>>(tree.Children);
            while (stack.Count > 0)
            {
                Tree<Polymer<DegNucEnc, byte>> node = stack.Pop();
                if (node.Children.Count == 0)
                {
                    leaves.Add(node.Name);
                    // Each leaf carries its gapped row.
                    Assert.Equal(reference.Length, node.Contents.Seq.Length);
                }
                foreach (Tree<Polymer<DegNucEnc, byte>> child in node.Children)
                {
                    stack.Push(child);
                }
            }
            Assert.Equal(new List<string> { "m3", "member-with-a-long-name-1", "member-with-a-long-name-2" }, leaves.OrderBy(s => s, StringComparer.Ordinal).ToList());
            Assert.Contains("Ln Likelihood", result.Item2);
        }

        [Fact]
        public void DnamlWrapperRootsOnAReferenceListedFirstOrWithALongName()
        {
            // With the reference listed first, its branch length 0.1 moves onto the group of the
            // other nodes. That group becomes the root's only child, and the reference name
            // becomes the root label.
            Assert.Equal("((0:0.2,(1:0.3,2:0.4):0.5):0.1)UCA;", DNAMLWrapper.RerootNewick("(UCA:0.1,0:0.2,(1:0.3,2:0.4):0.5);", "UCA"));

            var rows = new PolymerCollection<DegNucEnc, byte>(string.Join("\n", Aligned.Split('\n').Skip(2)), SequenceFileFormat.FASTA);
            var alignment = new PolymerAlignment<DegNucEnc, byte>(rows);
            string reference = Aligned.Split('\n')[1];
            // The full reference name must come back as the root name.
            Assert.True(alignment.SetReference(new Polymer<PMFEnc, double[]>("UCA-of-the-clone", reference), PolymerAlignment.MakeIdentityMap(reference.Length)));
            Tree<Polymer<DegNucEnc, byte>> tree = DNAMLWrapper.RunDNAML(alignment).Item1;
            Assert.Equal("UCA-of-the-clone", tree.Name);
            // Leaves skips the root label after the closing parenthesis, so 3 counts the members
            // only.
            Assert.Equal(3, Leaves(tree.GetDescriptor()).Count);
        }

        [Fact]
        public void DnamlWrapperWritesAndReadsRatesWithPointsUnderACommaCulture()
        {
            // All four rows, UCA included, with no reference set.
            var rows = new PolymerCollection<DegNucEnc, byte>(Aligned, SequenceFileFormat.FASTA);
            var alignment = new PolymerAlignment<DegNucEnc, byte>(rows);
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // de-DE writes decimals with a comma, yet the output must still show the rate 2.5
                // as "2.500".
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // categoryMap gives one rate category per column: 20 columns of category 1 and 21
                // of category 2, matching the 41 columns of each row.
                Assert.Contains("2.500", DNAMLWrapper.RunDNAML(alignment, new[] { 1.0, 2.5 }, categoryMap: new string('1', 20) + new string('2', 21)).Item2);
                // A gamma run with two categories; its rates are parsed back from the output under
                // the same comma culture.
                Tuple<Tree<Polymer<DegNucEnc, byte>>, string> result = DNAMLWrapper.RunDNAML(alignment, gammaCategories: 2, cv: 0.5);
                Assert.NotNull(result.Item1);
                // The rate of each HMM state, read back from dnaml's output.
                Assert.Equal(new List<double> { 0.691, 1.809 }, DNAMLWrapper.ParseDNAMLOutput(result.Item2).Item1);
            }
            finally
            {
                // Restoring the culture in finally keeps later tests off de-DE even when an assert
                // fails.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RemoveLastAfterAOneSequenceRangeUndoesOnlyThatSequence()
        {
            // lines holds header and row pairs for UCA, member 1, member 2 and m3 at indexes 0 to
            // 7.
            string[] lines = Aligned.Split('\n');
            // three is the first three records; range adds m4, which is m3's row with each gap
            // turned to T.
            string three = string.Join("\n", lines.Take(6)) + "\n";
            var range = new List<FastaSequence> { new FastaSequence { Id = "m4", Sequence = lines[7].Replace('-', 'T') } };

            GeneTree tree = new GeneTree(three, new TreeOptions());
            // m3 is added on its own first, so RemoveLast must undo only the later one-sequence
            // range and give back this tree, with four sequences left.
            Assert.True(tree.Add("m3", lines[7]));
            string afterAdd = tree.NewickTree;
            Assert.True(tree.AddRange(range));
            Assert.True(tree.RemoveLast());
            Assert.Equal(afterAdd, tree.NewickTree);
            Assert.Equal(4, tree.getNumSeq());

            // DnamlSharp.GeneTree must undo the same range in the same way.
            DnamlSharp.GeneTree other = new DnamlSharp.GeneTree(three, new TreeOptions());
            Assert.True(other.Add("m3", lines[7]));
            afterAdd = other.NewickTree;
            Assert.True(other.AddRange(range));
            Assert.True(other.RemoveLast());
            Assert.Equal(afterAdd, other.NewickTree);
        }

        [Fact]
        public void RefineRenewsTheAncestorsOfTheChangedTree()
        {
            // A poor user tree is evaluated first; refine searches and finds a better one.
            var options = new TreeOptions { Flags = "5", UserTree = "((UCA,m3),(member-with-a-long-name-1,member-with-a-long-name-2));" };
            GeneTree tree = new GeneTree(Aligned, options);
            string ancestors = tree.AncestorSequences;
            double like = tree.Likelihood;
            // refine must raise the likelihood and replace AncestorSequences; for
            // DnamlSharp.GeneTree only the ancestors are compared.
            tree.refine();
            Assert.True(tree.Likelihood > like);
            Assert.NotEqual(ancestors, tree.AncestorSequences);

            DnamlSharp.GeneTree other = new DnamlSharp.GeneTree(Aligned, options);
            ancestors = other.AncestorSequences;
            other.refine();
            Assert.NotEqual(ancestors, other.AncestorSequences);
        }

        [Fact]
        public void ClustalAlignsThreeSequencesOneWithADeletionIntoRowsOfEqualLength()
        {
            string germline = CalriVanTests.Germline;
            // The second record loses the six bases at indexes 30 to 35, and the third changes one
            // letter inside each GGTACAG, which keeps its length.
            var pc = new PolymerCollection<DegNucEnc, byte>(
                ">first\n" + germline + "\n>short one\n" + germline.Remove(30, 6) + "\n>third\n" + germline.Replace("GGTACAG", "GGTTCAG") + "\n",
                SequenceFileFormat.FASTA);

            PolymerAlignment<DegNucEnc, byte> aligned = ClustalWrapper.RunClustalW(pc);

            // The deletion is the only length difference, so the alignment is as long as the
            // germline. The short row carries exactly six gaps, and the first row is the germline
            // with none.
            Assert.Equal(germline.Length, aligned.Length);
            Assert.Equal(3, aligned.Count);
            string shortRow = aligned.AlignedMemberAsString("short one");
            Assert.Equal(germline.Length, shortRow.Length);
            Assert.Equal(6, shortRow.Count(c => c == '-'));
            Assert.Equal(germline, aligned.AlignedMemberAsString("first"));
        }
    }
}
