/*
 * Loads a master gene segment collection and its annotations through the FileManager, then builds
 * immunoglobulin gene segment libraries, keyed species → chain → version name. FManager, and any
 * MaxPExtension or IncludeDComplements values, must be set before InitializeGeneSegmentLibraries
 * runs, because that method reads the file manager and copies both options into its builder.
 * SelectedSpecies and the per-chain library names then decide which library
 * SelectedGeneSegmentLibrary returns and which saveGeneSegmentLibrary writes as FASTA files.
 * CreateLibrary and AddGeneSegmentLibrary build and register extra libraries from supplied
 * sequences. StructureVolumeAsymmetric scores every pair of sequences in a volume by alignment and
 * serializes the resulting search tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ARALib;
using CalriVan;
using TBKMath;

namespace Cloanalyst
{
    public class GeneSegmentLibraryProvider
    {
        /// <summary>
        /// Built from the FileManager's master sequences. Its Name is the database ID taken from
        /// the brackets in the source filename, and that name prefixes every version name built
        /// from it.
        /// </summary>
        private PolymerCollection<DegNucEnc, byte> masterCollection;
        /// <summary>
        /// Keys are the sequence UIDs used to index masterCollection. Excluded UIDs and
        /// CreateLibrary's lookups rely on that match.
        /// </summary>
        private Dictionary<string, GeneSegmentAnnotation> masterAnnotations;
        /// <summary>
        /// species → chain → version name → library. Every entry added here has a matching name
        /// appended to availableLibraries under the same species and chain.
        /// </summary>
        private Dictionary<string, Dictionary<ChainType, Dictionary<string, GeneSegmentLibrary<DegNucEnc, byte>>>> gsLibraries;
        private List<string> availableSpecies;
        /// <summary>
        /// Names only, in the order libraries were added. It is kept in step with gsLibraries so
        /// callers can list choices without touching the libraries.
        /// </summary>
        private Dictionary<string, Dictionary<ChainType, List<string>>> availableLibraries;
        private FileManager fManager;
        /// <summary>
        /// Only copied into a builder when one is created. A change after initialization affects
        /// CreateLibrary but not libraries already built.
        /// </summary>
        private bool includeDComplements;

        public List<string> AvailableSpecies
        {
            get { return this.availableSpecies; }
        }

        /// <summary>
        /// Unknown species or chain gives a new empty list rather than an exception. A known pair
        /// returns the stored list itself, so a caller that edits it changes the provider's list.
        /// </summary>
        public List<string> AvailableLibraries(string species, ChainType chain) 
        {
            if (this.availableLibraries.ContainsKey(species) && this.availableLibraries[species].ContainsKey(chain)) 
            {
                return this.availableLibraries[species][chain];
            }

            return new List<string>();
        }

        public FileManager FManager
        {
            set { fManager = value; }
        }

        /// <summary>
        /// Default 4. Copied into every GeneSegmentLibraryBuilder this class creates.
        /// </summary>
        private int maxPExtension = 4;

        public int MaxPExtension
        {
            get { return maxPExtension; }
            set { maxPExtension = value; }
        }

        public bool IncludeDComplements
        {
            get { return includeDComplements; }
            set { includeDComplements = value; }
        }

        private string selectedSpecies;

        public string SelectedSpecies
        {
            get { return selectedSpecies; }
            set { selectedSpecies = value; }
        }

        /// <summary>
        /// Created in InitializeGeneSegmentLibraries with an empty name for every ChainType, so the
        /// three name properties throw NullReferenceException before that call. An empty name also
        /// matches no registered library, so SelectedGeneSegmentLibrary throws KeyNotFoundException
        /// until a registered name is assigned.
        /// </summary>
        private Dictionary<ChainType, string> selectedLibraryName;

        public string SelectedHeavyLibraryName
        {
            get { return selectedLibraryName[ChainType.Heavy]; }
            set { selectedLibraryName[ChainType.Heavy] = value; }
        }

        public string SelectedKappaLibraryName
        {
            get { return selectedLibraryName[ChainType.Kappa]; }
            set { selectedLibraryName[ChainType.Kappa] = value; }
        }

        public string SelectedLambdaLibraryName
        {
            get { return selectedLibraryName[ChainType.Lambda]; }
            set { selectedLibraryName[ChainType.Lambda] = value; }
        }

        /// <summary>
        /// Create GeneSegmentLibrary objects that represent the volumes 
        /// of gene segments to be pulled from when making a diversity library
        /// </summary>
        public void InitializeGeneSegmentLibraries()
        {
            // All containers are recreated here. Calling this again drops every library registered
            // earlier, including those added with AddGeneSegmentLibrary.
            this.selectedLibraryName = new Dictionary<ChainType, string>();
            foreach (ChainType ct in Enum.GetValues(typeof(ChainType))) 
            {
                this.selectedLibraryName.Add(ct, String.Empty);
            }
            this.gsLibraries = new Dictionary<string, Dictionary<ChainType, Dictionary<string, GeneSegmentLibrary<DegNucEnc, byte>>>>();
            this.availableSpecies = new List<string>();
            this.availableLibraries = new Dictionary<string, Dictionary<ChainType, List<string>>>();

            /* Need to load in the Master Collection */
            Tuple<string, string, SequenceFileFormat> ret = fManager.GetMasterCollectionSequences();
            // Item1 is the sequence text and Item3 its format, both passed to the collection.
            // Item2 is the filename, used for the database ID and to find the matching
            // annotations.
            if (ret == null)
            {
                throw new Exception("Master gene segment sequence collection was not loaded.");
            }

            masterCollection = new PolymerCollection<DegNucEnc, byte>(ret.Item1, ret.Item3);
            // The ID is the text between the first '[' and the first ']'. A filename with no
            // brackets gives "NO ID", so version names become e.g. "NO ID Unf".
            string dbID = this.getDBID(ret.Item2);
            if (dbID == null) { dbID = "NO ID"; }
            masterCollection.Name = dbID;
            string anno = fManager.GetMasterCollectionAnnotations(ret.Item2);
            if (anno == null)
            {
                throw new Exception("Master annotations not found.");
            }

            masterAnnotations = GeneSegmentAnnotation.FromString(anno);
            // One builder serves all three passes below. Its options are set once, before the
            // first BuildLibrary call.
            GeneSegmentLibraryBuilder<DegNucEnc, byte> gsLibraryBuilder = new GeneSegmentLibraryBuilder<DegNucEnc, byte>(masterCollection, masterAnnotations);
            gsLibraryBuilder.MaxPExtension = maxPExtension;
            gsLibraryBuilder.IncludeDComplements = includeDComplements;

            // This pass only creates empty containers for every species and chain found in the
            // annotations. The later passes therefore build exactly one library of each kind per
            // species/chain pair that has at least one annotation.
            foreach (KeyValuePair<string, GeneSegmentAnnotation> kvp in masterAnnotations)
            {
                if (!this.availableSpecies.Contains(kvp.Value.Species))
                {
                    availableSpecies.Add(kvp.Value.Species);
                }
                if (!this.availableLibraries.ContainsKey(kvp.Value.Species)) 
                {
                    this.availableLibraries.Add(kvp.Value.Species, new Dictionary<ChainType, List<string>>());
                }
                if (!this.gsLibraries.ContainsKey(kvp.Value.Species)) 
                {
                    this.gsLibraries.Add(kvp.Value.Species, new Dictionary<ChainType, Dictionary<string, GeneSegmentLibrary<DegNucEnc, byte>>>());
                }

                ChainType chain;
                // Any locus code other than H, K or L is filed under Undetermined, so unexpected codes
                // do not throw.
                if (kvp.Value.Locus == "H") { chain = ChainType.Heavy; }
                else if (kvp.Value.Locus == "K") { chain = ChainType.Kappa; }
                else if (kvp.Value.Locus == "L") { chain = ChainType.Lambda; }
                else { chain = ChainType.Undetermined; }

                // all of these sequences should come from the master annotation and can be used to make the unfiltered and filtered/coding libraries
                if (!this.availableLibraries[kvp.Value.Species].ContainsKey(chain)) {
                    this.availableLibraries[kvp.Value.Species].Add(chain, new List<string>());
                }
                if (!this.gsLibraries[kvp.Value.Species].ContainsKey(chain)) {
                    this.gsLibraries[kvp.Value.Species].Add(chain, new Dictionary<string, GeneSegmentLibrary<DegNucEnc, byte>>());
                }
            }


            // The unfiltered library can be used "as is"
            foreach (string species in this.gsLibraries.Keys)
            {
                foreach (ChainType chainType in this.gsLibraries[species].Keys)
                {
                    // unfiltered
                    string version = masterCollection.Name + " Unf";
                    // The unfiltered library gets no structure trees and no exclude list. Unlike
                    // the filtered variants, it is registered even when it has no volumes.
                    GeneSegmentLibrary<DegNucEnc, byte> gsLib = gsLibraryBuilder.BuildLibrary(species, chainType, null);
                    gsLib.Name = version;
                    this.gsLibraries[species][chainType].Add(version, gsLib);
                    this.availableLibraries[species][chainType].Add(version);
                }
            }


            // Sequences that are not functional, complete at both ends and pure are excluded
            // from the filtered libraries.

            foreach (string species in this.gsLibraries.Keys)
            {
                foreach (ChainType chainType in this.gsLibraries[species].Keys)
                {
                    // Holds master UIDs dropped from this species/chain's filtered library.
                    List<string> exclude = new List<string>();
                    // The locus letter is the first letter of the enum name, so Heavy gives "H",
                    // Kappa gives "K" and Lambda gives "L". This matches the annotation Locus
                    // codes. Undetermined gives "U", which no annotation parsed above maps to, so that
                    // chain's exclude list stays empty.
                    string locus = Enum.GetName(typeof(ChainType), chainType).Substring(0, 1);
                    // uses the raw alleles
                    string version = masterCollection.Name + " FPC";
                    foreach (KeyValuePair<string, GeneSegmentAnnotation> kvp in masterAnnotations)
                    {
                        // A missing (null) functionality or completeness flag excludes a sequence
                        // just as false does. IsPure is only compared with false, with no separate
                        // null test.
                        if (kvp.Value.Locus == locus && kvp.Value.Species == species
                            && (kvp.Value.Functionality is null || kvp.Value.Functionality == false 
                            || kvp.Value.IsComplete3Prime is null || kvp.Value.IsComplete3Prime == false
                            || kvp.Value.IsComplete5Prime is null || kvp.Value.IsComplete5Prime == false
                            || kvp.Value.IsPure == false))
                        {
                            exclude.Add(kvp.Key);
                        }
                    }
                    // The trees are requested under the name "<ID> FPC", before "-S" is appended.
                    // The FileManager lookup key therefore differs from the registered name "<ID>
                    // FPC-S".
                    Dictionary<SegmentType, Tree<bool>> sAsymms = fManager.GetStructureTrees(species, chainType, version);
                    GeneSegmentLibrary<DegNucEnc, byte> gsLib = gsLibraryBuilder.BuildLibrary(species, chainType, sAsymms, exclude);
                    version += "-S";
                    // Filtered libraries left with no volumes are not registered, so a
                    // species/chain may list only its "Unf" version.
                    if (gsLib.GeneSegmentVolumes.Count != 0)
                    {
                        gsLib.Name = version;
                        this.gsLibraries[species][chainType].Add(version, gsLib);
                        this.availableLibraries[species][chainType].Add(version);
                    }
                }
            }

            // same filter, without structure trees
            foreach (string species in this.gsLibraries.Keys)
            {
                foreach (ChainType chainType in this.gsLibraries[species].Keys)
                {
                    List<string> exclude = new List<string>();
                    string locus = Enum.GetName(typeof(ChainType), chainType).Substring(0, 1);
                    // uses the raw alleles
                    string version = masterCollection.Name + " FPC-F";
                    foreach (KeyValuePair<string, GeneSegmentAnnotation> kvp in masterAnnotations)
                    {
                        if (kvp.Value.Locus == locus && kvp.Value.Species == species
                            && (kvp.Value.Functionality is null || kvp.Value.Functionality == false
                            || kvp.Value.IsComplete3Prime is null || kvp.Value.IsComplete3Prime == false
                            || kvp.Value.IsComplete5Prime is null || kvp.Value.IsComplete5Prime == false
                            || kvp.Value.IsPure == false))
                        {
                            exclude.Add(kvp.Key);
                        }
                    }
                    GeneSegmentLibrary<DegNucEnc, byte> gsLib = gsLibraryBuilder.BuildLibrary(species, chainType, null, exclude);
                    gsLib.Name = version;
                    if (gsLib.GeneSegmentVolumes.Count != 0)
                    {
                        this.gsLibraries[species][chainType].Add(version, gsLib);
                        this.availableLibraries[species][chainType].Add(version);
                    }
                }
            }
            
        }

        /// <summary>
        /// Returns the currently selected gene segment library for the provided chain
        /// </summary>
        /// <param name="chainType"></param>
        /// <returns></returns>
        public GeneSegmentLibrary<DegNucEnc, byte> SelectedGeneSegmentLibrary(ChainType chainType) 
        {
            // Every branch indexes three dictionaries in turn. An unknown species, a chain absent
            // for that species, or an unregistered name throws KeyNotFoundException.
            if (chainType == ChainType.Heavy)
            {
                return this.gsLibraries[this.selectedSpecies][chainType][this.selectedLibraryName[ChainType.Heavy]];
            }
            else if (chainType == ChainType.Kappa)
            {
                return this.gsLibraries[this.selectedSpecies][chainType][this.selectedLibraryName[ChainType.Kappa]];
            }
            else
            {
                // Any chain other than Heavy or Kappa, including Undetermined, is looked up with the
                // Lambda selection name.
                return this.gsLibraries[this.selectedSpecies][chainType][this.selectedLibraryName[ChainType.Lambda]];
            }
        }

        /// <summary>
        /// Returns null when either bracket is absent. For "[ab] x.fa", open is 0 and close is 3,
        /// so Substring(1, 2) gives "ab".
        /// </summary>
        private string getDBID(string filename)
        {
            int open = filename.IndexOf('[');
            if (open < 0) { return null; }
            int close = filename.IndexOf(']');
            if (close < 0) { return null; }
            return filename.Substring(open + 1, close - open - 1);
        }

        /// <summary>
        /// Writes the selected library's V and J volumes as FASTA, plus D for Heavy only. Any chain
        /// other than Heavy or Kappa falls to the else branch and uses the Lambda selection. Each
        /// header is the segment name, '|' and its UID, and each filename is "[&lt;library&gt;]
        /// &lt;species&gt;IG?V.fasta" with no space between species and locus code.
        /// </summary>
        public void saveGeneSegmentLibrary(ChainType chain)
        {
            PolymerCollection<DegNucEnc, byte> pc = new PolymerCollection<DegNucEnc, byte>();
            if(chain == ChainType.Heavy)
            {
                foreach (KeyValuePair<string, GeneSegment<DegNucEnc, byte>> kvp in SelectedGeneSegmentLibrary(ChainType.Heavy).GeneSegmentVolumes[SegmentType.V].GeneSegments)
                {
                    Polymer<DegNucEnc, byte> pol = new Polymer<DegNucEnc, byte>(kvp.Value.Name + "|" + kvp.Key, kvp.Value.Seq);
                    // Subsequence gets start 0 and end Length − PExtensionLength − 1, so the V
                    // copy loses its trailing PExtensionLength region. For example, length 300
                    // with extension 4 gives bounds 0 to 295.
                    pol.Seq = pol.Subsequence(0, pol.Seq.Length - kvp.Value.PExtensionLength - 1);
                    pc.AddMember(pol);
                }
                pc.Name = "[" + this.selectedLibraryName[ChainType.Heavy] + "] " + this.selectedSpecies + "IGHV.fasta";
                fManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTA), pc.Name);
                // A fresh collection per volume keeps V, J and D members in separate files.
                pc = new PolymerCollection<DegNucEnc, byte>();
                foreach (KeyValuePair<string, GeneSegment<DegNucEnc, byte>> kvp in SelectedGeneSegmentLibrary(ChainType.Heavy).GeneSegmentVolumes[SegmentType.J].GeneSegments)
                {
                    Polymer<DegNucEnc, byte> pol = new Polymer<DegNucEnc, byte>(kvp.Value.Name + "|" + kvp.Key, kvp.Value.Seq);
                    // J copies are cut at the front instead: bounds run from PExtensionLength to
                    // Length − 1.
                    pol.Seq = pol.Subsequence(kvp.Value.PExtensionLength, pol.Seq.Length - 1);
                    pc.AddMember(pol);
                }
                pc.Name = "[" + this.selectedLibraryName[ChainType.Heavy] + "] " + this.selectedSpecies + "IGHJ.fasta";
                fManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTA), pc.Name);
                pc = new PolymerCollection<DegNucEnc, byte>();
                foreach (KeyValuePair<string, GeneSegment<DegNucEnc, byte>> kvp in SelectedGeneSegmentLibrary(ChainType.Heavy).GeneSegmentVolumes[SegmentType.D].GeneSegments)
                {
                    Polymer<DegNucEnc, byte> pol = new Polymer<DegNucEnc, byte>(kvp.Value.Name + "|" + kvp.Key, kvp.Value.Seq);
                    // D copies are cut at both ends by PExtensionLength. For example, length 20
                    // with extension 4 gives bounds 4 to 15.
                    pol.Seq = pol.Subsequence(kvp.Value.PExtensionLength, pol.Seq.Length - kvp.Value.PExtensionLength - 1);
                    pc.AddMember(pol);
                }
                pc.Name = "[" + this.selectedLibraryName[ChainType.Heavy] + "] " + this.selectedSpecies + "IGHD.fasta";
                fManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTA), pc.Name);
            }
            else if(chain == ChainType.Kappa){
                foreach (KeyValuePair<string, GeneSegment<DegNucEnc, byte>> kvp in SelectedGeneSegmentLibrary(ChainType.Kappa).GeneSegmentVolumes[SegmentType.V].GeneSegments)
                {
                    Polymer<DegNucEnc, byte> pol = new Polymer<DegNucEnc, byte>(kvp.Value.Name + "|" + kvp.Key, kvp.Value.Seq);
                    pol.Seq = pol.Subsequence(0, pol.Seq.Length - kvp.Value.PExtensionLength - 1);
                    pc.AddMember(pol);
                }
                pc.Name = "[" + this.selectedLibraryName[ChainType.Kappa] + "] " + this.selectedSpecies + "IGKV.fasta";
                fManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTA), pc.Name);
                pc = new PolymerCollection<DegNucEnc, byte>();
                foreach (KeyValuePair<string, GeneSegment<DegNucEnc, byte>> kvp in SelectedGeneSegmentLibrary(ChainType.Kappa).GeneSegmentVolumes[SegmentType.J].GeneSegments)
                {
                    Polymer<DegNucEnc, byte> pol = new Polymer<DegNucEnc, byte>(kvp.Value.Name + "|" + kvp.Key, kvp.Value.Seq);
                    pol.Seq = pol.Subsequence(kvp.Value.PExtensionLength, pol.Seq.Length - 1);
                    pc.AddMember(pol);
                }
                pc.Name = "[" + this.selectedLibraryName[ChainType.Kappa] + "] " + this.selectedSpecies + "IGKJ.fasta";
                fManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTA), pc.Name);
            }
            else
            {
                foreach (KeyValuePair<string, GeneSegment<DegNucEnc, byte>> kvp in SelectedGeneSegmentLibrary(ChainType.Lambda).GeneSegmentVolumes[SegmentType.V].GeneSegments)
                {
                    Polymer<DegNucEnc, byte> pol = new Polymer<DegNucEnc, byte>(kvp.Value.Name + "|" + kvp.Key, kvp.Value.Seq);
                    pol.Seq = pol.Subsequence(0, pol.Seq.Length - kvp.Value.PExtensionLength - 1);
                    pc.AddMember(pol);
                }
                pc.Name = "[" + this.selectedLibraryName[ChainType.Lambda] + "] " + this.selectedSpecies + "IGLV.fasta";
                fManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTA), pc.Name);
                pc = new PolymerCollection<DegNucEnc, byte>();
                foreach (KeyValuePair<string, GeneSegment<DegNucEnc, byte>> kvp in SelectedGeneSegmentLibrary(ChainType.Lambda).GeneSegmentVolumes[SegmentType.J].GeneSegments)
                {
                    Polymer<DegNucEnc, byte> pol = new Polymer<DegNucEnc, byte>(kvp.Value.Name + "|" + kvp.Key, kvp.Value.Seq);
                    pol.Seq = pol.Subsequence(kvp.Value.PExtensionLength, pol.Seq.Length - 1);
                    pc.AddMember(pol);
                }
                pc.Name = "[" + this.selectedLibraryName[ChainType.Lambda] + "] " + this.selectedSpecies + "IGLJ.fasta";
                fManager.WritePolymerCollection(pc.ToString(SequenceFileFormat.FASTA), pc.Name);
            }
        }

        /// <summary>
        /// Scores every pair of sequences and builds an asymmetric search tree over the UIDs. It
        /// refines the tree, then returns the tree descriptor, "$", a UID/compatibility table, "$",
        /// and for each UID two tab-separated lines: keys, then values. The scoring step rewrites
        /// the volume's UIDs, so the caller's collection is changed.
        /// </summary>
        public static string StructureVolumeAsymmetric(PolymerCollection<DegNucEnc, byte> volume)
        {
            Tuple<Dictionary<string, Dictionary<string, double>>, Dictionary<string, Dictionary<string, bool>>> pairs = GeneSegmentLibraryProvider.computeAsymmetricPairwiseScores(volume);
            // GetUIDs is read only after scoring has reset the UIDs. The tree's UIDs therefore
            // match the keys of the score dictionaries.
            SearchTreeAsymmetric<string> sTree = new SearchTreeAsymmetric<string>(new HashSet<string>(volume.GetUIDs()), pairs.Item1);
            int mbs = sTree.ComputeMaxBlockSize();

            // Refinement repeats until no block holds more than one UID.
            while (mbs > 1)
            {
                sTree.Refine();
                mbs = sTree.ComputeMaxBlockSize();
            }

            /* Get the compatibilities */
            Dictionary<string, bool> compats = new Dictionary<string, bool>();
            // The compatibility flags all come from rcScores, which the scoring step fills only
            // with false.
            sTree.AllocateCompatibilities(pairs.Item2, compats);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("UID\tCompatibility");
            foreach (
                KeyValuePair<string, bool> kvp in compats)
            {
                sb.AppendLine(kvp.Key + "\t" + kvp.Value.ToString());
            }

            // Two rows are written per UID so the column names and their values line up by
            // position.
            Dictionary<string, Dictionary<string, double>> cVals = SearchTreeAsymmetric<string>.ExamineTracebacks(sTree.Tree, pairs.Item1);
            sb.AppendLine("$");
            foreach (KeyValuePair<string, Dictionary<string, double>> kvp in cVals)
            {
                sb.Append(kvp.Key);
                foreach (KeyValuePair<string, double> kvp2 in kvp.Value)
                {
                    sb.Append("\t" + kvp2.Key);
                }
                sb.AppendLine();
                sb.Append(kvp.Key);
                foreach (KeyValuePair<string, double> kvp2 in kvp.Value)
                {
                    sb.Append("\t" + kvp2.Value);
                }
                sb.AppendLine();
            }

            return sTree.Tree.GetDescriptor() + "$" + sb.ToString();
        }


        /// <summary>
        /// Returns all-vs-all alignment scores plus a matching table of flags. UIDs are first
        /// replaced by their second '|'-separated field, e.g. "A|B|C" becomes "B". A UID with no
        /// '|' makes parts[1] throw IndexOutOfRangeException.
        /// </summary>
        private static Tuple<Dictionary<string, Dictionary<string, double>>, Dictionary<string, Dictionary<string, bool>>> computeAsymmetricPairwiseScores(PolymerCollection<DegNucEnc, byte> volume)
        {
            double mutRate = 0.30;
            double evErr = 0.001;
            double open = 0.9;

            // Clean up the seqs first by eliminating V|Name| pre-fixes because it affects scores
            List<string> uids = volume.GetUIDs();
            foreach (string uid in uids)
            {
                string[] parts = uid.Split('|');
                volume.ResetUID(uid, parts[1]);
            }
            uids = volume.GetUIDs();


            // Fixed model settings: mutation rate 0.30, parameter array {2}, error 0.001 and 0.9
            // to the kernel constructor. The kernel's gap probabilities are then set to 0.001 and
            // 0.01.
            KimuraEvolutionModel kim = new KimuraEvolutionModel(mutRate, new double[] { 2 });
            DegNucLocKernel dnl = new DegNucLocKernel(evErr, open, kim);
            PairwiseAligner2<DegNucEnc, byte, DegNucEnc, byte> pwa = new PairwiseAligner2<DegNucEnc,byte,DegNucEnc,byte>(dnl);
            dnl.OpenGapProbability = 0.001;
            dnl.ContinueGapProbability = 0.01;

            /* Nested Dictionaries - 1st key is the searched seq, 2nd key is the query seq */
            Dictionary<string, Dictionary<string, double>> pScores = new Dictionary<string, Dictionary<string, double>>();
            Dictionary<string, Dictionary<string, bool>> rcScores = new Dictionary<string, Dictionary<string, bool>>();

            // Self-pairs are included and both orders are aligned, so n sequences cost n²
            // alignments; 10 sequences give 100.
            for (int i = 0; i < volume.Count; i++)
            {
                dnl.Polymer0 = volume[uids[i]];
                for (int j = 0; j < volume.Count; j++)
                {
                    // Both inner dictionaries for uids[j] are created during the first outer pass
                    // and reused after that. The score and flag tables therefore share the same
                    // keys.
                    if (!pScores.ContainsKey(uids[j])) { pScores.Add(uids[j], new Dictionary<string, double>()); rcScores.Add(uids[j], new Dictionary<string, bool>()); }

                    dnl.Polymer1 = volume[uids[j]];
                    // TraceBack must run after FillScoreMatrix and before AlignmentScore is read,
                    // because the score comes from the traceback just performed.
                    int[] matrix = pwa.FillScoreMatrix(1, 1, null, null, true, true);
                    pwa.TraceBack(matrix, false, false);
                    // Polymer1 (index j) is the outer key and Polymer0 (index i) the inner one.
                    pScores[uids[j]].Add(uids[i], pwa.AlignmentScore);
                    rcScores[uids[j]].Add(uids[i], false);
                }
            }
            return new Tuple<Dictionary<string, Dictionary<string, double>>, Dictionary<string, Dictionary<string, bool>>>(pScores, rcScores);
        }

        /// <summary>
        /// Creates a GeneSegmentLibrary for the supplied PolymerCollection, which should be of one locus/gene-type
        /// </summary>
        /// <param name="species"></param>
        /// <param name="chain"></param>
        /// <param name="segtype">String corresponding to a value in the SegmentType enumeration</param>
        /// <param name="pc"></param>
        /// <returns></returns>
        public GeneSegmentLibrary<DegNucEnc, byte> CreateLibrary(string species, ChainType chain, string segtype, PolymerCollection<DegNucEnc, byte> pc, Dictionary<string, GeneSegmentAnnotation> gsaDict = null)
        {
            // Builds an unfiltered library without structure trees from pc. When no annotations
            // are given, pc is annotated here and combined with the master's other segment types.
            // When annotations are given, pc is used as is, with no master sequences added.
            PolymerCollection<DegNucEnc, byte> newCollection = new PolymerCollection<DegNucEnc, byte>();
            
            if (gsaDict == null)
            {
                Dictionary<string, Dictionary<string, int>> newAnnotations = Utilities.AnnotateGeneSegments(pc, chain, segtype);
                gsaDict = new Dictionary<string, GeneSegmentAnnotation>();
                foreach (Polymer<DegNucEnc, byte> seq in pc)
                {
                    newCollection.AddMember(seq);
                    // Every sequence must have an annotation, and each must contain all eight
                    // region keys read below; otherwise it throws.
                    if (!newAnnotations.ContainsKey(seq.UID)) { throw new Exception("Annotation for seq missing"); }
                    Dictionary<string, int> regionStarts = newAnnotations[seq.UID];

                    GeneSegmentAnnotation gsa = new GeneSegmentAnnotation();
                    gsa.Species = species;
                    gsa.Locus = chain.ToString().Substring(0, 1);
                    gsa.Segment = segtype;
                    gsa.Name = seq.Name;
                    // Region starts are shifted down by one, so a reported start of 1 becomes 0 in
                    // the stored annotation.
                    gsa.Cys1CodonStart = regionStarts["Cys1CodonStart"] - 1;
                    gsa.Cys2CodonStart = regionStarts["Cys2CodonStart"] - 1;
                    gsa.CDR1Start = regionStarts["CDR1Start"] - 1;
                    gsa.FR2Start = regionStarts["FR2Start"] - 1;
                    gsa.CDR2Start = regionStarts["CDR2Start"] - 1;
                    gsa.FR3Start = regionStarts["FR3Start"] - 1;
                    gsa.CDR3Start = regionStarts["CDR3Start"] - 1;
                    gsa.FR4Start = regionStarts["FR4Start"] - 1;
                    gsaDict.Add(seq.UID, gsa);
                }

                // put in the master collection values that are of the same species/locus but another segment type
                string locus = chain.ToString().Substring(0, 1);
                foreach (KeyValuePair<string, GeneSegmentAnnotation> kvp in this.masterAnnotations)
                {
                    GeneSegmentAnnotation gsa = kvp.Value;
                    // Only master entries of the same species and locus but a different segment
                    // type are added. For example, V sequences supplied here are joined by the
                    // master J and D. If a supplied UID equals an added master UID, gsaDict.Add
                    // throws ArgumentException.
                    if (gsa.Species != species || gsa.Locus != locus || gsa.Segment == segtype || !this.masterCollection.Contains(kvp.Key)) { continue; }

                    newCollection.AddMember(this.masterCollection[kvp.Key]);
                    gsaDict.Add(kvp.Key, kvp.Value);
                }
            }
            else
            {
                newCollection = pc;
            }
            // A new builder is made per call, so it uses the current MaxPExtension and
            // IncludeDComplements values.
            GeneSegmentLibraryBuilder<DegNucEnc, byte> libBuilder = new GeneSegmentLibraryBuilder<DegNucEnc, byte>(newCollection, gsaDict){
                MaxPExtension = maxPExtension,
                IncludeDComplements = includeDComplements
            };
            return libBuilder.BuildLibrary(species, chain, null);
        }

        /// <summary>
        /// The species and chain must already exist from InitializeGeneSegmentLibraries, or the
        /// indexer throws KeyNotFoundException. A name already registered, such as a second use of
        /// the default "dynamic", makes Dictionary.Add throw before the name list is touched,
        /// leaving both collections in step. lib.Name is still overwritten.
        /// </summary>
        public void AddGeneSegmentLibrary(GeneSegmentLibrary<DegNucEnc, byte> lib, string species, ChainType chainType, string version = "dynamic")
        {
            lib.Name = version;
            this.gsLibraries[species][chainType].Add(version, lib);
            this.availableLibraries[species][chainType].Add(version);
        }
    }
}
