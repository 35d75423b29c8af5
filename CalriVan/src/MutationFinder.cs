/*
 * Compares aligned nucleotide sequences column by column and lists the substitutions, insertions
 * and deletions of one sequence against another, adding codon and amino-acid context to each
 * substitution. The two PolymerPair overloads first flatten the pair into a per-column index map
 * with columnMap and then scan that map. The PolymerAlignment overload instead reads gap types
 * straight from the alignment and compares every sequence with the reference. Each scan ends with
 * Summarize, which recounts the totals by parsing the Detail strings, so any Detail format written
 * here must stay in the form Summarize parses.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CalriVan
{
    public static class MutationFinder
    {
        /// <summary>
        /// Lists the mutations of polymer0 relative to polymer1. Bytes are tested with DegNucEnc's
        /// consistency check and gap code but printed through PureNucEnc. The steps mirror the
        /// DegNucEnc overload below; only the encoder used for chars differs.
        /// </summary>
        public static MutationList GetMutations(PolymerPair<PureNucEnc, byte, PureNucEnc, byte> pair, int readingFrame = 0, int lowerLimit = 0, int upperLimitSetBack = 0)
        {
            MutationList mlist = new MutationList();
            mlist.Mutations = new List<Mutation>();
            int[][] Map = columnMap(pair);

            bool deletion = false;
            bool insertion = false;
            string insertedNuc = string.Empty;

            PureNucEnc en = new PureNucEnc();
            // TotalBases is this upper bound itself, not the number of columns scanned from
            // lowerLimit. For example, length 100 and setback 10 give 90 whatever lowerLimit is.
            int ul = pair.Length - upperLimitSetBack;
            mlist.TotalBases = ul;
            for(int p = lowerLimit; p < ul; p++)
            {
                
                // When both sides hold a residue that is not the gap code, the column is a
                // substitution candidate. Any other column may open an insertion or deletion run.
                if(Map[p][0] > -1 && pair.Polymer0.Seq[Map[p][0]] != DegNucEnc.NSymbols && Map[p][1] > -1 && pair.Polymer1.Seq[Map[p][1]] != DegNucEnc.NSymbols)
                {
                    if (!DegNucEnc.AreConsistent(pair.Polymer0.Seq[Map[p][0]], pair.Polymer1.Seq[Map[p][1]])) 
                    {
                        // codon is polymer0's codon number in the reading frame and b is that
                        // codon's first index. Index 10 with frame 1 gives codon 3 and b 10; index
                        // 0 with frame 1 gives codon -1 and b -2, which fails the bounds test and
                        // yields X.
                        int codon = (int)(Math.Floor((Map[p][0]-readingFrame) / 3.0));
                        int b = (int)(3 * Math.Floor((Map[p][0] - readingFrame) / 3.0) + readingFrame);

                        string n1;
                        string n2;
                        // The same b, taken from polymer0, also selects polymer1's codon. A codon
                        // that runs past either sequence end translates as X.
                        if (b +2 < pair.Polymer0.Seq.Length & b > -1)
                        {
                            string s = new string(en.ToChars(pair.Polymer0.Subsequence(b, b + 2)));
                            n1 = Translator.Translate(s);
                        }
                        else
                        {
                            n1 = "X";
                        }
                        
                        if (b + 2 < pair.Polymer1.Seq.Length & b > -1)
                        {
                            string s = new string(en.ToChars(pair.Polymer1.Subsequence(b, b + 2)));
                            n2 = Translator.Translate(s);
                        }
                        else
                        {
                            n2 = "X";
                        }

                        // Detail holds, tab-separated: polymer1 base, polymer0 base, codon number,
                        // polymer1 amino acid, polymer0 amino acid. Position is polymer1's residue
                        // index.
                        mlist.Mutations.Add(new Mutation() { Type = MutationType.Substitution, Position = Map[p][1], Detail = en.ToChar(pair.Polymer1.Seq[Map[p][1]]) + "\t" + en.ToChar(pair.Polymer0.Seq[Map[p][0]]) + "\t" + codon + "\t" + n2 + "\t" + n1 });
                    }
                }
                else
                {
                    // Polymer0 missing while polymer1 is present opens a deletion; the reverse
                    // opens an insertion that starts with polymer0's base. When both sides lack a
                    // residue, neither flag is set and the column adds nothing.
                    if ((Map[p][0] < 0 || pair.Polymer0.Seq[Map[p][0]] == DegNucEnc.NSymbols) &&
                        Map[p][1] > -1 && pair.Polymer1.Seq[Map[p][1]] != DegNucEnc.NSymbols)
                    {
                        deletion = true;
                    }
                    else if (Map[p][0] > -1 && pair.Polymer0.Seq[Map[p][0]] != DegNucEnc.NSymbols &&
                        (Map[p][1] < 0 || pair.Polymer1.Seq[Map[p][1]] == DegNucEnc.NSymbols))
                    {
                        insertion = true;
                        insertedNuc = en.ToChar(pair.Polymer0.Seq[Map[p][0]]).ToString();
                    }

                    // The run is read ahead from p to its end. That end may lie past ul, because
                    // this loop is bounded by pair.Length. A run that reaches the last column is
                    // never closed and records nothing.
                    for (int i = 1; p + i < pair.Length; i++)
                    {
                        if (deletion)
                        {
                            if (Map[p + i][0] <= -1 || pair.Polymer0.Seq[Map[p + i][0]] == DegNucEnc.NSymbols)
                            {
                                continue;
                            }

                            deletion = false;

                            mlist.Mutations.Add(new Mutation() { Type = MutationType.Deletion, Position = p, Detail = i.ToString() });
                            // Setting p to p + i - 1 makes the outer p++ land on the column that
                            // ended the run, so that column is still tested. For example, polymer0
                            // gaps at columns 5, 6 and 7 with a base at 8 record a Deletion at 5
                            // of length 3, and the scan resumes at 8. Position here is the column
                            // p, not a residue index.
                            p = p + i - 1;

                            break;
                        }
                        if (insertion)
                        {
                            if ((Map[p + i][1] < 0 || pair.Polymer1.Seq[Map[p + i][1]] == DegNucEnc.NSymbols) &&
                                (Map[p + i][0] > -1 && pair.Polymer0.Seq[Map[p + i][0]] != DegNucEnc.NSymbols))
                            {
                                insertedNuc += en.ToChar(pair.Polymer0.Seq[Map[p + i][0]]).ToString();
                                continue;
                            }

                            insertion = false;

                            // Insertion Detail is the run length, a tab, then polymer0's inserted
                            // bases; A and G at columns 3 and 4 give "2\tAG". Summarize reads the
                            // length back from the first field.
                            mlist.Mutations.Add(new Mutation() { Type = MutationType.Insertion, Position = p, Detail = (insertedNuc.Length) + "\t" + insertedNuc });
                            p = p + i - 1;

                            break;
                        }
                    }
                }
            }

            // Totals are filled only after the whole list is built.
            MutationFinder.Summarize(mlist);

            return mlist;
        }

        /// <summary>
        /// Same scan as the PureNucEnc overload, with codes printed through DegNucEnc. Two codes
        /// count as different only when their base sets share nothing, so R against A is no
        /// substitution but R against Y is.
        /// </summary>
        public static MutationList GetMutations(PolymerPair<DegNucEnc, byte, DegNucEnc, byte> pair, int readingFrame = 0, int lowerLimit = 0, int upperLimitSetBack = 0)
        {
            MutationList mlist = new MutationList();
            mlist.Mutations = new List<Mutation>();
            int[][] Map = columnMap(pair);

            bool deletion = false;
            bool insertion = false;
            string insertedNuc = string.Empty;

            int ul = pair.Length - upperLimitSetBack;
            mlist.TotalBases = ul;

            DegNucEnc en = new DegNucEnc();
            for (int p = lowerLimit; p < ul; p++)
            {

                // Map[p][k] is polymer k's residue index at column p, or -1 where columnMap found
                // any gap there.
                if (Map[p][0] > -1 && pair.Polymer0.Seq[Map[p][0]] != DegNucEnc.NSymbols && Map[p][1] > -1 && pair.Polymer1.Seq[Map[p][1]] != DegNucEnc.NSymbols)
                {
                    if (!DegNucEnc.AreConsistent(pair.Polymer0.Seq[Map[p][0]], pair.Polymer1.Seq[Map[p][1]]))
                    {
                        int codon = (int)(Math.Floor((Map[p][0] - readingFrame) / 3.0));
                        int b = (int)(3 * Math.Floor((Map[p][0] - readingFrame) / 3.0) + readingFrame);

                        string n1;
                        string n2;
                        if (b + 2 < pair.Polymer0.Seq.Length & b > -1)
                        {
                            string s = new string(en.ToChars(pair.Polymer0.Subsequence(b, b + 2)));
                            n1 = Translator.Translate(s);
                        }
                        else
                        {
                            n1 = "X";
                        }

                        if (b + 2 < pair.Polymer1.Seq.Length & b > -1)
                        {
                            string s = new string(en.ToChars(pair.Polymer1.Subsequence(b, b + 2)));
                            n2 = Translator.Translate(s);
                        }
                        else
                        {
                            n2 = "X";
                        }

                        mlist.Mutations.Add(new Mutation() { Type = MutationType.Substitution, Position = Map[p][1], Detail = en.ToChar(pair.Polymer1.Seq[Map[p][1]]) + "\t" + en.ToChar(pair.Polymer0.Seq[Map[p][0]]) + "\t" + codon + "\t" + n2 + "\t" + n1 });
                    }
                }
                else
                {
                    if ((Map[p][0] < 0 || pair.Polymer0.Seq[Map[p][0]] == DegNucEnc.NSymbols) &&
                        Map[p][1] > -1 && pair.Polymer1.Seq[Map[p][1]] != DegNucEnc.NSymbols)
                    {
                        deletion = true;
                    }
                    else if (Map[p][0] > -1 && pair.Polymer0.Seq[Map[p][0]] != DegNucEnc.NSymbols &&
                        (Map[p][1] < 0 || pair.Polymer1.Seq[Map[p][1]] == DegNucEnc.NSymbols))
                    {
                        insertion = true;
                        insertedNuc = en.ToChar(pair.Polymer0.Seq[Map[p][0]]).ToString();
                    }

                    // At most one flag is set on entry, so at most one run is closed per column;
                    // the deletion test comes first.
                    for (int i = 1; p + i < pair.Length; i++)
                    {
                        if (deletion)
                        {
                            if (Map[p + i][0] <= -1 || pair.Polymer0.Seq[Map[p + i][0]] == DegNucEnc.NSymbols)
                            {
                                continue;
                            }

                            deletion = false;

                            // The length counts every column up to the next polymer0 residue,
                            // including any where polymer1 also lacks one.
                            mlist.Mutations.Add(new Mutation() { Type = MutationType.Deletion, Position = p, Detail = i.ToString() });
                            p = p + i - 1;

                            break;
                        }
                        if (insertion)
                        {
                            // An insertion run also ends where polymer0 loses its residue, not
                            // only where polymer1 regains one.
                            if ((Map[p + i][1] < 0 || pair.Polymer1.Seq[Map[p + i][1]] == DegNucEnc.NSymbols) &&
                                (Map[p + i][0] > -1 && pair.Polymer0.Seq[Map[p + i][0]] != DegNucEnc.NSymbols))
                            {
                                insertedNuc += en.ToChar(pair.Polymer0.Seq[Map[p + i][0]]).ToString();
                                continue;
                            }

                            insertion = false;

                            mlist.Mutations.Add(new Mutation() { Type = MutationType.Insertion, Position = p, Detail = (insertedNuc.Length) + "\t" + insertedNuc });
                            p = p + i - 1;

                            break;
                        }
                    }
                }
            }

            MutationFinder.Summarize(mlist);

            return mlist;
        }

        /// <summary>
        /// Shared encoder instances used by AreConsistent and by the alignment overload.
        /// </summary>
        private static DegNucEnc dne = new DegNucEnc();

        private static PMFEnc pmfe = new PMFEnc();

        /// <summary>
        /// A degenerate byte is consistent with a pmf when the dot product of its own pmf with d
        /// exceeds 0.5. A against pure A gives 1; R against pure A gives only 0.5, which counts as
        /// a mismatch. b must be at most 16 and d must have PMFEnc's length, or the calls throw.
        /// </summary>
        private static bool AreConsistent(byte b, double[] d)
        {
            return PMFEnc.IDFlux(dne.ToPMF(b), d) > 0.5;
        }

        /// <summary>
        /// The pair's maps by column, Map[p][k], with -1 where polymer k has no residue at
        /// column p; the scans of GetMutations read this layout.
        /// </summary>
        private static int[][] columnMap<U0, T0, U1, T1>(PolymerPair<U0, T0, U1, T1> pair)
            where U0 : MonomerEncoder<T0>, new() where U1 : MonomerEncoder<T1>, new()
        {
            int[][] map = new int[pair.Length][];
            for (int p = 0; p < pair.Length; p++)
            {
                // Any gap type other than None, end gaps included, maps to -1.
                map[p] = new int[] { pair.IsGap(0, p) == GapType.None ? pair.Map[0][p] : -1,
                    pair.IsGap(1, p) == GapType.None ? pair.Map[1][p] : -1 };
            }
            return map;
        }

        /// <summary>
        /// For each sequence uid, lists its mutations against the alignment's reference, whose
        /// residues are read as pmfs. This overload uses alignment gap types instead of a column
        /// map. Columns where the reference has an end gap are skipped and codons use reading frame
        /// 0. Substitution positions are reference residue indexes, while insertion and deletion
        /// positions are column indexes.
        /// </summary>
        public static Dictionary<string, MutationList> GetMutations(PolymerAlignment<DegNucEnc, byte> pa, double tol = 0.01)
        {
            int len = pa.Reference.Seq.Length;
            Dictionary<string, MutationList> mutationDictionary = new Dictionary<string, MutationList>();

            List<string> uids = pa.GetUIDs();
            foreach (string s in uids)
            {
                // TotalBases is the full reference length for every uid.
                mutationDictionary.Add(s, new MutationList { TotalBases = len });

                bool gapASequence = false;
                bool gapARef = false;
                string insertedNucs = string.Empty;
                
                for (int i = 0; i < pa.Length; i++)
                {
                    if (pa.IsGap("Reference", i) != GapType.End)
                    {
                        if (pa.IsGap(s, i) == GapType.None & pa.IsGap("Reference", i) == GapType.None)
                        {
                            // The sequence's degenerate byte is compared with the reference pmf at
                            // this column.
                            if (! AreConsistent(pa[s].Seq[pa.Map[s][i]], pa.RefSeq(i)))
                            {
                                // Each side translates its own codon: the reference from its
                                // index, the sequence from a b recomputed from its own index. For
                                // example, reference index 7 gives codon 2, starting at 6.
                                int codon = (int)Math.Floor(pa.Map["Reference"][i] / 3.0);
                                int b = codon * 3;
                              
                                string refAmino;
                                if (b + 2 < pa.Reference.Seq.Length & b > -1)
                                {
                                    string s1 = new string(pmfe.ToChars(pa.Reference.Subsequence(b, b + 2)));
                                    refAmino = Translator.Translate(s1);
                                }
                                else
                                {
                                    refAmino = "X";
                                }

                                b = 3 * (int)Math.Floor(pa.Map[s][i] / 3.0);
                                string sNucAmino;
                                if (b + 2 < pa[s].Seq.Length & b > -1)
                                {
                                    string s1 = new string(dne.ToChars(pa[s].Subsequence(b, b + 2)));
                                    sNucAmino = Translator.Translate(s1);
                                }
                                else
                                {
                                    sNucAmino = "X";
                                }

                                StringBuilder detail = new StringBuilder();
                                // Detail holds, tab-separated: reference base, sequence base,
                                // codon number, reference amino acid, sequence amino acid.
                                detail.Append(pmfe.ToChar(pa.Reference.Seq[pa.Map["Reference"][i]]));
                                detail.Append("\t" + dne.ToChar(pa[s].Seq[pa.Map[s][i]]));
                                detail.Append("\t" + codon + "\t" + refAmino + "\t" + sNucAmino);
                                mutationDictionary[s].Mutations.Add(new Mutation() { Type = MutationType.Substitution, Position = pa.Map["Reference"][i], Detail = detail.ToString() });
                            }
                        }
                        else
                        {
                            // Only a gap of type Open can start a run. A column with a Continue or
                            // End gap in the sequence, or with gaps on both sides, adds nothing by
                            // itself.
                            if (pa.IsGap("Reference", i) == GapType.None & pa.IsGap(s, i) == GapType.Open)
                            {
                                gapASequence = true;
                            }
                            else if (pa.IsGap("Reference", i) == GapType.Open & pa.IsGap(s, i) == GapType.None)
                            {
                                gapARef = true;
                                insertedNucs = dne.ToChar(pa[s].Seq[pa.Map[s][i]]).ToString();
                            }

                            for(int j = 1; i+j < pa.Length; j++)
                            {
                                if (gapASequence)
                                {
                                    // A deletion lasts while the sequence's gap continues; its
                                    // length j counts columns from the opening one.
                                    if (pa.IsGap(s, i + j) == GapType.Continue) { continue; }

                                    gapASequence = false;
                                    mutationDictionary[s].Mutations.Add(new Mutation() { Type = MutationType.Deletion, Position = i, Detail = j.ToString() });
                                    i = i + j - 1;
                                    break;
                                }
                                else if (gapARef)
                                {
                                    // Each column where the reference gap continues reads the
                                    // sequence's residue there and appends its char.
                                    if (pa.IsGap("Reference", i + j) == GapType.Continue)
                                    {
                                        insertedNucs += dne.ToChar(pa[s].Seq[pa.Map[s][i + j]]).ToString();
                                        continue;
                                    }
                                    else
                                    {
                                        gapARef = false;
                                        mutationDictionary[s].Mutations.Add(new Mutation() { Type = MutationType.Insertion, Position = i, Detail = (insertedNucs.Length) + "\t" + insertedNucs });
                                        // Setting i to i + j - 1 lets the outer i++ resume at the
                                        // column that ended the run. For example, a reference gap
                                        // opening at 10 and continuing at 11 records an Insertion
                                        // at 10 of length 2, and the scan resumes at 12.
                                        i = i + j - 1;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                Summarize(mutationDictionary[s]);

            }

            return mutationDictionary;
        }

        /// <summary>
        /// Recounts the three totals from zero, so it can be rerun after the list changes. Each
        /// substitution adds 1, each insertion adds the number before the first tab of its Detail,
        /// and each deletion adds its whole Detail; "2\tAG" adds 2 inserted bases. A Detail in any
        /// other form makes int.Parse throw.
        /// </summary>
        public static void Summarize(MutationList ml)
        {
            ml.TotalSubstitutions = 0;
            ml.NucleotidesDeleted = 0;
            ml.NucleotidesInserted = 0;

            foreach (Mutation m in ml.Mutations)
            {
                switch (m.Type)
                {
                    case MutationType.Substitution:
                        ml.TotalSubstitutions++;
                        break;
                    case MutationType.Insertion:
                        ml.NucleotidesInserted += int.Parse(m.Detail.Split('\t')[0]);
                        break;
                    case MutationType.Deletion:
                        ml.NucleotidesDeleted += int.Parse(m.Detail);
                        break;
                }
            }
        }

        public static void CountTransitionsAndTransversion(MutationList ml)
        {
            foreach (Mutation m in ml.Mutations)
            {
                if (m.Type == MutationType.Substitution)
                {
                    string[] tokens = m.Detail.Split('\t');

                    char c1 = tokens[0][0];
                    char c2 = tokens[1][0];
                }
            }
        }
    }
}
