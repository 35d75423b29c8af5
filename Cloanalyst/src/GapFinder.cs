using Troschuetz.Random;
using System;
using System.Windows;
using System.Windows.Controls;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra;
using CalriVan;

namespace Cloanalyst
{
    /// <summary>
    /// Gap tests for nucleotide data use the byte value 16, and those for letter data use '-'.
    /// </summary>
    public static class GapFinder
    {
        /// <summary>
        /// Detects the gap character ('-', '\x10') in a DegNuc sequence
        /// </summary>
        /// <param name="sequence">DegNuc sequence data</param>
        /// <returns>true if '-', '\x10' is found in the sequence otherwise false</returns>
        public static bool ContainsGaps(byte[] sequence)
        {
            // Byte 16 is the DegNuc encoding of the gap. An empty array returns false.
            return Array.Exists(sequence, component => component == 16);
        }

        /// <summary>
        /// Searches if the Polymer contains a gap character '-', '\x10'
        /// </summary>
        /// <param name="p">CalriVan polymer of type DegNucEnc</param>
        /// <returns>true if '-', '\x10' is found in the sequence otherwise false</returns>
        public static bool ContainsGaps(Polymer<DegNucEnc, byte> p)
        {
            // Only the encoded bytes are examined, not a letter rendering of the polymer.
            return ContainsGaps(p.Seq);
        }

        /// <summary>
        /// Searches if any polymer in the polymer collection contains a gap character '-', '\x10'
        /// </summary>
        /// <param name="pc">CalriVan polymer collection of type PolymerCollection<DegNucEnc, byte></param>
        /// <returns>true if '-', '\x10' is found in the polymer of the collection otherwise false</returns>
        public static bool ContainsGaps(PolymerCollection<DegNucEnc, byte> pc)
        {
            // Returns at the first polymer that holds a gap. An empty collection gives false.
            foreach (Polymer<DegNucEnc, byte> p in pc)
                if (ContainsGaps(p))
                    return true;
            return false;
        }

        /// <summary>
        /// Detects the gap character '-' in a letter sequence
        /// </summary>
        /// <param name="sequence">letter sequence data</param>
        /// <returns>true if '-' is found in the sequence otherwise false</returns>
        public static bool ContainsGaps(char[] sequence)
        {
            // Only '-' counts as a gap here. Other gap symbols such as '.' are not detected.
            return Array.Exists(sequence, component => component == '-');
        }

        /// <summary>
        /// Searches if any polymer in the polymer collection contains a gap character '-'
        /// </summary>
        /// <param name="pc">CalriVan polymer collection of type PolymerCollection<LetterEnc, char></param>
        /// <returns>true if '-' is found in the polymer of the collection otherwise false</returns>
        public static bool ContainsGaps(PolymerCollection<LetterEnc, char> pc)
        {
            // Goes to the char[] overload directly, because no Polymer<LetterEnc, char> overload
            // exists.
            foreach (Polymer<LetterEnc, char> p in pc)
                if (ContainsGaps(p.Seq))
                    return true;
            return false;
        }
    }
}
