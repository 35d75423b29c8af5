/*
 * Routines for nucleotide sequence collections, in three groups. Some are file-dialog steps that
 * read tab tables or FASTA files and write derived tables or FASTA files back beside their inputs.
 * Others are alignment helpers that score a query against every member of a reference set through
 * a PairwiseAligner2, setting the shared kernel's Polymer0 and Polymer1 before each
 * FillScoreMatrix and TraceBack. The rest are counting and grouping helpers over collections and
 * nested dictionaries. The static FManager is used without null checks by the dialog, reference
 * and folder routines, MMManager is needed by SynthesizeOnTree, and MutationFrequencyCDF.txt
 * written by MakeCDF is the third input that ReformatPartitionAnalysisTables reads.
 */
using ARALib;
using CalriVan;
using MathNet.Numerics.Statistics;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TBKMath;

namespace Cloanalyst
{
    /// <summary>
    /// Stateless apart from the public static managers and the lazily filled AnnotationReference
    /// cache, so every method can be called directly once the managers it reads are assigned.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Shared file manager for prompts, reference directories and text I/O; AppendSequence also
        /// reassigns its OutputDirectory, and that setting stays on the shared instance after the
        /// call.
        /// </summary>
        public static FileManager FManager;
        /// <summary>
        /// Only SynthesizeOnTree reads it, overwriting its Replicator's MutationRate for every tree
        /// branch it visits.
        /// </summary>
        public static MutationModelManager MMManager;
        /// <summary>
        /// Read only for the GeneSegmentAdder status label: when it holds at least two entries the
        /// label starts with "Counter[0]/Counter[1]", otherwise it starts with nothing.
        /// </summary>
        public static int[] Counter;

        static double evolutionTime = 0.3;

        /// <summary>
        /// Encodes toappend once, appends those same bytes to the end of every member of a prompted
        /// FASTA collection, and writes the result beside the input file. The file name is the
        /// prompt's Item2 followed by "appended.fasta", while Item1 is the text that gets parsed.
        /// </summary>
        public static void AppendSequence(string toappend = "ACTAGGGGAAAAAACTGTGATTACAATTGGGACTTCGAACACTGGGGCCGGGGCACCCCGGTCATCGTCTCATCA")
        {
            byte[] code = new DegNucEnc().FromString(toappend);
            Tuple<string,string, SequenceFileFormat> st = FManager.PromptForPolymerCollectionString("", SequenceFileFormat.FASTA);
            PolymerCollection<DegNucEnc, byte> pc = new PolymerCollection<DegNucEnc, byte>(st.Item1, SequenceFileFormat.FASTA);
            foreach (Polymer<DegNucEnc, byte> p in pc)
            {
                // Arrays cannot grow, so each sequence is copied into a list, extended and stored
                // back as a new array, with the added bytes after the original ones.
                List<byte> extended = p.Seq.ToList();
                extended.AddRange(code);
                p.Seq = extended.ToArray();
            }
            // Points output at the input folder so WritePolymerCollection writes next to the
            // source file.
            FManager.OutputDirectory = FManager.PCInputDirectory;
            FManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTA), st.Item2 + "appended.fasta");
        }

        
        #region Cloanalyst funtions
        /// <summary>
        /// MDL cutoff applied by ClassifyMismatches through purgeRecombinationSummary; summaries
        /// with an MDL below -300 or NaN are dropped before counting.
        /// </summary>
        static double purgeThreshold = -300.0;

        /// <summary>
        /// Pools mutation values from six per-visit tables into one empirical CDF and writes
        /// "value&lt;TAB&gt;CDF" lines, one per distinct value in ascending order, to
        /// MutationFrequencyCDF.txt in the first chosen file's folder. Only rows whose label
        /// contains "Heavy" contribute. Cancelling any of the six dialogs returns without writing
        /// anything.
        /// </summary>
        public static void MakeCDF()
        {
           OpenFileDialog dialog = new OpenFileDialog();
            string parentdir = Directory.GetCurrentDirectory();
            List<double> frequencies = new List<double>();
            // Visit indices 0..5 give the dialog labels S1C through S6C.
            for (int visit = 0; visit < 6; visit++)
            {
                string sample = "S" + (visit + 1) + "C";
                dialog.Title = "Open " + sample + " MutationsByCloneAndVisit.txt";
                dialog.Filter = "text files|*.txt|all files|*.*";
                if (!dialog.ShowDialog().Value)
                    return;
                // Only the first file fixes the output folder; the other five may come from
                // anywhere.
                if (visit == 0)
                    parentdir = Directory.GetParent(dialog.FileName).FullName;
                Table mutfreq = new Table(dialog.FileName);
                // Column 0 is the row label and the last two columns are left out; a 9-column
                // table contributes columns 1 through 7.
                int ncolumnstoread = mutfreq.NColumns - 2;
                // Row 0 is treated as the header.
                for (int row = 1; row < mutfreq.NRows; row++)
                {
                    if (mutfreq.Data[row, 0].Contains("Heavy"))
                    {
                        for (int column = 1; column <= ncolumnstoread; column++)
                        {
                            double val;
                            // Cells that fail to parse become NaN and are then dropped, as are
                            // cells that parse to NaN, so only real numbers reach the CDF.
                            if (!double.TryParse(mutfreq.Data[row, column], out val))
                                val = double.NaN;
                            if (!double.IsNaN(val))
                                frequencies.Add(val);
                        }
                    }
                }
            }
            // The function returns the fraction of pooled values at or below its argument.
            Func<double, double> cdf = MathNet.Numerics.Statistics.Statistics.EmpiricalCDFFunc(frequencies);
            // Sorting puts equal values next to each other, so the check below writes each
            // distinct value once; pooled values 0.02, 0.02, 0.05 produce two lines, 0.02 with 2/3
            // and 0.05 with 1.
            frequencies.Sort();
            using (StreamWriter file = File.CreateText(parentdir + "\\MutationFrequencyCDF.txt"))
            {
                // Starting at -1 makes the first value print unless it is itself -1.
                double previous = -1;
                foreach (double freq in frequencies)
                    if (freq != previous)
                    {
                        file.WriteLine(freq + "\t" + cdf(freq));
                        previous = freq;
                    }
            }
        }

        /// <summary>
        /// Loads a chosen FASTA file and removes every member that has at least one position whose
        /// DegNucEnc.Degeneracy is not 1. It writes the survivors to "&lt;name&gt;-purified.fasta"
        /// in the same folder and reports how many remain to MainWindow.MTextBox. Cancelling the
        /// dialog returns without output.
        /// </summary>
        public static void PurifySequenceCollection()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Open FASTA file containing sequences to purify.";
            dialog.Filter = "FASTA files|*.fasta|all files|*.*";
            if (!dialog.ShowDialog().Value)
                return;
            string parentdir = Path.GetDirectoryName(dialog.FileName);
            string filecontents = File.ReadAllText(dialog.FileName);
            PolymerCollection<DegNucEnc, byte> sequences = new PolymerCollection<DegNucEnc, byte>(filecontents, SequenceFileFormat.FASTA);
            // The collection name drives the output file name, so it is taken from the input file
            // name without its extension.
            sequences.Name = Path.GetFileNameWithoutExtension(dialog.FileName);
            int populationbefore = sequences.Count;
            foreach (string name in sequences.GetUIDs())
                foreach (byte nucleotide in sequences[name].Seq)
                    if (DegNucEnc.Degeneracy[nucleotide] != 1)
                        sequences.RemoveMember(name);
            int populationafter = sequences.Count;
            File.WriteAllText(parentdir + "\\" + sequences.Name + "-purified.fasta", sequences.ToString(SequenceFileFormat.FASTA));
            MainWindow.MTextBox.AppendText("Purification complete.\n");
            MainWindow.MTextBox.AppendText(string.Format("{0} of {1} sequences remain.\n", populationafter, populationbefore));
            MainWindow.MTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Applies the same degeneracy test as PurifySequenceCollection but only reports: each UID
        /// maps to true when every byte has degeneracy 1. An empty sequence therefore maps to true,
        /// and nothing is removed.
        /// </summary>
        public static Dictionary<string, bool> AssessPurities(PolymerCollection<DegNucEnc, byte> pc)
        {
            Dictionary<string, bool> result = new Dictionary<string, bool>();
            foreach (string name in pc.GetUIDs())
            {
                bool clean = true;
                foreach (byte nucleotide in pc[name].Seq)
                    if (DegNucEnc.Degeneracy[nucleotide] != 1)
                        clean = false;
                result.Add(name, clean);
            }
            return result;
        }

        /// <summary>
        /// Takes three dialogs in order: the counts table, the mutation table, then the CDF file
        /// written by MakeCDF; cancelling any of them returns without output. It turns each Heavy
        /// clone's per-visit count into a share of that visit's total over all Heavy clones and
        /// ranks clones by their peak share. It writes ClonalDynamicsTable.txt with one line per
        /// clone and nonzero visit, giving the share, its square root, the clone's mutation value
        /// and that value's CDF.
        /// </summary>
        public static void ReformatPartitionAnalysisTables()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Open CountsByCloneAndVisit.txt";
            dialog.Filter = "text files|*.txt|all files|*.*";
            if (!dialog.ShowDialog().Value)
                return;
            DirectoryInfo parentdir = Directory.GetParent(dialog.FileName);
            Dictionary<string, Dictionary<int, int>> clonecounts = new Dictionary<string, Dictionary<int, int>>();
            Table ccvt = new Table(dialog.FileName);
            // Four trailing columns are excluded, and the same count is reused for the mutation
            // table, so both tables must carry their visit columns at the same positions 1..N.
            int ncolumnstoread = ccvt.NColumns - 4;
            for (int row = 1; row < ccvt.NRows; row++)
            {
                if (ccvt.Data[row, 0].Contains("Heavy"))
                {
                    // Rows repeating a label share one inner dictionary, so a repeated label
                    // throws on Add when its visit columns come around again.
                    if (!clonecounts.ContainsKey(ccvt.Data[row, 0]))
                        clonecounts.Add(ccvt.Data[row, 0], new Dictionary<int, int>());
                    for (int column = 1; column <= ncolumnstoread; column++)
                    {
                        // int.Parse throws on any non-integer count cell; unlike the mutation
                        // table, there is no NaN fallback here.
                        int val = int.Parse(ccvt.Data[row, column]);
                        clonecounts[ccvt.Data[row, 0]].Add(column, val);
                    }
                }
            }
            dialog.Title = "Open MutationsByCloneAndVisit.txt";
            dialog.Filter = "text files|*.txt|all files|*.*";
            if (!dialog.ShowDialog().Value)
                return;
            Dictionary<string, Dictionary<int, double>> clonemedianmuts = new Dictionary<string, Dictionary<int, double>>();
            Table mavt = new Table(dialog.FileName);
            for (int row = 1; row < mavt.NRows; row++)
            {
                if (mavt.Data[row, 0].Contains("Heavy"))
                {
                    if (!clonemedianmuts.ContainsKey(mavt.Data[row, 0]))
                        clonemedianmuts.Add(mavt.Data[row, 0], new Dictionary<int, double>());
                    for (int column = 1; column <= ncolumnstoread; column++)
                    {
                        double val;
                        // Unparseable mutation cells stay in the table as NaN, so that visit's
                        // MuFrequency column prints NaN and its CDF column gets computeCDF(NaN).
                        if (!double.TryParse(mavt.Data[row, column], out val))
                            val = double.NaN;
                        clonemedianmuts[mavt.Data[row, 0]].Add(column, val);
                    }
                }
            }
            dialog.Title = "Open MutationFrequencyCDF.txt";
            dialog.Filter = "text files|*.txt|all files|*.*";
            if (!dialog.ShowDialog().Value)
                return;
            List<double> cdflist = new List<double>();
            Table cdft = new Table(dialog.FileName);
            // Only column 0, the frequency, is read back from the CDF file, which MakeCDF writes
            // with no header row. The stored CDF values are ignored and the CDF is rebuilt from
            // the distinct frequencies.
            for (int row = 0; row < cdft.NRows; row++)
            {
                double val;
                if (!double.TryParse(cdft.Data[row, 0], out val))
                    val = double.NaN;
                cdflist.Add(val);
            }
            // Every file line counts once, so duplicates pooled by MakeCDF lose their weight; a
            // file listing 0.02 and 0.05 gives CDF(0.02) = 0.5 here, where MakeCDF had written
            // 2/3.
            Func<double, double> computeCDF = MathNet.Numerics.Statistics.Statistics.EmpiricalCDFFunc(cdflist);
            Dictionary<string, Dictionary<int, double>> percentagesbyclone = new Dictionary<string, Dictionary<int, double>>();
            // Keyed by visit column and summed over all Heavy clones; it has to be complete before
            // any share is computed, hence the separate first pass.
            Dictionary<int, double> totalsaccordingtovisit = new Dictionary<int, double>();
            foreach (KeyValuePair<string, Dictionary<int, int>> kvpi in clonecounts)
            {
                percentagesbyclone.Add(kvpi.Key, new Dictionary<int, double>());
                foreach (KeyValuePair<int, int> kvpj in kvpi.Value)
                {
                    if (!totalsaccordingtovisit.ContainsKey(kvpj.Key))
                        totalsaccordingtovisit.Add(kvpj.Key, 0);
                    totalsaccordingtovisit[kvpj.Key] += kvpj.Value;
                }
            }
            // Each count is divided by its visit's total, as int over double; clone A with 30 and
            // clone B with 10 at visit 1 give a total of 40, so A gets 0.75 and B 0.25.
            foreach (KeyValuePair<string, Dictionary<int, int>> kvpi in clonecounts)
                foreach (KeyValuePair<int, int> kvpj in kvpi.Value)
                    percentagesbyclone[kvpi.Key].Add(kvpj.Key, kvpj.Value / totalsaccordingtovisit[kvpj.Key]);
            // A clone's peak share over its visits decides its rank; a clone with no visit columns
            // keeps double.MinValue.
            Dictionary<string, double> clonemaxes = new Dictionary<string, double>();
            foreach (KeyValuePair<string, Dictionary<int, double>> kvpi in percentagesbyclone) // go down clones
            {
                double max = double.MinValue;
                foreach (KeyValuePair<int, double> kvpj in kvpi.Value) // go across visits
                    if (kvpj.Value > max)
                        max = kvpj.Value;
                clonemaxes.Add(kvpi.Key, max);
            }
            // The key order of clonemaxes after this call fixes the ranks written to the Y column:
            // the first key gets the highest rank.
            DictionarySorter<string>.SortDictionary(clonemaxes);
            using (StreamWriter file = File.CreateText(parentdir.FullName + "\\ClonalDynamicsTable.txt"))
            {
                file.WriteLine("Clone\tX\tY\tProportion\tSymbolSize\tMuFrequnecy\tColorCode");
                // Rank starts at the clone count and drops by one per clone, including clones with
                // no nonzero visit, so three clones get 3, 2 and 1.
                double clonerank = clonemaxes.Count;
                foreach (string clone in clonemaxes.Keys)
                {
                    foreach (int visit in percentagesbyclone[clone].Keys)
                    {
                        // Visits with a zero share are not written, so a clone has one line per
                        // visit where it was seen.
                        if (percentagesbyclone[clone][visit] != 0)
                        {
                            file.Write(clone);
                            file.Write("\t" + visit);
                            file.Write("\t" + clonerank);
                            file.Write("\t" + percentagesbyclone[clone][visit]);
                            // SymbolSize is the square root of the share, so 0.25 gives 0.5.
                            file.Write("\t" + Math.Sqrt(percentagesbyclone[clone][visit]));
                            // Throws KeyNotFoundException when a clone or visit from the counts
                            // table is absent from the mutation table.
                            file.Write("\t" + clonemedianmuts[clone][visit]);
                            file.WriteLine("\t" + computeCDF(clonemedianmuts[clone][visit]));
                        }
                    }
                    --clonerank;
                }
            }
        }

        /// <summary>
        /// Averages tool.Mutation over aligned, gap-free columns for every unordered pair of
        /// members whose UIDs share the text after the last 'V'. It returns a map from that text to
        /// the average. UIDs beginning with 'I' and the UID "UCA" are skipped. Fewer than two
        /// members returns null; a group with only one member ends as 0/0, which is NaN.
        /// </summary>
        public static Dictionary<string, double> ComputeIntraclonalDiversity(PolymerAlignment<DegNucEnc, byte> clone)
        {
            DegNucPair tool = new DegNucPair();
            Dictionary<string, double> cumulativemuts = new Dictionary<string, double>();
            Dictionary<string, int> comparisonpops = new Dictionary<string, int>();
            List<string> uids = clone.GetUIDs();
            if (uids.Count < 2)
                return null;
            for (int i = 0; i < clone.Count; i++)
            {
                if (uids[i][0] != 'I' && uids[i] != "UCA")
                {
                    // Split('V').Last() takes the text after the final 'V', or the whole UID when
                    // it has no 'V'.
                    string lastvisit = uids[i].Split('V').Last();
                    if (!cumulativemuts.ContainsKey(lastvisit))
                    {
                        cumulativemuts.Add(lastvisit, 0);
                        comparisonpops.Add(lastvisit, 0);
                    }
                    for (int j = i + 1; j < clone.Count; j++)
                    {
                        if (uids[j][0] != 'I' && uids[j] != "UCA")
                        {
                            string currentvisit = uids[j].Split('V').Last();
                            if (currentvisit == lastvisit)
                            {
                                // k runs over alignment columns, and Map converts a column into
                                // each member's own residue index.
                                for (int k = 0; k < clone.Length; k++)
                                {
                                    if (clone.IsGap(uids[i], k) == GapType.None && clone.IsGap(uids[j], k) == GapType.None)
                                    {
                                        cumulativemuts[lastvisit] += tool.Mutation(clone[uids[i]].Seq[clone.Map[uids[i]][k]], clone[uids[j]].Seq[clone.Map[uids[j]][k]]);
                                        comparisonpops[lastvisit]++;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The keys are copied first because every entry is reassigned, and the dictionary
            // cannot be enumerated while that happens.
            foreach (string visit in cumulativemuts.Keys.ToArray())
                cumulativemuts[visit] /= comparisonpops[visit];
            return cumulativemuts;
        }

        /// <summary>
        /// Prompts for a reference FASTA and its annotation text, starting in
        /// FManager.AnnotationReferenceDirectory, and builds a gene-segment volume from them. Each
        /// query is aligned against every reference segment and the best-scoring pair is kept. Its
        /// landmarks become 1-based query positions through Map[0], or -1 when a landmark is not in
        /// 1..Map[0].Length-1. Either cancel returns null.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> AnnotateGeneSegments(PolymerCollection<DegNucEnc, byte> queries)
        {
            List<string> keys = queries.GetUIDs();
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Open reference sequences.";
            dialog.Filter = "FASTA files|*.fasta|all files|*.*";
            dialog.InitialDirectory = FManager.AnnotationReferenceDirectory.FullName;
            if (!dialog.ShowDialog().Value)
                return null;
            string sequences = dialog.FileName;
            dialog.Title = "Open reference annotations.";
            dialog.Filter = "text files|*.txt|all files|*.*";
            if (!dialog.ShowDialog().Value)
                return null;
            string annotations = dialog.FileName;
            GeneSegmentVolume<DegNucEnc, byte> refgenes = GetAnnotationsReference(sequences, annotations);
            // The kernel and model settings match those in FindBestMatch and the other overload,
            // so scores are comparable between these routines.
            KimuraEvolutionModel kimu = new KimuraEvolutionModel(0.15, new double[] { 2 });
            double degtransitioncost = 1e-3;
            double matchprob = 0.9;
            DegNucLocKernel kern = new DegNucLocKernel(degtransitioncost, matchprob, kimu);
            PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte> aligner = new PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte>(kern);
            Dictionary<string, Dictionary<string, int>> results = new Dictionary<string, Dictionary<string, int>>();
            foreach (Polymer<DegNucEnc, byte> query in queries)
            {
                ScoreKeeper<VRGPair<DegNucEnc, byte, DegNucEnc, byte>> keeper = new ScoreKeeper<VRGPair<DegNucEnc, byte, DegNucEnc, byte>>();
                Dictionary<string, int> result = new Dictionary<string, int>();
                // One aligner built on kern is reused, so each alignment scores the pair held by
                // the kernel when FillScoreMatrix runs: the query stays fixed and the segment is
                // swapped in for each pass.
                kern.Polymer0 = query;
                foreach (GeneSegment<DegNucEnc, byte> genesegs in refgenes.GeneSegments.Values)
                {
                    kern.Polymer1 = genesegs;
                    int[] matrix = aligner.FillScoreMatrix(1.0, 1.0);
                    VRGPair<DegNucEnc, byte, DegNucEnc, byte> vrg = new VRGPair<DegNucEnc, byte, DegNucEnc, byte>(aligner.TraceBack(matrix), genesegs);
                    keeper.Add(vrg, vrg.AlignmentScore);
                }
                // Called on the winning pair before its Map[0] is read below.
                keeper.TopItem.CreateInverseMap();
                // The ?: only indexes Map[0] when the test passes; a landmark of 10 with
                // Map[0][10] = 37 stores 38, while a landmark of 0 or one past the end stores -1.
                result.Add("Cys1CodonStart", keeper.TopItem.Cys1CodonStart > 0 & keeper.TopItem.Cys1CodonStart < keeper.TopItem.Map[0].Length ? keeper.TopItem.Map[0][keeper.TopItem.Cys1CodonStart] + 1 : -1);
                result.Add("Cys2CodonStart", keeper.TopItem.Cys2CodonStart > 0 & keeper.TopItem.Cys2CodonStart < keeper.TopItem.Map[0].Length ? keeper.TopItem.Map[0][keeper.TopItem.Cys2CodonStart] + 1 : -1);
                result.Add("CDR1Start", keeper.TopItem.CDR1Start > 0 & keeper.TopItem.CDR1Start < keeper.TopItem.Map[0].Length ? keeper.TopItem.Map[0][keeper.TopItem.CDR1Start] + 1 : -1);
                result.Add("FR2Start", keeper.TopItem.FR2Start > 0 & keeper.TopItem.FR2Start < keeper.TopItem.Map[0].Length ? keeper.TopItem.Map[0][keeper.TopItem.FR2Start] + 1 : -1);
                result.Add("CDR2Start", keeper.TopItem.CDR2Start > 0 & keeper.TopItem.CDR2Start < keeper.TopItem.Map[0].Length ? keeper.TopItem.Map[0][keeper.TopItem.CDR2Start] + 1 : -1);
                result.Add("FR3Start", keeper.TopItem.FR3Start > 0 & keeper.TopItem.FR3Start < keeper.TopItem.Map[0].Length ? keeper.TopItem.Map[0][keeper.TopItem.FR3Start] + 1 : -1);
                result.Add("CDR3Start", keeper.TopItem.CDR3Start > 0 & keeper.TopItem.CDR3Start < keeper.TopItem.Map[0].Length ? keeper.TopItem.Map[0][keeper.TopItem.CDR3Start] + 1 : -1);
                result.Add("FR4Start", keeper.TopItem.FR4Start > 0 & keeper.TopItem.FR4Start < keeper.TopItem.Map[0].Length ? keeper.TopItem.Map[0][keeper.TopItem.FR4Start] + 1 : -1);
                results.Add(query.UID, result);
            }
            return results;
        }

        /// <summary>
        /// Cache of reference volumes keyed by the chain's first letter plus the segment type, such
        /// as "HV". The second AnnotateGeneSegments overload fills it on first use, and it is kept
        /// for the rest of the process, so later edits to the files are not reloaded.
        /// </summary>
        static Dictionary<string, GeneSegmentVolume<DegNucEnc, byte>> AnnotationReference;

        /// <summary>
        /// Same landmark mapping as the dialog overload, but the references come from the cache or
        /// from files found by naming convention, and scoring uses DegNucKernel. It throws when
        /// either reference file is missing.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> AnnotateGeneSegments(PolymerCollection<DegNucEnc, byte> queries, ChainType chain, string segmentType)
        {
            List<string> uids = queries.GetUIDs();
            if (AnnotationReference == null)
                AnnotationReference = new Dictionary<string, GeneSegmentVolume<DegNucEnc, byte>>();
            // ChainType.Heavy with "V" gives "HV", so the files read are "IGHV(Hsa)ARSeqs.fasta"
            // and "IGHV(Hsa)ARAnns.txt" directly inside the reference directory, not a subfolder.
            string specifictype = chain.ToString().Substring(0,1) + segmentType;
            if (!AnnotationReference.ContainsKey(specifictype))
            {
                string reffolder = Path.Combine(FManager.AnnotationReferenceDirectory.FullName, "IG" + specifictype);
                string reffasta = reffolder + "(Hsa)ARSeqs.fasta";
                string refanns = reffolder + "(Hsa)ARAnns.txt";
                if (!File.Exists(reffasta) || !File.Exists(refanns))
                    throw new Exception("Error finding reference files.");
                GeneSegmentVolume<DegNucEnc, byte> refgenes = GetAnnotationsReference(reffasta, refanns);
                AnnotationReference.Add(specifictype, refgenes);
            }
            GeneSegmentVolume<DegNucEnc, byte> refgene = AnnotationReference[specifictype];
            KimuraEvolutionModel kimu = new KimuraEvolutionModel(0.15, new double[] { 2 });
            double degtransitioncost = 1e-3;
            double matchprob = 0.9;
            DegNucKernel kern = new DegNucKernel(degtransitioncost, matchprob, kimu);
            PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte> aligner = new PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte>(kern);
            Dictionary<string, Dictionary<string, int>> results = new Dictionary<string, Dictionary<string, int>>();
            foreach (Polymer<DegNucEnc, byte> query in queries)
            {
                ScoreKeeper<VRGPair<DegNucEnc, byte, DegNucEnc, byte>> keeper = new ScoreKeeper<VRGPair<DegNucEnc, byte, DegNucEnc, byte>>();
                Dictionary<string, int> result = new Dictionary<string, int>();
                kern.Polymer0 = query;
                foreach (GeneSegment<DegNucEnc, byte> genesegs in refgene.GeneSegments.Values)
                {
                    kern.Polymer1 = genesegs;
                    int[] matrix = aligner.FillScoreMatrix(1.0, 1.0);
                    VRGPair<DegNucEnc, byte, DegNucEnc, byte> vrg = new VRGPair<DegNucEnc, byte, DegNucEnc, byte>(aligner.TraceBack(matrix), genesegs);
                    keeper.Add(vrg, vrg.AlignmentScore);
                }
                keeper.TopItem.ToFasta();
                VRGPair<DegNucEnc, byte, DegNucEnc, byte> topitem = keeper.TopItem;
                // Map[0] of the best pair converts its landmark indices into query positions, with
                // the same bounds test and +1 as the other overload.
                int[] map = keeper.TopItem.Map[0];
                result.Add("Cys1CodonStart", topitem.Cys1CodonStart > 0 & topitem.Cys1CodonStart < map.Length ? map[topitem.Cys1CodonStart] + 1 : -1);
                result.Add("Cys2CodonStart", topitem.Cys2CodonStart > 0 & topitem.Cys2CodonStart < map.Length ? map[topitem.Cys2CodonStart] + 1 : -1);
                result.Add("CDR1Start", topitem.CDR1Start > 0 & topitem.CDR1Start < map.Length ? map[topitem.CDR1Start] + 1 : -1);
                result.Add("FR2Start", topitem.FR2Start > 0 & topitem.FR2Start < map.Length ? map[topitem.FR2Start] + 1 : -1);
                result.Add("CDR2Start", topitem.CDR2Start > 0 & topitem.CDR2Start < map.Length ? map[topitem.CDR2Start] + 1 : -1);
                result.Add("FR3Start", topitem.FR3Start > 0 & topitem.FR3Start < map.Length ? map[topitem.FR3Start] + 1 : -1);
                result.Add("CDR3Start", topitem.CDR3Start > 0 & topitem.CDR3Start < map.Length ? map[topitem.CDR3Start] + 1 : -1);
                result.Add("FR4Start", topitem.FR4Start > 0 & topitem.FR4Start < map.Length ? map[topitem.FR4Start] + 1 : -1);
                results.Add(query.UID, result);
            }
            return results;
        }

        /// <summary>
        /// Builds the Newick tree "(A:t,B:t)Root" from the two UIDs with both branches set to time,
        /// decorates it with the pair's alignment and returns the normalized root contents; UIDs a
        /// and b with time 0.1 give "(a:0.1,b:0.1)Root".
        /// </summary>
        public static Polymer<PMFEnc, double[]> FindConsensus(PolymerPair<PMFEnc, double[], PMFEnc, double[]> pair, double time)
        {
            Tree<Polymer<PMFEnc, double[]>> tree = new Tree<Polymer<PMFEnc, double[]>>(string.Format("({0}:{2},{1}:{2})Root", pair.Polymer0.UID, pair.Polymer1.UID, time), null);
            PolymerAlignment<PMFEnc, double[]> alignment = new PolymerAlignment<PMFEnc, double[]>(pair);
            TreeDecorator<PMFEnc, double[]>.Decorate(tree, alignment);
            return PolymerAnalyst.Normalize(tree.Contents);
        }

        /// <summary>
        /// Produces a star-shaped Newick string with every leaf at distance len: {a, b} with 0.2
        /// gives "((a:0.2,b:0.2):0.2)Root;", {a} gives "(a:0.2)Root;", and an empty list gives
        /// ")Root;" because Substring drops the lone "(".
        /// </summary>
        public static string MakePalmTreeString(List<string> names, double len)
        {
            string result = "(";
            if (names.Count > 1)
                result += "(";
            foreach (string str in names)
                result += str + ":" + len + ",";
            // Removes the trailing comma after the last leaf.
            result = result.Substring(0, result.Length - 1);
            if (names.Count > 1)
                result = result + "):" + len;
            result += ")Root;";
            return result;
        }

        /// <summary>
        /// Returns null unless all members have the same length. Otherwise it sums the five-entry
        /// vectors at each position, adds 1 and divides by Count + 4. Three members whose entry is
        /// 1, 1 and 0 give (2 + 1) / (3 + 4) = 3/7.
        /// </summary>
        public static Polymer<PMFEnc, double[]> FindAdditiveConsensus(PolymerCollection<PMFEnc, double[]> pc)
        {
            if (!pc.HasUniformLength())
                return null;

            double[][] consensus = new double[pc.MaxLength][];
            for (int i = 0; i < pc.MaxLength; i++)
            {
                consensus[i] = new double[5];
                foreach (Polymer<PMFEnc, double[]> p in pc)
                    for (int j = 0; j < 5; j++)
                        consensus[i][j] += p.Seq[i][j];
                for (int j = 0; j < 5; j++)
                    consensus[i][j] = (consensus[i][j] + 1.0) / (pc.Count + 4);
            }
            return new Polymer<PMFEnc, double[]>("Consensus", consensus, null, -33);
        }

        /// <summary>
        /// Adds the complement of every reference to the caller's collection and aligns each query
        /// against every reference in both orientations. It returns
        /// "query|genetype|orientation|probability" for the best match, where genetype is the
        /// second space-separated token of the reference UID. A reference UID without a space
        /// throws.
        /// </summary>
        public static List<string> OrientAndDivvyUp(PolymerCollection<DegNucEnc, byte> queries, PolymerCollection<DegNucEnc, byte> references)
        {
            List<string> uids = references.GetUIDs();
            Dictionary<string, string> orientations = new Dictionary<string, string>();
            Dictionary<string, string> genetype = new Dictionary<string, string>();
            foreach (string uid in uids)
            {
                string[] items = uid.Split(' ');
                orientations.Add(uid, "forward");
                genetype.Add(uid, items[1]);
            }
            foreach (string uid in uids)
            {
                // The lookups below expect each complement's UID to be the original UID plus ".C";
                // the references collection stays enlarged after the call.
                references.AddMember(references[uid].Complement());
                orientations.Add(uid + ".C", "reverse");
                genetype.Add(uid + ".C", genetype[uid]);
            }
            double degtransitioncost = 1e-3;
            double matchprob = 0.9;
            DegNucLocKernel kern = new DegNucLocKernel(degtransitioncost, matchprob, new JCEvolutionModel(0.15));
            PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte> aligner = new PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte>(kern);
            List<string> bestmatches = new List<string>();
            foreach (Polymer<DegNucEnc, byte> query in queries)
            {
                List<double> scores = new List<double>();
                double bestscore = double.MinValue;
                // "NULL" survives when references is empty; the probability is then 1/0, which is
                // positive infinity.
                string bestmatch = "NULL";
                kern.Polymer0 = query;
                foreach (Polymer<DegNucEnc, byte> reference in references)
                {
                    kern.Polymer1 = reference;
                    int[] matrix = aligner.FillScoreMatrix(1.0, 1.0);
                    aligner.TraceBack(matrix);
                    double score = aligner.AlignmentScore;
                    scores.Add(score);
                    if (score > bestscore)
                    {
                        bestscore = score;
                        bestmatch = query.UID + "|" + genetype[reference.UID] + "|" + orientations[reference.UID];
                    }
                }
                List<double> exponentiated = new List<double>();
                foreach (double score in scores)
                    exponentiated.Add(Math.Exp(score - bestscore));
                // The best match's softmax weight: scores 0 and -ln 3 give terms 1 and 1/3, so
                // 0.75.
                double probability = 1.0/exponentiated.Sum();
                bestmatches.Add(bestmatch + "|" + probability);
            }
            return bestmatches;
        }

        /// <summary>
        /// Measures divergence from the closest library member. Zero is reported as identical and
        /// nothing is added. Above the threshold, the user names a new gene in GeneSegmentAdder,
        /// and cancelling returns an empty array. Otherwise the next allele number is taken without
        /// a dialog. Results are {query UID, outcome}.
        /// </summary>
        public static string[] AddSequenceToGeneSegmentLibrary(PolymerCollection<DegNucEnc, byte> lib, Polymer<DegNucEnc, byte> query,
            double threshold)
        {
            PolymerPair<DegNucEnc, byte, DegNucEnc, byte> pair = FindBestMatch(query, lib);
            string queryname = query.UID;
            MutationList muts = MutationFinder.GetMutations(pair, 0, 0, 0);
            List<string> validnames = lib.GetUIDs();
            GeneSegmentAdder geneseg = new GeneSegmentAdder();
            // Edits per aligned base: 3 substitutions and 1 deletion over 300 bases gives 4/300,
            // about 0.0133.
            double divergence = (double)(muts.TotalSubstitutions + muts.NucleotidesDeleted + muts.NucleotidesInserted) / muts.TotalBases;
            List<string> existing = new List<string>();
            if (divergence == 0.0) // identical sequences imported
                return new string[] { queryname, "IDENTICAL TO " + pair.Polymer1.UID };
            if (divergence > threshold)
            {
                // Every distinct name before '*' among library names containing the parsed gene is
                // listed for the dialog, sorted.
                string gene = GeneSegmentVolume.ParseName(pair.Polymer1.UID)[0];
                foreach (string vname in validnames)
                    if (vname.Contains(gene))
                    {
                        string existinggene = vname.Split('*')[0];
                        if (!existing.Contains(existinggene))
                            existing.Add(existinggene);
                    }
                existing.Sort();
                StringBuilder builder = new StringBuilder();
                foreach (string exi in existing)
                    builder.AppendLine(exi);
                geneseg.Names = builder.ToString();
                geneseg.NewName = gene + "-X*01";
                geneseg.StatusIndicator = (Counter != null && Counter.Length > 1 ? Counter[0] + "/" + Counter[1] : "") + ": New Gene";
                if (!geneseg.ShowDialog().Value)
                    return new string[0];
            }
            else
            {
                string[] existinggenename = GeneSegmentVolume.ParseName(pair.Polymer1.UID);
                string genenamebase = existinggenename[0] + existinggenename[1];
                int highest = -1;
                foreach (string vname in validnames)
                    if (vname.Contains(genenamebase))
                    {
                        int alleleval;
                        if (!int.TryParse(GeneSegmentVolume.ParseName(vname)[GeneSegmentVolume.ParseName(vname).Length - 1], out alleleval))
                            alleleval = 70;
                        if (alleleval > highest)
                            highest = alleleval;
                    }
                // D2 pads to two digits: highest 3 gives "*04", no match leaves -1 and gives
                // "*00", and 123 gives "*124".
                geneseg.NewName = genenamebase + "*" + (highest + 1).ToString("D2");
            }
            if (geneseg.Skip)
                return new string[] { queryname, "skipped" };
            // Any exception from AddMember is turned into a "NOT ADDED" result instead of being
            // thrown.
            try
            {
                lib.AddMember(new Polymer<DegNucEnc, byte>(geneseg.NewName, query.Seq, null, -33));
            }
            catch
            {
                return new string[] { queryname, "NOT ADDED. Rename error." };
            }
            return new string[] { queryname, geneseg.NewName };
        }

        /// <summary>
        /// Aligns the query with every target and returns the pair with the highest alignment
        /// score; the query is Polymer0 and the matched target Polymer1.
        /// </summary>
        public static PolymerPair<DegNucEnc, byte, DegNucEnc, byte> FindBestMatch(Polymer<DegNucEnc, byte> query,
            PolymerCollection<DegNucEnc, byte> targets)
        {
            // Kernel and model match the annotation routines, so best-match choices agree with
            // their scoring.
            DegNucLocKernel kern = new DegNucLocKernel(1e-3, 0.9, new KimuraEvolutionModel(0.15, new double[] { 2 }));
            PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte> aligner = new PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte>(kern);
            ScoreKeeper<PolymerPair<DegNucEnc, byte, DegNucEnc, byte>> keeper = new ScoreKeeper<PolymerPair<DegNucEnc, byte, DegNucEnc, byte>>();
            kern.Polymer0 = query;
            foreach (Polymer<DegNucEnc, byte> target in targets)
            {
                kern.Polymer1 = target;
                int[] matrix = aligner.FillScoreMatrix(1.0, 1.0);
                keeper.Add(aligner.TraceBack(matrix), aligner.AlignmentScore);
            }
            return keeper.TopItem;
        }

        /// <summary>
        /// Reads both files in full and builds the volume with ChainType.Heavy, SegmentType.V and
        /// 0, whatever the file names are.
        /// </summary>
        static GeneSegmentVolume<DegNucEnc, byte> GetAnnotationsReference(string sequenceFileName, string annotationsFileName)
        {
            PolymerCollection<DegNucEnc, byte> pcref = new PolymerCollection<DegNucEnc, byte>();
            pcref.FromFASTA(File.ReadAllText(sequenceFileName));
            Dictionary<string, GeneSegmentAnnotation> annsref = GeneSegmentAnnotation.FromString(File.ReadAllText(annotationsFileName));
            return GeneSegmentVolume<DegNucEnc, byte>.MakeVolume(ChainType.Heavy, pcref, SegmentType.V, annsref, 0);
        }
        
        /// <summary>
        /// Aligns each member with itself and every later member, so results[a][b] exists only when
        /// b comes at or after a in UID order; n members need n(n+1)/2 alignments, 10 for n = 4.
        /// Each score is the alignment score minus each sequence's length times
        /// PureNucEnc.LogPrior, so lengths 300 and 310 subtract 610 × LogPrior.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Tuple<MutationList, double>>> ComputeSymmetricPairwiseScores(PolymerCollection<DegNucEnc, byte> pc)
        {
            KimuraEvolutionModel kimu = new KimuraEvolutionModel(0.3, new double[] { 2 });
            double degenerationcost = 1e-3;
            double matchprob = 0.9;
            DegNucLocKernel kern = new DegNucLocKernel(degenerationcost, matchprob, kimu);
            PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte> aligner = new PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte>(kern);
            Dictionary<string, Dictionary<string, Tuple<MutationList, double>>> results = new Dictionary<string, Dictionary<string, Tuple<MutationList, double>>>();
            List<string> uids = pc.GetUIDs();
            for (int i = 0; i < pc.Count; i++)
            {
                if (!results.ContainsKey(uids[i]))
                    results.Add(uids[i], new Dictionary<string, Tuple<MutationList, double>>());
                kern.Polymer0 = pc[uids[i]];
                for (int j = i; j < pc.Count; j++)
                {
                    kern.Polymer1 = pc[uids[j]];
                    int[] matrix = aligner.FillScoreMatrix(1.0, 1.0);
                    MutationList mutlist = MutationFinder.GetMutations(aligner.TraceBack(matrix), 0, 0, 0);
                    double score = aligner.AlignmentScore - pc[uids[i]].Seq.Length * PureNucEnc.LogPrior - pc[uids[j]].Seq.Length * PureNucEnc.LogPrior;
                    results[uids[i]].Add(uids[j], new Tuple<MutationList, double>(mutlist, score));
                }
            }
            return results;
        }

        /// <summary>
        /// Tries every (seed, alternate) pair drawn from the inner keys and splits all outer names
        /// between the two by which one they are more similar to. It keeps the split whose highest
        /// similarity across the two sides is lowest. The result holds those two names with their
        /// members, or is empty when no candidate pair exists.
        /// </summary>
        public static Dictionary<string, List<string>> PartitionBySimilarity(Dictionary<string, Dictionary<string, double>> pairwiseSimilarities)
        {
            // Looks up either order because the input may hold only one triangle, as
            // ComputeSymmetricPairwiseScores builds it; a pair missing both ways gives NaN.
            Func<string, string, double> sim = (t1, t2) =>
            {
                if (pairwiseSimilarities.ContainsKey(t1) && pairwiseSimilarities[t1].ContainsKey(t2))
                    return pairwiseSimilarities[t1][t2];
                if (pairwiseSimilarities.ContainsKey(t2) && pairwiseSimilarities[t2].ContainsKey(t1))
                    return pairwiseSimilarities[t2][t1];
                return double.NaN;
            };
            List<string> names = pairwiseSimilarities.Keys.ToList();
            Dictionary<string, List<string>> results = new Dictionary<string, List<string>>();
            double globalseperation = double.MaxValue;
            double minseperation = double.MaxValue;
            double maxcrosssim = double.MaxValue;
            foreach (string seed in pairwiseSimilarities.Keys)
            {
                foreach (string alternate in pairwiseSimilarities[seed].Keys)
                {
                    if (alternate == seed)
                        continue;
                    double s1, s2, crosssim;
                    double maxintercrosssim = double.MinValue;
                    globalseperation = double.MaxValue;
                    minseperation = double.MaxValue;
                    List<string> s1names = new List<string>();
                    List<string> s2names = new List<string>();
                    foreach (string unknown in names)
                    {
                        s1 = sim(seed, unknown);
                        s2 = sim(alternate, unknown);
                        // A name goes to seed only when strictly more similar: 0.9 against 0.4
                        // picks seed, and ties or NaN go to alternate because any comparison with
                        // NaN is false.
                        if (s1 > s2)
                        {
                            s1names.Add(unknown);
                            if (s1 < globalseperation)
                                globalseperation = s1;
                            // Each newcomer is compared with everything already on the other side,
                            // so every cross pair is checked exactly once by the end of the loop.
                            foreach (string discovered in s2names)
                                if ((crosssim = sim(unknown, discovered)) > maxintercrosssim)
                                    maxintercrosssim = crosssim;
                        }
                        else
                        {
                            s2names.Add(unknown);
                            if (s2 < minseperation)
                                minseperation = s2;
                            foreach (string discovered in s1names)
                                if ((crosssim = sim(unknown, discovered)) > maxintercrosssim)
                                    maxintercrosssim = crosssim;
                        }
                    }
                    // maxcrosssim is kept across all seed/alternate pairs, so results are
                    // replaced only when a whole split beats every earlier one.
                    if (maxintercrosssim < maxcrosssim)
                    {
                        maxcrosssim = maxintercrosssim;
                        results.Clear();
                        results.Add(seed, s1names);
                        results.Add(alternate, s2names);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Takes the string returned by PromptForTreefile and passes it to the Tree constructor as
        /// the descriptor, reporting cancellation for null and an empty descriptor for "".
        /// </summary>
        public static void ReadTreeFromFile()
        {
            string filename = FManager.PromptForTreefile(string.Format("Open newick file for tree."));
            if (filename == null)
            {
                MainWindow.MTextBox.AppendText("Action cancelled by user.\n");
                MainWindow.MTextBox.ScrollToEnd();
                return;
            }
            if (filename.Length == 0)
            {
                MainWindow.MTextBox.AppendText("Empty descriptor.\n");
                MainWindow.MTextBox.ScrollToEnd();
                return;
            }
            Tree<string> atree = new Tree<string>(filename, null);
            MainWindow.MTextBox.AppendText("Read tree.\n");
            MainWindow.MTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Keeps recombination summaries that pass purgeThreshold and counts reads per V gene. From
        /// the Mutations table it counts substitution rows per V gene, position and nucleotide for
        /// surviving reads, and lists the distinct J genes seen. It writes MismatchAnalysis.txt
        /// with frequency = count / reads of that V gene, such as 5 of 20 reads giving 0.25.
        /// </summary>
        public static void ClassifyMismatches()
        {
            Dictionary<string, RecombinationParameters> recparams = FManager.PromptForRecombinationSummaryFile(null);
            if (recparams == null)
                return;
            purgeRecombinationSummary(recparams, purgeThreshold);
            Dictionary<string, int> vgenecounts = new Dictionary<string, int>();
            foreach (KeyValuePair<string, RecombinationParameters> kvp in recparams)
            {
                if (!vgenecounts.ContainsKey(kvp.Value.VGeneName))
                    vgenecounts.Add(kvp.Value.VGeneName, 0);
                vgenecounts[kvp.Value.VGeneName]++;
            }
            StringTable mismatches = FManager.ReadStringTable("", "Open the corresponding Mutations.txt file.");
            if (mismatches == null)
                return;
            // Substitutions are counted per (V gene, position, nucleotide). Mismatch compares its
            // fields in Equals and GetHashCode, so equal fields give equal dictionary keys.
            Dictionary<Mismatch, int> mismatchcounts = new Dictionary<Mismatch, int>();
            Dictionary<Mismatch, List<string>> mismatchjs = new Dictionary<Mismatch, List<string>>();
            for (int i = 0; i < mismatches.NRows; i++)
            {
                string name = mismatches["ReadID", i];
                if (recparams.ContainsKey(name))
                {
                    if (mismatches["Type", i] != "Substitution")
                        continue;
                    Mismatch mismatch = new Mismatch();
                    // A position that fails to parse is recorded as -1, so such rows pool under
                    // one key per V gene and nucleotide.
                    if (!int.TryParse(mismatches["Position", i], out mismatch.Position))
                        mismatch.Position = -1;
                    // The nucleotide is the first character of Detail.2; an empty cell throws.
                    mismatch.Nucleotide = mismatches["Detail.2", i][0];
                    mismatch.VGene = recparams[name].VGeneName;
                    if (!mismatchcounts.ContainsKey(mismatch))
                        mismatchcounts.Add(mismatch, 0);
                    mismatchcounts[mismatch]++;
                    if (!mismatchjs.ContainsKey(mismatch))
                        mismatchjs.Add(mismatch, new List<string>());
                    if (!mismatchjs[mismatch].Contains(recparams[name].JGeneName))
                        mismatchjs[mismatch].Add(recparams[name].JGeneName);
                }
            }
            // A relative path, so the file goes to the current working directory, not beside the
            // inputs.
            using (StreamWriter file = File.CreateText("MismatchAnalysis.txt"))
            {
                file.WriteLine("VGene\tPosition\tNucleotide\tCount\tTotalCount\tFrequency\tJsUsed");
                foreach (Mismatch mm in mismatchcounts.Keys)
                {
                    file.Write(mm.VGene + "\t" + mm.Position + "\t" + mm.Nucleotide + "\t" + mismatchcounts[mm]);
                    file.Write("\t" + vgenecounts[mm.VGene] + "\t" + ((double)mismatchcounts[mm] / (double)vgenecounts[mm.VGene]));
                    foreach (string jname in mismatchjs[mm])
                        file.Write("\t" + jname);
                    file.WriteLine();
                }
            }
        }

        /// <summary>
        /// Deletes summaries whose MDL is NaN or below threshold. The explicit IsNaN is needed
        /// because NaN &lt; threshold is false; the keys are copied first so removing entries does
        /// not disturb enumeration.
        /// </summary>
        static void purgeRecombinationSummary(Dictionary<string, RecombinationParameters> rps, double threshold)
        {
            foreach (string seqname in rps.Keys.ToArray())
                if (double.IsNaN(rps[seqname].MDL) | rps[seqname].MDL < threshold)
                    rps.Remove(seqname);
        }

        /// <summary>
        /// Returns false without writing when the sorting key, its pair, group and l_c columns, or
        /// any of the three collected FASTA files is missing. For each group it creates root\group
        /// and writes its heavy, kappa and lambda chains there; the chain files are written even
        /// when empty.
        /// </summary>
        public static bool OrganizeLansatorFiles(string root)
        {
            if (!File.Exists(root + "\\sorting key.txt"))
                return false;
            StringTable key = TBKMath.StringTable.FromString(FManager.ReadText(root + "\\sorting key.txt", false), '\t');
            if (!(key.ContainsColumn("pair") & key.ContainsColumn("group") & key.ContainsColumn("l_c")))
                return false;
            if (!(File.Exists(Path.Combine(root, "CollectedHeavies.fasta")) & File.Exists(Path.Combine(root, "CollectedKappas.fasta")) & File.Exists(Path.Combine(root, "CollectedLambdas.fasta"))))
                return false;
            Dictionary<string, List<string>> pairslistedbygroup = new Dictionary<string, List<string>>();
            Dictionary<string, string> lightbykeyname = new Dictionary<string, string>();
            for (int i = 0; i < key.NRows; i++)
            {
                if (!pairslistedbygroup.ContainsKey(key["group", i]))
                    pairslistedbygroup.Add(key["group", i], new List<string>());
                pairslistedbygroup[key["group", i]].Add(key["pair", i]);
                // A pair listed twice in the key throws here, since each pair maps to exactly one
                // light-chain type.
                lightbykeyname.Add(key["pair", i], key["l_c", i]);
            }
            PolymerCollection<DegNucEnc, byte> heavies = new PolymerCollection<DegNucEnc, byte>(FManager.ReadText(Path.Combine(root, "CollectedHeavies.fasta"), false), SequenceFileFormat.FASTA);
            PolymerCollection<DegNucEnc, byte> kappas = new PolymerCollection<DegNucEnc, byte>(FManager.ReadText(Path.Combine(root, "CollectedKappas.fasta"), false), SequenceFileFormat.FASTA);
            PolymerCollection<DegNucEnc, byte> lambdas = new PolymerCollection<DegNucEnc, byte>(FManager.ReadText(Path.Combine(root, "CollectedLambdas.fasta"), false), SequenceFileFormat.FASTA);
            foreach (string group in pairslistedbygroup.Keys)
            {
                PolymerCollection<DegNucEnc, byte> heavygroup = new PolymerCollection<DegNucEnc, byte>();
                PolymerCollection<DegNucEnc, byte> kappagroup = new PolymerCollection<DegNucEnc, byte>();
                PolymerCollection<DegNucEnc, byte> lambdagroup = new PolymerCollection<DegNucEnc, byte>();
                foreach(string keyname in pairslistedbygroup[group])
                {
                    heavygroup.AddMember(heavies[keyname]);
                    // Only "K" selects kappa; any other l_c value takes the chain from the lambda
                    // collection, and a missing name throws.
                    if (lightbykeyname[keyname] == "K")
                        kappagroup.AddMember(kappas[keyname]);
                    else
                        lambdagroup.AddMember(lambdas[keyname]);
                }
                DirectoryInfo recentdirectory = Directory.CreateDirectory(root + "\\" + group);
                FManager.WriteText(recentdirectory.FullName + "\\HeavyChains.fasta", heavygroup.ToString(SequenceFileFormat.FASTA), false);
                FManager.WriteText(recentdirectory.FullName + "\\KappaChains.fasta", kappagroup.ToString(SequenceFileFormat.FASTA), false);
                FManager.WriteText(recentdirectory.FullName + "\\LambdaChains.fasta", lambdagroup.ToString(SequenceFileFormat.FASTA), false);
            }
            return true;
        }

        /// <summary>
        /// Draws sampleSize members without replacement and returns them in a collection named
        /// after pc plus "Sample", or null for a size of 0 or more than Count; a negative size
        /// gives an empty collection.
        /// </summary>
        public static PolymerCollection<DegNucEnc, byte> Downsample(PolymerCollection<DegNucEnc, byte> pc, int sampleSize)
        {
            Troschuetz.Random.Distributions.Discrete.DiscreteUniformDistribution uniform = new Troschuetz.Random.Distributions.Discrete.DiscreteUniformDistribution();
            uniform.Alpha = 0;
            uniform.Beta = pc.Count - 1;
            if (sampleSize == 0)
                return null;
            if (sampleSize > pc.Count)
                return null;
            PolymerCollection<DegNucEnc, byte> result = new PolymerCollection<DegNucEnc, byte>();
            result.Name = pc.Name + "Sample";
            List<string> names = pc.GetUIDs();
            for (int i = 0; i < sampleSize; i++)
            {
                // Beta shrinks with the remaining names, so 5 members sampled twice draw first
                // from 0..4, then from 0..3 after the chosen name is removed.
                int sampleindex = uniform.Next();
                result.AddMember(pc[names[sampleindex]]);
                names.RemoveAt(sampleindex);
                uniform.Beta--;
            }
            return result;
        }

        /// <summary>
        /// Returns {mean, max, min} of sequence lengths with the mean truncated by integer
        /// division, so lengths 3, 4 and 4 give 11/3 = 3; an empty collection gives {-1, -1, -1}.
        /// </summary>
        public static int[] AnalyzeLengths(PolymerCollection<DegNucEnc, byte> pc)
        {
            if (pc.Count == 0)
                return new int[] { -1, -1, -1 };
            int cumulative = 0, max = int.MinValue, min = int.MaxValue;
            foreach (Polymer<DegNucEnc, byte> p in pc)
            {
                cumulative += p.Seq.Length;
                if (p.Seq.Length < min)
                    min = p.Seq.Length;
                if (p.Seq.Length > max)
                    max = p.Seq.Length;
            }
            cumulative /= pc.Count;
            return new int[] { cumulative, max, min };
        }

        /// <summary>
        /// Counts substitution rows per ReadID and Region as "S" when AADetail.1 equals AADetail.2
        /// and "R" otherwise, returning null if any of the four checked columns is missing.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, int>>> ClassifyMutations(StringTable st)
        {
            Dictionary<string, Dictionary<string, Dictionary<string, int>>> counts = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>();
            if (!st.ContainsColumn("ReadID") | !st.ContainsColumn("Region") | !st.ContainsColumn("AADetail.1") | !st.ContainsColumn("AADetail.2"))
                return null;
            for (int i = 0; i < st.NRows; i++)
            {
                if (st["Type", i] != "Substitution")
                    continue;
                string readid = st["ReadID", i];
                if (!counts.ContainsKey(readid))
                    counts.Add(readid, new Dictionary<string, Dictionary<string, int>>());
                if (!counts[readid].ContainsKey(st["Region", i]))
                    counts[readid].Add(st["Region", i], new Dictionary<string, int>());
                string class2add = st["AADetail.1", i] == st["AADetail.2", i] ? "S" : "R";
                if (!counts[readid][st["Region", i]].ContainsKey(class2add))
                    counts[readid][st["Region", i]].Add(class2add, 0);
                counts[readid][st["Region", i]][class2add]++;
            }
            return counts;
        }

        /// <summary>
        /// For every outer key, sums the S and R counts over all VRGRegion names containing "CDR"
        /// or "FR". Every output entry holds both region classes with both S and R, and holds zero
        /// where nothing matched.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, int>>> SummarizeMutationClassCounts(Dictionary<string, Dictionary<string, Dictionary<string, int>>> mcc)
        {
            string[] regionnames = Enum.GetNames(typeof(VRGRegion));
            Dictionary<string, Dictionary<string, Dictionary<string, int>>> results = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>();
            foreach (string vgene in mcc.Keys)
            {
                results.Add(vgene, new Dictionary<string, Dictionary<string, int>>());
                foreach (string vr in new string[] { "CDR", "FR" })
                {
                    results[vgene].Add(vr, new Dictionary<string, int>());
                    foreach (string sr in new string[] { "S", "R" })
                    {
                        results[vgene][vr].Add(sr, 0);
                        foreach (string r in regionnames)
                            if (r.Contains(vr))
                                if (mcc[vgene].ContainsKey(r))
                                    if (mcc[vgene][r].ContainsKey(sr))
                                        results[vgene][vr][sr] += mcc[vgene][r][sr];
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Pools counts over outer keys, keeping only inner keys exactly "FR" or "CDR" with "S" or
        /// "R", which is the shape SummarizeMutationClassCounts produces. Returns the total with
        /// each cell's share: FR 2 and 3 with CDR 1 and 4 give total 10 and shares 0.2, 0.3, 0.1
        /// and 0.4. A total of zero turns every share into NaN.
        /// </summary>
        public static Tuple<int, Dictionary<string, Dictionary<string, double>>> sumMutationClassCounts(Dictionary<string, Dictionary<string, Dictionary<string, int>>> mcc)
        {
            Dictionary<string, Dictionary<string, double>> counts = new Dictionary<string, Dictionary<string, double>>();
            counts.Add("FR", new Dictionary<string, double>());
            counts.Add("CDR", new Dictionary<string, double>());
            foreach (string procategory in counts.Keys.ToArray())
            {
                counts[procategory].Add("S", 0);
                counts[procategory].Add("R", 0);
            }
            int totalmut = 0;
            foreach (string vgene in mcc.Keys)
                foreach (string vrregion in mcc[vgene].Keys)
                    if (counts.ContainsKey(vrregion))
                        foreach (string sr in mcc[vgene][vrregion].Keys)
                            if (counts[vrregion].ContainsKey(sr))
                            {
                                totalmut += mcc[vgene][vrregion][sr];
                                counts[vrregion][sr] += mcc[vgene][vrregion][sr];
                            }
            // The keys are copied because the values are reassigned while the loop runs.
            foreach(string vr in counts.Keys.ToArray())
                foreach (string sr in counts[vr].Keys.ToArray())
                    counts[vr][sr] /= totalmut;
            return new Tuple<int, Dictionary<string, Dictionary<string, double>>>(totalmut, counts);
        }

        /// <summary>
        /// Does not remove anything: it groups members under the first member seen with an equal
        /// sequence, allowing one end base of difference. The representative is the dictionary key
        /// and is not in its own list, which holds only later matches.
        /// </summary>
        public static Dictionary<Polymer<DegNucEnc, byte>, List<Polymer<DegNucEnc, byte>>> RemoveDuplicates(PolymerCollection<DegNucEnc, byte> pc)
        {
            Dictionary<Polymer<DegNucEnc, byte>, List<Polymer<DegNucEnc, byte>>> groups = new Dictionary<Polymer<DegNucEnc, byte>, List<Polymer<DegNucEnc, byte>>>();
            foreach (Polymer<DegNucEnc, byte> p in pc)
            {
                bool found = false;
                // Only representatives are compared, and the first match wins, so a member is
                // never tested against other non-representative members.
                foreach (Polymer<DegNucEnc, byte> representative in groups.Keys)
                    if (HaveTheSameSequence(p, representative, true))
                    {
                        groups[representative].Add(p);
                        found = true;
                        break;
                    }
                if (!found)
                    groups.Add(p, new List<Polymer<DegNucEnc, byte>>());
            }
            return groups;
        }

        /// <summary>
        /// Same grouping keyed by heavy UID: a heavy joins a group only when both heavies and both
        /// light chains, found under the same UIDs in lights, are equal. A heavy without a light in
        /// lights always starts its own group.
        /// </summary>
        public static Dictionary<string, List<string>> RemoveDuplicatePairs(PolymerCollection<DegNucEnc, byte> heavies, PolymerCollection<DegNucEnc, byte> lights)
        {
            Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>();
            foreach (Polymer<DegNucEnc, byte> p in heavies)
            {
                bool found = false;
                foreach (string representative in groups.Keys)
                    if (HaveTheSameSequence(p, heavies[representative], true) && lights.Contains(p.UID) && lights.Contains(representative)
                        && HaveTheSameSequence(lights[p.UID], lights[representative], true))
                    {
                        groups[representative].Add(p.UID);
                        found = true;
                        break;
                    }
                if (!found)
                    groups.Add(p.UID, new List<string>());
            }
            return groups;
        }

        /// <summary>
        /// Equal lengths need byte-for-byte equality. With allowEndGap, the lengths may differ by
        /// one and the shorter must be a prefix of the longer: ACG matches ACGT but not CACG. Bytes
        /// are compared as codes, so a degenerate code never matches a pure base.
        /// </summary>
        public static bool HaveTheSameSequence(Polymer<DegNucEnc, byte> p1, Polymer<DegNucEnc, byte> p2, bool allowEndGap = false)
        {
            if (p1.Seq.Length == p2.Seq.Length)
            {
                for (int i = 0; i < p1.Seq.Length; i++)
                    if (p1.Seq[i] != p2.Seq[i])
                        return false;
                return true;
            }
            if (!allowEndGap)
                return false;
            if (Math.Abs(p1.Seq.Length - p2.Seq.Length) > 1)
                return false;
            int shorter = Math.Min(p1.Seq.Length, p2.Seq.Length);
            for (int i = 0; i < shorter; i++)
                if (p1.Seq[i] != p2.Seq[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Fills the tree top-down: each child gets a mutated copy of its parent's sequence, at a
        /// rate equal to the child's branch length, before the child's own subtree is filled. The
        /// root's Contents must already hold a sequence.
        /// </summary>
        public static void SynthesizeOnTree(Tree<Polymer<DegNucEnc, byte>> tree)
        {
            foreach (Tree<Polymer<DegNucEnc, byte>> child in tree.Children)
            {
                // The rate is set again right before each Mutate call because the shared
                // Replicator is changed by every branch visited.
                MMManager.Replicator.MutationRate = child.BranchLength;
                child.Contents = new Polymer<DegNucEnc, byte>(child.Name, MMManager.Replicator.Mutate(tree.Contents.Seq), null, -33);
                SynthesizeOnTree(child);
            }
        }

        #endregion
    }

}
