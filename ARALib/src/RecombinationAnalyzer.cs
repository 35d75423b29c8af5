using System;
using System.Collections.Generic;
using System.Linq;
using CalriVan;
using TBKMath;

namespace ARALib
{
    /// <summary>
    /// This class takes a query polymer and compares it to each of the segments in a GeneSegmentCollection
    /// construct. The scores of the matches to the V, J, and D segments are placed in three separate ScoreManager2
    /// objects in an RecombinationIntermediate.  The matches to D and J are done after the score of the matches to 
    /// V are known, and a filtering step is done to ensure that the D and J matches are consistent with the V 
    /// recombination.  This is necessary because of the triple degeneracy of the DegNucs. 
    /// </summary>
    public class RecombinationAnalyzer<U1, T1, U2, T2> where U1 : MonomerEncoder<T1>, new() where U2 : MonomerEncoder<T2>, new()
    {
        /// <summary>
        /// Replaced by SetLibraryCollection, so one analyzer can be reused across several
        /// libraries.
        /// </summary>
        private GeneSegmentLibrary<U2, T2> gglc;
        private double scoreCutoff;
        private PairwiseAligner2<U1, T1, U2, T2> aligner;
        private int dim0;
        private int dim1;
        private AlignmentKernel<U1, T1, U2, T2> kernel;
        private int minDLength = 6;
        private double minImprovement = 40;
        /// <summary>
        /// Upper limit on how many positions ExtendScoresRight and ExtendScoresLeft add at either
        /// end of an alignment. It is static, so it is shared by every instance of a given set of
        /// type arguments.
        /// </summary>
        private static int maxExtent = 6;
        /// <summary>
        /// Static and incremented without locking, so concurrent ProcessVDJ calls can lose counts.
        /// </summary>
        private static int counter;
        /// <summary>
        /// Set by EvaluateSegments and then read by the recursive evaluateSegments. A single
        /// analyzer therefore must not run two evaluations at the same time.
        /// </summary>
        private GeneSegmentVolume<U2, T2> activeVolume;

        public static int Cys2PosCutOff = 3;
        /// <summary>
        /// Used as a threshold for setting the limit on taking matches to the D and J segments.  The sum of the scores of the
        /// non-matching characters in the query sequence plus minImprovement, called here totalThreshold, is used to
        /// set the minimum score for a match beyond which matches are not returned.
        /// </summary>
        public double MinImprovement
        {
            get { return minImprovement; }
            set { minImprovement = value; }
        }

        /// <summary>
        /// Create a RecombinationAnalyzer.  In general, one RecombinationAnalyzer can be used to test a sequence 
        /// against a range of GeneSegmentCollections.
        /// </summary>
        /// <param name="maxSeqLength">
        /// The maximum allowed length of the query sequence.  Determines the space needed in the score matrices.
        /// </param>
        /// <param name="gglc">
        /// The library with which the query is compared.  It comprises three GeneSegmentLibraries for the V, D and J genes.
        /// Each of these is a dictionary of named gene segments, in which each gene segment is a sequence 
        /// that is coerced to be a DegNuc sequence.  It also has the maximum length for each of the 
        /// gene segments, in the segment space D.
        /// </param>
        /// <param name="scoreCutoff">
        /// Used as a threshold for setting the limit on taking matches to the V segments.  The score of the top (V) match, and
        /// the scoreCutoff, called here threshold, is used to set the minimum score. Any 
        /// matches that fall below the minimum score are not returned from the method.
        /// </param>
        /// <param name="_kernel">
        /// the alignment kernel used to compute scores of matches between the query and gene segments. 
        /// </param>
        public RecombinationAnalyzer(int maxSeqLength, GeneSegmentLibrary<U2, T2> gglc, double scoreCutoff,
            AlignmentKernel<U1, T1, U2, T2> _kernel)
        {
            kernel = _kernel;
            this.scoreCutoff = scoreCutoff;
            this.gglc = gglc;
            if (gglc.GeneSegmentVolumes.ContainsKey(SegmentType.V))
            {
                // When there is no V volume, dim1 falls back to 0. SetLibraryCollection does not
                // have this guard and throws if V is absent.
                dim1 = gglc.GeneSegmentVolumes[SegmentType.V].MaxLength;
            }
            else
            {
                dim1 = 0;
            }
            dim0 = maxSeqLength;
            aligner = new PairwiseAligner2<U1, T1, U2, T2>(kernel);
        }

        /// <summary>
        /// Aligns a query polymer to all polymers in a group of aligned gene segments that correspond with
        /// a specific tree of segment names.  Retains the aligned gene segments and their scores in a ScoreMaker2.
        /// </summary>
        /// <param name="query">
        /// The sequence against which the model is run. 
        /// </param>
        /// <param name="sgsv">
        /// A volume of gene segments with a tree of segment names organized by genetic relation.  For example, branches with segment sets:
        /// IGHV1-42, IGHV1-53, IGHV1-46; IGHV2-1, IGHV2-27; IGHV3-13, IGHV3-16 might be described as two
        /// families, IGHV1 and IGHV2, and one subfamily for V3-*.
        /// </param>
        /// <param name="threshold">
        /// Used as a threshold for setting the limit on taking matches.  The score of the top match, and
        /// the threshold, is used to set the minimum score. Any 
        /// matches that fall below the minimum score are not returned from the method.
        /// </param>
        /// <param name="extendLeft">
        /// By default an alignment of the query with the gene sequences that extends to the first 
        /// character of the query and the first character of the gene sequence. The default values of
        /// extendLeft and extendRight are true.  Set to false if the object is to produce an alignment
        /// in which the query can start at any character of a gene sequence. 
        /// </param>
        /// <param name="extendRight">
        /// By default an alignment of the query with the gene sequences that extends to the last 
        /// character of the query and the last character of the gene sequence. The default values of
        /// extendLeft and extendRight are true.  Set to false if the object is to produce an alignment
        /// in which the query can end at any character of a gene sequence. 
        /// </param>
        /// <param name="columnScores">
        /// A vector of scores that augments the scores computed in matching the query and gene sequences.
        /// A vector that is the length of the query may be supplied to compare, say,  scores for unmatched 
        /// characters.  In the context of RecombinationAnalyzer, the object passed represents the cummulative sum 
        /// of scores from each character of the query.  Defaults to null if not supplied.
        /// </param>
        /// <param name="minScore">
        /// The lowest threshold score for which matches will be accepted at the conclusion of the process of aligning
        /// and scoring.  Typically a parameter used when a simpler criterion is used to filter
        /// matches, such as when using the D and J matches to confirm the V match.
        /// </param>
        public ScoreManager2<VRGPair<U1, T1, U2, T2>> EvaluateSegments(Polymer<U1, T1> query,
            StructuredGeneSegmentVolume<U2, T2> sgsv, double threshold,
            bool extendLeft, bool extendRight, double[] columnScores, double minScore = double.MinValue)
        {
            activeVolume = sgsv.Volume;
            // TopScore starts at minScore, so a match has to beat minScore minus threshold before
            // any better score raises the bar.
            ScoreManager2<VRGPair<U1, T1, U2, T2>> geneScores = new ScoreManager2<VRGPair<U1, T1, U2, T2>>(true) { Threshold = threshold, TopScore = minScore };

            // A root named "NULL" has no gene of its own, so only its children get aligned.
            if (sgsv.GeneSegmentTree.Name != "NULL")
            {
                kernel.Polymer1 = activeVolume.GeneSegments[sgsv.GeneSegmentTree.Name];
                // Fills the score matrix against whatever query was last assigned to
                // kernel.Polymer0. The query parameter itself is not read here.
                int[] score = aligner.FillScoreMatrix(1, 1, columnScores, null, true, true);
                PolymerPair<U1, T1, U2, T2> tmpPair = aligner.TraceBack(score, extendLeft, extendRight);

                if (tmpPair != null && tmpPair.Length > 0)
                {
                    VRGPair<U1, T1, U2, T2> tmpVRGPair = new VRGPair<U1, T1, U2, T2>(tmpPair, activeVolume.GeneSegments[sgsv.GeneSegmentTree.Name]);
                    tmpVRGPair.CreateInverseMap();
                    tmpVRGPair.Name = sgsv.GeneSegmentTree.Name;
                    // The root is scored unconditionally. The threshold filter runs later, in
                    // Revalidate.
                    geneScores.Add(tmpVRGPair, aligner.AlignmentScore);
                }
            }
            evaluateSegments(query, sgsv.GeneSegmentTree, geneScores, threshold,
                extendLeft, extendRight, columnScores);
            geneScores.Revalidate();
            return geneScores;
        }

        private void evaluateSegments(Polymer<U1, T1> query, Tree<Boolean> gsTree, ScoreManager2<VRGPair<U1, T1, U2, T2>> geneScores,
            double threshold, bool extendLeft, bool extendRight, double[] columnScores)
        {
            foreach (Tree<Boolean> st in gsTree.Children)
            {
                if (!st.Contents)
                { // individual gene
                    kernel.Polymer1 = activeVolume.GeneSegments[st.Name];
                    int[] score = aligner.FillScoreMatrix(1, 1, columnScores, null, true, true);
                    // The cutoff is relative to the best score so far. With TopScore 500 and
                    // threshold 40, any alignment scoring 460 or more is kept, and the bar rises
                    // as better matches arrive.
                    if (aligner.AlignmentScore >= geneScores.TopScore - threshold)
                    {
                        PolymerPair<U1, T1, U2, T2> tmpPair = aligner.TraceBack(score, extendLeft, extendRight);
                        if (tmpPair != null && tmpPair.Length > 0)
                        {
                            VRGPair<U1, T1, U2, T2> tmpVRGPair = new VRGPair<U1, T1, U2, T2>(tmpPair, activeVolume.GeneSegments[st.Name]);
                            tmpVRGPair.CreateInverseMap();
                            tmpVRGPair.Name = st.Name;
                            geneScores.Add(tmpVRGPair, aligner.AlignmentScore);
                        }
                    }
                }
                else
                { // gene family
                    PolymerPair<U1, T1, U2, T2> pair = null;
                    // A family member is scored only if its parent node survived. Otherwise it is
                    // skipped without being aligned.
                    if (geneScores.ContainsItemNamed(gsTree.Name))
                    {
                        pair = geneScores.ItemByName(gsTree.Name);
                        PolymerPair<U1, T1, U2, T2> newPair = new PolymerPair<U1, T1, U2, T2>(pair.Polymer0, activeVolume.GeneSegments[st.Name], pair.Map[0], pair.Map[1]);
                        kernel.Polymer1 = newPair.Polymer1;
                        VRGPair<U1, T1, U2, T2> tmpVRGPair = new VRGPair<U1, T1, U2, T2>(newPair, activeVolume.GeneSegments[st.Name]);
                        tmpVRGPair.Rescore(kernel);
                        double gfS = tmpVRGPair.Score[tmpVRGPair.Score.Length - 1];
                        if (gfS >= geneScores.TopScore - threshold)
                        {
                            tmpVRGPair.CreateInverseMap();
                            tmpVRGPair.Name = st.Name;
                            geneScores.Add(tmpVRGPair, gfS);
                        }
                    }
                }
            }
            // Weak matches are pruned before descending, so subtrees whose root was dropped are
            // never explored.
            geneScores.Revalidate();
            foreach (Tree<Boolean> st in gsTree.Children)
            {
                // Recursion follows only the children that survived. Leaves have no Children, so
                // the recursion stops there.
                if (geneScores.ContainsItemNamed(st.Name))
                {
                    evaluateSegments(query, st, geneScores, threshold, extendLeft, extendRight, columnScores);
                }
            }
        }

        /// <summary>
        /// Conducts an alignment and scoring of the query against the V, D, and J segment collections 
        /// concluding with acceptance of all but low scoring V segment matches, with high scoring D and J matches
        /// conducted only in cognisance of VJ consistency.
        /// </summary>
        /// <param name="query">
        /// The sequence to be considered for receptor VJ recombination. 
        /// </param>
        /// <returns>
        /// An object containing matches to the V, D and J gene segments.
        /// </returns>
        public RecombinationIntermediate<U1, T1, U2, T2> ProcessVDJ(Polymer<U1, T1> query)
        {
            RecombinationIntermediate<U1, T1, U2, T2> returnValue = new RecombinationIntermediate<U1, T1, U2, T2>();

            // An empty query returns null score sets and an empty CDR3 rather than throwing.
            if (query.Seq.Length == 0)
            {
                returnValue.VScores = null;
                returnValue.DScores = null;
                returnValue.JScores = null;
                returnValue.CDR3 = new T1[0];
                return returnValue;
            }

            kernel.Polymer0 = query;
            // The V cutoff is the query's total unmatched score plus minImprovement. A V match has
            // to beat leaving the whole query unaligned by at least that margin.
            double totalThreshold = kernel.UnmatchedScoreArray0.Sum() + minImprovement;

            // Find V gene
            ScoreManager2<VRGPair<U1, T1, U2, T2>> vgScores =
                EvaluateSegments(query, gglc.StructuredGeneSegmentVolumes[SegmentType.V], scoreCutoff, true, true, null, totalThreshold);

            if (vgScores.TopItem == null)
            {
                returnValue.VScores = null;
                returnValue.DScores = null;
                returnValue.JScores = null;
                returnValue.CDR3 = new T1[0];
                return returnValue;
            }

            // These checks guard the index into Map[0] and make sure at least three query
            // characters remain after the mapped Cys2 start. The single | evaluates both
            // comparisons before the || short-circuits.
            if (vgScores.TopItem.Cys2CodonStart < 0 | vgScores.TopItem.Cys2CodonStart >= vgScores.TopItem.Map[0].Length
                || vgScores.TopItem.Map[0][vgScores.TopItem.Cys2CodonStart] > query.Seq.Length - 3)
            {
                // V results are still returned when Cys2 cannot be placed, but J, D and CDR3 are
                // left empty.
                vgScores.Revalidate();
                returnValue.VScores = vgScores;
                returnValue.DScores = null;
                returnValue.JScores = null;
                returnValue.CDR3 = new T1[0];
                return returnValue;
            }

            vgScores.Revalidate();

            vgScores.Sort();
            vgScores.RecomputeTopScore();
            returnValue.VScores = vgScores;


            // The position of the last base of the Cys2 codon in the query. Example: a Cys2 codon
            // mapped to query index 300 gives 302.
            int query0PosAtCys2End = vgScores.TopItem.Map[0][vgScores.TopItem.Cys2CodonStart] + 2;
            int query0LengthAtJ = query.Seq.Length - query0PosAtCys2End;

            // Too little sequence is left after Cys2 to hold a D or J, so the analysis stops with
            // V only.
            if (query0LengthAtJ < minDLength)
            {
                returnValue.DScores = null;
                returnValue.JScores = null;
                returnValue.CDR3 = new T1[0];
                return returnValue;
            }

            // The J search runs on the tail of the query from the end of Cys2 onward. The subquery
            // keeps the UID, and its stored position is -33.
            Polymer<U1, T1> subQueryAtJ = new Polymer<U1, T1>(query.UID,
                new T1[query0LengthAtJ], null, -33);
            Array.Copy(query.Seq, query0PosAtCys2End, subQueryAtJ.Seq, 0, query0LengthAtJ);

            // Holds one more entry than the subquery: cumulative scores, where entry j covers the
            // prefix of length j.
            double[] columnScores = new double[query0LengthAtJ + 1];

            // How far the V alignment reaches into the J subquery. A negative value means V ends
            // before Cys2 does.
            int leftEndPosition = vgScores.TopItem.Map[0][vgScores.TopItem.AlignmentRight]
                - query0PosAtCys2End;

            if (leftEndPosition > -1)
            {

                for (int j = 0; j < leftEndPosition + 1; j++)
                {
                    // Column j takes the V alignment's cumulative score at query position
                    // j+offset-1, so J scores continue on from V's.
                    int x = vgScores.TopItem.InverseMap[0][j + query0PosAtCys2End - 1];
                    columnScores[j] = vgScores.TopItem.Score[x];
                }
            }
            else
            {
                leftEndPosition = 0;
                columnScores[leftEndPosition] = 0;
            }
            // Beyond the end of V, each column adds the score of leaving that query base unmatched
            // (NScore).
            for (int j = leftEndPosition + 1; j < query0LengthAtJ + 1; j++)
            {
                columnScores[j] = columnScores[j - 1] + kernel.NScore(j + query0PosAtCys2End - 1);
            }

            // Polymer0 has to be switched to the subquery before the J evaluation, because the
            // aligner reads the query from the kernel.
            kernel.Polymer0 = subQueryAtJ;
            ScoreManager2<VRGPair<U1, T1, U2, T2>> jgScores =
                EvaluateSegments(subQueryAtJ, gglc.StructuredGeneSegmentVolumes[SegmentType.J],
                scoreCutoff, true, true, columnScores);


            jgScores.Revalidate();
            jgScores.Sort();

            if (jgScores.Count == 0)
            {
                returnValue.DScores = null;
                returnValue.JScores = null;
                returnValue.CDR3 = new T1[0];
                return returnValue;
            }

            jgScores.RecomputeTopScore();
            returnValue.JScores = jgScores;

            //handle CDR3
            int startJ = 1;
            // Assuming startJ is 1, endJ is the position in the J gene that aligns to subquery
            // index 1.
            int endJ = jgScores.TopItem.InverseMap[0][startJ];
            int query0LengthUnmatchedAtJGene;
            int query0EndUnmatchedAtJGene;

            //the first character after the FR4Start location is the first
            //character of the fragment that is mapped to J
            if (jgScores.TopItem.FR4Start > -1)
            {
                if (jgScores.TopItem.Map[0][jgScores.TopItem.FR4Start] > endJ)
                {
                    // Mixes query-subquery coordinates with J-gene coordinates. The length is the
                    // mapped FR4 start minus endJ.
                    query0LengthUnmatchedAtJGene = jgScores.TopItem.Map[0][jgScores.TopItem.FR4Start] - endJ;
                    returnValue.CDR3 = new T1[query0LengthUnmatchedAtJGene];
                    Array.Copy(subQueryAtJ.Seq, startJ, returnValue.CDR3, 0, query0LengthUnmatchedAtJGene);

                    query0EndUnmatchedAtJGene = jgScores.TopItem.FR4Start - 1;
                }
                else
                {
                    query0LengthUnmatchedAtJGene = subQueryAtJ.Seq.Length - 1;
                    query0EndUnmatchedAtJGene = jgScores.TopItem.Map[1].Length - 1;
                    returnValue.CDR3 = new T1[0];
                }
            }
            else
            {
                query0LengthUnmatchedAtJGene = 0;
                returnValue.CDR3 = new T1[0];
                query0EndUnmatchedAtJGene = 0;
            }

            //start of D segment
            ScoreManager2<VRGPair<U1, T1, U2, T2>> dgScores =
                new ScoreManager2<VRGPair<U1, T1, U2, T2>>(true);
            // D is searched only for heavy chains, and only when the unmatched stretch is longer
            // than minDLength. Otherwise DScores stays null.
            if(gglc.Chain == ChainType.Heavy && query0LengthUnmatchedAtJGene > minDLength)
            {
                Polymer<U1, T1> subQueryAtD = new Polymer<U1, T1>(query.UID,
                     new T1[query0LengthUnmatchedAtJGene], null, -33);

                Array.Copy(subQueryAtJ.Seq, startJ, subQueryAtD.Seq, 0,
                    query0LengthUnmatchedAtJGene);


                columnScores = new double[query0LengthUnmatchedAtJGene + 1];

                leftEndPosition = jgScores.TopItem.Map[0][jgScores.TopItem.AlignmentLeft]

                    - startJ;
                // The single & evaluates both bounds. The loop below copies J's cumulative scores
                // only when J's left end falls inside the D window.
                if (leftEndPosition < query0LengthUnmatchedAtJGene + 1 &
                    leftEndPosition > startJ)
                {
                    for (int j = leftEndPosition; j < query0LengthUnmatchedAtJGene + 1; j++)
                    {
                        int x = jgScores.TopItem.InverseMap[0][j + startJ - 1];
                        columnScores[j] = jgScores.TopItem.Score[x];
                    }
                }
                else
                {
                    leftEndPosition = query0LengthUnmatchedAtJGene;
                    columnScores[leftEndPosition] = 0;
                }
                // Scores are filled backward from the J anchor, subtracting unmatched scores so
                // that the columns stay cumulative toward the right.
                for (int j = leftEndPosition - 1; j > -1; j--)
                {
                    columnScores[j] = columnScores[j + 1] - kernel.NScore(j + startJ);
                }

                kernel.Polymer0 = subQueryAtD;
                dgScores =
                    EvaluateSegments(subQueryAtD, gglc.StructuredGeneSegmentVolumes[SegmentType.D],
                    scoreCutoff, true, true, columnScores);


                dgScores.Revalidate();
                List<VRGPair<U1, T1, U2, T2>> removeList = new List<VRGPair<U1, T1, U2, T2>>();
                foreach (ScoredObject<VRGPair<U1, T1, U2, T2>> so in dgScores)
                {
                    // D matches with a negative Last are dropped. They are collected first because
                    // the manager cannot be modified while it is being enumerated.
                    if (so.Item.Last < 0)
                    {
                        removeList.Add(so.Item);
                    }
                }
                foreach (VRGPair<U1, T1, U2, T2> item in removeList)
                {
                    dgScores.Remove(item);
                }
                dgScores.Sort();
                returnValue.DScores = dgScores;
            }

            counter++;

            // Offsets translate subquery coordinates back into full-query positions. J scores are
            // offset by the Cys2 end, and D scores additionally by startJ.
            foreach (var pair in returnValue.JScores)
            {
                pair.Item.QueryOffset = query0PosAtCys2End;
            }
            if (returnValue.DScores != null)
            {
                foreach (var pair in returnValue.DScores)
                {
                    pair.Item.QueryOffset = startJ + query0PosAtCys2End;
                }
            }

            return returnValue;

        }

        public void SetLibraryCollection(GeneSegmentLibrary<U2, T2> gglc)
        {
            this.gglc = gglc;
            // Unlike the constructor, this throws if the new library has no V volume.
            dim1 = gglc.GeneSegmentVolumes[SegmentType.V].MaxLength;
        }

        /// <summary>
        /// Accepts a dictionary with VRGPair keys, the value being a probability with which the VRGPair 
        /// is the correct inference.  The probability sums over pairs with duplicated segment names are 
        /// calculated for V, D and J.
        /// </summary>
        /// <param name="pairProbs">
        /// Dictionary of pairs keyed by VRGPairs with relative probabilities of each
        /// VRGPair namespace pair as the dictionary values.
        /// </param>
        /// <returns>
        /// Array of three double values -- the probability that the VRGPair with the max probability is
        /// correct; the probability that the V pairs (species and particular) were correct; the probability 
        /// that the J pairs (species and particular) were correct.
        /// </returns>
        public static double[] ComputeProbabilities(Dictionary<PolymerPair<U1, T1, U2, T2>, double> pairProbs)
        {
            // A null dictionary yields three NaN values. An empty dictionary throws in First().
            if (pairProbs == null)
                return new double[] { Double.NaN, Double.NaN, Double.NaN };

            double[] probs = new double[3];
            // Relies on dictionary enumeration order to put the most probable pair first.
            // Dictionary does not guarantee that order.
            probs[0] = pairProbs.First().Value; // the first VRGPair gets the highest probability

            string maxRefResult = pairProbs.First().Key.Polymer1.UID;
            string[] maxRefResultNames = GeneSegmentVolume.ParseName(maxRefResult);

            foreach (var vrgPair in pairProbs)
            {
                string testRefResult = vrgPair.Key.Polymer1.UID;
                string[] testRefResultNames = GeneSegmentVolume.ParseName(testRefResult);
                // Sums the probabilities of every pair whose first and second parsed name parts
                // match the top pair's. Example: if the top pair is 0.6 and a relative sharing
                // only the first part is 0.3, the result is [0.6, 0.9, 0.6].
                for (int i = 0; i < 2; i++)
                {
                    if (testRefResultNames[i] == maxRefResultNames[i])
                    {
                        probs[i + 1] += vrgPair.Value;
                    }
                }
            }
            return probs;
        }

        /// <summary>
        /// Accepts a dictionary with VRGPair keys, the value being a probability with which the VRGPair 
        /// is the correct inference.  The probability sums over pairs with duplicated segment names are 
        /// calculated for V and J.
        /// </summary>
        /// <param name="pairProbs">
        /// Dictionary of pairs keyed by segment names with relative probabilities of each
        /// VRGPair namespace pair as the dictionary values.
        /// </param>
        /// <returns>
        /// Array of three double values -- the probability that the VRGPair with the max probability is
        /// correct; the probability that the V pairs (species and particular) were correct; the probability 
        /// that the J pairs (species and particular) were correct.
        /// </returns>
        public static double[] ComputeProbabilities(Dictionary<string, double> pairProbs)
        {
            if (pairProbs == null)
                return new double[] { Double.NaN, Double.NaN, Double.NaN };

            double[] probs = new double[3];
            probs[0] = pairProbs.First().Value; // the first VRGPair gets the highest probability

            string maxRefResult = pairProbs.First().Key;
            string[] maxRefResultNames = GeneSegmentVolume.ParseName(maxRefResult);

            foreach (var vrgPair in pairProbs)
            {
                string testRefResult = vrgPair.Key;
                string[] testRefResultNames = GeneSegmentVolume.ParseName(testRefResult);
                for (int i = 0; i < 2; i++)
                {
                    if (testRefResultNames[i] == maxRefResultNames[i])
                    {
                        probs[i + 1] += vrgPair.Value;
                    }
                }
            }
            return probs;
        }

        public static void ExtendScoresRight(AlignmentKernel<U1, T1, U2, T2> _kernel, ref VRGPair<U1, T1, U2, T2> _pair)
        {
            _kernel.Polymer1 = _pair.Polymer1;
            // Extension starts at the first query and gene positions after the alignment's last
            // mapped column.
            int position0 = _pair.Map[0][_pair.Length - 1] + 1;
            int position1 = _pair.Map[1][_pair.Length - 1] + 1;

            // The extension is capped by maxExtent and by the bases remaining in both sequences.
            // Example: with 4 bases left in the query and 10 in the gene, the alignment grows by
            // 4.
            int maxLength = Math.Min(
                RecombinationAnalyzer<U1, T1, U2, T2>.maxExtent,
                Math.Min(_pair.Polymer0.Seq.Length - position0,
                _pair.Polymer1.Seq.Length - position1));

            if (maxLength <= 0) return;
            double[] score = new double[_pair.Length + maxLength];
            int[][] map = new int[2][] { new int[_pair.Length + maxLength],
                                        new int[_pair.Length + maxLength]};
            Array.Copy(_pair.Map[0], map[0], _pair.Length);
            Array.Copy(_pair.Map[1], map[1], _pair.Length);
            for (int i = 0; i < maxLength; i++)
            {
                // Scores stay cumulative. Each added column adds its comparison score to the
                // previous running total.
                score[_pair.Length + i] = _kernel.ComparisonScore(position0 + i, position1 + i) +
                    (i == 0 ? _pair.Score[_pair.Length - 1] : score[_pair.Length + i - 1]);
                map[0][_pair.Length + i] = position0 + i;
                map[1][_pair.Length + i] = position1 + i;
            }
            Array.Copy(_pair.Score, score, _pair.Length);
            // The pair is replaced through ref rather than mutated. Unlike ExtendScoresLeft, this
            // does not rebuild the inverse map.
            _pair = new VRGPair<U1, T1, U2, T2>(_pair.Polymer0, _pair.GeneSegment, map[0], map[1]);
            _pair.Score = score;
        }

        public static void ExtendScoresLeft(AlignmentKernel<U1, T1, U2, T2> comparer, ref VRGPair<U1, T1, U2, T2> _pair)
        {
            comparer.Polymer1 = _pair.Polymer1;
            int position0 = _pair.Map[0][0];
            int position1 = _pair.Map[1][0];

            // Limited by how many positions lie before the alignment start in both sequences.
            int maxLength = Math.Min(
                RecombinationAnalyzer<U1, T1, U2, T2>.maxExtent,
                Math.Min(position0, position1));


            if (maxLength == 0) return;
            double[] score = new double[_pair.Score.Length + maxLength];
            int[][] map = new int[2][] { 
                new int[_pair.Length + maxLength],
                new int[_pair.Length + maxLength]};
            Array.Copy(_pair.Map[0], 0, map[0], maxLength, _pair.Length);
            Array.Copy(_pair.Map[1], 0, map[1], maxLength, _pair.Length);
            for (int i = maxLength; i > 0; i--)
            {
                // Walks leftward, subtracting comparison scores so that the original cumulative
                // scores remain unchanged after the shift.
                score[i - 1] = (i == maxLength ? _pair.Score[0] : score[i]) -
                    comparer.ComparisonScore(position0 - maxLength + i,
                    position1 - maxLength + i);
                map[0][i - 1] = position0 - maxLength - 1 + i;
                map[1][i - 1] = position1 - maxLength - 1 + i;
            }
            Array.Copy(_pair.Score, 0, score, maxLength, _pair.Score.Length);
            _pair = new VRGPair<U1, T1, U2, T2>(_pair.Polymer0, _pair.GeneSegment, map[0], map[1]);
            _pair.Score = score;
            _pair.CreateInverseMap();
        }

    }
}
