/*
 * Provides a WPF panel of test actions for the sequence-analysis libraries. Each button handler
 * prompts for input, runs one routine and writes results through the file manager and the main
 * window's text box. The handlers depend on the file, mutation-model, polymer-collection and
 * gene-segment-library providers that are passed in through write-only properties, so those must
 * be set before any button is used. The alignment and inference routines build their own Kimura
 * model and kernels with fixed parameters. The control is its own data context and raises
 * property-change notifications from its list setters.
 */
using ARALib;
using CalriVan;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TBKMath;

namespace Cloanalyst
{
    /// <summary>
    /// Interaction logic for TestManager.xaml
    /// </summary>
    public partial class TestManager : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        #region Public properties
        /// <summary>
        /// Write-only injection points. The click handlers dereference these fields directly, so
        /// each must be assigned before a handler that uses it can run.
        /// </summary>
        public FileManager FManager { set { fManager = value; } }
        public MutationModelManager MMManager { set { mmManager = value; } }
        public PolymerCollectionManager PCManager { set { pcManager = value; } }

        /// <summary>
        /// Segment type choices. The constructor fills this with V, D and J, and the setter raises
        /// a property-change notification.
        /// </summary>
        public List<string> SgmtType
        {
            get { return sgmtType; }
            set
            {
                sgmtType = value;
                OnPropertyChanged("SegmentType");
            }
        }

        public List<String> ChnType
        {
            get { return chnType; }
            set
            {
                chnType = value;
                OnPropertyChanged("ChainType");
            }
        }

        /// <summary>
        /// Used by testStructuredVolume both to construct the recombination analyzer and in every
        /// EvaluateSegments call. It stays 0.0 unless a caller sets it.
        /// </summary>
        public double ExclusionThreshold { get { return exclusionThreshold; } set { exclusionThreshold = value; } }
        public GeneSegmentLibraryProvider GSLProvider { set { gslProvider = value; } }
        #endregion Public properties

        #region Private fields
        private FileManager fManager;
        private MutationModelManager mmManager;
        private PolymerCollectionManager pcManager;

        private List<string> sgmtType;
        private List<string> chnType;
        private double exclusionThreshold;

        private GeneSegmentLibraryProvider gslProvider;
        #endregion Private fields

        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public TestManager()
        {
            // The control binds to itself. The lists are filled before InitializeComponent, so
            // they already hold values when the XAML bindings are created.
            this.DataContext = this;
            SgmtType = new List<string>()
            {
                "V","D","J"
            };
            ChnType = new List<string>()
            {
                "H","K","L"
            };
            InitializeComponent();
            // Named elements exist only after InitializeComponent, so the default text is set
            // here.
            thetaTextBox.Text = "2.0";
        }
        #endregion Constructors

        #region Test methods
        private void TestSinglet_Click(object sender, RoutedEventArgs e)
        {
            // An empty first argument and the FASTA format are passed to the prompt, and the
            // returned collection goes straight to TestSinglet.
            PolymerCollection<DegNucEnc, byte> pCol = fManager.PromptForPolymerCollection("", SequenceFileFormat.FASTA);
            TestSinglet(pCol);
        }

        private void TestNPMF_Click(object sender, RoutedEventArgs e)
        {
            TestNPMF();
        }

        private void testRASR_Click(object sender, RoutedEventArgs e)
        {
            // read the input files and test the segments

            var pars1 = fManager.PromptForRecombinationSummaryFile("Open first of two recombination parameters files.");
            // A null result is taken as a cancelled prompt, and the handler stops before asking
            // for the second file.
            if (pars1 == null)
            {
                MainWindow.MTextBox.AppendText("Action cancelled by user.");
                MainWindow.MTextBox.ScrollToEnd();
                return;
            }

            var pars2 = fManager.PromptForRecombinationSummaryFile("Open second of two recombination parameters files.");
            if (pars2 == null)
            {
                MainWindow.MTextBox.AppendText("Action cancelled by user.");
                MainWindow.MTextBox.ScrollToEnd();
                return;
            }

            // The table is written to TestRPTable.txt, and the output directory is then reset with
            // an empty argument.
            String tbl = testRASR(pars1, pars2);
            fManager.WriteText("TestRPTable.txt", tbl, true);
            fManager.ResetOutputDirectory("");
            MainWindow.MTextBox.AppendText("test RASR complete.\n");
            MainWindow.MTextBox.ScrollToEnd();
        }

        private void testFilename_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofDialog = new OpenFileDialog();
            // The nullable result is cast to bool. False, a cancelled dialog, ends the handler.
            bool success = (bool)ofDialog.ShowDialog();
            if (!success)
            {
                return;
            }
            String file = ofDialog.FileName;
            
            // Shows the full path beside the name with only its last extension removed. For
            // example, reads.v1.fasta gives reads.v1.
            String withoutExtension = Path.GetFileNameWithoutExtension(file);
            MainWindow.MTextBox.AppendText("Filename: " + file + "\n");
            MainWindow.MTextBox.AppendText("Without extension: " + withoutExtension + "\n");
            MainWindow.MTextBox.ScrollToEnd();
        }

        private void testReplicatorButton_Click(object sender, RoutedEventArgs e)
        {
            GeneReplicator gr = mmManager.Replicator;
            // Sequences are read as undetermined chain type. Only the first UID of the active
            // collection is used afterwards.
            bool success = pcManager.PromptAndRead(ChainType.Undetermined, "");
            if (!success)
            {
                return;
            }
            List<String> uids = pcManager.ActiveCollection(ChainType.Undetermined).GetUIDs();
            Polymer<DegNucEnc, byte> p = pcManager.ActiveCollection(ChainType.Undetermined)[uids[0]];
            // Each line written below pairs an index of the returned array with its rate,
            // tab-separated, into MutationRates.txt in the output directory.
            double[] mutRates = gr.GetMutationRates(p);

            using (System.IO.StreamWriter sr = File.CreateText(fManager.OutputDirectory.FullName + "\\MutationRates.txt"))
            {
                for (int i = 0; i < mutRates.Length; i++)
                {
                    sr.WriteLine(i + "\t" + mutRates[i]);
                }
            }

            MainWindow.MTextBox.AppendText("Done.\n");
            MainWindow.MTextBox.ScrollToEnd();
        }

        private void testAligner_Click(object sender, RoutedEventArgs e)
        {
            if (!pcManager.PromptAndRead(ChainType.Undetermined, ""))
            {
                return;
            }
            testAligner(pcManager.ActiveCollection(ChainType.Undetermined));
        }

        /// <summary>
        /// Builds a tab-separated table comparing the V, D and J assignments of each read in pars1
        /// with the same read in pars2. Each segment gets three flags, family, gene and allele,
        /// taken from parts 0, 1 and 2 returned by GeneSegmentVolume.ParseName. A difference at a
        /// coarser part also flags every finer part.
        /// </summary>
        private String testRASR(Dictionary<string, RecombinationParameters> pars1, Dictionary<string, RecombinationParameters> pars2)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("READID\tVGene1\tVGene2\tFamilyError\tGeneError\tAlleleError\tDGene1\tDGene2\tFamilyError\tGeneError\tAlleleError\tJGene1\tJGene2\tFamilyError\tGeneError\tAlleleError");
            foreach (String UID in pars1.Keys)
            {
                sb.Append(UID);
                if (pars2.ContainsKey(UID))
                {
                    sb.Append("\t" + pars1[UID].VGeneName);
                    sb.Append("\t" + pars2[UID].VGeneName);

                    String[] v1 = GeneSegmentVolume.ParseName(pars1[UID].VGeneName);
                    String[] v2 = GeneSegmentVolume.ParseName(pars2[UID].VGeneName);
                    // Example: if part 0 matches but part 1 differs, the row gets 0, 1, 1. The
                    // flags 0, 0, 1 appear only when part 2 alone differs.
                    if (v1[0] != v2[0])
                    {
                        sb.Append("\t1\t1\t1");
                    }
                    else if (v1[1] != v2[1])
                    {
                        sb.Append("\t0\t1\t1");
                    }
                    else if (v1[2] != v2[2])
                    {
                        sb.Append("\t0\t0\t1");
                    }
                    else
                    {
                        sb.Append("\t0\t0\t0");
                    }

                    sb.Append("\t" + pars1[UID].DGeneName);
                    sb.Append("\t" + pars2[UID].DGeneName);
                    // No D marks a missing D segment. If both reads have a D name, the names are
                    // compared by parts. If exactly one has a D name, the result is a full
                    // mismatch (1 1 1). If both lack one, they count as agreement (0 0 0).
                    if ((pars1[UID].DGeneName != "No D") & (pars2[UID].DGeneName != "No D"))
                    {
                        String[] d1 = GeneSegmentVolume.ParseName(pars1[UID].DGeneName);
                        String[] d2 = GeneSegmentVolume.ParseName(pars2[UID].DGeneName);
                        if (d1[0] != d2[0])
                        {
                            sb.Append("\t1\t1\t1");
                        }
                        else if (d1[1] != d2[1])
                        {
                            sb.Append("\t0\t1\t1");
                        }
                        else if (d1[2] != d2[2])
                        {
                            sb.Append("\t0\t0\t1");
                        }
                        else
                        {
                            sb.Append("\t0\t0\t0");
                        }
                    }
                    else if ((pars1[UID].DGeneName != "No D") | (pars2[UID].DGeneName != "No D"))
                    {
                        sb.Append("\t1\t1\t1");
                    }
                    else
                    {
                        sb.Append("\t0\t0\t0");
                    }

                    sb.Append("\t" + pars1[UID].JGeneName);
                    sb.Append("\t" + pars2[UID].JGeneName);
                    // J names, like V names, are parsed with no No D check, so both must yield at
                    // least three parts for the indexing below.
                    String[] j1 = GeneSegmentVolume.ParseName(pars1[UID].JGeneName);
                    String[] j2 = GeneSegmentVolume.ParseName(pars2[UID].JGeneName);
                    if (j1[0] != j2[0])
                    {
                        sb.Append("\t1\t1\t1");
                    }
                    else if (j1[1] != j2[1])
                    {
                        sb.Append("\t0\t1\t1");
                    }
                    else if (j1[2] != j2[2])
                    {
                        sb.Append("\t0\t0\t1");
                    }
                    else
                    {
                        sb.Append("\t0\t0\t0");
                    }
                }

                // Every UID from pars1 ends its row here, matched or not. A read missing from
                // pars2 leaves a row holding only its UID, and UIDs found only in pars2 are never
                // listed.
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Runs founder inference on each sequence against the heavy chain library with a fixed
        /// Kimura model and kernels. It writes the heavy chain pair of every non-null singlet to
        /// Singlets.fasta in the current directory and appends the UID of each null result to
        /// nullSinglets.txt.
        /// </summary>
        private void TestSinglet(PolymerCollection<DegNucEnc, byte> pc)
        {
            KimuraEvolutionModel kem = new KimuraEvolutionModel(0.3, new double[] { 2.0 });
            DegNucKernel dnk = new DegNucKernel(0.001, 0.9, kem);
            LikelihoodDegNucKernel ldnk = new LikelihoodDegNucKernel(0.001, 0.9, 0.3);
            FounderInferrer fi = new FounderInferrer(gslProvider.SelectedGeneSegmentLibrary(ChainType.Heavy), dnk, ldnk, null);

            List<Singlet> singlets = new List<Singlet>();
            using (System.IO.StreamWriter sw = File.CreateText("Singlets.fasta"))
            {
                foreach (Polymer<DegNucEnc, byte> p in pc)
                {
                    // Any exception from CreateSinglet ends the whole run, not just that sequence.
                    // The using block still closes Singlets.fasta with the entries written so far.
                    try
                    {
                        Singlet singlet = fi.CreateSinglet(p);
                        if (singlet != null)
                        {
                            singlets.Add(singlet);
                            sw.Write(singlet.HeavyChainPair.ToFasta());
                        }
                        else
                        {
                            File.AppendAllText("nullSinglets.txt", p.UID + "\n");
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Aligns every unordered pair of sequences once, with i before j, and writes each
        /// traceback to its own numbered FASTA file. n sequences give n(n-1)/2 files; for example,
        /// 4 sequences give 0.fasta through 5.fasta.
        /// </summary>
        private void testAligner(PolymerCollection<DegNucEnc, byte> pc)
        {
            KimuraEvolutionModel kem = new KimuraEvolutionModel(0.15, new double[] { 2.0 });
            DegNucLocKernel kernel = new DegNucLocKernel(0.001, 0.9, kem, null);
            PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte> aligner = new PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte>(kernel);
            List<String> uids = pc.GetUIDs();
            int fileCounter = 0;
            for (int i = 0; i < uids.Count; i++)
            {
                // The aligner was constructed on this kernel, so the pair it scores is whichever
                // polymers the kernel holds. Polymer0 is set once per outer step, and Polymer1 is
                // set before each fill.
                kernel.Polymer0 = pc[uids[i]];
                for (int j = i + 1; j < uids.Count; j++)
                {
                    kernel.Polymer1 = pc[uids[j]];
                    int[] map = aligner.FillScoreMatrix(1.0, 1.0, null, null, true, true);
                    String fasta = aligner.TraceBack(map, false, false).ToFasta();
                    String fname = fileCounter.ToString() + ".fasta";
                    fManager.WriteText(fname, fasta, true);
                    fileCounter++;
                }
            }
        }

        /// <summary>
        /// Wraps the structured volume in a one-segment library for the given chain and segment
        /// type. It then scores every sequence of the active collection against that volume twice,
        /// timing each pass. The result maps S- and U-prefixed query UIDs to the top segment name
        /// and matched UID, plus S-time and U-time entries in seconds.
        /// </summary>
        private Dictionary<String, String> testStructuredVolume(StructuredGeneSegmentVolume<DegNucEnc, byte> sgsv, ChainType cType, SegmentType sType)
        {
            GeneSegmentLibrary<DegNucEnc, byte> gsl = new GeneSegmentLibrary<DegNucEnc, byte>(cType);

            gsl.StructuredGeneSegmentVolumes = new Dictionary<SegmentType, StructuredGeneSegmentVolume<DegNucEnc, byte>>();
            gsl.StructuredGeneSegmentVolumes.Add(sType, sgsv);
            // The plain volume is added under the same segment type, so the library holds both the
            // structured and the plain form.
            gsl.GeneSegmentVolumes.Add(sType, sgsv.Volume);

            KimuraEvolutionModel kem = new KimuraEvolutionModel(0.3, new double[] { 2.0 });
            DegNucLocKernel dnk = new DegNucLocKernel(0.001, 0.9, kem, null);
            dnk.OpenGapProbability = 0.001;
            // Gap probabilities are fixed on the kernel before the analyzer is built on it.
            dnk.ContinueGapProbability = 0.01;

            RecombinationAnalyzer<DegNucEnc, byte, DegNucEnc, byte> ra = new RecombinationAnalyzer<DegNucEnc, byte, DegNucEnc, byte>
                (sgsv.Volume.MaxLength, gsl, exclusionThreshold, dnk);

            Dictionary<String, String> matches = new Dictionary<string, string>();
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            foreach (Polymer<DegNucEnc, byte> p in pcManager.ActiveCollection(cType))
            {
                // The kernel's first polymer must be the current query before EvaluateSegments
                // runs.
                dnk.Polymer0 = p;
                ScoreManager2<VRGPair<DegNucEnc, byte, DegNucEnc, byte>> scoreManager = ra.EvaluateSegments(p, sgsv, exclusionThreshold, false, false, null, Double.MinValue);
                if (scoreManager.Count > 0)
                {
                    // The prefix lets both passes share one dictionary. A UID repeated in the
                    // collection would make Add throw.
                    matches.Add("S" + scoreManager.TopItem.Polymer0.UID, scoreManager.TopItem.GeneSegment.Name + "|" + scoreManager.TopItem.Polymer1.UID);
                }
            }
            stopWatch.Stop();
            // Milliseconds divided by 1000.0 give seconds; for example, 2350 ms becomes 2.35.
            String passedTime = (stopWatch.ElapsedMilliseconds / 1000.0).ToString();
            matches.Add("S-time", passedTime);
            // Reset zeroes the stopwatch so the second pass is timed on its own.
            stopWatch.Reset();

            stopWatch.Start();
            foreach (Polymer<DegNucEnc, byte> p in pcManager.ActiveCollection(cType))
            {
                dnk.Polymer0 = p;
                var scMgr = ra.EvaluateSegments(p, sgsv, exclusionThreshold, false, false, null, Double.MinValue);
                if (scMgr.Count > 0)
                {
                    matches.Add("U" + scMgr.TopItem.Polymer0.UID, scMgr.TopItem.GeneSegment.Name + "|" + scMgr.TopItem.Polymer1.UID);
                }
            }
            stopWatch.Stop();
            passedTime = (stopWatch.ElapsedMilliseconds / 1000.0).ToString();
            matches.Add("U-time", passedTime);
            return matches;
        }

        private void testStructuredVolumeButton_Click(object sender, RoutedEventArgs e)
        {
            // get the chain type
            ChainType cType;
            // H maps to Heavy and K to Kappa. Any other selection, including none, falls to
            // Lambda.
            String typeStr = (String)chainTypeComboBox.SelectedItem;
            switch (typeStr)
            {
                case "H":
                    cType = ChainType.Heavy;
                    break;
                case "K":
                    cType = ChainType.Kappa;
                    break;
                default:
                    cType = ChainType.Lambda;
                    break;
            }

            // check to make sure a set of sequences is selected
            if (pcManager.ActiveCollection(cType) == null)
            {
                MainWindow.MTextBox.AppendText("Please open a set of queries first.\n");
                return;
            }

            // prompt for the tree representation of the volume
            String filename = fManager.PromptForTreefile("Open the tree file for the Homo sapien IGHV structured volume.");
            // An empty filename is treated as a cancelled prompt.
            if (filename == "")
            {
                return;
            }

            Tree<bool> sgsvTree = new Tree<bool>(filename, null);

            // prompt for the alignment compatibilities
            StringTable compTable = fManager.ReadStringTable("", "Open the corresponding alignment compatibility file.");
            if (compTable == null)
            {
                return;
            }
            var dict = new Dictionary<String, bool>();
            // Both the UID and Compatibility columns must be present. Each UID row is then mapped
            // to false before the tree is decorated, and a repeated UID makes Add throw.
            if (!(compTable.ColumnNames.Contains("UID") & compTable.ColumnNames.Contains("Compatibility")))
            {
                return;
            }
            for (int i = 0; i < compTable.NRows; i++)
            {
                dict.Add(compTable["UID", i], false);
            }
            Tree<bool>.Decorate(sgsvTree, dict);

            // pull the gene segment volume and create the structured volume from the provided treee
            SegmentType sType = (SegmentType)Enum.Parse(typeof(SegmentType), (String)segmentTypeComboBox.SelectedItem);
            // The segment type string from the combo box is parsed to the enum. The selected
            // library must already hold a volume for that type, or the dictionary indexer throws.
            var gsv = gslProvider.SelectedGeneSegmentLibrary(cType).GeneSegmentVolumes[sType];
            StructuredGeneSegmentVolume<DegNucEnc, byte> sgsv = new StructuredGeneSegmentVolume<DegNucEnc, byte>();
            sgsv.Volume = gsv;
            sgsv.GeneSegmentTree = sgsvTree;

            var matches = testStructuredVolume(sgsv, cType, sType);

            // Each entry, including the two timing entries, becomes one tab-separated row under
            // the header.
            var sb = new StringBuilder();
            sb.AppendLine("Query\tMatch");
            foreach (KeyValuePair<String, String> kv in matches)
            {
                sb.AppendLine(kv.Key + "\t" + kv.Value);
            }
            fManager.WriteText("structured volume test.txt", sb.ToString(), true);
            MainWindow.MTextBox.AppendText("Test structured volume complete.\n");
            MainWindow.MTextBox.ScrollToEnd();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String propertyName)
        {
            // Copying the handler to a local first means a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        private void testUCA_Click(object sender, RoutedEventArgs e)
        {
            // The base directory is the folder holding the chosen file. Each of its subdirectories
            // is one candidate, or each of its Partition folder's, where Make partition writes them.
            String baseDir = System.IO.Directory.GetParent(fManager.PromptForFilename("Select any file in the base directory","")).ToString();
            String partitionDir = System.IO.Path.Combine(baseDir, "Partition");
            // The subdirectories of Partition are used when that folder exists; otherwise those of
            // the base directory are used.
            String[] dirs = fManager.GetDirectories(Directory.Exists(partitionDir) ? partitionDir : baseDir);
            // tol caps how many qualifying directories are processed. Because count rises before
            // the check, the 51st qualifying directory stops the loop after 50 have been done.
            int tol = 50;
            int count = 0;
            foreach (String dir in dirs)
            {
                String filename = System.IO.Path.Combine(dir, "HeavyIntermediates.fasta");
                if (!File.Exists(filename))
                {
                    continue;
                }

                var col = fManager.readPolymerCollection(filename);

                filename = System.IO.Path.Combine(dir, "HeavyClonogram.nwk");
                if (!File.Exists(filename))
                {
                    continue;
                }

                var treeString = fManager.ReadText(filename, false);

                // The donor ID is the directory name up to its first space; for example, D7 clone
                // 2 gives D7.
                String donorID = System.IO.Path.GetFileName(dir).Split(' ')[0];

                // Directories with fewer than three sequences or with unequal lengths are skipped
                // without counting toward tol. Equal lengths let each member use an identity map
                // below.
                if (col.Count < 3 || !col.HasUniformLength())
                {
                    continue;
                }

                count++;
                if (count > tol)
                {
                    break;
                }

                // Any existing UCA member is dropped, so the consensus built below, which takes
                // that UID, is made from the other sequences only.
                if (col.Contains("UCA"))
                {
                    col.RemoveMember("UCA");
                }

                var pa = new PolymerAlignment<DegNucEnc, byte>();
                foreach (Polymer<DegNucEnc, byte> p in col)
                {
                    int[] map = PolymerAlignment.MakeIdentityMap(p.Seq.Length);
                    pa.AddAlignedMember(p, map);
                }
                // The model and kernels are rebuilt for each directory with the same fixed
                // parameters.
                KimuraEvolutionModel kem = new KimuraEvolutionModel(0.3, new double[] { 2.0 });
                DegNucKernel dnk = new DegNucKernel(0.001, 0.9, kem);

                DegNucPMFKernel dnpk = new DegNucPMFKernel(0.001, 0.9, kem);
                PairwiseAligner2<DegNucEnc, byte, PMFEnc, double[]> pma
                    = new PairwiseAligner2<DegNucEnc, byte, PMFEnc, double[]>(dnpk);
                AlignmentAnalyst<DegNucEnc,byte> pml = new AlignmentAnalyst<DegNucEnc,byte>(dnpk);
                Polymer<PMFEnc, double[]> consensus = pml.GetAdditiveConsensus(pa);
                // The clonograms name their root "UCA", and the tree is rerooted at this UID.
                consensus.UID = "UCA";

                // The consensus becomes the alignment's reference, mapped position by position
                // over the alignment length.
                pa.SetReference(consensus, PolymerAlignment.MakeIdentityMap(pa.Length));

                LikelihoodDegNucKernel ldnk = new LikelihoodDegNucKernel(0.001, 0.9, 0.3);

                FounderInferrer fi = new FounderInferrer(
                    gslProvider.SelectedGeneSegmentLibrary(ChainType.Heavy),
                    dnk,
                    ldnk,
                    null);

                // Each processed directory appends one NPMF record, named by its donor ID, to a
                // single file in the base directory. Earlier contents of that file are kept.
                String outfile = System.IO.Path.Combine(baseDir, "LikelihoodFunction.npmf");
                var lf = fi.ComputeLikelihood(treeString, pa);
                lf.UID = donorID;
                File.AppendAllText(outfile, lf.ToString(SequenceFileFormat.NPMF));
            }
            MainWindow.WriteTextToTextBox("Test complete.\n");
        }

        public void TestNPMF()
        {
            // The returned path goes straight to the reader, and the message reports the
            // collection's count and name.
            String path = fManager.PromptForFilename("Select an NPMF-formatted sequence file", "NPMF files|*.npmf|all files|*.*");
            var pc = fManager.ReadNPMFCollection(path);
            MainWindow.WriteTextToTextBox("Read " + pc.Count + " sequences of " + pc.Name + ".\n");
        }
        #endregion Test methods
    }
}
