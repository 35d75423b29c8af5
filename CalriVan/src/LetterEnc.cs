/*
 * Treats each char as its own monomer. Letters pass through unchanged between chars, strings and
 * sequences, '-' is the gap and '#' marks invalid input, and the nucleotide-only operations
 * (complement and pmf) give empty results.
 */
using System;


namespace CalriVan
{
    public class LetterEnc : MonomerEncoder<char>
    {
        public override char InvalidCharacter => invalidCharacter;

        /// <summary>
        /// 128-character, same as ASCII
        /// </summary>
        public override int Size { get { return 128; } }

        public override char InvalidValue => invalidCharacter;

        public override MonomerType MonomerType => MonomerType.Letter;

        public override char[] ToChars(char[] polymer)
        {
            return polymer;
        }

        public override char Complement(char monomer)
        {
            // Letters have no complement, so every monomer maps to the char with code 0.
            return Convert.ToChar(0);
        }

        public override char FromChar(char c)
        {
            return c;
        }

        public override bool IsValid(char monomer)
        {
            // Every char is accepted, whatever its code.
            return true;
        }

        public override char ToChar(char monomer)
        {
            return monomer;
        }

        public override string ToString(char[] sequence)
        {
            return new string(sequence);
        }

        public override char[] FromString(string sequence)
        {
            // The string must not be null; its chars are copied one for one into a new array.
            char[] seq = new char[sequence.Length];
            for (int i = 0; i < seq.Length; i++)
            {
                seq[i] = sequence[i];
            }

            return seq;
        }

        public override double[] ToPMF(char monomer)
        {
            // A letter has no nucleotide pmf, so the result is an empty array.
            return new double[0];
        }

        public override char GapValue => gapValue;

        public override bool IsGap(char monomer) { return monomer == this.gapValue; }

        private char gapValue = '-';

        private static char invalidCharacter = '#';
    }
}
