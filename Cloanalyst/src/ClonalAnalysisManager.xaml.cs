/*
 * Hosts a WPF control that infers an unmutated common ancestor (UCA) for a loaded clonal
 * collection, and supplies static routines that score replacement (R) and silent (S) mutations by
 * CDR and FR region. The providers and the file manager are assigned through properties before
 * use. The UCA button reads the active collection, optionally aligns it, builds a tree rooted at a
 * consensus, runs founder inference with the selected locus's gene segment library, and writes the
 * tree and alignment. The expected-mutation routines weigh every single-base change in each inner
 * codon; AnalyzeMutations pairs those expectations with observed counts, and the writers turn both
 * into tab-delimited tables with shrunken log ratios.
 */
using ARALib;
using CalriVan;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TBKMath;

namespace Cloanalyst
{
    /// <summary>
    /// Interaction logic for ClonalAnalysisManager.xaml
    /// </summary>
    public partial class ClonalAnalysisManager : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        RecombinationModelProvider rmProvider = null; // recombination model provider
        GeneSegmentLibraryProvider gslProvider = null; // library provider object
        PolymerCollectionManager pcManager = null;   // polymer collection manager
        /// <summary>
        /// The UCA handler and all table writers send output through this manager. The writers
        /// dereference it unconditionally, so it must be assigned before any of them run.
        /// </summary>
        FileManager fManager = null;
        MutationModelManager mmManager = null;
        /// <summary>
        /// Status lines from UCA runs are appended here and never cleared in this class. The whole
        /// accumulated text is sent to the main window's text box after each run.
        /// </summary>
        public string Message = null;   // status message

        public RecombinationModelProvider RMProvider
        {
            get { return rmProvider; }
            set { rmProvider = value; }
        }

        public GeneSegmentLibraryProvider GSLProvider
        {
            get { return gslProvider; }
            set { gslProvider = value; }
        }

        public PolymerCollectionManager PCManager
        {
            get { return pcManager; }
            set { pcManager = value; }
        }

        public FileManager FManager
        {
            get { return fManager; }
            set { fManager = value; }
        }

        public MutationModelManager MMManager
        {
            set { mmManager = value; }
        }

        /// <summary>
        /// These are defaults surfaced to bindings. Each property below raises PropertyChanged only
        /// when the new value differs from the stored one.
        /// </summary>
        private double threshold = 5.0;
        private int maxCount = 10000;
        private bool debug = false;
        private bool modal = false;

        public bool DEBUG
        {
            get { return debug; }
            set
            {
                if (debug != value)
                {
                    debug = value;
                    OnPropertyChanged("DEBUG");
                }
            }
        }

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

        public int MaxCount
        {
            get { return maxCount; }
            set
            {
                if (maxCount != value)
                {
                    maxCount = value;
                    OnPropertyChanged("MaxCount");
                }
            }
        }
        public bool Modal
        {
            get { return modal; }
            set
            {
                if (modal != value)
                {
                    modal = value;
                    OnPropertyChanged("Modal");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a null invocation.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public ClonalAnalysisManager()
        {
            // DataContext is set before InitializeComponent so that bindings declared in the XAML
            // resolve against this control's own properties.
            DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// Collapses the seven regions into the "FR" and "CDR" keys used by MutationAnalysis.Data
        /// and the expected-count dictionaries. Invalid keeps its own "Invalid" group, which is why
        /// the expected dictionaries carry an "Invalid" entry.
        /// </summary>
        public static Dictionary<VRGRegion, string> RegionGroups = new Dictionary<VRGRegion, string>
        {
            {VRGRegion.FR1, "FR"},
            {VRGRegion.FR2, "FR"},
            {VRGRegion.FR3, "FR"},
            {VRGRegion.FR4, "FR"},
            {VRGRegion.CDR1, "CDR"},
            {VRGRegion.CDR2, "CDR"},
            {VRGRegion.CDR3, "CDR"},
            {VRGRegion.Invalid, "Invalid"}
        };

        /// <summary>
        /// Maps each character of a region-marker track to a region. Digits are frameworks and A–C
        /// are CDR1–CDR3, while V, D, J and N all count as CDR3. Any character not listed makes the
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public static Dictionary<char, VRGRegion> RegionDecoder = new Dictionary<char, VRGRegion>
        {
            {'1', VRGRegion.FR1},
            {'2', VRGRegion.FR2},
            {'3', VRGRegion.FR3},
            {'4', VRGRegion.FR4},
            {'A', VRGRegion.CDR1},
            {'B', VRGRegion.CDR2},
            {'C', VRGRegion.CDR3},
            {'V', VRGRegion.CDR3},
            {'D', VRGRegion.CDR3},
            {'J', VRGRegion.CDR3},
            {'N', VRGRegion.CDR3},
            {' ', VRGRegion.Invalid}
        };
        /// <summary>
        /// Only ids present in both dictionaries get a result; ids missing from expected are
        /// dropped. Observed mutations increment the O cell of their region group and R/S class.
        /// Normalize runs once per id, after all O counts and E values are in place.
        /// </summary>
        public static Dictionary<string, MutationAnalysis> AnalyzeMutations(Dictionary<string, Tuple<VRGMutationList, double[]>> mutations, Dictionary<string,Dictionary<string, double[]>> expected)
        {
            Dictionary<string, MutationAnalysis> list = new Dictionary<string, MutationAnalysis>();
            foreach (string id in mutations.Keys)
            {
                if (expected.ContainsKey(id))
                {
                    list.Add(id, new MutationAnalysis());
                    foreach (VRGMutation mut in mutations[id].Item1.Mutations)
                    {
                        string[] toks = mut.Detail.Split('\t');
                        // Mutation details with fewer than five tab-separated fields are not
                        // counted at all.
                        if (toks.Length >= 5)
                        {
                            // Fields 3 and 4 are compared as plain strings. Equal values make the
                            // mutation silent and any difference makes it a replacement.
                            string S_R = toks[4] == toks[3] ? "S" : "R";
                            string cdr_fr = RegionGroups[mut.Region];
                            list[id].Data[cdr_fr][S_R]["O"]++;
                        }
                    }
                    list[id].Data["CDR"]["R"]["E"] = expected[id]["CDR"][0];
                    list[id].Data["CDR"]["S"]["E"] = expected[id]["CDR"][1];
                    list[id].Data["FR"]["R"]["E"] = expected[id]["FR"][0];
                    list[id].Data["FR"]["S"]["E"] = expected[id]["FR"][1];
                    list[id].Normalize();
                }
            }
            return list;
        }
        private void GetTreeMutationTypes(Tree<Polymer<DegNucEnc, byte>> tree, Polymer<LetterEnc, char> markers)
        {
            Dictionary<string, MutationList> mutlist_dict = new Dictionary<string, MutationList>();
        }

        /// <summary>
        /// The boundaries are tested in ascending order, so they are taken to be non-decreasing.
        /// For example, with CDR1Start 78 and FR2Start 114, position 100 passes the first test and
        /// fails the second, giving CDR1. Positions outside the sequence give Invalid.
        /// </summary>
        private static VRGRegion getVRGRegion<U, T>(GeneSegment<U, T> vrg, int pos) where U : MonomerEncoder<T>, new()
        {
            if (pos < 0 | pos >= vrg.Seq.Length) { return VRGRegion.Invalid; }
            if (pos < vrg.CDR1Start) { return VRGRegion.FR1; }
            if (pos < vrg.FR2Start) { return VRGRegion.CDR1; }
            if (pos < vrg.CDR2Start) { return VRGRegion.FR2; }
            if (pos < vrg.FR3Start) { return VRGRegion.CDR2; }
            if (pos < vrg.CDR3Start) { return VRGRegion.FR3; }
            if (pos < vrg.FR4Start) { return VRGRegion.CDR3; }
            return VRGRegion.FR4;
        }
        /// <summary>
        /// Writes one row per uid with a nonzero TotalObs, so unmutated entries are omitted. The
        /// file name is used exactly as given, unlike the partition writer, which appends ".txt".
        /// </summary>
        private void WriteMutationAnalysisList(Dictionary<string,MutationAnalysis> ma, string filename)
        {
            StringBuilder MAoutput = new StringBuilder();
            MAoutput.AppendLine("UID\tTotal\tCDR.R.O\tCDR.R.E\tCDR.S.O\tCDR.S.E\tFR.R.O\tFR.R.E\tFR.S.O\tFR.S.E\tT0\tT1\tMean\tsCDR.R\tsFR.R\tsRatio");
            foreach (string uid in ma.Keys)
            {
                if (ma[uid].TotalObs != 0)
                {
                    MAoutput.Append(uid + "\t" + ma[uid].TotalObs);
                    foreach (string s1 in new string[] { "CDR", "FR" })
                    {
                        foreach (string s2 in new string[] { "R", "S" })
                        {
                            MAoutput.Append("\t" + ma[uid].Data[s1][s2]["O"]);
                            MAoutput.Append("\t" + ma[uid].Data[s1][s2]["E"]);
                        }
                    }
                    // T0 and T1 are followed by their arithmetic mean.
                    MAoutput.Append("\t" + ma[uid].Times[0] + "\t" + ma[uid].Times[1] +"\t" + (ma[uid].Times[0] + ma[uid].Times[1])/2.0);
                    // The observed rate is shrunk toward the expectation with a pseudo-weight of
                    // 4: (N·O + 4·E)/(4 + N)/E, where N is TotalObs. For example, N = 10, O = 0.3
                    // and E = 0.2 give 3.8/14/0.2 ≈ 1.357, and a log of about 0.305. An E of zero
                    // yields infinity or NaN in the text rather than an exception.
                    double ratio = ((double)ma[uid].TotalObs * ma[uid].Data["CDR"]["R"]["O"] + 4 * ma[uid].Data["CDR"]["R"]["E"])/(4+ma[uid].TotalObs)/ma[uid].Data["CDR"]["R"]["E"];
                    MAoutput.Append("\t" + Math.Log(ratio));
                    ratio = ((double)ma[uid].TotalObs * ma[uid].Data["FR"]["R"]["O"] + 4 * ma[uid].Data["FR"]["R"]["E"]) / (4 + ma[uid].TotalObs) / ma[uid].Data["FR"]["R"]["E"];
                    MAoutput.Append("\t" + Math.Log(ratio));
                    // The silent CDR-to-FR ratio shrinks both numerator and denominator the same
                    // way, then rescales by E(FR,S)/E(CDR,S). For example, N = 10, O_CS = 0.1,
                    // E_CS = 0.2, O_FS = 0.3 and E_FS = 0.4 give 1.8/4.6 × 2 ≈ 0.783, and a log of
                    // about −0.245.
                    ratio = ((double)ma[uid].TotalObs * ma[uid].Data["CDR"]["S"]["O"] + 4 * ma[uid].Data["CDR"]["S"]["E"])/(ma[uid].TotalObs * ma[uid].Data["FR"]["S"]["O"] + 4 * ma[uid].Data["FR"]["S"]["E"]);
                    MAoutput.Append("\t" + Math.Log(ratio * ma[uid].Data["FR"]["S"]["E"] / ma[uid].Data["CDR"]["S"]["E"]));
                    MAoutput.AppendLine();
                }
            }
            fManager.WriteText(filename, MAoutput.ToString(), true);
        }

        /// <summary>
        /// The dictionary must contain all three locus keys, or the indexer throws. Each locus goes
        /// to its own file; for example, "out" becomes "outHeavy.txt".
        /// </summary>
        private void WritePartitionMutationAnalysisComplete(Dictionary<string, Dictionary<string, Dictionary<string, MutationAnalysis>>> ma, string filename)
        {
            foreach (string locus in new string[] { "Heavy", "Kappa", "Lambda" })
            {
                WritePartitionMutationAnalysisList(ma[locus], filename + locus);
            }
        }
        /// <summary>
        /// Uses the same columns and ratio formulas as the single-list writer, prefixed by the
        /// clone id. Null entries and entries with zero observations are skipped.
        /// </summary>
        private void WritePartitionMutationAnalysisList(Dictionary<string, Dictionary<string, MutationAnalysis>> ma, string filename)
        {
            StringBuilder MAoutput = new StringBuilder();
            MAoutput.AppendLine("CloneID\tUID\tTotal\tCDR.R.O\tCDR.R.E\tCDR.S.O\tCDR.S.E\tFR.R.O\tFR.R.E\tFR.S.O\tFR.S.E\tT0\tT1\tMean\tsCDR.R\tsFR.R\tsRatio");
            foreach (string cloneID in ma.Keys)
            {
                foreach (string uid in ma[cloneID].Keys)
                {
                    if (ma[cloneID][uid] != null && ma[cloneID][uid].TotalObs != 0)
                    {
                        MAoutput.Append(cloneID + "\t" + uid + "\t" + ma[cloneID][uid].TotalObs);
                        foreach (string s1 in new string[] { "CDR", "FR" })
                        {
                            foreach (string s2 in new string[] { "R", "S" })
                            {
                                MAoutput.Append("\t" + ma[cloneID][uid].Data[s1][s2]["O"]);
                                MAoutput.Append("\t" + ma[cloneID][uid].Data[s1][s2]["E"]);
                            }
                        }
                        MAoutput.Append("\t" + ma[cloneID][uid].Times[0] + "\t" + ma[cloneID][uid].Times[1] + "\t" + (ma[cloneID][uid].Times[0] + ma[cloneID][uid].Times[1]) / 2.0);
                        double ratio = ((double)ma[cloneID][uid].TotalObs * ma[cloneID][uid].Data["CDR"]["R"]["O"] + 4 * ma[cloneID][uid].Data["CDR"]["R"]["E"]) / (4 + ma[cloneID][uid].TotalObs) / ma[cloneID][uid].Data["CDR"]["R"]["E"];
                        MAoutput.Append("\t" + Math.Log(ratio));
                        ratio = ((double)ma[cloneID][uid].TotalObs * ma[cloneID][uid].Data["FR"]["R"]["O"] + 4 * ma[cloneID][uid].Data["FR"]["R"]["E"]) / (4 + ma[cloneID][uid].TotalObs) / ma[cloneID][uid].Data["FR"]["R"]["E"];
                        MAoutput.Append("\t" + Math.Log(ratio));
                        ratio = ((double)ma[cloneID][uid].TotalObs * ma[cloneID][uid].Data["CDR"]["S"]["O"] + 4 * ma[cloneID][uid].Data["CDR"]["S"]["E"]) / (ma[cloneID][uid].TotalObs * ma[cloneID][uid].Data["FR"]["S"]["O"] + 4 * ma[cloneID][uid].Data["FR"]["S"]["E"]);
                        MAoutput.Append("\t" + Math.Log(ratio * ma[cloneID][uid].Data["FR"]["S"]["E"] / ma[cloneID][uid].Data["CDR"]["S"]["E"]));
                        MAoutput.AppendLine();
                    }
                }
            }
            fManager.WriteText(filename + ".txt", MAoutput.ToString(), true);
        }

        private void analyzePartitionButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void computeUCAButton_Click(object sender, RoutedEventArgs e)
        {
            // Without an active collection for the selected locus, the handler stops here and
            // nothing is written.
            if (pcManager.ActiveCollection(pcManager.SelectedLocus) == null)
            {
                System.Windows.MessageBox.Show("Please load sequence collection first.");
                return;
            }
            string tree = null;
            UAData[] UA_results = new UAData[2];

            PolymerAlignment<DegNucEnc, byte> aln = null;
            // Clonal analysis I.  Compute UCA
            //If the UCA was not pre-computed...
            if (!pcManager.PairedSelected)
            {
                //Align the sequences to one another.
                if (alignSequencesBox.IsChecked.Value)
                {
                    // When the box is checked, ClustalW realigns the active collection.
                    aln = ClustalWrapper.RunClustalW(pcManager.ActiveCollection(pcManager.SelectedLocus));

                }
                else
                {
                    // Unchecked, the sequences are used column for column as they stand.
                    aln =new PolymerAlignment<DegNucEnc, byte>(pcManager.ActiveCollection(pcManager.SelectedLocus), null);
                    // A blank reference spanning every column, as ClustalWrapper sets after its alignment.
                    aln.SetReference(new Polymer<PMFEnc, double[]>("Reference", new double[aln.Length][], (string)null, -33), PolymerAlignment.MakeIdentityMap(aln.Length));
                }

                // An additive consensus over the alignment, built with a Kimura-model PMF kernel,
                // serves as the starting ancestor.
                Polymer<PMFEnc, double[]> consensus = new AlignmentAnalyst<DegNucEnc, byte>(new DegNucPMFKernel(0.001, 0.1, new KimuraEvolutionModel(0.2, new double[] { 2.0 }))).GetAdditiveConsensus(aln);
                // The UID "UCA" is also the label the tree is rerooted on below, so the two must
                // match.
                consensus.UID = "UCA";
                aln.SetReference(consensus, PolymerAlignment.MakeIdentityMap(aln.Length));
                //Compute a tree rooted at the consensus UCA.
                string alignedSequenceString = aln.ToString(SequenceFileFormat.FASTA);

                TreeOptions options = new TreeOptions();
                GeneTree gt = new GeneTree(alignedSequenceString, options);

                tree = gt.NewickTree;
                
                // Rerooting happens on a parsed tree, which is then converted back into a Newick
                // string for the founder inference and the output file.
                tree = Tree<string>.Reroot(new Tree<string>(tree, null), "UCA").GetDescriptor();
                DegNucKernel kernel = new DegNucKernel(0.001, 0.1, new KimuraEvolutionModel(0.2, new double[] { 2.0 }));

                LikelihoodDegNucKernel Lkernel = new LikelihoodDegNucKernel(0.001, 0.1, 0.2);
                // create founderInferrer (with the selected locus's gene segment library), 
                FounderInferrer founderInferrer = new FounderInferrer(gslProvider.SelectedGeneSegmentLibrary(pcManager.SelectedLocus), kernel, Lkernel,  null);
                // Only the first result slot is filled. Its MDL is reported, and its pair is used
                // below for the output alignment.
                UA_results[0] = founderInferrer.ComputeUCA(tree, aln, -1.0);
                // and compute the UA.
                Message += "UCA computation complete.\n";
                Message += "MDL = " + UA_results[0].MDL+"\n";
            }
            else
            {
                // Paired chains have no UCA inference here, so there is no tree or alignment to write.
                System.Windows.MessageBox.Show("Please select a single locus to compute the UCA.");
                // This returns before the output directory is changed, so the paired path writes
                // nothing.
                return;
            }
            // Write the modified tree
            fManager.OutputDirectory = fManager.PCInputDirectory;
            // The output directory is pointed at the input directory so the Newick tree and
            // alignment land beside the input. ResetOutputDirectory at the end restores it.
            fManager.WriteText("Clonogram.nwk", tree, true);
            // The consensus reference is replaced by the inferred UCA polymer and its map. The
            // written FASTA therefore carries the inferred ancestor, not the consensus.
            aln.SetReference(UA_results[0].Pair.Polymer1, UA_results[0].Pair.Map[1]);
            fManager.WriteText("OutputAlignmentWithUCA.fasta", aln.ToString(SequenceFileFormat.FASTA), true);
            MainWindow.WriteTextToTextBox(Message);
            fManager.ResetOutputDirectory("");
        }
        private void computeUAsButton_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// A bare-bones method that computes R/S-by-region degeneracy for a sequence collection
        /// made of consecutive entries: a sequence, its aligned counterpart and its region markers.
        /// The results are returned as a tab-delimited text with the expected weights of
        /// synonymous and non-synonymous mutations for each sequence, by region and by CDR/FR.
        /// </summary>
        public static string ComputeExpectedMutations(PolymerCollection<LetterEnc, char> pc, GeneReplicator replicator)
        {
            DegNucEnc enc = new DegNucEnc();
            // Compute expected cdr/fr counts
            Dictionary<string, double[]> region_mutprobs = new Dictionary<string, double[]>();
            region_mutprobs.Add("CDR", new double[] { 0.0, 0.0 });
            region_mutprobs.Add("FR", new double[] { 0.0, 0.0 });
            region_mutprobs.Add("Invalid", new double[] { 0.0, 0.0 });
            Dictionary<VRGRegion, double[]> reg_mutprobs = new Dictionary<VRGRegion, double[]>
            {
                {VRGRegion.FR1, new double[] {0.0, 0.0}},
                {VRGRegion.FR2, new double[] {0.0, 0.0}},
                {VRGRegion.FR3, new double[] {0.0, 0.0}},
                {VRGRegion.FR4, new double[] {0.0, 0.0}},
                {VRGRegion.CDR1, new double[] {0.0, 0.0}},
                {VRGRegion.CDR2, new double[] {0.0, 0.0}},
                {VRGRegion.CDR3, new double[] {0.0, 0.0}},
                {VRGRegion.Invalid, new double[] {0.0, 0.0}}
            };

            VRGRegion lastRegion = VRGRegion.Invalid;
            Array subTypes = Enum.GetValues(typeof(SubstitutionType));
            StringBuilder RegionValuesStr = new StringBuilder();            
            RegionValuesStr.Append("VRG.UID\t");
            // The header and each data row enumerate the same dictionary. Its keys are only
            // reassigned, never added or removed, so columns and values line up.
            foreach (KeyValuePair<VRGRegion, double[]> kvp in reg_mutprobs)
            {
                RegionValuesStr.Append(kvp.Key + ".S\t"+ kvp.Key + ".R\t");
            }
            RegionValuesStr.AppendLine("CDR.S\tCDR.R\tFR.S\tFR.R");


            List<string> uids = pc.GetUIDs();
            int increment = 3;
            // Entries are read in triplets: a sequence, then an aligned entry and a marker entry
            // whose UIDs start with the first entry's UID followed by '|'. For example, "S1",
            // "S1|a", "S1|m" is processed and the loop advances by 3. A mismatch at the second or
            // third entry advances by 1 or 2 without output. The Count − 2 bound keeps u + 2 in
            // range.
            for (int u = 0; u < uids.Count - 2; u += increment)
            {
                if (uids[u] != uids[u + 1].Split(new char[] { '|' })[0]) { increment = 1; }
                else if (uids[u] != uids[u + 2].Split(new char[] { '|' })[0]) { increment = 2; }
                else
                {
                    increment = 3;
                    RegionValuesStr.Append(uids[u]+"\t");
                    // Set expected mutation probabilities to zero.
                    foreach (string rk1 in region_mutprobs.Keys.ToArray())
                    {
                        region_mutprobs[rk1] = new double[] { 0.0, 0.0 };
                    }
                    foreach (VRGRegion rk2 in reg_mutprobs.Keys.ToArray())
                    {
                        reg_mutprobs[rk2] = new double[] { 0.0, 0.0 };
                    }
                    StringBuilder currentCodon = new StringBuilder();
                    StringBuilder testCodon = new StringBuilder();
                    
                    List<char> symbols = new List<char>();                        
                    List<char> markers = new List<char>();
                    // Iterates over the first entry's length but reads the aligned and marker
                    // entries, which must be at least that long. Columns where the aligned entry
                    // has a space or gap are dropped, so symbols and markers stay the same length.
                    for (int i = 0; i < pc[uids[u]].Seq.Length; i++)
                    {
                        if (pc[uids[u + 1]].Seq[i] != ' ' & pc[uids[u + 1]].Seq[i] != '-')
                        {
                            symbols.Add(pc[uids[u + 1]].Seq[i]);
                            markers.Add(pc[uids[u + 2]].Seq[i]);
                        }
                    }
                    // Codons start at index 3 and continue while j < Count − 5. This keeps every
                    // five-base window inside the sequence: the lowest index read is 1 and the
                    // highest is j + 4. For example, with 20 symbols the codons start at 3, 6, 9
                    // and 12.
                    for (int j = 3; j < symbols.Count - 5; j += 3)
                    {
                        // Get the next codon
                        lastRegion = RegionDecoder[markers[j]];
                        currentCodon.Clear();
                        for (int k = 0; k < 3; k++)
                        {
                            currentCodon.Append(symbols[j + k]);
                        }

                        // Translate it
                        string currentAA = Translator.Translate(currentCodon.ToString());

                        // Create a codon guess
                        testCodon = new StringBuilder(currentCodon.ToString());

                        // Iterate over all positions.
                        for (int l = 0; l < 3; l++)
                        {
                            // Get the motif

                            StringBuilder m = new StringBuilder();
                            // This builds a five-base window centred on the codon position being
                            // mutated.
                            for (int i = -2; i <= 2; i++) { m.Append(symbols[j + l + i]); }
                            byte[] motif = replicator.Motif(enc.FromString(m.ToString()));
                            // Motif mutability is looked up once per position and shared by all
                            // substitutions at that position.
                            double motifMut = GeneReplicator.MotifMutabilities[motif];

                            // Iterate over all substitutions
                            foreach (SubstitutionType st in subTypes)
                            {
                                char origNuc = symbols[j + l];
                                byte origByte = enc.FromChar(symbols[j + l]);
                                byte mutatedByte = GeneReplicator.Mutate(origByte, st);
                                double substProb = GeneReplicator.SpectrumDistribution[motif][st];
                                testCodon[l] = enc.ToChar(mutatedByte);

                                string testAA = Translator.Translate(testCodon.ToString());
                                if (currentAA == testAA) // synonymous
                                {
                                    region_mutprobs[RegionGroups[lastRegion]][0] += (motifMut * substProb);
                                    reg_mutprobs[lastRegion][0] += (motifMut * substProb);
                                }
                                else
                                {
                                    region_mutprobs[RegionGroups[lastRegion]][1] += (motifMut * substProb);
                                    reg_mutprobs[lastRegion][1] += (motifMut * substProb);
                                }
                                // The original base is restored so the next substitution starts
                                // from the unmodified codon.
                                testCodon[l] = origNuc;
                            }
                        }
                    }
                    // Appends the per-region S and R pairs, followed by the CDR and FR totals, as
                    // the row for this triplet.
                    foreach (KeyValuePair<VRGRegion, double[]> rk in reg_mutprobs)
                    {
                        RegionValuesStr.Append(rk.Value[0]+"\t" + rk.Value[1]+"\t");
                    }
                    RegionValuesStr.AppendLine(region_mutprobs["CDR"][0] + "\t" + region_mutprobs["CDR"][1] + "\t" + region_mutprobs["FR"][0] + "\t" + region_mutprobs["FR"][1]);
                }
            }
            return RegionValuesStr.ToString();
        }
        /// <summary>
        /// Computes the same expected weights per gene segment, taking regions from the segment's
        /// stored boundaries instead of a marker track. Results are keyed by UID; a duplicate UID
        /// makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, Dictionary<string, double[]>> ComputeExpectedMutations(List<GeneSegment<DegNucEnc, byte>> vrgs, GeneReplicator replicator)
        {
            DegNucEnc enc = new DegNucEnc();
            // Compute expected cdr/fr counts
            Dictionary<string, Dictionary<string, double[]>> returnValues = new Dictionary<string, Dictionary<string, double[]>>();
            VRGRegion lastRegion = VRGRegion.Invalid;
            Array subTypes = Enum.GetValues(typeof(SubstitutionType));

            // Iterate over sequences
            foreach (GeneSegment<DegNucEnc, byte> vrg in vrgs)
            {
                // check if sequence has error bases
                if (Array.Exists<byte>(vrg.Seq, element => element == 16)) { 
                    // When any byte equals 16, every byte of 16 or above is dropped. The filtered
                    // array replaces Seq on the caller's segment object itself.
                    List<byte> tempSeq = new List<byte>();
                    foreach (byte v in vrg.Seq)
                    {
                        if (v < 16){
                            tempSeq.Add(v);
                        }
                    }
                    vrg.Seq = tempSeq.ToArray<byte>();
                }
                // Get the UID and create the dictionary for results
                returnValues.Add(vrg.UID, new Dictionary<string, double[]>());
                // Each pair holds [synonymous, non-synonymous] weight for its region group.
                returnValues[vrg.UID].Add("CDR", new double[] { 0.0, 0.0 });
                returnValues[vrg.UID].Add("FR", new double[] { 0.0, 0.0 });
                returnValues[vrg.UID].Add("Invalid", new double[] { 0.0, 0.0 });

                StringBuilder currentCodon = new StringBuilder();
                StringBuilder testCodon = new StringBuilder();
                // Uses the same start and bound as the collection overload, so every window read
                // at j + l ± 2 stays inside Seq.
                for (int j = 3; j < vrg.Seq.Length - 5; j += 3)
                {
                    // Get the next codon
                    lastRegion = getVRGRegion(vrg, j);
                    currentCodon.Clear();
                    for (int k = 0; k < 3; k++)
                    {
                        currentCodon.Append(enc.ToChar(vrg.Seq[j + k]));
                    }

                    // Translate it
                    string currentAA = Translator.Translate(currentCodon.ToString());

                    // Create a codon guess
                    testCodon = new StringBuilder(currentCodon.ToString());

                    // Iterate over all positions.
                    for (int l = 0; l < 3; l++)
                    {
                        // Get the motif
                        byte[] m = new byte[5];
                        // Encoded bytes are copied directly into the window; no character
                        // conversion is needed here.
                        for (int i = -2; i <= 2; i++) { m[i + 2] = vrg.Seq[j + l + i]; }
                        byte[] motif = replicator.Motif(m);
                        double motifMut = GeneReplicator.MotifMutabilities[motif];

                        // Iterate over all substitutions
                        foreach (SubstitutionType st in subTypes)
                        {
                            // The original character is kept to restore the test codon after each
                            // trial substitution.
                            char origNuc = enc.ToChar(vrg.Seq[j + l]);
                            byte mutatedByte = GeneReplicator.Mutate(vrg.Seq[j + l], st);
                            double substProb = GeneReplicator.SpectrumDistribution[motif][st];
                            testCodon[l] = enc.ToChar(mutatedByte);

                            string testAA = Translator.Translate(testCodon.ToString());
                            if (currentAA == testAA) // synonymous
                            {
                                returnValues[vrg.UID][RegionGroups[lastRegion]][0] += (motifMut * substProb);
                            }
                            else
                            {
                                // A changed amino acid counts as non-synonymous, in slot 1 of the
                                // region group.
                                returnValues[vrg.UID][RegionGroups[lastRegion]][1] += (motifMut *         substProb);
                            }
                            testCodon[l] = origNuc;
                        }
                    }
                }
            }
            // Each UID maps to CDR, FR and Invalid pairs of [synonymous, non-synonymous] expected
            // weight.
            return returnValues;
        }
    }
}
