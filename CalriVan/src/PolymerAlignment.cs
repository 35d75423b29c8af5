using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalriVan
{
    /// <summary>
    /// A static class of helper methods for the class <see cref="PolymerAlignment"/>.
    /// </summary>
    public static class PolymerAlignment
    {
        /// <summary>
        /// Makes a neutral gap map for aligning a polymer with itself so that 
        /// operations may apply to the first polymer.
        /// </summary>
        /// <param name="length">The length of the polymer.</param>
        /// <returns>An consecutively increasing series of natural numbers of
        /// the width of the polymer.</returns>
        public static int[] MakeIdentityMap(int length)
        {
            // The map is 0..length-1, meaning every position maps onto itself with no gaps.
            int[] map = new int[length];
            for (int i = 0; i < length; i++) { map[i] = i; }
            return map;
        }

        /// <summary>
        /// Merges two polymer maps against the same reference. The reference value is
        /// the name of the key associated with the maps.
        /// </summary>
        /// <param name="map0">The position map of the running consensus to the 
        /// alignment.</param>
        /// <param name="map1">The new map for which the natural positions will be
        /// determined.</param>
        /// <param name="mapR">The reference to which the positions will ultimately be
        /// conformed.</param>
        /// <returns></returns>
        public static Dictionary<string, List<int>> MergeMaps(
            int[] map0, int[] map1, int[][] mapR)
        {
            // The indices i, j and k walk map0, map1 and the reference map pair mapR[0] and
            // mapR[1]. Every branch advances at least one index, so the loop ends.
            int i = 0, j = 0, k = 0;
            Dictionary<string, List<int>> targ = new Dictionary<string, List<int>>();
            foreach (string uid in new string[] { "0", "1", "R" })
            {
                // Every merged list starts at index 0, so all three merged maps begin at position
                // 0 of their inputs.
                targ.Add(uid, new List<int>() { 0 });
            }

            int n0 = map0.Length - 1;
            int n1 = map1.Length - 1;
            int nR = mapR[0].Length - 1;

            // The non-short-circuit | keeps the loop running until all three maps are used up.
            while (i < n0 | j < n1 | k < nR)
            {
                // The main map and reference row 0 step forward together. The inner tests decide
                // whether the candidate, through row 1, steps forward as well.
                if (i < n0 & k < nR && mapR[0][k + 1] == map0[i + 1])
                {
                    // .. candidate advancer (^) 
                    // .. default - 0, E, R
                    // ... M R M
                    // ... C ^ C conjunctive
                    // ... ? C D - advance main and reference without the candidate
                    // ... E ^ 1 exhaust candidate only
                    // ... ? M E - advance main and candidate without reference
                    // ... D ^ 0 disconnect candidate from reference advancing candidate
                    // ... 1 M 0 mutual disassociation advancing main only
                    // ... 0 M E exhaust only the main polymer
                    if (k < nR & j < n1 && mapR[1][k + 1] == map1[j + 1])
                    {
                        ++k;
                        ++i;
                        ++j;
                    }
                    else if (k < nR && mapR[1][k + 1] == map1[j])
                    {
                        ++k;
                        ++i;
                    }
                    else if (i < n0 && map0[i + 1] == mapR[0][k])
                    {
                        ++i;
                        ++j;
                    }
                    else
                    {
                        ++j;
                    }
                }

                else if (k < nR && mapR[0][k + 1] == map0[i])
                {
                    // ... M R 0
                    // ... C ^ 0 or D conjunct or disconnect
                    // ... ? C 0
                    // ... E ^ 0 
                    if (k < nR & j < n1 && mapR[1][k + 1] == map1[j + 1])
                    {
                        ++k;
                        ++j;
                    }
                    else if (k < nR && mapR[1][k + 1] == map1[j])
                    {
                        ++k;
                    }
                    else
                    {
                        ++j;
                    }
                }

                else if (j < n1 && mapR[1][k] == map1[j + 1])
                {
                    // ... 0 R M
                    // ... C ? C - reference can't tell 
                    // ... D ? C
                    // ... ? C E
                    // ... ? E 0
                    // ... 1 D M
                    // ... 0 M 1
                    ++i;
                    ++j;
                }

                else if (i < n0)
                {
                    // No map agrees with another here, so only the main map moves forward.
                    ++i;
                }

                else if (j < n1)
                {
                    // The main map is used up, so the candidate moves forward instead.
                    ++j;
                }

                else
                {
                    // Only the reference has entries left.
                    ++k;
                }

                // The three lists grow in step, so they always have the same length, which is the
                // merged alignment length.
                targ["0"].Add(i);
                targ["1"].Add(j);
                targ["R"].Add(k);
            }

            return targ;
        }
        /// <summary>
        /// Merges two aligments based on their separate alignments to a common 
        /// reference. Can be applied inductively.
        /// </summary>
        /// <param name="map1">The map of the base alignment.</param>
        /// <param name="map2">The map of the sequence to be integrated with the common alignment.</param>
        /// <returns>A <see cref="Dictionary{string, List{int}}}"/> indexed by the 
        /// parameters "1" and "2", ready to be resolved into a collective alignment.
        /// </returns>
        public static Dictionary<string, List<int>> MergeMaps(int[] map1, int[] map2)
        {
            Dictionary<string, List<int>> targ = new Dictionary<string, List<int>>();
            foreach (string uid in new string[] { "1", "2" }) { targ.Add(uid, new List<int>()); }

            // Starting the indices at -1 makes index+1 the next map entry to examine. The lists
            // hold indices into each map, not positions in the sequence.
            int i = -1, j = -1, n1 = map1.Length - 1, n2 = map2.Length - 1;

            // Leading negative entries come before the sequence starts. Map 1 is drained first,
            // then map 2.
            while (map1[i + 1] < 0 | map2[j + 1] < 0)
            {
                // This is start of alignment creation. Execution takes place entirely
                // in this while loop when sequence 1 is shorter than the alignment.
                if (map1[i + 1] < 0) { ++i; } else { ++j; }
                targ["1"].Add(i);
                targ["2"].Add(j);
            }

            // The non-short-circuit | runs the loop until both maps are exhausted. It assumes at
            // least one non-negative entry exists in each map, otherwise the loop above reads past
            // the end.
            while (i < n1 | j < n2)
            {
                // This takes place when neither of the two indices are negative
                // and the match is probably a synchronization matching.
                if (i < n1 & j < n2 && map1[i + 1] == map2[j + 1])
                {
                    ++i;
                    ++j;
                }

                else if (j < n2 && map2[j + 1] == map2[j])
                {
                    ++j;
                }

                else
                {
                    ++i;
                }

                targ["1"].Add(i);
                targ["2"].Add(j);
            }
            return targ;
        }
    }

    /// <summary>
    /// Derived form of <see cref="PolymerCollection{U, T}"/> for recording the
    /// details of the alignment and the parameters for multiple pairwise 
    /// alignments.
    /// </summary>
    /// <typeparam name="U">The <see cref="MonomerEncoder{T}"/> for the polymer
    /// collection.</typeparam>
    /// <typeparam name="T">The specific type of monomer being encoded.</typeparam>
    public class PolymerAlignment<U, T> : PolymerCollection<U, T>
        where U : MonomerEncoder<T>, new()
    {
        /// <summary>
        /// This field is copied by ToPolymerPMFAlignment and is not otherwise read in this file.
        /// </summary>
        private bool aligned;
        /// <summary>
        /// Each PMF is associated with a gap map matching it to the 
        /// <see cref="Reference"/> sequence. A NULL map and gap indicator for the 
        /// reference will never be required. The Reference key is reserved for the 
        /// reference. Every mapped element will have the same length in both position 
        /// sets which is the total length of the alignment.
        /// </summary>
        public Dictionary<string, int[]> Map { get; private set; }
        /// <summary>
        /// The gap state of each position of the alignment for every mapped member,
        /// derived from <see cref="Map"/>.
        /// </summary>
        public Dictionary<string, GapType[]> Indicator { get; private set; }
        /// <summary>
        /// Returns the gap state of the position <paramref name="position"/>, 
        /// referencing a mapped member.
        /// </summary>
        /// <param name="uid">A uid for a polymer member.</param>
        /// <param name="position">The position in the alignment.</param>
        /// <returns></returns>
        public GapType IsGap(string uid, int position)
        {
            if (!Indicator.ContainsKey(uid))
            {
                throw new ArgumentException(
                    "the uid was not found among the members.");
            }
            if (position < 0 | position > Length - 1)
            {
                throw new ArgumentException("position out of range.");
            }
            return Indicator[uid][position];
        }
        /// <summary>
        /// A <see cref="Polymer{U, T1}"/> encountered in an alignment. 
        /// </summary>
        public Polymer<PMFEnc, double[]> Reference { get; private set; }
        /// <summary>
        /// Sets the reference for the alignment and simultaneously adjusting the positions
        /// of the existing entries. If the parameter <paramref name="polymer"/>'s 
        /// <see cref="Polymer{U, T}.UID"/> corresponds to that in an existing 
        /// <see cref="Polymer{U,T}">, then those positions are revised.
        /// </summary>
        /// <param name="polymer"></param>
        /// <param name="map"></param>
        /// <returns></returns>
        public bool SetReference(Polymer<PMFEnc, double[]> polymer, int[] _map)
        {
            // A reference map must match the current alignment length. The call returns false and
            // leaves the state unchanged otherwise.
            if (_map.Length != Length) { return false; }
            if (_map.Last() > polymer.Seq.Length - 1) { return false; }
            Reference = polymer;
            if (!Map.ContainsKey("Reference"))
            {
                Map.Add("Reference", _map);
                Indicator.Add("Reference", Maps.NativeToIndicator(_map));
            }
            else
            {
                Map["Reference"] = _map;
                Indicator["Reference"] = Maps.NativeToIndicator(_map);
            }
            return true;
        }
        /// <summary>
        /// The natural length of the alignment, which is uniform for all sequences 
        /// in the instance dictionary.
        /// </summary>
        public int Length { get; private set; }
        /// <summary>
        /// Returns the monomer at the <paramref name="position"/> of the referenced member 
        /// in the alignment.
        /// </summary>
        /// <param name="uid">The UID of some polymer in the member dictionary</param>
        /// <param name="position">Position in the alignment, a much larger number sometimes 
        /// than the polymer sequence length.</param>
        /// <returns>The monomer at that position.</returns>
        public T Seq(string uid, int position)
        {
            // Only None positions hold a residue. Every other gap state returns the encoder's gap
            // value.
            if (Indicator[uid][position] == GapType.None)
            { return members[uid].Seq[Map[uid][position]]; }
            else { return Encoder.GapValue; }
        }
        /// <summary>
        /// Returns the PMF given by <see cref="Reference.Seq"/> at <paramref name="position"/>.
        /// </summary>
        /// <param name="position"></param>
        /// <returns>PMF of the reference.</returns>
        public double[] RefSeq(int position)
        {
            if (Indicator["Reference"][position] == GapType.None)
            { return Reference.Seq[Map["Reference"][position]]; }
            else { return pmfe.GapValue; }
        }
        /// <summary>
        /// Retrieves the Phred quality score of the instance member with the mapped UIDs
        /// at the relevant position. It is not unusual for the quality string to be shorter
        /// than the sequence.
        /// </summary>
        /// <param name="uid">The UID of the instance member.</param>
        /// <param name="pos">The mapped position on the Global Alignment.</param>
        /// <returns>The Phred score &lt;byte&gt;</returns>
        public byte Qual(string uid, int pos)
        {
            // A member with no quality array reports 30 at every position.
            if (members[uid].Qual == null) { return 30; }
            int adjust = pos;
            // At a gap, the search moves left to the nearest residue and uses its score. Leading
            // gaps with no residue to their left give 0.
            while (Indicator[uid][adjust] != GapType.None)
            {
                --adjust;
                if (adjust < 0) { return 0; }
            }
            return members[uid].Qual[Map[uid][adjust]];
        }

        /// <summary>
        /// This is the log of a uniform prior over four bases, ln(1/4), about -1.386.
        /// </summary>
        private double logPrior = -Math.Log(4.0);
        private PMFEnc pmfe = new PMFEnc();
        /// <summary>
        /// Empty contructor for a PolymerAlignment. Standard conditions for this case:
        /// Length = 0; name = null; aligned = false;
        /// Members empty, Map and Gaps contain single reference, Reference is empty.
        /// </summary>
        public PolymerAlignment() : base()
        {
            Map = new Dictionary<string, int[]>();
            Map.Add("Reference", new int[0]);
            Indicator = new Dictionary<string, GapType[]>();
            Indicator.Add("Reference", new GapType[0]);
            // The empty constructor starts with an empty reference sequence. AddAndAlignMember
            // refuses to run against it.
            Reference = new Polymer<PMFEnc, double[]>("Reference", new double[0][], offset: -33);
            Length = 0;
        }
        /// <summary>
        /// Constructor of a PolymerAlignment from a sequence pair.
        /// </summary>
        /// <param name="pair">A true sequence pair with at least one gap in it.
        /// </param>
        public PolymerAlignment(PolymerPair<U, T, PMFEnc, double[]> pair)
        {
            // A pair alignment records Polymer0 as a member and Polymer1 as the reference. Both
            // maps are as long as the pair.
            AddMember(pair.Polymer0);
            Reference = pair.Polymer1;
            Length = pair.Length;
            Map = new Dictionary<string, int[]>();
            Map.Add("Reference", new int[Length]);
            Indicator = new Dictionary<string, GapType[]>();
            Indicator.Add("Reference", new GapType[Length]);
            Map.Add(pair.Polymer0.UID, new int[Length]);
            Indicator.Add(pair.Polymer0.UID, new GapType[Length]);
            for (int i = 0; i < Length; i++)
            {
                Map[pair.Polymer0.UID][i] = pair.Map[0][i];
                Map["Reference"][i] = pair.Map[1][i];
                // The indicators are rebuilt from the complete maps on every pass of the loop,
                // which gives the same result as building them once.
                Indicator[pair.Polymer0.UID] = Maps.NativeToIndicator(pair.Map[0]);
                Indicator["Reference"] = Maps.NativeToIndicator(pair.Map[1]);
            }
        }
        /// <summary>
        /// Instantiates a multiple alignment consisting of ungapped members in a 
        /// <see cref = "PolymerCollection" />.
        /// </summary>
        /// <param name="pc"> A <see cref = "PolymerCollection" /> containing the 
        /// sequences.</param>
        /// <remarks>If <paramref name = "_map" /> is null, the sequences will be 
        /// self-consistently ungapped and aligned to one another. </remarks>
        public PolymerAlignment(
            PolymerCollection<U, T> pc, Dictionary<string, int[]> _map = null)
        {
            Map = new Dictionary<string, int[]>();
            Indicator = new Dictionary<string, GapType[]>();
            if (_map == null)
            {
                for (int i = 0; i < pc.Count; i++)
                {
                    T[] _seq = pc.MemberByIndex(i).Seq;
                    string _uid = pc.MemberByIndex(i).UID;
                    // GapsToMaps receives the sequence by ref. The stored member holds whatever
                    // sequence comes back from that call.
                    int[] _theMap = Maps.GapsToMaps<U, T>(ref _seq);
                    Map.Add(_uid, _theMap);
                    Indicator.Add(_uid, Maps.NativeToIndicator(Map[_uid]));
                    members.Add(_uid, new Polymer<U, T>(_uid, _seq));
                }
            }
            else
            {
                for (int i = 0; i < pc.Count; i++)
                {
                    T[] _seq = pc.MemberByIndex(i).Seq;
                    string _uid = pc.MemberByIndex(i).UID;
                    Map.Add(_uid, _map[_uid]);
                    Indicator.Add(_uid, Maps.NativeToIndicator(Map[_uid]));
                    members.Add(_uid, new Polymer<U, T>(_uid, _seq));
                }
            }
            // The length is taken from the first map, so every map given is assumed to have the
            // same length. An empty collection throws here.
            Length = Map.First().Value.Length;
        }
        /// <summary>
        /// Instantiates a new instance of the class from an existing instance.
        /// </summary>
        /// <param name="pa">The instance from which everything is being copied.
        /// </param>
        public PolymerAlignment(PolymerAlignment<U, T> pa)
        {
            Length = pa.Length;
            Map = new Dictionary<string, int[]>();
            Indicator = new Dictionary<string, GapType[]>();
            for (int i = 0; i < pa.Count; i++)
            {
                T[] _seq = pa.MemberByIndex(i).Seq;
                string _uid = pa.MemberByIndex(i).UID;
                // Maps are cloned so that edits to the copy do not change the source. Member
                // sequences are still shared.
                Map.Add(_uid, (int[])pa.Map[_uid].Clone());
                Indicator.Add(_uid, Maps.NativeToIndicator(Map[_uid]));
                members.Add(_uid, new Polymer<U, T>(_uid, _seq));
            }
            // An alignment built from a collection has no reference, and neither has its copy.
            if (pa.Reference != null)
            {
                Reference = new Polymer<PMFEnc, double[]>(
                    pa.Reference.UID, (double[][])pa.Reference.Seq.Clone());
            }
            // The reference map and gap states are copied too, so the reference keeps its place
            // in the copy; a source with no reference map gives an empty one.
            Map.Add("Reference", pa.Map.ContainsKey("Reference") ? (int[])pa.Map["Reference"].Clone() : new int[0]);
            if (pa.Indicator.ContainsKey("Reference")) { Indicator.Add("Reference", pa.Indicator["Reference"]); }
        }

        /// <summary>
        /// A convenience mehtod to change the encoding schemes when gaps must be 
        /// introduced.
        /// </summary>
        /// <param name="pa"></param>
        /// <returns></returns>
        public static PolymerAlignment<PMFEnc, double[]> ToPolymerPMFAlignment(
            PolymerAlignment<DegNucEnc, byte> pa)
        {
            PolymerAlignment<PMFEnc, double[]> targ 
                = new PolymerAlignment<PMFEnc, double[]>();
            // The map and indicator dictionaries are copied, so later changes to either alignment
            // leave the other alone.
            targ.Map = new Dictionary<string, int[]>(pa.Map);
            targ.Indicator = new Dictionary<string, GapType[]>(pa.Indicator);
            targ.aligned = pa.aligned;
            foreach (Polymer<DegNucEnc, byte> p in pa)
            {
                targ.members.Add(p.UID, TypeConverter.AsPolyPMF(p));
            }
            targ.Name = pa.Name;
            targ.pmfe = new PMFEnc();
            targ.Reference = pa.Reference;
            targ.Length = pa.Length;
            return targ;
        }
        /// <summary>
        /// Adds a member to the collection and simultaneously updates the Indicator and 
        /// Maps dictionaries.
        /// </summary>
        /// <typeparam name="U1"></typeparam>
        /// <typeparam name="T1"></typeparam>
        /// <param name="pair"></param>
        public void AddMemberViaPair<U1, T1>(PolymerPair<U, T, U1, T1> pair)
            where U1 : MonomerEncoder<T1>, new()
        {
            // The pair's reference map is merged with the alignment's reference map. In the
            // result, "1" indexes the pair and "2" indexes the existing alignment.
            Dictionary<string, List<int>> targ 
                = PolymerAlignment.MergeMaps(pair.Map[1], Map["Reference"]);
            Length = targ["1"].Count;
            foreach (string uid in members.Keys.ToArray())
            {
                int[] revisedMap = new int[Length];
                // Each existing member is reindexed through the merged positions of the alignment,
                // so repeated indices become gaps.
                for (int i = 0; i < Length; i++) { revisedMap[i] = targ["2"][i] < 0 ? -1 : Map[uid][targ["2"][i]]; }
                Map[uid] = revisedMap;
                Indicator[uid] = Maps.NativeToIndicator(Map[uid]);
            }
            int[] refMapSolo = new int[Length];
            // The reference map is rebuilt after the members, because the reindexing reads from
            // the old reference map.
            for (int i = 0; i < Length; i++) { refMapSolo[i] = targ["2"][i] < 0 ? -1 : Map["Reference"][targ["2"][i]]; }
            Map["Reference"] = refMapSolo;
            Indicator["Reference"] = Maps.NativeToIndicator(Map["Reference"]);
            string uidtemp = pair.Polymer0.UID;
            // Adding this UID throws if it is already present. This happens after the other maps
            // have been rewritten.
            members.Add(uidtemp, pair.Polymer0);
            Map.Add(uidtemp, new int[Length]);
            for (int i = 0; i < Length; i++)
            {
                Map[uidtemp][i] = targ["1"][i] < 0 ? -1 : pair.Map[0][targ["1"][i]];
            }
            Indicator.Add(uidtemp, Maps.NativeToIndicator(Map[uidtemp]));
        }
        /// <summary>
        /// Adds a SingletonPMF polymer and simultaneously aligns it so that the
        /// polymer alignment continues to be <see cref="aligned"/>.
        /// </summary>
        /// <param name="sing">A polymer in a Probability Memory File format.</param>
        /// <returns>True is the operation succeeds, otherwise false.</returns>
        /// <remarks>Does not produce ideal results in every case. The quality of the 
        /// alignment training is nearly convergent with the alignment resulting
        /// when two local alignent greedy algorithms are used with good 
        /// parameters. To be desirable, the sequences need to be very highly aligned.
        /// </remarks>
        public bool AddAndAlignMember(
            PolymerPair<U, T, PMFEnc, double[]> sing, double openGapProbability,
            double continueGapProbability)
        {
            // Aligning needs a non-empty reference sequence to score against.
            if (Reference == null || Reference.Seq == null
                || Reference.Seq.Length == 0) { return false; }
            List<string> orignames = GetUIDs();
            PMFKernel pmfkernel 
                = new PMFKernel(openGapProbability, continueGapProbability);
            PairwiseAligner2<PMFEnc, double[], PMFEnc, double[]> aligner 
                = new PairwiseAligner2<PMFEnc, double[], PMFEnc, double[]>(
                    pmfkernel);
            // The new pair's PMF side is aligned directly to the current reference, which links
            // the pair to the alignment.
            pmfkernel.Polymer0 = sing.Polymer1;
            pmfkernel.Polymer1 = Reference;
            int[] scoreMat = aligner.FillScoreMatrix(
                logPrior, logPrior, null, null, false, false);
            PolymerPair<PMFEnc, double[], PMFEnc, double[]> res 
                = aligner.TraceBack(scoreMat, false, false);
            int i = 1, j = 0, k = 1;
            int n0 = res.Map[j].Length - 1;
            int n1 = res.Map[i].Length - 1;
            // The call fails if the pairwise result starts or ends with a gap in either sequence.
            // The new polymer must span the reference from end to end.
            if (res.Map[j][0] < 0 | res.Map[i][0] < 0 
                | res.Map[j][n0] == res.Map[j][n0 - 1]
                | res.Map[i][n1] == res.Map[i][n1 - 1])
            { return false; }
            string uidtemp = sing.Polymer0.UID;
            Dictionary<string, List<int>> revisedMap 
                = new Dictionary<string, List<int>>();
            // Every revised map starts with its current first entry. Each loop step then appends
            // one column, taken from whichever positions jal, ial and idx reached.
            revisedMap.Add("Reference", new List<int>() { Map["Reference"][0] });
            revisedMap.Add(uidtemp, new List<int>() { sing.Map[0][0] });
            foreach (string uid in orignames)
            {
                revisedMap.Add(uid, new List<int>() { Map[uid][0] });
            }
            int jal = 0, ial = 0, idx = 0;
            // The loop runs until both the new pair and the alignment are used up. Once any one
            // of the three sequences runs out, the columns left over in the pair or the alignment
            // follow, the side that has ended repeating its last entry.
            while (jal < sing.Length - 1 | ial < Map["Reference"].Length - 1)
            {
                if (jal == sing.Length - 1 | ial == Map["Reference"].Length - 1
                    | idx == res.Length - 1)
                {
                    if (jal < sing.Length - 1) { ++jal; }
                    if (ial < Map["Reference"].Length - 1) { ++ial; }
                }

                // Criterion for symmetric agreement of sequences 0 and 1.
                else if (res.Map[j][idx + 1] == sing.Map[k][jal + 1])
                {
                    // Criterion for mutual symmetric agreement of sequence 0 and 1.
                    if (res.Map[i][idx + 1] == Map["Reference"][ial + 1])
                    {
                        ++idx;
                        ++jal;
                        ++ial;
                    }
                    // Sequence 1 must not overtake sequence 0. No state change 
                    // (of seq 0, the reference). Only press the annotated sequence forward.
                    else if (res.Map[i][idx + 1] == Map["Reference"][ial])
                    {
                        ++idx;
                        ++jal;
                    }
                    // No state change, only advances the pairwise alignment sequence.
                    else if (res.Map[j][idx + 1] == sing.Map[1][jal])
                    {
                        ++jal;
                        ++ial;
                    }
                    // No state change; tracks along with the pairwise alignment.
                    else { ++ial; }
                }

                // Criterion for sequence advance in sequence [0] 
                // with no sequence advance in [1].
                else if (res.Map[i][idx + 1] == Map["Reference"][ial + 1])
                {
                    // Advance of reference in window support
                    if (res.Map[j][idx + 1] == sing.Map[k][jal])
                    { ial++;
                        idx++; }
                    // Advance of sequence 0 and reference in window consensus escape.
                    else if (res.Map[i][idx + 1] == Map["Reference"][ial])
                    {
                        ++jal;
                        ++ial;
                    }
                    // No support and window advancement proceeds with further alignment
                    // by the proven sequence.
                    else { ++jal; }
                }

                // Criterion for instance sequence advance and incipient alignment.
                else if (res.Map[j][idx + 1] == sing.Map[k][jal])
                {
                    ++ial;
                }

                // Criterion for reference advance with window overtaking of the 
                // pairwise alignment, from a standoff with sequence 0.
                else if (res.Map[i][idx + 1] == Map["Reference"][ial])
                {
                    ++jal;
                }

                // Advance without condition.
                else
                {
                    ++jal;
                    ++ial;
                }

                // The existing members and the reference are all read at the same index, ial, so
                // they stay in the same columns relative to each other.
                revisedMap["Reference"].Add(Map["Reference"][ial]);
                revisedMap[uidtemp].Add(sing.Map[0][jal]);
                foreach (string uid in orignames)
                {
                    revisedMap[uid].Add(Map[uid][ial]);
                }
            }

            // The member is added before the maps are replaced, so a duplicate UID throws here
            // with the maps unchanged.
            members.Add(uidtemp, sing.Polymer0);
            // The indicator dictionary is rebuilt from scratch because every map has changed
            // length.
            Indicator = new Dictionary<string, GapType[]>();
            foreach (string uid in orignames)
            {
                Map[uid] = revisedMap[uid].ToArray();
                Indicator.Add(uid, Maps.NativeToIndicator(Map[uid]));
            }
            Map[uidtemp] = revisedMap[uidtemp].ToArray();
            Indicator.Add(uidtemp, Maps.NativeToIndicator(Map[uidtemp]));
            Map["Reference"] = revisedMap["Reference"].ToArray();
            Indicator.Add("Reference", 
                Maps.NativeToIndicator(Map["Reference"]));
            // The new length comes from the rebuilt reference map, which has the same length as
            // every revised map.
            Length = Map["Reference"].Length;
            return true;
        }
        /// <summary>
        /// Adds a member with the specified map of the member positions in the alignment.
        /// The polymer UID must not already exist in the members dictionary or the operation 
        /// will fail.
        /// </summary>
        /// <param name="polymer">The member to be added to the collection.</param>
        /// <param name="map">The array of features to generate the indicator array. 
        /// Null positions association must be explicit. This method does not update 
        /// previously added members to array sizes beyond the length of the new 
        /// member's map.</param>
        /// <returns>True if the operation succeeded.</returns>
        public bool AddAlignedMember(Polymer<U,T> polymer, int[] _map)
        {
            if (members.ContainsKey(polymer.UID)) { return false; }
            // Only the last map entry is checked, because map values never decrease.
            if (_map.Last() > polymer.Seq.Length - 1) { return false; }
            if (Length != 0 && !(_map.Length == Length)) { return false; }
            // The first aligned member fixes the alignment length. Later members must match it.
            if (Length == 0) { Length = _map.Length; }
            members.Add(polymer.UID, polymer);
            Map.Add(polymer.UID, _map);
            Indicator.Add(polymer.UID, Maps.NativeToIndicator(_map));
            return true;
        }

        /// <summary>A kind of reverse operation that enables reversion of the alignment in 
        /// which something failed. This requires all of the elements managed by an instance
        /// to simultaneously recall the previous state.</summary>
        /// <param name="uid">The UID of the member to which the instance should
        /// revert.</param>
        /// <param name="lastMap">The map of the alignment prior to a change. This 
        /// dictionary should contain the previous map information for all of the 
        /// sequences in the collection including the reference sequence, whose key
        /// is "Reference". At this time, the map itself is the only thing that is being
        /// conserved. </param>
        /// <param name = "lastIndicator">Dictionary containing the gap information for 
        /// each member of <paramref name = "lastMap" />.</param>
        /// <param name = "lastRefSeq">The PMF of the reference sequence.</param>
        public bool Revert(string uid, Dictionary<string, int[]> lastMap,
            Dictionary<string, GapType[]> lastIndicator, double[][] lastRefSeq)
        {
            // The dictionaries given are used as they are, not copied. The caller must not change
            // them afterwards.
            Map = lastMap;
            Indicator = lastIndicator;
            Reference.Seq = lastRefSeq;
            Length = lastMap["Reference"].Length;
            members.Remove(uid);
            return true;
        }
        /// <summary>
        /// A convenience method to facilitate displaying the alignment as gaps, 
        /// reflecting the <see cref = "Map" /> and <see cref = "Indicator" />.
        /// </summary>
        /// <param name = "uid">The UID of a <see cref = "members" /></param>
        /// <returns>A polymer holding the appropriately gapped
        /// alignment.</returns>
        public Polymer<U, T> AlignedMember(string uid)
        {
            if (!members.ContainsKey(uid)) { return null; }
            Polymer<U, T> targ = new Polymer<U, T>(uid, offset: -33);
            T[] _seq = new T[Map[uid].Length];
            int j = 0;
            for (; j < Map[uid].Length; j++)
            {
                if (Map[uid][j] > -1) { break; }
                _seq[j] = Encoder.GapValue;
            }
            // When the map starts on a residue, it is written directly here, so the loop that
            // follows can compare each entry with the one before it.
            if (j == 0) { _seq[j] = members[uid].Seq[Map[uid][j]]; j++; }
            for (; j < Map[uid].Length; j++)
            {
                // A repeated map index means the sequence did not advance, so a gap value is
                // stored there.
                if (Map[uid][j] != Map[uid][j - 1])
                { _seq[j] = members[uid].Seq[Map[uid][j]]; }
                else { _seq[j] = Encoder.GapValue; }
            }
            targ.Seq = _seq;
            return targ;
        }
        /// <summary>
        /// A convenience method to facilitate displaying the alignment as gaps, 
        /// reflecting the <see cref = "Map" /> and <see cref = "Indicator" />.
        /// </summary>
        /// <param name = "uid">The UID of a <see cref = "members" /></param>
        /// <returns>A string corresponding to the appropriately gapped
        /// alignment.</returns>
        public string AlignedMemberAsString(string uid)
        {
            if (!members.ContainsKey(uid)) { return null; }
            return members[uid].SeqAsString(Map[uid]);
        }
        /// <summary>
        /// Writes the reference and every member as gapped aligned sequences,
        /// each preceded by a header line carrying its UID.
        /// </summary>
        /// <param name = "format"> A <see cref = "SequenceFileFormat" />.</param>
        /// <returns>The gapped alignment as text.</returns>
        public string ToString(SequenceFileFormat format = SequenceFileFormat.FASTA)
        {
            StringBuilder sb = new StringBuilder();
            // A reference with an empty sequence is left out of the text. A null reference
            // sequence throws here.
            if (Reference != null && Reference.Seq.Length != 0)
            {
                sb.AppendLine(">" + Reference.UID);
                sb.AppendLine(AlignedReferenceAsString());
            }
            foreach (KeyValuePair<string, Polymer<U, T>> kvp in members)
            {
                Polymer<U, T> poly = kvp.Value;
                sb.AppendLine(">" + poly.UID);
                sb.AppendLine(AlignedMemberAsString(kvp.Key));
            }
            return sb.ToString();
        }
        /// <summary>
        /// A convenience method to facilitate displaying the alignment as gaps, 
        /// reflecting the <see cref = "Map" />.
        /// </summary>
        /// <returns>A string corresponding to the appropriately gapped
        /// alignment.</returns>
        public string AlignedReferenceAsString()
        {
            return Reference.SeqAsString(Map["Reference"]);
        }
        /// <summary>
        /// Resets the UID of a member in collection.
        /// </summary>
        /// <param name="currentUID">The UID to be altered.</param>
        /// <param name="newUID">The UID to replace it.</param>
        public new void ResetUID(string currentUID, string newUID)
        {
            // The base collection renames the member first. The Map and Indicator dictionaries are
            // then renamed to match.
            base.ResetUID(currentUID, newUID);
            // ... in relation to mapping structures
            if (Map.ContainsKey(currentUID))
            {
                if (!(Map.ContainsKey(newUID)))
                {
                    Map.Add(newUID, Map[currentUID]);
                    Map.Remove(currentUID);
                }
                else { throw new ArgumentException("The new UID duplicates an existing UID."); }
            }
            else { throw new KeyNotFoundException("No item identified as " + currentUID + " was found."); }
            // Indicator is renamed only when it has the old key and the new key is free. Otherwise
            // it is left unchanged.
            if (Indicator.ContainsKey(currentUID) && !(Indicator.ContainsKey(newUID)))
            {
                Indicator.Add(newUID, Indicator[currentUID]);
                Indicator.Remove(currentUID);
            }
        }
        /// <summary>
        /// Resets the UIDs for many members of the collection.
        /// </summary>
        /// <param name="reIDKey">The UIDs to be revised mapping to the new UID.</param>
        public new void ResetUIDs(Dictionary<string, string> reIDKey)
        {
            // The base collection renames the members before the maps are checked, so a failed
            // check leaves the members and the maps out of step.
            base.ResetUIDs(reIDKey);
            // ... check for duplication within
            foreach (KeyValuePair<string,string> kvp in reIDKey)
            {
                if (!Map.ContainsKey(kvp.Key))
                {
                    throw new ArgumentException(
                        "The UID " + kvp.Key + " does not exist.");
                }
                if (Map.ContainsKey(kvp.Value) && kvp.Key != kvp.Value)
                {
                    throw new ArgumentException(
                        "The UID " + kvp.Value + " already exists.");
                }
            }
            foreach (string key in reIDKey.Keys)
            {
                // A UID mapped to itself is skipped, since adding it again would throw on the
                // duplicate key.
                if(reIDKey[key] != key)
                {
                    Map.Add(reIDKey[key], Map[key]);
                    Map.Remove(key);
                    Indicator.Add(reIDKey[key], Indicator[key]);
                    Indicator.Remove(key);
                }
            }
        }
    }
}
