/*
 * Stores one annotation record for a germline gene: the start positions of its framework and CDR
 * regions and conserved codons, a functionality label, and whether the sequence is complete at
 * each end, all mapped to a table row linked to its GermlineGene.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cloanalyst.database
{
    public class Annotation
    {
        /// <summary>
        /// The database assigns Id on insert.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Int64 Id { get; set; }
        public int CDR1Start { get; set; }

        public int FR2Start { get; set; }
        public int CDR2Start { get; set; }
        public int FR3Start { get; set; }
        public int CDR3Start { get; set; }
        public int FR4Start { get; set; }

        public int Cys1CodonStart { get; set; }
        public int Cys2CodonStart { get; set; }

        // position in the nucelotide sequence, NOT the amino acid sequence!
        public int ConservedFR4ResidueCodonStart { get; set; }

        /// <summary>
        /// Functional, ORF, P (http://www.imgt.org/IMGTScientificChart/SequenceDescription/IMGTfunctionality.html#Fct_of_allele)
        /// </summary>
        public string Functionality { get; set; }

        public bool CompleteAt5PrimeEnd { get; set; }
        public bool CompleteAt3PrimeEnd { get; set; }

        public string testingDeletionCreation { get; set; }

        public Int64 GeneId { get; set; }

        /// <summary>
        /// GeneId holds the foreign key value that links this row to its gene.
        /// </summary>
        [ForeignKey("GeneId")]
        public GermlineGene gene { get; set; }
    }
}
