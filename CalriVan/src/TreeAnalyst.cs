/*
 * Scores a phylogenetic tree against a fixed multiple alignment, which is converted to probability
 * vectors on construction. The alignment is cut into segments wherever any member switches between
 * a residue and an interior gap. Each tree node is marked present or absent, per segment and per
 * column, by a vote of its children, followed by a top-down pass that settles ties from the
 * parent. Presence changes along branches add up to TotalGapScore, and column presence decides the
 * ancestral rows added to the alignment, which a post-order pass then fills with per-base
 * likelihoods. The root is processed under the name "Reference".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TBKMath;
using System.IO;

namespace CalriVan
{
    public class TreeAnalyst
    {
        public PolymerAlignment<PMFEnc, Double[]> Alignment { get { return this.alignment; } }
        public String OutputFile = "LikelihoodFunction.npmf";

        /// <summary>
        /// Natural logs of the gap probabilities passed to the constructor.
        /// </summary>
        public Double OpenGapScore, ContinueGapScore;
        MonomerEvolutionModel model;

        /// <summary>
        /// ln(1/4) ≈ -1.386, charged for each column of a segment inserted on a branch.
        /// </summary>
        Double logPi = -Math.Log(4);

        public Boolean Verbose;
        /// <summary>
        /// Reset and rebuilt on each ComputeLikelihoodFunction call.
        /// </summary>
        public Double TotalGapScore;

        PolymerAlignment<PMFEnc, Double[]> alignment;
        /// <summary>
        /// Column at which each segment begins, in ascending order, always starting with 0.
        /// </summary>
        Int32[] segmentStarts;
        Int32[] segmentLengths;
        /// <summary>
        /// Per node name, one entry per segment: 1 for present and -1 for absent; after both passes
        /// no entry is 0.
        /// </summary>
        Dictionary<String, Int32[]> segmentPresence;


        public TreeAnalyst(PolymerAlignment<DegNucEnc, Byte> alignment, MonomerEvolutionModel model, Double openGapProbability, Double continueGapProbability)
        {
            this.alignment = TypeConverter.ToPMFs(alignment);
            this.model = model;
            this.OpenGapScore = Math.Log(openGapProbability);
            this.ContinueGapScore = Math.Log(continueGapProbability);
            AlignmentToSegments();
        }


        /// <summary>
        /// A breakpoint is a column k in 1..Length-1 where some member goes from an interior gap
        /// (Open or Continue) to a residue, or back; changes to or from End gaps do not split
        /// segments.
        /// </summary>
        private Boolean isBreakpoint(Int32 k)
        {
            if (k < 1)
                return false;
            if (k > this.alignment.Length - 1)
                return false;
            foreach (String name in this.alignment.Map.Keys)
            {
                if ((this.alignment.IsGap(name, k) == GapType.None &
                    (this.alignment.IsGap(name, k - 1) == GapType.Open |
                    this.alignment.IsGap(name, k - 1) == GapType.Continue))
                    ||
                    ((this.alignment.IsGap(name, k) == GapType.Open |
                    this.alignment.IsGap(name, k) == GapType.Continue) &
                    this.alignment.IsGap(name, k - 1) == GapType.None))
                    return true;
            }
            return false;
        }

        public void AlignmentToSegments()
        {
            List<Int32> tempSegmentStarts = new List<Int32>() { 0 };
            // Example: length 10 with breakpoints at 3 and 7 gives starts {0, 3, 7} and lengths
            // {3, 4, 3}. Column 0 is never a breakpoint, so the seeded 0 is not duplicated.
            for (Int32 k = 0; k < this.alignment.Length; k++)
            {
                if (this.isBreakpoint(k))
                    tempSegmentStarts.Add(k);
            }
            this.segmentStarts = tempSegmentStarts.ToArray();
            Int32 numberOfSegments = segmentStarts.Length;
            this.segmentLengths = new Int32[numberOfSegments];
            for (Int32 k = 0; k < numberOfSegments - 1; k++)
            {
                this.segmentLengths[k] = this.segmentStarts[k + 1] - this.segmentStarts[k];
            }
            // The last segment runs to the end of the alignment; an empty alignment gives one
            // segment of length 0.
            this.segmentLengths[numberOfSegments - 1] = this.alignment.Length - this.segmentStarts[numberOfSegments - 1];
        }


        void prepareMaps(Tree<String> tree)
        {
            Int32 count = 0;
            Tree<String>.NumberIntermediates(tree, ref count, "I");
            this.ComputeGapPlacements(tree);
        }

        void prepareSegmentPresences(Tree<String> tree)
        {
            Int32 count = 0;
            Tree<String>.NumberIntermediates(tree, ref count, "I");
            // The passes key this dictionary by tree.Name, so two nodes with the same name make
            // Dictionary.Add throw.
            this.segmentPresence = new Dictionary<String, Int32[]>();
            this.prepareSegmentPresencesBackward(tree);
            this.prepareSegmentPresencesForward(tree);
        }

        void prepareSegmentPresencesBackward(Tree<String> tree)
        {
            foreach (Tree<String> subTree in tree.Children)
            {
                this.prepareSegmentPresencesBackward(subTree);
            }
            this.segmentPresence.Add(tree.Name, new Int32[this.segmentStarts.Length]);
            // Leaves take presence from the alignment at the segment's first column. An internal
            // node takes the sign of its children's sum, so children 1, 1, -1 give 1 and a tie
            // gives 0.
            if (tree.Children.Count == 0)
            {
                for (Int32 i = 0; i < this.segmentStarts.Length; i++)
                {
                    this.segmentPresence[tree.Name][i] = (this.alignment.IsGap(tree.Name, this.segmentStarts[i]) == GapType.None) ? 1 : -1;
                }
            }
            else
            {
                for (Int32 i = 0; i < this.segmentStarts.Length; i++)
                {
                    foreach (Tree<String> subTree in tree.Children)
                        this.segmentPresence[tree.Name][i] += this.segmentPresence[subTree.Name][i];
                    this.segmentPresence[tree.Name][i] = Math.Sign(this.segmentPresence[tree.Name][i]);
                }
            }
        }

        void prepareSegmentPresencesForward(Tree<String> tree)
        {
            // The root's value comes straight from its own alignment row, overriding the vote, so
            // the "Reference" row must already exist in the alignment.
            if (tree.Parent == null)
            {
                for (Int32 i = 0; i < this.segmentStarts.Length; i++)
                {
                    this.segmentPresence[tree.Name][i] = (this.alignment.IsGap(tree.Name, this.segmentStarts[i]) == GapType.None) ? 1 : -1;
                }
            }
            else
            {
                for (Int32 i = 0; i < this.segmentStarts.Length; i++)
                {
                    // The parent is already resolved because this pass runs top-down, so a tie
                    // inherits a nonzero value.
                    if (this.segmentPresence[tree.Name][i] == 0)
                        this.segmentPresence[tree.Name][i] = this.segmentPresence[tree.Parent.Name][i];
                }
            }
            foreach (Tree<String> subTree in tree.Children)
            {
                this.prepareSegmentPresencesForward(subTree);
            }
        }



        public Boolean ComputeLikelihoodFunction(Tree<String> tree)
        {
            String original = tree.Name;
            // The root is renamed so that its row is the alignment's Reference; its name is
            // restored once scoring is done.
            tree.Name = "Reference";
            this.prepareSegmentPresences(tree);
            this.TotalGapScore = 0;
            // Segment presences must exist before gap scores are computed. prepareMaps then adds
            // the ancestor rows that computeLikelihoodFunction reads, so these steps must run in
            // this order.
            this.computeGapScores(tree);
            
            prepareMaps(tree);
            computeLikelihoodFunction(tree);
            tree.Name = original;
            if (Verbose)
            {
                // Appends the root's likelihood vectors to OutputFile.
                String line = Writer.WriteNPMF(alignment.Reference, alignment.Map["Reference"]);
                File.AppendAllText(this.OutputFile, line);
            }
            return true;
        }


        void computeLikelihoodFunction(Tree<String> tree)
        {
            Int32 n = this.alignment.Length;
            // Post-order, so every child's Seq is final before its parent reads it; leaves keep
            // their rows unchanged.
            foreach (Tree<String> subTree in tree.Children)
                this.computeLikelihoodFunction(subTree);
            if (tree.Children.Count == 0)
                return;
            List<Double[]> newSeq = new List<Double[]>();
            Int32 j = -1;
            for (Int32 i = 0; i < n; i++)
            {
                // Only columns where this node is present get a vector, in column order, matching
                // the residue numbering that ComputeGapPlacements built.
                if (this.alignment.IsGap(tree.Name, i) == GapType.None)
                {
                    j++;
                    Double[] p = new Double[5];
                    for (Byte k = 0; k < 4; k++)
                    {
                        // p[k] is the product, over children present in this column, of the sum
                        // over j of child[j]·P(k→j, branch length). Absent children add a factor
                        // of 1, and the gap entry p[4] stays 0. Example: one child certain of base
                        // 2 gives p[k] = P(k→2).
                        p[k] = 1;
                        foreach (var child in tree.Children)
                        {
                            if (this.alignment.IsGap(child.Name, i) == GapType.None)
                            {
                                Double childProb = 0;
                                for (Byte j2 = 0; j2 < 4; j2++)
                                {
                                    childProb += this.alignment[child.Name].Seq[this.alignment.Map[child.Name][i]][j2]
                                        * this.model.TransitionProbability(k, j2, child.BranchLength);
                                }
                                p[k] *= childProb;
                            }
                        }
                    }
                    newSeq.Add(p);
                }
            }
            if (tree.Name != "Reference")
            {
                this.alignment[tree.Name].Seq = newSeq.ToArray();
                return;
            }
            this.alignment.Reference.Seq = newSeq.ToArray();
        }



        void computeGapScores(Tree<String> tree)
        {
            
            foreach (Tree<String> subTree in tree.Children)
            {
                this.computeGapScores(subTree);
            }
            if (tree.Parent == null)
                return;
            for (Int32 k = 0; k < this.segmentStarts.Length; k++)
            {
                // A presence change between the parent and this node costs log(1 - P(1→1, branch
                // length)) plus one open score and one continue score for each further column.
                // Example: a 4-column segment adds the open score plus 3 continue scores on top of
                // the log term.
                if (this.segmentPresence[tree.Name][k] != this.segmentPresence[tree.Parent.Name][k])
                {
                    this.TotalGapScore += Math.Log(1 - model.TransitionProbability(1, 1, tree.BranchLength))
                        + this.OpenGapScore
                        + (this.segmentLengths[k] - 1) * this.ContinueGapScore;
                    // When the parent lacks the segment, this node inserted it, so each inserted
                    // column also pays logPi: 4 columns add about -5.55.
                    if (this.segmentPresence[tree.Parent.Name][k] == -1)
                    {
                        this.TotalGapScore += this.segmentLengths[k] * this.logPi;
                    }
                }
            }
        }


        public void ComputeGapPlacements(Tree<String> tree)
        {
            Dictionary<String, Int32[]> gaps = new Dictionary<String, Int32[]>();
            // The backward and forward passes give every node, per column, -1 for present or 1 for
            // absent.
            ComputeGapPlacementsBackward(tree, gaps);
            ComputeGapPlacementsForward(tree, gaps);
            
            
            
            List<String> ancestors = tree.GetInternalNodeNames();
            foreach (String ancestor in ancestors)
            {
                // map[j] is the residue index of the latest present column at or before j, or -1
                // before the first one. Example: presence -1, 1, -1 gives map {0, 0, 1}.
                Int32[] map = new Int32[this.alignment.Length];
                Int32 k = -1;
                for (Int32 j = 0; j < this.alignment.Length; j++)
                {
                    if (gaps[ancestor][j] == -1)
                        k++;
                    map[j] = k;
                }
                Double[][] seq = new Double[this.alignment.Length][];
                // The new row's Seq holds alignment.Length null entries until
                // computeLikelihoodFunction replaces it; for the root, named Reference, only the
                // map is replaced.
                if (ancestor != "Reference")
                    this.alignment.AddAlignedMember(new Polymer<PMFEnc, Double[]>(ancestor, seq, null, -33), map);
                else
                    this.alignment.Map[ancestor] = map;
            }
            
        }

        public void ComputeGapPlacementsBackward(Tree<String> tree, Dictionary<String, Int32[]> gaps)
        {
            foreach (Tree<String> subTree in tree.Children)
            {
                this.ComputeGapPlacementsBackward(subTree, gaps);
            }
            gaps.Add(tree.Name, new Int32[this.alignment.Length]);
            if (tree.Children.Count == 0)
            {
                for (Int32 i = 0; i < this.alignment.Length; i++)
                {
                    // The sign is the reverse of segment presence: -1 marks a residue, and 1 marks
                    // a gap of any kind, End included.
                    gaps[tree.Name][i] = (this.alignment.IsGap(tree.Name, i) == GapType.None) ? -1 : 1;
                }
            }
            else
            {
                for (Int32 i = 0; i < this.alignment.Length; i++)
                {
                    foreach (Tree<String> subTree in tree.Children)
                        gaps[tree.Name][i] += gaps[subTree.Name][i];
                    // Internal nodes take the sign of their children's sum, with a tie giving 0.
                    gaps[tree.Name][i] = Math.Sign(gaps[tree.Name][i]);
                }
            }
        }

        /// <summary>
        /// Counts per column how many leaves below the node have a residue, a Continue gap or an
        /// Open gap, in slots 0, 1 and 2. Other gap types add nothing, and internal nodes sum the
        /// counts rather than taking a sign.
        /// </summary>
        public void ComputeGapPlacementsBackward2(Tree<String> tree, Dictionary<String, Double[][]> gaps)
        {
            foreach (var node in tree.Children)
            {
                this.ComputeGapPlacementsBackward2(node, gaps);
            }
            gaps.Add(tree.Name, new Double[this.alignment.Length][]);
            if (tree.Children.Count == 0)
            {
                for (Int32 i = 0; i < this.alignment.Length; i++)
                {
                    gaps[tree.Name][i] = new Double[3];
                    switch (this.alignment.IsGap(tree.Name, i))
                    {
                        case GapType.None:
                            gaps[tree.Name][i][0] = 1;
                            break;
                        case GapType.Continue:
                            gaps[tree.Name][i][1] = 1;
                            break;
                        case GapType.Open:
                            gaps[tree.Name][i][2] = 1;
                            break;
                    }
                }
            }
            else
            {
                for (Int32 i = 0; i < this.alignment.Length; i++)
                {
                    gaps[tree.Name][i] = new Double[3];
                    foreach (Tree<String> subTree in tree.Children)
                        for (Int32 j = 0; j < 3; j++)
                            gaps[tree.Name][i][j] += gaps[subTree.Name][i][j];
                }
            }
        }

        public void ComputeGapPlacementsForward(Tree<String> tree, Dictionary<String, Int32[]> gaps)
        {
            if (tree.Parent == null)
            {
                for (Int32 i = 0; i < this.alignment.Length; i++)
                {
                    // Root ties resolve to present; other ties copy the parent's value, which is
                    // already resolved.
                    if (gaps[tree.Name][i] == 0)
                        gaps[tree.Name][i] = -1;
                }
            }
            else
            {
                for (Int32 i = 0; i < this.alignment.Length; i++)
                {
                    if (gaps[tree.Name][i] == 0)
                        gaps[tree.Name][i] = gaps[tree.Parent.Name][i];
                }
            }
            foreach (var subTree in tree.Children)
            {
                this.ComputeGapPlacementsForward(subTree, gaps);
            }
        }
    }

}
