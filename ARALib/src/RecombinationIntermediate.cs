using System;
using System.Linq;
using CalriVan;
using TBKMath;

namespace ARALib
{
    /// <summary>
    /// This class contains the argument data to a RecombinationModel.Store method.  It permits the Runner
    /// to store data from several models that use several combinatiosn of Structured- and Flat- GeneSegment-
    /// Volumes and to assign a classification of the model result based on products from the recombinationModels.
    /// The data stored are the three ScoreManager2 objects from the RecombinationAnalyzer model and the CDR3
    /// retained by the model.
    /// </summary>
    public class RecombinationIntermediate<U1, T1, U2, T2> where U1 : MonomerEncoder<T1>, new() where U2 : MonomerEncoder<T2>, new()
    {

        /// <summary>
        /// A shared DegNuc encoder that DetermineFunction uses to turn query bytes back into
        /// characters for translation.
        /// </summary>
        private static DegNucEnc dne = new DegNucEnc();

        /// <summary> 
        /// The CDR3 region of the amino acid sequence, which is is the part of the amino acid sequence
        /// that starts from the codon after the second cysteine, ends at the last residue before the J-TRP
        /// and is encoded by DJ junctional region of the nucleotide sequence.
        /// </summary>
        public T1[] CDR3;
        /// <summary>
        /// The values of the top V-matched genes determined by the RecombinationAnalyzer, where the
        /// query sequence is the receptor sequence to be tested for VJ recombination, and the subject sequences are the
        /// genes against which the query is compared.
        /// </summary>
        public ScoreManager2<VRGPair<U1, T1, U2,T2>> VScores;
        /// <summary>
        /// The values of the top J-matched genes determined by the RecombinationAnalyzer.  Unless there are no
        /// consistent recombinations with the top V matches, the JScores are the argument used for a model.Store().
        /// Otherwise, the results are classified as "incomplete recombination".  
        /// </summary>
        public ScoreManager2<VRGPair<U1, T1, U2,T2>> JScores;
        /// <summary>
        /// The values of the top D-matched genes determined by the RecombinationAnalyzer, mostly used to characterise
        /// the 3' end of the CDR3 portion of the sequence.  Will be null if there were any errors in the XScoreManager2 objects
        /// returned by the RecombinationAnalyzer.
        /// </summary>
        public ScoreManager2<VRGPair<U1, T1, U2, T2>> DScores;


        private static void rescoreRecombinationIntermediate(RecombinationIntermediate<U1, T1, U2, T2> ri, AlignmentKernel<U1, T1, U2, T2> kernel)
        {
            if (ri.VScores != null && ri.VScores.TopItem != null)
            {
                // Every V item is rescored against the top item's query, which assumes that all V
                // items share one query.
                kernel.Polymer0 = ri.VScores.TopItem.Query;
                
                foreach (ScoredObject<VRGPair<U1, T1, U2, T2>> so in ri.VScores)
                {
                    kernel.Polymer1 = so.Item.GeneSegment;
                    so.Item.Rescore(kernel);
                }
            }
            if (ri.JScores != null && ri.JScores.TopItem != null)
            {
                // J and D items are rescored against their own subqueries, taken from the top
                // item, so coordinates stay consistent.
                kernel.Polymer0 = ri.JScores.TopItem.Query;
                foreach (ScoredObject<VRGPair<U1, T1, U2, T2>> so in ri.JScores)
                {
                    kernel.Polymer1 = so.Item.GeneSegment;
                    so.Item.Rescore(kernel);
                }
            }
            if (ri.DScores != null && ri.DScores.TopItem != null)
            {
                kernel.Polymer0 = ri.DScores.TopItem.Query;
                foreach (ScoredObject<VRGPair<U1, T1, U2, T2>> so in ri.DScores)
                {
                    kernel.Polymer1 = so.Item.GeneSegment;
                    so.Item.Rescore(kernel);
                }
            }
        }

        /// <summary>
        /// Rescores every V, J and D match held by this object with the given alignment kernel.
        /// </summary>
        /// <param name="kernel"></param>
        public void Rescore(AlignmentKernel<U1, T1, U2, T2> kernel)
        {
            rescoreRecombinationIntermediate(this, kernel);
        }



        /// <summary>
        /// If a PWM Polymer with two-character encoding is used in a PolymerPair, the scores will be computed
        /// as if each character represents the probability that it represents its character alone.  This method
        /// is used to normalize if the probabilities for any position only add up to that probability.  
        /// </summary>
        /// <param name="ri"></param>
        public void Normalize(RecombinationIntermediate<PMFEnc, Double[], U2, T2> ri)
        {
            // Items without a top item are skipped. Items that share a query get normalized
            // repeatedly.
            if (ri.VScores != null && ri.VScores.TopItem != null)
            {
                foreach (ScoredObject<VRGPair<PMFEnc, Double[], U2, T2>> so in ri.VScores)
                {
                    // Normalizes the query sequence in place, so the change is visible to every
                    // pair referencing that query.
                    PMFEnc.Normalize(so.Item.Query.Seq);
                }
            }
            if (ri.JScores != null && ri.JScores.TopItem != null)
            {
                foreach (ScoredObject<VRGPair<PMFEnc, Double[], U2, T2>> so in ri.JScores)
                {
                    PMFEnc.Normalize(so.Item.Query.Seq);
                }
            }
            if (ri.DScores != null && ri.DScores.TopItem != null)
            {
                foreach (ScoredObject<VRGPair<PMFEnc, Double[], U2, T2>> so in ri.DScores)
                {
                    PMFEnc.Normalize(so.Item.Query.Seq);
                }
            }
        }

        /// <summary>
        /// Recovers the amino acids that are the V and J gene segment mappings to the tandem cystine residues
        /// important to the V and J folding structure, and the amino acid that is found at the junction of the 
        /// D and J gene segments.
        /// </summary>
        /// <param name="ri">
        /// A RecombinationIntermediate containing the results of a test of a sequence for VDJ recombination.
        /// </param>
        /// <param name="summary">
        /// The RecombinationSummary object will be updated to contain the name of the three termination
        /// amino acids, which are one of 20 amino acids, a stop character represented by an astericks (*),
        /// an unclassified termination character (.), or an undetermined termination character (X) that is
        /// assigned if the codons determining the termination amino acids are not determined by the
        /// RecombinationIntermediate object.
        /// </param>
        public static void DetermineFunction(RecombinationIntermediate<DegNucEnc, Byte, DegNucEnc, Byte> ri,
            RecombinationAnalysisSummary summary)
        {
            // ProcessVDJ leaves VScores null for empty or unmatched queries, which get "X".
            if (ri.VScores != null && ri.VScores.TopItem != null && ri.VScores.TopItem.Cys1CodonStart > -1)
            {
                int cys1 = ri.VScores.TopItem.Cys1CodonStart;
                // The codon is translated only when all three alignment columns map to real query
                // positions. A gap at any of them yields "X".
                if (cys1 > -1 && cys1 + 2 < ri.VScores.TopItem.Length &&
                    ri.VScores.TopItem.Map[0][cys1] > -1 &&
                    ri.VScores.TopItem.Map[0][cys1 + 1] > -1 &&
                    ri.VScores.TopItem.Map[0][cys1 + 2] > -1)
                {
                    // The three codon bases are read from the query through the V alignment map,
                    // not from the gene segment.
                    String seq = RecombinationIntermediate<U1, T1, U2, T2>.dne.ToChar(ri.VScores.TopItem.Polymer0.Seq[ri.VScores.TopItem.Map[0][cys1]]).ToString() +
                        RecombinationIntermediate<U1, T1, U2, T2>.dne.ToChar(ri.VScores.TopItem.Polymer0.Seq[ri.VScores.TopItem.Map[0][cys1 + 1]]).ToString() +
                        RecombinationIntermediate<U1, T1, U2, T2>.dne.ToChar(ri.VScores.TopItem.Polymer0.Seq[ri.VScores.TopItem.Map[0][cys1 + 2]]).ToString();
                    summary.AAatCys1 = Translator.Translate(seq).ToString();
                }
                else
                {
                    summary.AAatCys1 = "X";
                }
            }
            else
            {
                summary.AAatCys1 = "X";
            }

            if (ri.VScores != null && ri.VScores.TopItem != null && ri.VScores.TopItem.Cys2CodonStart > -1)
            {
                int cys2 = ri.VScores.TopItem.Cys2CodonStart;
                // Same rule as Cys1: all three mapped bases must exist, otherwise the result is
                // "X".
                if (cys2 > -1 && cys2 + 2 < ri.VScores.TopItem.Length &&
                    ri.VScores.TopItem.Map[0][cys2] > -1 &&
                    ri.VScores.TopItem.Map[0][cys2 + 1] > -1 &&
                    ri.VScores.TopItem.Map[0][cys2 + 2] > -1)
                {
                    String seq = RecombinationIntermediate<U1, T1, U2, T2>.dne.ToChar(ri.VScores.TopItem.Polymer0.Seq[ri.VScores.TopItem.Map[0][cys2]]).ToString() +
                        RecombinationIntermediate<U1, T1, U2, T2>.dne.ToChar(ri.VScores.TopItem.Polymer0.Seq[ri.VScores.TopItem.Map[0][cys2 + 1]]).ToString() +
                        RecombinationIntermediate<U1, T1, U2, T2>.dne.ToChar(ri.VScores.TopItem.Polymer0.Seq[ri.VScores.TopItem.Map[0][cys2 + 2]]).ToString();
                    summary.AAatCys2 = Translator.Translate(seq).ToString();
                }
                else
                {
                    summary.AAatCys2 = "X";
                }
            }
            else
            {
                summary.AAatCys2 = "X";
            }

            // JScores is null-checked as well, because the J stage is often skipped.
            if (ri.JScores != null && ri.JScores.TopItem != null && ri.JScores.TopItem.FR4Start > -1)
            {
                int trp = ri.JScores.TopItem.FR4Start;
                // The tryptophan codon is read at the FR4 start of the top J alignment. A partial
                // or gapped mapping yields "X".
                if (trp > -1 && trp + 2 < ri.JScores.TopItem.Length &&
                    ri.JScores.TopItem.Map[0][trp] > -1 &&
                    ri.JScores.TopItem.Map[0][trp + 1] > -1 &&
                    ri.JScores.TopItem.Map[0][trp + 2] > -1)
                {
                    String seq = RecombinationIntermediate<U1, T1, U2, T2>.dne.ToChar(ri.JScores.TopItem.Polymer0.Seq[ri.JScores.TopItem.Map[0][trp]]).ToString() +
                        RecombinationIntermediate<U1, T1, U2, T2>.dne.ToChar(ri.JScores.TopItem.Polymer0.Seq[ri.JScores.TopItem.Map[0][trp + 1]]).ToString() +
                        RecombinationIntermediate<U1, T1, U2, T2>.dne.ToChar(ri.JScores.TopItem.Polymer0.Seq[ri.JScores.TopItem.Map[0][trp + 2]]).ToString();
                    summary.AAatTrp = Translator.Translate(seq).ToString();
                }
                else
                {
                    summary.AAatTrp = "X";
                }
            }
            else
            {
                summary.AAatTrp = "X";
            }
        }
    }
}
