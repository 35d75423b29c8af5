using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARALib;
using CalriVan;
using Cloanalyst;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The shipped dependencies folder laid out for the app's classes. FileManager resolves
    /// "dependencies\..." against the current directory and writes its logs under the home
    /// folder, so each test lays the folder out in a temporary directory and points both there.
    /// </summary>
    public class ShippedDataFolder : IDisposable
    {
        protected readonly string root;
        private readonly string previousDirectory;
        private readonly string previousHome;

        public ShippedDataFolder()
        {
            root = Directory.CreateTempSubdirectory("datafolder").FullName;
            // The app copies dependencies/** to its output, and the test output gets it through
            // the project reference.
            string shipped = Path.Combine(AppContext.BaseDirectory, "dependencies");
            foreach (string folder in Directory.GetDirectories(shipped))
            {
                // The code lists files in the folder "dependencies\<name>" and opens files named
                // "dependencies\<name>\<file>"; on Linux a backslash is a plain file-name
                // character, so both names are laid out.
                string name = @"dependencies\" + Path.GetFileName(folder);
                Directory.CreateDirectory(Path.Combine(root, name));
                foreach (string file in Directory.GetFiles(folder))
                {
                    File.Copy(file, Path.Combine(root, name, Path.GetFileName(file)), true);
                    File.Copy(file, Path.Combine(root, name + @"\" + Path.GetFileName(file)), true);
                }
            }
            // FileManager writes its logs under the Documents folder of HOME.
            Directory.CreateDirectory(Path.Combine(root, "home", "Documents"));
            previousHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
            previousDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = root;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Environment.SetEnvironmentVariable("HOME", previousHome);
            Directory.Delete(root, true);
        }

        /// <summary>The providers as MainWindow's constructor joins them.</summary>
        protected static Tuple<FileManager, GeneSegmentLibraryProvider, RecombinationModelProvider> StartProviders()
        {
            FileManager fManager = new FileManager();
            GeneSegmentLibraryProvider gslProvider = new GeneSegmentLibraryProvider();
            gslProvider.FManager = fManager;
            gslProvider.InitializeGeneSegmentLibraries();
            RecombinationModelProvider rmProvider = new RecombinationModelProvider();
            rmProvider.FManager = fManager;
            rmProvider.GSLP = gslProvider;
            return Tuple.Create(fManager, gslProvider, rmProvider);
        }
    }

    /// <summary>Runs the non-UI part of MainWindow's start-up on the shipped dependencies folder.</summary>
    public class DataFolderTests : ShippedDataFolder
    {
        [Fact]
        public void StartUpBuildsEachChainsLibraryAndUniformModel()
        {
            var providers = StartProviders();
            GeneSegmentLibraryProvider gslProvider = providers.Item2;
            RecombinationModelProvider rmProvider = providers.Item3;

            string species = Assert.Single(gslProvider.AvailableSpecies);
            string fasta = File.ReadAllText(Path.Combine(root, @"dependencies\gene segments", "Gene segment libraries[SAMPLE].fasta"));
            foreach (ChainType chain in new ChainType[] { ChainType.Heavy, ChainType.Kappa, ChainType.Lambda })
            {
                string locus = "IG" + chain.ToString().Substring(0, 1);
                // The provider selects the last library, the filtered one without trees; every
                // sample segment passes the filter, so it holds the whole FASTA of the chain.
                GeneSegmentLibrary<DegNucEnc, byte> library = gslProvider.SelectedGeneSegmentLibrary(chain);
                Assert.Equal("SAMPLE FPC-F", library.Name);
                foreach (SegmentType segment in library.GeneSegmentVolumes.Keys)
                {
                    int inFasta = fasta.Split('>').Count(record => record.StartsWith(locus + segment));
                    Assert.Equal(inFasta, library.GeneSegmentVolumes[segment].GeneSegments.Count);
                }
                Assert.Equal(chain == ChainType.Heavy ? 3 : 2, library.GeneSegmentVolumes.Count);

                // The annotated positions, read 1-based and shifted past the P-nucleotides, land
                // on the conserved codons: both cysteines of each V, W/F-G-x-G at each J's FR4.
                foreach (GeneSegment<DegNucEnc, byte> v in library.GeneSegmentVolumes[SegmentType.V].GeneSegments.Values)
                {
                    string seq = new DegNucEnc().ToString(v.Seq);
                    Assert.Contains(seq.Substring(v.Cys1CodonStart, 3), new[] { "TGT", "TGC" });
                    Assert.Contains(seq.Substring(v.Cys2CodonStart, 3), new[] { "TGT", "TGC" });
                }
                foreach (GeneSegment<DegNucEnc, byte> j in library.GeneSegmentVolumes[SegmentType.J].GeneSegments.Values)
                {
                    string seq = new DegNucEnc().ToString(j.Seq);
                    Assert.Contains(seq.Substring(j.FR4Start, 3), new[] { "TGG", "TTT", "TTC" });
                    Assert.StartsWith("GG", seq.Substring(j.FR4Start + 3));
                    Assert.StartsWith("GG", seq.Substring(j.FR4Start + 9));
                }

                // With a header-only catalog the UNIFORM prior is the only model; its V cut
                // points of all genes add up to one.
                Assert.Equal(new List<string> { "UNIFORM" }, rmProvider.AvailableModels(species, chain));
                RecombinationModel uniform = rmProvider.RecombinationModels(species, chain, "UNIFORM");
                Assert.Equal(1.0, uniform.VRVPMF.Values.Sum(cuts => cuts.Values.Sum()), 9);
            }
        }

        [Fact]
        public void AnnotationTableMissingAUidOfTheFastaStopsTheStart()
        {
            string annotations = Path.Combine(root, @"dependencies\gene segments", "Gene segment libraries[SAMPLE]Annotations.txt");
            File.WriteAllLines(annotations, File.ReadAllLines(annotations).Where(line => !line.StartsWith("IGKJ-S2*01\t")));
            GeneSegmentLibraryProvider gslProvider = new GeneSegmentLibraryProvider();
            gslProvider.FManager = new FileManager();

            Assert.Throws<KeyNotFoundException>(() => gslProvider.InitializeGeneSegmentLibraries());
        }
    }
}
