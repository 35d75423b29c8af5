/*
 * Manages the Cloanalyst application's file traffic: reading bundled reference data from fixed
 * relative folders under "dependencies", letting the user pick input files through WPF and
 * WinForms dialogs, and writing run results under a per-user output tree. The constructor builds
 * the folder paths and calls CreateFileSystem, which fixes the base folder and seeds the run and
 * timing logs. Dialog-based readers also record the folder of the chosen file in inputDirectory,
 * pcInputDirectory, partitionDirectory or outputDirectory, and later relative reads and writes
 * resolve against those fields. Result writers need their file names set first: SetOutputFiles
 * before WriteRecombinationSummary or WriteMutations, and SetPartitionFiles before
 * WritePartitionInformation or WriteUCAComparisons.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using ARALib;
using CalriVan;
using TBKMath;
using System.IO;
using System.Windows;
using System.IO.Compression;
using Microsoft.Win32;

namespace Cloanalyst
{
    public class FileManager
    {
        #region data members
        /// <summary>
        /// Folder of the last sequence collection read through PromptForPolymerCollectionString,
        /// PromptForPolymerCollection, readPolymerCollection or ReadNPMFCollection.
        /// </summary>
        private DirectoryInfo pcInputDirectory;
        /// <summary>
        /// Folder of the connected-components file chosen in PromptForConnectedComponentsFile.
        /// </summary>
        private DirectoryInfo partitionDirectory;
        /// <summary>
        /// Per-user root folder, fixed by CreateFileSystem. SetOutputFiles creates run subfolders
        /// beneath it, and PromptForDirectory opens there.
        /// </summary>
        private DirectoryInfo baseDirectory;
        /// <summary>
        /// Current write target. It is replaced by ResetOutputDirectory, SetOutputFiles and
        /// PromptForRecombinationSummaryFile, so every relative write follows whichever of these
        /// ran last.
        /// </summary>
        private DirectoryInfo outputDirectory;
        /// <summary>
        /// Folder that relative reads resolve against in GetDirectories, FileExists and ReadText.
        /// It stays null until one of the prompt methods that records it has run.
        /// </summary>
        private DirectoryInfo inputDirectory;

        /// <summary>
        /// The four dependency folders are relative paths, so they resolve against the process
        /// working directory rather than the executable's folder.
        /// </summary>
        private DirectoryInfo mutationModelDirectory;
        private DirectoryInfo geneSegmentDirectory;
        /// <summary>
        /// Static, so every FileManager instance shares one value, and each constructor call
        /// overwrites it with the same relative path.
        /// </summary>
        private static DirectoryInfo recombinationModelDirectory;
        private DirectoryInfo annotationReferenceDirectory;

        /// <summary>
        /// Output file names stay null until SetOutputFiles or SetPartitionFiles fills them. Both
        /// methods set exceptionFilename, so the one called last decides where WriteExceptions
        /// writes.
        /// </summary>
        private string exceptionFilename;
        private string runlogFilename;
        private string timingFilename;
        private string summaryFilename;
        private string mutationFilename;
        private string logFilename;
        private string cloneSummaryFilename;
        private string cloneAssignmentFilename;
        private string ucaComparisonsFilename;
        #endregion
        #region properties
        public DirectoryInfo PCInputDirectory
        {
            get { return pcInputDirectory; }
            set { pcInputDirectory = value; }
        }
        public DirectoryInfo PartitionDirectory
        {
            get { return partitionDirectory; }
            set { partitionDirectory = value; }
        }
        public DirectoryInfo InputDirectory
        {
            get { return inputDirectory; }
            set { inputDirectory = value; }
        }
        public DirectoryInfo OutputDirectory
        {
            get { return outputDirectory; }
            set { outputDirectory = value; }
        }
        public DirectoryInfo AnnotationReferenceDirectory
        {
            get { return annotationReferenceDirectory; }
        }
        public string SummaryFilename
        {
            get { return summaryFilename; }
        }
        public string MutationFilename
        {
            get { return mutationFilename; }
        }
        public string ExceptionFilename
        {
            get { return exceptionFilename; }
        }
        #endregion
        private object lockObject = new object();
        /// <summary>
        /// Fixes the dependency folders and then prepares the output tree. Afterwards
        /// outputDirectory and baseDirectory both point at the Cloanalyst folder under the user's
        /// Personal folder.
        /// </summary>
        public FileManager()
        {
            geneSegmentDirectory = new DirectoryInfo(@"dependencies\gene segments");
            recombinationModelDirectory = new DirectoryInfo(@"dependencies\recombination models");
            mutationModelDirectory = new DirectoryInfo(@"dependencies\mutation models");
            annotationReferenceDirectory = new DirectoryInfo(@"dependencies\annotation references");
            CreateFileSystem();
        }
        /// <summary>
        /// Points outputDirectory at a "Cloanalyst" subfolder of path, creating it if needed. An
        /// empty path means the user's Personal folder.
        /// </summary>
        public void ResetOutputDirectory(string path = "")
        {
            // Exact comparison with "", so a null path is not replaced by the default.
            if (path == "") path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!Directory.Exists(path + @"\Cloanalyst"))
            {
                // If creation fails, the user sees a message box and outputDirectory keeps its
                // previous value, which is null on the first call from the constructor.
                try { outputDirectory = Directory.CreateDirectory(path + @"\Cloanalyst"); }
                catch { System.Windows.MessageBox.Show("Could not create necessary output file."); }
            }
            else 
                outputDirectory = Directory.CreateDirectory(path + @"\Cloanalyst");
        }

        /// <summary>
        /// Loads Newick structure trees for a chain's gene segments from the gene segment folder.
        /// Heavy chains get V, J and D entries. Kappa gets V and J. Any other chain type is treated
        /// as lambda and also gets V and J.
        /// </summary>
        public Dictionary<SegmentType, Tree<bool>> GetStructureTrees(string species, ChainType chainType, string version)
        {
            // Each expected segment always gets a key. A file that is missing or fails to parse
            // stores null for that segment, so callers must check values for null.
            Dictionary<SegmentType, Tree<bool>> treeList = new Dictionary<SegmentType, Tree<bool>>();
            string filename;
            if (chainType == ChainType.Heavy)
            {                
                #region heavy chain structure trees.
                // Example: species "X" with version "2" builds "\X IGHV[2]Structure.nwk". The
                // leading backslash is needed because the name is appended to the folder path by
                // plain concatenation.
                filename = String.Format(@"\{0} IGHV[{1}]Structure.nwk", species, version);
                try
                {
                    Tree<bool> vStructure = new Tree<bool>(File.ReadAllText(geneSegmentDirectory.FullName + filename));
                    treeList.Add(SegmentType.V, vStructure);
                }
                catch
                {
                    // Any exception is swallowed here, read or parse failure alike, and a null
                    // tree is stored instead.
                    treeList.Add(SegmentType.V, null);
                }
                filename = String.Format(@"\{0} IGHJ[{1}]Structure.nwk", species, version);
                try
                {
                    Tree<bool> jStructure = new Tree<bool>(File.ReadAllText(geneSegmentDirectory.FullName + filename));
                    treeList.Add(SegmentType.J, jStructure);
                }
                catch
                {
                    treeList.Add(SegmentType.J, null);
                }
                filename = String.Format(@"\{0} IGHD[{1}]Structure.nwk", species, version);
                try
                {
                    Tree<bool> dStructure = new Tree<bool>(File.ReadAllText(geneSegmentDirectory.FullName + filename));
                    treeList.Add(SegmentType.D, dStructure);
                }
                catch
                {
                    treeList.Add(SegmentType.D, null);
                }
                #endregion
            }
            else if (chainType == ChainType.Kappa)
            {
                #region kappa light chain structure trees
                filename = String.Format(@"\{0} IGKV[{1}]Structure.nwk", species, version);
                try
                {
                    Tree<bool> vStructure = new Tree<bool>(File.ReadAllText(geneSegmentDirectory.FullName + filename));
                    treeList.Add(SegmentType.V, vStructure);
                }
                catch
                {
                    treeList.Add(SegmentType.V, null);
                }
                filename = String.Format(@"\{0} IGKJ[{1}]Structure.nwk", species, version);
                try
                {
                    Tree<bool> jStructure = new Tree<bool>(File.ReadAllText(geneSegmentDirectory.FullName + filename));
                    treeList.Add(SegmentType.J, jStructure);
                }
                catch
                {
                    treeList.Add(SegmentType.J, null);
                }
                #endregion
            }
            else
            {
                #region lambda light chain structure trees
                filename = String.Format(@"\{0} IGLV[{1}]Structure.nwk", species, version);
                try
                {
                    Tree<bool> vStructure = new Tree<bool>(File.ReadAllText(geneSegmentDirectory.FullName + filename));
                    treeList.Add(SegmentType.V, vStructure);
                }
                catch
                {
                    treeList.Add(SegmentType.V, null);
                }
                filename = String.Format(@"\{0} IGLJ[{1}]Structure.nwk", species, version);
                try
                {
                    Tree<bool> jStructure = new Tree<bool>(File.ReadAllText(geneSegmentDirectory.FullName + filename));
                    treeList.Add(SegmentType.J, jStructure);
                }
                catch
                {
                    treeList.Add(SegmentType.J, null);
                }
                #endregion
            }    
            return treeList;
        }
        /// <summary>
        /// Load a nucleotide sequence collection file into a string. Returns null if user 
        /// cancels operation
        /// </summary>
        /// <returns>Item1 = Polymer collection string. Item2 = polymer collection name. Item3 = format.</returns>
        public Tuple<string, string, SequenceFileFormat> PromptForPolymerCollectionString(string title = "", SequenceFileFormat format = SequenceFileFormat.FASTA)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (title == "") dlg.Title = "Select a nucleotide sequence collection file.";
            else dlg.Title = title;
            // The format argument only selects the dialog filter. A format other than FASTA, FASTQ
            // or NPMF offers both FASTA and FASTQ.
            if (format == SequenceFileFormat.FASTA)
            {
                dlg.Filter = "fasta files|*.fasta;*.fas|all files|*.*";
            }
            else if (format == SequenceFileFormat.FASTQ)
            {
                dlg.Filter = "fastq files|*.fastq|all files|*.*";
            }
            else if (format == SequenceFileFormat.NPMF)
            {
                dlg.Filter = "NPMF files|*.npmf|all files|*.*";
            }
            else dlg.Filter = "fasta files|*.fasta;*.fas|fastq files|*.fastq|all files|*.*";
            bool? result = dlg.ShowDialog();
            // ShowDialog returns false on cancel, and that case yields null.
            if (result == false) return null;
            // The returned format is refined from the chosen file's extension. The comparison is
            // case-sensitive, and ".fas" is not listed, so for an unlisted extension such as
            // "reads.FAS" the caller's format argument passes through unchanged.
            if (Path.GetExtension(dlg.FileName) == ".fastq")
                format = SequenceFileFormat.FASTQ;
            else if (Path.GetExtension(dlg.FileName) == ".fasta")
                format = SequenceFileFormat.FASTA;
            else if (Path.GetExtension(dlg.FileName) == ".npmf")
                format = SequenceFileFormat.NPMF;
            string pcString = File.ReadAllText(dlg.FileName);
            // Side effect: records the file's folder for later use by callers.
            PCInputDirectory = Directory.GetParent(dlg.FileName);
            // Example: "C:\data\sample1.fasta" gives the name "sample1".
            string pcName = Path.GetFileNameWithoutExtension(dlg.FileName);
            return new Tuple<string,string,SequenceFileFormat>(pcString, pcName, format);
        }
        /// <summary>
        /// Load a nucleotide sequence collection file into a polymer collection. Returns null if user 
        /// cancels operation
        /// </summary>
        public PolymerCollection<DegNucEnc, byte> PromptForPolymerCollection(string title = "", SequenceFileFormat format = SequenceFileFormat.FASTA)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (title == "") dlg.Title = "Select a nucleotide sequence collection file.";
            else dlg.Title = title;
            // As in the string variant, format only shapes the dialog filter. Parsing below is
            // chosen by extension.
            if (format == SequenceFileFormat.FASTA)
            {
                dlg.Filter = "fasta files|*.fasta;*.fas|all files|*.*";
            }
            else if (format == SequenceFileFormat.FASTQ)
            {
                dlg.Filter = "fastq files|*.fastq|all files|*.*";
            }
            else
                dlg.Filter = "fasta files|*.fasta;*.fas|fastq files|*.fastq|all files|*.*";
            bool? result = dlg.ShowDialog();
            if (result == false) return null;
            FileStream fs = new FileStream(dlg.FileName, FileMode.Open);
            PolymerCollection<DegNucEnc, byte> pc;
            // Only the exact ".fastq" extension is parsed as FASTQ. Every other file, whatever the
            // filter, goes to the FASTA reader.
            if (Path.GetExtension(dlg.FileName) == ".fastq")
            {
                pc = SequenceFileReader<DegNucEnc, byte>.ReadFASTQ(fs);
                // FASTQ headers often carry extra fields after a space. Each UID is cut to its
                // first token, so "read7 1:N:0" becomes "read7".
                foreach (string uid in pc.GetUIDs())
                    if (uid.Contains(' '))
                        pc.ResetUID(uid, uid.Split(' ')[0]);
            }
            else
                pc = SequenceFileReader<DegNucEnc, byte>.ReadFASTA(fs);
            PCInputDirectory = Directory.GetParent(dlg.FileName);
            pc.Name = Path.GetFileNameWithoutExtension(dlg.FileName);
            return pc;
        }
        /// <summary>
        /// Non-dialog counterpart of PromptForPolymerCollection. The parser is picked from the file
        /// extension alone, with the same FASTQ UID trimming, and PCInputDirectory is updated to
        /// the file's folder.
        /// </summary>
        public PolymerCollection<DegNucEnc, byte> readPolymerCollection(string filepath, SequenceFileFormat format = SequenceFileFormat.FASTA)
        {
            FileStream fs = new FileStream(filepath, FileMode.Open);
            PolymerCollection<DegNucEnc, byte> outputPC;
            if (Path.GetExtension(filepath) == ".fastq")
            {
                outputPC = SequenceFileReader<DegNucEnc, byte>.ReadFASTQ(fs);
                foreach (string uid in outputPC.GetUIDs())
                    if (uid.Contains(' '))
                        outputPC.ResetUID(uid, uid.Split(' ')[0]);
            }
            else
                outputPC = SequenceFileReader<DegNucEnc, byte>.ReadFASTA(fs);
            PCInputDirectory = Directory.GetParent(filepath);
            outputPC.Name = Path.GetFileNameWithoutExtension(filepath);
            return outputPC;
        }
        /// <summary>
        /// Parses a whole NPMF text file into a collection of per-position probability vectors,
        /// named after the file, and records its folder.
        /// </summary>
        public PolymerCollection<PMFEnc, double[]> ReadNPMFCollection(string filepath)
        {
            PolymerCollection<PMFEnc, double[]> pc = SequenceFileReader.ReadNPMF(File.ReadAllText(filepath));
            PCInputDirectory = Directory.GetParent(filepath);
            pc.Name = Path.GetFileNameWithoutExtension(filepath);
            return pc;
        }
        /// <summary>
        /// Returns Tuple containing polymer collection string, name of polymer collection, 
        /// as well as sequence file format
        /// </summary>
        public Tuple<string,string,SequenceFileFormat> GetIMGTReferenceCollection()
        {
            // Searches the gene segment folder for a file matching "imgtrefseq*.fasta" and uses
            // the first entry returned. It returns null when none exists.
            string[] fileList = Directory.GetFiles(geneSegmentDirectory.FullName, "imgtrefseq*.fasta");
            if (fileList.Length == 0) return null;
            string refPCString = File.ReadAllText(fileList[0]);
            string refPCName = Path.GetFileNameWithoutExtension(fileList[0]);
            return new Tuple<string,string,SequenceFileFormat>(refPCString, refPCName, SequenceFileFormat.FASTA);
        }
        /// <summary>
        /// Returns Tuple containing polymer collection string, name of polymer collection, 
        /// as well as sequence file format
        /// </summary>
        public Tuple<string, string, SequenceFileFormat> GetMasterCollectionSequences()
        {
            // In .NET search patterns only * and ? are wildcards, so the brackets are literal and
            // match names like "Gene segment libraries[x].fasta". The last entry returned is used.
            string[] fileList = Directory.GetFiles(geneSegmentDirectory.FullName, "Gene segment libraries[*].fasta");
            if (fileList.Length == 0) return null;
            string refPCString = File.ReadAllText(fileList[fileList.Length-1]);
            string refPCName = Path.GetFileNameWithoutExtension(fileList[fileList.Length - 1]);
            return new Tuple<string, string, SequenceFileFormat>(refPCString, refPCName, SequenceFileFormat.FASTA);
        }
        public string GetMasterCollectionAnnotations(string version)
        {
            // The pattern has no wildcard, so this matches only the exact file name version +
            // "Annotations.txt". Example: version "v3" looks for "v3Annotations.txt". A missing
            // file yields null.
            string[] fileList = Directory.GetFiles(geneSegmentDirectory.FullName, version+"Annotations.txt");
            if (fileList.Length == 0) return null;
            return File.ReadAllText(fileList[0]);
        }
        /// <summary>
        /// Loads a recombination model by file name from the shared recombination model folder.
        /// </summary>
        public RecombinationModel GetRecombinationModel(string filename)
        {
            try
            {
                // The DirectoryInfo's string form is the relative path given in the constructor,
                // so this path also resolves against the working directory.
                return RecombinationModel.FromString(File.ReadAllText(recombinationModelDirectory + @"\" + filename));
            }
            catch (Exception ex) 
            { 
                // Any failure is rewrapped under the "not found" message, including a parse
                // failure of a file that exists. The real cause is in InnerException.
                throw new Exception("Rearrangment model file not found.", ex); 
            }
        }
        /// <summary>
        /// Converts polymer collection string, read from specified file.
        /// </summary>
        public PolymerCollection<U, T> ReadPolymerCollection<U,T>(string filename, SequenceFileFormat format = SequenceFileFormat.FASTA)
            where U : MonomerEncoder<T>, new()
        {
            return new PolymerCollection<U,T>(File.ReadAllText(filename), format);
        }
        /// <summary>
        /// load and return a table of file names for probability mutation matrix files.
        /// </summary>
        public Table GetMutationModelCatalog()
        {
            return new Table(mutationModelDirectory.ToString() + @"\MutationModelCatalog.txt");
        }
        public Table GetGeneSegmentCatalog()
        {
            return new Table(geneSegmentDirectory.ToString() + @"\GeneSegmentCatalog.txt");
        }
        public Table GetRecombinationModelCatalog()
        {
            return new Table(recombinationModelDirectory.ToString() + @"\RecombinationModelCatalog.txt");
        }
        /// <summary>
        /// The returned stream is open for reading and belongs to the caller, who must dispose it.
        /// Any open failure is rewrapped with the inner exception kept.
        /// </summary>
        public Stream GetMutationModelStream(string filename)
        {
            try
            {
                return File.OpenRead(mutationModelDirectory + @"\" + filename);
            }
            catch (Exception ex)
            {
                throw new Exception("Read mutation model failed.", ex);
            }
        }
        
        public string GetMutationModelString(string filename)
        {
            try
            {
                return File.ReadAllText(mutationModelDirectory + @"\" + filename);
            }
            catch (Exception ex)
            {
                throw new Exception("Read mutation model failed.", ex);
            }
        }
        /// <summary>
        /// returns string containing Newick tree info
        /// </summary>
        public string PromptForTreefile(string title = "")
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (title == "") dlg.Title = "Open Newick tree file.";
            else dlg.Title = title;
            dlg.Filter = "Newick files|*.nwk|all files|*.*";
            bool? result = dlg.ShowDialog();
            if (result == false) return string.Empty;
            string treeString = File.ReadAllText(dlg.FileName);
            inputDirectory = Directory.GetParent(dlg.FileName);
            return treeString;
        }
        /// <summary>
        /// Records the chosen file's folder as partitionDirectory before the Table is built.
        /// </summary>
        public Table PromptForConnectedComponentsFile()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Open ConnectedComponents.txt.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            bool? result = dlg.ShowDialog();
            if (result == false) return null;
            partitionDirectory = Directory.GetParent(dlg.FileName);
            return new Table(dlg.FileName);
        }
        /// <summary>
        /// Choosing a file also moves outputDirectory to that file's folder, so later relative
        /// writes land beside the chosen summary.
        /// </summary>
        public Dictionary<string, RecombinationParameters> PromptForRecombinationSummaryFile(string title = null)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (title == null) dlg.Title = "Open RecombinationSummary.txt.";
            else dlg.Title = title;
            dlg.Filter = "text files|*.txt|all files|*.*";
            bool? result = dlg.ShowDialog();
            if (result == false) return null;
            outputDirectory = Directory.GetParent(dlg.FileName);
            string RSString = File.ReadAllText(dlg.FileName);
            // A parse failure also returns null, so callers cannot tell it from a cancelled
            // dialog.
            try { return RecombinationParameters.FromString(RSString); }
            catch { return null; }
        }
        /// <summary>
        /// Returns the whole file text, or null on cancel, and records the file's folder in
        /// inputDirectory.
        /// </summary>
        public string PromptForTextFile(string promptMessage = "")
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (promptMessage == "") dlg.Title = "Open RecombinationSummary.txt.";
            else dlg.Title = promptMessage;
            dlg.Filter = "text files|*.txt|all files|*.*";
            bool? result = dlg.ShowDialog();
            if (result == false) return null;
            inputDirectory = Directory.GetParent(dlg.FileName);
            return File.ReadAllText(dlg.FileName);
        }
        /// <summary>
        /// Unlike the neighbouring prompts, this one leaves inputDirectory unchanged.
        /// </summary>
        public Table PromptForTable(string promptMessage = "")
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (promptMessage == "") dlg.Title = "Open RecombinationSummary.txt.";
            else dlg.Title = promptMessage;
            dlg.Filter = "text files|*.txt|all files|*.*";
            bool? result = dlg.ShowDialog();
            if (result == false) return null;
            return new Table(dlg.FileName);
        }
        /// <summary>
        /// Returns only the chosen path without reading the file. A custom filter must use the
        /// dialog's "label|pattern" pair syntax.
        /// </summary>
        public string PromptForFilename(string promptMessage = "", string filter = "")
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (promptMessage == "") dlg.Title = "Open RecombinationSummary.txt.";
            else dlg.Title = promptMessage;
            if (filter == "") dlg.Filter = "text files|*.txt|all files|*.*";
            else dlg.Filter = filter;
            bool? result = dlg.ShowDialog();
            if (result == false) return null;
            inputDirectory = Directory.GetParent(dlg.FileName);
            return dlg.FileName;
        }
        /// <summary>
        /// With several files selected, FileName holds just one of them, and inputDirectory is
        /// taken from that single file.
        /// </summary>
        public string[] PromptForFilenames(string promptMessage = "", string filter = "")
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (promptMessage == "") dlg.Title = "Open RecombinationSummary.txt.";
            else dlg.Title = promptMessage;
            if (filter == "") dlg.Filter = "text files|*.txt|all files|*.*";
            else dlg.Filter = filter;
            dlg.Multiselect = true;
            bool? result = dlg.ShowDialog();
            if (result == false) return null;
            inputDirectory = Directory.GetParent(dlg.FileName);
            return dlg.FileNames;
        }
        /// <summary>
        /// Open string table to text file. First row must be a header. Does not include an the
        /// ID column as present in text output files produced by analysis.
        /// </summary>
        /// <param name="filename">If empty string, prompts for file name. Otherwise
        /// opens the specified file.</param>
        public StringTable ReadStringTable(string filename = "", string promptMessage = "")
        {
            
            string stString;
            if (filename == "")
            {
                OpenFileDialog dlg = new OpenFileDialog();
                if (promptMessage == "")
                    dlg.Title = "Open text file containing string table (must have header row).";
                else dlg.Title = promptMessage;
                dlg.Filter = "text files|*.txt|all files|*.*";
                bool? result = dlg.ShowDialog();
                if (result == false) return null;
                stString = File.ReadAllText(dlg.FileName);
                inputDirectory = Directory.GetParent(dlg.FileName);
            }
            else
                stString = File.ReadAllText(filename);
            return StringTable.FromString(stString, '\t');
        }       
        /// <summary>
        /// Creates or overwrites the named file inside the current outputDirectory.
        /// </summary>
        public void WritePolymerCollection(string pcString, string filename)
        {
            using (StreamWriter writer = File.CreateText(outputDirectory.FullName + @"\" + filename))
            {
                writer.Write(pcString);
            }
        }
        /// <summary>
        /// Create file structure for Cloanalyst software. The base output directory is Environment.SpecialFolder.Personal.Cloanalyst.
        /// </summary>
        public void CreateFileSystem()
        {
            ResetOutputDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            // A separate DirectoryInfo is built, so later reassignments of outputDirectory leave
            // the base folder unchanged.
            baseDirectory = new DirectoryInfo(outputDirectory.FullName);
            runlogFilename = outputDirectory.FullName + @"\CloanalystLog.txt";
            // The logs are seeded with a header only when absent. Existing logs keep accumulating
            // across runs through the append methods.
            if (!File.Exists(runlogFilename)) File.WriteAllText(runlogFilename, RunInfo.Header);
            timingFilename = outputDirectory.FullName + @"\TimingLog.txt";
            if (!File.Exists(timingFilename))
                File.WriteAllText(timingFilename, "RunID\tTotalTime\r\n");
        }
        /// <summary>
        /// Overwrites the summary file set by SetOutputFiles. summaryFilename is null before that
        /// call.
        /// </summary>
        public void WriteRecombinationSummary(string rsString)
        {
            File.WriteAllText(summaryFilename, rsString);
        }
        /// <summary>
        /// Overwrites the mutations file set by SetOutputFiles.
        /// </summary>
        public void WriteMutations(string mutationString)
        {
            File.WriteAllText(mutationFilename, mutationString);
        }
        /// <summary>
        /// prompts the user for recombination model file. returns RecombinationModel object.
        /// </summary>
        public RecombinationModel PromptForRecombinationModel(ChainType chain)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = String.Format("Open recombination model for {0}. Click cancel to accept the null model with uniform probabilities.", Enum.GetName(typeof(ChainType), chain));
            dlg.Filter = "text files|*.txt|all files|*.*";
            bool? result = dlg.ShowDialog();
            if (result == false) return null;
            return RecombinationModel.FromString(File.ReadAllText(dlg.FileName));
        }      
        /// <summary>
        /// Write a text file to the output directory.
        /// </summary>
        /// <param name="filename">If relative = true, filename must begin with \; otherwise, the complete path must be specified.</param>
        /// <param name="text"></param>
        public void WriteText(string filename, string text, bool relative = true)
        {
            if (relative)
            {
                // Leading backslashes are trimmed because Path.Combine treats a name starting with
                // "\" as rooted and would drop the output folder. Example: "\run.txt" becomes
                // "<output>\run.txt".
                using (StreamWriter writer = File.CreateText(Path.Combine(OutputDirectory.FullName, filename.TrimStart('\\'))))
                {
                    writer.Write(text);
                }
            }
            else
            {
                using (StreamWriter writer = File.CreateText(filename))
                {
                    writer.Write(text);
                }
            }
        }
        /// <summary>
        /// Log the timing.
        /// </summary>
        /// <param name="ID">AnalysisID or InferenceID or Other ID.</param>
        public void WriteTiming(string ID, double time)
        {
            // "G3" keeps three significant digits, so 12.3456 is logged as "12.3". The row ends
            // with "\n", whereas the header written in CreateFileSystem ends with "\r\n".
            File.AppendAllText(timingFilename, ID+"\t"+time.ToString("G3")+"\n");
        }
        /// <summary>
        /// Appends a text file in the standard output directory.
        /// </summary>
        public void AppendText(string filename, string text)
        {
            using (StreamWriter writer = File.AppendText(outputDirectory.FullName + @"\" + filename))
            {
                writer.Write(text);
            }
        }
        /// <summary>
        /// directory selection dialog box. Returns directory path.
        /// </summary>
        /// <param name="description">The optional message appearing in the header of the dialog box.</param>
        /// <returns>The full path of the selected directory.</returns>
        public string PromptForDirectory(string description = "")
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = baseDirectory.FullName;
            if(description != "") dlg.Description = description;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.Cancel) return "";
            return dlg.SelectedPath;
        }
        /// <summary>
        /// Writes one line per exception string under a tab-separated header, overwriting any
        /// earlier file. An empty list writes nothing and leaves an existing file untouched.
        /// </summary>
        public void WriteExceptions(List<string> exceptions)
        {
            if (exceptions.Count == 0) return;
            using (StreamWriter writer = File.CreateText(exceptionFilename))
            {
                writer.WriteLine("UID\tException message\tStack trace\n");
                foreach (string ex in exceptions)
                {
                    writer.WriteLine(ex);
                }
            }
        }
        /// <summary>
        /// Writes run parameters, etc. to file.
        /// </summary>
        public void WriteRearrangmentAnalysisRunInfo(RunInfo runInfo)
        {
            File.AppendAllText(runlogFilename, runInfo.ToString());
        }
        /// <summary>
        /// Output a partition of B cell sequences in Portable Cloanalyst format.
        /// </summary>
        public void WritePartition(List<Cloan> cloans)
        {
            // CreateDirectory returns the existing folder if it exists, so rerunning overwrites
            // files clone by clone.
            DirectoryInfo paDirectory = Directory.CreateDirectory(Path.Combine(outputDirectory.FullName, @"Partition"));
            for (int i = 0; i < cloans.Count; i++)
            {
                Cloan cloan = cloans[i];
                DirectoryInfo cloneDirectory = Directory.CreateDirectory(paDirectory.FullName + @"\Clone" + i);
                // Paired clones get both heavy and light output. Each chain is
                // written three times: as an NPMF of PMFs, as a FASTA alignment and as a Newick
                // clonogram.
                if (cloan.ClonType == CloneType.HeavyOnly | cloan.ClonType == CloneType.PairedKappa | cloan.ClonType == CloneType.PairedLambda)
                {
                    // Each light-chain type writes into the same clone folder as the heavy chain,
                    // with file names prefixed by the chain name.
                    string heavyIntermStr = Writer.WriteNPMF(cloan.HeavyChainAlignment.ToPMFs());
                    File.WriteAllText(Path.Combine(cloneDirectory.FullName, "HeavyIntermediates.npmf"), heavyIntermStr);
                    heavyIntermStr = cloan.HeavyChainAlignment.ToString(SequenceFileFormat.FASTA);
                    File.WriteAllText(Path.Combine(cloneDirectory.FullName, @"HeavyIntermediates.fasta"), heavyIntermStr);
                    File.WriteAllText(Path.Combine(cloneDirectory.FullName, @"HeavyClonogram.nwk"), cloan.HTreeDescriptor);
                }
                if (cloan.ClonType == CloneType.KappaOnly | cloan.ClonType == CloneType.LambdaOnly | cloan.ClonType == CloneType.PairedKappa | cloan.ClonType == CloneType.PairedLambda)
                {
                    string lightIntermStr = Writer.WriteNPMF(cloan.LightChainAlignment.ToPMFs());
                    string chainType = "";
                    // PairedKappa clones are labelled Kappa. PairedLambda clones and lambda-only clones
                    // fall through to Lambda.
                    if (cloan.ClonType == CloneType.KappaOnly | cloan.ClonType == CloneType.PairedKappa) chainType = "Kappa";
                    else chainType = "Lambda";
                    File.WriteAllText(Path.Combine(cloneDirectory.FullName, chainType + "Intermediates.npmf"), lightIntermStr);
                    lightIntermStr = cloan.LightChainAlignment.ToString(SequenceFileFormat.FASTA);
                    File.WriteAllText(Path.Combine(cloneDirectory.FullName, chainType + "Intermediates.fasta"), lightIntermStr);
                    File.WriteAllText(Path.Combine(cloneDirectory.FullName, chainType + "Clonogram.nwk"), cloan.LTreeDescriptor);
                }
            }
        }
        /// <summary>
        /// Starts a named run. Example: identifier "Run5" makes "&lt;base&gt;\Run5", and the
        /// summary, mutation and exception files go inside it. The folder is created if missing.
        /// </summary>
        public void SetOutputFiles(string identifier)
        {
            outputDirectory = Directory.CreateDirectory(baseDirectory.FullName + "\\" + identifier);
            summaryFilename = outputDirectory.FullName + @"\RecombinationSummaries.txt";
            mutationFilename = outputDirectory.FullName + @"\Mutations.txt";
            exceptionFilename = outputDirectory.FullName + @"\Exceptions.txt";
        }
        /// <summary>
        /// Uses whatever outputDirectory is current, so call SetOutputFiles first if partition
        /// results should go into a run subfolder.
        /// </summary>
        public void SetPartitionFiles()
        {
            cloneSummaryFilename = Path.Combine(outputDirectory.FullName, "CloneSummary.txt");
            cloneAssignmentFilename = Path.Combine(outputDirectory.FullName, "CloneAssignments.txt");
            logFilename = Path.Combine(outputDirectory.FullName, "PartitionLog.txt");
            exceptionFilename = Path.Combine(outputDirectory.FullName, "Exceptions.txt");
            ucaComparisonsFilename = Path.Combine(outputDirectory.FullName, "UCAComparisons.txt");
        }
        /// <summary>
        /// Writes two tab-separated files: CloneSummary.txt with one row per clone, and
        /// CloneAssignments.txt mapping each member UID to its clone. Both use the same "C" + index
        /// IDs, so the first clone is C0 in both.
        /// </summary>
        public void WritePartitionInformation(List<Cloan> cloans)
        {
            StringBuilder summary = new StringBuilder();
            summary.AppendLine("CloneID\tNo.Members\tMDL\thV\thJ\tLlJ\tlV");
            for (int i = 0; i < cloans.Count; i++)
            {
                // The MDL column is the sum of the heavy and light values.
                summary.Append(String.Format("C{0}\t{1}\t{2}", i, cloans[i].Count, cloans[i].MDLH + cloans[i].MDLL));
                // Kappa-only and lambda-only clones have no heavy-chain data, so two empty columns
                // keep the seven-column layout.
                if (cloans[i].ClonType != CloneType.KappaOnly && cloans[i].ClonType != CloneType.LambdaOnly)
                {
                    // The marginals are reordered in place, and the column reports the first key
                    // after that ordering. The clone's own dictionaries stay reordered afterwards.
                    DictionarySorter<string>.SortDictionary(cloans[i].HGSM.VMarginals);
                    DictionarySorter<string>.SortDictionary(cloans[i].HGSM.JMarginals);
                    summary.Append(String.Format("\t{0}\t{1}",cloans[i].HGSM.VMarginals.First().Key, cloans[i].HGSM.JMarginals.First().Key));
                }
                else
                {
                    summary.Append("\t\t");
                }
                // Heavy-only clones have no light-chain data, so the light columns stay blank.
                // Every other clone type, including both paired types, must have LGSM set.
                if (cloans[i].ClonType != CloneType.HeavyOnly)
                {
                    DictionarySorter<string>.SortDictionary(cloans[i].LGSM.VMarginals);
                    DictionarySorter<string>.SortDictionary(cloans[i].LGSM.JMarginals);
                    summary.AppendLine(String.Format("\t{0}\t{1}", cloans[i].LGSM.VMarginals.First().Key, cloans[i].LGSM.JMarginals.First().Key));
                }
                else
                {
                    summary.AppendLine("\t\t");
                }
            }
            // Needs SetPartitionFiles to have run. Otherwise cloneSummaryFilename is null.
            File.WriteAllText(cloneSummaryFilename, summary.ToString());
            summary.Clear();
            summary.AppendLine("UID\tCloneID");
            for (int i = 0; i < cloans.Count; i++)
            {
                // One row per key of UIDKey. A UID keyed in two clones would appear twice with
                // different clone IDs.
                foreach (string uid in cloans[i].UIDKey.Keys)
                {
                    summary.AppendLine(String.Format("{0}\tC{1}", uid, i));
                }
            }
            File.WriteAllText(cloneAssignmentFilename, summary.ToString());
        }
        /// <summary>
        /// Each key becomes the first column as given. Every value array needs at least two
        /// entries, used as the heavy and light scores.
        /// </summary>
        public void WriteUCAComparisons(Dictionary<string, double[]> comparisons)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Clone 1\tClone 2\tAlignmentScore.H\tAlignmentScore.L");
            foreach (string key in comparisons.Keys)
            {
                sb.AppendLine(key + '\t' + comparisons[key][0] + '\t' + comparisons[key][1]);
            }
            File.WriteAllText(ucaComparisonsFilename, sb.ToString());
        }
        /// <summary>
        /// With no argument, lists subfolders of inputDirectory, which must have been set by an
        /// earlier prompt.
        /// </summary>
        public string[] GetDirectories(string basePath = "")
        {
            if (basePath == "") return Directory.GetDirectories(inputDirectory.FullName);
            return Directory.GetDirectories(basePath);
        }
        /// <summary>
        /// Check if a file exists in the given directory.
        /// </summary>
        /// <param name="filename">If relative = true, prepends the input directory to the filename.</param>
        public bool FileExists(string filename, bool relative = true)
        {
            // Relative names are joined with a backslash by plain concatenation, so they should
            // not start with one.
            return File.Exists((relative ? inputDirectory.FullName + @"\" : "") + filename);
        }
        /// <summary>
        /// Opens specified text file in the given directory.
        /// </summary>
        /// <param name="filename">If relative = true, prepends the input directory to the filename.</param>
        public string ReadText(string filename, bool relative = true)
        {
            string nameString = (relative ? inputDirectory.FullName + @"\" : "") + filename;
            // Only FileLoadException is rewrapped. Missing files and other IO errors propagate
            // unchanged.
            try { return File.ReadAllText(nameString); }
            catch (FileLoadException ex) { throw new FileLoadException("File could not be opened.", ex); }
        }
        /// <summary>
        /// Reports whether the file can be opened for exclusive reading.
        /// </summary>
        protected virtual bool FileIsLocked(FileInfo file)
        {
            FileStream stream = null;
            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                // FileNotFoundException derives from IOException, so a missing file also reports
                // true. Non-IO failures such as access denial propagate.
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return false;
        }
        /// <summary>
        /// An empty filename makes ReadStringTable prompt with the given title.
        /// </summary>
        public ScoreManager2<RecombinationParameters> ReadRecombinationParameters(string filename = "")
        {
            return RecombinationParameters.FromStringTable(ReadStringTable(filename, "Open RecombinationParameters.txt"));
        }
        /// <summary>
        /// The dictionary keys are the VRG region IDs (FR1, CDR1,...) and the values are dictionaries (string,double).
        /// The dictionary in the values has keys S and R which represent synonymous and replacement mutations.
        /// Values are normalized by the total over all regions except FR4 and CDR3.
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, double>>> ReadEstimatedMutationsTable()
        {
            Dictionary<string, Dictionary<string, Dictionary<string, double>>> returnDictionary = new Dictionary<string, Dictionary<string, Dictionary<string, double>>>();
            StringTable st = ReadStringTable("", "Open the estimated mutations table.");
            if (st == null) return null;
            string[] regionNames = Enum.GetNames(typeof(VRGRegion));
            string[] groupNames = new string[] { "FR", "CDR" };
            // Columns are looked up as region name plus ".S" or ".R". A cell that fails to parse
            // counts as 0.
            for (int i = 0; i < st.NRows; i++)//for each clone
            {
                Dictionary<string, Dictionary<string, double>> clonePatternTable = new Dictionary<string, Dictionary<string, double>>();
                foreach (string key in regionNames)
                {
                    clonePatternTable.Add(key, new Dictionary<string, double>());
                    clonePatternTable[key].Add("S", 0);
                    clonePatternTable[key].Add("R", 0);
                }
                double total = 0;
                foreach (string key in clonePatternTable.Keys.ToArray())
                {
                    double val = 0;
                    double.TryParse(st[key + ".S", i], out val);
                    clonePatternTable[key]["S"] = val;
                    // FR4 and CDR3 are left out of the total, yet are still divided by it below.
                    // Example: FR1.S=2, FR1.R=3, CDR1.R=5, FR4.S=5 gives total 10, FR1.S 0.2 and
                    // FR4.S 0.5.
                    if (key != "FR4" && key != "CDR3") total += val;
                    double.TryParse(st[key + ".R", i], out val);
                    clonePatternTable[key]["R"] = val;
                    if (key != "FR4" && key != "CDR3") total += val;
                }
                // If every counted value is zero, 0/0 makes every region entry NaN, and those NaNs
                // then carry into the group sums.
                foreach (string key in clonePatternTable.Keys.ToArray())
                {
                    clonePatternTable[key]["S"] /= total;
                    clonePatternTable[key]["R"] /= total;
                }
                // Group entries are added only after normalization, so they hold sums of
                // already-normalized values. Their names must not clash with a region name, or Add
                // throws.
                foreach (string key in groupNames)
                {
                    clonePatternTable.Add(key, new Dictionary<string, double>());
                    clonePatternTable[key].Add("S", 0);
                    clonePatternTable[key].Add("R", 0);
                }
                foreach (string key in regionNames)//sum group values
                {
                    // RegionGroups must map every region to "FR" or "CDR". Any other group name is
                    // not a key here and the lookup throws. In the example above, FR group S is
                    // 0.2 + 0.5 = 0.7.
                    string groupKey = ClonalAnalysisManager.RegionGroups[(VRGRegion)Enum.Parse(typeof(VRGRegion), key)];
                    clonePatternTable[groupKey]["S"] += clonePatternTable[key]["S"];
                    clonePatternTable[groupKey]["R"] += clonePatternTable[key]["R"];
                }
                // A repeated UID in the table makes Add throw.
                returnDictionary.Add(st["VRG.UID", i], clonePatternTable);
            }
            return returnDictionary;
        }
    }
}
