/*
 * Assembles a gene segment library for one species and chain from a master collection of sequences
 * and annotations keyed by UID. BuildLibrary filters the master sequences into V, J and D groups,
 * optionally adds a complemented copy of each D, and turns each group into a GeneSegmentVolume
 * plus a StructuredGeneSegmentVolume built from that volume. MaxPExtension and IncludeDComplements
 * must be set before BuildLibrary, since it copies them into the library and uses them while
 * building.
 */
using System;
using System.Collections.Generic;

using CalriVan;
using TBKMath;


namespace ARALib
{
    /// <summary>
    /// Holds the master collections given to the constructor and reads them again on every
    /// BuildLibrary call.
    /// </summary>
    public class GeneSegmentLibraryBuilder<U, T>
        where U : MonomerEncoder<T>, new()
    {
        private PolymerCollection<U, T> masterSequenceCollection;
        private Dictionary<string, GeneSegmentAnnotation> masterAnnotationCollection;
        /// <summary>
        /// Number of P-nucleotides added at complete segment ends; 0 until MaxPExtension is set.
        /// </summary>
        private int maxPExtension;
        /// <summary>
        /// When true, each D segment also enters the library as its complement, named with a "C"
        /// after the family name.
        /// </summary>
        private bool includeDComplements;

        private MonomerEncoder<T> encoding;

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

        public GeneSegmentLibraryBuilder(PolymerCollection<U, T> masterSequenceCollection, Dictionary<string,GeneSegmentAnnotation> masterAnnotationCollection)
        {
            this.masterAnnotationCollection = masterAnnotationCollection;
            this.masterSequenceCollection = masterSequenceCollection;
        }

        /// <summary>
        /// Builds a GeneSegmentLibrary with the specified properties.
        /// </summary>
        /// <param name="Species">The species of the specimen: "Homo sapiens" or "Mus musculus"</param>
        /// <param name="chain">A ChainType: Heavy, Kappa or Lambda</param>
        /// <param name="trees">Optional trees used to structure the volumes of each segment type</param>
        /// <param name="excludedUIDs">Optional list of sequence UIDs that are left out of the library</param>
        /// <returns>Returns an empty library if the V, J or (for the heavy chain) D sequences are missing</returns>
        public GeneSegmentLibrary<U, T> BuildLibrary(string Species, ChainType chain, Dictionary<SegmentType, Tree<bool>> trees, List<string> excludedUIDs = null)
        {
            // Created first so that the early return below still hands back a library carrying the
            // chain and settings.
            GeneSegmentLibrary<U, T> annotatedLibrary = new GeneSegmentLibrary<U, T>(chain);
            annotatedLibrary.MaxPRegionExtension = maxPExtension;
            annotatedLibrary.IncludeDComplements = includeDComplements;

            // The locus code is compared with each annotation's Locus string; any chain other than
            // the three gets "Undetermined".
            String chainLocus;
            if (chain == ChainType.Heavy)
                chainLocus = "H";
            else if (chain == ChainType.Kappa)
                chainLocus = "K";
            else if (chain == ChainType.Lambda)
                chainLocus = "L";
            else
                chainLocus = "Undetermined";

            PolymerCollection<U, T> vSequences = new PolymerCollection<U, T>(), jSequences = new PolymerCollection<U, T>(), dSequences = new PolymerCollection<U, T>();
            Dictionary<string, GeneSegmentAnnotation> vAnnotations = new Dictionary<string, GeneSegmentAnnotation>(), jAnnotations = new Dictionary<string, GeneSegmentAnnotation>(), dAnnotations = new Dictionary<string, GeneSegmentAnnotation>();

            foreach (Polymer<U, T> p in masterSequenceCollection)
            {
                // Excluded UIDs are skipped before the annotation lookup; every other master
                // sequence must have an annotation under its UID or the Dictionary indexer throws
                // KeyNotFoundException.
                if (excludedUIDs != null && excludedUIDs.Contains(p.UID))
                    continue;
                if (masterAnnotationCollection[p.UID].Species != Species)
                    continue;
                if (masterAnnotationCollection[p.UID].Locus != chainLocus)
                    continue;
                // Sequences whose Segment is none of V, J or D are dropped; a UID seen twice makes
                // Add throw.
                if (masterAnnotationCollection[p.UID].Segment == "V")
                {
                    vSequences.AddMember(p);
                    vAnnotations.Add(p.UID, masterAnnotationCollection[p.UID]);
                }
                else if (masterAnnotationCollection[p.UID].Segment == "J")
                {
                    jSequences.AddMember(p);
                    jAnnotations.Add(p.UID, masterAnnotationCollection[p.UID]);
                }
                if (masterAnnotationCollection[p.UID].Segment == "D")
                {
                    dSequences.AddMember(p);
                    dAnnotations.Add(p.UID, masterAnnotationCollection[p.UID]);
                    if (includeDComplements)
                    {
                        // The complement gets a copied annotation so the original's names stay as
                        // they were; Name is rebuilt from the new FamilyName, the GeneName and the
                        // allele padded to two digits, e.g. allele 1 becomes "01".
                        GeneSegmentAnnotation annote = masterAnnotationCollection[p.UID].Copy();
                        annote.FamilyName += "C";
                        annote.Name = annote.FamilyName + annote.GeneName + annote.Allele.ToString("D2");
                        Polymer<U, T> poly = p.Complement();
                        dSequences.AddMember(poly);
                        dAnnotations.Add(poly.UID, annote);
                    }
                }
            }

            // Missing V or J, or missing D on the heavy locus, returns the library with no
            // volumes; D sequences gathered for other loci are not used.
            if (vSequences.Count == 0 | jSequences.Count == 0 | (chainLocus == "H" & dSequences.Count == 0))
                return annotatedLibrary;

            GeneSegmentVolume<U, T> volume;
            StructuredGeneSegmentVolume<U, T> sVolume;

            // A tree supplied for the segment type structures the volume; without one,
            // MakeStructuredVolume builds a flat tree with one branch per segment.
            volume = GeneSegmentVolume<U, T>.MakeVolume(chain, vSequences, SegmentType.V, vAnnotations, maxPExtension);
            annotatedLibrary.GeneSegmentVolumes.Add(SegmentType.V, volume);
            if (trees != null && trees.ContainsKey(SegmentType.V))
                sVolume = GeneSegmentVolume<U, T>.MakeStructuredVolume(volume, trees[SegmentType.V]);
            else
                sVolume = GeneSegmentVolume<U, T>.MakeStructuredVolume(volume);
            annotatedLibrary.StructuredGeneSegmentVolumes.Add(SegmentType.V, sVolume);

            volume = GeneSegmentVolume<U, T>.MakeVolume(chain, jSequences, SegmentType.J, jAnnotations, maxPExtension);
            annotatedLibrary.GeneSegmentVolumes.Add(SegmentType.J, volume);
            if (trees != null && trees.ContainsKey(SegmentType.J))
                sVolume = GeneSegmentVolume<U, T>.MakeStructuredVolume(volume, trees[SegmentType.J]);
            else
                sVolume = GeneSegmentVolume<U, T>.MakeStructuredVolume(volume);
            annotatedLibrary.StructuredGeneSegmentVolumes.Add(SegmentType.J, sVolume);

            // Only the heavy locus gets a D volume.
            if (chainLocus == "H")
            {
                volume = GeneSegmentVolume<U, T>.MakeVolume(chain, dSequences, SegmentType.D, dAnnotations, maxPExtension);
                annotatedLibrary.GeneSegmentVolumes.Add(SegmentType.D, volume);
                if (trees != null && trees.ContainsKey(SegmentType.D))
                    sVolume = GeneSegmentVolume<U, T>.MakeStructuredVolume(volume, trees[SegmentType.D]);
                else
                    sVolume = GeneSegmentVolume<U, T>.MakeStructuredVolume(volume);
                annotatedLibrary.StructuredGeneSegmentVolumes.Add(SegmentType.D, sVolume);
            }
            return annotatedLibrary;
        }
    }
}
