/*
 * Holds reference V, J and, for heavy chains, D gene segment volumes keyed by segment type, with
 * the chain type kept on the non-generic base. The annotated constructor passes sequence
 * collections and UID-keyed annotation dictionaries to loadVolumes, which builds each volume with
 * GeneSegmentVolume.MakeVolume and the current P-region extension limit. The chain-only
 * constructor leaves both dictionaries empty for the caller to fill. When D complements are
 * included, complemented D sequences and copied annotations are added to the caller's collections
 * before the D volume is built.
 */
using System;
using System.Collections.Generic;
using CalriVan;

namespace ARALib
{
    /// <summary>
    /// Base class for a gene segment library.
    /// </summary>
    public class GeneSegmentLibrary
    {
        /// <summary>
        /// ChainType is the immunoglobulin chain type: Heavy (H), Kappa (K), Lambda (L).
        /// </summary>
        public ChainType Chain { get; set; }
    }

    /// <summary>
    /// GeneSegmentLibrary is a library of gene segments.
    /// </summary>
    public class GeneSegmentLibrary<U, T> : GeneSegmentLibrary where U : MonomerEncoder<T>, new()
    {
    /// <summary>
    /// Plain volumes are filled by loadVolumes; structured volumes are only created empty in this
    /// class.
    /// </summary>
    Dictionary<SegmentType, GeneSegmentVolume<U, T>> geneSegmentVolumes;
        Dictionary<SegmentType, StructuredGeneSegmentVolume<U, T>> structuredGeneSegmentVolumes;
        bool includeDComplements;

    /// <summary>
    /// Name of the gene segment library.
    /// </summary>
    public string Name { get; set; }

    public Dictionary<SegmentType, GeneSegmentVolume<U, T>> GeneSegmentVolumes { get => geneSegmentVolumes; set => geneSegmentVolumes = value; }
    public Dictionary<SegmentType, StructuredGeneSegmentVolume<U, T>> StructuredGeneSegmentVolumes { get => structuredGeneSegmentVolumes; set => structuredGeneSegmentVolumes = value; }

    /// <summary>
    /// Read only while loadVolumes builds volumes, so changing MaxPRegionExtension later does not
    /// rebuild them.
    /// </summary>
    int maxPRegionExtension = 4;

    /// <summary>
    /// Maximum P extension.
    /// </summary>
    public int MaxPRegionExtension
    {
        get { return maxPRegionExtension; }
        set { maxPRegionExtension = value; }
    }

    /// <summary>
    /// Read only inside loadVolumes.
    /// </summary>
    public bool IncludeDComplements { get => includeDComplements; set => includeDComplements = value; }

    /// <summary>
    /// Initializes a new instance of the GeneSegment library
    /// </summary>
    public GeneSegmentLibrary(ChainType chain)
    {
        Chain = chain;
        GeneSegmentVolumes = new Dictionary<SegmentType, GeneSegmentVolume<U, T>>();
            StructuredGeneSegmentVolumes = new Dictionary<SegmentType, StructuredGeneSegmentVolume<U, T>>();
        }

    /// <summary>
    /// Constructor GeneSegmentLibrary using three PolymerCollection:
    /// VGeneSequences, DGeneSequences, JGeneSequences
    /// </summary>
    public GeneSegmentLibrary(ChainType chain, PolymerCollection<U, T> vGeneSequences, Dictionary<String, GeneSegmentAnnotation> vGeneAnnotations,
        PolymerCollection<U, T> jGeneSequences, Dictionary<String, GeneSegmentAnnotation> jGeneAnnotations,
        PolymerCollection<U, T> dGeneSequences = null, Dictionary<String, GeneSegmentAnnotation> dGeneAnnotations = null)
    {
        Chain = chain;
        StructuredGeneSegmentVolumes = new Dictionary<SegmentType, StructuredGeneSegmentVolume<U, T>>();
        loadVolumes(chain, vGeneSequences, vGeneAnnotations, jGeneSequences, jGeneAnnotations, dGeneSequences, dGeneAnnotations);
    }

    private void loadVolumes(ChainType chain, PolymerCollection<U, T> vGeneSequences, Dictionary<String, GeneSegmentAnnotation> vGeneAnnotations,
        PolymerCollection<U, T> jGeneSequences, Dictionary<String, GeneSegmentAnnotation> jGeneAnnotations,
        PolymerCollection<U, T> dGeneSequences = null, Dictionary<String, GeneSegmentAnnotation> dGeneAnnotations = null)
    {
        // Replaces any existing volume dictionary rather than adding to it.
        GeneSegmentVolumes = new Dictionary<SegmentType, GeneSegmentVolume<U, T>>();
        GeneSegmentVolumes.Add(SegmentType.V, GeneSegmentVolume<U, T>.MakeVolume(chain, vGeneSequences, SegmentType.V, vGeneAnnotations, maxPRegionExtension));
        GeneSegmentVolumes.Add(SegmentType.J, GeneSegmentVolume<U, T>.MakeVolume(chain, jGeneSequences, SegmentType.J, jGeneAnnotations, maxPRegionExtension));
        // A D volume is built only for heavy chains when both D sequences and D annotations are
        // given.
        if ((chain == ChainType.Heavy) & (dGeneSequences != null) & (dGeneAnnotations != null))
        {
            if (IncludeDComplements)
            {
                    List<Polymer<U, T>> addedComplements = new List<Polymer<U, T>>();
                    foreach (Polymer<U, T> p in dGeneSequences)
                {
                    if (dGeneAnnotations.ContainsKey(p.UID))
                    {
                            // The copy keeps the original annotation unchanged. Example: family
                            // "X", gene "1" and allele 2 give the name "XC102", since Allele is
                            // padded to two digits.
                            var anno = dGeneAnnotations[p.UID].Copy();

                        anno.FamilyName = anno.FamilyName + 'C';
                        anno.Name = anno.FamilyName + anno.GeneName + anno.Allele.ToString("D2");
                            addedComplements.Add(p.Complement());
                        // This writes into the caller's annotation dictionary.
                        dGeneAnnotations.Add(p.UID, anno);
                    }
                }
                    // Complements are appended to the caller's D collection only after the
                    // enumeration of it has finished.
                    foreach (var p in addedComplements)
                    {
                        dGeneSequences.AddMember(p);
                    }
                }

            GeneSegmentVolumes.Add(SegmentType.D, GeneSegmentVolume<U, T>.MakeVolume(chain, dGeneSequences, SegmentType.D, dGeneAnnotations, maxPRegionExtension));
        }
    }

    /// <summary>
    /// Returns a string representation of this object.
    /// </summary>
    public override string ToString()
    {
        // Returns null when Name was never set.
        return Name;
    }
}
}
