/*
 * Loads nucleotide sequence collections from FASTA or FASTQ files, hands them to the Utilities
 * routines and the analysis managers, and writes the resulting tables and sequence files, mostly
 * into the folder the input came from. The constructor builds one FileManager and the gene segment
 * and recombination model providers. After InitializeComponent it passes these to the managers
 * declared in the XAML, so every tab works with the same instances. Most handlers follow one
 * pattern: prompt for input, point fManager.OutputDirectory at the input folder, write results,
 * call ResetOutputDirectory(""), and report in the main text box. The static MTextBox and
 * WriteTextToTextBox let code on other threads log to that box, and two nested classes summarise
 * per-group VRG statistics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using System.Xml.Linq;

using RallaRio;

using TBKMath;

using ARALib;
using CalriVan;

using ThreadingTasks  = System.Threading.Tasks;
using ComponentModel  = System.ComponentModel;

using System.Reflection;

namespace Cloanalyst
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// One FileManager is shared with every manager wired in connectManagers and with the
        /// static Utilities class. Changing its OutputDirectory or InputDirectory therefore affects
        /// all of them until it is reset.
        /// </summary>
        private FileManager fManager = null;
        private PartitionAnalysisManager paManager = null;
        /// <summary>
        /// Static handle to the window's log box, assigned in the constructor. WriteTextToTextBox
        /// dereferences it, so calling that method before the first MainWindow is built fails.
        /// </summary>
        public static TextBox MTextBox;

        private bool userTree = false;

        private GeneSegmentLibraryProvider gslProvider = null;
        private RecombinationModelProvider rmProvider = null;

        /// <summary>
        /// Bound through DataContext = this. The setter acts only on a real change. When a user
        /// tree is chosen it disables consensusTimeBox, and clearing the flag enables the box
        /// again.
        /// </summary>
        public bool UserTree
        {
            set
            {
                if (this.userTree != value)
                {
                    this.userTree = value;

                    this.consensusTimeBox.IsEnabled = !userTree;

                    OnPropertyChanged("UserTree");
                }
            }
            get
            {
                return this.userTree;
            }
        }

        /// <summary>
        /// Progress window closed by AlignGetConsensus_Completed; that handler calls closeWindow on
        /// it without a null check.
        /// </summary>
        private ProgressWindow progWin;

        private SynthesisGUIConnector sgc;
        /// <summary>
        /// Backing value for ConsensusTime, starting at 1.0.
        /// </summary>
        private double consensusTime = 1.0;

        public double ConsensusTime
        {
            // Plain double inequality is used, so any differing value, however small, is stored
            // and raises PropertyChanged.
            set
            {
                if (this.consensusTime != value)
                {
                    this.consensusTime = value;
                    OnPropertyChanged("ConsensusTime");
                }
            }
            get
            {
                return this.consensusTime;
            }
        }

        #region Constructors

        /// <summary>
        /// The order matters. The providers must exist before InitializeComponent creates the
        /// controls that receive them. sgc must exist before connectManagers hands it its
        /// dependencies, and MTextBox must be set before anything logs.
        /// </summary>
        public MainWindow()
        {
            this.fManager = new FileManager();

            // The gene segment libraries are initialised before the recombination model provider
            // is given this provider as GSLP, so rmProvider only ever sees loaded libraries.
            this.gslProvider = new GeneSegmentLibraryProvider();
            this.gslProvider.FManager = this.fManager;
            this.gslProvider.InitializeGeneSegmentLibraries();


            this.rmProvider = new RecombinationModelProvider();
            this.rmProvider.FManager = this.fManager;
            this.rmProvider.GSLP = this.gslProvider;

            // Creates the XAML-named controls (vdjModelView, pcManager, caManager and the rest);
            // none of them can be referenced above this line.
            InitializeComponent();
            this.vdjModelView.VM.GSLProvider = this.gslProvider;
            this.vdjModelView.VM.RMProvider = this.rmProvider;

            this.sgc = new SynthesisGUIConnector();

            MTextBox = this.mainTextBox;

            // Makes UserTree and ConsensusTime available to the XAML bindings; their changes reach
            // the UI through OnPropertyChanged.
            this.DataContext = this;

            this.connectManagers();

            mainTextBox.AppendText("Cloanalyst\n");
            mainTextBox.AppendText("\u00A92016 Sample Research Group\n");
            mainTextBox.AppendText("Build number " + this.getBuildVersion() + "\n");
            mainTextBox.AppendText("\nClick in the appropriate IgVRG collection box to load a sequence file.\n");
        }

        /// <summary>
        /// Sets the cross-references between the XAML-declared managers and the shared providers.
        /// pcManager and mmManager are configured first because caManager, raManager, kaManager and
        /// testManager receive them. The step also has side effects: it initialises the mutation
        /// models, reads the reference file through imgtInterface, and sets the static FManager and
        /// MMManager on Utilities, which the static helpers called by the handlers below read.
        /// </summary>
        private void connectManagers()
        {
            this.pcManager.FManager = this.fManager;

            this.mmManager.FManager = this.fManager;
            // Runs only after mmManager has its FileManager, which model initialisation may need
            // for reading files.
            this.mmManager.InitializeModels();

            this.caManager.FManager = this.fManager;
            this.caManager.PCManager = this.pcManager;
            this.caManager.GSLProvider = this.gslProvider;
            this.caManager.RMProvider = this.rmProvider;
            this.caManager.MMManager = this.mmManager;

            this.raManager.GSLProvider = this.gslProvider;
            this.raManager.RMProvider = this.rmProvider;
            this.raManager.PCManager = this.pcManager;
            this.raManager.FManager = this.fManager;
            this.raManager.MMManager = this.mmManager;

            this.kaManager.GSLProvider = this.gslProvider;
            this.kaManager.RMProvider = this.rmProvider;
            this.kaManager.PCManager = this.pcManager;
            this.kaManager.FManager = this.fManager;
            this.kaManager.CAManager = this.caManager;

            // PartitionAnalysisManager is not declared in the XAML. It is created here, taking the
            // recombination model provider through its constructor.
            this.paManager = new PartitionAnalysisManager(this.rmProvider);
            this.paManager.FManager = this.fManager;

            this.kaManager.MMManager = this.mmManager;

            this.sgc.GSLProvider = this.gslProvider;
            this.sgc.RMProvider = this.rmProvider;
            this.sgc.FManager = this.fManager;
            this.sgc.MMManager = this.mmManager;
            // The synthesis control gets the connector only after the connector is fully wired.
            this.synthGUI.SGC = this.sgc;

            this.testManager.FManager = this.fManager;
            this.testManager.PCManager = this.pcManager;
            this.testManager.MMManager = this.mmManager;
            this.testManager.GSLProvider = this.gslProvider;

            this.imgtInterface.FManager = this.fManager;
            this.imgtInterface.ReadIMGTReferenceFile();

            // Static state: Utilities routines called by the handlers use these shared instances,
            // not ones passed as arguments.
            Utilities.FManager = this.fManager;
            Utilities.MMManager = this.mmManager;
        }

        #endregion

        #region Versioninfo

        /// <summary>
        /// Returns the Version of the executing assembly's name as text, for the startup banner.
        /// </summary>
        private string getBuildVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        #endregion

        #region R estimation Box Events

        private void analyzePartitionButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void prepareDataTableButton_Click(object sender, RoutedEventArgs e)
        {
            Utilities.ReformatPartitionAnalysisTables();
        }

        private void preparMuCDF_Click(object sender, RoutedEventArgs e)
        {
            Utilities.MakeCDF();
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Takes a text file of sequence titles (first column) and a sequence file. It writes the
        /// matching sequences to a new file chosen by the user, in FASTA or FASTQ to match the
        /// input, and lists unmatched titles in SequencesNotFound.txt next to the titles file.
        /// </summary>
        private void retrieveSequencesButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.Title = "Navigate to file with list of sequence titles.";
            ofd.Filter = "text files|*.txt|all files|*.*";
            if (ofd.ShowDialog().Value == false)
            {
                return;
            }

            string titleFileBase = System.IO.Path.GetFileNameWithoutExtension(ofd.FileName);
            string titleFileDir = System.IO.Path.GetDirectoryName(ofd.FileName);

            // The table is read before the sequence prompt, so a cancelled second dialog still
            // leaves the titles parsed but unused.
            Table t = new Table(ofd.FileName);
            if (!this.pcManager.PromptAndRead(ChainType.Undetermined, "Navigate to fasta/fastq file containing the sequences themselves."))
            {
                return;
            }

            PolymerCollection<CalriVan.DegNucEnc, byte> result = new PolymerCollection<CalriVan.DegNucEnc, byte>();
            List<string> notFound = new List<string>();
            int foundCount = 0;

            for (int i = 0; i < t.NRows; i++)
            {
                string UID = t.Data[i, 0].Trim();
                // Titles are trimmed before lookup. A repeated title fails the !result.Contains
                // test and is logged as not found along with true misses, in its untrimmed form.
                // Example: titles a, b, a with only a present give 1 member, notFound [b, a], and
                // a final message of 1/3.
                if (this.pcManager.ActiveCollection(ChainType.Undetermined).Contains(UID) && !result.Contains(UID))
                {
                    result.AddMember(this.pcManager.ActiveCollection(ChainType.Undetermined)[UID]);
                    foundCount++;
                }
                else
                {
                    notFound.Add(t.Data[i, 0]);
                }
            }

            // Returning here also skips writing SequencesNotFound.txt.
            if (result.Count == 0)
            {
                MessageBox.Show("No sequences matching the names provided were found.");
                return;
            }

            // The output format follows the first member only: if it carries quality data the
            // whole set is written as FASTQ.
            SequenceFileFormat ff = SequenceFileFormat.FASTA;
            if (result.MemberByIndex(0).Qual != null)
            {
                ff = SequenceFileFormat.FASTQ;
            }

            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
            sfd.Title = "Save sequence set.";
            if (ff == SequenceFileFormat.FASTA)
            {
                sfd.Filter = "FASTA files|*.fasta|all files|*.*";
                sfd.FileName = titleFileBase + ".fasta";
            }
            else
            {
                sfd.Filter = "FASTQ files|*.fastq|all files|*.*";
                sfd.FileName = titleFileBase + ".fastq";
            }

            if (sfd.ShowDialog().Value == false)
            {
                return;
            }

            System.IO.File.WriteAllText(sfd.FileName, result.ToString(ff));

            if (notFound.Count > 0)
            {
                // The path is built with a backslash, and any earlier SequencesNotFound.txt in
                // that folder is overwritten.
                using (StreamWriter sw = System.IO.File.CreateText(titleFileDir + "\\SequencesNotFound.txt"))
                {
                    foreach (string name in notFound)
                    {
                        sw.WriteLine(name);
                    }
                }
            }

            MessageBox.Show("Done. " + foundCount + "/" + t.NRows + " sequences found.\n");
            return;
        }

        /// <summary>
        /// Runs Utilities.AssessPurities on a chosen FASTA collection and writes one UID and IsPure
        /// row per sequence to &lt;name&gt;Purities.txt in the input folder.
        /// </summary>
        private void assessPurity(object sender, RoutedEventArgs e)
        {
            PolymerCollection<CalriVan.DegNucEnc, byte> pc = this.fManager.PromptForPolymerCollection("Open sequences to annotate.",
                                                                                                    SequenceFileFormat.FASTA);
            if (pc == null)
            {
                return;
            }

            // This handler does not reset OutputDirectory afterwards, so later writes by other
            // code go to this folder until something resets it.
            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;

            Dictionary<string, bool> tempResult = Utilities.AssessPurities(pc);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("UID\tIsPure");
            foreach (KeyValuePair<string, bool> kvp in tempResult)
            {
                sb.AppendLine(kvp.Key + "\t" + kvp.Value.ToString());
            }

            this.fManager.WriteText(pc.Name + "Purities.txt", sb.ToString(), true);
            MTextBox.AppendText("Purity assessment complete.\n");
            MTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Annotates gene segments for every sequence in a chosen FASTA file and writes a wide
        /// table, &lt;name&gt;-PositionAnnotations.txt, with one row per UID and one column per
        /// annotation tag.
        /// </summary>
        private void annotateGeneSegmentButton_Click(object sender, RoutedEventArgs e)
        {
            PolymerCollection<CalriVan.DegNucEnc, byte> pc = this.fManager.PromptForPolymerCollection("Open sequences to annotate.", 
                                                                                                    SequenceFileFormat.FASTA);
            if (pc == null)
            {
                return;
            }

            Dictionary<string, Dictionary<string, int>> tempResult = Utilities.AnnotateGeneSegments(pc);
            // A null result from AnnotateGeneSegments ends the action without writing anything or
            // logging.
            if (tempResult == null)
            {
                return;
            }

            // The columns are the union of all tags in first-seen order, because sequences may
            // carry different tag sets.
            List<string> allTags = new List<string>();
            foreach (KeyValuePair<string, Dictionary<string, int>> kvp in tempResult)
            {
                foreach (string key in kvp.Value.Keys)
                {
                    if (!allTags.Contains(key))
                    {
                        allTags.Add(key);
                    }
                }
            }

            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;

            string outputFileName = pc.Name + "-PositionAnnotations.txt";
            StringBuilder sb = new StringBuilder("UID");
            foreach (string line in allTags)
            {
                sb.Append("\t" + line);
            }
            sb.AppendLine();
            // Missing tags are written as NULL. Example: tags {VStart, CDR3Start} for s1 and only
            // {VStart} for s2 give the rows "s1 v c" and "s2 v NULL".
            foreach (KeyValuePair<string, Dictionary<string, int>> kvp in tempResult)
            {
                sb.Append(kvp.Key);
                foreach (string line in allTags)
                {
                    if (kvp.Value.ContainsKey(line))
                    {
                        sb.Append("\t" + kvp.Value[line].ToString());
                    }
                    else
                    {
                        sb.Append("\tNULL");
                    }
                }
                sb.AppendLine();
            }
            
            this.fManager.WriteText(outputFileName, sb.ToString(), true);
            this.fManager.ResetOutputDirectory("");
            mainTextBox.AppendText("Done.\n");
            mainTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Same table as the button handler, but for a given chain and segment type, and it writes
        /// the file only when saveAnnotation is true. Without it the annotation result is discarded
        /// and only "Done." is logged.
        /// </summary>
        private void annotateGeneSegment(PolymerCollection<CalriVan.DegNucEnc, byte> pc, ChainType chain, string segmentType, bool saveAnnotation = false)
        {
            Dictionary<string, Dictionary<string, int>> tempResult = Utilities.AnnotateGeneSegments(pc, chain, segmentType);
            if (tempResult == null)
            {
                return;
            }

            if (saveAnnotation == true)
            {
                List<string> allTags = new List<string>();
                foreach (KeyValuePair<string, Dictionary<string, int>> kvp in tempResult)
                {
                    foreach (string key in kvp.Value.Keys)
                    {
                        if (!allTags.Contains(key))
                        {
                            allTags.Add(key);
                        }
                    }
                }

                this.fManager.OutputDirectory = this.fManager.PCInputDirectory;

                string outputFileName = pc.Name + "-PositionAnnotations.txt";
                StringBuilder sb = new StringBuilder("UID");
                foreach (string line in allTags)
                {
                    sb.Append("\t" + line);
                }
                sb.AppendLine();
                foreach (KeyValuePair<string, Dictionary<string, int>> kvp in tempResult)
                {
                    sb.Append(kvp.Key);
                    foreach (string line in allTags)
                    {
                        if (kvp.Value.ContainsKey(line))
                        {
                            sb.Append("\t" + kvp.Value[line].ToString());
                        }
                        else
                        {
                            sb.Append("\tNULL");
                        }
                    }
                    sb.AppendLine();
                }

                this.fManager.WriteText(outputFileName, sb.ToString(), true);
                this.fManager.ResetOutputDirectory("");
            }
            mainTextBox.AppendText("Done.\n");
            mainTextBox.ScrollToEnd();
        }

        /// <summary>
        /// PromptForPolymerCollectionString returns the file text (Item1), the collection name
        /// (Item2) and the format (Item3). Here the text is parsed as a letter-encoded collection
        /// and passed with mmManager.Replicator to compute the expected mutations.
        /// </summary>
        private void computeExpectedMutations_Click(object sender, RoutedEventArgs e)
        {
            Tuple<string, string, SequenceFileFormat> prompt = fManager.PromptForPolymerCollectionString("SimpleMarkedUAs file",
                                                                SequenceFileFormat.FASTA);
            if (prompt == null)
            {
                return;
            }

            string output = ClonalAnalysisManager.ComputeExpectedMutations(new PolymerCollection<LetterEnc, char>(prompt.Item1, 
                                                                                                prompt.Item3), mmManager.Replicator);

            // An empty result string means nothing is written and the user sees no message.
            if(output.Length == 0)
            {
                return;
            }

            fManager.OutputDirectory = fManager.PCInputDirectory;
            fManager.WriteText("ExpectedMutations.txt", output, true);
            fManager.ResetOutputDirectory("");
            mainTextBox.AppendText("Compute expected mutations is done.\n");

            mainTextBox.ScrollToEnd();
       
            
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-enters itself through
        /// Dispatcher.Invoke, which blocks the caller until the text is appended, so messages from
        /// one worker keep their order.
        /// </summary>
        public static void WriteTextToTextBox(string text)
        {
            if (MTextBox.Dispatcher.CheckAccess() == false)
            {
                MTextBox.Dispatcher.Invoke(new Action(() =>
                {
                    WriteTextToTextBox(text);
                }));

                return;
            }

            MTextBox.AppendText(text);
            MTextBox.ScrollToEnd();
        }
        /// <summary>
        /// Orients all the sequences, gene segment annotates them, and then separates the
        /// sequences into heavy, kappa, and lambda classes as appropriate.
        /// </summary>
        private void orientAndDivvyUpButton_Click(object sender, RoutedEventArgs e)
        {
            if (!this.pcManager.PromptAndRead(ChainType.Undetermined, "Open the reference collection."))
            {
                return;
            }
            // The reference must be captured here, because the second read targets the same
            // Undetermined slot.
            PolymerCollection<CalriVan.DegNucEnc, byte> orientationReference = this.pcManager.ActiveCollection(ChainType.Undetermined);

            if (!this.pcManager.PromptAndRead(ChainType.Undetermined, "Open the collection to be oriented."))
            {
                return;
            }
            PolymerCollection<CalriVan.DegNucEnc, byte> pc = this.pcManager.ActiveCollection(ChainType.Undetermined);
            // Each returned line has the form uid|gene|orientation|theta, split on '|' below.
            // classifications.txt is the same data with tabs in place of the bars.
            List<string> temp = Utilities.OrientAndDivvyUp(pc, orientationReference);

            fManager.OutputDirectory = fManager.PCInputDirectory;

            // Written through a backslash-joined path under the input folder, not through
            // fManager.WriteText.
            using (StreamWriter sw = System.IO.File.CreateText(fManager.OutputDirectory + "\\classifications.txt"))
            {

                foreach (string line in temp)
                {
                    sw.WriteLine(line.Replace('|', '\t'));
                }
            }

            List<string> allUIDs = new List<string>();
            List<string> allEncompassingGeneNames = new List<string>();
            List<string> allOrientations = new List<string>();
            List<double> alltheta = new List<double>();
            List<string> convergenceWarnings = new List<string>();

            // Double.Parse uses the current culture, so the theta field must be written with the
            // same decimal separator.
            foreach (string line in temp)
            {
                string[] elements = line.Split('|');

                allUIDs.Add(elements[0]);

                allEncompassingGeneNames.Add(elements[1]);
                allOrientations.Add(elements[2]);
                alltheta.Add(Double.Parse(elements[3]));
            }

            PolymerCollection<CalriVan.DegNucEnc, byte> heavy = new PolymerCollection<CalriVan.DegNucEnc, byte>();
            heavy.Name = "Heavies";
            PolymerCollection<CalriVan.DegNucEnc, byte> kappa = new PolymerCollection<CalriVan.DegNucEnc, byte>();
            kappa.Name = "Kappas";
            PolymerCollection<CalriVan.DegNucEnc, byte> lambda = new PolymerCollection<CalriVan.DegNucEnc, byte>();
            lambda.Name = "Lambdas";

            // count tallies the returned UIDs found in pc, but is not used afterwards.
            int count = 0;
            for (int j = 0; j < allUIDs.Count; j++)
            {
                if (pc.Contains(allUIDs[j]))
                {
                    count++;
                }

                Polymer<CalriVan.DegNucEnc, byte> tempPolymer = new Polymer<CalriVan.DegNucEnc, byte>(allUIDs[j]);
                // Any orientation other than "forward" is treated as reverse. The complemented
                // copy is given the original UID again so the output keeps the source names.
                if (allOrientations[j] == "forward")
                {
                    tempPolymer = pc[allUIDs[j]];
                }
                else
                {
                    tempPolymer = pc[allUIDs[j]].Complement();
                    tempPolymer.UID = allUIDs[j];
                }

                // Classification is by substring of the encompassing gene name. A name matching
                // none of IGHV, IGKV or IGLV is left out of all three files.
                if (allEncompassingGeneNames[j].Contains("IGHV"))
                {
                    heavy.AddMember(tempPolymer);
                }
                else if (allEncompassingGeneNames[j].Contains("IGKV"))
                {
                    kappa.AddMember(tempPolymer);
                }
                else if (allEncompassingGeneNames[j].Contains("IGLV"))
                {
                    lambda.AddMember(tempPolymer);
                }
            }

            // All three files are always written, even when a class is empty.
            fManager.WritePolymerCollection(heavy.ToString(SequenceFileFormat.FASTA), "Heavies.fasta");
            fManager.WritePolymerCollection(kappa.ToString(SequenceFileFormat.FASTA), "Kappas.fasta");
            fManager.WritePolymerCollection(lambda.ToString(SequenceFileFormat.FASTA), "Lambdas.fasta");
            fManager.ResetOutputDirectory("");

            mainTextBox.AppendText("Done.\n");
            mainTextBox.ScrollToEnd();
        }
        #endregion

        /// <summary>
        /// Converts the selected .fastq file to a FASTA format (as needed for most of the auxilliary programs) 
        /// without doing anything to the DNA itself.
        /// </summary>
        private void fastqConversion_Click(object sender, RoutedEventArgs e)
        {
            // Reads a FASTQ file and writes the same sequences as <name>.fasta in the input
            // folder; quality data is dropped because the collection is serialised as FASTA.
            PolymerCollection<CalriVan.DegNucEnc, byte> pc = this.fManager.PromptForPolymerCollection("Open fastq file for conversion", SequenceFileFormat.FASTQ);
            if (pc == null)
            {
                return;
            }
            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;
           
            
            fManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTA), pc.Name + ".fasta");
            this.fManager.ResetOutputDirectory("");

            MainWindow.WriteTextToTextBox("Conversion complete.\n");
        }

        #region all

        /// <summary>
        /// Focusing this tab, like the UCA, Kinship and synthesis tabs, enables the mutation model
        /// manager; the Utilities tab leaves its state unchanged.
        /// </summary>
        private void VDJ_GotFocus(object sender, RoutedEventArgs e)
        {
            this.mmManager.IsEnabled = true;
        }

        private void UCA_GotFocus(object sender, RoutedEventArgs e)
        {
            this.mmManager.IsEnabled = true;
        }

        private void Kinship_GotFocus(object sender, RoutedEventArgs e)
        {
            this.mmManager.IsEnabled = true;
        }

        private void Utilities_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void synthesisGotFocus(object sender, RoutedEventArgs e)
        {
            this.mmManager.IsEnabled = true;
        }

        /// <summary>
        /// Re-reads the same reference file loaded once in connectManagers.
        /// </summary>
        private void readIMGTDatabase(object sender, RoutedEventArgs e)
        {
            this.imgtInterface.ReadIMGTReferenceFile();
        }

        private void purifySequenceCollection_Click(object sender, RoutedEventArgs e)
        {
            Utilities.PurifySequenceCollection();
        }

        /// <summary>
        /// Adds each sequence from one FASTA file to a chosen gene segment library, using 0.1 as
        /// the third argument. It writes the amended library and a key mapping each original name
        /// to the name it was given in the library.
        /// </summary>
        private void addGeneToLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            PolymerCollection<CalriVan.DegNucEnc, byte> pc = this.fManager.PromptForPolymerCollection("Open sequences to be added.", SequenceFileFormat.FASTA);
            if (pc == null)
            {
                return;
            }
            PolymerCollection<CalriVan.DegNucEnc, byte> geneLibrary = this.fManager.PromptForPolymerCollection("Open library.", SequenceFileFormat.FASTA);
            if (geneLibrary == null)
            {
                return;
            }

            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;

            List<string> uids = pc.GetUIDs();
            Dictionary<string, string> changeKey = new Dictionary<string, string>();

            // Utilities.Counter holds [done, total] as shared progress state; it is reset here and
            // advanced after each sequence.
            Utilities.Counter = new int[] { 0, pc.Count };

            foreach (string uid in uids)
            {
                string[] temp = Utilities.AddSequenceToGeneSegmentLibrary(geneLibrary, pc[uid], 0.1);
                Utilities.Counter[0]++;
                // An empty array signals that the user cancelled. The handler returns before
                // writing either file, so sequences already added stay only in memory.
                if (temp.Length == 0)
                {
                    MTextBox.AppendText("Process aborted by user.\n");
                    MTextBox.ScrollToEnd();
                    return;
                }

                // Dictionary.Add throws if two input sequences report the same original name.
                changeKey.Add(temp[0], temp[1]);
            }

            this.fManager.WritePolymerCollection(geneLibrary.ToString(SequenceFileFormat.FASTA), geneLibrary.Name + "Amended.fasta");
            StringBuilder sb = new StringBuilder("Original Name\tNew Name\n");
            foreach (KeyValuePair<string, string> kvp in changeKey)
            {
                sb.AppendLine(kvp.Key + "\t" + kvp.Value);
            }
            this.fManager.WriteText(pc.Name + "RenameKey.txt", sb.ToString(), true);
            this.fManager.ResetOutputDirectory("");

            MTextBox.AppendText("Add genes done.\n");
            MTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Joins two tab-separated tables that each have a header row. Each table's first column is
        /// used as its key column.
        /// </summary>
        private void mergeTables(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.Title = "Open file with first string table (must contain header in first row).";
            ofd.Filter = "text files|*.txt|all files|*.*";
            if (ofd.ShowDialog().Value == false)
            {
                return;
            }

            string tableOneDir = System.IO.Path.GetDirectoryName(ofd.FileName);
            StringTable tableOne = StringTable.ReadFromFile(ofd.FileName, '\t');

            ofd.Title = "Open file with second string table (must contain header in first row).";
            ofd.Filter = "text files|*.txt|all files|*.*";
            if (ofd.ShowDialog().Value == false)
            {
                return;
            }
            StringTable tableTwo = StringTable.ReadFromFile(ofd.FileName, '\t');

            // The key columns are chosen by position: whatever header the first column has becomes
            // the join key.
            string tableOneKeys = tableOne.ColumnNames[0];
            string tableTwoKeys = tableTwo.ColumnNames[0];

            string resultString = (StringTable.MergeTableByKeyColumns(tableOne, tableTwo, tableOneKeys, tableTwoKeys)).ToString();

            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
            if (sfd.ShowDialog().Value == false)
            {
                sfd.FileName = tableOneDir + "\\MergedTables.txt";
            }
            System.IO.File.WriteAllText(sfd.FileName, resultString);
        }

        /// <summary>
        /// Scores every pair of sequences in a FASTA file. It writes each sequence's lowest score
        /// against any other sequence to MinimumAlignmentScores.txt and the full square matrix to
        /// AlignmentScores.txt.
        /// </summary>
        private void computePairwiseAlignments(object sender, RoutedEventArgs e)
        {
            PolymerCollection<CalriVan.DegNucEnc, byte> pc = this.fManager.PromptForPolymerCollection("Open sequences to be compared.", SequenceFileFormat.FASTA);
            if (pc == null)
            {
                return;
            }

            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;

            Dictionary<string, Dictionary<string, Tuple<MutationList, double>>> result = Utilities.ComputeSymmetricPairwiseScores(pc);

            // Seeding with double.MaxValue means a sequence that appears in no comparison keeps
            // MaxValue in the output.
            Dictionary<string, double> minimumScores = new Dictionary<string, double>();
            foreach (Polymer<CalriVan.DegNucEnc, byte> p in pc)
            {
                minimumScores.Add(p.UID, double.MaxValue);
            }

            foreach (KeyValuePair<string, Dictionary<string, Tuple<MutationList, double>>> row in result)
            {
                foreach (KeyValuePair<string, Tuple<MutationList, double>> comparison in row.Value)
                {
                    // Self-comparisons are skipped so a sequence's minimum is never its score
                    // against itself.
                    if (comparison.Key == row.Key)
                    {
                        continue;
                    }

                    // Each comparison updates both partners, so scores stored only one way round
                    // still give both UIDs their minimum. Example: a stored score of 3.0 for (a,b)
                    // sets min(a) = min(b) = 3.0 if both were higher.
                    if (comparison.Value.Item2 < minimumScores[row.Key])
                    {
                        minimumScores[row.Key] = comparison.Value.Item2;
                    }

                    if (comparison.Value.Item2 < minimumScores[comparison.Key])
                    {
                        minimumScores[comparison.Key] = comparison.Value.Item2;
                    }
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("UID\tMinScore");
            foreach (KeyValuePair<string, double> kvp in minimumScores)
            {
                sb.AppendLine(kvp.Key + "\t" + kvp.Value);
            }

            this.fManager.WriteText("MinimumAlignmentScores.txt", sb.ToString(), true);

            sb.Clear();

            // The matrix header starts with a tab, leaving the corner cell empty, and the columns
            // follow the collection's UID order.
            List<string> tempUIDs = pc.GetUIDs();
            foreach (string source in tempUIDs)
            {
                sb.Append("\t" + source);
            }
            sb.AppendLine();
            foreach (string source in tempUIDs)
            {
                sb.Append(source);
                foreach (string target in tempUIDs)
                {
                    double output = double.NaN;
                    // The lookup tries [source][target] and then [target][source], so the matrix
                    // is filled symmetrically from either triangle. Pairs missing in both
                    // directions are written as NaN.
                    if (result.ContainsKey(source) && result[source].ContainsKey(target))
                    {
                        output = result[source][target].Item2;
                    }
                    else if (result.ContainsKey(target) && result[target].ContainsKey(source))
                    {
                        output = result[target][source].Item2;
                    }

                    sb.Append("\t" + output);
                }
                sb.AppendLine();
            }

            this.fManager.WriteText("AlignmentScores.txt", sb.ToString() , true);

            this.fManager.ResetOutputDirectory("");

            mainTextBox.AppendText("Compute pairwise alignments is complete.\n");
            mainTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Groups pairwise differences between sequences by the fields ParseName extracts from each
        /// UID. Pairs sharing the first field go into the family tables, and pairs sharing both the
        /// first and second fields also go into the gene tables. Each group's raw differences and
        /// its substitution rate are written out.
        /// </summary>
        private void characterizeGeneSegmentVolume(object sender, RoutedEventArgs e)
        {
            Tuple< string, string, SequenceFileFormat> temp = fManager.PromptForPolymerCollectionString("Open sequences to be compared.",
                                                                SequenceFileFormat.FASTA);
            if(temp == null)
            {
                return;
            }

            Dictionary<string, List<int[]>> resultHV = new Dictionary<string, List<int[]>>();
            Dictionary<string, List<int[]>> resultLV = new Dictionary<string, List<int[]>>();

            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;

            // Item1 is the file text, Item2 the name and Item3 the format, as returned by
            // PromptForPolymerCollectionString.
            PolymerCollection<CalriVan.DegNucEnc, byte> pc = new PolymerCollection<CalriVan.DegNucEnc, byte>(temp.Item1, temp.Item3);
            pc.Name = temp.Item2;
            Dictionary<string, Dictionary<string, Tuple<MutationList, double>>> pairwiseResult = Utilities.ComputeSymmetricPairwiseScores(pc);
            foreach (KeyValuePair<string, Dictionary<string, Tuple<MutationList, double>>> kvp1 in pairwiseResult)
            {
                string[] uidParse1 = ARALib.GeneSegmentVolume.ParseName(kvp1.Key);

                foreach (KeyValuePair<string, Tuple<MutationList, double>> kvp2 in kvp1.Value)
                {
                    if (kvp2.Key == kvp1.Key)
                    {
                        continue;
                    }

                    string[] uidParse2 = ARALib.GeneSegmentVolume.ParseName(kvp2.Key);

                    // Every pair with the same first field counts toward the family, and only
                    // those that also match on the second field count toward the gene. The gene
                    // key is the two fields concatenated without a separator.
                    if (uidParse1[0] == uidParse2[0])
                    {
                        if (!resultHV.ContainsKey(uidParse2[0]))
                        {
                            resultHV.Add(uidParse2[0], new List<int[]>());
                        }

                        resultHV[uidParse2[0]].Add(new int[] { kvp2.Value.Item1.TotalSubstitutions, kvp2.Value.Item1.TotalBases });

                        if (uidParse2[1] == uidParse1[1])
                        {
                            if (!resultLV.ContainsKey(uidParse2[0] + uidParse2[1]))
                            {
                                resultLV.Add(uidParse2[0] + uidParse2[1], new List<int[]>());
                            }

                            resultLV[uidParse2[0] + uidParse2[1]].Add(new int[] { kvp2.Value.Item1.TotalSubstitutions, kvp2.Value.Item1.TotalBases });
                        }
                    }
                }
            }

            StringBuilder sbD = new StringBuilder();
            StringBuilder sbS = new StringBuilder();

            // Families
            foreach (string key in resultHV.Keys)
            {
                // The summary rate pools substitutions over bases instead of averaging per-pair
                // rates. Example: pairs (3 subs, 300 bases) and (1, 300) give 4/600, about 0.0067,
                // with count 2.
                double tally = 0;
                double totalSubs = 0;
                int familyCount = 0;
                foreach (int[] arr in resultHV[key])
                {
                    familyCount++;
                    tally += arr[1];
                    totalSubs += arr[0];
                    sbD.AppendLine(key + "\t" + arr[0] + "\t" + arr[1]);
                }
                // If every pair in a group has zero bases the rate is 0/0 and prints as NaN.
                sbS.AppendLine(key + "\t" + familyCount + "\t" + totalSubs / tally);
            }

            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;

            this.fManager.WriteText("FamilyDifferences.txt", sbD.ToString(), true);
            this.fManager.WriteText("FamilySummary.txt", sbS.ToString(), true);

            sbD.Clear();
            sbS.Clear();

            // Genes
             foreach (string key in resultLV.Keys)
            {
                // Same pooled rate as for families, over pairs that also match on the second
                // ParseName field.
                double tally = 0;
                double totalSubs = 0;
                int geneCount = 0;
                foreach (int[] arr in resultLV[key])
                {
                    geneCount++;
                    tally += arr[1];
                    totalSubs += arr[0];
                    sbD.AppendLine(key + "\t" + arr[0] + "\t" + arr[1]);
                }
                sbS.AppendLine(key + "\t" + geneCount + "\t" + totalSubs / tally);
            }

            this.fManager.WriteText("GeneDifferences.txt", sbD.ToString(), true);
            this.fManager.WriteText("GeneSummary.txt", sbS.ToString(), true);

            this.fManager.ResetOutputDirectory("");

            mainTextBox.AppendText("Characterize gene segment volumes is complete.\n");
            mainTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Reads a square score table, such as the AlignmentScores.txt matrix above, into nested
        /// dictionaries keyed by column UID and then row UID. It partitions the UIDs with
        /// Utilities.PartitionBySimilarity and writes one Group/UID row per member.
        /// </summary>
        private void partitionVolumeButton_Click(object sender, RoutedEventArgs e)
        {
            StringTable st = this.fManager.ReadStringTable("", "Open table containing pairwise alignment scores.");
            if(st == null)
            {
                return;
            }

            // allUID[0] is the first column, whose cells are used as the row keys; in the matrix
            // above that is the label column with an empty header.
            List<string> allUID = st.ColumnNames;
            List<string> allEncounteredGeneNames = new List<string>(); 

            // parse into a dictionary
            Dictionary<string, Dictionary<string, double>> data = new Dictionary<string, Dictionary<string, double>>();
            foreach(string column in st.ColumnNames)
            {
                // A column with an empty header holds the row labels, not scores, so it is not
                // loaded as data.
                if(column == "")
                {
                    continue;
                }

                data.Add(column, new Dictionary<string, double>());
                for(int row = 0; row < st.NRows; row++)
                {
                    double score = double.NaN;
                    // Cells that do not parse as numbers, including the diagonal or blank entries,
                    // are stored as NaN; PartitionBySimilarity receives them as they are.
                    if (!double.TryParse(st[column, row], out score))
                    {
                        score = double.NaN;
                    }
                    // Dictionary.Add throws if two rows carry the same label.
                    data[column].Add(st[allUID[0], row], score);
                }
            }

            Dictionary<string, List<string>> partition = Utilities.PartitionBySimilarity(data);

            // One row per sequence, under the seed that names its group.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Group\tUID");
            foreach (KeyValuePair<string, List<string>> group in partition)
            {
                foreach (string uid in group.Value)
                {
                    sb.AppendLine(group.Key + "\t" + uid);
                }
            }
            // This writes to InputDirectory, the folder of the score table, not PCInputDirectory.
            this.fManager.OutputDirectory = this.fManager.InputDirectory;
            this.fManager.WriteText("VolumePartition.txt", sb.ToString(), true);
            this.fManager.ResetOutputDirectory("");

            mainTextBox.AppendText("Partition volume is complete: VolumePartition.txt.\n");
            mainTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Builds a tree over the sequences of a FASTA collection and writes it twice: once with
        /// the UID labels and once renamed to the names carried inside the UIDs. It also writes the
        /// compatibility text and, when present, the route traces.
        /// </summary>
        private void structureVolumeButton_Click(object sender, RoutedEventArgs e)
        {
            Tuple<string, string, SequenceFileFormat> temp = fManager.PromptForPolymerCollectionString("Open sequence collection to be structured.",
                                                                SequenceFileFormat.FASTA);
            if(temp == null)
            {
                return;
            }

            PolymerCollection<CalriVan.DegNucEnc, byte> pc = new PolymerCollection<CalriVan.DegNucEnc, byte>(temp.Item1, temp.Item3);
            pc.Name = temp.Item2;
            List<string> uids = pc.GetUIDs();
            Dictionary<string, string> UIDtoName = new Dictionary<string, string>();
            // Each UID must contain at least one '|'. The part after the first bar is the tree
            // label and the part before it is the display name. Example: "IGHV1-2|s17" maps s17 to
            // IGHV1-2. Repeated labels make Dictionary.Add throw.
            foreach(string uid in uids)
            {
                string[] elements = uid.Split('|');
                UIDtoName.Add(elements[1], elements[0]);
            }

            // The result is split on '$' into the Newick tree, the compatibilities text and an
            // optional third section.
            string[] sections = GeneSegmentLibraryProvider.StructureVolumeAsymmetric(pc).Split('$');

            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;

            this.fManager.WriteText(pc.Name + "-Structure(UIDs).nwk", sections[0], true);
            this.fManager.WriteText(pc.Name + "-Compatibilities.txt", sections[1], true);
            if (sections.Length > 2)
            {
                this.fManager.WriteText(pc.Name + "-RouteTraces.txt", sections[2], true);
            }

            // The tree is parsed back from the written Newick string and relabelled through
            // UIDtoName.
            Tree<bool> tree = new Tree<bool>(sections[0]);
            tree.RenameNodes(UIDtoName);
            this.fManager.WriteText(pc.Name + "-Structure(Names).nwk", tree.GetDescriptor(), true);
            this.fManager.ResetOutputDirectory("");

            mainTextBox.AppendText("Structure volume complete.\n");
            mainTextBox.ScrollToEnd();
        }
        #endregion

        #region PrimerID
        private void getConsensusButtonClick(object sender, RoutedEventArgs e)
        {
        }

        private void classifyMismatchesButtonClick(object sender, RoutedEventArgs e)
        {
            Utilities.ClassifyMismatches();
        }

        /// <summary>
        /// Reads a per-sequence mutations table and the estimated mutations table, then writes
        /// SelectionSummary.txt with observed-versus-expected statistics. It reports per-region
        /// relative deviations and, for CDR and FR, residuals with their summed chi-square.
        /// </summary>
        private void summarizeMutations(object sender, RoutedEventArgs e)
        {
            StringTable mutationTable = this.fManager.ReadStringTable("",
                                                 "Open the Mutations.txt file.");
            if (mutationTable == null)
            {
                return;
            }

            this.fManager.OutputDirectory = this.fManager.InputDirectory;

            // summary has per-UID, per-region counts keyed R or S. summaryCDRFRC pools them into
            // CDR and FR, and summaryAll gives the expected fraction for each region and type.
            // Expected counts are that fraction times the UID's total.
            Dictionary<string, Dictionary<string, Dictionary<string, int>>> summary = Utilities.ClassifyMutations(mutationTable);
            Dictionary<string, Dictionary<string, Dictionary<string, int>>> summaryCDRFRC = Utilities.SummarizeMutationClassCounts(summary);
            Dictionary<string, Dictionary<string, Dictionary<string, double>>> summaryAll = this.fManager.ReadEstimatedMutationsTable();
            string[] selectionTypes = new string[] { "R", "S" };
            // The region columns come from the VRGRegion names minus CDR3, FR4 and Invalid. The
            // fixed header lines up with the data only if the remaining names come out as FR1,
            // FR2, FR3, CDR1, CDR2.
            List<string> regionNames = new List<string>(Enum.GetNames(typeof(VRGRegion)));
            regionNames.Remove("CDR3");
            regionNames.Remove("FR4");
            regionNames.Remove("Invalid");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("UID\tTotal\tFR1.R\tFR1.S\tFR2.R\tFR2.S\tFR3.R\tFR3.S\tCDR1.R\tCDR1.S\tCDR2.R\tCDR2.S\tCDR.R\tCDR.S\tFR.R\tFR.S\tchisquare");
            foreach (string UID in summaryCDRFRC.Keys)
            {
                sb.Append(UID);
                int total = summaryCDRFRC[UID]["CDR"]["S"] + summaryCDRFRC[UID]["CDR"]["R"] + summaryCDRFRC[UID]["FR"]["S"] + summaryCDRFRC[UID]["FR"]["R"];
                sb.Append("\t" + total);

                // Check for 0's in the denominator of each piece in order to avoid NaNs.
                if (total == 0)
                {
                    // A row with zero total holds only UID and total, because every expected count
                    // would be zero.
                    sb.AppendLine();
                    continue;
                }
                else
                {
                    // UIDs absent from the estimates table also get a short row with just UID and
                    // total.
                    if (!summaryAll.ContainsKey(UID))
                    {
                        sb.AppendLine();
                        continue;
                    }

                    foreach (string ch in regionNames)
                    {
                        // Whole sequence counts
                        if (summary[UID].ContainsKey(ch))
                        {
                            foreach (string suffix in selectionTypes)
                            {
                                if (summary[UID][ch].ContainsKey(suffix))
                                {
                                    // Per-region values are relative deviations, (observed -
                                    // expected) / expected. Example: expected fraction 0.1 with
                                    // total 20 gives 2; observing 3 gives 0.5.
                                    double Z = (summary[UID][ch][suffix] - summaryAll[UID][ch][suffix] * total) / (summaryAll[UID][ch][suffix] * total);
                                    sb.Append("\t" + Z);
                                }
                                else
                                {
                                    // -1 marks a region or type with no recorded count; a real
                                    // deviation can also equal -1 when the observed count is zero.
                                    sb.Append("\t-1");
                                }
                            }
                        }
                        else
                        {
                            sb.Append("\t-1" + "\t-1");
                        }

                    }

                    // CDR and FR Zs
                    double sqrtChiSquare = (summaryCDRFRC[UID]["CDR"]["R"] - summaryAll[UID]["CDR"]["R"] * total) / Math.Sqrt(summaryAll[UID]["CDR"]["R"] * total);
                    sb.Append("\t" + sqrtChiSquare);
                    // Each CDR/FR value is a residual, (observed - expected) / sqrt(expected), and
                    // chiSquare is the sum of the four squared residuals. Example: expected 4,
                    // observed 6 gives a residual of 1, which adds 1 to chi-square.
                    double chiSquare = sqrtChiSquare * sqrtChiSquare;
                    sqrtChiSquare = (summaryCDRFRC[UID]["CDR"]["S"] - summaryAll[UID]["CDR"]["S"] * total) / Math.Sqrt(summaryAll[UID]["CDR"]["S"] * total);
                    sb.Append("\t" + sqrtChiSquare);
                    chiSquare += sqrtChiSquare * sqrtChiSquare;
                    sqrtChiSquare = (summaryCDRFRC[UID]["FR"]["R"] - summaryAll[UID]["FR"]["R"] * total) / Math.Sqrt(summaryAll[UID]["FR"]["R"] * total);
                    sb.Append("\t" + sqrtChiSquare);
                    chiSquare += sqrtChiSquare * sqrtChiSquare;
                    sqrtChiSquare = (summaryCDRFRC[UID]["FR"]["S"] - summaryAll[UID]["FR"]["S"] * total) / Math.Sqrt(summaryAll[UID]["FR"]["S"] * total);
                    sb.Append("\t" + sqrtChiSquare);
                    chiSquare += sqrtChiSquare * sqrtChiSquare;
                    sb.AppendLine("\t" + chiSquare);
                }
            }

            this.fManager.WriteText("SelectionSummary.txt", sb.ToString(), true);
            this.fManager.ResetOutputDirectory("");

            MainWindow.WriteTextToTextBox("Mutation summary complete.\n");
        }

        /// <summary>
        /// Downsamples a collection to the specified number.
        /// </summary>
        private void sampleButton_Click(object sender, RoutedEventArgs e)
        {
            // Randomly reduces the active collection of the selected locus to the size typed in
            // the box. It logs length statistics and writes the sample to the input folder as
            // FASTA or FASTQ, following the sample's first member.
            if (this.pcManager.ActiveCollection(this.pcManager.SelectedLocus) == null)
            {
                this.mainTextBox.AppendText("Please load a sequence collection first.");
                this.mainTextBox.ScrollToEnd();
                return;
            }
            int sampleSize = 0;
            // Negative numbers parse here and reach Utilities.Downsample unchanged; only sizes
            // above the collection count are rejected.
            if (!int.TryParse(this.sampleSizeTextBox.Text, out sampleSize))
            {
                this.mainTextBox.AppendText("Please enter a valid integer.");
                this.mainTextBox.ScrollToEnd();
                return;
            }

            if (sampleSize > this.pcManager.ActiveCollection(this.pcManager.SelectedLocus).Count)
            {
                this.mainTextBox.AppendText("Requested sample size is larger than original collection.");
                this.mainTextBox.ScrollToEnd();
                return;
            }

            PolymerCollection<CalriVan.DegNucEnc, byte> pc = Utilities.Downsample(this.pcManager.ActiveCollection(this.pcManager.SelectedLocus), sampleSize);
            mainTextBox.AppendText("\nSampling complete.\n");

            // The length statistics are computed on the full active collection, not on the sample.
            // Indices 0, 1 and 2 are printed as mean, max and min.
            int[] lengthResults = Utilities.AnalyzeLengths(this.pcManager.ActiveCollection(this.pcManager.SelectedLocus));

            if (pc.Count > 1)
            {
                mainTextBox.AppendText("" + pc.Count + " sequences.\n");
                mainTextBox.AppendText("Mean length = " + lengthResults[0] + ".\n");
                mainTextBox.AppendText("Max length = " + lengthResults[1] + ".\n");
                mainTextBox.AppendText("Min length = " + lengthResults[2] + ".\n");
                mainTextBox.ScrollToEnd();
            }

            else if (pc.Count == 1)
            {
                mainTextBox.AppendText("One sequence.\n");
                mainTextBox.AppendText("Length = " + pc.MaxLength + "\n");
                mainTextBox.ScrollToEnd();
            }

            else
            {
                mainTextBox.AppendText("No sequences loaded.\n");
                mainTextBox.ScrollToEnd();
                // A zero-sized sample returns here, so no file is written and OutputDirectory is
                // left unchanged.
                return;
            }

            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;

            if (pc.MemberByIndex(0).Qual != null)
            {
                fManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTQ), pc.Name + ".fastq");
            }
            else
            {
                fManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTA), pc.Name + ".fasta");
            }

            this.fManager.ResetOutputDirectory("");
        }

        private void organizeLansatorFiles_Click(object sender, RoutedEventArgs e)
        {

            // An empty string means the folder dialog was cancelled.
            string root = this.fManager.PromptForDirectory("Select the folder holding the sorting key and the collected sequences.");
            if (root == "")
            {
                return;
            }
            // The success flag from Utilities.OrganizeLansatorFiles decides which message is
            // logged; the work is done there.
            if(Utilities.OrganizeLansatorFiles(root))
            {
                this.mainTextBox.AppendText("Organize Lansator files is complete.\n");
            }
            else
            {
                this.mainTextBox.AppendText("Organize Lansator files could not be completed.\n");
            }
            
            this.mainTextBox.ScrollToEnd();
           
        }

        private void collectAssembledSequences(object sender, RoutedEventArgs e)
        {
            AssembledSequenceProcessing.CollectAllReferences();
            MTextBox.AppendText("Done.\n");
        }
        #endregion

        #region Test

        /// <summary>
        /// Appends this fixed nucleotide string to sequences through Utilities.AppendSequence,
        /// which handles its own file prompts.
        /// </summary>
        private void extendSequencesButton_Click(object sender, RoutedEventArgs e)
        {
            Utilities.AppendSequence("ACTAGGGGAAAAAACTGTGATTACAATTGGGACTTCGAACACTGGGGCCGGGGCACCCCGGTCATCGTCTCATCA");

            MainWindow.WriteTextToTextBox("Extend sequences complete.\n");
        }

        /// <summary>
        /// Reads recombination parameters, takes the top-scoring set, and creates a GSAlign
        /// style library from it. Writes the dummy library out for use in GSAlign.
        /// </summary>
        private void recombParamToGSAlign_Click(object sender, RoutedEventArgs e)
        {
            // Only the top-scoring parameter set is used after sorting; an empty file ends the
            // action with a message.
            ScoreManager2<RecombinationParameters> holder = this.fManager.ReadRecombinationParameters();
            if (holder.Count == 0)
            {
                MainWindow.WriteTextToTextBox("file contained no recombination parameters.\n");
                return;
            }

            holder.Sort();
            Dictionary<string, RecombinationParameters> RPs = new Dictionary<string, RecombinationParameters>();
            RPs.Add("VRG", holder.TopItem);

            ChainType chain;
            // The chain comes from the V gene name. "KV" is tested before "HV", and any other name
            // is treated as lambda.
            if (holder.TopItem.VGeneName.Contains("KV"))
            {
                chain = ChainType.Kappa;
            }
            else if (holder.TopItem.VGeneName.Contains("HV"))
            {
                chain = ChainType.Heavy;
            }
            else
            {
                chain = ChainType.Lambda;
            }
            // The single entry is keyed "VRG", which becomes the sequence name in VRG.fasta.
            PolymerCollection<CalriVan.DegNucEnc, byte> sequences = RecombinationAnalysisManager.MakeSimpleUAs(this.gslProvider, 
                this.rmProvider, RPs, chain);
            fManager.WritePolymerCollection(sequences.ToString(SequenceFileFormat.FASTA), "VRG.fasta");
        }
        #endregion

        public event ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null test
        /// and the call cannot cause a null dereference.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        #region Worker Functions
        #region Consensus Making
        private void AlignGetConsensusButton_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Results holds [minutes, seconds] when there are at least two entries; otherwise the
        /// message has no duration.
        /// </summary>
        private void AlignGetConsensus_Completed(object sender, RallaRio.WorkCompletedEventArgs<int> e)
        {
            string output = "make consensus completed";
            if(e.Results.Count > 1)
            {
                output +=  " in " + e.Results[0].ToString() + " minutes " + e.Results[1].ToString() + " seconds";
            }
            output += ".\n";

            WriteTextToTextBox(output);

            this.progWin.closeWindow();
        }

        private void AnalyzeForPelvavio(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Collapses duplicate sequences in the loaded collection. In paired mode heavy and light
        /// chains share UIDs, so a heavy/light pair is a duplicate only as a pair. Each kept
        /// sequence is renamed uid.N, where N is the group size. Example: a representative with two
        /// duplicates becomes "A12.3".
        /// </summary>
        private void RemoveDuplicatesButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.pcManager.ActiveCollection(this.pcManager.SelectedLocus) == null)
            {
                return;
            }

            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;

            string outFileLogName = "DuplicateRemovalLog.txt";

            // Maps each light-chain UID to its chain, so a kept heavy UID can find its partner in
            // the right collection.
            Dictionary<string, ChainType> tagForChainType = new Dictionary<string, ChainType>();

            if (this.pcManager.PairedSelected)
            {
                Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();

                PolymerCollection<CalriVan.DegNucEnc, byte> lightPC = new PolymerCollection<CalriVan.DegNucEnc, byte>();

                if (this.pcManager.ActiveCollection(ChainType.Kappa) != null)
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> tempPolymer in this.pcManager.ActiveCollection(ChainType.Kappa))
                    {
                        lightPC.AddMember(tempPolymer);
                        // Dictionary.Add throws if the same UID appears in both the kappa and
                        // lambda collections.
                        tagForChainType.Add(tempPolymer.UID, ChainType.Kappa);

                    }
                }

                if (this.pcManager.ActiveCollection(ChainType.Lambda) != null)
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> tempPolymer in this.pcManager.ActiveCollection(ChainType.Lambda))
                    {
                        lightPC.AddMember(tempPolymer);
                        tagForChainType.Add(tempPolymer.UID, ChainType.Lambda);
                    }
                }

                // Returns each kept heavy UID with the UIDs of its duplicates; the light partners
                // are looked up by the same UID.
                result = Utilities.RemoveDuplicatePairs(this.pcManager.ActiveCollection(ChainType.Heavy), lightPC);

                PolymerCollection<CalriVan.DegNucEnc, byte> heavyDR = new PolymerCollection<CalriVan.DegNucEnc, byte>();
                heavyDR.Name = "HeavyChainsDR";
                PolymerCollection<CalriVan.DegNucEnc, byte> kappaDR = new PolymerCollection<CalriVan.DegNucEnc, byte>();
                kappaDR.Name = "KappaChainsDR";
                PolymerCollection<CalriVan.DegNucEnc, byte> lambdaDR = new PolymerCollection<CalriVan.DegNucEnc, byte>();
                lambdaDR.Name = "LambdaChainsDR";

                foreach (string uid in result.Keys)
                {
                    string tempString = uid + "." + (result[uid].Count + 1);
                    heavyDR.AddMember(this.pcManager.ActiveCollection(ChainType.Heavy)[uid]);
                    heavyDR.ResetUID(uid, tempString);

                    // Indexing with a heavy UID that has no light partner throws
                    // KeyNotFoundException, so every kept heavy chain must have a kappa or lambda
                    // mate.
                    if (tagForChainType[uid] == ChainType.Kappa)
                    {
                        kappaDR.AddMember(this.pcManager.ActiveCollection(ChainType.Kappa)[uid]);
                        kappaDR.ResetUID(uid, tempString);
                    }
                    else if(tagForChainType[uid] == ChainType.Lambda)
                    {
                        lambdaDR.AddMember(this.pcManager.ActiveCollection(ChainType.Lambda)[uid]);
                        lambdaDR.ResetUID(uid, tempString);
                    }
                }
                String outFile = heavyDR.ToString(SequenceFileFormat.FASTA);
                this.fManager.WritePolymerCollection(outFile, heavyDR.Name + ".fasta");
                // The kappa and lambda files are written only when non-empty, but the heavy file
                // is always written.
                if (kappaDR.Count > 0)
                {
                    outFile = kappaDR.ToString(SequenceFileFormat.FASTA);
                    this.fManager.WritePolymerCollection(outFile, kappaDR.Name + ".fasta");
                }
                if (lambdaDR.Count > 0)
                {
                    outFile = lambdaDR.ToString(SequenceFileFormat.FASTA);
                    this.fManager.WritePolymerCollection(outFile, lambdaDR.Name + ".fasta");
                }

                // Log format is a line "uid<TAB>N" for each representative, followed by one
                // "duplicate<TAB>uid" line per duplicate. SummarizePelvovan_Click reads this file
                // back by its first two columns.
                StringBuilder sb = new StringBuilder();
                foreach (string uid in result.Keys)
                {
                    sb.AppendLine(uid + "\t" + (result[uid].Count + 1));
                    foreach (string dup in result[uid])
                    {
                        sb.AppendLine(dup + "\t" + uid);
                    }
                }

                this.fManager.WriteText(outFileLogName, sb.ToString(), true);
            }
            else
            {
                // Unpaired mode keys on the Polymer objects and renames each kept one in place,
                // which also changes its UID in the active collection it came from.
                Dictionary<Polymer<CalriVan.DegNucEnc, byte>, List<Polymer<CalriVan.DegNucEnc, byte>>> result = Utilities.RemoveDuplicates(this.pcManager.ActiveCollection(this.pcManager.SelectedLocus));

                PolymerCollection<CalriVan.DegNucEnc, byte> outputPC = new PolymerCollection<CalriVan.DegNucEnc, byte>();

                foreach (Polymer<CalriVan.DegNucEnc, byte> poly in result.Keys)
                {
                    poly.UID = poly.UID + "." + (result[poly].Count + 1);
                    outputPC.AddMember(poly);
                }

                outputPC.Name = Enum.GetName(typeof(ChainType), this.pcManager.SelectedLocus) + "ChainsDR";

                string outFile = outputPC.ToString(SequenceFileFormat.FASTA);
                this.fManager.WritePolymerCollection(outFile, outputPC.Name + ".fasta");

                // The unpaired log has one line per group, the renamed representative followed by
                // its duplicates on the same line, unlike the paired two-column log.
                StringBuilder sb = new StringBuilder();
                foreach (Polymer<CalriVan.DegNucEnc, byte> poly in result.Keys)
                {
                    sb.Append(poly.UID);
                    foreach (Polymer<CalriVan.DegNucEnc, byte> poly2 in result[poly])
                    {
                        sb.Append("\t" + poly2.UID);
                    }
                    sb.AppendLine();
                }

                this.fManager.WriteText(outFileLogName, sb.ToString(), true);
            }

            MainWindow.WriteTextToTextBox("Remove duplicates is complete.");

            // OutputDirectory is reset after the completion message, so the message does not
            // depend on where the files went.
            this.fManager.ResetOutputDirectory("");
        }

        private void RemoveDulicatesAll_Click(object sender, RoutedEventArgs e)
        {
            // Applies the paired duplicate removal to every subfolder of the chosen batch folder. It
            // reads HeavyChains, KappaChains and LambdaChains FASTA files and writes the results
            // and log into the same subfolder.
            string batchDirectory = this.fManager.PromptForDirectory("Select the batch folder.");
            if (batchDirectory == "")
            {
                return;
            }
            // Only immediate subfolders are processed, and files in the batch folder itself are
            // ignored.
            List<string> dirList = new List<string>(Directory.EnumerateDirectories(batchDirectory));

            foreach (string dirPath in dirList)
            {
                Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();

                // Both directories are pointed at the subfolder so reads and writes stay inside
                // it; InputDirectory is set again below before the FileExists checks.
                this.fManager.InputDirectory = new DirectoryInfo(dirPath);
                this.fManager.OutputDirectory = this.fManager.InputDirectory;

                string outFileLogName = "DuplicateRemovalLog.txt";

                Dictionary<string, ChainType> tagForChainType = new Dictionary<string, ChainType>();

                // A chain whose file is missing stays null. A missing HeavyChains.fasta passes
                // null to RemoveDuplicatePairs, and a missing light file only fails later if a
                // kept UID is tagged with that chain.
                PolymerCollection<CalriVan.DegNucEnc, byte> heavy = null;
                PolymerCollection<CalriVan.DegNucEnc, byte> kappa = null;
                PolymerCollection<CalriVan.DegNucEnc, byte> lambda = null;

                this.fManager.InputDirectory = new DirectoryInfo(dirPath);
                if (this.fManager.FileExists("HeavyChains.fasta", true))
                {
                    heavy = new PolymerCollection<CalriVan.DegNucEnc, byte>(this.fManager.ReadText("HeavyChains.fasta", true), SequenceFileFormat.FASTA);
                }

                PolymerCollection<CalriVan.DegNucEnc, byte> lightPC = new PolymerCollection<CalriVan.DegNucEnc, byte>();

                if (this.fManager.FileExists("KappaChains.fasta", true))
                {
                    kappa = new PolymerCollection<CalriVan.DegNucEnc, byte>(this.fManager.ReadText("KappaChains.fasta", true), SequenceFileFormat.FASTA);
                    foreach (Polymer<CalriVan.DegNucEnc, byte> tempPolymer in kappa)
                    {
                        lightPC.AddMember(tempPolymer);
                        tagForChainType.Add(tempPolymer.UID, ChainType.Kappa);

                    }
                }

                if (this.fManager.FileExists("LambdaChains.fasta", true))
                {
                    lambda = new PolymerCollection<CalriVan.DegNucEnc, byte>(this.fManager.ReadText("LambdaChains.fasta", true), SequenceFileFormat.FASTA);
                    foreach (Polymer<CalriVan.DegNucEnc, byte> tempPolymer in lambda)
                    {
                        lightPC.AddMember(tempPolymer);
                        tagForChainType.Add(tempPolymer.UID, ChainType.Lambda);
                    }
                }

                // Same pair-based removal and uid.N renaming as the single-folder paired case
                // above, with the same log format.
                result = Utilities.RemoveDuplicatePairs(heavy, lightPC);

                PolymerCollection<CalriVan.DegNucEnc, byte> heavyDR = new PolymerCollection<CalriVan.DegNucEnc, byte>();
                heavyDR.Name = "HeavyChainsDR";
                PolymerCollection<CalriVan.DegNucEnc, byte> kappaDR = new PolymerCollection<CalriVan.DegNucEnc, byte>();
                kappaDR.Name = "KappaChainsDR";
                PolymerCollection<CalriVan.DegNucEnc, byte> lambdaDR = new PolymerCollection<CalriVan.DegNucEnc, byte>();
                lambdaDR.Name = "LambdaChainsDR";

                foreach (string uid in result.Keys)
                {
                    string tempString = uid + "." + (result[uid].Count + 1);
                    heavyDR.AddMember(heavy[uid]);
                    heavyDR.ResetUID(uid, tempString);

                    if (tagForChainType[uid] == ChainType.Kappa)
                    {
                        kappaDR.AddMember(kappa[uid]);
                        kappaDR.ResetUID(uid, tempString);
                    }
                    else if (tagForChainType[uid] == ChainType.Lambda)
                    {
                        lambdaDR.AddMember(lambda[uid]);
                        lambdaDR.ResetUID(uid, tempString);
                    }
                }
                String outFile = heavyDR.ToString(SequenceFileFormat.FASTA);
                this.fManager.WritePolymerCollection(outFile, heavyDR.Name + ".fasta");
                if (kappaDR.Count > 0)
                {
                    outFile = kappaDR.ToString(SequenceFileFormat.FASTA);
                    this.fManager.WritePolymerCollection(outFile, kappaDR.Name + ".fasta");
                }
                if (lambdaDR.Count > 0)
                {
                    outFile = lambdaDR.ToString(SequenceFileFormat.FASTA);
                    this.fManager.WritePolymerCollection(outFile, lambdaDR.Name + ".fasta");
                }

                StringBuilder sb = new StringBuilder();
                foreach (string uid in result.Keys)
                {
                    sb.AppendLine(uid + "\t" + (result[uid].Count + 1));
                    foreach (string dup in result[uid])
                    {
                        sb.AppendLine(dup + "\t" + uid);
                    }
                }

                this.fManager.WriteText(outFileLogName, sb.ToString(), true);
            }

            MainWindow.WriteTextToTextBox("Remove all duplicates is complete.");

            // After the loop fManager.InputDirectory still points at the last subfolder; only
            // OutputDirectory is reset.
            this.fManager.ResetOutputDirectory("");
        }

        /// <summary>
        /// Merges several memory cell files and then several plasmablast files into one FASTA per
        /// chain. UIDs are prefixed with "m" or "p" to mark the source and keep names from the two
        /// sets distinct.
        /// </summary>
        private void LabelAndAggregatePelvovan_Click(object sender, RoutedEventArgs e)
        {
            // If the dialog returns no array, the foreach below throws, so this step assumes files
            // were chosen.
            string[] files = this.fManager.PromptForFilenames("Select memory cell files.", "fasta files|*.fasta|all files|*.*");

            this.fManager.OutputDirectory = this.fManager.InputDirectory;

            PolymerCollection<CalriVan.DegNucEnc, byte> heavy = new PolymerCollection<CalriVan.DegNucEnc, byte>();
            PolymerCollection<CalriVan.DegNucEnc, byte> kappa = new PolymerCollection<CalriVan.DegNucEnc, byte>();
            PolymerCollection<CalriVan.DegNucEnc, byte> lambda = new PolymerCollection<CalriVan.DegNucEnc, byte>();

            foreach (string file in files)
            {
                PolymerCollection<CalriVan.DegNucEnc, byte> temp = new PolymerCollection<CalriVan.DegNucEnc, byte>(System.IO.File.ReadAllText(file), SequenceFileFormat.FASTA);
                // A file is routed by the first of "Heavy", "Kappa" or "Lambda" found anywhere in
                // its full path, including folder names. Files matching none are read and ignored.
                if (file.Contains("Heavy"))
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> p in temp)
                    {
                        // The UID is changed on the parsed polymer before it is added, so the
                        // collection is indexed under the prefixed name.
                        p.UID = "m" + p.UID;
                        heavy.AddMember(p);
                    }
                }
                else if (file.Contains("Kappa"))
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> p in temp)
                    {
                        p.UID = "m" + p.UID;
                        kappa.AddMember(p);
                    }
                }
                else if (file.Contains("Lambda"))
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> p in temp)
                    {
                        p.UID = "m" + p.UID;
                        lambda.AddMember(p);
                    }
                }
            }

            files = this.fManager.PromptForFilenames("Select plasmablast files.", "fasta files|*.fasta|all files|*.*");
            foreach (string file in files)
            {
                PolymerCollection<CalriVan.DegNucEnc, byte> temp = new PolymerCollection<CalriVan.DegNucEnc, byte>(System.IO.File.ReadAllText(file), SequenceFileFormat.FASTA);
                if (file.Contains("Heavy"))
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> p in temp)
                    {
                        p.UID = "p" + p.UID;
                        heavy.AddMember(p);
                    }
                }
                else if (file.Contains("Kappa"))
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> p in temp)
                    {
                        p.UID = "p" + p.UID;
                        kappa.AddMember(p);
                    }
                }
                else if (file.Contains("Lambda"))
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> p in temp)
                    {
                        p.UID = "p" + p.UID;
                        lambda.AddMember(p);
                    }
                }
            }

            // Written to the folder of the last selection, since OutputDirectory was set from
            // InputDirectory before the plasmablast prompt.
            this.fManager.WritePolymerCollection(heavy.ToString(SequenceFileFormat.FASTA), "CollectedHeavy.fasta");
            this.fManager.WritePolymerCollection(kappa.ToString(SequenceFileFormat.FASTA), "CollectedKappa.fasta");
            this.fManager.WritePolymerCollection(lambda.ToString(SequenceFileFormat.FASTA), "CollectedLambda.fasta");
            this.fManager.ResetOutputDirectory("");
        }

        /// <summary>
        /// Joins per-subfolder outputs into AllCloneAssignments.txt. Sample metadata comes from
        /// annotate.txt, representative counts and duplicate links from DuplicateRemovalLog.txt,
        /// clone membership from ConnectedComponents.txt, and mutation frequency from
        /// AllMutationsSummary.txt. It also counts how many members of each representative's group
        /// are antigen-specific memory cells and how many are plasmablasts.
        /// </summary>
        private void SummarizePelvovan_Click(object sender, RoutedEventArgs e)
        {
            // Read in the file that contains the linking data.
            Dictionary<string, List<string>> uidToSampleData = new Dictionary<string, List<string>>();
            // The folder of annotate.txt becomes fManager.InputDirectory, and its subfolders are
            // scanned below.
            StringTable st = StringTable.FromString(this.fManager.PromptForTextFile("Locate and select the annotate.txt file."), '\t');

            // Begin the summary file and start storing up the information from annotate.txt.
            uidToSampleData.Add("VRG.UID", new List<string>() { "study_arm", "donor_id", "cell_type", "antigen" });

            // The columns pair, study_arm, donor_identifier, cell_type and antigen must exist.
            // Values are stored in that order, so index 2 is cell_type. A repeated pair value
            // makes Add throw.
            for(int i = 0; i < st.NRows; i++)
            {
                uidToSampleData.Add(st["pair", i], new List<string>());
                uidToSampleData[st["pair", i]].Add(st["study_arm", i]);
                uidToSampleData[st["pair", i]].Add(st["donor_identifier", i]);
                uidToSampleData[st["pair", i]].Add(st["cell_type", i]);
                uidToSampleData[st["pair", i]].Add(st["antigen", i]);
            }

            DirectoryInfo baseDir = this.fManager.InputDirectory;
            List<string> folderList = new List<string>(Directory.EnumerateDirectories(baseDir.FullName));
            Dictionary<string, string> seqToPair = new Dictionary<string, string>();

            foreach(string folder in folderList)
            {
                this.fManager.InputDirectory = new DirectoryInfo(folder);
                // The working directory is changed so the relative File.Exists checks look in this
                // subfolder. It is left set to the last one afterwards.
                Directory.SetCurrentDirectory(folder);

                if(File.Exists("DuplicateRemovalLog.txt"))
                {
                    StringReader sr = new StringReader(this.fManager.ReadText("DuplicateRemovalLog.txt", true));

                    string read;
                    while((read = sr.ReadLine()) != null)
                    {
                        string[] elements = read.Split('\t');
                        // Both line kinds of the paired log land here. "uid, N" maps a
                        // representative to its group size, and "dup, uid" maps a duplicate to its
                        // representative. Any UID appearing twice across folders makes Add throw.
                        seqToPair.Add(elements[0], elements[1]);
                    }
                }
            }

            // pairCount gets an entry for every key in seqToPair, duplicates included. Each entry
            // starts by counting its own cell type, so cell_type must be exactly one of the two
            // names used here, or the increment throws.
            Dictionary<string, Dictionary<string, int>> pairCount = new Dictionary<string, Dictionary<string, int>>();
            foreach(string pair in seqToPair.Keys)
            {
                pairCount.Add(pair, new Dictionary<string, int>() { { "antigen-specific mBs", 0 }, { "plasmablasts", 0 } });
                pairCount[pair][uidToSampleData[pair][2]]++;
            }

            // Only duplicate lines have a value that is another key, so each representative gains
            // one count per duplicate. Example: rep A (plasmablast) with duplicates B and C
            // (memory) ends at 2 mBs and 1 plasmablast. Size lines whose value is a number are
            // skipped.
            foreach(KeyValuePair<string, string> entry in seqToPair)
            {
                if (pairCount.ContainsKey(entry.Value))
                {
                    pairCount[entry.Value][uidToSampleData[entry.Key][2]]++;
                }
            }

            // The "uid" row doubles as the header. It is built through the same lists as the data
            // rows, so its column names line up with the values appended later.
            Dictionary<string, List<string>> subUIDtoClone = new Dictionary<string, List<string>>();
            subUIDtoClone.Add("uid", new List<string>() { "clone", "numNeighbors" }); // for header
            foreach (string folder in folderList)
            {
                this.fManager.InputDirectory = new DirectoryInfo(folder);
                Directory.SetCurrentDirectory(folder);

                if (File.Exists("ConnectedComponents.txt"))
                {
                    StringReader sr = new StringReader(this.fManager.ReadText("ConnectedComponents.txt", true));

                    string read;
                    while ((read = sr.ReadLine()) != null)
                    {
                        string[] elements = read.Split('\t');
                        // The ".N" size suffix is stripped so the key matches the bare UIDs used
                        // elsewhere. Example: "A12.3" becomes "A12". Column 0 is the clone and
                        // column 2 the neighbour count.
                        string key = elements[1].Split('.')[0];
                        subUIDtoClone.Add(key, new List<string>() { elements[0], elements[2] });
                    }
                }
            }


            Dictionary<string, List<string>> subUIDtoMutations = new Dictionary<string, List<string>>();
            subUIDtoMutations.Add("uid", new List<string>() { "mutation frequency" }); // for header
            foreach (string folder in folderList)
            {
                this.fManager.InputDirectory = new DirectoryInfo(folder);
                Directory.SetCurrentDirectory(folder);

                if (File.Exists("AllMutationsSummary.txt"))
                {
                    StringReader sr = new StringReader(this.fManager.ReadText("AllMutationsSummary.txt", true));

                    string read;
                    while ((read = sr.ReadLine()) != null)
                    {
                        string[] elements = read.Split('\t');
                        // Columns are Clone, Chain, UID and SubsFreq, as All mutations writes them.
                        string key = elements[2].Split('.')[0];
                        // Only the first row seen for a UID is kept; later rows, such as a second
                        // chain, are ignored.
                        if (!subUIDtoMutations.ContainsKey(key))
                        {
                            subUIDtoMutations.Add(key, new List<string>() { elements[3] });
                        }
                    }
                }
            }

            // Header order after clone and numNeighbors: abundance, then the four sample fields.
            // The loop then adds "mutation frequency" for the "uid" row, and the last two count
            // headers are appended after the loop.
            subUIDtoClone["uid"].Add("abundance");
            subUIDtoClone["uid"].AddRange(uidToSampleData["VRG.UID"]);

            // For each row, abundance (the group size from the log) and the sample fields are
            // added only when present, so rows with missing data are shorter and later values
            // shift left. A missing mutation frequency is written as NaN.
            foreach(string key in subUIDtoClone.Keys)
            {
                if(seqToPair.ContainsKey(key))
                {
                    subUIDtoClone[key].Add(seqToPair[key]);
                }
                if(uidToSampleData.ContainsKey(key))
                {
                    subUIDtoClone[key].AddRange(uidToSampleData[key]);
                }
                if(subUIDtoMutations.ContainsKey(key))
                {
                    subUIDtoClone[key].Add(subUIDtoMutations[key][0]);
                }
                else
                {
                    subUIDtoClone[key].Add("NaN");
                }
                if (pairCount.ContainsKey(key))
                {
                    subUIDtoClone[key].Add("" + pairCount[key]["antigen-specific mBs"]);
                    subUIDtoClone[key].Add("" + pairCount[key]["plasmablasts"]);
                }
            }
            subUIDtoClone["uid"].AddRange(new List<string>() { "antigen-specific mBs", "plasmablasts" });

            // write output
            StringBuilder sb = new StringBuilder();
            foreach(string key in subUIDtoClone.Keys)
            {
                sb.Append(key);
                foreach(string element in subUIDtoClone[key])
                {
                    sb.Append("\t" + element);
                }
                sb.AppendLine();
            }

            // The output goes to the folder originally chosen; OutputDirectory is not reset
            // afterwards.
            this.fManager.OutputDirectory = baseDir;
            this.fManager.WriteText("AllCloneAssignments.txt", sb.ToString(), true);
            MainWindow.WriteTextToTextBox("Summarize Pelvovan's data complete.");
        }

        /// <summary>
        /// Collects HeavyChains, KappaChains and LambdaChains FASTA files from every subfolder of
        /// the chosen base folder into three combined files in that base folder.
        /// </summary>
        private void CollectVRG_Click(object sender, RoutedEventArgs e)
        {
            // The returned text is discarded; the prompt matters because InputDirectory is read
            // straight after it to find the base folder.
            this.fManager.PromptForTextFile("Open any file in the base folder.");
            DirectoryInfo baseDir = this.fManager.InputDirectory;
            List<string> folderList = new List<string>(Directory.EnumerateDirectories(baseDir.FullName));

            PolymerCollection<CalriVan.DegNucEnc, byte> heavyPC = new PolymerCollection<CalriVan.DegNucEnc, byte>();
            PolymerCollection<CalriVan.DegNucEnc, byte> kappaPC = new PolymerCollection<CalriVan.DegNucEnc, byte>();
            PolymerCollection<CalriVan.DegNucEnc, byte> lambdaPC = new PolymerCollection<CalriVan.DegNucEnc, byte>();


            foreach (string folder in folderList)
            {
                this.fManager.InputDirectory = new DirectoryInfo(folder);
                Directory.SetCurrentDirectory(folder);

                if (File.Exists("HeavyChains.fasta"))
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> poly in new PolymerCollection<CalriVan.DegNucEnc, byte>(File.ReadAllText("HeavyChains.fasta"), SequenceFileFormat.FASTA))
                    {
                        heavyPC.AddMember(poly);
                    }
                }
                if (File.Exists("KappaChains.fasta"))
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> poly in new PolymerCollection<CalriVan.DegNucEnc, byte>(File.ReadAllText("KappaChains.fasta"), SequenceFileFormat.FASTA))
                    {
                        kappaPC.AddMember(poly);
                    }
                }
                if (File.Exists("LambdaChains.fasta"))
                {
                    foreach (Polymer<CalriVan.DegNucEnc, byte> poly in new PolymerCollection<CalriVan.DegNucEnc, byte>(File.ReadAllText("LambdaChains.fasta"), SequenceFileFormat.FASTA))
                    {
                        lambdaPC.AddMember(poly);
                    }
                }

                // The three combined files are rewritten after each subfolder, so the last pass
                // leaves the full collection.
                this.fManager.OutputDirectory = baseDir;
                this.fManager.WritePolymerCollection(heavyPC.ToString(SequenceFileFormat.FASTA), "CollectedHeavies.fasta");
                this.fManager.WritePolymerCollection(kappaPC.ToString(SequenceFileFormat.FASTA), "CollectedKappas.fasta");
                this.fManager.WritePolymerCollection(lambdaPC.ToString(SequenceFileFormat.FASTA), "CollectedLambdas.fasta");
            }
        }

        /// <summary>
        /// Reads a connected-components table with the subject in column 0 and a name that may end
        /// in ".N" in column 1. It logs the number of subjects, the largest per-subject total of N,
        /// and the largest single N.
        /// </summary>
        private void CollectSubjectInfo_Click(object sender, RoutedEventArgs e)
        {
            Table t = this.fManager.PromptForConnectedComponentsFile();
            if(t == null)
            {
                return;
            }

            int globalMaxCount = 0;
            Dictionary<string, int> subjectToAbCount = new Dictionary<string, int>();
            for( int i = 0; i < t.NRows; i++)
            {
                if(!subjectToAbCount.ContainsKey(t.Data[i, 0]))
                {
                    subjectToAbCount.Add(t.Data[i, 0], 0);
                }

                string[] parse = t.Data[i, 1].Split('.');
                int localCount = 1;
                if(parse.Length > 1)
                {
                    // A name without a suffix counts 1. An unparsable suffix leaves localCount at
                    // 0, as TryParse sets it on failure. Example: rows (S1, a.3), (S1, b), (S2,
                    // c.2) log 2, 4 and 3.
                    int.TryParse(parse[1], out localCount);
                    if(localCount > globalMaxCount)
                    {
                        globalMaxCount = localCount;
                    }
                }
                subjectToAbCount[t.Data[i, 0]] += localCount;
            }

            int globalMaxSubjectCount = 0;
            foreach( KeyValuePair<string, int> kvp in subjectToAbCount)
            {
                if(kvp.Value > globalMaxSubjectCount)
                {
                    globalMaxSubjectCount = kvp.Value;
                }
            }

            MainWindow.WriteTextToTextBox(subjectToAbCount.Count + "\t" + globalMaxSubjectCount + "\t" + globalMaxCount + "\n");
        }

        #endregion

        private void treeSynthesisButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Truncates each sequence of a FASTA file at its annotated CDR3 start, aligns the
        /// truncated sequences with ClustalWrapper.RunClustalW, and writes the aligned rows as
        /// &lt;name&gt;Clustered.fasta.
        /// </summary>
        private void ClusterSequences_Click(object sender, RoutedEventArgs e)
        {
            PolymerCollection<CalriVan.DegNucEnc, byte> pc = this.fManager.PromptForPolymerCollection("Open the corresponding clonal sequences.", 
                                                            SequenceFileFormat.FASTA);
            if (pc == null)
            {
                return;
            }
            var annotations = Utilities.AnnotateGeneSegments(pc);
            foreach (Polymer<CalriVan.DegNucEnc, byte> p in pc)
            {
                // Every UID must have a CDR3Start annotation; a missing entry throws before any
                // alignment runs. The kept prefix covers positions 0 up to that start.
                int cdr3Start = annotations[p.UID]["CDR3Start"];
                p.Seq = p.Subsequence(0, cdr3Start);
            }
            PolymerAlignment<CalriVan.DegNucEnc, byte> results = ClustalWrapper.RunClustalW(pc);
            // The aligned rows of the members, without the blank reference row.
            StringBuilder aligned = new StringBuilder();
            // Each row is written as a FASTA record whose sequence is the aligned text, with gaps,
            // for that UID.
            foreach (Polymer<CalriVan.DegNucEnc, byte> p in results)
                aligned.AppendLine(">" + p.UID).AppendLine(results.AlignedMemberAsString(p.UID));

            this.fManager.OutputDirectory = this.fManager.PCInputDirectory;
            fManager.WritePolymerCollection(aligned.ToString(), pc.Name + "Clustered.fasta");
            this.fManager.ResetOutputDirectory("");

            mainTextBox.AppendText("Cluster sequences is complete: " + pc.Name + "Clustered.fasta.\n");
            mainTextBox.ScrollToEnd();
        }
        #endregion

        /// <summary>
        /// Holds summary data for a VRG analysis.
        /// </summary>
        public class VRGAnalysisSummary
        {
            /// <summary>
            /// Per-group counts filled elsewhere. GroupSummary divides TotalMutations by
            /// TotalBases, passes CDR3LengthTable (length to count) to Median, and reads
            /// MutationsTable as [CDR or FR][R or S].
            /// </summary>
            public String UID;
            public int SequenceCount;
            public int TotalBases;
            public int TotalMutations;
            public double Age;
            public Dictionary<string, int> VGeneTable;
            public Dictionary<string, int> JGeneTable;
            public Dictionary<int, int> CDR3LengthTable;
            public Dictionary<string, Dictionary<string, double>> MutationsTable;
        }

        /// <summary>
        /// Turns VRGAnalysisSummary records into per-subject, per-UID numeric vectors.
        /// </summary>
        public static class VRGComparisonSummary
        {
            /// <summary>
            /// data should be collection (indexed by subject id) of VRGAnalysisSummaries (indexed by tissue type), and this function will take each UID as a group
            /// to summarize. This gives a complete summary of every group (within all subjects/tissue types).
            /// </summary>
            public static Dictionary<string, Dictionary<string, double[]>> GroupSummary(Dictionary<string, Dictionary<string, VRGAnalysisSummary>> data)
            {
                Dictionary<string, Dictionary<string, double[]>> result = new Dictionary<string, Dictionary<string, double[]>>();

                foreach (string subject in data.Keys)
                {
                    result.Add(subject, new Dictionary<string, double[]>());

                    foreach (string uid in data[subject].Keys)
                    {
                        // Each vector holds median CDR3 length, mutation frequency, then CDR R,
                        // CDR S, FR R and FR S, in that order.
                        double cdr3Length = Median(data[subject][uid].CDR3LengthTable);

                        // Double division, so zero TotalBases yields NaN or infinity rather than
                        // an exception.
                        double freqMutations = (double)data[subject][uid].TotalMutations / (double)data[subject][uid].TotalBases;

                        result[subject].Add(uid, new double[] { cdr3Length, freqMutations,
                            data[subject][uid].MutationsTable["CDR"]["R"], data[subject][uid].MutationsTable["CDR"]["S"], data[subject][uid].MutationsTable["FR"]["R"], data[subject][uid].MutationsTable["FR"]["S"] });
                    }
                }

                return result;
            }

            /// <summary>
            /// Median of a histogram of integer values (value to count), interpolated within the
            /// bin as if each value spans value - 0.5 to value + 0.5. Returns -1 for empty data or
            /// all-zero counts.
            /// </summary>
            public static double Median(Dictionary<int, int> data)
            {
                // Keys are inserted in ascending order so the running sum below walks the values
                // from smallest to largest.
                Dictionary<int, int> sort = new Dictionary<int, int>();
                List<int> keys = data.Keys.ToList();
                keys.Sort();

                int sum = 0;
                foreach (int key in keys)
                {
                    sort.Add(key, data[key]);
                    sum += data[key];
                }

                int runningSum = 0;
                foreach (int key in keys)
                {
                    // The bin that takes the running sum past half the total holds the median.
                    // Example: {10:2, 12:2} has half = 2, and 10 does not exceed it, so the median
                    // is 12 - 0.5 + (2 - 2)/2 = 11.5.
                    if (runningSum + sort[key] > 0.5 * sum)
                    {
                        return key - 0.5 + ((sum * 0.5) - runningSum) / sort[key];
                    }
                    runningSum += sort[key];
                }

                return -1;
            }
        }
    }
}
