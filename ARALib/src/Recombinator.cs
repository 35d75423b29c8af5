using System;
using System.Collections.Generic;
using CalriVan;
using TBKMath;

namespace ARALib
{
    /// <summary>
    /// Puts gene segments of a library together as a set of RecombinationParameters says: the V
    /// segment up to its cut, the V-D N region, the trimmed D, the D-J N region and the J segment
    /// from its cut on. It builds unmutated ancestors (UAs) of analysed queries and makes
    /// synthetic rearrangements drawn from a RecombinationModel.
    /// </summary>
    /// <remarks>
    /// Cut conventions are those of RecombinationParameterProcessor and RecombinationModel: the V
    /// keeps positions 0..Last-RV, the D keeps First+RD1..Last-RD2 and the J keeps First+RJ to its
    /// end, so a negative cut keeps P nucleotides. A UA is laid out in its own (germline) frame,
    /// which starts at the first V position; the pairs and alignments below place it against the
    /// query through the V, D and J alignments of a RecombinationIntermediate.
    /// </remarks>
    public class Recombinator<U1, T1, U2, T2> where U1 : MonomerEncoder<T1>, new() where U2 : MonomerEncoder<T2>, new()
    {
        /// <summary>
        /// Name given to every UA polymer. Clone trees name their ancestor "UCA" (Cloan), and the
        /// clone alignment reroots its tree on the reference's UID.
        /// </summary>
        private const string uaUID = "UCA";

        private static U1 enc1 = new U1();
        private static U2 enc2 = new U2();
        private static PMFEnc pmfEnc = new PMFEnc();

        private GeneSegmentLibrary<U2, T2> library;
        private RecombinationModel recombinationModel;
        private Dictionary<string, RecombinationParameters> parameters;
        private Random random = new Random();
        private int synthesized;

        /// <summary>
        /// The model that MakeVDJs draws genes and cuts from.
        /// </summary>
        public RecombinationModel RecombinationModel
        {
            get { return recombinationModel; }
        }

        /// <summary>
        /// The parameters of every rearrangement made by MakeVDJs, keyed by the UID of the polymer
        /// made from them.
        /// </summary>
        public Dictionary<string, RecombinationParameters> Parameters
        {
            get { return parameters; }
        }

        public Recombinator(GeneSegmentLibrary<U2, T2> library, RecombinationModel recombinationModel)
        {
            this.library = library;
            this.recombinationModel = recombinationModel;
            parameters = new Dictionary<string, RecombinationParameters>();
        }

        /// <summary>
        /// The UA of a parameter set as position PMFs: V, VDN, D, DJN and J in turn. Gene positions
        /// become the PMFs of their monomers; N positions are the parameters' VDN and DJN rows,
        /// and a row that is missing (or null) is a uniform base.
        /// </summary>
        public double[][] MakePMFSequence(RecombinationParameters rp)
        {
            return Rearrangement.Assemble(rp, library).PMFs;
        }

        /// <summary>
        /// Pairs the analysed query with the UA of the given parameters. The pair has one column
        /// per query position: Map[0] is the identity and Map[1] gives the UA position that the V,
        /// D and J alignments of the intermediate (and the N regions between them) place at that
        /// query position, or a gap where there is none. UA positions no query position covers,
        /// such as V positions before the start of the query, are skipped.
        /// </summary>
        /// <param name="uid">Name of the pair; the query's UID when omitted.</param>
        /// <returns>Null when the intermediate has no alignment for one of the parameters'
        /// segments, or a segment is not in the library.</returns>
        public VRGPair<U1, T1, PMFEnc, double[]> MakePMFPair(RecombinationParameters rp,
            RecombinationIntermediate<U1, T1, U2, T2> ri, string uid = null)
        {
            Rearrangement r = Rearrangement.Assemble(rp, library);
            if (r == null)
            {
                return null;
            }
            int[] uaPositions = project(r, ri);
            if (uaPositions == null)
            {
                return null;
            }
            Polymer<U1, T1> query = findPair(ri.VScores, r.V).Query;
            int[] map0 = new int[uaPositions.Length];
            int[] map1 = new int[uaPositions.Length];
            int last = -1;
            for (int q = 0; q < uaPositions.Length; q++)
            {
                map0[q] = q;
                // A query position whose UA position does not come after the last one used is a
                // gap in the UA, so the map stays ascending.
                if (uaPositions[q] > last)
                {
                    last = uaPositions[q];
                }
                map1[q] = last;
            }
            VRGPair<U1, T1, PMFEnc, double[]> pair = new VRGPair<U1, T1, PMFEnc, double[]>(query, r.ToGeneSegment(), map0, map1);
            pair.Name = uid ?? query.UID;
            return pair;
        }

        /// <summary>
        /// The UA averaged over a distribution of parameter sets, whose scores must be
        /// probabilities (after ExponentiateAndNormalize). The result is in the frame of the top
        /// item's UA, the frame MakePMFPair gives that item; every other UA is laid on it with
        /// its V second-cysteine codon on the top item's, and each position averages the UAs that
        /// reach it.
        /// </summary>
        /// <returns>Null when the distribution is empty or its top item's segments are not in the
        /// library.</returns>
        public Polymer<PMFEnc, double[]> GetUA(ScoreManager2<RecombinationParameters> probabilities)
        {
            if (probabilities.Count == 0)
            {
                return null;
            }
            Rearrangement top = Rearrangement.Assemble(probabilities.TopItem, library);
            if (top == null)
            {
                return null;
            }
            int length = top.PMFs.Length;
            double[][] sum = new double[length][];
            double[] weight = new double[length];
            for (int i = 0; i < length; i++)
            {
                sum[i] = new double[5];
            }
            foreach (ScoredObject<RecombinationParameters> so in probabilities)
            {
                Rearrangement r = Rearrangement.Assemble(so.Item, library);
                if (r == null)
                {
                    continue;
                }
                int shift = 0;
                if (top.V.Cys2CodonStart > -1 && r.V.Cys2CodonStart > -1)
                {
                    shift = top.V.Cys2CodonStart - r.V.Cys2CodonStart;
                }
                for (int p = 0; p < r.PMFs.Length; p++)
                {
                    int t = p + shift;
                    if (t < 0 || t >= length)
                    {
                        continue;
                    }
                    for (int k = 0; k < 5 && k < r.PMFs[p].Length; k++)
                    {
                        sum[t][k] += so.Score * r.PMFs[p][k];
                    }
                    weight[t] += so.Score;
                }
            }
            for (int t = 0; t < length; t++)
            {
                if (weight[t] > 0)
                {
                    for (int k = 0; k < 5; k++)
                    {
                        sum[t][k] /= weight[t];
                    }
                }
                else
                {
                    sum[t] = top.PMFs[t];
                }
            }
            return new Polymer<PMFEnc, double[]>(uaUID, sum, null, -33);
        }

        /// <summary>
        /// The query aligned with the UA of the given parameters, as three letter rows of equal
        /// length: the query (its own UID), the UA ("UID|UA") and a region marker for each UA
        /// letter ("UID|Markers"). Written as FASTA, these are the records of a SimpleMarkedUAs
        /// file. The UA row is the whole UA, starting in the V reading frame; '-' stands where a
        /// row has no letter, and the marker row has '-' wherever the UA has none.
        /// </summary>
        /// <remarks>
        /// Markers: '1', 'A', '2', 'B', '3' for FR1, CDR1, FR2, CDR2 and FR3 of the V; 'V' for the
        /// V from its CDR3 start on; 'N' for N regions; 'D' for the D; 'J' for the J before its
        /// FR4 start and '4' from there on.
        /// </remarks>
        /// <returns>Null when the intermediate has no alignment for one of the parameters'
        /// segments, or a segment is not in the library.</returns>
        public static PolymerAlignment<LetterEnc, char> MakeMarkedUAAlignment(RecombinationParameters rp,
            RecombinationIntermediate<U1, T1, U2, T2> ri, GeneSegmentLibrary<U2, T2> library)
        {
            Rearrangement r = Rearrangement.Assemble(rp, library);
            if (r == null)
            {
                return null;
            }
            int[] uaPositions = project(r, ri);
            if (uaPositions == null)
            {
                return null;
            }
            Polymer<U1, T1> query = findPair(ri.VScores, r.V).Query;
            int uaLength = r.PMFs.Length;

            // Columns in order: every query position and every UA position once, a query position
            // sharing a column with the UA position placed there.
            List<int> queryColumns = new List<int>();
            List<int> uaColumns = new List<int>();
            int u = 0;
            for (int q = 0; q < uaPositions.Length; q++)
            {
                if (uaPositions[q] >= u)
                {
                    while (u < uaPositions[q])
                    {
                        queryColumns.Add(-1);
                        uaColumns.Add(u++);
                    }
                    queryColumns.Add(q);
                    uaColumns.Add(u++);
                }
                else
                {
                    queryColumns.Add(q);
                    uaColumns.Add(-1);
                }
            }
            while (u < uaLength)
            {
                queryColumns.Add(-1);
                uaColumns.Add(u++);
            }

            int n = queryColumns.Count;
            char[] markers = new char[n];
            for (int c = 0; c < n; c++)
            {
                markers[c] = uaColumns[c] < 0 ? '-' : r.Markers[uaColumns[c]];
            }
            PolymerAlignment<LetterEnc, char> alignment = new PolymerAlignment<LetterEnc, char>();
            alignment.AddAlignedMember(new Polymer<LetterEnc, char>(query.UID, enc1.ToChars(query.Seq)), nativeMap(queryColumns));
            alignment.AddAlignedMember(new Polymer<LetterEnc, char>(query.UID + "|UA", r.Letters), nativeMap(uaColumns));
            alignment.AddAlignedMember(new Polymer<LetterEnc, char>(query.UID + "|Markers", markers), PolymerAlignment.MakeIdentityMap(n));
            return alignment;
        }

        /// <summary>
        /// Makes count rearrangements and records the parameters of each in Parameters under the
        /// UID of its polymer. A gene named "RANDOM" in the template is drawn with its cut(s) from
        /// the model's joint table; any other name fixes the gene, and its cut(s) are drawn from
        /// the model given that gene. Only genes that are both in the model and in the library
        /// are drawn. There is a D only when the template names one ("RANDOM" or a gene) and the
        /// model and library have D segments. The N regions come from vdGenerator (V-D, or V-J
        /// without a D) and djGenerator (D-J).
        /// </summary>
        public PolymerCollection<U2, T2> MakeVDJs(int count, RecombinationParameters template,
            IRandomSequenceGenerator vdGenerator, IRandomSequenceGenerator djGenerator)
        {
            List<Tuple<GeneSegment<U2, T2>, int, int, double>> vChoices = new List<Tuple<GeneSegment<U2, T2>, int, int, double>>();
            foreach (KeyValuePair<string, Dictionary<int, double>> gene in recombinationModel.VRVPMF)
            {
                GeneSegment<U2, T2> segment = chosenSegment(SegmentType.V, gene.Key, template.VGeneName);
                if (segment == null) continue;
                foreach (KeyValuePair<int, double> cut in gene.Value)
                {
                    vChoices.Add(new Tuple<GeneSegment<U2, T2>, int, int, double>(segment, cut.Key, 0, cut.Value));
                }
            }
            List<Tuple<GeneSegment<U2, T2>, int, int, double>> jChoices = new List<Tuple<GeneSegment<U2, T2>, int, int, double>>();
            foreach (KeyValuePair<string, Dictionary<int, double>> gene in recombinationModel.JRJPMF)
            {
                GeneSegment<U2, T2> segment = chosenSegment(SegmentType.J, gene.Key, template.JGeneName);
                if (segment == null) continue;
                foreach (KeyValuePair<int, double> cut in gene.Value)
                {
                    jChoices.Add(new Tuple<GeneSegment<U2, T2>, int, int, double>(segment, cut.Key, 0, cut.Value));
                }
            }
            List<Tuple<GeneSegment<U2, T2>, int, int, double>> dChoices = new List<Tuple<GeneSegment<U2, T2>, int, int, double>>();
            bool hasD = template.DGeneName != "No D" && recombinationModel.DRDPMF != null
                && library.GeneSegmentVolumes.ContainsKey(SegmentType.D);
            if (hasD)
            {
                foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> gene in recombinationModel.DRDPMF)
                {
                    GeneSegment<U2, T2> segment = chosenSegment(SegmentType.D, gene.Key, template.DGeneName);
                    if (segment == null) continue;
                    foreach (KeyValuePair<int, Dictionary<int, double>> cut1 in gene.Value)
                    {
                        foreach (KeyValuePair<int, double> cut2 in cut1.Value)
                        {
                            dChoices.Add(new Tuple<GeneSegment<U2, T2>, int, int, double>(segment, cut1.Key, cut2.Key, cut2.Value));
                        }
                    }
                }
            }
            PolymerCollection<U2, T2> rearrangements = new PolymerCollection<U2, T2>();
            for (int i = 0; i < count; i++)
            {
                RecombinationParameters rp = new RecombinationParameters();
                Tuple<GeneSegment<U2, T2>, int, int, double> v = draw(vChoices);
                rp.VGeneName = v.Item1.Name;
                rp.VGeneUID = v.Item1.UID;
                rp.RV = v.Item2;
                Tuple<GeneSegment<U2, T2>, int, int, double> j = draw(jChoices);
                rp.JGeneName = j.Item1.Name;
                rp.JGeneUID = j.Item1.UID;
                rp.RJ = j.Item2;
                rp.DGeneUID = "";
                if (hasD)
                {
                    Tuple<GeneSegment<U2, T2>, int, int, double> d = draw(dChoices);
                    rp.DGeneName = d.Item1.Name;
                    rp.DGeneUID = d.Item1.UID;
                    rp.RD1 = d.Item2;
                    rp.RD2 = d.Item3;
                }
                rp.SVDN = vdGenerator.Next();
                rp.SDJN = hasD ? djGenerator.Next() : "";
                rp.nVDN = rp.SVDN.Length;
                rp.nDJN = rp.SDJN.Length;
                rp.VDN = pmfEnc.FromString(rp.SVDN);
                rp.DJN = pmfEnc.FromString(rp.SDJN);

                Rearrangement r = Rearrangement.Assemble(rp, library);
                List<T2> seq = new List<T2>();
                appendRange(seq, r.V.Seq, 0, r.VEnd);
                seq.AddRange(enc2.FromString(rp.SVDN));
                if (r.D != null)
                {
                    appendRange(seq, r.D.Seq, r.DStart, r.DEnd);
                }
                seq.AddRange(enc2.FromString(rp.SDJN));
                appendRange(seq, r.J.Seq, r.JStart, r.J.Seq.Length - 1);

                synthesized++;
                string uid = "VDJ" + synthesized;
                rearrangements.AddMember(new Polymer<U2, T2>(uid, seq.ToArray()));
                parameters.Add(uid, rp);
            }
            return rearrangements;
        }

        /// <summary>
        /// The library segment of the given type and name when the template accepts it: a
        /// template name of "RANDOM" accepts every gene, any other accepts only itself.
        /// </summary>
        private GeneSegment<U2, T2> chosenSegment(SegmentType type, string name, string templateName)
        {
            if (templateName != "RANDOM" && templateName != name)
            {
                return null;
            }
            return findSegment(library, type, null, name);
        }

        private Tuple<GeneSegment<U2, T2>, int, int, double> draw(List<Tuple<GeneSegment<U2, T2>, int, int, double>> choices)
        {
            double total = 0;
            foreach (Tuple<GeneSegment<U2, T2>, int, int, double> choice in choices)
            {
                total += choice.Item4;
            }
            double x = random.NextDouble() * total;
            foreach (Tuple<GeneSegment<U2, T2>, int, int, double> choice in choices)
            {
                x -= choice.Item4;
                if (x < 0)
                {
                    return choice;
                }
            }
            return choices[choices.Count - 1];
        }

        private static void appendRange(List<T2> seq, T2[] source, int first, int last)
        {
            for (int i = first; i <= last; i++)
            {
                seq.Add(source[i]);
            }
        }

        /// <summary>
        /// A segment looked up by UID, or by name when the UID is absent from the volume. Null when
        /// the library has no such volume or segment.
        /// </summary>
        private static GeneSegment<U2, T2> findSegment(GeneSegmentLibrary<U2, T2> library, SegmentType type, string uid, string name)
        {
            if (!library.GeneSegmentVolumes.ContainsKey(type))
            {
                return null;
            }
            Dictionary<string, GeneSegment<U2, T2>> segments = library.GeneSegmentVolumes[type].GeneSegments;
            if (uid != null && segments.ContainsKey(uid))
            {
                return segments[uid];
            }
            foreach (GeneSegment<U2, T2> segment in segments.Values)
            {
                if (segment.Name == name)
                {
                    return segment;
                }
            }
            return null;
        }

        /// <summary>
        /// The first alignment in the scores whose gene segment is the given one.
        /// </summary>
        private static VRGPair<U1, T1, U2, T2> findPair(ScoreManager2<VRGPair<U1, T1, U2, T2>> scores, GeneSegment<U2, T2> segment)
        {
            if (scores == null)
            {
                return null;
            }
            foreach (ScoredObject<VRGPair<U1, T1, U2, T2>> so in scores)
            {
                if (so.Item.GeneSegment == segment)
                {
                    return so.Item;
                }
            }
            return null;
        }

        /// <summary>
        /// For each position of the query, the UA position placed there, or -1. V, D and J
        /// positions are placed through their alignments (D and J alignments hold subqueries that
        /// start QueryOffset into the query); the VDN follows the last V position placed and the
        /// DJN the last D position. A query position keeps the first UA position placed on it.
        /// Null when an alignment for one of the segments is missing.
        /// </summary>
        private static int[] project(Rearrangement r, RecombinationIntermediate<U1, T1, U2, T2> ri)
        {
            VRGPair<U1, T1, U2, T2> vPair = findPair(ri.VScores, r.V);
            VRGPair<U1, T1, U2, T2> dPair = r.D == null ? null : findPair(ri.DScores, r.D);
            VRGPair<U1, T1, U2, T2> jPair = r.J == null ? null : findPair(ri.JScores, r.J);
            if (vPair == null || (r.D != null && dPair == null) || (r.J != null && jPair == null))
            {
                return null;
            }
            int[] uaPositions = new int[vPair.Query.Seq.Length];
            for (int q = 0; q < uaPositions.Length; q++)
            {
                uaPositions[q] = -1;
            }
            int vEndInQuery = place(uaPositions, vPair, 0, 0, r.VEnd, 0);
            placeN(uaPositions, vEndInQuery, r.VDNStart, r.DStartInUA - r.VDNStart);
            int dEndInQuery = -1;
            if (dPair != null)
            {
                dEndInQuery = place(uaPositions, dPair, dPair.QueryOffset, r.DStart, r.DEnd, r.DStartInUA - r.DStart);
                placeN(uaPositions, dEndInQuery, r.DJNStart, r.JStartInUA - r.DJNStart);
            }
            if (jPair != null)
            {
                place(uaPositions, jPair, jPair.QueryOffset, r.JStart, r.J.Seq.Length - 1, r.JStartInUA - r.JStart);
            }
            return uaPositions;
        }

        /// <summary>
        /// Places the segment positions first..last that the pair aligns with query letters at
        /// UA position (segment position + shift). Returns the last query position placed, or -1.
        /// </summary>
        private static int place(int[] uaPositions, VRGPair<U1, T1, U2, T2> pair, int queryOffset, int first, int last, int shift)
        {
            int lastInQuery = -1;
            for (int c = 0; c < pair.Length; c++)
            {
                if (pair.IsGap(0, c) != GapType.None || pair.IsGap(1, c) != GapType.None)
                {
                    continue;
                }
                int g = pair.Map[1][c];
                int q = pair.Map[0][c] + queryOffset;
                if (g < first || g > last || q < 0 || q >= uaPositions.Length)
                {
                    continue;
                }
                if (uaPositions[q] == -1)
                {
                    uaPositions[q] = g + shift;
                }
                lastInQuery = Math.Max(lastInQuery, q);
            }
            return lastInQuery;
        }

        private static void placeN(int[] uaPositions, int afterInQuery, int uaStart, int count)
        {
            if (afterInQuery < 0)
            {
                return;
            }
            for (int k = 0; k < count; k++)
            {
                int q = afterInQuery + 1 + k;
                if (q < uaPositions.Length && uaPositions[q] == -1)
                {
                    uaPositions[q] = uaStart + k;
                }
            }
        }

        /// <summary>
        /// Native alignment map from the sequence position in each column (-1 where the sequence
        /// has no letter): a gap column repeats the previous position, and leading gaps are -1.
        /// </summary>
        private static int[] nativeMap(List<int> columns)
        {
            int[] map = new int[columns.Count];
            int last = -1;
            for (int c = 0; c < map.Length; c++)
            {
                if (columns[c] >= 0)
                {
                    last = columns[c];
                }
                map[c] = last;
            }
            return map;
        }

        /// <summary>
        /// The UA of one parameter set: its segments, the kept range of each, where each part
        /// starts in the UA, and the UA's PMFs, letters and region markers.
        /// </summary>
        private class Rearrangement
        {
            public GeneSegment<U2, T2> V;
            public GeneSegment<U2, T2> D;
            public GeneSegment<U2, T2> J;
            public int VEnd;
            public int DStart;
            public int DEnd;
            public int JStart;
            public int VDNStart;
            public int DStartInUA;
            public int DJNStart;
            public int JStartInUA;
            public double[][] PMFs;
            public char[] Letters;
            public char[] Markers;

            /// <summary>
            /// Null when the V, a named D or a named J is not in the library. Cuts that reach past
            /// the end of a segment keep nothing of it.
            /// </summary>
            public static Rearrangement Assemble(RecombinationParameters rp, GeneSegmentLibrary<U2, T2> library)
            {
                Rearrangement r = new Rearrangement();
                r.V = findSegment(library, SegmentType.V, rp.VGeneUID, rp.VGeneName);
                if (r.V == null)
                {
                    return null;
                }
                if (rp.DGeneName != "No D")
                {
                    r.D = findSegment(library, SegmentType.D, rp.DGeneUID, rp.DGeneName);
                    if (r.D == null) return null;
                }
                if (rp.JGeneName != "No J")
                {
                    r.J = findSegment(library, SegmentType.J, rp.JGeneUID, rp.JGeneName);
                    if (r.J == null) return null;
                }

                List<double[]> pmfs = new List<double[]>();
                List<char> letters = new List<char>();
                List<char> markers = new List<char>();
                r.VEnd = Math.Min(r.V.Last - rp.RV, r.V.Length - 1);
                for (int g = 0; g <= r.VEnd; g++)
                {
                    pmfs.Add(enc2.ToPMF(r.V.Seq[g]));
                    letters.Add(enc2.ToChar(r.V.Seq[g]));
                    markers.Add(vMarker(r.V, g));
                }
                r.VDNStart = pmfs.Count;
                addN(rp.VDN, rp.nVDN, pmfs, letters, markers);
                r.DStartInUA = pmfs.Count;
                if (r.D != null)
                {
                    r.DStart = Math.Max(r.D.First + rp.RD1, 0);
                    r.DEnd = Math.Min(r.D.Last - rp.RD2, r.D.Length - 1);
                    for (int g = r.DStart; g <= r.DEnd; g++)
                    {
                        pmfs.Add(enc2.ToPMF(r.D.Seq[g]));
                        letters.Add(enc2.ToChar(r.D.Seq[g]));
                        markers.Add('D');
                    }
                }
                r.DJNStart = pmfs.Count;
                addN(rp.DJN, rp.nDJN, pmfs, letters, markers);
                r.JStartInUA = pmfs.Count;
                if (r.J != null)
                {
                    r.JStart = Math.Max(r.J.First + rp.RJ, 0);
                    for (int g = r.JStart; g < r.J.Length; g++)
                    {
                        pmfs.Add(enc2.ToPMF(r.J.Seq[g]));
                        letters.Add(enc2.ToChar(r.J.Seq[g]));
                        markers.Add(g < r.J.FR4Start ? 'J' : '4');
                    }
                }
                r.PMFs = pmfs.ToArray();
                r.Letters = letters.ToArray();
                r.Markers = markers.ToArray();
                return r;
            }

            /// <summary>
            /// Adds an N region as long as the longer of its rows and its count; a missing or null
            /// row is a uniform base. Rows are copied.
            /// </summary>
            private static void addN(double[][] rows, int count, List<double[]> pmfs, List<char> letters, List<char> markers)
            {
                int n = Math.Max(count, rows == null ? 0 : rows.Length);
                for (int k = 0; k < n; k++)
                {
                    double[] row;
                    if (rows != null && k < rows.Length && rows[k] != null)
                    {
                        row = (double[])rows[k].Clone();
                    }
                    else
                    {
                        row = new double[] { 0.25, 0.25, 0.25, 0.25, 0.0 };
                    }
                    pmfs.Add(row);
                    letters.Add(pmfEnc.ToChar(row));
                    markers.Add('N');
                }
            }

            private static char vMarker(GeneSegment<U2, T2> v, int g)
            {
                if (g < v.CDR1Start) return '1';
                if (g < v.FR2Start) return 'A';
                if (g < v.CDR2Start) return '2';
                if (g < v.FR3Start) return 'B';
                if (g < v.CDR3Start) return '3';
                return 'V';
            }

            /// <summary>
            /// The UA as a gene segment named "UCA", with the V and J landmarks at their UA
            /// positions (-1 where the UA lacks them).
            /// </summary>
            public GeneSegment<PMFEnc, double[]> ToGeneSegment()
            {
                GeneSegment<PMFEnc, double[]> ua = new GeneSegment<PMFEnc, double[]>(new Polymer<PMFEnc, double[]>(uaUID, PMFs, null, -33));
                ua.First = 0;
                ua.Last = PMFs.Length - 1;
                ua.Cys1CodonStart = inV(V.Cys1CodonStart);
                ua.Cys2CodonStart = inV(V.Cys2CodonStart);
                ua.CDR1Start = inV(V.CDR1Start);
                ua.FR2Start = inV(V.FR2Start);
                ua.CDR2Start = inV(V.CDR2Start);
                ua.FR3Start = inV(V.FR3Start);
                ua.CDR3Start = inV(V.CDR3Start);
                ua.FR4Start = (J != null && J.FR4Start >= JStart) ? J.FR4Start - JStart + JStartInUA : -1;
                return ua;
            }

            private int inV(int g)
            {
                return (g >= 0 && g <= VEnd) ? g : -1;
            }
        }
    }
}
