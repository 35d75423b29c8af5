using System;
using System.Collections.Generic;

namespace CalriVan
{
    /// <summary>
    /// Translates codons to amino acids by the standard genetic code.
    /// </summary>
    public static class Translator
    {
        /// <summary>Bases in the order of the first, second and third codon positions of the table.</summary>
        const string bases = "TCAG";
        /// <summary>Amino acids of the 64 codons TTT, TTC, ... GGG; '*' is a stop codon.</summary>
        const string aminoAcids = "FFLLSSSSYY**CC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG";

        /// <summary>
        /// Returns the one-letter amino acid of a codon (RNA U is read as T, case is ignored).
        /// A codon that is not three pure bases, such as one with a gap or a degenerate
        /// base, gives "X".
        /// </summary>
        public static string Translate(string codon)
        {
            if (codon.Length != 3) { return "X"; }
            int index = 0;
            foreach (char c in codon.ToUpperInvariant().Replace('U', 'T'))
            {
                int b = bases.IndexOf(c);
                if (b < 0) { return "X"; }
                index = 4 * index + b;
            }
            return aminoAcids[index].ToString();
        }
    }
}
