/*
 * Turns annotated sequence collections into volumes of gene segments keyed by UID, optionally
 * paired with a tree, and splits segment names into root, allele part and trailing code.
 * MakeVolume wraps each polymer as a GeneSegment, copies its annotation and, at complete ends (3'
 * for V, 5' for J, either for D), extends the sequence with mirrored complementary P-nucleotides
 * through appendPNucleotides, then records the longest sequence in MaxLength. MakeStructuredVolume
 * pairs a volume with a given tree or a flat tree of unit branches, and GetSubset picks segments
 * out of an existing volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using CalriVan;
using TBKMath;

namespace ARALib
{
    public class GeneSegmentVolume
    {
        /// <summary>
        /// Stays -1 until set; MakeVolume resets it to 0 before scanning, while GetSubset raises it
        /// from -1, so an empty subset keeps -1.
        /// </summary>
        public int                                      MaxLength = -1;

        /// <summary>
        /// Returns root, allele part and the text after a '*' in the allele part, looking for '/'
        /// first, then '-', then '*'. Traces: "X/Y1*02" gives {"X", "/Y1", "02"}; "X-1-2*01" gives
        /// {"X", "-1.2", "01"}; "X*01" gives {"X", "", "01"} because the '*' starts the allele
        /// part; "X" gives {"X", "", ""}.
        /// </summary>
        public static string[] ParseName(string name)
        {
            //  Matches name to NAME [* or / or -] ALLELE Code PRC
            //  if the name is NAME / ALLELE Code, the NAME is parsed into the root(uid) name by the / symbol
            //  if the name is NAME - ALLELE Code, the NAME and - symbol are converted into root(uid) name with the /
            //  if the input is just NAME, then it is the root is the name and ALLELE code remains unchanged
            //  Assumption is that ALLELE codes are numerical
            int i = name.IndexOf('/');
            string nameroot;
            string allelePart;
            if(i<0)//  is NAME | NAME * ALLELE Code | NAME - ALLELE Code
            {
                i = name.IndexOf('-');
                if(i<0)
                {
                    i = name.IndexOf('*');
                    if(i<0)//  is NAME
                        return(new string[]{name,"",""});
                    else//  is NAME*ALLELE code PRC
                        allelePart = name.Substring(i);
                }
                else//  is NAME-ALLELE code PRC
                    allelePart = '-'+name.Substring(i+1).Replace('-','.');
                nameroot = name.Substring(0,i);//  both cases NAME-ALLELE CODE PRC, NAME*ALLELE code PRC
            }
            else//  is NAME/ALLELE Code
            {
                nameroot = name.Substring(0,i);
                allelePart = name.Substring(i);
            }
            i = allelePart.IndexOf('*');
            if(i<0) return (new string[]{nameroot,allelePart,""});
            string PRC = allelePart.Substring(i+1);
            allelePart = allelePart.Substring(0,i);
            return (new string[]{nameroot,allelePart,PRC});
        }
        static char[]   delimiter = {'-','/'};
    }

    public class GeneSegmentVolumeInfo
    {
        public Dictionary<string,IGeneSegment>  GeneSegmentInfo;
    }


    public class GeneSegmentVolume<U, T>: GeneSegmentVolume where U : MonomerEncoder<T>, new()
    {
        /// <summary>
        /// Keyed by UID; MakeVolume and GetSubset fill it, and it stays null on a volume made with
        /// the parameterless constructor.
        /// </summary>
        public      Dictionary<string, GeneSegment<U, T>> GeneSegments;
        
        /// <summary>
        /// Returns null rather than throwing when the UID is absent.
        /// </summary>
        public GeneSegment<U,T> GeneSegment(string uid)
        {
            if (GeneSegments.ContainsKey(uid))
                return GeneSegments[uid];
            else
                return null;
        }

        /// <summary>
        /// Keeps the entries whose key is in uids, adding the same GeneSegment objects, and sets
        /// MaxLength from them; uids missing from the volume are ignored, and each key is checked
        /// with List.Contains, a linear scan.
        /// </summary>
        public static GeneSegmentVolume<U, T> GetSubset(GeneSegmentVolume<U, T> volume, List<string> uids)
        {
            GeneSegmentVolume<U, T> subset = new GeneSegmentVolume<U, T>();
            subset.GeneSegments = new Dictionary<string, GeneSegment<U, T>>();
            
            foreach(var kvpair in volume.GeneSegments)
            {
                if (uids.Contains(kvpair.Key))
                {
                    subset.GeneSegments.Add(kvpair.Key, kvpair.Value);
                    if (kvpair.Value.Seq.Length > subset.MaxLength ) subset.MaxLength = kvpair.Value.Seq.Length;
                }
            }
            return (subset);
        }



        /// <summary>
        /// Shared encoder used for Complement when P-nucleotides are added.
        /// </summary>
        private static U enc = new U();

        /// <summary>
        /// Makes a volume from the specified sequences and gene segment annotations
        /// <param name="annotations">A dictionary of GeneSegmentAnnotations keyed by UID</param>
        /// </summary>
        /// <returns>Returns an actual gene segment volume</returns>
        public static GeneSegmentVolume<U, T> MakeVolume(ChainType chainType, PolymerCollection<U, T> sequences, SegmentType segment, Dictionary<string, GeneSegmentAnnotation> annotations, int maxPExtension)
        {
            // An empty collection throws, so GeneSegmentLibraryBuilder checks counts before
            // calling.
            if (sequences == null || sequences.Count == 0)
                throw new Exception("Attempted to initialize gene segment library with null or empty sequence collection.");

            GeneSegmentVolume<U, T> volume = new GeneSegmentVolume<U, T>();
            Dictionary<string, int> geneNameProducts = new Dictionary<string,int>();
            volume.GeneSegments = new Dictionary<string, GeneSegment<U, T>>();

            foreach (Polymer<U, T> polymer in sequences)
            {
                GeneSegment<U, T> gene = new GeneSegment<U, T>(polymer);

                // Annotations are optional per UID; a segment without one keeps what the
                // GeneSegment constructor gave it.
                if (annotations != null && annotations.ContainsKey(gene.UID))
                    GeneSegment<U,T>.TransferAnnotations(gene, annotations[gene.UID]);

                // Set before any extension, so they span the polymer's own bases; a 3' extension
                // leaves those positions where they are.
                gene.Last = polymer.Seq.Length - 1;
                gene.First = 0;

                // An end gets P-nucleotides only when its completeness flag has a value and is
                // true.
                if (segment == SegmentType.V)
                {
                    if (gene.IsComplete3Prime.HasValue && gene.IsComplete3Prime.Value)
                    {
                        gene.Seq = appendPNucleotides(gene.Seq, NucleicAcidEnd.ThreePrime, maxPExtension);
                        gene.PExtensionLength = maxPExtension;
                    }
                    else
                        gene.PExtensionLength = 0;
                }
                else if (segment == SegmentType.J)
                {
                    if (gene.IsComplete5Prime.HasValue && gene.IsComplete5Prime.Value)
                    {
                        gene.Seq = appendPNucleotides(gene.Seq, NucleicAcidEnd.FivePrime, maxPExtension);
                        gene.PExtensionLength = maxPExtension;
                        // Prepending moves every original position up by maxPExtension, hence the
                        // shift after a 5' extension and not after a 3' one.
                        gene.ShiftAnnotations(maxPExtension);
                    }
                    else
                        gene.PExtensionLength = 0;
                }
                else if (segment == SegmentType.D)
                {
                    if (gene.IsComplete3Prime.HasValue && gene.IsComplete3Prime.Value)
                    {
                        gene.Seq = appendPNucleotides(gene.Seq, NucleicAcidEnd.ThreePrime, maxPExtension);
                        gene.PExtensionLength = maxPExtension;
                    }
                    else
                        gene.PExtensionLength = 0;

                    if (gene.IsComplete5Prime.HasValue && gene.IsComplete5Prime.Value)
                    {
                        gene.Seq = appendPNucleotides(gene.Seq, NucleicAcidEnd.FivePrime, maxPExtension);
                        gene.PExtensionLength = maxPExtension;
                        gene.ShiftAnnotations(maxPExtension);
                    }
                    else
                        gene.PExtensionLength = 0;
                }
        
                // A duplicate UID makes Add throw.
                volume.GeneSegments.Add(gene.UID, gene);
            }

            // Measured after extension, so a 10-base V with a complete 3' end and maxPExtension 3
            // counts as 13.
            volume.MaxLength = 0;
            foreach (var kvpair in volume.GeneSegments)
                if (kvpair.Value.Seq.Length > volume.MaxLength) volume.MaxLength = kvpair.Value.Seq.Length;

            return volume;
        }

        /// <summary>
        /// Builds the volume through MakeVolume; without a tree, a root named "NULL" gets one child
        /// per input polymer UID, each with branch length 1.
        /// </summary>
        public static StructuredGeneSegmentVolume<U,T> MakeStructuredVolume(MonomerEncoder<T> encoding, ChainType chainType, PolymerCollection<U, T> sequences, SegmentType segment, Dictionary<string, GeneSegmentAnnotation> annotations, int maxPExtension, Tree<bool> tree = null)
        {
            if (sequences == null || sequences.Count == 0)
                throw new Exception("Attempted to initialize gene segment library with null or empty sequence collection.");

            StructuredGeneSegmentVolume<U, T> structured = new StructuredGeneSegmentVolume<U, T>();

            structured.Volume = MakeVolume(chainType, sequences, segment, annotations, maxPExtension);

            if (tree == null)
            {
                tree = new Tree<bool>("NULL", null);
                foreach(var gene in sequences)
                {
                    Tree<bool> branch = new Tree<bool>(gene.UID, null);
                    branch.BranchLength = 1;
                    tree.AddChild(branch);
                }
            }
            structured.GeneSegmentTree = tree;

            return structured;
        }

        /// <summary>
        /// Uses the given volume; without a tree, builds the same flat tree as the overload above
        /// from the volume's segment UIDs.
        /// </summary>
        public static StructuredGeneSegmentVolume<U,T> MakeStructuredVolume(GeneSegmentVolume<U,T> volume, Tree<bool> tree = null)
        {
            StructuredGeneSegmentVolume<U, T> structured = new StructuredGeneSegmentVolume<U, T>();

            structured.Volume = volume;

            if (tree == null)
            {
                tree = new Tree<bool>("NULL", null);
                foreach (var gene in volume.GeneSegments.Values)
                {
                    Tree<bool> branch = new Tree<bool>(gene.UID, null);
                    branch.BranchLength = 1;
                    tree.AddChild(branch);
                }
            }
            structured.GeneSegmentTree = tree;

            return structured;
        }

        /// <summary>
        /// Mirrors end bases as complements: with bases s0 s1 s2 s3 and maxPExtension 2, the 3'
        /// case gives s0 s1 s2 s3 c(s3) c(s2) and the 5' case gives c(s1) c(s0) s0 s1 s2 s3, where
        /// c is enc.Complement. The extension may not exceed the length because each added base
        /// mirrors an existing one; 0 returns a same-length array.
        /// </summary>
        private static T[] appendPNucleotides(T[] seq, NucleicAcidEnd end, int maxPExtension)
        {
            if (maxPExtension > seq.Length)
                throw new ArgumentException("The gene segment is too short to append P-Nucleotides.");

            int     originalLength = seq.Length;
            int     newLength = originalLength + maxPExtension;

            T[] newSeq = new T[newLength];

            if (end == NucleicAcidEnd.ThreePrime)
            {
                seq.CopyTo(newSeq, 0);
                for (int i = 0; i < maxPExtension; i++)
                    newSeq[originalLength + i] = enc.Complement(seq[originalLength - i - 1]);
            }
            else
            {
                seq.CopyTo(newSeq, maxPExtension);
                for (int i = 0; i < maxPExtension; i++)
                    newSeq[i] = enc.Complement(seq[maxPExtension - 1 - i]);
            }

            return newSeq;
        }
    }
}
