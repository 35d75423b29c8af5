/*
 * Drives two batch jobs over a sequence collection: rearrangement analysis and recombination model
 * estimation. Each job filters the collection by minimum length, optionally replacing sequences
 * with their complements. It splits the kept sequences into contiguous per-thread chunks and
 * stamps a run ID, then writes run info through the FileManager. The chunks go to a
 * ParallelWorkManager, whose progress display is shown in a ProgressWindow. The completion
 * handlers write output files, close that window, reset the output directory and restore the
 * default thread count. The providers, managers and FileManager must be assigned through the
 * properties before either job starts, and the awaitable Analyze overload wraps the event-driven
 * flow in a TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Threading.Tasks;
using RallaRio;
using ARALib;
using TBKMath;
using CalriVan;


namespace Cloanalyst
{
	public partial class RecombinationAnalysisManager : System.Windows.Controls.UserControl, INotifyPropertyChanged
	{
		#region Constructor

		/// <summary>
		/// Creates a new RecombinationAnalysisManager.
		/// </summary>
		public RecombinationAnalysisManager()
		{
			// Bindings in the XAML resolve against this control's own properties, so the data
			// context is set before InitializeComponent builds the bound elements.
			this.DataContext = this;
			resetThreadNumber();
			InitializeComponent();
		}

		/// <summary>
		/// Picks the default thread count: below 13 cores it takes half the cores rounded up (1
		/// core gives 1, 7 or 8 cores give 4); from 13 cores on it leaves six free (16 cores give
		/// 10). The result never exceeds ProcessorCount, so the NThreads setter never prompts here.
		/// </summary>
		private void resetThreadNumber()
		{
			int nCores = System.Environment.ProcessorCount;
			if (nCores < 13)
				NThreads = (nCores + 1)/2;
			else
				NThreads = nCores - 6;
		}
		#endregion

		#region Private Fields

		private RecombinationModelProvider rmProvider;
		private GeneSegmentLibraryProvider gslProvider;
		private PolymerCollectionManager pcManager;

		private FileManager fManager;
		private MutationModelManager mmManager;


		private DirectoryInfo outputDirectory;
		/// <summary>
		/// Static, so every instance shares the gap probabilities last copied in by the MMManager
		/// setter; workers and run info read this field.
		/// </summary>
		private static GapProbabilities gapProbabilities;
		private int nThreads;
		/// <summary>
		/// Replaced on every analysis run; AllWorkCompleted and the awaitable Analyze both read the
		/// results aggregated on the most recent instance.
		/// </summary>
		private ParallelWorkManager<Polymer<DegNucEnc, byte>, Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>> manager;
		private ParallelWorkManager<Polymer<DegNucEnc, byte>, ScoreManager2<RecombinationParameters>> rmManager;
		private ProgressWindow pw;
		private string runID;

		private bool complement;

		/// <summary>
		/// Static lock handed to vdjWorker.LockObject before each analysis run, so all workers of
		/// all instances share one lock.
		/// </summary>
		private static readonly object lockObject = new object();
		#endregion

		#region Public Properties

		/// <summary>
		/// Sets the RecombinationModelProvider.
		/// </summary>
		public RecombinationModelProvider RMProvider
		{
			set { rmProvider = value; }
		}

		/// <summary>
		/// Sets the GeneSegmentLibraryProvider.
		/// </summary>
        public GeneSegmentLibraryProvider GSLProvider
		{
            set { gslProvider = value; }
		}

		/// <summary>
		/// Sets the PolymerCollectionManager.
		/// </summary>
		public PolymerCollectionManager PCManager
		{
			set { pcManager = value; }
		}

		/// <summary>
		/// Get or set the FileManager.
		/// </summary>
		public FileManager FManager { get { return fManager; } set { fManager = value; } }

		/// <summary>
		/// Sets the MutationModelManager.
		/// </summary>
		public MutationModelManager MMManager
		{
			// Besides storing the manager, this copies its gap probabilities into the shared
			// static field; assigning null throws here because GapProbabilities is read at once.
			set
			{
				this.mmManager = value;
				gapProbabilities = this.mmManager.GapProbabilities;
			}
		}

		/// <summary>
		/// Gets or sets the OutputDirectory.
		/// </summary>
		public DirectoryInfo OutputDirectory
		{
			get { return this.outputDirectory; }
			set { this.outputDirectory = value; }
		}

		/// <summary>
		/// Gets or sets the exceptional mutation threshold.
		/// </summary>
		private double threshold = 5.0;
		public double Threshold
		{
			get { return this.threshold; }
			set
			{
				this.threshold = value;
				OnPropertyChanged("Threshold");
			}
		}

		/// <summary>
		/// Gets the initial mutation probability.
		/// </summary>
		private double initialMutationProbability
		{
			// Not cached: each read goes through time to mmManager.DefaultTime, so mmManager must
			// be set before a run reads it.
			get { return this.time; }
		}

        private double time
        {
            get { return this.mmManager.DefaultTime; }
        }

        Stopwatch globalTimer = new Stopwatch();

		/// <summary>
		/// Gets or sets the number of threads to run.
		/// </summary>
		public int NThreads
		{
			get { return this.nThreads; }
			set
			{
                // Asking for more threads than processors prompts the user; answering No returns
                // early, keeping the old value and raising no change notification.
                if (value > System.Environment.ProcessorCount)
                {
                    if (MessageBox.Show("You have requested more threads than this machine has processors. Do you want to proceed?", "caption", MessageBoxButton.YesNo) == MessageBoxResult.No)
                        return;
                }
				this.nThreads = value;
                OnPropertyChanged("NThreads");
			}
		}

		/// <summary>
		/// Gets or sets the maximum number of candidate hypotheses to reconstruct and evaluate.
		/// </summary>
		private int maxCount = 1000;
		public int MaxCount
		{
			get { return this.maxCount; }
			set
			{
				this.maxCount = value;
				OnPropertyChanged("MaxCount");
			}
		}


		/// <summary>
		/// Gets or sets whether or not complement sequences should also be analyzed.
		/// </summary>
		public bool Complement
		{
			get { return this.complement; }
			set
			{
				// Change notification fires only when the value actually changes.
				if (this.complement != value)
				{
					this.complement = value;
					OnPropertyChanged("Complement");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether or the optimal polymer alignment that generated the
		/// recombination hypothesis summary will be saved.
		/// </summary>
		private bool writeAlignment = true;
		public bool WriteAlignment
		{
			get { return this.writeAlignment; }
			set
			{
				if (this.writeAlignment != value)
				{
					this.writeAlignment = value;
					OnPropertyChanged("WriteAlignment");
				}
			}
		}

		/// <summary>
		/// Gets or sets the minimum query length for analysis.
		/// </summary>
		private bool SaveResult = true;
		/// <summary>
		/// Sequences shorter than this are dropped before analysis or estimation, unless the value
		/// is at most 1 and complements are off, in which case the collection is used as is.
		/// </summary>
		private int minimumLength = 300;
		public int MinimumLength
		{
			get { return this.minimumLength; }
			set
			{
				if (this.minimumLength != value)
				{
					this.minimumLength = value;
					OnPropertyChanged("MinimumLength");
				}
			}
		}
		#endregion

		#region PropertyChanged Handlers

		/// <summary>
		/// Called when there is a property change.
		/// </summary>
		/// <param name="propertyName"></param>
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
				handler(this, args);
			}
		}

		/// <summary>
		/// PropertyChanged event.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion


		/// <summary>
		/// Builds a gene segment library from libpc, then lowers minimumLength to the shortest
		/// sequence in pc so the length filter keeps every sequence. For example, with a shortest
		/// sequence of 250 and a minimum of 300 the filter uses 250. It runs the event-driven
		/// overload, awaits its completion signal and restores the old minimum length afterwards.
		/// </summary>
		public async Task<List<Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>>> Analyze(
            PolymerCollection<DegNucEnc, byte> pc,
            PolymerCollection<DegNucEnc, byte> libpc,
            string species = "Macaca mulatta",
            ChainType chain = ChainType.Heavy,
            string segmentType = "V")
		{

            GeneSegmentLibrary<DegNucEnc, byte> gsl = this.gslProvider.CreateLibrary( species, chain, segmentType, libpc, null) ;
            int minl = this.minimumLength;
            foreach (var pol in pc)
            {
                if (pol.Seq.Length < minl)
                    minl = pol.Seq.Length;
            }
            int previousMinimumLength = this.minimumLength;
            this.minimumLength = minl;

            this.SaveResult = true;
            // The completion source must exist before the run starts, because AllWorkCompleted
            // resolves it when the workers finish.
            VdjAnalysisCompleted = new TaskCompletionSource<List<Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>>>();
            // Not awaited; the overload only starts the work, and completion is observed through
            // VdjAnalysisCompleted instead.
            this.Analyze(pc, gsl);
            await this.VdjAnalysisCompleted.Task;
            this.minimumLength = previousMinimumLength;
            this.SaveResult = true;
            // Returns the same aggregated list that AllWorkCompleted wrote to the output files.
            return this.manager.AggregatedResults;

		}

        /// <summary>
        /// Stays assigned after a run, so later button-started analyses also call TrySetResult on
        /// an already completed source, which has no effect.
        /// </summary>
        TaskCompletionSource<List<Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>>> VdjAnalysisCompleted; 


        /// <summary>
        /// This function analyzes polymers. 
        /// 
        /// </summary>
        /// <param name="pc"></param>
		public async void Analyze( PolymerCollection<DegNucEnc, byte> pc, GeneSegmentLibrary<DegNucEnc, byte> gsl = null)
		{
            PolymerCollection<DegNucEnc, byte> pc0 = new PolymerCollection<DegNucEnc, byte>();
            pc0.Name = pc.Name;

			// Here pc0 is simply the input collection. Otherwise only sequences at least
			// minimumLength long are kept, each replaced by its complement when Complement is on.
			if (this.MinimumLength <= 1 & !this.complement)
			{
				pc0 = pc;
			}
			else
			{
				foreach (Polymer<DegNucEnc, byte> po in pc)
				{
					if (po.Seq.Length >= this.minimumLength)
					{
						if (this.complement)
						{
							pc0.AddMember(po.Complement());
						}
						else
						{
							pc0.AddMember(po);
						}
					}
				}
			}

			// Ensure that we don't have too many threads for the size of the job.
			if (this.NThreads > (pc0.Count / 5))
			{

				// Caps the thread count so each thread gets about five sequences or more: 12
				// sequences allow 2 threads, and 3 sequences give 0, raised to 1 by Math.Max. This
				// goes through the NThreads setter, and the completion handler restores the
				// default afterwards.
				this.NThreads = Math.Max(pc0.Count / 5, 1);
			}


			// I need to know how many sequences there will be in each thread.
			List<List<Polymer<DegNucEnc, byte>>> lpol = new List<List<Polymer<DegNucEnc, byte>>>();
			for (int ithread = 0; ithread < this.NThreads; ithread++)
			{
				lpol.Add(new List<Polymer<DegNucEnc, byte>>());
			}
			int seq = 0;
			foreach (Polymer<DegNucEnc, byte> pol in pc0)
			{
				// Maps sequence index to a contiguous chunk; since seq is below Count the index
				// stays below NThreads. With 13 sequences and 2 threads, seq 6 gives 0.92, so
				// thread 0, and seq 7 gives 1.08, so thread 1; the chunks hold 7 and 6 sequences.
				int ithread = (int)(seq * this.NThreads / (double)pc0.Count);
				lpol[ithread].Add(pol);
				seq ++;
			}
			DateTime date = DateTime.Now;
			// The ID is "CR", then the year, the three-digit day of year and two-digit hour,
			// minute and second, so two runs started in the same second get the same ID. The
			// FileManager derives this run's output files from it.
			runID = "CR" + date.Year.ToString() + date.DayOfYear.ToString("D3") + date.Hour.ToString("D2") + date.Minute.ToString("D2") + date.Second.ToString("D2");
			this.fManager.SetOutputFiles(this.runID);

			// Collected after SetOutputFiles and after the thread cap, so the run info records
			// this run's output directory name and the capped thread count.
			RunInfo runInfo = this.collectRunInfo();
			runInfo.NSequences = pc0.Count;
			runInfo.ID = this.runID;
			runInfo.DateTime = date;
			runInfo.FileName = pc0.Name;
			this.fManager.WriteRearrangmentAnalysisRunInfo(runInfo);

            // Uses the library passed in by the awaitable overload, or else the library selected
            // for the current locus.
            vdjWorker worker = new vdjWorker(gsl ?? this.gslProvider.SelectedGeneSegmentLibrary(this.pcManager.SelectedLocus), gapProbabilities, this.initialMutationProbability, this.threshold, pc0.MaxLength, this.maxCount, this.writeAlignment);
            worker.Rescore = true;
            vdjWorker.LockObject = lockObject;

            this.manager = new ParallelWorkManager<Polymer<DegNucEnc, byte>, Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>>(lpol, worker, this.NThreads);
			// The completion handler is attached before Go starts the work.
			this.manager.AllWorkCompletedEvent += new AllWorkCompletedEventHandler<Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>>(this.AllWorkCompleted);
			this.pw = new ProgressWindow();
			// The manager's progress visual is placed in the window's canvas, which is sized to
			// match it.
			this.pw.canvas.Children.Add(this.manager.PPI);
			this.pw.canvas.Height = this.manager.PPI.Height;
			this.pw.canvas.Width = this.manager.PPI.Width;
			this.pw.Show();
            // Reset before Start so the timing covers only this run; the completion handler stops
            // the timer and reads it.
            globalTimer.Reset();
            globalTimer.Start();
			this.manager.Go();


		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="pc"></param>
		public void EstimateRecombinationModel(PolymerCollection<DegNucEnc, byte> pc)
		{
			// Prepares the run exactly as Analyze does: length and complement filter, thread cap,
			// contiguous chunking, run ID and run info. Only the worker, the result type and the
			// completion handler differ.
			PolymerCollection<DegNucEnc, byte> pc0 = new PolymerCollection<DegNucEnc, byte>();
			pc0.Name = pc.Name;
			if (this.MinimumLength <= 1 & !this.complement)
			{
				pc0 = pc;
			}
			else
			{
				foreach (Polymer<DegNucEnc, byte> po in pc)
				{
					if (po.Seq.Length >= this.minimumLength)
					{
						if (this.complement)
						{
							pc0.AddMember(po.Complement());
						}
						else
						{
							pc0.AddMember(po);
						}
					}
				}
			}

			// Ensure that we don't have too many threads for the size of the job.
			if (this.NThreads > (pc0.Count / 5))
			{

				this.NThreads = Math.Max(pc0.Count / 5, 1);
			}


			// I need to know how many sequences there will be in each thread.
			List<List<Polymer<DegNucEnc, byte>>> lpol = new List<List<Polymer<DegNucEnc, byte>>>();
			for (int ithread = 0; ithread < this.NThreads; ithread++)
			{
				lpol.Add(new List<Polymer<DegNucEnc, byte>>());
			}
			int seq = 0;
			foreach (Polymer<DegNucEnc, byte> pol in pc0)
			{
				int ithread = (int)(seq * this.NThreads / (double)pc0.Count);
				lpol[ithread].Add(pol);
				seq ++;
			}
			DateTime date = DateTime.Now;
			runID = "CR" + date.Year.ToString() + date.DayOfYear.ToString("D3") + date.Hour.ToString("D2") + date.Minute.ToString("D2") + date.Second.ToString("D2");
			this.fManager.SetOutputFiles(this.runID);

			RunInfo runInfo = this.collectRunInfo();
			runInfo.NSequences = pc0.Count;
			runInfo.ID = this.runID;
			runInfo.DateTime = date;
			runInfo.FileName = pc0.Name;
			this.fManager.WriteRearrangmentAnalysisRunInfo(runInfo);

			// Always scores against the library selected for the current locus; each worker
			// produces a ScoreManager2 that AllRMWorkCompleted folds into the recombination model.
			rmWorker worker = new rmWorker(this.gslProvider.SelectedGeneSegmentLibrary(this.pcManager.SelectedLocus), gapProbabilities, this.initialMutationProbability, this.threshold, pc0.MaxLength, this.maxCount, this.writeAlignment);
			worker.Rescore = true;
			this.rmManager = new ParallelWorkManager<Polymer<DegNucEnc, byte>, ScoreManager2<RecombinationParameters>>(lpol, worker, this.NThreads);
			// Completion goes to AllRMWorkCompleted instead of AllWorkCompleted, so
			// VdjAnalysisCompleted is not resolved by an estimation run.
			this.rmManager.AllWorkCompletedEvent += new AllWorkCompletedEventHandler<ScoreManager2<RecombinationParameters>>(this.AllRMWorkCompleted);
			this.pw = new ProgressWindow();
			this.pw.canvas.Children.Add(this.rmManager.PPI);
			this.pw.canvas.Height = this.rmManager.PPI.Height;
			this.pw.canvas.Width = this.rmManager.PPI.Width;
			this.pw.Show();
			globalTimer.Reset();
			globalTimer.Start();
			this.rmManager.Go();


		}


	    #region ButtonEventHandlers
	    /// <summary>
	    /// Refuses to run without an active collection for the selected locus; without a library
	    /// argument, the worker uses the selected gene segment library.
	    /// </summary>
	    private void analyzeButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.pcManager.ActiveCollection(this.pcManager.SelectedLocus) == null)
            {
                MessageBox.Show("Please load sequence collection first.");
                return;
            }
            this.Analyze(this.pcManager.ActiveCollection(this.pcManager.SelectedLocus));
        }

		private void estimateRMButton_Click(object sender, RoutedEventArgs e)
		{
			if (this.pcManager.ActiveCollection(this.pcManager.SelectedLocus) == null)
			{
				MessageBox.Show("Please load sequence collection first.");
				return;
			}			
			this.EstimateRecombinationModel(this.pcManager.ActiveCollection(this.pcManager.SelectedLocus));
		}
		#endregion

		#region Worker Event Handlers
		/// <summary>
		/// Writes four outputs from the manager's aggregated results: a summary table with a header
		/// and one line per result, a mutation list, an exception file only when exceptions were
		/// collected, and a FASTA file of the alignments. It then records timing, tears down the
		/// run and resolves the awaitable Analyze.
		/// </summary>
		private void AllWorkCompleted( object sender, WorkCompletedEventArgs<Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>>> e)
        {
            globalTimer.Stop();
			using (System.IO.StreamWriter sw = new System.IO.StreamWriter(this.fManager.SummaryFilename))
			{
                sw.WriteLine(RecombinationAnalysisSummarizer.SummaryHeader());
                foreach (Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>> t in this.manager.AggregatedResults)
                {
                    sw.WriteLine(t.Item1.ToString());
                }
			}



			using (System.IO.StreamWriter sw = new System.IO.StreamWriter(this.fManager.MutationFilename))
			{
				sw.WriteLine( VRGMutationList.Header);
				foreach (var t in this.manager.AggregatedResults)
				{
					sw.Write(VRGMutationList.ToString(t.Item1.Mutations,t.Item1.QueryName,'\t'));
				}
			}

            if (this.manager.AggregatedExceptions.Count > 0)
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(this.fManager.ExceptionFilename))
                {
                    foreach (string aggex in this.manager.AggregatedExceptions)
                    {
                        sw.WriteLine(aggex);
                    }
                }
            }


            if (this.manager.AggregatedResults.Count > 0)
            {
                // The FASTA file has a fixed name in the output directory, so each run overwrites
                // it; entries with no result or no alignment are skipped.
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(this.fManager.OutputDirectory.FullName +"\\SimpleMarkedUAs.fasta"))
                {
                    foreach (Tuple<RecombinationAnalysisSummary, PolymerAlignment<LetterEnc, char>> t in this.manager.AggregatedResults)
                    {
                        if (t != null && t.Item2 != null)
                        {
                            sw.Write(t.Item2.ToString(CalriVan.SequenceFileFormat.FASTA));
                        }
                    }
                }
            }


			// Converts elapsed milliseconds to seconds, for example 12345 ms becomes 12.345.
			var runtime = this.globalTimer.ElapsedMilliseconds / 1000.0;
			
			this.fManager.WriteTiming(this.runID, runtime);

			this.pw.closeWindow();

			// Done only after every file and the timing have been written, since those calls use
			// the run's output locations.
			this.fManager.ResetOutputDirectory("");

			// Restores the default thread count, which the job may have lowered to fit a small
			// collection.
			resetThreadNumber();

            MainWindow.WriteTextToTextBox("Analysis Complete. Total time = " + runtime.ToString() + " seconds.\n");

            // TrySetResult is used instead of SetResult so a source already completed by an
            // earlier run does not throw.
            if (VdjAnalysisCompleted != null)
                VdjAnalysisCompleted.TrySetResult(this.manager.AggregatedResults);

		}

		/// <summary>
		/// Folds each worker's ScoreManager2 from the event arguments into the selected
		/// recombination model, then writes the updated model and one file per factor. It then
		/// writes the factors again for the model marginalized over alleles.
		/// </summary>
		private void AllRMWorkCompleted(object sender, WorkCompletedEventArgs<ScoreManager2<RecombinationParameters>> e)
		{
            this.globalTimer.Stop();
			foreach (ScoreManager2<RecombinationParameters> scoreManager in e.Results)
			{
				RecombinationModel.UpdateRecombinationModel(scoreManager, this.rmProvider.SelectedRecombinationModel(this.pcManager.SelectedLocus));
			}
			this.fManager.WriteText("posteriorRecombinationModel.txt", RecombinationModel.Write(this.rmProvider.SelectedRecombinationModel(this.pcManager.SelectedLocus)), true);
			string[] text = RecombinationModel.WriteFactors(this.rmProvider.SelectedRecombinationModel(this.pcManager.SelectedLocus));
			for (int i = 0; i < text.Length; i++)
			{
				this.fManager.WriteText("Factor" + i + ".txt", text[i], true);
			}
			RecombinationModel recombinationModel = RecombinationModel.MarginalizeOverAlleles(this.rmProvider.SelectedRecombinationModel(this.pcManager.SelectedLocus));
			// The marginalized model is factorized before its factors are written as the
			// MarginalFactor files.
			RecombinationModel.Factorize(recombinationModel);
			text = RecombinationModel.WriteFactors(recombinationModel);
			for (int i = 0; i < text.Length; i++)
			{
				this.fManager.WriteText("MarginalFactor" + i + ".txt", text[i], true);
			}
			
            var runtime = this.globalTimer.ElapsedMilliseconds / 1000.0;
			
            this.fManager.WriteTiming(this.runID, runtime);

			this.pw.closeWindow();

			this.fManager.ResetOutputDirectory("");

			resetThreadNumber();

            MainWindow.WriteTextToTextBox("Analysis Complete. Total time = " + runtime.ToString() + " seconds.\n");
		}
		#endregion
		/// <summary>
		/// Reads fManager.OutputDirectory and the selected gene segment library, so both must be
		/// set when a run starts.
		/// </summary>
		private RunInfo collectRunInfo()
		{
			return new RunInfo()
			{
                Chain = this.pcManager.SelectedLocus,
				Complement = this.Complement,
				MinLength = this.MinimumLength,
				Species = this.gslProvider.SelectedSpecies,
				ExcThreshold = this.threshold,
				MaxCount = this.maxCount,
				GapProbabilities = gapProbabilities,
				NThreads = this.nThreads,
				OutputDirectory = this.fManager.OutputDirectory.Name,
				ProbMutation = this.initialMutationProbability,
				CloanalystBuildNumber = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                GeneSegmentLibraryVersion = this.gslProvider.SelectedGeneSegmentLibrary(this.pcManager.SelectedLocus).Name
			};
		}
		/// <summary>
		/// Builds one polymer per parameter entry, named by the key plus "-UA", whose sequence is
		/// the recombinator's sequence for those parameters converted to DegNuc encoding. The
		/// library and recombination model used are those selected for the given chain type.
		/// </summary>
		public static PolymerCollection<DegNucEnc, byte> MakeSimpleUAs(
			GeneSegmentLibraryProvider gslProvider,
			RecombinationModelProvider rmProvider,
			Dictionary<string, RecombinationParameters> pars,
			ChainType chainType)
		{
			Recombinator<DegNucEnc, byte, DegNucEnc, byte> rec =
				new Recombinator<DegNucEnc, byte, DegNucEnc, byte>(
					gslProvider.SelectedGeneSegmentLibrary(chainType),
					rmProvider.SelectedRecombinationModel(chainType));
            PolymerCollection<DegNucEnc, byte> polc = new PolymerCollection<DegNucEnc, byte>();
            foreach (KeyValuePair<string, RecombinationParameters> kvp in pars)
                polc.AddMember( new Polymer<DegNucEnc, byte>(kvp.Key + "-UA", CalriVan.TypeConverter.ToDegNucs(rec.MakePMFSequence(kvp.Value), false), null, -33));
            return polc;

		}
	}
}
