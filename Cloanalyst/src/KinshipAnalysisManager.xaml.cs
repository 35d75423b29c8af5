/*
 * Partitions heavy-, kappa- and lambda-chain sequence collections into clonal families, then
 * analyzes the results. A threaded run starts in makePartitionButtonThreaded_Click. It picks the
 * single-chain or paired inputs, logs the settings, renames the sequences to short UIDs and hands
 * the work to a parallel work manager. When all singlets are done, a completion handler clusters
 * them into cloans, restores the original UIDs, and writes the partition, its information and the
 * founder comparisons through the FileManager. Other buttons split a connected-components table
 * into per-clone FASTA folders, summarize mutations and intraclonal diversity from intermediate
 * files, merge ranking summaries in a fast partition, and count clone assignments by visit. The
 * providers and managers set through the public properties must be assigned before any of this
 * runs, and the chain collections, progress window and work managers are fields shared between a
 * run's start and its completion handler.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Cloanalyst
{
    /// <summary>
    /// Interaction logic for KinshipAnalysisManager.xaml
    /// </summary>
    public partial class KinshipAnalysisManager : UserControl, INotifyPropertyChanged
    {
        private ARALib.RecombinationAnalysisSummarizer rasr;
        /// <summary>
        /// Supplies the recombination model chosen for each chain; ComputeSinglets and
        /// ComputeCloans read it when they run, so it must be set before a partition starts.
        /// </summary>
        private RecombinationModelProvider rmProvider;
        /// <summary>
        /// The provider class for the recombination model libraries
        /// </summary>
        public RecombinationModelProvider RMProvider
        {
            get { return rmProvider; }
            set { rmProvider = value; }
        }

        /// <summary>
        /// Supplies the gene segment library chosen for each chain, read at run time by the workers
        /// and by ComputeCloans, and its names are logged by getPartitioningInformation.
        /// </summary>
        private GeneSegmentLibraryProvider gslProvider;
        /// <summary>
        /// The provider class for the gene segment libraries
        /// </summary>
        public GeneSegmentLibraryProvider GSLProvider
        {
            get { return gslProvider; }
            set { gslProvider = value; }
        }

        /// <summary>
        /// Gives the active collection for each chain and the paired or single selection that
        /// decides which path a partition run or AnalyzePartition takes.
        /// </summary>
        private PolymerCollectionManager pcManager;
        /// <summary>
        /// The manager for the polymer collections
        /// </summary>
        public PolymerCollectionManager PCManager
        {
            get { return pcManager; }
            set { pcManager = value; }
        }

        /// <summary>
        /// Holds the input, output and partition directories. Several methods here reassign its
        /// OutputDirectory or InputDirectory, so each file write lands in whatever directory was
        /// set just before it.
        /// </summary>
        private FileManager fManager;
        /// <summary>
        /// The manager for all file IO
        /// </summary>
        public FileManager FManager
        {
            get { return fManager; }
            set { fManager = value; }
        }

        private ClonalAnalysisManager caManager;
        /// <summary>
        /// The manager for clonal analysis
        /// </summary>
        public ClonalAnalysisManager CAManager
        {
            get { return caManager; }
            set { caManager = value; }
        }

        private ARALib.RecombinationModel hcrm;
        /// <summary>
        /// The heavy-chain recombination model
        /// </summary>
        public ARALib.RecombinationModel HCRM
        {
            get { return hcrm; }
            set { hcrm = value; }
        }

        private ARALib.RecombinationModel rm;

        /// <summary>
        /// The recombination model
        /// </summary>
        public ARALib.RecombinationModel RM
        {
            get { return rm; }
            set { rm = value; }
        }

        private ARALib.RecombinationModel kcrm;
        /// <summary>
        /// The kappa-chain recombination model
        /// </summary>
        public ARALib.RecombinationModel KCRM
        {
            get { return kcrm; }
            set { kcrm = value; }
        }

        private ARALib.RecombinationModel lcrm;
        /// <summary>
        /// The lambda-chain recombination model
        /// </summary>
        public ARALib.RecombinationModel LCRM
        {
            get { return lcrm; }
            set { lcrm = value; }
        }

        /// <summary>
        /// Supplies the replicator, gap probabilities, insertion probabilities and default time
        /// used by the workers and by ComputeCloans; the time property reads it, so it must not be
        /// null when clustering starts.
        /// </summary>
        private MutationModelManager mmManager;
        /// <summary>
        /// The mutation model manager
        /// </summary>
        public MutationModelManager MMManager
        {
            get { return mmManager; }
            set { mmManager = value; }
        }

        private double minOverlap = 0.001;

        /// <summary>
        /// Reads the mutation model manager's DefaultTime on every access rather than caching it,
        /// so a change there takes effect in the next ComputeCloans.
        /// </summary>
        private double time { get { return mmManager.DefaultTime; } }

        public bool Iterate { get; set; }

        /// <summary>
        /// Kept as a field because AllSingletWorkCompleted reads its aggregated results and
        /// exceptions after the workers finish; each single-chain run replaces it.
        /// </summary>
        private RallaRio.ParallelWorkManager<CalriVan.Polymer<CalriVan.DegNucEnc, byte>, ARALib.Singlet> SingletManager;

        /// <summary>
        /// Paired counterpart whose inputs are (heavy chain, light chain, clone type) triples;
        /// AllPairedSingletWorkCompleted reads its results and exceptions.
        /// </summary>
        private RallaRio.ParallelWorkManager<Tuple<CalriVan.Polymer<CalriVan.DegNucEnc, byte>, CalriVan.Polymer<CalriVan.DegNucEnc, byte>, ARALib.CloneType>, ARALib.Singlet> pairedSingletManager;

        /// <summary>
        /// Shared by both kinds of run: each start creates a new window here, and the completion
        /// handler closes whichever one was created last.
        /// </summary>
        private ProgressWindow progWin;

        /// <summary>
        /// Active collections captured when a run or AnalyzePartition starts. SimplifyUIDs renames
        /// their members and the completion handlers restore them, so they must stay the same
        /// objects for the whole run.
        /// </summary>
        private CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> heavyChainCollection;

        private CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> kappaChainCollection;

        private CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> lambdaChainCollection;

        /// <summary>
        /// Set per clone by AnalyzePartition to the folder that clone's FASTA files are written
        /// into.
        /// </summary>
        private DirectoryInfo outputDirectory;

        /// <summary>
        /// Read from the debug check box each time a threaded partition starts.
        /// </summary>
        private bool DEBUG = false;

        /// <summary>
        /// Maps a clone key to its member UIDs. It is filled by TranslateConnectedComponentsTable
        /// and read by AnalyzePartition, which must not run before it.
        /// </summary>
        private Dictionary<string, List<string>> clones;

        private ARALib.ChainType activeChainType;

        /// <summary>
        /// Set per clone in AnalyzePartition to the light chain found first; it also names that
        /// clone's light-chain FASTA file.
        /// </summary>
        private ARALib.ChainType activeLightChainType;

        /// <summary>
        /// Rebuilt by each completion handler from the workers' aggregated exceptions before they
        /// are written out.
        /// </summary>
        private List<string> exceptions;

        /// <summary>
        /// Passed to each singlet worker as its maxCount.
        /// </summary>
        private int maxCount = 10000;

        /// <summary>
        /// The maximum number of sequences from an infection to scan
        /// </summary>
        public int MaxCount
        {
            get { return maxCount; }
            set
            {
                // Notifies bindings only when the value actually changes; assigning the same value
                // raises no event.
                if (maxCount != value)
                {
                    maxCount = value;
                    OnPropertyChanged("MaxCount");
                }
            }
        }

        /// <summary>
        /// Used as the workers' threshold and as the analyst's ScoreCutoff in ComputeCloans.
        /// </summary>
        private double threshold = 5;
        /// <summary>
        /// The exceedence threshold parameter
        /// </summary>
        public double Threshold
        {
            get { return threshold; }
            set
            {
                if (threshold != value)
                {
                    threshold = value;
                    OnPropertyChanged("Threshold");
                }
            }
        }

        /// <summary>
        /// Set from the processor count by resetThreadNumber at construction; it fixes how many
        /// input lists the work is split into and how many threads the work manager gets.
        /// </summary>
        private int nThreads;

        /// <summary>
        /// The number of threads
        /// </summary>
        public int NThreads
        {
            get { return nThreads; }
            set
            {
                if (nThreads != value)
                {
                    nThreads = value;
                    OnPropertyChanged("NThreads");
                }
            }
        }

        /// <summary>
        /// The default constructor
        /// </summary>
        public KinshipAnalysisManager()
        {

            // Set before InitializeComponent so that bindings declared in the XAML resolve against
            // this control's own properties, such as MaxCount, Threshold and NThreads.
            this.DataContext = this;

            // Picks a thread count from the processor count before the UI is built, so the bound
            // field shows that value.
            resetThreadNumber();

            InitializeComponent();

            rasr = new ARALib.RecombinationAnalysisSummarizer();
        }

        /// <summary>
        /// Starts from the length of p1 and subtracts the IDFlux value of each aligned position
        /// pair, so the result is the length minus the summed per-position IDFlux. p2 is read at
        /// every index of p1, so it must be at least as long as p1.
        /// </summary>
        private double countMismatches(CalriVan.Polymer<CalriVan.PMFEnc, double[]> p1, CalriVan.Polymer<CalriVan.PMFEnc, double[]> p2)
        {
            double mismatches = p1.Seq.Length;
            for (int i = 0; i < p1.Seq.Length; i++)
            {
                mismatches -= CalriVan.PMFEnc.IDFlux(p1.Seq[i], p2.Seq[i]);
            }
            return mismatches;
        }

        /// <summary>
        /// Completed only inside AllSingletWorkCompleted. ComputeSinglets replaces it on every
        /// call, so a caller should hold on to the instance returned to it.
        /// </summary>
        private TaskCompletionSource<bool> ComputeSingletsCompleted;

        /// <summary>
        /// Computes the singlets from a given polymer collection and chaintype
        /// </summary>
        /// <param name="pc"></param>
        /// <param name="chain"></param>
        public TaskCompletionSource<bool> ComputeSinglets(CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> pc, ARALib.ChainType chain)
        {
            // A fresh source per call, because SetResult on a source that has already completed
            // would throw.
            ComputeSingletsCompleted = new TaskCompletionSource<bool>();

            List<List<CalriVan.Polymer<CalriVan.DegNucEnc, byte>>> inputs = new List<List<CalriVan.Polymer<CalriVan.DegNucEnc, byte>>>();

            for (int i = 0; i < NThreads; i++)
                inputs.Add(new List<CalriVan.Polymer<CalriVan.DegNucEnc, byte>>());

            int j = 0;
            foreach (CalriVan.Polymer<CalriVan.DegNucEnc, byte> p in pc)
            {
                // Splits the collection into contiguous blocks by position. With 10 polymers and 4
                // threads, j = 0..9 gives n = 0,0,0,1,1,2,2,2,3,3, so the lists hold 3, 2, 3 and 2
                // polymers. Because j is always below Count, n stays below NThreads.
                int n = (int)((j * NThreads) / (double)(pc.Count));
                inputs[n].Add(p);
                ++j;
            }

            // One worker instance serves every thread. It gets the library and model for the given
            // chain plus the mutation settings, maxCount and threshold as they stand at the moment
            // of the call.
            SingletWorker sw = new SingletWorker(gslProvider.SelectedGeneSegmentLibrary(chain),
                        rmProvider.SelectedRecombinationModel(chain),
                        mmManager.Replicator,
                        mmManager.GapProbabilities,
                        mmManager.DefaultTime,
                        maxCount,
                        threshold);

            SingletManager = new RallaRio.ParallelWorkManager<CalriVan.Polymer<CalriVan.DegNucEnc, byte>, ARALib.Singlet>(inputs, sw, NThreads);
            // The handler is attached before Go starts the work; it is what completes the task
            // returned below.
            SingletManager.AllWorkCompletedEvent += new RallaRio.AllWorkCompletedEventHandler<ARALib.Singlet>(AllSingletWorkCompleted);

            // The work manager's progress indicator PPI is placed on a new progress window, and
            // the canvas is sized to the indicator.
            progWin = new ProgressWindow();
            progWin.canvas.Children.Add(SingletManager.PPI);
            progWin.canvas.Height = SingletManager.PPI.Height;
            progWin.canvas.Width = SingletManager.PPI.Width;
            progWin.textBox1.AppendText("Stage 1 of 2: Computing Singlets.");
            progWin.Show();

            SingletManager.Go();
            return ComputeSingletsCompleted;
        }

        /// <summary>
        /// Pairs each heavy chain with the light chain that has the same UID, checking kappa before
        /// lambda, so a UID present in both is paired with kappa. Heavy chains with no partner are
        /// dropped. The partners are looked up in the kappaChainCollection and
        /// lambdaChainCollection fields, not in the kappaChains and lambdaChains parameters, so
        /// those fields must be non-null; the click handler substitutes empty collections for
        /// missing ones.
        /// </summary>
        private void ComputeSinglets(CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> heavyChains, CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> kappaChains, CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> lambdaChains)
        {
            List<List<Tuple<CalriVan.Polymer<CalriVan.DegNucEnc, byte>, CalriVan.Polymer<CalriVan.DegNucEnc, byte>, ARALib.CloneType>>> inputs = new List<List<Tuple<CalriVan.Polymer<CalriVan.DegNucEnc, byte>, CalriVan.Polymer<CalriVan.DegNucEnc, byte>, ARALib.CloneType>>>();
            
            for (int i = 0; i < NThreads; i++)
                inputs.Add(new List<Tuple<CalriVan.Polymer<CalriVan.DegNucEnc, byte>, CalriVan.Polymer<CalriVan.DegNucEnc, byte>, ARALib.CloneType>>());

            int j = 0;
            foreach (CalriVan.Polymer<CalriVan.DegNucEnc, byte> p in heavyChains)
            {
                // j counts only the pairs added so far, but the divisor is the full heavy count,
                // so when partners are missing the later lists get fewer pairs. With 10 heavy
                // chains, only 6 of them paired and 4 threads, the six pairs get n = 0,0,0,1,1,2
                // and list 3 stays empty.
                int n = (int)((j * NThreads) / (double)(heavyChains.Count));
                Tuple<CalriVan.Polymer<CalriVan.DegNucEnc, byte>, CalriVan.Polymer<CalriVan.DegNucEnc, byte>, ARALib.CloneType> t;
                if (kappaChainCollection.Contains(p.UID))
                {
                    t = new Tuple<CalriVan.Polymer<CalriVan.DegNucEnc, byte>, CalriVan.Polymer<CalriVan.DegNucEnc, byte>, ARALib.CloneType>(p, kappaChainCollection[p.UID], ARALib.CloneType.PairedKappa);
                    inputs[n].Add(t);
                }
                else if (lambdaChainCollection.Contains(p.UID))
                {
                    t = new Tuple<CalriVan.Polymer<CalriVan.DegNucEnc, byte>, CalriVan.Polymer<CalriVan.DegNucEnc, byte>, ARALib.CloneType>(p, lambdaChainCollection[p.UID], ARALib.CloneType.PairedLambda);
                    inputs[n].Add(t);
                }
                else
                    continue;
                ++j;
            }

            // Libraries and models are passed for all three chains in a fixed heavy, kappa, lambda
            // order, whatever mix of pairs the inputs hold.
            ARALib.GeneSegmentLibrary<CalriVan.DegNucEnc, byte>[] libs = new ARALib.GeneSegmentLibrary<CalriVan.DegNucEnc, byte>[3] { gslProvider.SelectedGeneSegmentLibrary(ARALib.ChainType.Heavy), gslProvider.SelectedGeneSegmentLibrary(ARALib.ChainType.Kappa), gslProvider.SelectedGeneSegmentLibrary(ARALib.ChainType.Lambda) };
            ARALib.RecombinationModel[] models = new ARALib.RecombinationModel[3] { rmProvider.SelectedRecombinationModel(ARALib.ChainType.Heavy), rmProvider.SelectedRecombinationModel(ARALib.ChainType.Kappa), rmProvider.SelectedRecombinationModel(ARALib.ChainType.Lambda) };
            PairedSingletWorker sw = new PairedSingletWorker(
                libs,
                models,
                mmManager.Replicator,
                mmManager.GapProbabilities,
                mmManager.DefaultTime,
                maxCount,
                threshold);

            pairedSingletManager = new RallaRio.ParallelWorkManager<Tuple<CalriVan.Polymer<CalriVan.DegNucEnc, byte>, CalriVan.Polymer<CalriVan.DegNucEnc, byte>, ARALib.CloneType>, ARALib.Singlet>(inputs, sw, NThreads);
            pairedSingletManager.AllWorkCompletedEvent += new RallaRio.AllWorkCompletedEventHandler<ARALib.Singlet>(AllPairedSingletWorkCompleted);

            // Same progress display as in the single-chain overload; it replaces the shared
            // progWin.
            progWin = new ProgressWindow();
            progWin.canvas.Children.Add(pairedSingletManager.PPI);
            progWin.canvas.Height = pairedSingletManager.PPI.Height;
            progWin.canvas.Width = pairedSingletManager.PPI.Width;
            progWin.textBox1.AppendText("Stage 1 of 2: Computing Singlet data.");
            progWin.Show();

            pairedSingletManager.Go();
        }

        /// <summary>
        /// Clusters singlets greedily. Singlets are taken in list order, and each joins the first
        /// existing cloan, in creation order, whose analyst accepts it; otherwise it founds a new
        /// cloan. The result therefore depends on the input order, and each singlet may be tested
        /// against every cloan made so far.
        /// </summary>
        private List<ARALib.Cloan> ComputeCloans(List<ARALib.Singlet> singlets, ARALib.CloneType ct)
        {
            if (singlets == null)
                return null;

            if (singlets.Count == 0)
                return new List<ARALib.Cloan>();

            // The evolution model takes the current default time. The kernel built from it and the
            // two insertion probabilities is handed to the analyst below.
            CalriVan.KimuraEvolutionModel kem = new CalriVan.KimuraEvolutionModel(time, new double[1] { 2.0 });
            CalriVan.DegNucPMFKernel dnpmfk = new CalriVan.DegNucPMFKernel(mmManager.OpenInsertionProbability, mmManager.ContinueInsertionProbability, kem);

            ARALib.ChainType otherChain = ARALib.ChainType.Undetermined;
            // Only PairedLambda selects the lambda libraries; every other clone type,
            // including HeavyOnly, takes kappa as the second chain.
            if (ct == ARALib.CloneType.PairedLambda)
            {
                otherChain = ARALib.ChainType.Lambda;
            }
            else
            {
                otherChain = ARALib.ChainType.Kappa;
            }

            ARALib.CloanAnalyst analyst;

            // The heavy library and model are always paired with those of the second chain chosen
            // above. One analyst serves every cloan, pointed at each one in turn through its Cloan
            // property.
            analyst = new ARALib.CloanAnalyst(
            time,
            gslProvider.SelectedGeneSegmentLibrary(ARALib.ChainType.Heavy),
            gslProvider.SelectedGeneSegmentLibrary(otherChain),
            rmProvider.SelectedRecombinationModel(ARALib.ChainType.Heavy),
            rmProvider.SelectedRecombinationModel(otherChain),
            dnpmfk);
                
            // OverlapMin is fixed at 0.01 here, while ScoreCutoff follows the Threshold property.
            analyst.OverlapMin = 0.01;
            analyst.ScoreCutoff = threshold;

            List<ARALib.Cloan> cloans = new List<ARALib.Cloan>();

            // Progress marks use frac, 1% of the list in integer division. With 250 singlets frac
            // is 2, and a '+' is written at counts 0, 2, 4 and so on, 125 marks in all. Below 100
            // singlets frac is 0 and every singlet writes one mark, which also avoids a modulo by
            // zero.
            int frac = singlets.Count / 100;
            int count = 0;
            foreach (ARALib.Singlet s in singlets)
            {
                bool added = false;
                foreach (ARALib.Cloan a in cloans)
                {
                    // A true result from TryAddMember counts as s having joined this cloan and
                    // ends the search for it.
                    analyst.Cloan = a;
                    if (analyst.TryAddMember(s))
                    {
                        added = true;
                        break;
                    }
                }
                if (!added)
                {
                    cloans.Add(new ARALib.Cloan(s));
                }

                if (frac == 0)
                {
                    MainWindow.WriteTextToTextBox("+");
                }
                else if (count % frac == 0)
                    MainWindow.WriteTextToTextBox("+");

                ++count;
            }

            return cloans;
        }

        /// <summary>
        /// Runs when every paired worker has finished. Singlets are split by clone type so that
        /// kappa and lambda pairs are clustered with their own light-chain library and model;
        /// singlets of any other type are left out. Kappa cloans come first in the list, so their
        /// indices come before the lambda ones in the comparison keys.
        /// </summary>
        private void AllPairedSingletWorkCompleted(object sender, RallaRio.WorkCompletedEventArgs<ARALib.Singlet> e)
        {
            progWin.closeWindow();
            List<ARALib.Singlet> kappaChainSinglets = new List<ARALib.Singlet>();
            List<ARALib.Singlet> lambdaChainSinglets = new List<ARALib.Singlet>();

            foreach (ARALib.Singlet s in pairedSingletManager.AggregatedResults)
            {
                if (s.ClonType == ARALib.CloneType.PairedKappa)
                {
                    kappaChainSinglets.Add(s);
                }
                else if (s.ClonType == ARALib.CloneType.PairedLambda)
                    lambdaChainSinglets.Add(s);
            }

            // Worker exceptions go into a new list and are written after SetPartitionFiles has
            // been called.
            exceptions = new List<string>();
            exceptions.AddRange(pairedSingletManager.AggregatedExceptions);
            progWin.closeWindow();
            fManager.SetPartitionFiles();
            fManager.WriteExceptions(exceptions);

            List<ARALib.Cloan> cloans = new List<ARALib.Cloan>();

            // The count checks skip clustering for a light-chain type with no singlets;
            // ComputeCloans would return an empty list anyway.
            if (kappaChainSinglets.Count > 0)
            {
                cloans.AddRange(ComputeCloans(kappaChainSinglets, ARALib.CloneType.PairedKappa));
            }

            if (lambdaChainSinglets.Count > 0)
            {
                cloans.AddRange(ComputeCloans(lambdaChainSinglets, ARALib.CloneType.PairedLambda));
            }

            // UIDs are restored on the shared collections first and then inside each cloan, so the
            // files are written with the original sequence names; the false flag makes RestoreUIDs
            // also rename each cloan's alignment members.
            RestoreUIDs(heavyChainCollection, kappaChainCollection, lambdaChainCollection);
            for (int i = 0; i < cloans.Count; i++)
                RestoreUIDs(cloans[i], false);

            fManager.WritePartition(cloans);
            fManager.WritePartitionInformation(cloans);

            Dictionary<string, double[]> ucaComparisons = new Dictionary<string, double[]>();

            // Compares the founders of every unordered pair once, since j < i. With 4 cloans that
            // makes 6 comparisons: (1,0), (2,0), (2,1), (3,0), (3,1) and (3,2). A pair is kept
            // only when either of the first two returned values is positive, keyed as i, tab, j by
            // position in the list.
            for (int i = 0; i < cloans.Count; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    //compare UCAs
                    double[] values = ARALib.CloanAnalyst.CompareFounders(cloans[i], cloans[j], mmManager.OpenInsertionProbability, mmManager.ContinueInsertionProbability, 0.01);
                    if (values[0] > 0 | values[1] > 0)
                        ucaComparisons.Add(i.ToString() + "\t" + j.ToString(), values);
                }
            }

            fManager.WriteUCAComparisons(ucaComparisons);
            fManager.ResetOutputDirectory("");
            MainWindow.WriteTextToTextBox(string.Format("\nPartition Set Complete at {0}.\n", DateTime.Now));
        }

        /// <summary>
        /// Completion handler for single-chain runs. It writes the exceptions, clusters all the
        /// singlets as one group, restores UIDs, and writes the partition, its information and the
        /// founder comparisons. Last, it completes ComputeSingletsCompleted so that a caller
        /// awaiting the task from ComputeSinglets resumes.
        /// </summary>
        private void AllSingletWorkCompleted(object sender, RallaRio.WorkCompletedEventArgs<ARALib.Singlet> e)
        {
            progWin.closeWindow();

            exceptions = new List<string>();
            exceptions.AddRange(SingletManager.AggregatedExceptions);
            fManager.SetPartitionFiles();
            fManager.WriteExceptions(exceptions);

            List<ARALib.Singlet> singlets = SingletManager.AggregatedResults.ToList<ARALib.Singlet>();
            // An empty result writes only the exceptions, resets the output directory and reports
            // that no singlets were created.
            if (singlets == null || singlets.Count == 0)
            {
                fManager.ResetOutputDirectory("");
                MainWindow.WriteTextToTextBox("\nNo singlets created.\n");
                return;
            }

            // The first singlet's ClonType picks the second-chain library for the whole list; only
            // PairedLambda selects lambda, and every other type gets kappa.
            List<ARALib.Cloan> cloans = ComputeCloans(singlets, singlets.First().ClonType);

            // Restores the collections and then each cloan, in the same order as the paired
            // handler, before anything is written.
            RestoreUIDs(heavyChainCollection, kappaChainCollection, lambdaChainCollection);
            for (int i = 0; i < cloans.Count; i++)
                RestoreUIDs(cloans[i], false);

            fManager.WritePartition(cloans);

            fManager.WritePartitionInformation(cloans);

            Dictionary<string, double[]> ucaComparisons = new Dictionary<string, double[]>();

            // Same pairwise founder comparison as in the paired handler: each pair is compared
            // once, and a pair is kept when either of the first two values is positive.
            for (int i = 0; i < cloans.Count; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    //compare UCAs
                    double[] values = ARALib.CloanAnalyst.CompareFounders(cloans[i], cloans[j], mmManager.OpenInsertionProbability, mmManager.ContinueInsertionProbability, 0.01);
                    if (values[0] > 0 | values[1] > 0)
                        ucaComparisons.Add(i.ToString() + "\t" + j.ToString(), values);
                }
            }

            fManager.WriteUCAComparisons(ucaComparisons);

            // CreateDirectory has no effect when the folder already exists, so this only matters
            // for a folder that is not there yet.
            Directory.CreateDirectory(fManager.OutputDirectory.ToString());

            fManager.ResetOutputDirectory("");

            MainWindow.WriteTextToTextBox(string.Format("\nPartition Set Complete at {0}.\n", DateTime.Now));

            ComputeSingletsCompleted.SetResult(true);
        }

        /// <summary>
        /// Reads the connected-components table the user picks, turns it into the clone-to-UID map,
        /// then writes one folder per clone. outputDirectory is taken from PartitionDirectory
        /// before the null check, so it changes even when the prompt is cancelled.
        /// </summary>
        private void analyzePartitionButton_Click(object sender, RoutedEventArgs e)
        {
            TBKMath.Table connectedComponents = fManager.PromptForConnectedComponentsFile();
            outputDirectory = fManager.PartitionDirectory;

            if (connectedComponents == null)
                return;

            TranslateConnectedComponentsTable(connectedComponents);

            AnalyzePartition();

            MainWindow.MTextBox.AppendText("Partitioning analysis complete.\n");
        }

        /// <summary>
        /// Analyzes a partition using the translated table of UID clusters
        /// </summary>
        public void AnalyzePartition()
        {
            // Collections are read afresh from the polymer collection manager, so the selections
            // active at call time are used, not those of the last partition run.
            heavyChainCollection = pcManager.ActiveCollection(ARALib.ChainType.Heavy);
            kappaChainCollection = pcManager.ActiveCollection(ARALib.ChainType.Kappa);
            lambdaChainCollection = pcManager.ActiveCollection(ARALib.ChainType.Lambda);

            // In paired mode, a selected kappa or lambda pairing needs its collection; otherwise a
            // plain Exception with no message is thrown.
            if ((pcManager.PairedSelected && pcManager.KappaPairedSelected && kappaChainCollection == null) || (pcManager.PairedSelected && pcManager.LambdaPairedSelected && lambdaChainCollection == null))
                throw new Exception();

            ARALib.ChainType chainType = pcManager.SelectedLocus;
            List<string> errors = new List<string>();

            // One folder per clone, named by its key under PartitionDirectory; CreateDirectory
            // returns the existing folder when it is already there.
            foreach (KeyValuePair<string,List<string>> kvp in clones)
            {
                string err = "";
                CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> hcCollection = new CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte>();
                CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> lcCollection = new CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte>();
                outputDirectory = Directory.CreateDirectory(fManager.PartitionDirectory.FullName + @"\" + kvp.Key);
                // Heavy here means no light chain has been chosen yet for this clone; the first
                // UID with a kappa or lambda partner fixes the type for the rest of the clone.
                activeLightChainType = ARALib.ChainType.Heavy;
                if (pcManager.PairedSelected == true)
                {
                    activeLightChainType = ARALib.ChainType.Heavy;
                    // Every UID is first added as a heavy chain. Until a light type is fixed, UIDs
                    // without a partner stay heavy-only and record no error. Once it is fixed, a
                    // UID lacking a partner of that type has its heavy chain removed and an error
                    // noted. Take UIDs a, b and c, where b is in kappa only and c is in lambda
                    // only: a stays heavy-only, b fixes Kappa, and c's heavy chain is removed.
                    foreach (string uid in kvp.Value)
                    {
                        hcCollection.AddMember(heavyChainCollection[uid]);

                        if (activeLightChainType == ARALib.ChainType.Kappa)
                        {
                            if (kappaChainCollection.Contains(uid))
                            {
                                lcCollection.AddMember(kappaChainCollection[uid]);
                            }
                            else
                            {
                                hcCollection.RemoveMember(uid);
                                err += string.Format("Light chain for {0} was not found. The corresponding heavy chain has been omitted.", uid);
                            }
                        }
                        else if (activeLightChainType == ARALib.ChainType.Lambda)
                        {
                            if (lambdaChainCollection.Contains(uid))
                            {
                                lcCollection.AddMember(lambdaChainCollection[uid]);
                            }
                            else
                            {
                                hcCollection.RemoveMember(uid);
                                err += string.Format("Light chain for {0} was not found. The corresponding heavy chain has been omitted.", uid);
                            }
                        }
                        else
                        {
                            // Null checks are needed only here, since the kappa and lambda
                            // branches above are reached only after the matching collection was
                            // found non-null.
                            if (kappaChainCollection != null && kappaChainCollection.Contains(uid))
                            {
                                activeLightChainType = ARALib.ChainType.Kappa;
                                lcCollection.AddMember(kappaChainCollection[uid]);
                            }
                            else if (lambdaChainCollection != null && lambdaChainCollection.Contains(uid))
                            {
                                activeLightChainType = ARALib.ChainType.Lambda;
                                lcCollection.AddMember(lambdaChainCollection[uid]);
                            }
                        }
                    }
                }
                else
                {
                    // Single-chain mode follows the selected locus; for heavy, each listed UID is
                    // copied from the heavy collection.
                    if (chainType == ARALib.ChainType.Heavy)
                    {
                        foreach (string uid in kvp.Value)
                        {
                            hcCollection.AddMember(heavyChainCollection[uid]);
                        }
                    }
                    else
                    {
                        // For a light locus the same first-found rule picks kappa or lambda, but
                        // UIDs without a partner are simply skipped with no error, and
                        // hcCollection stays empty, so no heavy file is written.
                        activeLightChainType = ARALib.ChainType.Heavy;
                        foreach (string uid in kvp.Value)
                        {
                            if (activeLightChainType == ARALib.ChainType.Kappa)
                            {
                                if (kappaChainCollection.Contains(uid))
                                {
                                    lcCollection.AddMember(kappaChainCollection[uid]);
                                }
                            }
                            else if (activeLightChainType == ARALib.ChainType.Lambda)
                            {
                                if (lambdaChainCollection.Contains(uid))
                                {
                                    lcCollection.AddMember(lambdaChainCollection[uid]);
                                }
                            }
                            else
                            {
                                if (kappaChainCollection != null && kappaChainCollection.Contains(uid))
                                {
                                    activeLightChainType = ARALib.ChainType.Kappa;
                                    lcCollection.AddMember(kappaChainCollection[uid]);
                                }
                                else if (lambdaChainCollection != null && lambdaChainCollection.Contains(uid))
                                {
                                    activeLightChainType = ARALib.ChainType.Lambda;
                                    lcCollection.AddMember(lambdaChainCollection[uid]);
                                }
                            }
                        }
                    }
                }

                // Each clone's collections go into its folder, named by chain.
                if (hcCollection.Count > 0)
                    File.WriteAllText(outputDirectory.FullName + @"\HeavyChains.fasta", hcCollection.ToString(CalriVan.SequenceFileFormat.FASTA));
                // The light file is named after the chosen type, for example KappaChains.fasta. If
                // no light chain was found the type is still Heavy, but lcCollection is empty, so
                // nothing is written.
                if (lcCollection.Count > 0)
                    File.WriteAllText(outputDirectory.FullName + @"\" + activeLightChainType + "Chains.fasta", lcCollection.ToString(CalriVan.SequenceFileFormat.FASTA));
                // Errors become one tab-separated line per clone: the clone key, then all of that
                // clone's messages run together with no separator.
                if (err != "")
                    errors.Add(kvp.Key + "\t" + err);
            }

            // Errors.txt is created or overwritten in the partition directory even when there are
            // no errors.
            using (StreamWriter sw = File.CreateText(fManager.PartitionDirectory.FullName + @"\Errors.txt"))
            {
                foreach (string err in errors)
                    sw.WriteLine(err);
            }
        }

        /// <summary>
        /// Creates a dictionary from a connected components table
        /// </summary>
        /// <param name="ccTable"></param>
        public void TranslateConnectedComponentsTable(TBKMath.Table ccTable)
        {
            // Rows are read in order: column 0 is the clone key and column 1 a member UID. A UID
            // listed twice for one clone is added twice, and calling this again discards the
            // previous map.
            clones = new Dictionary<string, List<string>>();
            for (int i = 0; i < ccTable.NRows; i++)
            {
                if (!clones.ContainsKey(ccTable.Data[i, 0]))
                    clones.Add(ccTable.Data[i, 0], new List<string>());

                clones[ccTable.Data[i, 0]].Add(ccTable.Data[i, 1]);
            }
        }

        /// <summary>
        /// Expects the chosen CloneSummary.txt to sit next to a Partition folder that holds one
        /// subfolder per clone; the mutation summary written there is then passed straight to
        /// ProcessMutationData.
        /// </summary>
        private void allMutationsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Title = "Select CloneSummary.txt file.";
            fileDialog.Filter = "text files|*.txt|all files|*.*";
            if (!fileDialog.ShowDialog().Value)
                return;

            // OutputDirectory starts at the summary file's folder. GetAllMutations moves it to the
            // Partition folder and leaves it there, so ProcessMutationData writes its tables
            // beside the mutation files.
            fManager.OutputDirectory = Directory.GetParent(fileDialog.FileName);
            string cloneDirectory = Path.Combine(fManager.OutputDirectory.FullName, "Partition");
            ProcessMutationData(GetAllMutations(cloneDirectory));
            MainWindow.WriteTextToTextBox("Mutation Analysis complete.\n");
        }

        /// <summary>
        /// Analyzes all intermediates and writes the mutations to a file
        /// </summary>
        public string GetAllMutations(string cloneDirectory)
        {
            // Nested maps keyed by clone name, then chain, then sequence UID for mutations or
            // visit for diversity.
            Dictionary<string, Dictionary<ARALib.ChainType, Dictionary<string, CalriVan.MutationList>>> allMutations = new Dictionary<string, Dictionary<ARALib.ChainType, Dictionary<string, CalriVan.MutationList>>>();
            Dictionary<string, Dictionary<ARALib.ChainType, Dictionary<string, double>>> diversityIndices = new Dictionary<string, Dictionary<ARALib.ChainType, Dictionary<string, double>>>();
            List<string> visitNumbers = new List<string>();
            List<int> vn = new List<int>();
            // Output and input both point at the clone directory. InputDirectory is then moved
            // into each clone folder so that FileExists and ReadText look there, and
            // OutputDirectory is set back to the clone directory before any file is written.
            fManager.OutputDirectory = new DirectoryInfo(cloneDirectory);
            fManager.InputDirectory = new DirectoryInfo(cloneDirectory);
            string[] clones = fManager.GetDirectories("");
            CalriVan.PolymerAlignment<CalriVan.DegNucEnc, byte> pa = new CalriVan.PolymerAlignment<CalriVan.DegNucEnc, byte>();
            string skippedClones = string.Empty;
            foreach (string clone in clones)
            {
                // The clone name is the last segment of the subfolder's path.
                string cloneName = clone.Split(Path.DirectorySeparatorChar).Last();
                fManager.InputDirectory = new DirectoryInfo(clone);
                // A clone without HeavyClonogram.nwk is skipped entirely, light chains included,
                // and is listed in ClonesSkipped.txt.
                if (!fManager.FileExists("HeavyClonogram.nwk", true))
                {
                    skippedClones = skippedClones + cloneName + "\n";
                }
                else
                {
                    diversityIndices.Add(cloneName, new Dictionary<ARALib.ChainType, Dictionary<string, double>>());
                    // Every ChainType value is tried, Undetermined included, by looking for
                    // "<name>Intermediates.fasta".
                    foreach (ARALib.ChainType loci in Enum.GetValues(typeof(ARALib.ChainType)))
                    {
                        string baseName = Enum.GetName(typeof(ARALib.ChainType), loci) + "Intermediates.fasta";

                        if (fManager.FileExists(baseName, true))
                        {
                            string currentFile = fManager.ReadText(baseName, true);
                            Tuple<string, Dictionary<string, int[]>> dict;
                            CalriVan.SequenceFileReader.ReadFASTA(currentFile, out dict);
                            // The reader's two outputs, a text and a per-name int[] dictionary,
                            // are used together to build the alignment.
                            pa = new CalriVan.PolymerAlignment<CalriVan.DegNucEnc, byte>(new CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte>(dict.Item1, CalriVan.SequenceFileFormat.FASTA), dict.Item2);
                            // A member named UCA must be present. It becomes the reference through
                            // its own map entry and is then removed, so mutations are found for
                            // the remaining members only.
                            pa.SetReference(CalriVan.TypeConverter.AsPolyPMF(pa["UCA"]), pa.Map["UCA"]);
                            pa.RemoveMember("UCA");
                            Dictionary<string, CalriVan.MutationList> mutations = CalriVan.MutationFinder.GetMutations(pa, 0.01);
                            // Diversity needs more than two sequences left after the UCA is
                            // removed; smaller clones still get mutation rows but no diversity
                            // entry.
                            if (pa.Count > 2)
                            {
                                Dictionary<string, double> intraclonalDiversity = Utilities.ComputeIntraclonalDiversity(pa);
                                foreach (string visit in intraclonalDiversity.Keys)
                                    if (!visitNumbers.Contains(visit))
                                        visitNumbers.Add(visit);

                                diversityIndices[cloneName].Add(loci, intraclonalDiversity);
                            }

                            if (!allMutations.ContainsKey(cloneName))
                            {
                                allMutations.Add(cloneName, new Dictionary<ARALib.ChainType, Dictionary<string, CalriVan.MutationList>>());
                            }

                            allMutations[cloneName].Add(loci, mutations);
                        }
                    }

                    // A clone with no chain of diversity data is dropped, so the diversity table
                    // lists only clones with at least one.
                    if (diversityIndices[cloneName].Count == 0)
                        diversityIndices.Remove(cloneName);
                }
            }

            fManager.OutputDirectory = new DirectoryInfo(cloneDirectory);

            var sb = new StringBuilder();
            // The first four columns come from the loops; the rest of each row is whatever
            // Mutation.ToString writes.
            sb.AppendLine("Clone\tChain\tUID\tType\tPosition\tDetail1\tDetail2\tDetail3\tDetail4\tDetail5");
            foreach (KeyValuePair<string, Dictionary<ARALib.ChainType, Dictionary<string, CalriVan.MutationList>>> kvp in allMutations)
                foreach (KeyValuePair<ARALib.ChainType, Dictionary<string, CalriVan.MutationList>> kvp2 in kvp.Value)
                    foreach (KeyValuePair<string, CalriVan.MutationList> kvp3 in kvp2.Value)
                        foreach (CalriVan.Mutation m in kvp3.Value.Mutations)
                            sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}", kvp.Key, Enum.GetName(typeof(ARALib.ChainType), kvp2.Key), kvp3.Key, m.ToString()));

            fManager.WriteText("AllMutations.txt", sb.ToString(), true);

            var sb2 = new StringBuilder();
            // SubsFreq is substitutions over total bases: 12 substitutions in 300 bases gives
            // 0.04. Because the division is done in double, zero bases gives NaN or infinity
            // rather than an exception.
            sb2.AppendLine("Clone\tChain\tUID\tSubsFreq\tTotalBases\tnSubstitutions\tnDeletions\tnInsertions");

            foreach (KeyValuePair<string, Dictionary<ARALib.ChainType, Dictionary<string, CalriVan.MutationList>>> kvp in allMutations)
                foreach (KeyValuePair<ARALib.ChainType, Dictionary<string, CalriVan.MutationList>> kvp2 in kvp.Value)
                    foreach (KeyValuePair<string, CalriVan.MutationList> kvp3 in kvp2.Value)
                        sb2.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", kvp.Key, Enum.GetName(typeof(ARALib.ChainType), kvp2.Key), kvp3.Key, kvp3.Value.TotalSubstitutions / (double)kvp3.Value.TotalBases, kvp3.Value.TotalBases, kvp3.Value.TotalSubstitutions, kvp3.Value.NucleotidesDeleted, kvp3.Value.NucleotidesInserted));

            fManager.WriteText("AllMutationsSummary.txt", sb2.ToString(), true);

            var sb3 = new StringBuilder();
            // Visit keys must parse as integers. Sorting them as numbers orders 2, 9, 10 rather
            // than the text order 10, 2, 9.
            foreach (string str in visitNumbers)
                vn.Add(int.Parse(str));
            vn.Sort();
            visitNumbers.Clear();
            sb3.Append("cloneID");
            foreach (int i in vn)
                visitNumbers.Add(i.ToString());
            // The number of Chain column groups follows the first clone's chain count; with no
            // clone of diversity data there are none.
            for (int i = 0; i < (diversityIndices.Count == 0 ? 0 : diversityIndices.First().Value.Count); i++)
            {
                sb3.Append("\tChain");
                foreach (string vns in visitNumbers)
                    sb3.Append("\tv" + vns);
            }

            sb3.AppendLine();
            foreach (string clone in diversityIndices.Keys)
            {
                sb3.Append(clone);
                // Chains are written in enum order, skipping Undetermined. Each is a name column
                // followed by one value per visit, and a visit missing for that chain is written
                // as NaN.
                foreach (ARALib.ChainType chain in Enum.GetValues(typeof(ARALib.ChainType)))
                    if (chain != ARALib.ChainType.Undetermined && diversityIndices[clone].ContainsKey(chain))
                    {
                        sb3.Append("\t" + Enum.GetName(typeof(ARALib.ChainType), chain));
                        foreach (string vn2 in visitNumbers)
                            if (diversityIndices[clone][chain].ContainsKey(vn2))
                                sb3.Append("\t" + diversityIndices[clone][chain][vn2].ToString());
                            else
                                sb3.Append("\t" + double.NaN);
                    }
                sb3.AppendLine();
            }
            fManager.WriteText("IntraclonalDiversity.txt", sb3.ToString(), true);
            fManager.WriteText("ClonesSkipped.txt", skippedClones, true);
            fManager.OutputDirectory = new DirectoryInfo(cloneDirectory);
            // Returns the path of the summary table written above, which allMutationsButton_Click
            // passes to ProcessMutationData.
            return cloneDirectory + @"\AllMutationsSummary.txt";
        }

        /// <summary>
        /// Processes an allmutations file.
        /// </summary>
        /// <param name="filename"></param>
        public void ProcessMutationData(string filename = "")
        {
            // An empty filename opens a dialog; cancelling it ends the method with nothing
            // written.
            if (filename == "")
            {
                OpenFileDialog fileDialog = new OpenFileDialog();
                fileDialog.Title = "Navigate to mutation list.";
                fileDialog.Filter = "text files|*.txt|all files|*.*";
                if (!fileDialog.ShowDialog().Value)
                    return;
                else
                    filename = fileDialog.FileName;
            }

            // The table must have UID, Clone, Chain and SubsFreq columns, as
            // AllMutationsSummary.txt does.
            TBKMath.StringTable sd = TBKMath.StringTable.ReadFromFile(filename, '\t');

            Dictionary<string, Dictionary<ARALib.ChainType, Dictionary<int, List<double>>>> mutationsByVisitTotalOver = new Dictionary<string, Dictionary<ARALib.ChainType, Dictionary<int, List<double>>>>();
            for (int row = 0; row < sd.NRows; row++)
            {
                if (sd["UID", row][0] == 'I')
                    continue;
                if (!mutationsByVisitTotalOver.ContainsKey(sd["Clone", row]))
                    mutationsByVisitTotalOver.Add(sd["Clone", row], new Dictionary<ARALib.ChainType, Dictionary<int, List<double>>>());

                // Chain must be a ChainType name; Enum.Parse throws on anything else.
                ARALib.ChainType chain = (ARALib.ChainType)Enum.Parse(typeof(ARALib.ChainType), sd["Chain", row]);
                if (!mutationsByVisitTotalOver[sd["Clone", row]].ContainsKey(chain))
                    mutationsByVisitTotalOver[sd["Clone", row]].Add(chain, new Dictionary<int, List<double>>());

                // The visit is the integer after the last V in the UID, so a UID ending in V07
                // gives 7. With no V at all, the whole UID must parse as an integer.
                int visit = int.Parse(sd["UID", row].Split('V').Last());
                if (!mutationsByVisitTotalOver[sd["Clone", row]][chain].ContainsKey(visit))
                    mutationsByVisitTotalOver[sd["Clone", row]][chain].Add(visit, new List<double>());
                double value = double.Parse(sd["SubsFreq", row]);
                mutationsByVisitTotalOver[sd["Clone", row]][chain][visit].Add(value);
            }

            List<int> visitsUsed = new List<int>();
            List<string> clones = new List<string>();
            Dictionary<string, Dictionary<int, int>> totalSequencesSampled = new Dictionary<string, Dictionary<int, int>>();
            // For each clone and visit, the sequence count comes from the first chain enumerated
            // at that visit; counts of later chains at the same visit are not added. A clone with
            // 3 heavy and 2 kappa values at visit 5 records 3 if heavy comes first.
            foreach (KeyValuePair<string, Dictionary<ARALib.ChainType, Dictionary<int, List<double>>>> kvp in mutationsByVisitTotalOver)
            {
                if (!clones.Contains(kvp.Key))
                {
                    clones.Add(kvp.Key);
                    if (!totalSequencesSampled.ContainsKey(kvp.Key))
                        totalSequencesSampled.Add(kvp.Key, new Dictionary<int, int>());
                    foreach (KeyValuePair<ARALib.ChainType, Dictionary<int, List<double>>> kvp2 in kvp.Value)
                    {
                        foreach (KeyValuePair<int, List<double>> kvp3 in kvp2.Value)
                        {
                            if (!visitsUsed.Contains(kvp3.Key))
                                visitsUsed.Add(kvp3.Key);

                            if (!totalSequencesSampled[kvp.Key].ContainsKey(kvp3.Key))
                                totalSequencesSampled[kvp.Key].Add(kvp3.Key, kvp3.Value.Count);
                        }
                    }
                }
            }
            visitsUsed.Sort();

            // Total sequences per visit across all clones, used for the Total row and as the
            // divisor of the overall means.
            Dictionary<int, int> numbersVisits = new Dictionary<int, int>();
            foreach (KeyValuePair<string, Dictionary<int, int>> kvp in totalSequencesSampled)
            {
                foreach (KeyValuePair<int, int> kvp2 in kvp.Value)
                {
                    if (!numbersVisits.ContainsKey(kvp2.Key))
                        numbersVisits.Add(kvp2.Key, 0);
                    numbersVisits[kvp2.Key] += kvp2.Value;
                }
            }

            Dictionary<string, int> cloneToSequenceCount = new Dictionary<string, int>();
            foreach (KeyValuePair<string, Dictionary<int, int>> kvp in totalSequencesSampled)
            {
                if (!cloneToSequenceCount.ContainsKey(kvp.Key))
                    cloneToSequenceCount.Add(kvp.Key, 0);
                foreach (KeyValuePair<int, int> kvp2 in kvp.Value)
                    cloneToSequenceCount[kvp.Key] += kvp2.Value;
            }

            // First and last visits with a nonzero count. Each recorded visit has at least one
            // value, so every clone gets real visits in place of the int.MaxValue and int.MinValue
            // starting points.
            Dictionary<string, int> firstVisit = new Dictionary<string, int>();
            foreach (string c in totalSequencesSampled.Keys)
            {
                firstVisit.Add(c, int.MaxValue);
                foreach (KeyValuePair<int, int> kvp in totalSequencesSampled[c])
                {
                    if ((kvp.Key < firstVisit[c]) && (kvp.Value > 0))
                        firstVisit[c] = kvp.Key;
                }
            }

            Dictionary<string, int> lastVisit = new Dictionary<string, int>();
            foreach (string c in totalSequencesSampled.Keys)
            {
                lastVisit.Add(c, int.MinValue);
                foreach (KeyValuePair<int, int> kvp in totalSequencesSampled[c])
                {
                    if ((kvp.Key > lastVisit[c]) && (kvp.Value > 0))
                        lastVisit[c] = kvp.Key;
                }
            }

            // CountByCloneAndVisit.txt has a row per clone with its count at each visit used (0
            // where absent), its total, and its first and last visits, followed by a Total row per
            // visit.
            StringBuilder sb = new StringBuilder();
            sb.Append("Clone");
            foreach (int i in visitsUsed)
                sb.Append("\tv" + i);
            sb.AppendLine("\tTotal\tFirstAppearance\tLastAppearance");
            foreach (string c in clones)
            {
                sb.Append(c);
                foreach (int vu in visitsUsed)
                {
                    if (totalSequencesSampled.ContainsKey(c))
                    {
                        if (totalSequencesSampled[c].ContainsKey(vu))
                            sb.Append("\t" + totalSequencesSampled[c][vu]);
                        else
                            sb.Append("\t0");
                    }
                    else
                        sb.Append("\t0");
                }
                sb.AppendLine("\t" + cloneToSequenceCount[c] + "\t" + firstVisit[c] + "\t" + lastVisit[c]);
            }
            sb.Append("Total");
            foreach (int vu in visitsUsed)
                sb.Append("\t" + numbersVisits[vu]);
            sb.AppendLine();
            fManager.WriteText("CountByCloneAndVisit.txt", sb.ToString(), true);

            // Mean SubsFreq per clone, chain and visit: values 0.02 and 0.04 give 0.03.
            Dictionary<string, Dictionary<ARALib.ChainType, Dictionary<int, double>>> mutationsByVisitAvgOver = new Dictionary<string, Dictionary<ARALib.ChainType, Dictionary<int, double>>>();
            foreach (KeyValuePair<string, Dictionary<ARALib.ChainType, Dictionary<int, List<double>>>> kvp in mutationsByVisitTotalOver)
            {
                if (!mutationsByVisitAvgOver.ContainsKey(kvp.Key))
                    mutationsByVisitAvgOver.Add(kvp.Key, new Dictionary<ARALib.ChainType, Dictionary<int, double>>());
                foreach (KeyValuePair<ARALib.ChainType, Dictionary<int, List<double>>> kvp2 in kvp.Value)
                {
                    if (!mutationsByVisitAvgOver[kvp.Key].ContainsKey(kvp2.Key))
                        mutationsByVisitAvgOver[kvp.Key].Add(kvp2.Key, new Dictionary<int, double>());
                    foreach (KeyValuePair<int, List<double>> kvp3 in kvp2.Value)
                    {
                        if (!mutationsByVisitAvgOver[kvp.Key][kvp2.Key].ContainsKey(kvp3.Key))
                            mutationsByVisitAvgOver[kvp.Key][kvp2.Key].Add(kvp3.Key, 0.0);
                        foreach (double d in kvp3.Value)
                            mutationsByVisitAvgOver[kvp.Key][kvp2.Key][kvp3.Key] += d;
                        mutationsByVisitAvgOver[kvp.Key][kvp2.Key][kvp3.Key] /= kvp3.Value.Count;
                    }
                }
            }

            // The overall mean per chain and visit weights each clone's mean by that clone's
            // sequence count at the visit, then divides by all sequences at that visit. Clone A
            // with mean 0.03 over 2 sequences and clone B with 0.06 over 1 give (0.06 + 0.06) / 3
            // = 0.04.
            Dictionary<ARALib.ChainType, Dictionary<int, double>> mutationsByVisitOverall = new Dictionary<ARALib.ChainType, Dictionary<int, double>>();
            foreach (KeyValuePair<string, Dictionary<ARALib.ChainType, Dictionary<int, double>>> kvp in mutationsByVisitAvgOver)
            {
                foreach (KeyValuePair<ARALib.ChainType, Dictionary<int, double>> kvp2 in kvp.Value)
                {
                    if (!mutationsByVisitOverall.ContainsKey(kvp2.Key))
                        mutationsByVisitOverall.Add(kvp2.Key, new Dictionary<int, double>());
                    foreach (KeyValuePair<int, double> kvp3 in kvp2.Value)
                    {
                        if (!mutationsByVisitOverall[kvp2.Key].ContainsKey(kvp3.Key))
                            mutationsByVisitOverall[kvp2.Key].Add(kvp3.Key, 0.0);
                        mutationsByVisitOverall[kvp2.Key][kvp3.Key] += kvp3.Value * totalSequencesSampled[kvp.Key][kvp3.Key];
                    }
                }
            }
            foreach (ARALib.ChainType lt in mutationsByVisitOverall.Keys.ToArray<ARALib.ChainType>())
                foreach (int i in mutationsByVisitOverall[lt].Keys.ToArray<int>())
                    mutationsByVisitOverall[lt][i] /= numbersVisits[i];

            // Per clone and chain, the visit means are weighted by the clone's count at each visit
            // and divided by the clone's total count.
            Dictionary<string, Dictionary<ARALib.ChainType, double>> mutationsForClone = new Dictionary<string, Dictionary<ARALib.ChainType, double>>();
            foreach (KeyValuePair<string, Dictionary<ARALib.ChainType, Dictionary<int, double>>> kvp in mutationsByVisitAvgOver)
            {
                if (!mutationsForClone.ContainsKey(kvp.Key))
                    mutationsForClone.Add(kvp.Key, new Dictionary<ARALib.ChainType, double>());
                foreach (KeyValuePair<ARALib.ChainType, Dictionary<int, double>> kvp2 in kvp.Value)
                {
                    if (!mutationsForClone[kvp.Key].ContainsKey(kvp2.Key))
                        mutationsForClone[kvp.Key].Add(kvp2.Key, 0.0);
                    foreach (KeyValuePair<int, double> kvp3 in kvp2.Value)
                    {
                        mutationsForClone[kvp.Key][kvp2.Key] += kvp3.Value * totalSequencesSampled[kvp.Key][kvp3.Key];
                    }
                }
            }

            foreach (string c in mutationsForClone.Keys.ToArray<string>())
            {
                foreach (ARALib.ChainType lt in mutationsForClone[c].Keys.ToArray<ARALib.ChainType>())
                    mutationsForClone[c][lt] /= cloneToSequenceCount[c];
            }

            // MuByCloneAndVisit.txt has one row per clone and chain, with visit means, NaN for
            // missing visits and the clone's overall value. It then has one row per chain with the
            // overall visit means, which has no Overall column.
            sb.Clear();
            sb.Append("Clone\tChain");
            foreach (int i in visitsUsed)
                sb.Append("\t" + i);
            sb.AppendLine("\tOverall");

            foreach (string s1 in mutationsByVisitAvgOver.Keys)
            {
                foreach (ARALib.ChainType lt in mutationsByVisitAvgOver[s1].Keys)
                {
                    sb.Append(s1 + "\t" + Enum.GetName(typeof(ARALib.ChainType), lt));
                    foreach (int i in visitsUsed)
                        if (mutationsByVisitAvgOver.ContainsKey(s1))
                        {
                            if (mutationsByVisitAvgOver[s1][lt].ContainsKey(i))
                                sb.Append("\t" + mutationsByVisitAvgOver[s1][lt][i]);
                            else
                                sb.Append("\t" + double.NaN);
                        }
                        else
                            sb.Append("\t" + double.NaN);
                    sb.AppendLine("\t" + mutationsForClone[s1][lt]);
                }
            }

            foreach (ARALib.ChainType lt in Enum.GetValues(typeof(ARALib.ChainType)))
                if (mutationsByVisitOverall.ContainsKey(lt))
                {
                    sb.Append(Enum.GetName(typeof(ARALib.ChainType), lt));
                    foreach (int i in visitsUsed)
                        if (mutationsByVisitOverall[lt].ContainsKey(i))
                            sb.Append("\t" + mutationsByVisitOverall[lt][i]);
                        else
                            sb.Append("\tNaN");
                    sb.AppendLine();
                }

            fManager.WriteText("MuByCloneAndVisit.txt", sb.ToString(), true);

            // One row per clone and chain present, in enum order, giving the first visit and that
            // chain's mean SubsFreq at it.
            sb.Clear();
            sb.AppendLine("Clone\tChain\tFirstObservation\tFrequency\tPersistence");
            foreach (string c in clones)
                foreach (ARALib.ChainType lt in Enum.GetValues(typeof(ARALib.ChainType)))
                    if (mutationsByVisitAvgOver[c].ContainsKey(lt))
                    {
                        sb.Append(c + "\t" + Enum.GetName(typeof(ARALib.ChainType), lt) + "\t" + firstVisit[c]);
                        sb.Append("\t" + mutationsByVisitAvgOver[c][lt][firstVisit[c]]);
                        // The persistence code is N when the first visit is 14, F when the first
                        // and last visits coincide, and T otherwise.
                        if (firstVisit[c] == 14)
                            sb.AppendLine("\tN");
                        else if (firstVisit[c] == lastVisit[c])
                            sb.AppendLine("\tF");
                        else
                            sb.AppendLine("\tT");
                    }
            fManager.WriteText("MutationFrequencyAtFirstAppearance.txt", sb.ToString(), true);
        }

        /// <summary>
        /// Builds the tab-separated parameter log written as PartitionLog.txt when a threaded run
        /// starts. It records the date, time and species, then either the single chain's
        /// collection, library and model or all three of each for a paired run.
        /// </summary>
        private string getPartitioningInformation()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("parameter\tvalue");
            sb.AppendLine("date\t" + DateTime.Today.ToShortDateString());
            sb.AppendLine("time\t" + DateTime.Now.ToShortTimeString());
            sb.AppendLine("species\t" + gslProvider.SelectedSpecies);
            // Any locus other than heavy or kappa is logged with the lambda library and model.
            if (pcManager.SingleSelected)//single chain
            {
                sb.AppendLine("paired\tfalse");
                sb.AppendLine("chain type\t" + pcManager.SelectedLocus);
                sb.AppendLine("collection\t" + pcManager.ActiveCollection(pcManager.SelectedLocus).Name);
                if (pcManager.SelectedLocus == ARALib.ChainType.Heavy)
                {
                    sb.AppendLine("gene segment library\t" + gslProvider.SelectedHeavyLibraryName);
                    sb.AppendLine("recombination model\t" + rmProvider.SelectedHeavyModelName);
                }
                else if (pcManager.SelectedLocus == ARALib.ChainType.Kappa)
                {
                    sb.AppendLine("gene segment library\t" + gslProvider.SelectedKappaLibraryName);
                    sb.AppendLine("recombination model\t" + rmProvider.SelectedKappaModelName);
                }
                else
                {
                    sb.AppendLine("gene segment library\t" + gslProvider.SelectedLambdaLibraryName);
                    sb.AppendLine("recombination model\t" + rmProvider.SelectedLambdaModelName);
                }
            }
            else//paired
            {
                sb.AppendLine("paired\ttrue");
                sb.AppendLine("heavy collection\t" + pcManager.HeavyChainCollectionName);
                sb.AppendLine("kappa collection\t" + pcManager.KappaChainCollectionName);
                sb.AppendLine("lambda collection\t" + pcManager.LambdaChainCollectionName);
                sb.AppendLine("heavy library\t" + gslProvider.SelectedHeavyLibraryName);
                sb.AppendLine("kappa library\t" + gslProvider.SelectedKappaLibraryName);
                sb.AppendLine("lambda library\t" + gslProvider.SelectedLambdaLibraryName);
                sb.AppendLine("heavy recomb model\t" + rmProvider.SelectedHeavyModelName);
                sb.AppendLine("kappa recomb model\t" + rmProvider.SelectedKappaModelName);
                sb.AppendLine("lambda recomb model\t" + rmProvider.SelectedLambdaModelName);
            }

            if (mmManager.UseLocalMutabiltyModel)
            {
                sb.AppendLine("local mutation\ttrue");
                sb.AppendLine("mutation model\t" + mmManager.ActiveModel);
            }
            else
            {
                sb.AppendLine("local mutation model\tfalse");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Renames every sequence to s1, s2 and so on before a run. Each original UID is stored in
        /// the member's Name so RestoreUIDs can put it back, and the map from s-number to original
        /// UID is written to namekey.txt. With a heavy collection, a light chain sharing a heavy
        /// UID gets the same new UID, kappa tried before lambda, so partners still match by UID;
        /// light chains without a heavy partner keep their UIDs. Without heavy, kappa is renamed if
        /// present, otherwise lambda.
        /// </summary>
        private void SimplifyUIDs()
        {
            int i = 1;
            Dictionary<string, string> named_keys = new Dictionary<string, string>();
            if (heavyChainCollection != null)
            {
                foreach (string uid in heavyChainCollection.GetUIDs())
                {
                    named_keys.Add("s" + i.ToString(), uid);
                    heavyChainCollection[uid].Name = uid;
                    heavyChainCollection.ResetUID(uid, "s" + i.ToString());
                    if (kappaChainCollection != null && kappaChainCollection.Contains(uid))
                    {
                        kappaChainCollection[uid].Name = uid;
                        kappaChainCollection.ResetUID(uid, "s" + i.ToString());
                    }
                    else if (lambdaChainCollection != null && lambdaChainCollection.Contains(uid))
                    {
                        lambdaChainCollection[uid].Name = uid;
                        lambdaChainCollection.ResetUID(uid, "s" + i.ToString());
                    }
                    ++i;
                }
            }
            else if (kappaChainCollection != null)
            {
                foreach (string uid in kappaChainCollection.GetUIDs())
                {
                    if (heavyChainCollection == null)
                        named_keys.Add("s" + i.ToString(), uid);
                    kappaChainCollection[uid].Name = uid;
                    kappaChainCollection.ResetUID(uid, "s" + i.ToString());
                    ++i;
                }
            }
            else if (lambdaChainCollection != null)
            {
                foreach (string uid in lambdaChainCollection.GetUIDs())
                {
                    lambdaChainCollection[uid].Name = uid;
                    if (heavyChainCollection == null && kappaChainCollection == null)
                        named_keys.Add("s" + i.ToString(), uid);
                    lambdaChainCollection.ResetUID(uid, "s" + i.ToString());
                    ++i;
                }
            }

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in named_keys)
            {
                sb.AppendLine(kvp.Key + "\t" + kvp.Value);
            }
            // Written through the FileManager, so the file lands in the output directory set by
            // the caller; the threaded click handler points it at the collections' input directory
            // first.
            fManager.WriteText("namekey.txt", sb.ToString(), true);
        }

        /// <summary>
        /// Simplifies uids for a heavy-chain collection as well as a kappa or lambda collection
        /// </summary>
        /// <param name="hcCollection"></param>
        /// <param name="kcCollection"></param>
        /// <param name="lcCollection"></param>
        public static void SimplifyUIDs(CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> hcCollection, CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> kcCollection = null, CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> lcCollection = null)
        {
            Dictionary<string, string> named_keys = new Dictionary<string, string>();
            int i = 1;
            if (hcCollection != null)
            {
                foreach (string uid in hcCollection.GetUIDs())
                {
                    hcCollection[uid].Name = uid;
                    hcCollection.ResetUID(uid, "s" + i.ToString());
                    named_keys.Add("s" + i.ToString(), uid);
                    if (kcCollection != null && kcCollection.Contains(uid))
                    {
                        kcCollection[uid].Name = uid;
                        kcCollection.ResetUID(uid, "s" + i.ToString());
                    }
                    else if (lcCollection != null && lcCollection.Contains(uid))
                    {
                        lcCollection[uid].Name = uid;
                        lcCollection.ResetUID(uid, "s" + i.ToString());
                    }
                    ++i;
                }
            }
            else if (kcCollection != null)
            {
                foreach (string uid in kcCollection.GetUIDs())
                {
                    kcCollection[uid].Name = uid;
                    kcCollection.ResetUID(uid, "s" + i.ToString());
                    named_keys.Add("s" + i.ToString(), uid);
                    ++i;
                }
            }
            else if (lcCollection != null)
            {
                foreach (string uid in lcCollection.GetUIDs())
                {
                    lcCollection[uid].Name = uid;
                    lcCollection.ResetUID(uid, "s" + i.ToString());
                    if (kcCollection == null)
                        named_keys.Add("s" + i.ToString(), uid);
                    ++i;
                }
            }

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in named_keys)
            {
                sb.AppendLine(kvp.Key + "\t" + kvp.Value);
            }

            File.WriteAllText("nameKey.txt", sb.ToString());
        }

        /// <summary>
        /// Restores UIDs for a polymer collection
        /// </summary>
        /// <param name="hcCollection"></param>
        /// <param name="kcCollection"></param>
        /// <param name="lcCollection"></param>
        public static void RestoreUIDs(CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> hcCollection, CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> kcCollection = null, CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte> lcCollection = null)
        {
            int i = 1;
            if (hcCollection != null)
            {
                foreach (string uid in hcCollection.GetUIDs())
                {
                    hcCollection.ResetUID(uid, hcCollection[uid].Name);
                    if (kcCollection != null && kcCollection.Contains(uid))
                    {
                        kcCollection.ResetUID(uid, kcCollection[uid].Name);
                    }
                    else if (lcCollection != null && lcCollection.Contains(uid))
                    {
                        lcCollection.ResetUID(uid, lcCollection[uid].Name);
                    }
                    ++i;
                }
            }
            else if (kcCollection != null)
            {
                foreach (string uid in kcCollection.GetUIDs())
                {
                    kcCollection.ResetUID(uid, kcCollection[uid].Name);
                    ++i;
                }
            }
            else if (lcCollection != null)
            {
                foreach (string uid in lcCollection.GetUIDs())
                {
                    lcCollection.ResetUID(uid, lcCollection[uid].Name);
                    ++i;
                }
            }
        }

        /// <summary>
        /// Maps the simplified labels inside one cloan back to the original UIDs. A UIDKey entry
        /// holds the heavy UID at index 0 and the light UID at index 1. Each is replaced by the
        /// alignment member's Name, the alignment UID is reset unless collectionsRestored is true,
        /// and the tree descriptor is reparsed, rerooted at UCA, relabelled and written back.
        /// </summary>
        private void RestoreUIDs(ARALib.Cloan cloan, bool collectionsRestored)
        {
            // Keys are copied first because the loop at the end adds and removes UIDKey entries
            // while it iterates.
            string[] keys = cloan.UIDKey.Keys.ToArray();
            if (cloan.ClonType == ARALib.CloneType.PairedLambda || cloan.ClonType == ARALib.CloneType.PairedKappa || cloan.ClonType == ARALib.CloneType.HeavyOnly)
            {
                Dictionary<string, string> hLabelAssociator = new Dictionary<string, string>();
                foreach (string key in keys)
                {
                    string clanUID = cloan.HeavyChainAlignment[cloan.UIDKey[key][0]].Name;
                    hLabelAssociator.Add(cloan.UIDKey[key][0], clanUID);
                    if (!collectionsRestored)
                        cloan.HeavyChainAlignment.ResetUID(cloan.UIDKey[key][0], clanUID);
                    cloan.UIDKey[key][0] = clanUID;
                }

                TBKMath.Tree<string> hTree = new TBKMath.Tree<string>(cloan.HTreeDescriptor, null);
                // The tree is rerooted at its UCA node before labels are renamed, and the
                // descriptor written back is that of the rerooted tree.
                hTree = TBKMath.Tree<string>.Reroot(hTree, "UCA");
                hTree.RenameNodes(hLabelAssociator);
                cloan.HTreeDescriptor = hTree.GetDescriptor();
            }

            // Every clone type except HeavyOnly has a light chain whose labels are restored the same
            // way.
            if (cloan.ClonType != ARALib.CloneType.HeavyOnly)
            {
                Dictionary<string, string> lLabelAssociator = new Dictionary<string, string>();
                foreach (string key in keys)
                {
                    string clanUID = cloan.LightChainAlignment[cloan.UIDKey[key][1]].Name;
                    lLabelAssociator.Add(cloan.UIDKey[key][1], clanUID);
                    if (!collectionsRestored)
                        cloan.LightChainAlignment.ResetUID(cloan.UIDKey[key][1], clanUID);
                    cloan.UIDKey[key][1] = clanUID;
                }

                TBKMath.Tree<string> lTree = new TBKMath.Tree<string>(cloan.LTreeDescriptor, null);
                lTree = TBKMath.Tree<string>.Reroot(lTree, "UCA");
                lTree.RenameNodes(lLabelAssociator);
                cloan.LTreeDescriptor = lTree.GetDescriptor();
            }

            foreach (string key in keys)
            {
                // An entry keyed s4 is re-keyed by its restored heavy UID; an entry whose heavy
                // slot is null is keyed by its light UID instead.
                string clanKey = cloan.UIDKey[key][0] == null ? cloan.UIDKey[key][1] : cloan.UIDKey[key][0];
                cloan.UIDKey.Add(clanKey, cloan.UIDKey[key]);
                cloan.UIDKey.Remove(key);
            }
        }

        /// <summary>
        /// Starts a threaded partition. When a check fails, a message is written and nothing else
        /// happens. Otherwise the log is written and the UIDs are simplified before the chosen
        /// ComputeSinglets overload runs, so the workers see only the simplified UIDs. In paired
        /// mode, missing kappa or lambda collections are replaced by empty ones so that pairing
        /// lookups and SimplifyUIDs work with a heavy collection alone.
        /// </summary>
        private void makePartitionButtonThreaded_Click(object sender, RoutedEventArgs e)
        {
            DEBUG = (bool)debugCheckBox.IsChecked;

            heavyChainCollection = pcManager.ActiveCollection(ARALib.ChainType.Heavy);
            kappaChainCollection = pcManager.ActiveCollection(ARALib.ChainType.Kappa);
            lambdaChainCollection = pcManager.ActiveCollection(ARALib.ChainType.Lambda);

            // The chain checks come first; the run starts below once one of them passes.
            Action computeSinglets;
            if (pcManager.PairedSelected)//paired
            {
                if (heavyChainCollection == null)
                {
                    MainWindow.WriteTextToTextBox("You cannot partition paired sequences without a heavy-chain collection.");
                    return;
                }
                if (kappaChainCollection == null)
                    kappaChainCollection = new CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte>();
                if (lambdaChainCollection == null)
                    lambdaChainCollection = new CalriVan.PolymerCollection<CalriVan.DegNucEnc, byte>();

                computeSinglets = () => ComputeSinglets(heavyChainCollection, kappaChainCollection, lambdaChainCollection);
            }
            else
            {
                if (pcManager.SelectedLocus == ARALib.ChainType.Heavy)
                {
                    if (heavyChainCollection == null)
                    {
                        MainWindow.WriteTextToTextBox("Heavy chain is selected but the heavy-chain collection is null.");
                        return;
                    }
                    activeChainType = ARALib.ChainType.Heavy;
                    computeSinglets = () => ComputeSinglets(heavyChainCollection, ARALib.ChainType.Heavy);
                }
                else if (pcManager.SelectedLocus == ARALib.ChainType.Kappa)
                {
                    if (kappaChainCollection == null)
                    {
                        MainWindow.WriteTextToTextBox("Kappa chain is selected but the kappa-chain collection is null.");
                        return;
                    }
                    activeChainType = ARALib.ChainType.Kappa;
                    computeSinglets = () => ComputeSinglets(kappaChainCollection, ARALib.ChainType.Kappa);
                }
                else
                {
                    if (lambdaChainCollection == null)
                    {
                        MainWindow.WriteTextToTextBox("Lambda chain is selected but the lambda-chain collection is null.");
                        return;
                    }
                    activeChainType = ARALib.ChainType.Lambda;
                    computeSinglets = () => ComputeSinglets(lambdaChainCollection, ARALib.ChainType.Lambda);
                }
            }

            // Both the log and namekey.txt go to the collections' input directory, since
            // SimplifyUIDs also writes through fManager after this assignment.
            fManager.OutputDirectory = fManager.PCInputDirectory;
            fManager.WriteText("PartitionLog.txt", getPartitioningInformation(), true);

            SimplifyUIDs();

            MainWindow.WriteTextToTextBox(string.Format("\nPartion Set Started at {0}\n", DateTime.Now));

            computeSinglets();
        }

        /// <summary>
        /// Uses about half the processors on machines with up to 12 and all but six above that. 8
        /// processors give (8 + 1) / 2 = 4 threads, 12 give 6, 13 give 7 and 16 give 10. Setting
        /// NThreads raises PropertyChanged for the bindings.
        /// </summary>
        private void resetThreadNumber()
        {
            int nprocs = Environment.ProcessorCount;

            if (nprocs < 13)
            {
                NThreads = (nprocs + 1) / 2;
            }
            else
            {
                NThreads = nprocs - 6;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        private void makePartitionButtonFast_Click(object sender, RoutedEventArgs e)
        {
            FastPartition();
        }

        /// <summary>
        /// Merges one or more ranking summaries picked one at a time. The first prompt is required,
        /// and cancelling it ends the method; later prompts repeat until cancelled. After
        /// MakeAssignments, Write returns two texts, saved as Clones.txt and CloneAssignments.txt
        /// in the FileManager's InputDirectory as it stood after the first prompt.
        /// </summary>
        private void FastPartition()
        {
            ARALib.ProgressivePartitioner pp = new ARALib.ProgressivePartitioner();

            string rankingFile = FManager.PromptForFilename("", "");
            if (rankingFile == null)
                return;

            fManager.OutputDirectory = fManager.InputDirectory;
            pp.AddSummary(rankingFile);

            while (true)
            {
                rankingFile = FManager.PromptForFilename("Use cancel when all files are loaded.", "");
                if (rankingFile == null)
                    break;

                pp.AddSummary(rankingFile);
            }

            pp.MakeAssignments();

            var result = pp.Write();
            fManager.WriteText("Clones.txt", result[0], true);
            fManager.WriteText("CloneAssignments.txt", result[1], true);

            MainWindow.WriteTextToTextBox("Fast partition done.\n");
        }

        private void parseCloneAssignmentsButton_Click(object sender, RoutedEventArgs e)
        {
            ParseClonalAssignmentsTable();
        }

        /// <summary>
        /// Parses a CloneAssignments file to create a CloneSummary file.
        /// Parses the clonal-assignments-file so that each visit is counted separately.
        /// </summary>
        public void ParseClonalAssignmentsTable()
        {
            TBKMath.StringTable caTable = fManager.ReadStringTable("", "Open CloneAssignments file.");

            if (caTable == null)
                return;
            Dictionary<int, Dictionary<string, Dictionary<int, int>>> cloneCounts = new Dictionary<int, Dictionary<string, Dictionary<int, int>>>();

            if (!caTable.ContainsColumn("ReadID") || !caTable.ContainsColumn("CloneID"))
            {
                MainWindow.WriteTextToTextBox("Required columns missing.");
                return;
            }

            List<int> visits = new List<int>();
            // Counts are kept for visits 0 to 15 only. A parsed visit outside that range has no
            // slot and is not counted.
            for (int i = 0; i < 16; i++)
                visits.Add(i);

            List<string> chains = new List<string> { "I", "A" };

            for (int i = 0; i < caTable.NRows; i++)
            {
                int id = -1;
                if (int.TryParse(caTable["CloneID", i], out id))
                {
                    if (!cloneCounts.ContainsKey(id))
                    {
                        cloneCounts.Add(id, new Dictionary<string, Dictionary<int, int>>());
                        foreach (string chain in chains)
                        {
                            cloneCounts[id].Add(chain, new Dictionary<int, int>());
                            foreach (int vn in visits)
                            {
                                cloneCounts[id][chain].Add(vn, 0);
                            }
                        }
                    }

                    // With an underscore, the visit is the first underscore-separated part after
                    // its first three characters, so a ReadID abc7_x counts toward I7; that part
                    // needs at least three characters.
                    if (caTable["ReadID", i].Contains("_"))
                    {
                        string[] splat = caTable["ReadID", i].Split('_');
                        int visit = -1;
                        if (int.TryParse(splat[0].Substring(3), out visit) && cloneCounts[id]["I"].ContainsKey(visit))
                        {
                            ++cloneCounts[id]["I"][visit];
                        }
                    }
                    else
                    {
                        // Without an underscore, the visit is the text after the first V, so R2V11
                        // counts toward A11. With no V, IndexOf gives -1 and the whole ReadID is
                        // parsed.
                        int vPosition = caTable["ReadID", i].IndexOf('V');
                        int visit = -1;
                        if (int.TryParse(caTable["ReadID", i].Substring(vPosition + 1), out visit) && cloneCounts[id]["A"].ContainsKey(visit))
                        {
                            ++cloneCounts[id]["A"][visit];
                        }
                    }
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("cloneID");
            foreach (string chain in chains)
            {
                foreach (int vn in visits)
                {
                    sb.Append("\t" + chain.ToString() + vn.ToString());
                }
            }
            sb.AppendLine();
            // Rows follow the order in which clones were first seen in the table, and each row
            // ends with a newline character only.
            foreach (int i in cloneCounts.Keys)
            {
                sb.Append(i);
                foreach (string chain in chains)
                    foreach (int vn in visits)
                        sb.Append("\t" + cloneCounts[i][chain][vn]);
                sb.Append("\n");
            }

            // CloneSummary.txt is written to the FileManager's input directory.
            fManager.OutputDirectory = fManager.InputDirectory;
            fManager.WriteText("CloneSummary.txt", sb.ToString(), true);

        }
    }
}
