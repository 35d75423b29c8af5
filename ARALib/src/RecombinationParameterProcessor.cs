using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalriVan;
using TBKMath;

namespace ARALib
{
    public class RecombinationParameterProcessor<U1,T1,U2,T2> where U1 : MonomerEncoder<T1>, new() where U2 : MonomerEncoder<T2>, new()
    {
        private double deltaScore;
        public ScoreManager2<RecombinationParameters> LogLikelihoods;
        private Dictionary<int, double[][]> blanks;
		public bool DEBUG;
		private PMFEnc pmfEnc = new PMFEnc();
		public int MaxCount = 10000;
		public int Count;
		public string ParameterSets;

		public RecombinationParameterProcessor(double deltaScore = 4.6)
        {
            this.deltaScore = deltaScore;

			LogLikelihoods = new ScoreManager2<RecombinationParameters>(false) { Threshold = deltaScore };

			blanks = new Dictionary<int, double[][]>();
        }

        /// <summary>
        /// Returns a jagged array of zero rows, five wide, for each requested length. Each one is
        /// created once and cached, so every caller of a given length shares the same instance.
        /// </summary>
        private double[][] addBlanks(int length)
        {
            if (!blanks.ContainsKey(length))
            {
                double[][] ret = new double[length][];
                for (int kk = 0; kk < length; kk++)
                {
                    ret[kk] = new double[5];
                }
                blanks.Add(length, ret);
            }
            return blanks[length];
        }

        private string addBlankString(int length)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(' ', length);
            return sb.ToString();
        }

        /// <summary>
        /// This method adds to LogLikelihoods every V end, D start and end, and J start combination
        /// that scores within deltaScore of the best score. Without NSequence the insertion rows
        /// are left unfilled.
        /// </summary>
        public void LoopOverRecombinationPoints(VRGPair<U1, T1, U2, T2> vPair, VRGPair<U1, T1, U2, T2> dPair,
            VRGPair<U1, T1, U2, T2> jPair, double[] NScores, int qOffset, double[][] NSequence = null)
        {
            if (vPair == null)
            {
                return;
            }

            RecombinationParameters R = new RecombinationParameters();

            R.VGeneName = vPair.GeneSegment.Name;
            R.VGeneUID = vPair.GeneSegment.UID;

            if (dPair != null)
            {
                R.DGeneName = dPair.GeneSegment.Name;
                R.DGeneUID = dPair.GeneSegment.UID;
            }
            else
            {
                R.DGeneName = "No D";
                R.DGeneUID = "";
            }

            bool processSequence = NSequence != null;

            int jStart = -1;

            if (jPair != null)
            {
                R.JGeneName = jPair.GeneSegment.Name;
                R.JGeneUID = jPair.GeneSegment.UID;

                // Without a known FR4 start, J start positions are searched up to the full
                // alignment length.
                jStart = jPair.Length; //need to go to end of j if no FR4

                //Set jStart if FR4 start is known
                if (jPair.FR4Start > -1)
                {
                    jStart = Math.Min(jPair.FR4Start, jPair.Length);
                }
            }
            else
            {
                R.JGeneName = "No J";
                R.JGeneUID = "";
            }

            //If CysComplete is false, then there is no known offset,
            //so strictly speaking, just need to skip this pair
            if (vPair.Cys2CodonStart < 0)
            {
                return;
            }

            //The first two matched letters in CDR3 are previous the calculated Cys2CodonStart by 3 and 2
            //Because of FMat Forward, the codon start position may be in question.
            //Simplest just to find the first match from the position of Cys2CodonStart onward
            //Padding Added to Query and Subject (with gaps) after Aligning Seg to VGene
            int firstMatchPosition = vPair.Cys2CodonStart + 2;

            // The loop starts one position before the first expected CDR3 match, and each aligned
            // position after that is tried as a possible V end.
            for (int v3LoopIndex = firstMatchPosition - 1; v3LoopIndex < vPair.Score.Length; v3LoopIndex++)
            {
                // Only positions where both the query and the gene carry a letter can serve as the
                // V end, because Map gives no valid coordinates inside a gap.
                if (vPair.IsGap(1, v3LoopIndex) == GapType.None && vPair.IsGap(0, v3LoopIndex) == GapType.None)
                {
                    double vScore = vPair.Score[v3LoopIndex];

                    // RV is the number of V gene letters trimmed after the V end. When the
                    // alignment's Last lies beyond Length, the extra positions past the final
                    // mapped index are added to the count.
                    if (vPair.Last < vPair.Length)
                    {
                        R.RV = vPair.Map[1][vPair.Last] - vPair.Map[1][v3LoopIndex];
                    }
                    else
                    {
                        R.RV = vPair.Map[1][vPair.Length - 1] + vPair.Last - vPair.Length + 1 - vPair.Map[1][v3LoopIndex];
                    }

                    int vPos = vPair.Map[0][v3LoopIndex];

                    if (jPair != null)
                    {
                        // A J alignment is used only when it shares the query offset that was
                        // derived from the top V alignment.
                        if (jPair.QueryOffset == qOffset)
                        {
                            for (int jLoopIndex = 1; jLoopIndex < jStart; jLoopIndex++)
                            {
                                if (jPair.IsGap(0, jLoopIndex) == GapType.None && jPair.IsGap(1, jLoopIndex) == GapType.None)
                                {
                                    int jStartIndex = jPair.Map[0][jLoopIndex] + qOffset;

                                    //Skip this position if jStart comes before vPos. This avoids overlapping segments.
                                    if (jStartIndex <= vPos)
                                    {
                                        continue;
                                    }

                                    // J score is the cumulative alignment score from position jLoopIndex
                                    // to the end of the J alignment; subtracting Score[jLoopIndex - 1]
                                    // drops everything before the J start, so jLoopIndex starts at 1 to
                                    // keep that index valid.
                                    double jScore = jPair.Score[jPair.Length - 1] - jPair.Score[jLoopIndex - 1];
                                    // RJ is measured from the start of the gene proper, with the P
                                    // extension length subtracted.
                                    R.RJ = jPair.Map[1][jLoopIndex] - jPair.GeneSegment.PExtensionLength;

                                    if (dPair != null)
                                    {
                                        //The padded Seg, dPair.Score and everything else is in terms of the Cys2Start position
                                        //rather than the FR3 Start.

                                        for (int d3LoopIndex = 1; d3LoopIndex < dPair.Length - 1; d3LoopIndex++)
                                        {
                                            if (dPair.IsGap(0, d3LoopIndex) == GapType.None && dPair.IsGap(1, d3LoopIndex) == GapType.None)
                                            {
                                                // D alignment positions are offset by qOffset + 1 to
                                                // reach the NScores coordinates, one more than the
                                                // offset used for J.
                                                int dPos = dPair.Map[0][d3LoopIndex] + (qOffset + 1);

                                                // nVDN counts the letters strictly between the last
                                                // V letter and the first D letter. When the two are
                                                // adjacent it is zero, and when they overlap it is
                                                // negative and the position is skipped.
                                                R.nVDN = dPos - vPos - 1;

                                                if (R.nVDN < 0)
                                                {
                                                    continue;
                                                }

                                                // Once the V-D insertion would run past the end of
                                                // NSequence, later D start positions only move
                                                // further right, so the D loop stops here instead of
                                                // continuing.
                                                if (processSequence && (vPos - qOffset + R.nVDN) >= NSequence.Length)
                                                {
                                                    break;
                                                }

                                                // NScores is cumulative, so the insertion score
                                                // between V end and D start is the difference of two
                                                // entries. For example, vPos = 10 and dPos = 14 give
                                                // NScores[13] - NScores[10], covering the three
                                                // inserted positions 11, 12 and 13, which matches
                                                // nVDN = 3.
                                                double vdnScore = NScores[dPos - 1] - NScores[vPos];

                                                // VDN is cleared for each D start so that it is
                                                // built only once across all D end positions that
                                                // share the same start and the same V-D insertion.
                                                R.VDN = null;

                                                for (int d5LoopIndex = d3LoopIndex + 1; d5LoopIndex < dPair.Length; d5LoopIndex++)
                                                {
                                                    if (dPair.IsGap(0, d5LoopIndex) == GapType.None && dPair.IsGap(1, d5LoopIndex) == GapType.None)
                                                    {
                                                        //Need to go back 1 before the D start to get the correct Score.
                                                        double dScore = dPair.Score[d5LoopIndex] - dPair.Score[d3LoopIndex - 1];

                                                        int dEnd = dPair.Map[0][d5LoopIndex] + (qOffset + 1);

                                                        // RD1 is the number of 5' D letters trimmed, with
                                                        // the P extension excluded.
                                                        R.RD1 = dPair.Map[1][d3LoopIndex] - dPair.GeneSegment.PExtensionLength;

                                                        if (dPair.Last < dPair.Length)
                                                        {
                                                            R.RD2 = dPair.Map[1][dPair.Last] - dPair.Map[1][d5LoopIndex];
                                                        }
                                                        else
                                                        {
                                                            R.RD2 = dPair.Map[1][dPair.Length - 1] +
                                                                    (dPair.Last - dPair.Length + 1) - dPair.Map[1][d5LoopIndex];
                                                        }

                                                        // nDJN counts the letters strictly between the D end
                                                        // and the J start. A negative value means D and J
                                                        // overlap, and that D end is skipped.
                                                        R.nDJN = jStartIndex - dEnd - 1;

                                                        //For nDJN processing, need valid positions in both the NSequence
                                                        //and NScores. 

                                                        if (R.nDJN < 0)
                                                        {
                                                            continue;
                                                        }

                                                        double djnScore = NScores[jStartIndex - 1] - NScores[dEnd];

                                                        //This probability should be at least as good as the mono and diletter model scores.

                                                        double lScore = dScore + vScore + jScore + vdnScore + djnScore;

                                                        //Quick Validation; can fail if NotNaN condition from GetNMerScores upstream
                                                        if (double.IsNaN(lScore) || (lScore <= (LogLikelihoods.TopScore - deltaScore)))
                                                        {
                                                            continue;
                                                        }

                                                        if (R.VDN == null)
                                                        {

                                                            R.VDNScores = new double[R.nVDN];
                                                            for (int k = 0; k < R.nVDN; k++)
                                                            {
                                                                R.VDNScores[k] = NScores[vPos + k + 1] - NScores[vPos + k];
                                                            }

                                                            R.VDN = new double[R.nVDN][];
                                                            // The V-D insertion is copied from NSequence at vPos
                                                            // + 1 - qOffset, which turns score coordinates into
                                                            // NSequence indices. The inner arrays are shared
                                                            // with NSequence, not copied.
                                                            if (processSequence) Array.Copy(NSequence, vPos + 1 - qOffset, R.VDN, 0, R.nVDN);
                                                        }

                                                        if (processSequence)
                                                        {
                                                            List<double[]> DJN = new List<double[]>(); 
                                                            for (int k = 0; k < R.nDJN; k++)
                                                            {
                                                                if ((dEnd + k + 1 - qOffset) < NSequence.Length)
                                                                {
                                                                    DJN.Add(NSequence[dEnd + k + 1 - qOffset]);
                                                                }
                                                                else
                                                                {
                                                                    // Positions past the end of NSequence are filled
                                                                    // with a uniform profile over four letters and a
                                                                    // zero fifth entry, so that DJN always holds nDJN
                                                                    // entries.
                                                                    DJN.Add(new double[] {.25, .25, .25, .25, 0.0});
                                                                }
                                                            }

                                                            R.DJN = DJN.ToArray();
                                                        }

                                                        R.DJNScores = new double[R.nDJN];
                                                        for (int k = 0; k < R.nDJN; k++)
                                                        {
                                                            R.DJNScores[k] = NScores[dEnd + k + 1] - NScores[dEnd + k];
                                                        }

                                                        // R is reused across every loop iteration, so a copy
                                                        // is stored. Each stored set keeps the values R held
                                                        // at this moment.
                                                        LogLikelihoods.Add(new RecombinationParameters(R), lScore);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        R.nVDN = jStartIndex - vPos - 1;
                                        if (R.nVDN < 0)
                                        {
                                            continue;
                                        }

                                        // When the J start lies one past the end of NScores, or
                                        // the insertion runs past the end of NSequence, later J
                                        // positions only get worse, so the J loop stops.
                                        if ((jStartIndex - 1 == NScores.Length) || (processSequence && (vPos + R.nVDN - qOffset) >= NSequence.Length))
                                        {
                                            break;
                                        }

                                        // Indices that fall outside NScores are skipped rather
                                        // than ending the loop.
                                        if ((jStartIndex - 1) < 0 || (jStartIndex > NScores.Length) || (vPos < 0) || (vPos > NScores.Length - 1))
                                        {
                                            continue;
                                        }

                                        //Note that we are taking this from the end. That's ok because there
                                        //is zero probability starting at the D gene.
                                        double nScore = NScores[jStartIndex - 1] - NScores[vPos];

                                        //This probability should be at least as good as the mono and diletter model scores.
                                        double lScore = vScore + jScore + nScore;

                                        if (double.IsNaN(lScore) || (lScore <= (LogLikelihoods.TopScore - deltaScore)))
                                        {
                                            continue;
                                        }

                                        if (processSequence)
                                        {
                                            R.VDN = new double[R.nVDN][];
                                            Array.Copy(NSequence, vPos + 1 - qOffset, R.VDN, 0, R.nVDN);
                                        }

                                        R.VDNScores = new double[R.nVDN];
                                        for (int k = 0; k < R.nVDN; k++)
                                        {
                                            R.VDNScores[k] = NScores[vPos + k + 1] - NScores[vPos + k];
                                        }

                                        // With no D gene, all non-templated letters are counted in
                                        // VDN and DJN stays empty.
                                        R.nDJN = 0;

                                        if (processSequence)
                                        {

                                            R.DJN = new double[0][];
                                        }


                                        LogLikelihoods.Add(new RecombinationParameters(R), lScore);
                                    }
                                }
                            }
                        }
                    }
                    else if (dPair != null)
                    {
                        // This branch handles a D alignment with no J. It is used only when the D
                        // query offset is one past the V offset, which keeps it consistent with
                        // the qOffset + 1 mapping used below.
                        if (dPair.QueryOffset == qOffset + 1)
                        {
                            //The padded Seg, dPair.Score and everything else is in terms of the Cys2Start position
                            //rather than the FR3 Start.

                            for (int d3LoopIndex = 1; d3LoopIndex < dPair.Length - 1; d3LoopIndex++)
                            {
                                if (dPair.IsGap(0, d3LoopIndex) == GapType.None && dPair.IsGap(1, d3LoopIndex) == GapType.None)
                                {
                                    //Map position to NSequence, NScores coordinates
                                    int dStartIndex = dPair.Map[0][d3LoopIndex] + qOffset + 1;
                                    R.nVDN = dStartIndex - vPos - 1;
                                    if (R.nVDN < 0)
                                    {
                                        continue;
                                    }

                                    double nScore = NScores[dStartIndex - 1] - NScores[vPos];

                                    R.VDN = null;

                                    for (int d5LoopIndex = d3LoopIndex + 1; d5LoopIndex < dPair.Length; d5LoopIndex++)
                                    {
                                        if (dPair.IsGap(0, d5LoopIndex) == GapType.None && dPair.IsGap(1, d5LoopIndex) == GapType.None)
                                        {
                                            double dScore = dPair.Score[d5LoopIndex] - dPair.Score[d3LoopIndex - 1];

                                            int dEndIndex = dPair.Map[0][d5LoopIndex] + qOffset + 1;
                                            R.RD1 = d3LoopIndex - (dPair.GeneSegment.PExtensionLength - 1);
                                            R.RD2 = dPair.Last - d5LoopIndex;
                                            // With no J, the D-J insertion runs from the D end to
                                            // the end of the V query sequence.
                                            R.nDJN = vPair.Query.Seq.Length - 1 - dEndIndex - 1;

                                            if (R.nDJN < 0)
                                            {
                                                continue;
                                            }

                                            // Without a J alignment, everything after the D end is
                                            // scored as insertion, up to the last entry of
                                            // NScores.
                                            double jScore = NScores[NScores.Length - 1] - NScores[dEndIndex];

                                            //This probability should be at least as good as the mono and diletter model scores.
                                            double lScore = dScore + vScore + nScore + jScore;

                                            //Quick Validation; can fail if NotNaN condition from GetNMerScores upstream
                                            if (double.IsNaN(lScore) || (lScore <= (LogLikelihoods.TopScore - deltaScore)))
                                            {
                                                continue;
                                            }

                                            if (R.VDN == null)
                                            {
                                                R.VDN = new double[R.nVDN][];
                                            }

                                            R.DJN = new double[R.nDJN][];

                                            LogLikelihoods.Add(new RecombinationParameters(R), lScore);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // With neither D nor J, every letter after the V end is scored as
                        // insertion, up to the end of NScores.
                        double lScore = vScore + NScores[NScores.Length - 1] - NScores[vPos];

                        //This probability should be at least as good as the mono and diletter model scores.
                        if (lScore > LogLikelihoods.TopScore - deltaScore)
                        {
                            R.VDN = new double[R.nVDN][];
                            R.DJN = new double[0][];

                            LogLikelihoods.Add(new RecombinationParameters(R), lScore);
                        }
                    }
                }
            }
        }


		/// <summary>
		/// Calculates the recombination joint log-likelihood scores of a complete RecombinationIntermediate
		/// </summary>
		/// <param name="reIn">A RecombinationIntermediate prior in the pipeline: All valid scores in the lists for V</param>
		/// <param name="NScores">Baseline probability of the sequence</param>
		/// <param name="NSequence">The actual N sequence (optional)</param>
		public void ComputeLogLikelihood(RecombinationIntermediate<U1, T1, U2, T2> reIn, double[] NScores, double[][] NSequence = null)
        {
			// A fresh manager is created on every call, so results from a previous sequence never
			// leak into this one. The threshold must be set again because the constructor does not
			// carry it over.
			LogLikelihoods = new ScoreManager2<RecombinationParameters>(false);
			LogLikelihoods.Threshold = deltaScore;

			// Only V alignments that share the Cys2 codon start of the top V alignment are used.
			int vCys2 = reIn.VScores.TopItem.Cys2CodonStart;
            // qOffset is the query position two letters after the top V alignment's Cys2 codon
            // start. All J and D coordinates are shifted by this value.
            int qOffset = reIn.VScores.TopItem.Map[0][vCys2] + 2;

			foreach (ScoredObject<VRGPair<U1, T1, U2, T2>> vSO in reIn.VScores)
            {
                //Loop over top V scores that are equal to each other
                if (vSO.Item.Cys2CodonStart != vCys2) continue;

                if (reIn.DScores != null && reIn.DScores.Count > 0)
                {
					foreach (ScoredObject<VRGPair<U1, T1, U2, T2>> dSO in reIn.DScores)
                    {
                        //Loop over top D scores
                        if (reIn.JScores != null && reIn.JScores.Count > 0)
                        {
                            foreach (ScoredObject<VRGPair<U1, T1, U2, T2>> jSO in reIn.JScores)
                            {
                                //Loop over top J scores
                                LoopOverRecombinationPoints(vSO.Item, dSO.Item, jSO.Item, NScores, qOffset, NSequence);

                                // Enumeration stops early once the number of kept sets exceeds
                                // MaxCount. In that case Count is not updated and Revalidate is
                                // not called.
                                if (LogLikelihoods.Count > MaxCount)
                                {
                                    return; //Skip the rest for performance
                                }
                            }
                        }
                        else //No J
                        {
                            LoopOverRecombinationPoints(vSO.Item, dSO.Item, null, NScores, qOffset, NSequence);

                            if (LogLikelihoods.Count > MaxCount)
                            {
                                return; //Skip the rest for performance
                            }
                        }
                    }
                }
                else if (reIn.JScores != null && reIn.JScores.Count > 0) //No D
                {
					foreach (ScoredObject<VRGPair<U1, T1, U2, T2>> jSO in reIn.JScores)
                    {
                        LoopOverRecombinationPoints(vSO.Item, null, jSO.Item, NScores, qOffset, NSequence);

                        if (LogLikelihoods.Count > MaxCount)
                        {
                            return; //Skip the rest for performance
                        }
                    }
                }
                else //No D or J
                {
                    LoopOverRecombinationPoints(vSO.Item, null, null, NScores, qOffset, NSequence);

                    if (LogLikelihoods.Count > MaxCount)
                    {
                        return; //Skip the rest for performance
                    }
                }
			}

            Count = LogLikelihoods.Count;

			// Revalidate runs after all additions, because the threshold window depends on the
			// final top score.
			LogLikelihoods.Revalidate();
		}

		//Debugging function
		public string WriteLogLikelihoods()
        {
            StringBuilder sb = new StringBuilder();
            foreach (ScoredObject<RecombinationParameters> so in LogLikelihoods)
            {
                sb.Append(so.Score);
                sb.Append("\t" + so.Item.VGeneName);
                sb.Append("\t" + so.Item.DGeneName);
                sb.Append("\t" + so.Item.JGeneName);
                sb.Append("\t" + so.Item.RV);
                sb.Append("\t" + so.Item.RD1);
                sb.Append("\t" + so.Item.RD2);
                sb.Append("\t" + so.Item.RJ);
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }
}
