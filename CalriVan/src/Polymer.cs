using System;
using System.Linq;
using System.Text;
using System.Globalization;

namespace CalriVan
{
    /// <summary>
    /// A specification for container classes for monomer sequences.
    /// </summary>
    /// <typeparam name="U"> The type of <see cref="MonomerEncoder{T}">MonomerEncoder</see> 
    /// describing the monomers.</typeparam>
    /// <typeparam name="T"> The type of the monomer character encoding. </typeparam>
    /// <remarks> A <see cref = "Polymer<U, T>">Polymer</see> is a mathematical 
    /// sequence of monomers of finite length indexed upwards from 0. 
    /// Because this is a specification for very broad general-purpose container classes,
    /// the polymer code, and especially gap symbols, must be specific to the monomers. 
    /// A polymer class is specific to both the <see cref="Seq">sequence</see>, 
    /// or string, of <typeparamref name = "T" />s it contains, and to the 
    /// <see cref = "Encoder">monomer encoding scheme</see> it uses, with the two linked.
    /// This is because of long experience observing automated system errors resulting
    /// from misinterpretation of the polymer type caused by legacy code using C-type char
    /// arrays.</remarks>
    public class Polymer<U, T> where U : MonomerEncoder<T>, new()
    {
        /// <summary>
        /// A monomer encoder of type <typeparamref name="U"/>.
        /// </summary>
        private static U encoder;
        /// <summary>
        /// The sequence of monomers in the polymer.
        /// </summary>
        private T[] seq;
        /// <summary>
        /// The quality scores attributed to the sequence, if any. Otherwise it is 
        /// null.
        /// </summary>
        private byte[] qual;
        /// <summary>
        /// The identiying string corresponding to the original header of the read data.
        /// Presumed to be unique and separable from the Name. This is because the Name
        /// can change with annotations related to assembly.  
        /// </summary>
        private string uid;
        /// <summary>
        /// The UID of the intended polymer presumed, and perhaps defined by an annotation.
        /// It may be distinct from UID when suffixes are applied to UIDs to indicate
        /// particular operations contributing to a position.
        /// </summary>
        private string name;
        /// <summary>
        /// FASTQ quality characters start at ASCII 33, so adding this offset turns '!' into a score
        /// of 0 and 'I' (73) into 40. Offsets below this are rejected by every constructor and by
        /// the quality parser.
        /// </summary>
        private const int qualityScoreOffsetDefault = -33;
        /// <summary>
        /// Public instance of <see cref="Encoder"/>
        /// </summary>
        public U Encoder { get { return encoder; } set { encoder = value; } }
        /// <summary>
        /// Public instance of <see cref = "seq" />.
        /// </summary>
        public T[] Seq { get { return seq; } set { seq = value; } }
        /// <summary>
        /// Public instance of <see cref = "qual" />.
        /// </summary>
        public byte[] Qual { get { return qual; } set { qual = value; } }
        /// <summary>
        /// Public instance of <see cref = "uid" />.
        /// </summary>
        public string UID { get { return uid; } set { uid = value; } }
        /// <summary>
        /// Public instance of <see cref="name"/>. If it is null, the UID is returned.
        /// </summary>
        public string Name
        {
            // A null name falls back to the UID, so FASTA and FASTQ headers always carry some
            // identifier.
            get { if (name != null) { return name; } else { return uid; } }
            set { name = value; }
        }
        /// <summary>
        /// Constructs a Polymer from a sequence of chars in a <see cref="string"/>.
        /// </summary>
        /// <param name="uid">The unique identifying string.</param>
        /// <param name="sequenceString">The string of characters representing monomers.</param>
        /// <param name="qualityString">A string of characters, the same length as the 
        /// input sequence, in which each character is a probability error weight. 
        /// encoded as an ASCII charcter. </param>
        /// <param name="offset">The amount subtracted from the ASCII encoding
        /// of the characters for the quality. For FASTQ files, the offset is 
        /// normally -33.</param>
        public Polymer(string uid, string sequenceString = null,
            string qualityString = null, int offset = qualityScoreOffsetDefault)
        {
            // The encoder is static and shared by every polymer with the same type arguments, so
            // it is created once, by whichever constructor runs first.
            if (encoder == null) { encoder = new U(); }
            // A length check is made only when both strings are given. A sequence with no quality
            // string is allowed and leaves qual null.
            if (sequenceString != null && qualityString != null
                && sequenceString.Length != qualityString.Length)
            {
                throw new ArgumentException(
                    "The sequence and quality strings are not the same length.");
            }
            // The offset is added to each character code. An offset below -33 could push printable
            // characters below zero, and the byte cast would wrap them around.
            if (offset < qualityScoreOffsetDefault)
            {
                throw new ArgumentException(
                    "The minimum value for offset is " + qualityScoreOffsetDefault + ".");
            }
            this.uid = uid;
            if (sequenceString != null)
            {
                seq = encoder.FromString(sequenceString);
            }
            if (qualityString != null)
            {
                qual = readQualityString(qualityString, offset);
            }
        }
        /// <summary>
        /// A constructor of tidy nature.
        /// </summary>
        /// <param name="uid">The UID, or read name for the polymer.</param>
        /// <param name="sequence">The sequence transcribed into a discrete statespace.</param>
        /// <param name="qualityString">The string repesenting the quality scores 
        /// associated with each monomer in the sequence, in ASCII, with the offset below
        /// subtracted off.</param>
        /// <param name="offset">An adjustment to be applied to quality scores in the
        /// methods setting and getting quality strings and scores as byte arrays.</param>
        public Polymer(string uid, T[] sequence, string qualityString = null,
            int offset = qualityScoreOffsetDefault)
        {
            // Creating the encoder here is what lets this constructor be the first one called
            // without leaving the shared encoder null.
            if (encoder == null) { encoder = new U(); }
            // This dereferences sequence, so a null sequence combined with a quality string throws
            // NullReferenceException rather than ArgumentException.
            if (qualityString != null && sequence.Length != qualityString.Length)
            {
                throw new ArgumentException(
                    "The sequence and quality strings are not the same length.");
            }
            if (offset < qualityScoreOffsetDefault)
            {
                throw new ArgumentException(
                    "The minimum value for offset is " + qualityScoreOffsetDefault + ".");
            }
            this.uid = uid;
            seq = sequence;
            if (qualityString != null)
            {
                qual = readQualityString(qualityString, offset);
            }
        }
        /// <summary>
        /// A constructor of tidy nature.
        /// </summary>
        /// <param name="uid">The UID, or read name for the polymer.</param>
        /// <param name="sequence">The sequence of monomers.</param>
        /// <param name="quality">The quality scores associated with each monomer in the 
        /// sequence.</param>
        public Polymer(string uid, T[] sequence, byte[] quality)
        {
            // This constructor keeps the quality array as given and does not apply any offset.
            if (encoder == null) { encoder = new U(); }
            if (quality != null && quality.Length != sequence.Length)
            {
                throw new ArgumentException(
                    "The sequence and quality strings are not the same length.");
            }
            this.uid = uid;
            seq = sequence;
            qual = quality;
        }
        /// <summary>
        /// A helper method for parsing the quality string.
        /// </summary>
        /// <param name="qualityString">The string composed of characters,
        ///  shifted by an offset</param>
        /// <param name="offset">Adjusts the quality string characters by this offset.
        /// </param>
        /// <returns></returns>
        private static byte[] readQualityString(string qualityString, int offset = qualityScoreOffsetDefault)
        {
            if (qualityString == null) { return null; }
            if(offset < qualityScoreOffsetDefault)
			{
                throw new ArgumentException(
                    "The minimum value for offset is " + qualityScoreOffsetDefault + ".");
            }
            byte[] temp = new byte[qualityString.Length];
            for(int i = 0; i < qualityString.Length; i++)
            {
               // Example with offset -33: character '5' (53) becomes 20. The cast to byte keeps
               // only the low 8 bits of the sum.
               temp[i] = (byte)(qualityString[i] + offset);
            }
            return temp;
        }
        /// <summary>
        /// Returns a subsequence from a polymer.
        /// </summary>
        /// <param name="seq">The input sequence.</param>
        /// <param name="startIndex">The starting position of the subsequence zero-up. 
        /// </param>
        /// <param name="endIndex">The ending position of the subsequence zero-up.</param>
        /// <returns>the subsequence <typeparamref name="T[]"/></returns>
        public static T[] Subsequence(T[] seq, int startIndex, int endIndex)
        {
            // Inclusive bounds are used. The end index is not checked against the start index, so
            // end == start - 1 makes an empty array, and anything smaller makes Array.Copy throw.
            if (startIndex < 0 || endIndex > seq.Length - 1)
            {
                throw new ArgumentException(
                    "Indices are inappropriate for subsequence isolation.");
            }
            // Both ends are included, so indices 2 and 5 give length 4.
            int targetLength = endIndex - startIndex + 1;
            T[] subsequence = new T[targetLength];
            Array.Copy(seq, startIndex, subsequence, 0, targetLength);
            return subsequence;
        }
        /// <summary>
        /// A member method. See <see cref="Subsequence(T[],int,int)"/> to which this method 
        /// defers.
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        /// <returns></returns>
        public T[] Subsequence(int startIndex, int endIndex)
        {
            return Subsequence(seq, startIndex, endIndex);
        }

        /// <summary>
        /// Returns a Polymer containing a subsequence isolated from a 
        /// sequence in the argument Polymer.
        /// </summary>
        /// <param name="p">This sequence is operated upon.</param>
        /// <param name="startindex">The beginning position of the subsequence.
        /// </param>
        /// <param name="endIndex">The ending position of the subsequence.</param>
        /// <returns>The sequence <typeparamref name="T[]"/></returns>
        /// <exception cref="ArgumentNullException">If the argument is null.</exception>
        /// <exception cref="ArgumentException">If the length parameter exceeds the
        /// sequence length of the argument polymer.</exception>
        public static Polymer<U, T> Fragment(Polymer<U, T> p, int startindex, int endIndex)
        {
            if(p == null) { throw new ArgumentNullException(
                "The polymer in the argument is null."); }
            if (p.seq == null) { throw new ArgumentException(
                "The argument polymer has a null sequence."); }
            // The non-short-circuit | evaluates both conditions, which is harmless here because
            // both are plain comparisons.
            if (startindex < 0 | endIndex > p.seq.Length - 1) {
                throw new ArgumentException(
                    "The start index or length is inappropriate."); }
            int targetLength = endIndex - startindex + 1;
            // The fragment's UID records its source range, for example "read7[2:5]". The null
            // sequence is replaced on the next line.
            Polymer<U, T> fragment = new Polymer<U, T>(
                string.Format("{0}[{1}:{2}]", p.UID, startindex, endIndex),
                offset: qualityScoreOffsetDefault);
            fragment.seq = Subsequence(p.seq, startindex, endIndex);
            if (p.qual != null)
            {
                fragment.qual = new byte[targetLength];
                // Quality is copied over the same inclusive range, so it stays aligned with the
                // sequence positions.
                Array.Copy(p.qual, startindex, fragment.qual, 0, targetLength);
            }
            return fragment;
        }
        /// <summary>
        /// A convenience method allowing the instance method to access the static
        /// fragmenting method.
        /// </summary>
        /// <param name="startindex">The starting position of the subsequence.</param>
        /// <param name="endIndex">The ending position of the subsequence.</param>
        /// <returns>A polymer <typeparamref name="Polymer{U, T"/> containing the 
        /// fragment.</returns>
        public Polymer<U, T> Fragment(int startindex, int endIndex)
        {
            try
            {
                return Fragment(this, startindex, endIndex);
            }
            catch (Exception ex)
            {
                // Every failure, including a null sequence, surfaces from the instance method as
                // an ArgumentException that wraps the cause.
                throw new ArgumentException("Fragmentation failed.", ex);
            }
        }
        /// <summary>
        /// A convenience method for generating the complementary strand as described by
        /// user-defined and static methods.
        /// </summary>
        /// <returns>The complement form of the instance polymer.</returns>
        public Polymer<U,T> Complement()
        {
            return Complement(this);
        }
        /// <summary>
        /// Generates the complement of an argument polymer.
        /// </summary>
        /// <param name="polymer">The polymer of interest.</param>
        /// <returns>The complement form of the argument polymer.</returns>
        public static Polymer<U, T> Complement(Polymer<U, T> polymer)
        {
            // An empty sequence string is passed only to satisfy the constructor. The seq and qual
            // values are then replaced with reversed arrays.
            Polymer<U, T> comp = new Polymer<U, T>(polymer.uid + ".C", "",
                offset: qualityScoreOffsetDefault);
            comp.seq = ComplementSequence(polymer.seq, polymer.Encoder);
            comp.qual = ComplementQualityArray(polymer.qual);
            return comp;
        }
        /// <summary>
        /// Generates the complement of a generic sequence.
        /// </summary>
        /// <param name="sequence"></param>
        /// <param name="encoder"></param>
        /// <returns></returns>
        public static T[] ComplementSequence(T[] sequence, U encoder)
        {
            if(sequence == null) { return null; }
            T[] comp = new T[sequence.Length];
            for (int i = 0; i < sequence.Length; i++)
            {
                // This builds the reverse complement: output position i takes the complement of
                // input position n-1-i.
                comp[i] = encoder.Complement(sequence[sequence.Length - 1 - i]);
            }
            return comp;
        }
        /// <summary>
        /// Generates the sequence of quality scores for a complementary polymer.
        /// </summary>
        /// <param name="qualityArray"></param>
        /// <returns></returns>
        public static byte[] ComplementQualityArray(byte[] qualityArray)
        {
            if (qualityArray == null) { return null; }
            byte[] comp = new byte[qualityArray.Length];
            for(int i = 0; i < qualityArray.Length; i++)
            {
                // Quality scores are reversed but not otherwise changed, so each score stays with
                // its base in the reverse complement.
                comp[i] = qualityArray[qualityArray.Length - 1 - i];
            }
            return comp;
        }
        /// <summary>
        /// Generates the UID. This overrides methods for generating string representations
        /// by the derived classes.
        /// </summary>
        /// <returns>The UID string.</returns>
        public override string ToString()
        {
            return uid;
        }
        /// <summary>
        /// Represents the instance sequence in a FASTA string.
        /// </summary>
        /// <returns>The formatted FASTA string.</returns>
        public static string ToFASTA(Polymer<U, T> p)
        {
            StringBuilder outstring = new StringBuilder();
            outstring.AppendLine(">" + p.Name);
            outstring.AppendLine(p.SeqAsString());
            return outstring.ToString();
        }
        /// <summary>
        /// Represents the instance sequence in a FASTQ string, to which the instance 
        /// variable uid and the quality scores are essential.
        /// </summary>
        /// <returns>The formatted FASTQ string.</returns>
        public static string ToFASTQ(Polymer<U, T> p)
        {
            int offset = qualityScoreOffsetDefault;
            StringBuilder outstring = new StringBuilder();
            outstring.AppendLine("@" + p.Name);
            outstring.AppendLine(p.SeqAsString());
            outstring.AppendLine("+" + p.Name);
            // This throws NullReferenceException when the polymer has no quality scores.
            foreach (byte b in p.Qual)
            {
                // Subtracting the negative offset adds 33 back, which is the inverse of
                // readQualityString. Score 40 becomes 'I'.
                outstring.Append((char)(b - offset));
            }
            outstring.AppendLine();
            return outstring.ToString();
        }
        /// <summary>
        /// Represents the instance sequence in a probabilistic memory format.
        /// </summary>
        /// <returns>A Probabilistic Memory File format (<typeparamref name="NPMF"/>) 
        /// string.</returns>
        public static string ToNPMF(Polymer<U,T> p)
        {
            StringBuilder outstring = new StringBuilder();
            outstring.Append(p.Name);
            for (int i = 0; i < p.Seq.Length; i++)
            {
                outstring.Append("\t" + (i + 1));
            }
            outstring.AppendLine();
            // This uses the shared static encoder. Each PMF is indexed by symbol, with the first
            // four entries being nucleotides and entry 4 being the gap.
            double[][] pmfs = encoder.ToPMFs(p.Seq);
            for (int j = 0; j < 4; j++)
            {
                // The row labels come from the pure nucleotide symbol set, so the column order of
                // the PMF must match that set.
                outstring.Append(SymbolSets.ValidSymbols(MonomerType.PureNucleotide)[j]);
                for (int i = 0; i < p.Seq.Length; i++)
                {
                    outstring.Append("\t" + pmfs[i][j].ToString(CultureInfo.InvariantCulture));
                }
                outstring.AppendLine();
            }
            outstring.Append('-');
            for (int i = 0; i < p.Seq.Length; i++)
            {
                outstring.Append("\t" + pmfs[i][4].ToString(CultureInfo.InvariantCulture));
            }
            outstring.AppendLine();
            outstring.Append("Error");
            for (int e = 0; e < p.Seq.Length; e++)
            {
                // The error at each position is 1 minus the largest probability in its PMF. A PMF
                // of {0.7, 0.1, 0.1, 0.1, 0} gives 0.3.
                double maximum = 0.0;
                foreach (double x in pmfs[e])
                {
                    if (x > maximum) { maximum = x; }
                }
                outstring.Append("\t" + (1.0 - maximum).ToString(CultureInfo.InvariantCulture));
            }
            outstring.AppendLine();
            return outstring.ToString();
        }
        /// <summary>
        /// Determines the string representation of the instance, depending on the
        /// <see cref="SequenceFileFormat"/> requested.
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        public string ToString(SequenceFileFormat format)
        {
            if (format == SequenceFileFormat.FASTA) { return ToFASTA(this); }
            else if (format == SequenceFileFormat.FASTQ) { return ToFASTQ(this); }
            else if (format == SequenceFileFormat.NPMF) { return ToNPMF(this); }
            else { return uid; }
        }
        /// <summary>
        /// Returns the string for the sequence contained in the current instance.
        /// </summary>
        public string SeqAsString(int[] map = null)
        {
            if (map == null) { return encoder.ToString(Seq); }
            // Map values only ever increase, so checking the last entry bounds every entry. A
            // mismatch returns a message string rather than throwing.
            if (map.Last() > seq.Length - 1) { return "map is inconsistent with sequence."; }
            StringBuilder gapped = new StringBuilder();
            int j = 0;
            for (; j < map.Length; j++)
            {
                // Leading negative map entries mean the alignment starts before the sequence. Each
                // one is written as a gap.
                if (map[j] > -1) { break; }
                gapped.Append("-");
            }
            // When the map starts on a residue, that first residue is written here, so the loop
            // that follows can compare each entry with the one before it.
            if (j == 0) { gapped.Append(encoder.ToChar(seq[map[j]])); j++; }
            for (; j < map.Length; j++)
            {
                // When an entry repeats the previous index, the sequence did not advance, so a gap
                // is written there. The map [0,1,1,2] gives "AC-G".
                if (map[j] != map[j - 1] & map[j]>-1)
                { gapped.Append(encoder.ToChar(seq[map[j]])); }
                else { gapped.Append("-"); }
            }
            return gapped.ToString();
        }
        /// <summary>
        /// Returns the sequence as a character array.
        /// </summary>
        /// <returns>A character array containing the sequence.</returns>
        public char[] SeqAsChars()
        {
            return encoder.ToChars(Seq);
        }
    }
}
