/*
 * Turns one query's recombination intermediate into a summary record and formats that record as
 * one tab-separated line. GetSummary finds the CDR3 text and the J exonuclease profiles. It then
 * scores recombination parameters with a RecombinationParameterProcessor and keeps the top
 * parameter set and its log score. After normalizing the scores, it builds V/D/J marginals and
 * reads mutations from the matching V alignment. ToString and SummaryHeader produce matching
 * columns for a table of summaries.
 */
using CalriVan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TBKMath;

namespace ARALib
{
    /// <summary>
    /// This class presents the recombination event in terms of
    /// event summaries.
    /// </summary>
    public class RecombinationAnalysisSummary
    {
        #region Construction
        /// <summary>
        /// Every field starts at a placeholder value, so a summary whose analysis stopped early can
        /// still be formatted. While RecombPars is null, ToString prints only the query name and
        /// empty columns. The NaN arrays have the same lengths that SummarizeGeneMarginals fills:
        /// three for V and D, two for J.
        /// </summary>
        public RecombinationAnalysisSummary(string queryName)
        {
            QueryName = queryName;
            Chain = ChainType.Undetermined;
            RecombPars = null;
            VProbs = new double[] { Double.NaN, Double.NaN, Double.NaN };
            JProbs = new double[] { Double.NaN, Double.NaN };
            DProbs = new double[] { Double.NaN, Double.NaN, Double.NaN };
            GeneSegmentMarginals = null;
            CDR3 = "";
            AAatCys1 = "?";
            AAatCys2 = "?";
            AAatTrp = "?";
            Mutations = null;
            MaximumLikelihood = Double.NaN;
        }
        #endregion

        #region Helpers
        public override string ToString()
        {
            // Formatting lives in the static summarizer, so this class stays a plain field
            // container.
            return RecombinationAnalysisSummarizer.ToString(this);
        }
        #endregion

        #region Public Members
        public string QueryName;
        public ChainType Chain;
        /// <summary>
        /// Index 0 is the top allele probability. Index 1 sums entries whose first two ParseName
        /// tokens match the top entry's, and index 2 sums entries whose first token matches. With
        /// non-negative values, [0] ≤ [1] ≤ [2].
        /// </summary>
        public double[] VProbs;
        public double[] DProbs;
        public double[] JProbs;
        public string CDR3;
        public string AAatCys1;
        public string AAatCys2;
        public string AAatTrp;
        public RecombinationParameters RecombPars;
        public GeneSegmentMarginals GeneSegmentMarginals;
        public VRGMutationList Mutations;
        public double MaximumLikelihood;
        #endregion
    }

    /// <summary>
    /// This extra class is so that the above class can be serialized by a serializer.
    /// It can't handle *class* constructors.
    /// </summary>
    public class RecombinationAnalysisSummarizer
    {
        #region Debug
        //for testing runtime only
        private static System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Static and rewritten on every GetSummary call while DEBUG is set; it holds the processor
        /// count and the elapsed milliseconds, separated by a tab.
        /// </summary>
        public static String Message;
        public static bool DEBUG = false;
        #endregion

        #region Calculational Members
        /// <summary>
        /// Static, so one value applies to every summarizer; it is copied into each processor
        /// before likelihoods are computed.
        /// </summary>
        public static int MaxCount = 1000;
        /// <summary>
        /// Assumes reIn.JScores has a top item, because the J profiles are read from it without the
        /// null checks that GetSummary makes.
        /// </summary>
        public ScoreManager2<RecombinationParameters> GetProbabilities(RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte> reIn,
            double threshold, double[] nScores)
        {
            RecombinationParameterProcessor<DegNucEnc, byte, DegNucEnc, byte> pb =
                new RecombinationParameterProcessor<DegNucEnc, byte, DegNucEnc, byte>(threshold);
            double[][] jExo;
            jExo = TypeConverter.ToPMFs(reIn.JScores.TopItem.Polymer0.Seq);

            pb.MaxCount = MaxCount;
            pb.ComputeLogLikelihood(reIn, nScores, jExo);
            // Turns the log-likelihoods into normalized probabilities in place, then returns that
            // same manager.
            pb.LogLikelihoods.ExponentiateAndNormalize();
            return pb.LogLikelihoods;
        }
        /// <summary>
        /// Return a summary of RecombinationIntermediate
        /// </summary>
        /// <param name="queryName">String</param>
        /// <param name="reIn">Intermediate</param>
        /// <param name="threshold">score</param>
        /// <param name="nScores">double[]</param>
        /// <param name="verbose">bool</param>
        /// <param name="quick">bool / Compute less</param>
        /// <returns></returns>
        public RecombinationAnalysisSummary GetSummary(
            String queryName, RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte> reIn,
            double threshold, double[] nScores,
            bool verbose = false, bool quick = false)
        {
            RecombinationAnalysisSummary summary = new RecombinationAnalysisSummary(queryName);
            // With no V hit there is nothing to score, so the summary comes back with all its
            // defaults.
            if (reIn == null || reIn.VScores == null || reIn.VScores.TopItem == null)
            {
                return summary;
            }
            double[][] jExo;
            RecombinationParameterProcessor<DegNucEnc, byte, DegNucEnc, byte> pb =
                new RecombinationParameterProcessor<DegNucEnc, byte, DegNucEnc, byte>(threshold);
            ScoreManager2<RecombinationParameters> probDist;
            VRGPair<DegNucEnc, byte, DegNucEnc, byte> vpr;
            int nExoCDR3;
            // CDR3
            if (reIn.JScores == null || reIn.JScores.Count == 0)
            {
                // An empty J profile set lets likelihood computation go ahead without any J hit.
                jExo = new double[0][];
                summary.CDR3 = "No CDR3";
            }
            else
            {
                jExo = TypeConverter.ToPMFs(reIn.JScores.TopItem.Polymer0.Seq);
                if (reIn.CDR3 != null)
                {
                    char[] cdr3 = new char[reIn.CDR3.Length];
                    for (int i = 0; i < reIn.CDR3.Length; i++)
                    {
                        // Each CDR3 byte becomes a character through the degenerate-nucleotide
                        // table.
                        cdr3[i] = DegNucEnc.ByteToChar[reIn.CDR3[i]];
                    }
                    summary.CDR3 = new string(cdr3);
                }
                else
                {
                    summary.CDR3 = "No CDR3";
                }
            }
            // In debug mode only ComputeLogLikelihood is timed, so Message reports the cost of
            // that step alone.
            if (DEBUG)
            {
                pb.MaxCount = MaxCount;
                timer.Reset();
                timer.Start();
            }
            pb.MaxCount = MaxCount;
            pb.ComputeLogLikelihood(reIn, nScores, jExo);
            if (DEBUG)
            {
                timer.Stop();
                Message = string.Format("{0}\t{1}", pb.Count, timer.ElapsedMilliseconds);
            }
            probDist = pb.LogLikelihoods;
            // When no parameter set survives the threshold, the summary keeps the top V and J
            // hits. MaximumLikelihood stays NaN, the probability arrays stay NaN and
            // GeneSegmentMarginals stays null.
            if (probDist.Count == 0)
            {
                // this only happens when using nScores but threshold is too high
                summary.MaximumLikelihood = Double.NaN;
                summary.RecombPars = new RecombinationParameters();
                summary.RecombPars.VGeneName = reIn.VScores.TopItem.GeneSegment.Name;
                summary.RecombPars.VGeneUID = reIn.VScores.TopItem.GeneSegment.UID;
                if (reIn.JScores != null && reIn.JScores.Count > 0)
                {
                    summary.RecombPars.JGeneName = reIn.JScores.TopItem.GeneSegment.Name;
                    summary.RecombPars.JGeneUID = reIn.JScores.TopItem.GeneSegment.UID;
                    summary.RecombPars.DJN = new double[0][];
                }
                else
                {
                    summary.RecombPars.JGeneName = "No J";
                    summary.RecombPars.JGeneUID = "No J";
                }
                summary.RecombPars.VDN = new double[0][];
                vpr = reIn.VScores.TopItem;
                // Number of bases after the second-cysteine codon. For example, Length 300 and
                // Cys2CodonStart 285 give 300−288 = 12. If the last InverseMap[0] entry is 280,
                // which is below 288, the value becomes 300−280 = 20. When no codon is found (−1),
                // it stays 0.
                int cys2Rest=0;
                if (reIn.VScores.TopItem.Cys2CodonStart > -1)
                {
                    if (reIn.VScores.TopItem.Cys2CodonStart + 3 < reIn.VScores.TopItem.Length)
                    {
                        cys2Rest = reIn.VScores.TopItem.Length - (reIn.VScores.TopItem.Cys2CodonStart + 3);
                    }
                    if (reIn.VScores.TopItem.InverseMap[0].Last() < (reIn.VScores.TopItem.Cys2CodonStart + 3))
                    {
                        cys2Rest = reIn.VScores.TopItem.Length - reIn.VScores.TopItem.InverseMap[0].Last();
                    }
                }
                // The larger of the first entries in the two inverse maps is passed to
                // GetMutations as its leading count.
                int exoCount = Math.Max(vpr.InverseMap[1][0], vpr.InverseMap[0][0]);
                summary.Mutations = VRGMutationFinder.GetMutations(vpr, 0, exoCount, cys2Rest);
                return summary;
            }
            // so normal terminations continue with nonzero MaximumLikelihood
            summary.RecombPars = probDist.TopItem;
            summary.MaximumLikelihood = probDist.TopScore;
            probDist.ExponentiateAndNormalize();
            // The stored marginals merge alleles under one name cut at '*'. The VProbs, DProbs and
            // JProbs arrays come from a second pass that keeps full allele names.
            summary.GeneSegmentMarginals = ComputeGeneSegmentMarginals(probDist, true);
            Dictionary<SegmentType, double[]> segmentProbs = SummarizeGeneMarginals(ComputeGeneSegmentMarginals(probDist));
            summary.VProbs = segmentProbs[SegmentType.V];
            summary.DProbs = segmentProbs[SegmentType.D];
            summary.JProbs = segmentProbs[SegmentType.J];
            // get AA and nucleotide mutations
            vpr = null;
            // Takes the first V hit whose gene name equals the best parameter set's V gene. If
            // none matches, the exception below is thrown.
            foreach (var v2 in reIn.VScores)
            {
                if (v2.Item.GeneSegment.Name == probDist.TopItem.VGeneName)
                {
                    vpr = v2.Item;
                    break;
                }
            }
            nExoCDR3 = 0;
            if (vpr != null)
            {
                // Bases after the second-cysteine codon on the top V hit. Length 300 with a start
                // of 297 gives 0, because 300 is not below 300.
                if (reIn.VScores.TopItem.Cys2CodonStart > -1 && reIn.VScores.TopItem.Cys2CodonStart + 3 < reIn.VScores.TopItem.Length)
                {
                    nExoCDR3 = reIn.VScores.TopItem.Length - (reIn.VScores.TopItem.Cys2CodonStart + 3);
                }
                summary.Mutations = VRGMutationFinder.GetMutations(vpr, 0, 0, nExoCDR3);
            }
            else
            {
                throw (new ArgumentException("The V gene cannot be identified."));
            }
            RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte>.DetermineFunction(reIn, summary);
            return summary;
        }
        /// <summary>
        /// A single parameter set gives certainty: each segment's one gene name gets probability
        /// 1.0.
        /// </summary>
        public GeneSegmentMarginals ComputeGeneSegmentMarginals(RecombinationParameters rp)
        {
            GeneSegmentMarginals gm = new GeneSegmentMarginals();
            gm.VMarginals = new Dictionary<string, double>();
            gm.DMarginals = new Dictionary<string, double>();
            gm.JMarginals = new Dictionary<string, double>();
            gm.VMarginals.Add(rp.VGeneName, 1.0);
            gm.DMarginals.Add(rp.DGeneName, 1.0);
            gm.JMarginals.Add(rp.JGeneName, 1.0);
            return gm;
        }
        /// <summary>
        /// Adds each parameter set's score to its V, D and J names, so the marginals are
        /// probabilities only when probs has already been normalized. With suppressAlleles, "A*01"
        /// (0.6) and "A*02" (0.3) pool as "A" = 0.9. A name without '*' is kept whole.
        /// </summary>
        public GeneSegmentMarginals ComputeGeneSegmentMarginals(ScoreManager2<RecombinationParameters> probs, bool suppressAlleles = false)
        {
            GeneSegmentMarginals gm = new GeneSegmentMarginals();
            gm.VMarginals = new Dictionary<string, double>();
            gm.DMarginals = new Dictionary<string, double>();
            gm.JMarginals = new Dictionary<string, double>();
            String VName, DName, JName;

            foreach (ScoredObject<RecombinationParameters> rpss in probs)
            {
                // Reset on each pass so that names from the previous parameter set never carry
                // over.
                VName = DName = JName = String.Empty;
                if (suppressAlleles)
                {
                    VName = (suppressAlleles ? rpss.Item.VGeneName.Split('*')[0] : rpss.Item.VGeneName);
                    DName = (suppressAlleles ? rpss.Item.DGeneName.Split('*')[0] : rpss.Item.DGeneName);
                    JName = (suppressAlleles ? rpss.Item.JGeneName.Split('*')[0] : rpss.Item.JGeneName);
                }
                else
                {
                    VName = rpss.Item.VGeneName;
                    DName = rpss.Item.DGeneName;
                    JName = rpss.Item.JGeneName;
                }
                // Missing keys are seeded with 0.0 so the += below can accumulate over every
                // parameter set that shares a name.
                if (!gm.VMarginals.ContainsKey(VName))
                {
                    gm.VMarginals.Add(VName, 0.0);
                }
                if (!gm.DMarginals.ContainsKey(DName))
                {
                    gm.DMarginals.Add(DName, 0.0);
                }
                if (!gm.JMarginals.ContainsKey(JName))
                {
                    gm.JMarginals.Add(JName, 0.0);
                }

                gm.VMarginals[VName] += rpss.Score;
                gm.DMarginals[DName] += rpss.Score;
                gm.JMarginals[JName] += rpss.Score;
            }

            return gm;
        }
        /// <summary>
        /// For each segment, sorts the marginals and takes First() as the highest-probability
        /// entry. It then sums the entries whose ParseName tokens match that entry's, and an empty
        /// marginal map gives an all-zero array.
        /// </summary>
        public Dictionary<SegmentType, double[]> SummarizeGeneMarginals(GeneSegmentMarginals parm)
        {
            Dictionary<SegmentType, double[]> probs = new Dictionary<SegmentType, double[]>();
            string[] vnTokens;
            string[] dnTokens;
            string[] jnTokens;
            string vgene;
            string vgenefam;
            string dgene;
            string dgenefam;
            string jgene;

            // V Gene marginals
            if (parm.VMarginals.Count > 0)
            {
                // SortDictionary is called without using its result, so the First() lookups below
                // depend on it reordering the dictionary passed in.
                parm.VMarginals.SortDictionary();
                vnTokens = GeneSegmentVolume.ParseName(parm.VMarginals.First().Key);
                vgene = vnTokens[0];
                vgenefam = vnTokens[1];

                double[] vprobs = new double[3];
                vprobs[0] = parm.VMarginals.First().Value; // Highest prob individual Allele
                foreach (KeyValuePair<string, double> kvp in parm.VMarginals)
                {
                    vnTokens = GeneSegmentVolume.ParseName(kvp.Key);
                    if (vnTokens[0] == vgene)
                    {
                        vprobs[2] += kvp.Value; // VGene Marginal
                        if (vnTokens[1] == vgenefam)
                        {
                            vprobs[1] += kvp.Value; // VGene Marginal
                        }
                    }
                }
                probs.Add(SegmentType.V, vprobs);
            }
            else
            {
                probs.Add(SegmentType.V, new double[3]);
            }

            // D Gene Marginals
            if (parm.DMarginals.Count > 0)
            {
                parm.DMarginals.SortDictionary();
                dnTokens = GeneSegmentVolume.ParseName(parm.DMarginals.First().Key);
                dgene = dnTokens[0];
                dgenefam = dnTokens[1];

                double[] dprobs = new double[3];
                dprobs[0] = parm.DMarginals.First().Value; // Highest prob individual Allele
                foreach (KeyValuePair<string, double> kvp in parm.DMarginals)
                {
                    dnTokens = GeneSegmentVolume.ParseName(kvp.Key);
                    if (dnTokens[0] == dgene)
                    {
                        dprobs[2] += kvp.Value; // DGene Marginal
                        if (dnTokens[1] == dgenefam)
                        {
                            dprobs[1] += kvp.Value; // DGene Marginal
                        }
                    }
                }
                probs.Add(SegmentType.D, dprobs);
            }
            else
            {
                probs.Add(SegmentType.D, new double[3]);
            }

            // J Gene Marginals
            if (parm.JMarginals.Count > 0)
            {
                parm.JMarginals.SortDictionary();
                jnTokens = GeneSegmentVolume.ParseName(parm.JMarginals.First().Key);
                jgene = jnTokens[0];

                // J gets two slots: the top allele value and the sum over entries that share the
                // first token.
                double[] jprobs = new double[2];
                jprobs[0] = parm.JMarginals.First().Value; // Highest prob individual Allele
                foreach (KeyValuePair<string, double> kvp in parm.JMarginals)
                {
                    jnTokens = GeneSegmentVolume.ParseName(kvp.Key);
                    if (jnTokens[0] == jgene)
                    {
                        jprobs[1] += kvp.Value; // JGene Marginal
                    }
                }
                probs.Add(SegmentType.J, jprobs);
            }
            else
            {
                probs.Add(SegmentType.J, new double[3]);
            }

            return probs;
        }
        /// <summary>
        /// Overlap of two marginal sets: the sum over shared V names of p1·p2, times the same sum
        /// over shared J names. D is ignored. For example, V {A:0.6, B:0.4} against {A:0.5, C:0.5}
        /// gives 0.3, and equal J {X:1} gives 1, so the score is 0.3. If there is no shared V or no
        /// shared J name, the score is 0.
        /// </summary>
        public double ComputeGeneSegmentOverlap(GeneSegmentMarginals ggm1, GeneSegmentMarginals ggm2)
        {
            double Vscore = 0.0;
            double Jscore;
            double score;


            // J scores depend on both V & J derivations, so better do V first
            foreach (KeyValuePair<string, double> kvp in ggm1.VMarginals)
            {
                if (ggm2.VMarginals.ContainsKey(kvp.Key))
                {
                    Vscore += kvp.Value * ggm2.VMarginals[kvp.Key];
                }
            }
            Jscore = 0.0;
            foreach (KeyValuePair<string, double> kvp in ggm1.JMarginals)
            {
                if (ggm2.JMarginals.ContainsKey(kvp.Key))
                {
                    Jscore += kvp.Value * ggm2.JMarginals[kvp.Key];
                }
            }
            score = Jscore * Vscore;
            return score;
        }
        #endregion

        #region Formatting

        /// <summary>
        /// Thirty column names in the order that ToString writes them, assuming the probability
        /// arrays keep their default lengths of 3, 3 and 2.
        /// </summary>
        public static String SummaryHeader()
        {
            return "UID\tVGene\tProbVAllele\tProbVGene\tProbVFam\tDGene\tProbDAllele\tProbDGene\tProbDFam\tJGene\tProbJAllele\tProbJFam\tRV\tRD1\tRD2\tRJ\tCDR3\tCDR3Length\tCDR3ReadFrame\tnVDNs\tnDJNs\tAA@Cys1\tAA@Cys2\tAA@JInvRes\t#VBases\t#VSubstitutions\t#VInsertions\t#VDeletions\tMuFreq\tMDL";
        }
        public static String ToString(RecombinationAnalysisSummary summary)
        {
            if (summary == null)
            {
                return "null";
            }
            // With no recombination parameters only the query name is written, padded with empty
            // tab-separated columns.
            if (summary.RecombPars == null || summary.RecombPars.VGeneName == "")
            {
                return summary.QueryName + "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
            }
            if (summary.VProbs == null)
            {
                return summary.QueryName + "\t" + summary.RecombPars.VGeneName + "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
            }
            StringBuilder sb = new StringBuilder();

            sb.Append(summary.QueryName);
            // V-segment probabilities
            sb.Append("\t" + summary.RecombPars.VGeneName);
            // Each array element becomes a column, so the array lengths decide the column count;
            // NaN defaults are printed as NaN.
            foreach (double p in summary.VProbs)
            {
                sb.Append("\t" + p);
            }

            // D-segment probabilities
            sb.Append("\t" + summary.RecombPars.DGeneName);
            foreach (double p in summary.DProbs)
            {
                sb.Append("\t" + p);
            }

            // J-segment probabilities
            sb.Append("\t" + summary.RecombPars.JGeneName);
            foreach (double p in summary.JProbs)
            {
                sb.Append("\t" + p);
            }

            // CDR3, nucleotides exo-CDR3
            sb.Append("\t" + summary.RecombPars.RV + "\t" + summary.RecombPars.RD1 + "\t" + summary.RecombPars.RD2 + "\t" + summary.RecombPars.RJ);
            sb.Append("\t" + summary.CDR3);
            // The "No CDR3" text is checked by value and gives NA. Otherwise the reading frame is
            // length mod 3, so 40 nucleotides gives 1.
            sb.Append("\t" + (summary.CDR3 == "No CDR3" ? "NA" : summary.CDR3.Length.ToString()));
            sb.Append("\t" + (summary.CDR3 == "No CDR3" ? "NA" : (summary.CDR3.Length % 3).ToString()));
            sb.Append("\t" + summary.RecombPars.nVDN);
            sb.Append("\t" + summary.RecombPars.nDJN);

            // AA overlap, if applicable
            sb.Append("\t" + summary.AAatCys1);
            sb.Append("\t" + summary.AAatCys2);
            sb.Append("\t" + summary.AAatTrp);

            // Reached only when RecombPars is set, and GetSummary sets Mutations on both paths
            // that set RecombPars.
            sb.Append("\t" + summary.Mutations.TotalBases);
            sb.Append("\t" + summary.Mutations.TotalSubstitutions);
            sb.Append("\t" + summary.Mutations.NucleotidesInserted);
            sb.Append("\t" + summary.Mutations.NucleotidesDeleted);
            // Substitution frequency as a double, for example 6/300 = 0.02; zero total bases gives
            // NaN or infinity.
            sb.Append("\t" + ((double)summary.Mutations.TotalSubstitutions / summary.Mutations.TotalBases).ToString());
            sb.Append("\t" + summary.MaximumLikelihood);
            return sb.ToString();
        }
        #endregion
    }
}
