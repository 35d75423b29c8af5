using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARALib;
using CalriVan;
using Cloanalyst;
using TBKMath;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs of the app run through the methods their handlers call. Annotate gene segments,
    /// Expected mutations, Synthesize and Recombination parameters to GSAlign are not here: their
    /// methods need WPF types (OpenFileDialog, UserControl, Window) that the test-only
    /// PresentationFramework does not hold.
    /// </summary>
    public class JobTests : ShippedDataFolder
    {
        [Fact]
        public void StructureVolumeHangsEachNearDuplicateBelowItsPartner()
        {
            // Two families of two: a sequence and a copy with one substitution (C to A at 40 and 50).
            string a = CalriVanTests.Germline;
            string b = new string(a.Reverse().ToArray());
            var pc = new PolymerCollection<DegNucEnc, byte>(">a1|1\n" + a + "\n>a2|2\n" + a.Remove(40, 1).Insert(40, "A")
                + "\n>b1|3\n" + b + "\n>b2|4\n" + b.Remove(50, 1).Insert(50, "A") + "\n", SequenceFileFormat.FASTA);

            // As the handler splits it: the tree on ids, the compatibilities, the route traces.
            string[] sections = GeneSegmentLibraryProvider.StructureVolumeAsymmetric(pc).Split('$');
            Tree<bool> tree = new Tree<bool>(sections[0]);
            Assert.Equal("NULL", tree.Name);
            Assert.Equal(new[] { "1 2", "3 4" }, tree.Children
                .Select(top => string.Join(" ", new[] { top.Name, Assert.Single(top.Children).Name }.OrderBy(n => n))).OrderBy(p => p));
            Assert.All(tree.Children, top => Assert.True(top.Children[0].BranchLength > 0));

            // No pair is flagged as reverse-complemented, so every member is False; rows are named by id.
            string[] compat = sections[1].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Assert.Equal("UID\tCompatibility", compat[0]);
            Assert.Equal(new[] { "1\tFalse", "2\tFalse", "3\tFalse", "4\tFalse" }, compat.Skip(1).OrderBy(r => r));

            // The route of a lower member passes its partner and ends at itself, which it scores
            // better against than the partner.
            string[] traces = sections[2].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Assert.Equal(8, traces.Length);
            foreach (Tree<bool> lower in tree.Children.Select(top => top.Children[0]))
            {
                int row = Array.FindIndex(traces, t => t.StartsWith(lower.Name + "\t"));
                Assert.Equal(new[] { lower.Name, lower.Parent.Name, lower.Name }, traces[row].Split('\t'));
                double[] scores = traces[row + 1].Split('\t').Skip(1).Select(double.Parse).ToArray();
                Assert.True(scores[1] > scores[0]);
                Assert.Equal(lower.BranchLength, scores[1] - scores[0], 9);
            }
        }

        [Fact]
        public void SavedHeavyLibraryHoldsEachSegmentWithoutItsPNucleotides()
        {
            var providers = StartProviders();
            GeneSegmentLibrary<DegNucEnc, byte> library = providers.Item2.SelectedGeneSegmentLibrary(ChainType.Heavy);
            var shipped = new PolymerCollection<DegNucEnc, byte>(File.ReadAllText(
                Path.Combine(root, @"dependencies\gene segments", "Gene segment libraries[SAMPLE].fasta")), SequenceFileFormat.FASTA);

            // The Save button of the heavy column.
            providers.Item2.saveGeneSegmentLibrary(ChainType.Heavy);

            // One FASTA per segment type in the output folder, named after the library; each
            // record is name|UID and carries the shipped sequence, the library's 4 P nucleotides
            // at each extended end cut off.
            string dir = providers.Item1.OutputDirectory.FullName;
            foreach (SegmentType segment in new[] { SegmentType.V, SegmentType.D, SegmentType.J })
            {
                var saved = new PolymerCollection<DegNucEnc, byte>(
                    File.ReadAllText(dir + @"\[SAMPLE FPC-F] Homo sapiensIGH" + segment + ".fasta"), SequenceFileFormat.FASTA);
                List<string> names = shipped.GetUIDs().Where(u => u.StartsWith("IGH" + segment)).ToList();
                Assert.Equal(names.Select(n => n + "|" + n), saved.GetUIDs());
                foreach (string name in names)
                {
                    Assert.Equal(4, library.GeneSegmentVolumes[segment].GeneSegments[name].PExtensionLength);
                    Assert.Equal(shipped[name].SeqAsString(), saved[name + "|" + name].SeqAsString());
                }
            }
        }
    }
}
