/*
 * Holds one V(D)J recombination assignment (gene names and UIDs, trim counts RV/RD1/RD2/RJ,
 * N-region data and an MDL value) and moves it between text tables and objects. Two tab-table
 * readers share the same per-row parsing: one keys records by a UID column, the other pairs each
 * record with a probability in a ScoreManager2. A third path parses positional string arrays,
 * written in the layout Write and WriteHeader produce. The static helpers take trim and N-region
 * counts against gene-segment data to get an encoded length, a map length, a CDR3 length, and an
 * MDL over a scored set of assignments.
 */
using System;
using System.Collections.Generic;
using CalriVan;
using TBKMath;

namespace ARALib {
    public class RecombinationParameters : IEquatable<RecombinationParameters> {
        public string VGeneName;
        public string JGeneName;
        public string DGeneName;
        public string VGeneUID;
        public string JGeneUID;
        public string DGeneUID;
        /// <summary>
        /// Trim counts. The table readers store Int32.MinValue when a cell does not parse. RD1 and
        /// RD2 stay 0 when the table has no DGene column.
        /// </summary>
        public int RV;
        public int RD1;
        public int RD2;
        public int RJ;
        public double[] VDNScores;
        public double[] DJNScores;
        public double[][] VDN;
        public double[][] DJN;
        public string SVDN;
        public string SDJN;
        /// <summary>
        /// N-region lengths. The table readers set -1 for an unparseable cell and leave 0 when the
        /// column is absent.
        /// </summary>
        public int nVDN;
        public int nDJN;
        public int VStartInQuery;
        /// <summary>
        /// The table readers store NaN when the MDL cell does not parse.
        /// </summary>
        public double MDL;

        private static PMFEnc mpmfe = new PMFEnc();

        /// <summary>
        /// The "No D" name is the marker EncodedLength checks to take the V-J-only branch. The UIDs
        /// are left null.
        /// </summary>
        public RecombinationParameters() {
            VGeneName = "No V";
            DGeneName = "No D";
            JGeneName = "No J";
            VDNScores = new double[0];
            DJNScores = new double[0];
        }

        /// <summary>
        /// Copies field by field. The arrays are assigned by reference, so the copy and the source
        /// share the same VDN, DJN and score arrays.
        /// </summary>
        public RecombinationParameters(RecombinationParameters rp) {
            VGeneName = rp.VGeneName;
            JGeneName = rp.JGeneName;
            DGeneName = rp.DGeneName;
            VGeneUID = rp.VGeneUID;
            JGeneUID = rp.JGeneUID;
            DGeneUID = rp.DGeneUID;
            RV = rp.RV;
            RD1 = rp.RD1;
            RD2 = rp.RD2;
            RJ = rp.RJ;
            VDN = rp.VDN;
            DJN = rp.DJN;
            nVDN = rp.nVDN;
            nDJN = rp.nDJN;
            VStartInQuery = rp.VStartInQuery;
            VDNScores = rp.VDNScores;
            DJNScores = rp.DJNScores;
            MDL = rp.MDL;
        }

        /// <summary>
        /// XORs the names, UIDs, trims and the VDN/DJN references, which are the same fields Equals
        /// compares. The arrays hash by reference, matching Equals' reference comparison of them.
        /// </summary>
        public override int GetHashCode() {
            return (VGeneUID.GetHashCode() ^ JGeneUID.GetHashCode() ^ DGeneUID.GetHashCode()
            ^ VGeneName.GetHashCode() ^ JGeneName.GetHashCode() ^ DGeneName.GetHashCode()
            ^ RV.GetHashCode() ^ RD1.GetHashCode() ^ RD2.GetHashCode() ^ RJ.GetHashCode()
            ^ VDN.GetHashCode() ^ DJN.GetHashCode());
        }

        public override bool Equals(object obj) {
            if (obj == null) { return false; }
            return Equals((RecombinationParameters)obj);
        }

        /// <summary>
        /// Scores, N-region counts, VStartInQuery and MDL are not compared. VDN and DJN are
        /// compared with ==, so two records parsed separately with identical N-region contents are
        /// not equal.
        /// </summary>
        public bool Equals(RecombinationParameters rp) {
            return (rp.VGeneName == VGeneName && rp.JGeneName == JGeneName && rp.DGeneName == DGeneName
                && rp.VGeneUID == VGeneUID && rp.JGeneUID == JGeneUID && rp.DGeneUID == DGeneUID
                && rp.RV == RV && rp.RD1 == RD1 && rp.RD2 == RD2 && rp.RJ == RJ
                && rp.VDN == VDN && rp.DJN == DJN);
        }

        /// <summary>
        /// Builds one record per table row, keyed by the row's UID cell. Dictionary.Add throws on a
        /// repeated UID, so every UID must be unique.
        /// </summary>
        public static Dictionary<string,RecombinationParameters> FromString(string recombParamString) {
            Dictionary<string, RecombinationParameters> res = new Dictionary<string, RecombinationParameters>();
            PMFEnc mpmfe = new PMFEnc();
            StringTable table = StringTable.FromString(recombParamString, '\t');
            // The non-short-circuit | and & still test every column; all five listed columns must
            // be present.
            if (!table.ContainsColumn("UID") | !table.ContainsColumn("VGene") | !table.ContainsColumn("JGene") | 
                !table.ContainsColumn("RV") | !table.ContainsColumn("RJ")) {
                throw new Exception("Some required columns are missing or mislabeled. Mast have 'VGene', 'JGene', 'RV', and 'JV'");
            }
            // A DGene column is accepted only together with both RD1 and RD2. Without DGene, the D
            // trims are never read.
            if (table.ContainsColumn("DGene") & !(table.ContainsColumn("RD1") & table.ContainsColumn("RD2"))) {
                throw new Exception("Some required columns are missing or mislabeled. If the table contains 'DGene' it must also contain 'RD1' and 'RD'");
            }
            bool HasD = table.ContainsColumn("DGene");
            for (int i = 0; i < table.NRows; i++) {
                RecombinationParameters RP = new RecombinationParameters();
                RP.VGeneName = table["VGene", i];
                RP.JGeneName = table["JGene", i];
                if (HasD) {
                    RP.DGeneName = table["DGene", i];
                } else {
                    RP.DGeneName = "No D";
                }
                int parsedInt;
                // A bad number does not abort the row. For example, RV "abc" gives RV =
                // Int32.MinValue.
                if (Int32.TryParse(table["RV", i], out parsedInt)) {
                    RP.RV = parsedInt;
                } else {
                    RP.RV = Int32.MinValue;
                }
                if (Int32.TryParse(table["RJ", i], out parsedInt)) {
                    RP.RJ = parsedInt;
                } else {
                    RP.RJ = Int32.MinValue;
                }
                if (HasD) {
                    if (Int32.TryParse(table["RD1", i], out parsedInt)) {
                        RP.RD1 = parsedInt;
                    } else {
                        RP.RD1 = Int32.MinValue;
                    }
                    if (Int32.TryParse(table["RD2", i], out parsedInt)) {
                        RP.RD2 = parsedInt;
                    } else {
                        RP.RD2 = Int32.MinValue;
                    }
                }
                // VDN and DJN cells are decoded by PMFEnc into jagged arrays. An absent column
                // gives an empty array rather than null.
                if (table.ContainsColumn("VDN")) {
                    RP.VDN = mpmfe.FromString(table["VDN", i]);
                } else {
                    RP.VDN = new double[0][];
                }
                if (table.ContainsColumn("DJN")) {
                    RP.DJN = mpmfe.FromString(table["DJN", i]);
                } else {
                    RP.DJN = new double[0][];
                }
                if (table.ContainsColumn("nVDN")) {
                    // TryParse writes directly into the field and sets it to 0 on failure, so the
                    // following line is what makes a failed parse read as -1.
                    if (!Int32.TryParse(table["nVDN", i], out RP.nVDN)) {
                        RP.nVDN = -1;
                    }
                }
                if (table.ContainsColumn("nDJN")) {
                    if (!Int32.TryParse(table["nDJN", i], out RP.nDJN)) {
                        RP.nDJN = -1;
                    }
                }
                // The UID columns are optional. When absent, the UIDs stay null, and the
                // library-based length methods look segments up by these UIDs.
                if (table.ContainsColumn("VGeneUID")) { RP.VGeneUID = table["VGeneUID", i]; }
                if (table.ContainsColumn("JGeneUID")) { RP.JGeneUID = table["JGeneUID", i]; }
                if (table.ContainsColumn("DGeneUID")) { RP.DGeneUID = table["DGeneUID", i]; }
                if (table.ContainsColumn("MDL"))
                {
                    if (!Double.TryParse(table["MDL", i], out RP.MDL))
                    {
                        RP.MDL = Double.NaN;
                    }
                }
                res.Add(table["UID", i], RP);
            }
            return res;
        }

        /// <summary>
        /// Same per-row parsing as the UID-keyed reader, but with no UID column required. Each
        /// record is added to the ScoreManager2 with a probability as its score.
        /// </summary>
        public static ScoreManager2<RecombinationParameters> FromStringTable(StringTable table) {
            ScoreManager2<RecombinationParameters> result = new ScoreManager2<RecombinationParameters>(true);
            // A probability column must exist under either an empty name or "prob". The empty name
            // is what WriteHeader's leading tab produces.
            if (!table.ContainsColumn("") & !table.ContainsColumn("prob")) {
                throw new Exception("Some required columns are missing or mislabeled. Mast have 'prob'.");
            }
            if (!table.ContainsColumn("VGene") | !table.ContainsColumn("JGene") |
                !table.ContainsColumn("RV") | !table.ContainsColumn("RJ")) {
                throw new Exception("Some required columns are missing or mislabeled. Mast have 'VGene', 'JGene', 'RV', and 'JV'");
            }
            if (table.ContainsColumn("DGene") & !(table.ContainsColumn("RD1") & table.ContainsColumn("RD2"))) {
                throw new Exception("Some required columns are missing or mislabeled. If the table contains 'DGene' it must also contain 'RD1' and 'RD'");
            }
            bool HasD = table.ContainsColumn("DGene");
            PMFEnc mpmfe = new PMFEnc();
            for (int i = 0; i < table.NRows; i++) {
                RecombinationParameters RP = new RecombinationParameters();
                RP.VGeneName = table["VGene", i];
                RP.JGeneName = table["JGene", i];
                if (HasD) {
                    RP.DGeneName = table["DGene", i];
                } else {
                    RP.DGeneName = "No D";
                }
                int parsedInt;
                if (Int32.TryParse(table["RV", i], out parsedInt)) {
                    RP.RV = parsedInt;
                } else {
                    RP.RV = Int32.MinValue;
                }
                if (Int32.TryParse(table["RJ", i], out parsedInt)) {
                    RP.RJ = parsedInt;
                } else {
                    RP.RJ = Int32.MinValue;
                }
                if (HasD) {
                    if (Int32.TryParse(table["RD1", i], out parsedInt)) {
                        RP.RD1 = parsedInt;
                    } else {
                        RP.RD1 = Int32.MinValue;
                    }
                    if (Int32.TryParse(table["RD2", i], out parsedInt)) {
                        RP.RD2 = parsedInt;
                    } else {
                        RP.RD2 = Int32.MinValue;
                    }
                }
                if (table.ContainsColumn("VDN")) {
                    RP.VDN = mpmfe.FromString(table["VDN", i]);
                } else {
                    RP.VDN = new double[0][];
                }
                if (table.ContainsColumn("DJN")) {
                    RP.DJN = mpmfe.FromString(table["DJN", i]);
                } else {
                    RP.DJN = new double[0][];
                }
                if (table.ContainsColumn("nVDN")) {
                    if (!Int32.TryParse(table["nVDN", i], out RP.nVDN)) {
                        RP.nVDN = -1;
                    }
                }
                if (table.ContainsColumn("nDJN")) {
                    if (!Int32.TryParse(table["nDJN", i], out RP.nDJN)) {
                        RP.nDJN = -1;
                    }
                }
                if (table.ContainsColumn("VGeneUID")) { RP.VGeneUID = table["VGeneUID", i]; }
                if (table.ContainsColumn("JGeneUID")) { RP.JGeneUID = table["JGeneUID", i]; }
                if (table.ContainsColumn("DGeneUID")) { RP.DGeneUID = table["DGeneUID", i]; }
                if (table.ContainsColumn("MDL")) {
                    if (!Double.TryParse(table["MDL", i], out RP.MDL)) {
                        RP.MDL = Double.NaN;
                    }
                }
                // The empty-named column wins when both exist. A cell that fails to parse leaves
                // prob at 0, because TryParse sets its out value to 0.
                double prob = 0;
                if (table.ContainsColumn("")) {
                    Double.TryParse(table["", i], out prob);
                } else if (table.ContainsColumn("prob")) {
                    Double.TryParse(table["prob", i], out prob);
                }
                result.Add(RP, prob);
            }
            return result;
        }

        /// <summary>
        /// Writes names and trims, in V, D, J order, then the N regions. Scores and UIDs are not
        /// written, so the output does not round-trip through the table readers.
        /// </summary>
        public static string Write(RecombinationParameters rp) {
            // The N regions are written from the SVDN/SDJN strings, not from the VDN/DJN arrays
            // that the table readers fill.
            return rp.VGeneName + "\t" + rp.DGeneName + "\t" + rp.JGeneName + "\t" +
                 rp.RV + "\t" + rp.RD1 + "\t" + rp.RD2 + "\t" + rp.RJ + "\t" + rp.SVDN + "\t" + rp.SDJN;
        }

        /// <summary>
        /// Expects the positional layout score, V, D, J, RV, RD1, RD2, RJ. At least ten entries are
        /// demanded, although only indices 0 to 7 are read. Unlike the table readers, a malformed
        /// number throws a FormatException here instead of becoming Int32.MinValue.
        /// </summary>
        public static ScoredObject<RecombinationParameters> FromString(string[] components) {
            if (components == null || components.Length < 10) {
                throw new ArgumentException();
            }
            RecombinationParameters rp = new RecombinationParameters();
            double score = Double.Parse(components[0]); 
            rp.VGeneName = components[1];
            rp.DGeneName = components[2];
            rp.JGeneName = components[3];
            rp.RV = Int32.Parse(components[4]);
            rp.RD1 = Int32.Parse(components[5]);
            rp.RD2 = Int32.Parse(components[6]);
            rp.RJ = Int32.Parse(components[7]);
            return new ScoredObject<RecombinationParameters> {Score = score, Item = rp};
        }

        /// <summary>
        /// Row 0 is skipped as a header, and every later row goes through the positional parser, so
        /// one bad row throws out of the whole load.
        /// </summary>
        public static ScoreManager2<RecombinationParameters> FromTable(Table table) {
            ScoreManager2<RecombinationParameters> result = new ScoreManager2<RecombinationParameters>(true);
            for (int i = 1; i < table.NRows; i++) {
                result.Add(FromString(table.Row(i)));
            }
            return result;
        }

        public override string ToString() {
            return Write(this);
        }

        public static string WriteHeader() {
            // The leading tab leaves an empty-named first column for the score or probability,
            // matching index 0 in the positional parser.
            return "\t" + "VGene" + "\t" + "DGene" + "\t" + "JGene" + "\t"
                + "RV" + "\t" + "RD1" + "\t" + "RD2" + "\t" + "RJ" + "\t" + "VDN" + "\t" + "DJN";
        }

        /// <summary>
        /// Computes -log(sum_i exp(score_i) * prior_i) with each score shifted by TopScore before
        /// exponentiating, so large negative log-likelihoods do not underflow to zero. The shift is
        /// added back at the end. Example: scores -10 and -12 with priors 0.5 each give sum = 0.5 +
        /// 0.5*e^-2 ≈ 0.5677, and -ln(0.5677) + 10 ≈ 10.566. If every prior is 0, probData is 0,
        /// Math.Log gives -Infinity, and the result is +Infinity.
        /// </summary>
        public static double GetMDL(ScoreManager2<RecombinationParameters> logLikelihoods, 
            RecombinationModel priorPMF) {
            double probData = 0;
            foreach (ScoredObject<RecombinationParameters> sRP in logLikelihoods) {
                probData += (Math.Exp(sRP.Score - logLikelihoods.TopScore) * priorPMF.Probability(sRP.Item));
            }
            return -Math.Log(probData) - logLikelihoods.TopScore;
        }

        /// <summary>
        /// pairs[0], pairs[1] and pairs[2] are paired with RV, RD1/RD2 and RJ respectively. A null
        /// first entry yields 0, while a null second or third entry just drops that segment. The
        /// first entry is counted from position 0 through GeneSegment.Last - RV. The others span
        /// from First plus the left trim to Last minus the right trim, inclusive.
        /// </summary>
        public static int EncodedLength<U1,T1,U2,T2>(RecombinationParameters rp, 
            VRGPair<U1,T1,U2,T2>[] pairs)
            where U1 : MonomerEncoder<T1>, new() 
            where U2 : MonomerEncoder<T2>, new() {
            int length = 0;
            if (pairs[0] == null) { return length; }
            length += pairs[0].GeneSegment.Last - rp.RV + 1;
            length += rp.nVDN;
            if (pairs[1] != null) {
                // Inclusive span after trimming both ends. Example: First 0, Last 19, RD1 2, RD2 3
                // gives 19 - 3 + 1 - 2 = 15.
                length += pairs[1].GeneSegment.Last - rp.RD2 + 1 - (pairs[1].GeneSegment.First + rp.RD1);
            }
            length += rp.nDJN;
            if (pairs[2] != null) {
                length += pairs[2].GeneSegment.Last + 1 - (pairs[2].GeneSegment.First + rp.RJ);
            }
            return length;
        }

        /// <summary>
        /// Same arithmetic as the pair-based EncodedLength, but it reads First and Last from the
        /// pair itself rather than its GeneSegment. It also starts from the value at Map[1][0] of
        /// the first pair instead of 0.
        /// </summary>
        public static int MapLength<U1, T1, U2, T2>(RecombinationParameters rp,
            VRGPair<U1, T1, U2, T2>[] pairs)
            where U1 : MonomerEncoder<T1>, new()
            where U2 : MonomerEncoder<T2>, new() {
            int length = 0;
            if (pairs[0] == null) { return length; }
            length += pairs[0].Map[1][0];
            length += pairs[0].Last - rp.RV + 1;
            length += rp.nVDN;
            if (pairs[1] != null) {
                length += pairs[1].Last - rp.RD2 - (pairs[1].First + rp.RD1) + 1;
            }
            length += rp.nDJN;
            if (pairs[2] != null) {
                length += pairs[2].Last - (pairs[2].First + rp.RJ) + 1;
            }
            return length;
        }

        /// <summary>
        /// The three-segment branch runs only for heavy chains whose D name is not "No D". Every
        /// other case is treated as V plus J. Missing UIDs in the library give -1. Each segment
        /// contributes Length minus its PExtensionLength (counted twice for D, once per end) minus
        /// its trims. Example: V 300-2-3 = 295, nVDN 4, D 20-4-1-2 = 13, nDJN 5, J 50-2-4 = 44, for
        /// 361 in total.
        /// </summary>
        public static int EncodedLength<U,T>(RecombinationParameters rp, 
            GeneSegmentLibrary<U, T> ggl)
            where U : MonomerEncoder<T>, new() {
            if (ggl.Chain == ChainType.Heavy && rp.DGeneName != "No D") {
                if (!ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments.ContainsKey(rp.VGeneUID) || 
                    !ggl.GeneSegmentVolumes[SegmentType.D].GeneSegments.ContainsKey(rp.DGeneUID) ||
                    !ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments.ContainsKey(rp.JGeneUID)) {
                    return -1;
                }
                int vLen = ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments[rp.VGeneUID].Length - ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments[rp.VGeneUID].PExtensionLength - rp.RV;
                int vdnLen = rp.nVDN;
                int dLen = ggl.GeneSegmentVolumes[SegmentType.D].GeneSegments[rp.DGeneUID].Length - 2*ggl.GeneSegmentVolumes[SegmentType.D].GeneSegments[rp.DGeneUID].PExtensionLength - rp.RD1 - rp.RD2;
                // vdnLen is reused as the running total, so it ends up holding all five parts, not
                // just the N regions.
                vdnLen += rp.nDJN;
                int jLen = ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments[rp.JGeneUID].Length - ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments[rp.JGeneUID].PExtensionLength - rp.RJ;
                vdnLen += vLen + dLen + jLen;
                return vdnLen;
            }
            if (!ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments.ContainsKey(rp.VGeneUID) ||
                !ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments.ContainsKey(rp.JGeneUID)) {
                return -1;
            }
            // Without a D segment, both nVDN and nDJN are still added.
            return ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments[rp.VGeneUID].Length - ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments[rp.VGeneUID].PExtensionLength - rp.RV
                + rp.nVDN + rp.nDJN + ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments[rp.JGeneUID].Length - ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments[rp.JGeneUID].PExtensionLength - rp.RJ;
        }

        /// <summary>
        /// Counts from the end of the three-base codon that starts at Cys2CodonStart on V, through
        /// the N regions and any D, up to FR4Start on J. Both ends are reduced by PExtensionLength
        /// and trims. Heavy chains always take the D branch here, regardless of the "No D" name.
        /// Example: V Seq 300, PExt 2, RV 3, Cys2CodonStart 285 gives 300-2-3-288 = 7; adding nVDN
        /// 4, D 13, nDJN 5 and J 30-2-4 = 24 gives 53.
        /// </summary>
        public static int CDR3Length(RecombinationParameters rp, 
            GeneSegmentLibrary<DegNucEnc, byte> ggl) {
            if (ggl.Chain == ChainType.Heavy) {
                if (!ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments.ContainsKey(rp.VGeneUID) ||
                    !ggl.GeneSegmentVolumes[SegmentType.D].GeneSegments.ContainsKey(rp.DGeneUID) ||
                    !ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments.ContainsKey(rp.JGeneUID)) {
                    return -1;
                }
                return 
                    ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments[rp.VGeneUID].Seq.Length - ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments[rp.VGeneUID].PExtensionLength - rp.RV
                    - (ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments[rp.VGeneUID].Cys2CodonStart + 3) + rp.nVDN
                    + ggl.GeneSegmentVolumes[SegmentType.D].GeneSegments[rp.DGeneUID].Seq.Length - 2 * ggl.GeneSegmentVolumes[SegmentType.D].GeneSegments[rp.DGeneUID].PExtensionLength - rp.RD1 - rp.RD2
                     + rp.nDJN + ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments[rp.JGeneUID].FR4Start - ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments[rp.JGeneUID].PExtensionLength - rp.RJ;
            }
            // The non-heavy branch needs only the V and J UIDs and returns -1 when either is
            // absent from the library.
            if (!ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments.ContainsKey(rp.VGeneUID) ||
                !ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments.ContainsKey(rp.JGeneUID)) {
                return -1;
            }
            return 
                ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments[rp.VGeneUID].Seq.Length - ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments[rp.VGeneUID].PExtensionLength - rp.RV
                - (ggl.GeneSegmentVolumes[SegmentType.V].GeneSegments[rp.VGeneUID].Cys2CodonStart + 3) + rp.nVDN + rp.nDJN
                + ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments[rp.JGeneUID].FR4Start - ggl.GeneSegmentVolumes[SegmentType.J].GeneSegments[rp.JGeneUID].PExtensionLength - rp.RJ;
        }
    }
}
