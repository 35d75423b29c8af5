using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Cloanalyst.database
{
    /// <summary>
    /// Entity Framework maps this to one table row per germline segment allele. String columns
    /// carry MaxLength 80 except Sequence, so a longer value fails validation when saved. Nothing
    /// in the class enforces uniqueness of species, locus, gene name and allele, so duplicates can
    /// be stored.
    /// </summary>
    public class GermlineGene
    {
        /// <summary>
        /// The database assigns this value on insert; a value set before saving is replaced by the
        /// generated one.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Int64 Id { get; set; }

        /// <summary>
        /// Locus-specfic accession number (Currently GenBank accession number (XX123456), may be IMGT accession number (X12345) in future)
        /// </summary>
        [MaxLength(80)]
        public string AccessionNumber { get; set; }

        /// <summary>
        /// Version (e.g 1.0)
        /// </summary>
        [MaxLength(80)]
        public string Version { get; set; }
        /// <summary>
        /// Species name (e.g. "Homo sapiens")
        /// </summary>
        [MaxLength(80)]
        public string Species { get; set; }
        /// <summary>
        /// Germline locus name (e.g. IGH, IGL, IGK)
        /// </summary>
        [MaxLength(80)]
        public string Locus { get; set; }

        /// <summary>
        /// IG Segment type (V, D, J)
        /// </summary>
        [MaxLength(80)]
        public string SegmentType { get; set; }

        /// <summary>
        /// Gene Family (IGHV, IGHD, IGHJ, IGLV, IGLJ, IGKV, IGKJ, TCRB, TCRA, TCRD, TCRG etc.)
        /// </summary>
        [MaxLength(80)]
        public string GeneFamily { get; set; }

        /// <summary>
        /// IGH V1-2, IGH D1-2, IGH J1-2 etc
        /// </summary>
        [MaxLength(80)]
        public string GeneName { get; set; }

        /// <summary>
        /// Allele: *01, *02, *03
        /// </summary>
        [MaxLength(80)]
        public string Allele { get; set; }

        /// <summary>
        /// DNA Sequence of the full germline segment
        /// </summary>
        [MaxLength(3000)]
        public string Sequence { get; set; }

        /// <summary>
        /// e.g. "IMGT", "NCBI_GenBank", "NCBI_RefSeq", "EMBL_EBI", "Personal_Communication".
        /// </summary>
        [MaxLength(80)]
        public string Source { get; set; }

        /// <summary>
        /// A provenance e.g. the accession number these sequences were taken from. Interpretation depends on the source
        /// </summary>
        [MaxLength(80)]
        public string SourceAccession { get; set; }
    }
}
