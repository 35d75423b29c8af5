using System;
using System.Collections.Generic;
using System.Linq;
using CalriVan;
using ARALib;

namespace Cloanalyst
{
    /// <summary>
    /// class that generates simulated repertoires
    /// </summary>
    public class SynthesisEngine
    {
        private double mutationRate = 0.01;
        private int size = 1000;
        private int numGenerations = 1;
        private int numClones = 1000;
        private double samplingRate = 1.0;
        private GeneSegmentLibraryProvider gslProvider;
        private RecombinationModelProvider rmProvider;
        private FileManager fManager;
        private MutationModelManager mmManager;

        private ChainType activeLocus;
        private ChainType activeLightLocus;
        private bool paired;

        public FileManager FManager
        {
            get { return fManager; }
            set { fManager = value; }
        }
        public GeneSegmentLibraryProvider GSLProvider
        {
            get { return gslProvider; }
            set{gslProvider = value;}
        }

        public MutationModelManager MMManager
        {
            // Assigning a mutation model also resets MutationRate to 0.003, overriding any earlier
            // value, so set MutationRate after MMManager.
            set { mmManager = value; MutationRate = 0.003; }
        }
        public double MutationRate
        {
            get { return mutationRate; }
            set { mutationRate = value; }
        }
        public int NumGenerations
        {
            get { return numGenerations; }
            set { numGenerations = value; }
        }
        public RecombinationModelProvider RMProvider
        {
            set { rmProvider = value; }
        }

        public double SamplingRate
        {
            get { return samplingRate; }
            set
            {
                samplingRate = value;
                // Size is recomputed only when SamplingRate is set; changing NumClones or
                // NumGenerations afterwards leaves Size stale. Example: 0.5 * 1000 clones * 2^1
                // generations gives 1000.
                Size = (int)(samplingRate * numClones * Math.Pow(2.0, numGenerations));
            }
        }
        public int Size
        {
            get { return size; }
            set { size = value; }
        }
        public bool Paired
        {
            get { return paired; }
            set { paired = value; }
        }
        public int NumClones
        {
            get { return numClones; }
            set { numClones = value; }
        }

        /// <summary>
        /// default constructor
        /// </summary>
        public SynthesisEngine()
        {

        }

        /// <summary>
        /// Main method of this class that generates synthetic repertoire
        /// </summary>
        public void GenerateRepertoire()
        {
            DateTime now = DateTime.Now;
            // Name stamp built from year, day of year and time to the second, e.g. SR + 2 + 045 +
            // 09 + 05 + 07 digits; two runs in the same second share a name.
            string timeString = "SR" + now.Year.ToString() + now.DayOfYear.ToString("D3") + now.Hour.ToString("D2") + now.Minute.ToString("D2") + now.Second.ToString("D2");

            // Output uses the clonal simulation; synthesize is not called here.
            Tuple<PolymerCollection<DegNucEnc, byte>, Dictionary<String, RecombinationParameters>> genOut = synthesizeClones();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("UID\tVGene\tDGene\tJGene\tRV\tRD1\tRD2\tRJ\tVDN\tDJN");
            // One row per sequence UID, so clone members sharing a recombination each get their
            // own row.
            foreach (KeyValuePair<String, RecombinationParameters> kvPair in genOut.Item2)
            {
                sb.Append(kvPair.Key);
                sb.AppendLine("\t" + RecombinationParameters.Write(kvPair.Value));
            }
            // output synthesized repertoire
            fManager.ResetOutputDirectory("");
            string chainTypeStr = Enum.GetName(typeof(ChainType), activeLocus);
            fManager.WritePolymerCollection(genOut.Item1.ToString(SequenceFileFormat.FASTA), timeString + "(" + chainTypeStr + ").fasta");
            fManager.WriteText(timeString + "(" + chainTypeStr + ")Parameters.txt", sb.ToString(), true);
            MainWindow.MTextBox.AppendText("Repertoire synthesis complete.\n");
            MainWindow.MTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Main method for method of this class that recombines V genes, D genes, and J genes from a donor (based on the 
        /// germline gene segment library and the recombination models)
        /// and generate N regions
        /// 
        /// The resulting Polymer (sequence) are further modified by mutation
        /// 
        /// </summary>
        /// <returns></returns>
        private Tuple<PolymerCollection<DegNucEnc, byte>, Dictionary<String, RecombinationParameters>> synthesize()
        {
            Dictionary<string, Dictionary<String, Double>> nRDist = new Dictionary<string, Dictionary<string, double>>();
            // Each N region gets all 4^3 = 64 three-nucleotide strings at equal weight 1/64.
            int nRegionLengthVD = 3;  // fixed length at 3
            int nRegionLengthDJ = 3;
            string[] vdnStrs = makeSimpleNRegions(nRegionLengthVD);
            double value = 1.0 / vdnStrs.Length;
            nRDist.Add("VDN", new Dictionary<string, double>());
            foreach (string str in vdnStrs)
            {
                nRDist["VDN"].Add(str, value);
            }
            string[] djnStrs = makeSimpleNRegions(nRegionLengthDJ);
            value = 1.0 / djnStrs.Length;
            nRDist.Add("DJN", new Dictionary<string, double>());
            foreach (string str in djnStrs)
            {
                nRDist["DJN"].Add(str, value);
            }
            // Step 1: Create a Recombinator
            Recombinator<DegNucEnc, byte, DegNucEnc, byte> recombinator = new Recombinator<DegNucEnc, byte, DegNucEnc, byte>(gslProvider.SelectedGeneSegmentLibrary(activeLocus), rmProvider.SelectedRecombinationModel(activeLocus));
            RecombinationParameters parameters = new RecombinationParameters();
            parameters.VGeneName = "RANDOM";
            parameters.JGeneName = "RANDOM";
            parameters.DGeneName = "RANDOM";

            NRegionGeneratorCat nrVD = new NRegionGeneratorCat(nRDist["VDN"]);
            NRegionGeneratorCat nrDJ = new NRegionGeneratorCat(nRDist["DJN"]);

            PolymerCollection<DegNucEnc, byte> vdjs = recombinator.MakeVDJs(size, parameters, nrVD, nrDJ);
            foreach(Polymer<DegNucEnc, byte> polymer in vdjs)
            {
                polymer.Seq = mmManager.Replicator.Mutate(polymer.Seq);
            }
            return new Tuple<PolymerCollection<DegNucEnc, byte>, Dictionary<String, RecombinationParameters>>(vdjs, recombinator.Parameters);
        }
        private Tuple<PolymerCollection<DegNucEnc, byte>, Dictionary<String, RecombinationParameters>> synthesizeClones()
        {
            // Zero-inflated Poisson N-region lengths; the same generator serves both the VD and DJ
            // junctions.
            double alpha = 0.67;
            double lambda = 5.0;
            NRegionGeneratorZIP nrZIP = new NRegionGeneratorZIP(alpha, lambda);
            // Step 1: Create a Recombinator
            Recombinator<DegNucEnc, byte, DegNucEnc, byte> recombinator = new Recombinator<DegNucEnc, byte, DegNucEnc, byte>(gslProvider.SelectedGeneSegmentLibrary(activeLocus), rmProvider.SelectedRecombinationModel(activeLocus));
            RecombinationParameters parameters = new RecombinationParameters();
            parameters.VGeneName = "RANDOM";
            parameters.JGeneName = "RANDOM";
            parameters.DGeneName = "RANDOM";
            // Each of numClones recombinants founds one clone.
            PolymerCollection<DegNucEnc, byte> initialProgenitorConfiguration = recombinator.MakeVDJs(numClones, parameters, nrZIP, nrZIP);
            PolymerCollection<DegNucEnc, byte> fullCloneDb = new PolymerCollection<DegNucEnc, byte>();
            int cloneID = 1;
            foreach (Polymer<DegNucEnc, byte> polymer in initialProgenitorConfiguration)
            {
                // Step 2: Simulate binary trees of (mutated) cells of one clone instance
                string cloneIDstr = "C" + cloneID;
                cloneID++;
                PolymerCollection<DegNucEnc, byte> clone = evolveClone(polymer, numGenerations, mutationRate, cloneIDstr);
                // Step 3: Aggregate all clone instances into a big sequence database - Format according to the "Repertoire definition document"
                RecombinationParameters rp = recombinator.Parameters[polymer.UID];
                recombinator.Parameters.Remove(polymer.UID);
                foreach (Polymer<DegNucEnc, byte> pol in clone)
                {
                    fullCloneDb.AddMember(pol);
                    recombinator.Parameters.Add(pol.UID, rp);
                }
            }
            // Step 4: Output
            return new Tuple<PolymerCollection<DegNucEnc, byte>, Dictionary<String, RecombinationParameters>>(fullCloneDb, recombinator.Parameters);
            
        }
        /// <summary>
        /// method that simulates cell division into two daughter cells (times the nGen) from a founder (the initial lymphocyte)
        /// through rounds of mutation events
        /// </summary>
        /// <param name="founder">Initial founder lymphocyte</param>
        /// <param name="nGen">number of generations clone evolve</param>
        /// <param name="mu">mutation rate to apply on all generations</param>
        /// <param name="cloneID">Clone ID which will be appended with .1 to designate founder</param>
        /// <returns> polymer collection containing all descendant lymphocytes of the founder</returns>
        private PolymerCollection<DegNucEnc, byte> evolveClone(Polymer<DegNucEnc, byte> founder, int nGen, double mu, string cloneID)
        {
            // Sets the shared replicator's rate, so it stays at mu after this method returns.
            mmManager.Replicator.MutationRate = mu;
            PolymerCollection<DegNucEnc, byte> currPolymerCollection = new PolymerCollection<DegNucEnc, byte>();
            currPolymerCollection.AddMember(founder);
            Dictionary<string, int> idToDublingMap = new Dictionary<string, int>(); // keep track of duplicated to assign correct new IDs
            // Heap-style numbering: a cell numbered k has daughters 2k and 2k+1, so after g
            // generations UIDs run from 2^g to 2^(g+1)-1, e.g. C3.4 to C3.7 after two.
            idToDublingMap.Add(cloneID + ".1", 1);  // current Id to number of doubling that has occurred
            string oldUID = founder.UID;
            // The founder's UID is changed in place and restored before returning, so the
            // recombinator's parameter lookup by the old UID still works.
            currPolymerCollection.ResetUID(founder.UID, cloneID + ".1");
            // Each generation doubles the cell count; nGen = 0 returns only the founder,
            // relabelled.
            for (int i = 0; i < nGen; i++)
            {
                // Snapshot of UIDs taken before adding daughters, so new cells are not divided
                // again in the same generation.
                List<string> currCelllIds = currPolymerCollection.GetUIDs();
                foreach (string id in currCelllIds)
                {
                    // mutate both daugthers separately and add both of them with correct IDs to the current collection 
                    // since currCellIds has to be a static list or currentPolymerCollection has to be static (otherwise endless loop within loop)
                    // later remove the original cell (the parent)

                    int dblUnit1 = 2 * idToDublingMap[id];  // first daughter of the parent
                    string currId1 = cloneID + "." + dblUnit1;
                    Polymer<DegNucEnc, byte> daughter1 = new Polymer<DegNucEnc, byte>(currId1, mmManager.Replicator.Mutate(currPolymerCollection[id].Seq));
                    idToDublingMap.Add(currId1, dblUnit1);
                    currPolymerCollection.AddMember(daughter1);

                    int dblUnit2 = dblUnit1 + 1; // second daughter of the parent
                    string currId2 = cloneID + "." + dblUnit2;
                    Polymer<DegNucEnc, byte> daughter2 = new Polymer<DegNucEnc, byte>(currId2, mmManager.Replicator.Mutate(currPolymerCollection[id].Seq));
                    idToDublingMap.Add(currId2, dblUnit2);
                    currPolymerCollection.AddMember(daughter2);

                    //remove the parent 
                    currPolymerCollection.RemoveMember(id);
                }
            }
            founder.UID = oldUID;
            return currPolymerCollection;
        }

        /// <summary>
        /// Method that constructs simple N-regions, where each characters from A, C, T, G are just concatenated,
        /// into a list of all possible permutations so the length of the result list is 4^length
        /// e.g. input length = 1, output = [A, C, T, G], input length = 2, output = [AA, AC, AT, AG, CA, CC, ... etc] 
        /// </summary>
        /// <param name="length">length of the string</param>
        /// <returns></returns>
        private static string[] makeSimpleNRegions(int length)
        {
            // Starts from one empty string so the first pass yields the four single nucleotides;
            // length 0 returns just the empty string.
            string[] simpleNs = { ""};
            // currently support only flat and no interdependency among nucleotide composition of N-regions, 
            // makeSimpleNRegions also does not support interdependency
            for (int i = 0; i < length; i++)
            {
                simpleNs = addRandomNucleotides(simpleNs);
            }
            return simpleNs;
        }
        /// <summary>
        /// private helper method of makeSimpleNRegions()
        /// </summary>
        /// <param name="chains">array that needs to be updated</param>
        /// <returns>updated array with A, C, T, G character concatenated to all strings in the input array</returns>
        private static string[] addRandomNucleotides(string[] chains)
        {
            string[] temp = new string[4 * chains.Length];
            for (int i = 0; i < chains.Length; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    int index = 4 * i + j;
                    // Assumes the DNA symbol set has at least four entries; ordering follows that
                    // set, not a fixed A, C, T, G.
                    temp[index] = chains[i] + CalriVan.SymbolSets.ValidSymbols(CalriVan.MonomerType.PureNucleotide)[j].ToString();
                }
            }
            return temp;
        }
        /// <summary>
        /// method that goes over a tree and modify the sequence stored in each of the nodes according to the branch lengths
        /// </summary>
        /// <param name="tree"></param>
        public void SynthesizeOnTree(TBKMath.Tree<CalriVan.Polymer<DegNucEnc, byte>> tree)
        {
            // Depth-first; each child mutates from its parent's sequence with the branch length
            // used as the mutation rate, so the root's Contents must be set first.
            foreach (TBKMath.Tree<Polymer<DegNucEnc, byte>> node in tree.Children)
            {
                mmManager.Replicator.MutationRate = node.BranchLength;
                node.Contents = new CalriVan.Polymer<DegNucEnc, byte>(node.Name, mmManager.Replicator.Mutate(tree.Contents.Seq));
                SynthesizeOnTree(node);
            }
        }
    }
}
