using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CalriVan;
using TBKMath;

namespace ARALib
{
    /// <summary>
    /// Compare clone anlysis using VDJ alignment
    /// </summary>
    public class CloanAnalyst
    {

        #region Constructors begin

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="time">Clonal diversification time</param>
        /// <param name="hgsl">Heavy chain gene segment library</param>
        /// <param name="lgsl">Light chain gene segment library</param>
        /// <param name="hrm">Heavy chain recombination model</param>
        /// <param name="lrm">Light chain recombination model</param>
        /// <param name="kernel">Alignment kernel</param>
        public CloanAnalyst(double time, GeneSegmentLibrary<DegNucEnc, byte> hgsl, GeneSegmentLibrary<DegNucEnc, byte> lgsl, RecombinationModel hrm, RecombinationModel lrm, AlignmentKernel<DegNucEnc, byte, PMFEnc, double[]> kernel)
        {
            // The model's time is overwritten with the chain's trunk length in each ComputeUCA
            // call, so the constructor value only holds until the first UCA is computed.
            model = new KimuraEvolutionModel(time, new double[] { 2.0d });
            this.kernel = kernel;
            // lKernel's Polymer0 and MutationProbability are reassigned in every ComputeUCA call,
            // so it carries the state of the last chain processed.
            lKernel = new LikelihoodDegNucKernel(kernel.OpenGapProbability, kernel.ContinueGapProbability, time);
            kernelFI = new DegNucKernel(kernel.OpenGapProbability, kernel.ContinueGapProbability, model);
            aligner = new PairwiseAligner2<DegNucEnc, byte, PMFEnc, double[]>(kernel);
            gslHeavy = hgsl;
            gslLight = lgsl;
            recombModelHeavy = hrm;
            recombModelLight = lrm;
            ras = new RecombinationAnalysisSummarizer();
        }//end constructor

        #endregion

        #region Properties begin

        /// <summary>
        /// Minimum overlap between to clonal sequences required to merge them
        /// </summary>
        public double OverlapMin { get; set; }

        /// <summary>
        /// Score cutoff
        /// </summary>
        public double ScoreCutoff { get; set; } = 5.0d;

        /// <summary>
        /// Maximum parameter count for parameter space to avoid run-away process
        /// </summary>
        public int MaxParameterCount { get; set; } = 10000;

        /// <summary>
        /// Clone of sequences
        /// </summary>
        public Cloan Cloan
        {
            get { return cloan; }
            set { cloan = value; }//end set
        }//end property Cloan

        #endregion

        #region Methods begin


        #region Method tree construction begin

        /// <summary>
        /// Add heavy chain
        /// </summary>
        /// <param name="pair">Aligned heavy chain pair</param>
        /// <param name="uidKey">Sequence UID of the pair</param>
        /// <param name="uidPair">Pair uids</param>
        /// <returns>0 on success; 1 if the pair cannot be added; 2 on failure</returns>
        private int addHeavyChain(PolymerPair<DegNucEnc, byte, PMFEnc, double[]> pair, string uidKey, string[] uidPair)
        {
            // Returns 1 before any clone state changes, so the caller can return without reverting
            // anything.
            if (!cloan.HeavyChainAlignment.AddAndAlignMember(pair, kernel.OpenGapProbability, kernel.ContinueGapProbability))
            {
                return 1;//pair had an alignment problem, revert
            }
            // UIDKey and Count change before the tree is rebuilt; on a return of 2 the caller must
            // undo both along with the alignment.
            cloan.UIDKey.Add(uidKey, uidPair);
            cloan.Count++;
            // With three or more sequences dnaml gets the previous tree with its branch lengths
            // zeroed as a starting topology; with fewer, GeneTree builds the tree directly from
            // the linear alignment.
            if (cloan.HeavyChainAlignment.Count > 2)
            {
                // The buffer is both the seed tree input and the output, and msg.Capacity is
                // passed as its size, so it must hold the whole result tree: 30 characters per
                // taxon, e.g. 300 for 10 members.
                StringBuilder msg = new StringBuilder(TreeBuilderCapacityPerTaxon * cloan.Count);
                string treeSeedStr = SetBranchLengthsToZero(cloan.HTreeDescriptor);
                msg.Append(treeSeedStr);
                string flags = "U;L;O=1";
                string seqString = DNAMLWrapper.WritePhylip(cloan.HeavyChainAlignment);
                int result = NativeMethods.run_dnaml(flags, null, null, seqString, msg, msg.Capacity);
                if (result == 0)
                {
                    cloan.HTreeDescriptor = msg.ToString();
                }//end if on no error analyzing single gene tree
                else
                {
                    return 2; //failure exit
                }//end else error found performing single gene anlysis
            }//end if collection has more than two sequences
            else
            {
                string alignString = cloan.HeavyChainAlignment.ToString(SequenceFileFormat.FASTA);
                TreeOptions opts = new TreeOptions();
                GeneTree genetree = new GeneTree(alignString, opts);
                cloan.HTreeDescriptor = genetree.NewickTree;
            }
            // Line breaks are stripped so the descriptor stays a single line for the Newick parser
            // and for later regex zeroing.
            cloan.HTreeDescriptor = cloan.HTreeDescriptor.Replace("\r", string.Empty).Replace("\n", string.Empty);
            // Rebuilding the inferred ancestor also recomputes MDLH and HGSM, which TryAddMember
            // compares against the saved values.
            if (!ComputeUCA(ChainType.Heavy)) return 2;
            return 0;//success
        }//end addHeavyChain

        /// <summary>
        /// Add light chain
        /// </summary>
        /// <param name="pair">Aligned light chain pair</param>
        /// <param name="uidKey">Sequence UID of the pair</param>
        /// <param name="uidPair">Pair uids</param>
        /// <returns>0 on success; 1 if the pair cannot be added; 2 on failure</returns>
        private int addLightChain(PolymerPair<DegNucEnc, byte, PMFEnc, double[]> pair, string uidKey, string[] uidPair)
        {
            if (!cloan.LightChainAlignment.AddAndAlignMember(pair, kernel.OpenGapProbability, kernel.ContinueGapProbability))
            {
                return 1;//pair had an alignment problem, revert
            }
            cloan.UIDKey.Add(uidKey, uidPair);
            cloan.Count++;
            if (cloan.LightChainAlignment.Count > 2)
            {
                StringBuilder msg = new StringBuilder(TreeBuilderCapacityPerTaxon * cloan.Count);
                string treeSeedStr = SetBranchLengthsToZero(cloan.LTreeDescriptor);
                msg.Append(treeSeedStr);
                string flags = "U;L;O=1";
                string seqString = DNAMLWrapper.WritePhylip(cloan.LightChainAlignment);
                int result = NativeMethods.run_dnaml(flags, null, null, seqString, msg, msg.Capacity);
                if (result == 0)
                {
                    cloan.LTreeDescriptor = msg.ToString();
                }//end if on no error analyzing single gene tree
                else
                {
                    return 2; //failure exit
                }//end else error found performing single gene anlysis
            }//end if collection has more than two sequences
            else
            {
                string alignString = cloan.LightChainAlignment.ToString(SequenceFileFormat.FASTA);
                TreeOptions opts = new TreeOptions();
                GeneTree genetree = new GeneTree(alignString, opts);
                cloan.LTreeDescriptor = genetree.NewickTree;
            }
            cloan.LTreeDescriptor = cloan.LTreeDescriptor.Replace("\r", string.Empty).Replace("\n", string.Empty);
            // Any chain type other than Heavy makes ComputeUCA use the light chain data.
            if (!ComputeUCA(ChainType.Undetermined)) return 2;
            return 0; //success
        }//end addLightChain

        /// <summary>
        /// Add paired chains to Cloan to create a clonal family
        /// </summary>
        /// <param name="heavyChainPair">Aligned heavy chain to add</param>
        /// <param name="lightChainPair">Aligned light chain to add</param>
        /// <param name="uidKey">Sequence UID of the pair</param>
        /// <param name="uidPair">Array of original entry uids</param>
        /// <returns>0 on successful add; 1 if the pair cannot be added; 2 on failure</returns>
        private int addPairedChain(PolymerPair<DegNucEnc, byte, PMFEnc, double[]> heavyChainPair, PolymerPair<DegNucEnc, byte, PMFEnc, double[]> lightChainPair, string uidKey, string[] uidPair)
        {
            // Code 1 means only the heavy add failed and nothing needs undoing; code 3 means the
            // heavy member was already added and the caller must revert the heavy alignment.
            if (!cloan.HeavyChainAlignment.AddAndAlignMember(heavyChainPair, kernel.OpenGapProbability, kernel.ContinueGapProbability))
            {
                return 1;//pair had an alignment problem, revert
            }
            if (!cloan.LightChainAlignment.AddAndAlignMember(lightChainPair, kernel.OpenGapProbability, kernel.ContinueGapProbability))
            {
                return 3;//pair had an alignment problem, revert
            }
            cloan.UIDKey.Add(uidKey, uidPair);
            cloan.Count++;
            // The joint tree is built from the heavy and light sequences concatenated per pair,
            // seeded with the previous paired tree.
            string jointTree = ComputeTree(cloan.HeavyChainAlignment, cloan.LightChainAlignment, cloan.UIDKey, cloan.PairedTreeDescriptor);
            if (jointTree == null)
            {
                return 2;//failure
            }
            cloan.PairedTreeDescriptor = jointTree;
            // The joint topology with zeroed lengths seeds separate dnaml runs on the light and
            // then the heavy alignment, so both chains share one topology with their own branch
            // lengths.
            StringBuilder msg = new StringBuilder(TreeBuilderCapacityPerTaxon * cloan.Count);
            string treeStr = SetBranchLengthsToZero(cloan.PairedTreeDescriptor);
            msg.Append(treeStr);
            string flags = "U;L;O=1";
            string seqString = DNAMLWrapper.WritePhylip(cloan.LightChainAlignment);
            int result = NativeMethods.run_dnaml(flags, null, null, seqString, msg, msg.Capacity);
            if (result == 0)
            {
                string treeStrWOLengths = msg.ToString().Replace("\r", string.Empty).Replace("\n", string.Empty);
                // The buffer is cleared and reseeded so the heavy run starts from the same joint
                // topology rather than from the light chain's output.
                msg.Clear();
                msg.Append(treeStr);
                seqString = DNAMLWrapper.WritePhylip(cloan.HeavyChainAlignment);
                result = NativeMethods.run_dnaml(flags, null, null, seqString, msg, msg.Capacity);
                if (result == 0)
                {
                    // Neither single-chain descriptor is stored until both dnaml runs succeed.
                    cloan.LTreeDescriptor = treeStrWOLengths;
                    cloan.HTreeDescriptor = msg.ToString().Replace("\r", string.Empty).Replace("\n", string.Empty);
                }
                else
                {
                    return 2;//failure
                }
            }
            else
            {
                return 2;//failure
            }
            //calculate trunk for each chain
            if (!ComputeUCA(ChainType.Heavy)) return 2;
            if (!ComputeUCA(ChainType.Undetermined)) return 2;
            return 0;//success
        }//end addPairedChain

        /// <summary>
        /// Add member to clone using paired and single chains
        /// </summary>
        /// <param name="singlet">New data</param>
        /// <returns>True on successful addition; false otherwise</returns>
        public bool TryAddMember(Singlet singlet)
        {
            // A clone only accepts singlets of its own type; a null or empty clone is instead
            // replaced by a new one founded on the singlet.
            if (cloan != null && cloan.ClonType != singlet.ClonType) return false;
            if (cloan == null || cloan.Count == 0)
            {
                //new clone
                cloan = new Cloan(singlet);
                return true;
            }//end if no current clone

            bool check = false;

            // Any overlap below OverlapMin rejects the singlet before the clone is touched; paired
            // clones must pass on both chains.
            if (cloan.ClonType == CloneType.HeavyOnly)
            {
                double f = ras.ComputeGeneSegmentOverlap(cloan.HGSM, singlet.HGSM);
                check = f < OverlapMin;
                if (check)
                {
                    return false;
                }
            }
            //check for enough overlap in the light chains
            else if (cloan.ClonType == CloneType.KappaOnly || cloan.ClonType == CloneType.LambdaOnly)
            {
                double f = ras.ComputeGeneSegmentOverlap(cloan.LGSM, singlet.LGSM);
                check = f < OverlapMin;
                if (check)
                {
                    return false;
                }
            }
            else if (cloan.ClonType == CloneType.PairedKappa || cloan.ClonType == CloneType.PairedLambda)
            {
                //check for enough overlap in the light chain
                double f = ras.ComputeGeneSegmentOverlap(cloan.LGSM, singlet.LGSM);
                check = f < OverlapMin;
                if (check)
                {
                    return false;
                }
                //check for enough overlap in the heavy chain
                f = ras.ComputeGeneSegmentOverlap(cloan.HGSM, singlet.HGSM);
                check = f < OverlapMin;
                if (check)
                {
                    return false;
                }
            }

            //distance criterion supporting addition has been met
            string[] uidPair = singlet.UIDPair;
            string uidKey = "";
            if (singlet.ClonType == CloneType.PairedKappa || singlet.ClonType == CloneType.PairedLambda)
            {
                // Everything addPairedChain can change is snapshotted here: MDLs, marginals, trees,
                // reference profiles, maps and gap indicators.
                double mdlH = cloan.MDLH;//save current MDL for possible revert
                double mdlL = cloan.MDLL;
                GeneSegmentMarginals hgsm = cloan.HGSM;
                GeneSegmentMarginals lgsm = cloan.LGSM;
                string treeH = cloan.HTreeDescriptor;//save curent tree for possible revert
                string treeL = cloan.LTreeDescriptor;
                // A paired clone without a paired tree cannot seed the joint tree, so the add is
                // refused before anything changes.
                if (cloan.PairedTreeDescriptor == null) return false;
                string treeP = cloan.PairedTreeDescriptor;
                //make copy of reference to revert if needed
                double[][] refH = (double[][])cloan.HeavyChainAlignment.Reference.Seq.Clone();
                double[][] refL = (double[][])cloan.LightChainAlignment.Reference.Seq.Clone();
                Dictionary<string, int[]> mapH = cloan.HeavyChainAlignment.Map.Copy();
                Dictionary<string, int[]> mapL = cloan.LightChainAlignment.Map.Copy();
                Dictionary<string, GapType[]> indicatorH = cloan.HeavyChainAlignment.Indicator.Copy();
                Dictionary<string, GapType[]> indicatorL = cloan.LightChainAlignment.Indicator.Copy();
                uidKey = singlet.UIDPair[0];
                int addResult = addPairedChain(singlet.HeavyChainPair, singlet.LightChainPair, uidKey, singlet.UIDPair);
                //check for problem with heavy chain
                if (addResult == 1)
                {
                    // Code 1 returns before UIDKey and Count change, so there is nothing to
                    // revert.
                    return false;//on add at alignment failure
                }//end if failure
                //check for problem with light chain
                if (addResult == 3)
                {
                    //revert
                    cloan.HeavyChainAlignment.Revert(uidKey, mapH, indicatorH, refH);
                    // Code 3 also returns before UIDKey and Count change, so only the heavy
                    // alignment needs restoring.
                    return false;//on add at alignment failure
                }//end if failure
                // Accept only if the merged description length beats keeping the singlet separate,
                // e.g. merged 180 against 100+40 + 60+30 = 230 is accepted. A code of 2 also lands
                // in the revert below.
                if (addResult == 0 && (cloan.MDLH + cloan.MDLL) < ((mdlH + singlet.MDLH) + (mdlL + singlet.MDLL)))
                {
                    return true;
                }//end if added pair decrease MDL measures
                //revert
                cloan.LTreeDescriptor = treeL;
                cloan.HTreeDescriptor = treeH;
                cloan.PairedTreeDescriptor = treeP;
                cloan.HeavyChainAlignment.Revert(uidKey, mapH, indicatorH, refH);
                cloan.LightChainAlignment.Revert(uidKey, mapL, indicatorL, refL);
                cloan.MDLH = mdlH;
                cloan.MDLL = mdlL;
                cloan.HGSM = hgsm;
                cloan.LGSM = lgsm;
                cloan.UIDKey.Remove(uidKey);
                cloan.Count--;
                return false;//on add failure
            }//end if asked to add paired chain
            else if (singlet.ClonType == CloneType.HeavyOnly)
            {
                double mdl = cloan.MDLH;//save current MDL for possible revert
                GeneSegmentMarginals gsm = cloan.HGSM;
                string treeH = cloan.HTreeDescriptor;//save curent tree for possible revert
                Dictionary<string, int[]> map = cloan.HeavyChainAlignment.Map.Copy();
                Dictionary<string, GapType[]> indicator = cloan.HeavyChainAlignment.Indicator.Copy();
                double[][] refSeq = (double[][])cloan.HeavyChainAlignment.Reference.Seq.Clone();
                // A heavy-only singlet is keyed by its heavy UID (index 0); a light-only one by
                // index 1.
                uidKey = singlet.UIDPair[0];
                int addResult = addHeavyChain(singlet.HeavyChainPair, uidKey, uidPair);
                //check for problem
                if (addResult == 1)
                {
                    return false;//on add at alignment failure
                }//end if failure
                if (addResult == 0 && cloan.MDLH < (mdl + singlet.MDLH))
                {
                    return true;
                }//end if added pair decrease MDL measures
                //revert
                cloan.HTreeDescriptor = treeH;
                cloan.HeavyChainAlignment.Revert(uidKey, map, indicator, refSeq);
                cloan.MDLH = mdl;
                cloan.HGSM = gsm;
                cloan.UIDKey.Remove(uidKey);
                cloan.Count--;
                return false;//on alignment add failure
            }//end if asked to add heavy chain
            else if (singlet.ClonType == CloneType.KappaOnly || singlet.ClonType == CloneType.LambdaOnly)
            {
                double mdl = cloan.MDLL;//save current MDL for possible revert
                GeneSegmentMarginals gsm = cloan.LGSM;
                string treeL = cloan.LTreeDescriptor;//save curent tree for possible revert
                Dictionary<string, int[]> map = cloan.LightChainAlignment.Map.Copy();
                Dictionary<string, GapType[]> indicator = cloan.LightChainAlignment.Indicator.Copy();
                double[][] refSeq = (double[][])cloan.LightChainAlignment.Reference.Seq.Clone();
                uidKey = singlet.UIDPair[1];
                int addResult = addLightChain(singlet.LightChainPair, uidKey, uidPair);
                //check for problem
                if (addResult == 1)
                {
                    return false;//on add at alignment failure
                }//end if failure
                if (addResult == 0 && cloan.MDLL < (mdl + singlet.MDLL))
                {
                    return true;
                }//end if added pair decrease MDL measures
                //revert
                cloan.LTreeDescriptor = treeL;
                // Passing uidPair[1] matches uidKey, which was set from the same element.
                cloan.LightChainAlignment.Revert(uidPair[1], map, indicator, refSeq);
                cloan.MDLL = mdl;
                cloan.LGSM = gsm;
                cloan.UIDKey.Remove(uidKey);
                cloan.Count--;
                return false;//alignment add failure
            }//end else if asked to add light chain
            // Reached only when the singlet type is not one of the five handled types.
            return false;//should never reach here
        }//end method TryAddMember

        /// <summary>
        /// Create new tree from two polymer collections
        /// </summary>
        /// <param name="heavyChains">Heavy chain aligned polymer set</param>
        /// <param name="lightChains">Light chain aligned polymer set</param>
        /// <param name="pairKeys">Dictionary holding UIDs of each entry in the new collection</param>
        /// <param name="pairedTree">Original paired chain tree</param>
        /// <returns>Newick type tree depiction</returns>
        public static string ComputeTree(PolymerAlignment<DegNucEnc, byte> heavyChains, PolymerAlignment<DegNucEnc, byte> lightChains, Dictionary<string, string[]> pairKeys, string pairedTree)
        {
            // Both alignments must hold the same number of members, since each pair key must find
            // a row in each.
            if (heavyChains.Count != lightChains.Count) return null;
            PolymerAlignment<DegNucEnc, byte> pseq = new PolymerAlignment<DegNucEnc, byte>();
            int hLen = heavyChains.Length;
            int lLen = lightChains.Length;
            int hCount, lCount;
            int[] mapElem = null;
            byte[] encArray;
            double[][] consSeq;
            foreach (KeyValuePair<string, string[]> pair in pairKeys)
            {
                //serialize sequences
                hCount = heavyChains[pair.Value[0]].Seq.Length;
                lCount = lightChains[pair.Value[1]].Seq.Length;
                encArray = new byte[hCount + lCount];
                Array.Copy(heavyChains[pair.Value[0]].Seq, encArray, hCount);
                Array.Copy(lightChains[pair.Value[1]].Seq, 0, encArray, hCount, lCount);
                //serialize pair mapping
                mapElem = new int[hLen + lLen];
                // Light map positions are shifted past the last heavy column so the joint map
                // stays increasing, e.g. a last heavy column of 299 makes light column 0 become
                // 300.
                Array.Copy(heavyChains.Map[pair.Value[0]], mapElem, hLen);
                for (int i = 0; i < lLen; i++)
                {
                    mapElem[i + hLen] = lightChains.Map[pair.Value[1]][i] + heavyChains.Map[pair.Value[0]][hLen - 1] + 1;
                }//end for i
                //ok to add
                if (!pseq.AddAlignedMember(new Polymer<DegNucEnc, byte>(pair.Key, encArray), mapElem)) { return null; }
            }//end foreach pair
            //serialize up reference
            hCount = heavyChains.Reference.Seq.Length;
            lCount = lightChains.Reference.Seq.Length;
            consSeq = new double[hCount + lCount][];
            Array.Copy(heavyChains.Reference.Seq, consSeq, hCount);
            Array.Copy(lightChains.Reference.Seq, 0, consSeq, hCount, lCount);
            //serialize pair mapping
            mapElem = new int[hLen + lLen];
            // The reference row is looked up by the literal key "Reference" that nameof yields, so
            // the alignments must store it under that name.
            Array.Copy(heavyChains.Map[nameof(heavyChains.Reference)], mapElem, hLen);
            for (int i = 0; i < lLen; i++)
            {
                mapElem[i + hLen] = lightChains.Map[nameof(lightChains.Reference)][i] + heavyChains.Map[nameof(heavyChains.Reference)][hLen - 1] + 1;
            }//end for i
            // The joint reference keeps the heavy chain reference's UID.
            pseq.SetReference(new Polymer<PMFEnc, double[]>(heavyChains.Reference.UID, consSeq), mapElem);
            string tree = string.Empty;
            if (heavyChains.Count > 2)
            {
                StringBuilder msg = new StringBuilder(TreeBuilderCapacityPerTaxon * heavyChains.Count);
                msg.Append(pairedTree);
                // Unlike the single-chain runs there is no L flag, and pairedTree is passed
                // unzeroed.
                string flags = "U;O=1";
                string seqString = DNAMLWrapper.WritePhylip(pseq);
                int result = NativeMethods.run_dnaml(flags, null, null, seqString, msg, msg.Capacity);
                if (result != 0) return null;//failure
                tree = msg.ToString();
            }//end if the new collection has more than two sequences
            else
            {
                string alignString = pseq.ToString(SequenceFileFormat.FASTA);
                TreeOptions opts = new TreeOptions();
                GeneTree genetree = new GeneTree(alignString, opts);
                tree = genetree.NewickTree;
            }
            tree = tree.Replace("\r", string.Empty);
            tree = tree.Replace("\n", string.Empty);
            return tree;
        }//end method ComputeTree

        #endregion Tree construction ends

        /// <summary>
        /// Compare the fluxes of the clonal founders
        /// </summary>
        /// <param name="c1">First clone</param>
        /// <param name="c2">Second clone</param>
        /// <param name="openGapProb">Penalty for opening gap</param>
        /// <param name="continueGapProb">Penalty for extending gap</param>
        /// <param name="minOverlap">Minimal overlap between chain types before comparison is attempted</param>
        /// <returns>Flux difference between founders</returns>
        public static double[] CompareFounders(Cloan c1, Cloan c2, double openGapProb, double continueGapProb, double minOverlap = 0.01d)
        {
            // Founders of differing clone types are not comparable, so NaN is returned for both
            // chains.
            if (c1.ClonType != c2.ClonType) return new double[] { Double.NaN, Double.NaN };
            RecombinationAnalysisSummarizer ras = new RecombinationAnalysisSummarizer();
            double dist = 0.0d;
            double hFlux = 0;
            double lFlux = 0.0d;
            // The heavy chain is compared for every type except the light-only ones.
            if (c1.ClonType != CloneType.KappaOnly && c1.ClonType != CloneType.LambdaOnly)
            {
                //check for sufficient overlap
                dist = ras.ComputeGeneSegmentOverlap(c1.HGSM, c2.HGSM);
                // Below minOverlap a chain is skipped and its flux stays 0, unlike NaN for a
                // failed traceback.
                if (dist >= minOverlap)
                {
                    PMFKernel KernHeavy = new PMFKernel(openGapProb, continueGapProb);
                    PairwiseAligner2<PMFEnc, double[], PMFEnc, double[]> alignHeavy = new PairwiseAligner2<PMFEnc, double[], PMFEnc, double[]>(KernHeavy);
                    KernHeavy.Polymer0 = c1.HeavyChainAlignment.Reference;
                    KernHeavy.Polymer1 = c2.HeavyChainAlignment.Reference;
                    int[] d = alignHeavy.FillScoreMatrix(1.0d, 1.0d, null, null, true, true);
                    PolymerPair<PMFEnc, double[], PMFEnc, double[]> x = alignHeavy.TraceBack(d, true, true);
                    if (x == null) return new double[] { Double.NaN, Double.NaN };
                    double[] f = PairAnalyst.TotalFluxes(x);
                    // The flux is divided by the longer reference length so founders of different
                    // lengths are comparable, e.g. a flux of 12 over lengths 300 and 320 gives
                    // 0.0375.
                    hFlux = f[0] / Math.Max(KernHeavy.Polymer0.Seq.Length, KernHeavy.Polymer1.Seq.Length);
                }//end if enough overlap to compare
            }//end if heavy chain present
            if (c1.ClonType != CloneType.HeavyOnly)
            {
                //check for sufficient overlap
                dist = ras.ComputeGeneSegmentOverlap(c1.LGSM, c2.LGSM);
                if (dist >= minOverlap)
                {
                    PMFKernel KernLight = new PMFKernel(openGapProb, continueGapProb);
                    PairwiseAligner2<PMFEnc, double[], PMFEnc, double[]> alignLight = new PairwiseAligner2<PMFEnc, double[], PMFEnc, double[]>(KernLight);
                    alignLight = new PairwiseAligner2<PMFEnc, double[], PMFEnc, double[]>(KernLight);
                    KernLight.Polymer0 = c1.LightChainAlignment.Reference;
                    KernLight.Polymer1 = c2.LightChainAlignment.Reference;
                    int[] d = alignLight.FillScoreMatrix(1.0d, 1.0d, null, null, true, true);
                    PolymerPair<PMFEnc, double[], PMFEnc, double[]> x = alignLight.TraceBack(d, true, true);
                    if (x == null) return new double[] { Double.NaN, Double.NaN };
                    double[] f = PairAnalyst.TotalFluxes(x);
                    lFlux = f[0] / Math.Max(KernLight.Polymer0.Seq.Length, KernLight.Polymer1.Seq.Length);
                }//end if enough overlap to compare
            }//end if light chain present
            return new double[] { hFlux, lFlux };
        }//end method CompareFounders

        /// <summary>
        /// Compute the inferred UCA for a chain type
        /// </summary>
        /// <param name="chainType">Type of chain</param>
        /// <returns>True on success; false on problem</returns>
        public bool ComputeUCA(ChainType chainType)
        {
            // A UCA needs at least two members; a new single-member clone never reaches this
            // point.
            if (cloan.Count < 2) return false;
            string newickTree;
            string refUID;
            double trunkLen = 0.0d;
            if (chainType == ChainType.Heavy)
            {
                newickTree = cloan.HTreeDescriptor;
                refUID = cloan.HeavyChainAlignment.Reference.UID;
                //the clonal time is the trunk length
                trunkLen = cloan.HTrunkLength;
                // The shared model's time is set to this chain's trunk length, which changes the
                // transition probability used below.
                model.Time = trunkLen;
                tAnalyst = new TreeAnalyst(cloan.HeavyChainAlignment, model, 0.001, 0.90d);
            }//end if heavy chain
            else
            {
                newickTree = cloan.LTreeDescriptor;
                refUID = cloan.LightChainAlignment.Reference.UID;
                //the clonal time is the trunk length
                trunkLen = cloan.LTrunkLength;
                model.Time = trunkLen;
                tAnalyst = new TreeAnalyst(cloan.LightChainAlignment, model, 0.001, 0.90d);
            }//end else light chain
            Tree<string> tree = new Tree<string>(newickTree);//rerooted on reference
            // Rerooting on the reference puts the inferred ancestor at the root for the likelihood
            // computation.
            tree = Tree<string>.Reroot(tree, refUID);
            //with only two sequences, the trunk length is maintained in the tree branch
            if (tree.Children[0].BranchLength == 0d)
            {
                tree.Children[0].BranchLength = trunkLen;
            }//end if only two sequences in collection
            tAnalyst.Verbose = false;
            // The analyst writes output to a fixed placeholder file name in the working directory.
            tAnalyst.OutputFile = "Dummy.txt";
            tAnalyst.ComputeLikelihoodFunction(tree);
            Polymer<PMFEnc, double[]> reference = tAnalyst.Alignment.Reference;
            lKernel.Polymer0 = reference;
            // The mutation probability is one minus the chance that a state stays unchanged over
            // the trunk time.
            lKernel.MutationProbability = 1.0d - model.TransitionProbability(1, 1);
            Polymer<PMFEnc, double[]> seq = new Polymer<PMFEnc, double[]>("query") { Seq = reference.Seq };
            double[] parentNScores = lKernel.NScoreArray();
            RecombinationAnalyzer<PMFEnc, double[], DegNucEnc, byte> rga;
            if (chainType == ChainType.Heavy)
            {
                rga = new RecombinationAnalyzer<PMFEnc, double[], DegNucEnc, byte>(reference.Seq.Length, gslHeavy, ScoreCutoff, lKernel);
            }//end if heavy chain
            else
            {
                rga = new RecombinationAnalyzer<PMFEnc, double[], DegNucEnc, byte>(reference.Seq.Length, gslLight, ScoreCutoff, lKernel);
            }//end else light chain
            RecombinationIntermediate<PMFEnc, double[], DegNucEnc, byte> ri = rga.ProcessVDJ(reference);
            if (ri == null || ri.VScores == null || ri.VScores.Count == 0) return false;
            RecombinationParameterProcessor<PMFEnc, double[], DegNucEnc, byte> rpp = new RecombinationParameterProcessor<PMFEnc, double[], DegNucEnc, byte>(4.60);
            rpp.MaxCount = MaxParameterCount;//limit size of recombination space
            //extract query into probabalistic profile data structure for use below
            int vCodon = 0;
            // The profile starts one position after the V gene's conserved Cys codon start, mapped
            // into the query; without a valid Cys position it starts at 0.
            if (ri.VScores.TopItem.Cys2CodonStart > -1 && ri.VScores.TopItem.Cys2CodonStart + 1 < ri.VScores.TopItem.Length)
            {
                vCodon = ri.VScores.TopItem.Map[0][ri.VScores.TopItem.Cys2CodonStart + 1] + 1;
            }
            //we only want PMF up to the J end
            int JEnd = 0;
            // Without J scores JEnd stays 0, so qSeq is empty.
            if (ri.JScores != null && ri.JScores.Count > 0)
            {
                JEnd = ri.JScores.TopItem.Map[0].Last();
            }//end if JML

            seq.Seq = PMFEnc.Normalize(seq.Seq);
            // Only the first four channels of each row are copied; the fifth is left as 0, and i +
            // vCodon must stay within the sequence.
            double[][] qSeq = new double[JEnd][];
            for (int i = 0; i < JEnd; i++)
            {
                qSeq[i] = new double[5];
                for (int j = 0; j < 4; j++)
                {
                    qSeq[i][j] = seq.Seq[i + vCodon][j];
                }//end for j
            }//end for i
            rpp.ComputeLogLikelihood(ri, parentNScores, qSeq);
            if (rpp.LogLikelihoods.Count == 0) return false;
            double mdl;
            // ri.Normalize runs before the best log-likelihood is used to build the PMF pair
            // below.
            ri.Normalize(ri);
            Recombinator<PMFEnc, double[], DegNucEnc, byte> recombinator;
            if (chainType == ChainType.Heavy)
            {
                recombinator = new Recombinator<PMFEnc, double[], DegNucEnc, byte>(gslHeavy, recombModelHeavy);
                mdl = RecombinationParameters.GetMDL(rpp.LogLikelihoods, recombModelHeavy);
                // The description length is reduced by the tree's total gap score; TryAddMember
                // compares these adjusted values.
                cloan.MDLH = mdl - tAnalyst.TotalGapScore;
            }//end if heavy chain
            else
            {
                recombinator = new Recombinator<PMFEnc, double[], DegNucEnc, byte>(gslLight, recombModelLight);
                mdl = RecombinationParameters.GetMDL(rpp.LogLikelihoods, recombModelLight);
                cloan.MDLL = mdl - tAnalyst.TotalGapScore;
            }//end else light chain            
            PolymerPair<PMFEnc, double[], PMFEnc, double[]> pmfPair = recombinator.MakePMFPair(rpp.LogLikelihoods.TopItem, ri);
            if (pmfPair == null) return false;//problem with VDJ alignment, should not happen
            // The log-likelihoods become normalized probabilities here; GetUA and the marginals
            // below need them, and the MDL above used the log values.
            rpp.LogLikelihoods.ExponentiateAndNormalize();
            Polymer<PMFEnc, double[]> ua = recombinator.GetUA(rpp.LogLikelihoods);
            if (ua == null) return false;
            RecombinationAnalysisSummarizer raSum = new RecombinationAnalysisSummarizer();
            if (chainType == ChainType.Heavy)
            {
                // The inferred ancestor becomes the alignment reference, so later adds and
                // CompareFounders align against it.
                cloan.HeavyChainAlignment.SetReference(ua, cloan.HeavyChainAlignment.Map["Reference"]);
                cloan.HGSM = raSum.ComputeGeneSegmentMarginals(rpp.LogLikelihoods, true);
            }//end if heavy chain
            else
            {
                cloan.LightChainAlignment.SetReference(ua, cloan.LightChainAlignment.Map["Reference"]);
                cloan.LGSM = raSum.ComputeGeneSegmentMarginals(rpp.LogLikelihoods, true);
            }//end else light chain
            return true;
        }//end method ComputeUCA


        /// <summary>
        /// Converts the branch length in a tree descriptor to zero
        /// </summary>
        /// <param name="treeDescriptor">The tree to convert</param>
        /// <returns>The converted tree</returns>
        public static string SetBranchLengthsToZero(string treeDescriptor)
        {
            // Removes each number after a colon but keeps the delimiter after it, e.g.
            // "(A:0.12,B:3e-2);" becomes "(A,B);".
            return Regex.Replace(treeDescriptor, @":\d*\.?\d+(?:[eE][-+]?\d+)?([:(),;])", "$1");
        }

        #endregion Methods end

        #region Fields begin

        /// <summary>
        /// Evolutionary model
        /// </summary>
        private KimuraEvolutionModel model;

        /// <summary>
        /// Kernel for stacking VDJ
        /// </summary>
        private AlignmentKernel<DegNucEnc, byte, PMFEnc, double[]> kernel;

        /// <summary>
        /// Aligner for stacking VDJ
        /// </summary>
        private PairwiseAligner2<DegNucEnc, byte, PMFEnc, double[]> aligner;

        /// <summary>
        /// Likelihood kernel for parent sequence interacting with gene segments
        /// </summary>
        LikelihoodDegNucKernel lKernel;

        /// <summary>
        /// Kernel for full integration distances
        /// </summary>
        private AlignmentKernel<DegNucEnc, byte, DegNucEnc, byte> kernelFI;

        /// <summary>
        /// Recombination model for heavy chain
        /// </summary>
        private RecombinationModel recombModelHeavy;

        /// <summary>
        /// Recombination model for light chain
        /// </summary>
        private RecombinationModel recombModelLight;

        /// <summary>
        /// Gene segment library for heavy chain
        /// </summary>
        private GeneSegmentLibrary<DegNucEnc, byte> gslHeavy;

        /// <summary>
        /// Gene segment library for light chain
        /// </summary>
        private GeneSegmentLibrary<DegNucEnc, byte> gslLight;

        private TreeAnalyst tAnalyst;

        /// <summary>
        /// Structure holding sequences of heavy and light chains in each clonal set
        /// </summary>
        private Cloan cloan;

        private RecombinationAnalysisSummarizer ras;

        /// <summary>
        /// Characters reserved per taxon in the dnaml buffer; the buffer size is this times the
        /// member count.
        /// </summary>
        public static int TreeBuilderCapacityPerTaxon = 30;

        #endregion

    }//end class
}//end namespace
