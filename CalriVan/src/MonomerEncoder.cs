/*
 * Defines the symbol alphabets and the abstract contract for converting between characters and
 * native monomer values. The contract also covers gap, invalid, complement and probability-vector
 * conversions. Concrete encoders supply the per-monomer operations, and ToPMFs builds one PMF per
 * position from ToPMF.
 */
using System;
using System.Collections.Generic;

namespace CalriVan
{
    public static class SymbolSets
    {
        private static Dictionary<MonomerType, char[]> symbols;
        static SymbolSets()
        {

            Dictionary<MonomerType, char[]> s = new Dictionary<MonomerType, char[]>();
            s.Add(MonomerType.PureNucleotide, new char[] { 'A', 'G', 'T', 'C' });
            // Each degenerate symbol's position is its 4-bit code, with A as 1, G as 2, T as 4 and
            // C as 8, as in IUPAC. For example, R at 3 is A or G, and N at 15 is any base.
            s.Add(MonomerType.DegenerateNucleotide, new char[] { ' ', 'A', 'G', 'R', 'T', 'W', 'K', 'D', 'C', 'M', 'S', 'V', 'Y', 'H', 'B', 'N' });
            s.Add(MonomerType.PureAminoAcid, new char[] { 'A', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'K', 'L', 'M', 'N', 'P', 'Q', 'R', 'S', 'T', 'V', 'W', 'Y', '*' });

            symbols = s;
        }
        /// <summary>
        /// Returns the stored array itself, or null for a type with no alphabet.
        /// </summary>
        public static char[] ValidSymbols(MonomerType monomerType)
        {
            if (symbols.ContainsKey(monomerType))
                return symbols[monomerType];
            else
                return null;
        }
    }

    public abstract class MonomerEncoder<T>
    {
        public Type NativeType
        {
            get { return typeof(T); }
        }
        public abstract MonomerType MonomerType { get; }

        public abstract T FromChar(char c);

        public abstract char ToChar(T monomer);

        public abstract char[] ToChars(T[] polymer);
        public abstract char InvalidCharacter { get; }

        public abstract T InvalidValue { get; }

        public abstract T[] FromString(string sequenceString);

        public abstract string ToString(T[] sequence);

        public abstract bool IsValid(T monomer);

        public abstract T Complement(T monomer);

        public abstract int Size { get; }

        public abstract double[] ToPMF(T monomer);

        public double[][] ToPMFs(T[] sequence)
        {
            double[][] pmfs = new double[sequence.Length][];
            for (int i = 0; i < sequence.Length; i++)
                pmfs[i] = ToPMF(sequence[i]);
            return pmfs;
        }

        public abstract T GapValue { get; }

        public abstract bool IsGap(T monomer);
    }
}
