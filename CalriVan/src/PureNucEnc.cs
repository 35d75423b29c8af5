/*
 * Encodes unambiguous nucleotides as bytes: A is 0, G 1, T 2 and C 3, with 4 for the gap character
 * and 5 for anything unrecognised. The static constructor derives every lookup from
 * byteToNucleotide and charToNucleotide, so that array sets the byte order. Instance members
 * translate characters, strings, complements and one-hot vectors through these shared tables.
 * Out-of-range bytes become the invalid character '#' or the invalid value.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CalriVan
{
    public class PureNucEnc : MonomerEncoder<byte>
    {
        static char invalidCharacter = '#';
        /// <summary>
        /// Natural log of a uniform 1/4 chance over the four bases.
        /// </summary>
        public static double LogPrior = -System.Math.Log(4.0);

        static Nucleotide[] byteToNucleotide =
            new Nucleotide[] { Nucleotide.Adenine, Nucleotide.Guanine, Nucleotide.Thymine, Nucleotide.Cytosine };

        static Dictionary<char, Nucleotide> charToNucleotide = new Dictionary<char, Nucleotide>
        {
            {'A', Nucleotide.Adenine},
            {'G', Nucleotide.Guanine},
            {'T', Nucleotide.Thymine},
            {'C', Nucleotide.Cytosine}
        };

        static Dictionary<Nucleotide, byte> nucleotideToByte;

        static Dictionary<Nucleotide, char> nucleotideToChar;
        public static Dictionary<Nucleotide, char> NucleotideToChar
        {
            get { return nucleotideToChar; }
        }

        static Dictionary<char, byte> charToByte;
        public static Dictionary<char, byte> CharToByte
        {
            get { return charToByte; }
        }

        static char[] byteToChar;

        static Dictionary<byte, byte> complement;
        public static Dictionary<byte, byte> ComplementOf
        {
            get { return complement; }
        }

        static PureNucEnc()
        {

            // Byte codes are built first because the character, byte-to-character and complement
            // tables below all look them up.
            nucleotideToByte = new Dictionary<Nucleotide, byte>();
            for (byte i = 0; i < byteToNucleotide.Length; i++)
                nucleotideToByte.Add(byteToNucleotide[i], i);

            nucleotideToChar = new Dictionary<Nucleotide, char>();
            foreach (char c in charToNucleotide.Keys)
                nucleotideToChar.Add(charToNucleotide[c], c);

            charToByte = new Dictionary<char, byte>();
            foreach (char c in charToNucleotide.Keys)
                charToByte.Add(c, nucleotideToByte[charToNucleotide[c]]);
            // Adds the gap through the public property, which returns the same dictionary.
            CharToByte.Add('-', 4);

            // One slot past the four bases holds the gap character.
            byteToChar = new char[nucleotideToByte.Count + 1];
            for (byte b = 0; b < nucleotideToByte.Count; b++)
                byteToChar[b] = nucleotideToChar[byteToNucleotide[b]];
            byteToChar[4] = '-';

            complement = new Dictionary<byte, byte>();
            for (byte c = 0; c < byteToNucleotide.Length; c++)
                complement.Add(c, nucleotideToByte[WatsonCrick.Complement(byteToNucleotide[c])]);

            complement.Add(4, 4);
        }

        public override MonomerType MonomerType { get { return MonomerType.PureNucleotide; } }

        /// <summary>
        /// Size 5 counts the four bases plus the gap, and invalidValue 5 is the first byte outside
        /// that range, so IsValid accepts the gap.
        /// </summary>
        int size = byteToNucleotide.Length + 1;
        protected byte invalidValue = (byte)(byteToNucleotide.Length + 1);
        public override int Size { get { return size; } }

        public override byte FromChar(char c)
        {
            // The lookup is case-sensitive, so lower-case letters become invalidValue.
            if (charToByte.ContainsKey(c))
                return charToByte[c];
            else
                return invalidValue;
        }

        public override bool IsValid(byte monomer)
        {
            return monomer < size;
        }

        public override char ToChar(byte monomer)
        {
            if (monomer < size)
                return byteToChar[monomer];
            else
                return invalidCharacter;
        }

        public override char[] ToChars(byte[] polymer)
        {
            char[] chars = new char[polymer.Length];
            for (int i = 0; i < polymer.Length; i++)
                chars[i] = ToChar(polymer[i]);
            return chars;
        }

        public override char InvalidCharacter { get { return invalidCharacter; } }

        public override byte InvalidValue { get { return invalidValue; } }

        public override byte Complement(byte nucleotide)
        {
            // Bytes at or above size return size, which equals invalidValue.
            if (nucleotide < size)
                return complement[nucleotide];
            else
                return (byte)size;
        }

        public override byte[] FromString(string sequenceString)
        {
            if (sequenceString == null)
                return null;

            byte[] seq = new byte[sequenceString.Length];
            for (int i = 0; i < sequenceString.Length; i++)
            {
                if (CharToByte.ContainsKey(sequenceString[i]))
                    seq[i] = charToByte[sequenceString[i]];
                else
                    seq[i] = invalidValue;
            }
            return seq;
        }

        public override string ToString(byte[] sequence)
        {
            if (sequence == null)
                return null;

            StringBuilder sb = new StringBuilder();
            foreach (byte b in sequence)
            {
                if (IsValid(b))
                    sb.Append(byteToChar[b]);
                else
                    sb.Append(invalidCharacter);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns a one-hot vector of length 5 in which the gap has its own slot; a byte of 5 or
        /// more throws IndexOutOfRangeException.
        /// </summary>
        public override double[] ToPMF(byte monomer)
        {
            double[] pmf = new double[size];
            pmf[monomer] = 1.0;
            return pmf;
        }

        public override byte GapValue { get { return 4; } }

        public override bool IsGap(byte monomer)
        {
            return monomer == 4; //// == '-'
        }
    }
}
