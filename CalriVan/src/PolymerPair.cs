using System;
using System.Linq;
using System.Text;

namespace CalriVan
{
    /// <summary>An aligned pair of related polyer residues</summary>
    public class PolymerPair
    {
        /// <summary>
        /// The map length can differ from the sequence length because the map adds gap positions
        /// and may cover only part of the sequence.
        /// </summary>
        protected int length0; //length of sequence 0 (which may be different than the length of map 0)
        protected int length1;
        protected int length; //dimension of the maps

        protected int alignmentLeft;
        protected int alignmentRight;
        public double AlignmentScore;

        /// <summary>
        /// map[k][i] gives the index into sequence k at alignment column i. Both rows always have
        /// the same length, and that length is the value of length.
        /// </summary>
        protected int[][] map;

        /// <summary>Indicator of the gap state at each map position</summary>
        /// <example><code>gapIndicator[0][i]==GapType.GapLeft if the position is a gap</code></example>
        protected GapType[][] gapIndicator; 

        /// <summary>An array of scores for each polymer computed by the aligner</summary>
        public double[] Score; //value returned by the aligner.
        /// <summary>
        /// inverseMap[k] has one entry per residue of sequence k and holds the alignment column,
        /// which can lie outside [0, length).
        /// </summary>
        protected int[][] inverseMap;

        /// <summary>The name of this polymer pair</summary>
        public string Name;

        /// <summary>Returns the dimension of the maps</summary>
        public int Length { get { return this.length; } }

        /// <summary>Gets or sets the left limit (inclusive) of the alignment within the maps</summary>
        public int AlignmentLeft { get { return this.alignmentLeft; } set { this.alignmentLeft = value; } }

        /// <summary>Gets or sets the right limit (inclusive) of the alignment within the maps</summary>
        public int AlignmentRight { get { return this.alignmentRight; } set { this.alignmentRight = value; } }

        /// <summary>A ragged 2 dimensional array that serves as the map to the polymer sequences for the alignment</summary>
        /// <remarks>The members of the zeroth dimension are assumed to consist
        /// of a list of indexes to the polymer sequences in ascending order.
        /// The indices in the second dimension are used to specify the locations
        /// of gaps relative to the polymer sequences.
        /// gap may only occur to the left or right of an interger. There are two
        /// possible index values that indicate a gap position: 
        /// 1. A negative integer, if the gap is found to the left (n) of the 
        /// polymer residue, 
        /// 2. A negative integer n - 0.5, if the gap is found to the right of 
        /// the residue
        ///
        /// Every polymer must be represented in the map. If the polymer is not 
        /// included in the alignment, its entry is
        /// jagged to accomplish this.</remarks>
        public int[][] Map
        {
            get
            {
                return this.map;
            }
            set
            {
                this.map = value;
            }
        }

        /// <summary>Gap indicator function. Returns a gapping indicator value at a given position.</summary>
        public GapType IsGap(int member, int position)
        {
            // Only the position is range-checked. member must be 0 or 1, or the array access
            // throws.
            if (position < 0 | position > this.length - 1) { throw new IndexOutOfRangeException(); }
            return this.gapIndicator[member][position];
        }
        
        /// <summary>A map of the polymer sequence positions to alignment positions </summary>
        /// <remarks>
        /// This is a reverse function of Map[0] and Map[1]. However, since the way gaps are
        /// assigned in the alignment is ambiguous with respect to whether
        /// the gap occurs to the left or right of a residue, it serves a different
        /// function in that it returns the position of a residue or gap in the
        /// alignment.
        /// All residue positions before the first residue in the alignment
        /// are indicated as negative relative to the first residue in the
        /// alignment. Similarly, all residues after the last aligned residue 
        /// are indicative of values greater than the unique gap/alignment positions.
        /// </remarks>
        public int[][] InverseMap { get { return this.inverseMap; } }

        /// <summary>Initialize an empty PolymerPair object</summary>
        public PolymerPair()
        {
            AlignmentScore = Double.NaN;
        }

        /// <summary>Returns the name of this polymer pair. </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>Initialize inverse map from the maps and sequence lengths</summary>
        public void CreateInverseMap()
        {
            // CreateInverseMap reads length0, length1 and map, so those must be set before it is
            // called. The constructor sets them first.
            inverseMap = new int[2][];
            inverseMap[0] = new int[this.length0];
            inverseMap[1] = new int[this.length1];
            //Create subzero inverse map
            for (int i = 0; i < this.map[0][0]; i++)
            {
                inverseMap[0][i] = -this.map[0][0] + i;
            }

            //create inverse map for aligned portions
            for (int i = 0; i < this.length; i++)
            {
                // Only residue columns are written here. Gap columns would point at a neighbouring
                // residue and overwrite its entry.
                if (this.IsGap(0, i) == GapType.None)
                {
                    inverseMap[0][this.map[0][i]] = i;
                }
            }
            //create inversemap for postalignment range
            for (int i = this.map[0][this.length - 1] + 1; i < this.length0; i++)
            {
                inverseMap[0][i] = this.length + i - this.map[0][this.length - 1] - 1;
            }

            //Create sub zero inverse map
            for (int i = 0; i < this.map[1][0]; i++)
            {
                inverseMap[1][i] = -this.map[1][0] + i;
            }

            //create inverse map for aligned portions
            for (int i = 0; i < this.length; i++)
            {
                if (this.IsGap(1, i) == GapType.None)
                {
                    inverseMap[1][this.map[1][i]] = i;
                }
            }
            //create inversemap for postalignment range
            for (int i = this.map[1][this.length - 1] + 1; i < this.length1; i++)
            {
                inverseMap[1][i] = this.length + i - this.map[1][this.length - 1] - 1;
            }

        }
    }

    /// <summary>An aligned pair of related polymers</summary>
    /// <typeparam name="U0">The monomer encoder type associated with the first polymer in the pair</typeparam>
    /// <typeparam name="T0">The native monomer type of the first polymer in the pair</typeparam>
    /// <typeparam name="U1">The monomer encoder type associated with the second polymer in the pair</typeparam>
    /// <typeparam name="T1">The native monomer type of the second polymer in the pair</typeparam>
    public class PolymerPair<U0, T0, U1, T1> : PolymerPair
        where U0 : MonomerEncoder<T0>, new()
        where U1 : MonomerEncoder<T1>, new()
    {
        Polymer<U0, T0> polymer0;
        Polymer<U1, T1> polymer1;

        /// <summary>Gets the polymer in the zeroth dimension of the map</summary>
        public Polymer<U0, T0> Polymer0 { get => this.polymer0; }

        /// <summary>Gets the polymer in the first dimension of the map</summary>
        public Polymer<U1, T1> Polymer1 { get => this.polymer1; }

        private U0 encoder0 = new U0();
        private U1 encoder1 = new U1();

        public PolymerPair(Polymer<U0, T0> p0, Polymer<U1, T1> p1, 
            int[] map0, int[] map1)
        {
            // A single | evaluates every operand. That still throws correctly here, and it
            // guarantees Last() is never called on an empty map.
            if (p0.Seq.Length == 0 | p1.Seq.Length == 0 | map0.Length == 0 | map1.Length == 0) { throw new ArgumentException("maps and sequencs must have non-zero length."); }

            if (map0.Length != map1.Length) { throw new ArgumentException("maps must be the same length."); }

            // Only the last map entry is bounds-checked, so this relies on the map being
            // ascending. An entry equal to Seq.Length passes this check.
            if (map0.Last() > p0.Seq.Length  | map1.Last() > p1.Seq.Length  ) { throw new ArgumentException("maps cannot point to positions outside the polymers."); }

            this.polymer0 = p0;
            this.polymer1 = p1;
            // Both polymers get this pair's own encoders assigned, which replaces whatever encoder
            // they had before, including one set by a collection.
            this.polymer0.Encoder = encoder0;
            this.polymer1.Encoder = encoder1;

            this.length0 = p0.Seq.Length;
            this.length1 = p1.Seq.Length;
            this.length = map0.Length;

            this.map = new int[2][];
            this.map[0] = map0;
            this.map[1] = map1;

            this.gapIndicator = new GapType[2][];
            // The gap indicators must be built before CreateInverseMap, because that method reads
            // them through IsGap.
            this.gapIndicator[0] = Maps.NativeToIndicator(map0);
            this.gapIndicator[1] = Maps.NativeToIndicator(map1);

            AlignmentScore = Double.NaN;

            this.CreateInverseMap();
        }



        /// <summary>Method to retrieve sequence residues, including gaps not present in the 
        /// underlying polymer collection
        /// position parameter references the location in the alignment, not in the underlying sequence.</summary>
        public T0 Seq0(int pos)
        {

            // In a gap column, map[0][pos] holds the neighbouring residue index, so the gap value
            // is returned instead of indexing the sequence.
            if (this.gapIndicator[0][pos] == GapType.None)
            {
                return (this.polymer0.Seq[this.map[0][pos]]);
            }
            else
            {
                return encoder0.GapValue;
            }
        }

        /// <summary>Method to retrieve sequence residues, including gaps not present in the 
        /// underlying polymer collection</summary>
        public T1 Seq1(int pos)
        {
            if (this.gapIndicator[1][pos] == GapType.None)
            {
                return (this.polymer1.Seq[this.map[1][pos]]);
            }
            else
            {
                return encoder1.GapValue;
            }
        }

        /// <summary>Method to retrieve quality scores, including gaps not present in the 
        /// underlying polymer collection
        /// position parameter references the location in the alignment, not in the underlying sequence.</summary>
        public byte Qual0(int pos)
        {
            int gapPosition = pos;
            // A gap column takes the quality of the nearest residue to its left. If only gaps lie
            // to the left, the result is 0.
            while (this.gapIndicator[0][gapPosition] != GapType.None)
            {
                gapPosition--;
                if (gapPosition < 0)
                {
                    return 0; //return empty if terminal gap
                }
            }
            return (this.polymer0.Qual[this.map[0][gapPosition]]);
        }

        /// <summary>Method to retrieve quality scores, including gaps not present in the 
        /// underlying polymer collection
        /// position parameter references the location in the alignment, not in the underlying sequence.</summary>
        public byte Qual1(int pos)
        {
            int gapPosition = pos;
            while (this.gapIndicator[1][gapPosition] != GapType.None)
            {
                gapPosition--;
                if (gapPosition < 0)
                {
                        return 0; //return empty if terminal gap
                }
            }
            return (this.polymer1.Qual[this.map[1][gapPosition]]);
        }

        public static string ToFasta(
            PolymerPair <U0, T0, U1, T1> pair)
        {
            StringBuilder _sb = new StringBuilder();

            // Each polymer's Name is written as the header, not its UID.
            _sb.AppendLine(">"+pair.Polymer0.Name);

            _sb.AppendLine(pair.Polymer0.SeqAsString(pair.map[0]));

            _sb.AppendLine(">"+pair.Polymer1.Name);

            _sb.AppendLine(pair.polymer1.SeqAsString(pair.map[1]));
            return _sb.ToString();
        }
        public string ToFasta()
        {
            return ToFasta(this);
        }

    }
}
