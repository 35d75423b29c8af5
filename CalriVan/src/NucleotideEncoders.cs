/*
 * Encodes nucleotides in two forms and converts between them. DegNucEnc maps each IUPAC code to a
 * byte whose low four bits are the set of bases the code allows; '-' is gap code 16 and 17 is the
 * invalid code. Its static constructor derives the complement map, the degeneracies and the
 * shared-base table from one char-to-bases dictionary. PMFEnc holds each position as a probability
 * vector over the bases plus a gap slot, builds it from DegNucEnc codes, and turns it back into an
 * IUPAC char by thresholds. Static flux functions score pairs of such vectors for identity,
 * transition, transversion and gap events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using TBKMath;

namespace CalriVan
{
    public class DegNucEnc : MonomerEncoder<byte>
    {
        /// <summary>
        /// This is 17, one past the gap code. FromString writes it for any unknown char, and ToChar
        /// and ToString show it as '#'.
        /// </summary>
        protected byte invalidValue = NSymbols + 1;

        /// <summary>
        /// Character that is used when a nucleotide is invalid.
        /// </summary>
        private static char invalidCharacter = '#';

        /// <summary>
        /// Byte value of the gap symbol
        /// </summary>
        private byte gapValue = NSymbols;

        /// <summary>
        /// Number of symbols that represent valid nucleotides
        /// </summary>
        public const int NSymbols = 16;

        /// <summary>
        /// Entry [i,j] is the number of bases shared by codes i and j, divided by the product of
        /// their degeneracies. For example, R against A gives 1 / (2*1) = 0.5. The table covers
        /// 0..16; the gap code 16 shares nothing with the base codes and gives 1 against itself.
        /// </summary>
        private static double[,] innerProduct;

        /// <summary>
        /// This dictionary is the single source of the code set: its 16 keys cover every subset of
        /// the four bases, from the space, which allows none, to N, which allows all four.
        /// </summary>
        private static Dictionary<char, List<Nucleotide>> charToNucleotides = new Dictionary<char, List<Nucleotide>>
            {
                { ' ', new List<Nucleotide>() },
                { 'A', new List<Nucleotide> { Nucleotide.Adenine } },
                { 'G', new List<Nucleotide> { Nucleotide.Guanine } },
                { 'R', new List<Nucleotide> { Nucleotide.Adenine, Nucleotide.Guanine } },
                { 'T', new List<Nucleotide> { Nucleotide.Thymine } },
                { 'W', new List<Nucleotide> { Nucleotide.Adenine, Nucleotide.Thymine } },
                { 'K', new List<Nucleotide> { Nucleotide.Guanine, Nucleotide.Thymine } },
                { 'D', new List<Nucleotide> { Nucleotide.Adenine, Nucleotide.Guanine, Nucleotide.Thymine } },
                { 'C', new List<Nucleotide> { Nucleotide.Cytosine } },
                { 'M', new List<Nucleotide> { Nucleotide.Adenine, Nucleotide.Cytosine } },
                { 'S', new List<Nucleotide> { Nucleotide.Guanine, Nucleotide.Cytosine } },
                { 'V', new List<Nucleotide> { Nucleotide.Adenine, Nucleotide.Guanine, Nucleotide.Cytosine } },
                { 'Y', new List<Nucleotide> { Nucleotide.Thymine, Nucleotide.Cytosine } },
                { 'H', new List<Nucleotide> { Nucleotide.Adenine, Nucleotide.Thymine, Nucleotide.Cytosine } },
                { 'B', new List<Nucleotide> { Nucleotide.Guanine, Nucleotide.Thymine, Nucleotide.Cytosine } },
                { 'N', new List<Nucleotide> { Nucleotide.Adenine, Nucleotide.Guanine, Nucleotide.Thymine, Nucleotide.Cytosine } }
            };

        /// <summary>
        /// Dictionary to get a degenerate nucleotide byte encoding from a corresponding IUPAC
        /// </summary>
        private static Dictionary<char, byte> charToByte;

        /// <summary>
        /// Dictionary to get a degenerate nucleotide byte encoding from a corresponding IUPAC
        /// </summary>
        public static Dictionary<char, byte> CharToByte => charToByte;

        /// <summary>
        /// Byte to char array
        /// </summary>
        private static char[] byteToChar;

        /// <summary>
        /// Byte to char array
        /// </summary>
        public static char[] ByteToChar => byteToChar;

        /// <summary>
        /// Complement dictionary
        /// </summary>
        private static Dictionary<byte, byte> complement;

        /// <summary>
        /// Degeneracy holder
        /// </summary>
        private static int[] degeneracy;

        /// <summary>
        /// Degeneracy of each nucleotide
        /// </summary>
        public static int[] Degeneracy => DegNucEnc.degeneracy;

        public override MonomerType MonomerType => MonomerType.DegenerateNucleotide;

        /// <summary>
        /// Size of the encoder
        /// </summary>
        private static byte size;

        /// <summary>
        /// Returns the size of the encoder
        /// </summary>
        public override int Size => size;

        private static void computeInnerProducts()
        {
            // Code 0 has degeneracy 0, so its row and column come out NaN from 0/0. For other
            // codes, R against N gives 2 shared bases over 2*4, which is 0.25.
            DegNucEnc.innerProduct = new double[size, size];

            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < size; j++)
                {
                    ByteBits bb = new ByteBits((byte)(i & j));
                    innerProduct[i, j] = bb.NSet() / ((double)(degeneracy[i] * degeneracy[j]));
                }
            }
        }

        static DegNucEnc()
        {
            // size is 17: the 16 dictionary keys plus the gap code.
            size = (byte)(charToNucleotides.Count+1);

            charToByte = new Dictionary<char, byte>();
            foreach (char c in charToNucleotides.Keys)
            {
                byte b = 0;
                foreach (Nucleotide n in charToNucleotides[c])
                {
                    // Each base adds the power of two at its PureNucEnc byte, so a code's byte is
                    // the bit set of its bases. The space, which has no bases, becomes 0.
                    b += (byte)Math.Pow(2, PureNucEnc.CharToByte[PureNucEnc.NucleotideToChar[n]]);
                }
                charToByte.Add(c, b);
            }

            // The gap is added after the loop because the dictionary lists no bases for it.
            charToByte.Add('-', NSymbols);

            byteToChar = new char[size];
            // byteToChar inverts charToByte. It must be built before the complement loop, which
            // looks chars up through it.
            foreach (char c in charToByte.Keys)
            {
                byteToChar[charToByte[c]] = c;
            }
            
            complement = new Dictionary<byte, byte>();
            // Each of codes 0 to 15 takes the bit set of its bases' Watson-Crick complements, so R
            // (A, G) becomes Y (T, C). The gap is its own complement.
            for (byte b = 0; b < size - 1; b++)
            {
                byte a = 0;
                foreach (Nucleotide n in charToNucleotides[byteToChar[b]])
                {
                    a += (byte)Math.Pow(2, PureNucEnc.CharToByte[PureNucEnc.NucleotideToChar[WatsonCrick.Complement(n)]]);
                }
                complement.Add(b,a);
            }

            complement.Add(NSymbols, NSymbols);

            degeneracy = new int[size];
            foreach (char c in charToNucleotides.Keys)
            {
                degeneracy[charToByte[c]] = charToNucleotides[c].Count;
            }

            // The gap has no dictionary bases, so its degeneracy is set to 1 by hand; the space
            // keeps 0.
            degeneracy[NSymbols] = 1;

            // This runs last because it reads both size and degeneracy.
            DegNucEnc.computeInnerProducts();
        }

        /// <summary>
        /// True when the two codes share a base bit. The gap code 16 shares nothing with lower
        /// codes but matches itself, and code 0 matches nothing.
        /// </summary>
        public static bool AreConsistent(byte n1, byte n2)
        {
            return (n1 & n2) > 0;
        }

        public static double InnerProduct(byte n1, byte n2)
        {
            // Codes above the gap code give NaN instead of an index error.
            if (n1 > NSymbols | n2 > NSymbols) { return double.NaN; }

            return innerProduct[n1, n2];
        }

        public override char InvalidCharacter => invalidCharacter;

        public override byte InvalidValue => invalidValue;

        public override byte Complement(byte monomer)
        {
            // Codes 17 and above come back as 17, the invalid code.
            return monomer < size ? complement[monomer] : size;
        }

        public override byte FromChar(char c)
        {
            // The lookup is case-sensitive, so lower-case letters map to 17, the invalid code.
            return charToByte.ContainsKey(c) ? charToByte[c] : size;
        }

        public override bool IsValid(byte monomer)
        {
            return monomer < size;
        }

        public override char ToChar(byte monomer)
        {
            return monomer < size ? byteToChar[monomer] : invalidCharacter;
        }

        public override char[] ToChars(byte[] polymer)
        {
            char[] s = new char[polymer.Length];
            for (int i = 0; i < polymer.Length; i++)
            {
                s[i] = ToChar(polymer[i]);
            }
            return s;
        }

        /// <summary>
        /// If an input char is an invalid character, the function outputs invalidValue
        /// </summary>
        /// <param name="sequenceString"></param>
        /// <returns></returns>
        public override byte[] FromString(string sequenceString)
        {
            if (sequenceString == null) return null;

            byte[] sequence = new byte[sequenceString.Length];
            for (int ii = 0; ii < sequenceString.Length; ii++)
            {
                // Uses the same case-sensitive lookup as FromChar.
                if (CharToByte.ContainsKey(sequenceString[ii]))
                {
                    sequence[ii] = charToByte[sequenceString[ii]];
                }
                else
                {
                    sequence[ii] = invalidValue;
                }
            }

            return sequence;
        }

        /// <summary>
        /// if a nucleotide is invalid, it outputs invalidCharacter instead
        /// </summary>
        /// <param name="sequence"></param>
        /// <returns></returns>
        public override string ToString(byte[] sequence)
        {
            if (sequence == null) return null;

            StringBuilder s = new StringBuilder();
            foreach (byte b in sequence)
            {
                if (IsValid(b))
                {
                    s.Append(DegNucEnc.byteToChar[b]);
                }
                else
                {
                    s.Append(invalidCharacter);
                }
            }
            return s.ToString();
        }

        public override double[] ToPMF(byte b)
        {
            if (b > NSymbols)
            {
                throw new ArgumentException(b.ToString()+" is not a valid nucleotide byte code.");
            }

            // The vector has five slots. Each base bit i set in the code gets 1/degeneracy at slot
            // i, in the A, G, T, C order of the bits; R gives [0.5, 0.5, 0, 0, 0].
            double[] pmf = new double[5];
            ByteBits bb = new ByteBits(b);

            for (byte i = 0; i < 4; i++)
            {
                pmf[i] = bb[i] ? 1.0 / DegNucEnc.Degeneracy[b] : 0.0;
            }

            return pmf;
        }

        public override byte GapValue => gapValue;

        public override bool IsGap(byte monomer) { return monomer == this.gapValue; }
    }

    public class PMFEnc : MonomerEncoder<double[]>
    {
        private static char invalidCharacter = '#';

        /// <summary>
        /// A scratch value that every FromChar call overwrites.
        /// </summary>
        private static ByteBits byteBits;

        public override char InvalidCharacter => invalidCharacter;

        /// <summary>
        /// A new empty array on each read.
        /// </summary>
        public override double[] InvalidValue => new double[0];

        public override MonomerType MonomerType => MonomerType.NucleotideProbabilityMassFunction;

        /// <summary>
        /// One slot per base plus the gap slot, which the flux functions and IsGap read at index 4.
        /// </summary>
        private static int size = PureNucEnc.NucleotideToChar.Count + 1;

        public override int Size => size;

        public override double[] Complement(double[] monomer)
        {
            if (monomer == null) return null;

            if (monomer.Length != size)
            {
                throw new ArgumentException("The nucleotide pmf is the wrong length.");
            }

            double[] arr = new double[size];
            // Slot b takes the probability held at its complement's slot, as given by
            // PureNucEnc.ComplementOf. The input must have exactly size slots.
            for (byte b = 0; b < size; b++)
            {
                arr[b] = monomer[PureNucEnc.ComplementOf[b]];
            }

            return arr;
        }

        /// <summary>
        /// Assigns the same probability to all bases of the symbol
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public override double[] FromChar(char c)
        {
            // An unknown char leaves an all-zero vector. For known codes the loop also covers the
            // gap bit, so '-' (16) gives [0, 0, 0, 0, 1] and N gives 0.25 for each base. The
            // space, which has no bits set, stays all zero.
            double[] nuc = new double[size];
            if (DegNucEnc.CharToByte.ContainsKey(c))
            {
                byte b = DegNucEnc.CharToByte[c];
                byteBits = new ByteBits(b);

                for (byte i = 0; i < size; i++)
                {
                    nuc[i] = byteBits[i] ? 1.0 / DegNucEnc.Degeneracy[b] : 0.0;
                }
            }

            return nuc;
        }

        public override bool IsValid(double[] monomer)
        {
            const double tol = 1E-6;
            // Valid means the right length, a sum within 1e-6 of 1 and no negative entries. Sum
            // and Min are evaluated only when the length is right.
            return monomer.Length == size && Math.Abs(1 - monomer.Sum()) < tol & monomer.Min() >= 0.0;
        }

        /// <summary>
        /// Returns the char with the most probability
        /// </summary>
        /// <param name="monomer"></param>
        /// <returns></returns>
        public override char ToChar(double[] monomer)
        {
            // An all-zero pmf, such as one from an unknown character, prints as '#', as does the
            // NaN pmf that normalizing it gives.
            if (!(monomer.Sum() > 0)) { return invalidCharacter; }

            return DegNucEnc.ByteToChar[toByte(monomer)];
        }

        public override char[] ToChars(double[][] polymer)
        {
            char[] s = new char[polymer.Length];
            for (int i = 0; i < polymer.Length; i++)
            {
                s[i] = ToChar(polymer[i]);
            }
            return s;
        }

        private static byte toByte(double[] pmf)
        {
            // More than half the mass on the gap slot gives the gap code, ahead of any base test.
            if (pmf[4] > 0.5) // gap pmf
            {
                return DegNucEnc.NSymbols;
            }

            // A = 1, G = 2, T = 4, C = 8

            List<Tuple<byte, double>> list = new List<Tuple<byte, double>>();
            for (byte i = 0; i < 4; i++)
            {
                list.Add(new Tuple<byte, double>((byte)Math.Pow(2, i), pmf[i]));
            }

            // Bases are ranked by falling probability; list[k].Item1 is the bit of the k-th most
            // likely base.
            list.Sort((x, y) => { return y.Item2.CompareTo(x.Item2); });

            byte b = 0;
            // The first rule that fits picks the code. A lead over the runner-up above 0.5 gives
            // one base, as for [0.9, 0.1, 0, 0]. If the top two exceed twice the third by more
            // than 0.5, they form a two-base code: [0.5, 0.5, 0, 0] gives A+G = R. A fourth base
            // above 0.125 gives N (15), as for four slots of 0.25. Otherwise the top three form
            // the code, as for three slots of 1/3.
            if (list[0].Item2 - list[1].Item2 > 0.5)  // if it is most probably a pure 
            {
                b = list[0].Item1;
            }
            else if ((list[0].Item2 + list[1].Item2 - 2 * list[2].Item2) > 0.5) // if the two most probable are degenerate
            {
                b = (byte)(list[0].Item1 + list[1].Item1);
            }
            else if (list[3].Item2 > 0.125)  // fully degenerate
            {
                b = 15;
            }
            else // triple degenerate
            {
                b = (byte)(list[0].Item1 + list[1].Item1 + list[2].Item1);
            }

            return b;
        }

        /// <summary>
        /// Reads semicolon-separated, comma-delimited pmfs
        /// </summary>
        /// <param name="sequenceString"></param>
        /// <returns></returns>
        public double[][] FromStringNative(string sequenceString)
        {
            if (sequenceString == null) { return null; }

            // Positions are split on ';' and slots on ','; "1,0,0,0,0;0,0,0,0,1" gives a pure A
            // and then a gap.
            string[] pmfArr = sequenceString.Split(';');
            double[][] sequence = new double[pmfArr.Length][];

            for (int i = 0; i < sequence.Length; i++)
            {
                sequence[i] = PMFEnc.StringToDoubleArray(pmfArr[i]);

                // A position with the wrong slot count, including an empty one, becomes an
                // all-zero vector. Unparsable numbers stay as NaN.
                if (sequence[i].Length != size)
                {
                    sequence[i] = new double[size];
                }
            }

            return sequence;
        }

        /// <summary>
        /// Assigns symbols based on IUPAC codes
        /// </summary>
        /// <param name="sequenceString"></param>
        /// <returns></returns>
        public override double[][] FromString(string sequenceString)
        {
            if (sequenceString == null) { return null; }

            double[][] sequence = new double[sequenceString.Length][];

            for (int i = 0; i < sequence.Length; i++)
            {
                sequence[i] = FromChar(sequenceString[i]);

                if (sequence[i].Length != size)
                {
                    sequence[i] = new double[size];
                }
                
            }

            return sequence;
        }

        public static string DoubleArrayToString(double[] array)
        {
            if (array == null) return null;

            StringBuilder s = new StringBuilder();
            foreach (double d in array)
            {
                // The invariant culture writes '.' as the decimal mark, so it cannot be confused
                // with the comma separators.
                s.Append(d.ToString(CultureInfo.InvariantCulture)+",");
            }
            // Drops the trailing comma. The array must not be empty, or Remove gets index -1 and
            // throws.
            s.Remove(s.Length - 1, 1);
            return s.ToString();
        }

        public static double[] StringToDoubleArray(string s)
        {
            if (s == null) return null;

            string[] sArray = s.Split(',');
            double[] array = new double[sArray.Length];

            for (int i = 0; i < array.Length; i++)
            {
                // Parsing uses the invariant culture, the one DoubleArrayToString writes with.
                if (!double.TryParse(sArray[i], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out array[i]))
                {
                    // An unparsable field becomes NaN, so the slot count stays unchanged.
                    array[i] = double.NaN;
                }
            }

            return array;
        }

        public string ToStringNative(double[][] sequence)
        {
            if (sequence == null) return null;

            StringBuilder s = new StringBuilder();
            foreach (double[] d in sequence)
            {
                if (d.Length != size)
                {
                    // A wrong-length vector is written as four zeros, which FromStringNative reads
                    // back as an all-zero vector of the right length.
                    s.Append("0,0,0,0;");
                }
                else
                {
                    s.Append(DoubleArrayToString(d) + ";");
                }
            }
            // Drops the final ';'. An empty sequence makes Remove throw here as well.
            s.Remove(s.Length - 1, 1);

            return s.ToString();
        }

        public override string ToString(double[][] sequence)
        {
            // Each vector is normalized first, so ToChar and toByte see probabilities.
            double[][] seq = Normalize(sequence);
            StringBuilder s = new StringBuilder();

            foreach (double[] d in seq)
            {
                s.Append(ToChar(d));
            }
            return s.ToString();
        }

        /// <summary>
        /// Normalizes pmf
        /// </summary>
        /// <param name="pmf"></param>
        /// <returns></returns>
        public static double[] Normalize(double[] pmf)
        {
            // Each slot is divided by the sum, so [2, 2, 0, 0, 0] gives [0.5, 0.5, 0, 0, 0]. A
            // zero sum gives NaN in every slot.
            double s = pmf.Sum();
            double[] f = new double[pmf.Length];
            for (int i = 0; i < pmf.Length; i++)
            {
                f[i] = pmf[i]/s;
            }

            return f;
        }

        public static double[][] Normalize(double[][] pmfArray)
        {
            double[][] f = new double[pmfArray.Length][];

            for (int i = 0; i < pmfArray.Length; i++)
            {
                f[i] = Normalize(pmfArray[i]);
            }

            return f;
        }

        /// <summary>
        /// Dot product over all five slots, gap included. Pure A against R gives 0.5.
        /// </summary>
        public static double IDFlux(double[] n1, double[] n2)
        {
            if (n1.Length != size || n2.Length != size)
            {
                throw new ArgumentException();
            }

            return n1[0] * n2[0] + n1[1] * n2[1] + n1[2] * n2[2] + n1[3] * n2[3] + n1[4] * n2[4];
        }

        // A<->G, T<->C
        public static double TransitionFlux(double[] n1, double[] n2)
        {
            if (n1.Length != size || n2.Length != size)
            {
                throw new ArgumentException();
            }

            // Slots 0 and 1 pair with each other, as do slots 2 and 3; gap mass is ignored.
            return n1[0] * n2[1] + n1[1] * n2[0] + n1[2] * n2[3] + n1[3] * n2[2];
        }

        // A<->T,C    G<->T,C    T<->A,G   C<->A,G
        public static double TransversionFlux(double[] n1, double[] n2)
        {
            if (n1.Length != size || n2.Length != size)
            {
                throw new ArgumentException();
            }

            // Each of slots 0 and 1 pairs with both 2 and 3, and the reverse.
            return n1[0] * (n2[2] + n2[3]) + n1[1] * (n2[2] + n2[3]) + n1[2] * (n2[0] + n2[1]) + n1[3] * (n2[0] + n2[1]);
        }

        public static double GapFlux(double[] n1, double[] n2)
        {
            if (n1.Length != size || n2.Length != size)
            {
                throw new ArgumentException();
            }

            // The mass where exactly one side is a gap. The gap vector against pure A gives 0 + 1
            // = 1, and two gap vectors give 0.
            return (1 - n1[4]) * n2[4] + (1 - n2[4]) * n1[4];
        }
        /// <summary>
        /// Returns the same array, so changing the result changes the input.
        /// </summary>
        public override double[] ToPMF(double[] monomer)
        {
            return monomer;
        }

        /// <summary>
        /// A fresh array on each read, with all mass on the gap slot.
        /// </summary>
        public override double[] GapValue => new double[] {0, 0, 0, 0, 1 };

        /// <summary>
        /// Uses the same over-one-half gap test as toByte.
        /// </summary>
        public override bool IsGap(double[] monomer) { return monomer[4] > 0.5; }
    }
}
