/*
 * Shared enums, value structs and the gene segment interface used across the library. They cover
 * chain and clone classifications, framework and CDR region labels, bundles of alignment results
 * and clonal sequences, and the positional annotations a gene segment carries. Nothing here holds
 * logic; the types only carry values.
 */
using TBKMath;
using CalriVan;

namespace ARALib
{
    public enum ChainType
    {
        Heavy,
        Kappa,
        Lambda,
        Undetermined
    }

    public enum CloneType
    {
        PairedKappa,
        PairedLambda,
        HeavyOnly,
        KappaOnly,
        LambdaOnly,
        Empty
    }

    public enum VRGRegion
    {
        FR1,
        FR2,
        FR3,
        FR4,
        CDR1,
        CDR2,
        CDR3,
        Invalid
    }

    /// <summary>
    /// Groups an aligned pair, its marginals, a marked alignment, an MDL value and a note as public
    /// fields; being a struct, assignment copies these fields, while the referenced objects stay
    /// shared.
    /// </summary>
    public struct UAData
    {
        public VRGPair<PMFEnc, double[], PMFEnc, double[]> Pair;
        public GeneSegmentMarginals GGMarginals;
        public PolymerAlignment<LetterEnc, char> MarkedAlignment;
        public double MDL;
        public string Note;
    }

    public struct ClonalSequences
    {
        public Clonotype Clonotype;
        public PolymerCollection<DegNucEnc, byte> Polymers;
    }

    /// <summary>
    /// Positional members (First, Last, codon starts, region starts) are integer coordinates on the
    /// segment; VRGPair treats negative values as absent.
    /// </summary>
    public interface IGeneSegment
    {
        string FamilyName { get; set; }

        string GeneName { get; set; }

        int Allele { get; set; }

        string Name { get; set; }

        string UID { get; set; }

        int First { get; set; }

        int Last { get; set; }

        int Cys1CodonStart { get; set; }

        int Cys2CodonStart { get; set; }

        int CDR1Start { get; set; }

        int CDR2Start { get; set; }

        int CDR3Start { get; set; }

        int FR2Start { get; set; }

        int FR3Start { get; set; }

        int FR4Start { get; set; }

        int Length { get; }

        bool? IsComplete5Prime { get; set; }

        bool? IsComplete3Prime { get; set; }

        string Functionality { get; set; }

        int PExtensionLength { get; set; }

        bool IsPure { get; set; }
    }
}
