/*
 * Returns the Watson–Crick partner of a base, pairing A with T and G with C; a Nucleotide missing
 * from the table throws KeyNotFoundException.
 */
using System.Collections.Generic;

namespace CalriVan
{
    public static class WatsonCrick
    {
        private static Dictionary<Nucleotide, Nucleotide> complement = 
            new Dictionary<Nucleotide, Nucleotide>
            {
                {Nucleotide.Adenine, Nucleotide.Thymine },
                {Nucleotide.Thymine, Nucleotide.Adenine },
                {Nucleotide.Guanine, Nucleotide.Cytosine },
                {Nucleotide.Cytosine, Nucleotide.Guanine }
            };
        public static Nucleotide Complement(Nucleotide nucleotide)
        {
            return complement[nucleotide];
        }

    }
}
