using System.Linq;
using System;

namespace CalriVan
{

    /// <summary>
    /// Provides multiple alignment functions for sequences of a given coding system (monomer encoder), such as DNA or RNA nucleotides characters or comalignmente with alignment kernel options such as gap values, match.
    /// </summary>
    /// <typeparam name="U">Polymer Type.</typeparam>
    /// <typeparam name="T">Monomer Type.</typeparam>
    public class AlignmentAnalyst<U, T> where U : MonomerEncoder<T>, new()
    {
        private bool queryExtendConditional = true;
        private bool refExtendConditional;
        private bool leftLocal = true;
        private bool rightLocal = true;
        private bool sharp;

        private MonomerEncoder<T> encoder;
        private PolymerAlignment<U, T> alignment;
        /// <summary>
        /// Multiple sequence alignment object.
        /// </summary>
        public PolymerAlignment<U, T> Alignment
        {
            get { return alignment; }
            set { alignment = value; }
        }
        /// <summary>
        /// Flag for regional alignment control when gap is on query sequence.
        /// </summary>
        public bool QueryExtendConditional
        {
            get { return queryExtendConditional; }
            set { queryExtendConditional = value; }
        }
        /// <summary>
        /// Flag for regional alignment control when gap is on reference sequence.
        /// </summary>
        public bool RefExtendConditional
        {
            get { return refExtendConditional; }
            set { refExtendConditional = value; }
        }
        /// <summary>
        /// Flag for aligner behavior that is used when a local alignment on the left end is needed.
        /// </summary>
        public bool LeftLocal
        {
            get { return leftLocal; }
            set { leftLocal = value; }
        }
        /// <summary>
        /// Flag for aligner behavior that is used when a local alignment on the right end is needed.
        /// </summary>
        public bool RightLocal
        {
            get { return rightLocal; }
            set { rightLocal = value; }
        }
        /// <summary>
        /// Flag for consensus computation that counts gaps directly instead of weighting them by quality.
        /// </summary>
        public bool Sharp
        {
            get { return sharp; }
            set { sharp = value; }
        }

        protected PairwiseAligner2<U, T, PMFEnc, double[]> aligner;
        protected AlignmentKernel<U, T, PMFEnc, double[]> kernel;

        /// <summary>
        /// Function to apply alignment kernel for a polymer sequence.
        /// </summary>
        /// <param name="kernel">Alignment Kernel data to identify the object as Nucleotide Polymer.</param>
        public AlignmentAnalyst(AlignmentKernel<U, T, PMFEnc, double[]> kernel)
        {
            // Only a default GapScores is created here; the scoring itself comes from the kernel
            // passed in, which the aligner shares.
            gapScores = new GapScores();
            this.kernel = kernel;
            aligner = new PairwiseAligner2<U, T, PMFEnc, double[]>(kernel);
            // The encoder is built from the polymer encoder type U so that raw monomers can be
            // turned into five-slot PMFs (four bases plus a gap slot).
            encoder = (MonomerEncoder<T>)Activator.CreateInstance(typeof(U));
            alignment = new PolymerAlignment<U, T>();
        }

        private GapScores gapScores;


        /// <summary>
        /// Function to add a sequence to an existing alignment.
        /// </summary>
        /// <param name="p">The polymer to add.</param>
        /// <param name="minOverlap">The minimum amount of overlap allowed in the alignment between the sequence being added and the rest of the alignment.</param>
        /// <param name="RecomputeReference">Set a true value to update base sequence alignment.</param>
        public bool AddAndAlign(Polymer<U, T> p, int minOverlap = 0, bool RecomputeReference = true)
        {

            // The first member seeds the alignment: it maps onto itself by identity, and its
            // PMF-encoded sequence becomes the reference.
            if (alignment.Count == 0)
            {
                alignment.AddMember(p);
                alignment.Map.Add(p.UID, PolymerAlignment.MakeIdentityMap(p.Seq.Length));

                alignment.Reference.Seq = encoder.ToPMFs(p.Seq);
                // The reference map must exist before any later call, because GetAdditiveConsensus
                // and SetReference read Map["Reference"].
                alignment.Map["Reference"] = PolymerAlignment.MakeIdentityMap(p.Seq.Length);
            }
            else
            {
                // The new polymer is aligned against the current consensus reference, not against
                // any single member.
                kernel.Polymer0 = p;
                kernel.Polymer1 = alignment.Reference;
                int[] mat = aligner.FillScoreMatrix(1, 1, null, null, leftLocal, rightLocal);
                PolymerPair<U, T, PMFEnc, double[]> result = aligner.TraceBack(mat, true, true);
                // An alignment shorter than minOverlap is rejected and the alignment is left
                // unchanged; with the default of 0, every result is accepted.
                if (result.Length < minOverlap)
                {
                    return false;
                }
                alignment.AddMemberViaPair<PMFEnc, double[]>(result);
                // Passing false skips the consensus rebuild, so later additions align against a
                // stale reference until one call recomputes it.
                if (RecomputeReference)
                {
                    alignment.SetReference(GetAdditiveConsensus(alignment), alignment.Map["Reference"]);
                }
            }
            return true;
        }

        /// <summary>
        /// Function to align the sequences of a collection progressively, one after another.
        /// </summary>
        /// <param name="pc">The polymer collection to align.</param>
        public void AlignAllProgressively(PolymerCollection<U, T> pc)
        {

            // Any previous alignment is discarded, so calling this twice does not merge results.
            alignment = new PolymerAlignment<U, T>();
            if (pc == null || pc.Count == 0)
                return;
            // A single polymer is added directly without building a reference, unlike the first
            // call to AddAndAlign, which also sets Reference.
            if (pc.Count == 1)
            {
                string uid = pc.MemberByIndex(0).UID;
                alignment.AddMember(pc[uid]);
                alignment.Map.Add(uid, PolymerAlignment.MakeIdentityMap(pc[uid].Seq.Length));
                return;
            }
            foreach (Polymer<U, T> p in pc)
            {
                AddAndAlign(p);
            }
        }//fim AlignAllProgressively

        /// <summary>
        /// Function to consensus sequences in a multiple sequence alignment.
        /// </summary>
        /// <param name="a">Multiple Sequence Alignment Object.</param>
        public Polymer<PMFEnc, double[]> GetAdditiveConsensus(PolymerAlignment<U, T> a)
        {

            Polymer<PMFEnc, double[]> pol = new Polymer<PMFEnc, double[]> ("Consensus", (string)null, null, -33);
            int length = 0;
            // An empty reference map means no reference has been set yet; a blank reference of
            // full alignment length is installed so that every column counts as a consensus
            // position.
            if (a.Map["Reference"].Length == 0)
            {
                length = a.Length;
                a.SetReference(new Polymer<PMFEnc, double[]>("Reference", new double[length][], null, -33), PolymerAlignment.MakeIdentityMap(length));
            }
            else
            {
                // Otherwise the consensus gets one slot per column where the reference has no gap,
                // so columns that are gaps in the reference drop out.
                for (int i = 0; i < a.Length; i++)
                {
                    if (a.IsGap("Reference", i) == GapType.None)
                    {
                        length++;
                    }
                }
            }
            pol.Seq = new double[length][];

            for (int i = 0; i < a.Length; i++)
            {
                if (a.IsGap("Reference", i) == GapType.None)
                {
                    double[] byTotals = new double[5];
                    double rowSum = 0;
                    // In weighted mode, an internal gap is split by its quality: b = 10^(-Q/10) is
                    // spread over the four bases and 1 - b goes to the gap slot. For Q = 20, b =
                    // 0.01, giving 0.0025 per base and 0.99 for the gap.
                    if (sharp == false)
                    {
                        foreach (Polymer<U, T> p in a)
                        {
                            if (a.IsGap(p.UID, i) == GapType.None)
                            {
                                double[] pmf = encoder.ToPMF(p.Seq[a.Map[p.UID][i]]);
                                for (int j = 0; j < 5; j++)
                                {
                                    byTotals[j] += pmf[j];
                                }
                            }
                            else if (a.IsGap(p.UID, i) != GapType.End)
                            {
                                double b = Math.Pow(10, -a.Qual(p.UID, i) / 10);
                                for (int k = 0; k < 4; k++)
                                {
                                    byTotals[k] += b / 4;
                                }
                                byTotals[4] += 1 - b;
                            }
                        }
                        pol.Seq[a.Map["Reference"][i]] = new double[5];
                        for (int k = 0; k < 5; k++)
                        {
                            pol.Seq[a.Map["Reference"][i]][k] = byTotals[k];
                        }
                        rowSum = pol.Seq[a.Map["Reference"][i]].Sum();
                        // A column with zero total weight (for example one where every member has
                        // an end gap) throws rather than dividing by zero.
                        if (rowSum > 0)
                        {
                            for (int j = 0; j < 5; j++)
                            {
                                pol.Seq[a.Map["Reference"][i]][j] /= rowSum;
                            }
                        }
                        else
                        {
                            throw new Exception("This wasn't supposed to happen.");
                        }
                    }
                    else
                    {
                        pol.Seq[a.Map["Reference"][i]] = new double[5];
                        foreach (Polymer<U, T> p in a)
                        {
                            if (a.IsGap(p.UID, i) == GapType.None)
                            {
                                double[] pmf = encoder.ToPMF(p.Seq[a.Map[p.UID][i]]);
                                for (int k = 0; k < 5; k++)
                                {
                                    pol.Seq[a.Map["Reference"][i]][k] += pmf[k];
                                }
                            }
                            else if (a.IsGap(p.UID, i) != GapType.End)
                            {
                                pol.Seq[a.Map["Reference"][i]][4] += 1;
                            }
                        }
                        rowSum = pol.Seq[a.Map["Reference"][i]].Sum();
                        if (rowSum > 0)
                        {
                            for (int j = 0; j < 5; j++)
                            {
                                pol.Seq[a.Map["Reference"][i]][j] /= rowSum;
                            }
                        }
                        else
                        {
                            throw new Exception("This wasn't supposed to happen.");
                        }

                    }
                }
            }
            // Each row has already been normalized; Normalize runs once more over the whole
            // polymer.
            pol = PolymerAnalyst.Normalize(pol);
            return pol;
        }//fim GetAdditiveConsensus

        /// <summary>
        /// Function to add gap probabilities to each position of the polymers.
        /// </summary>
        /// <param name="pc">The polymers to modify.</param>
        /// <param name="gapProbability">The gap probability, scaled by the uncertainty of the most probable base.</param>
        public void IncorporateGapProbabilities(PolymerCollection<PMFEnc, double[]> pc, double gapProbability)
        {
            foreach (Polymer<PMFEnc, double[]> p in pc)
            {
                for (int i = 0; i < p.Seq.Length; i++)
                {
                    // m is the largest base probability, so the gap mass (1 - m) * gapProbability
                    // grows with uncertainty. For m = 0.9 and gapProbability = 0.5, the gap slot
                    // is 0.05 and each base is scaled by 0.95.
                    double m = 0;
                    for (int j = 0; j < 4; j++)
                    {
                        m = Math.Max(m, p.Seq[i][j]);
                    }
                    // The bases are scaled by r so that, when they summed to 1, the row still sums
                    // to 1 after the gap slot is set; any earlier gap value is overwritten.
                    double r = 1 - (1 - m) * gapProbability;
                    for (int j = 0; j < 4; j++)
                    {
                        p.Seq[i][j] *= r;
                    }
                    p.Seq[i][4] = (1 - m) * gapProbability;
                }
            }
        }
    }
}
