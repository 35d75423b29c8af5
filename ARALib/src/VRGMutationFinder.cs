/*
 * Walks an alignment between a query read and a germline gene segment column by column, listing
 * substitutions, insertions and deletions, then totals them. Substitutions record the bases and
 * the translated codons of both sides. A run of gap columns collapses into one insertion or
 * deletion record whose Detail starts with the run length, the layout Summarize parses. Decorate
 * attaches segments to tree nodes by UID. A further helper splits substitutions into transitions
 * and transversions.
 */
using System;
using System.Collections.Generic;

using CalriVan;
using TBKMath;

namespace ARALib
{
    public static class VRGMutationFinder
    {
        private static DegNucEnc dne = new DegNucEnc();

        /// <summary>
        /// Post-order recursion: children are filled before their parent. Each node gets the last
        /// segment in pc whose UID equals the node's name; nodes with no match keep their contents.
        /// </summary>
        public static void Decorate(Tree<GeneSegment<DegNucEnc, byte>> tree, List<GeneSegment<DegNucEnc, byte>> pc)
        {
            foreach (Tree<GeneSegment<DegNucEnc, byte>> child in tree.Children)
            {
                Decorate(child, pc);
            }
            foreach (GeneSegment<DegNucEnc, byte> ugs in pc)
            {
                if (ugs.UID == tree.Name) tree.Contents = ugs;
            }
        }

        public static VRGMutationList GetMutations(VRGPair<DegNucEnc, byte, DegNucEnc, byte> pair, int readingFrame = 0, int lowerLimit = 0, int upperLimitSetBack = 0)
        {
            VRGMutationList ml = new VRGMutationList();
            ml.Mutations = new List<VRGMutation>();
            bool gappedQ = false;
            bool gappedS = false;
            string insertedBases = String.Empty;
            
            int topPos = pair.Length - upperLimitSetBack;
            ml.TotalBases = topPos - lowerLimit + 1;
            for(int i = lowerLimit; i < topPos; i++)
            {
                // Only columns with a residue on both sides can be substitutions, and only when
                // DegNucEnc.AreConsistent rejects the pair.
                if(pair.IsGap(0, i) == GapType.None && pair.IsGap(1, i) == GapType.None)
                {
                    if(!DegNucEnc.AreConsistent(pair.Polymer0.Seq[pair.Map[0][i]], pair.Polymer1.Seq[pair.Map[1][i]]))
                    {
                        // Both values come from the query coordinate: with readingFrame 1 and
                        // query position 8, floor(7/3)=2 gives aaPos 2 and cdPos 7, the codon
                        // 7..9; position 0 gives cdPos -2, which falls back to "X".
                        int aaPos = (int)(Math.Floor((pair.Map[0][i] - readingFrame) / 3.0));
                        int cdPos = (int)(3 * Math.Floor((pair.Map[0][i] - readingFrame) / 3.0)) + readingFrame;
                        string t0 = String.Empty;
                        string t1 = String.Empty;
                        // A codon is translated only if all three bases lie inside the polymer;
                        // the same query-based cdPos is also applied to the gene segment's
                        // sequence below.
                        if (((cdPos + 2) < pair.Polymer0.Seq.Length) && (cdPos > -1))
                        {
                            t0 = dne.ToString(pair.Polymer0.Subsequence(cdPos, cdPos + 2));
                            t0 = Translator.Translate(t0);
                        }
                        else t0 = "X";
                        if (((cdPos + 2) < pair.Polymer1.Seq.Length) && (cdPos > -1))
                        {
                            t1 = dne.ToString(pair.Polymer1.Subsequence(cdPos, cdPos + 2));
                            t1 = Translator.Translate(t1);
                        }
                        else
                            t1 = "X";
                        // Region and Position use the gene segment coordinate (Map[1]), not the
                        // alignment column.
                        VRGRegion region = pair.GeneSegment.GetRegion(pair.Map[1][i]);
                        // Detail layout is germline base, query base, aaPos, germline amino acid,
                        // query amino acid, matching Header's Detail and AA columns.
                        ml.Mutations.Add(new VRGMutation()
                        {
                            Type = MutationType.Substitution,
                            Position = pair.Map[1][i],
                            Region = region,
                            Detail = dne.ToChar(pair.Polymer1.Seq[pair.Map[1][i]]) + "\t" + dne.ToChar(pair.Polymer0.Seq[pair.Map[0][i]]) + "\t" + aaPos + "\t" + t1 + "\t" + t0
                        });
                    }
                }
                else // gap
                {
                    // A gap on the query side only marks a deletion run; a gap on the segment side
                    // only starts an insertion with the query base at column i. A column gapped on
                    // both sides sets neither flag, so the loop below records nothing.
                    if (pair.IsGap(0, i) != GapType.None && pair.IsGap(1, i) == GapType.None)
                    {
                        gappedQ = true;
                    }
                    else if (pair.IsGap(0, i) == GapType.None && pair.IsGap(1, i) != GapType.None)
                    {
                        gappedS = true;
                        insertedBases = dne.ToChar(pair.Polymer0.Seq[pair.Map[0][i]]).ToString();
                    }
                    // Looks ahead from column i for the end of the gap run, which may be the end of
                    // the alignment, then moves i to the run's last column.
                    for (int j = 1; i + j <= pair.Length; j++)
                    {
                        if (gappedQ)
                        {
                            // The run grows while the query stays gapped and may extend past
                            // topPos. Region is not assigned and keeps VRGRegion's default, FR1.
                            // Position is the alignment column i.
                            if (i + j < pair.Length && pair.IsGap(0, i + j) != GapType.None)
                                continue;
                            gappedQ = false;
                            ml.Mutations.Add(new VRGMutation()
                            {
                                Type = MutationType.Deletion,
                                Position = i,
                                Detail = j.ToString() + "\t\t\t\t"
                            });
                            // Moves i to the run's last column before the outer i++; gaps at 10,
                            // 11 and 12 with 13 ungapped give j=3, a deletion of 3, and i=12.
                            i += j - 1;
                            break;
                        }
                        else if (gappedS)
                        {
                            if (i + j < pair.Length && pair.IsGap(1, i + j) != GapType.None && pair.IsGap(0, i) == GapType.None)
                            {
                                // Each further segment-gapped column appends that column's query
                                // base, so insertedBases holds the whole inserted run.
                                insertedBases += dne.ToChar(pair.Polymer0.Seq[pair.Map[0][i + j]]).ToString();
                                continue;
                            }
                            else
                            {
                                gappedS = false;
                                ml.Mutations.Add(new VRGMutation()
                                {
                                    Type = MutationType.Insertion,
                                    Position = i,
                                    Detail = insertedBases.Length + "\t" + insertedBases + "\t\t\t"
                                });
                            }
                            i += j - 1;
                            break;
                        }
                    }
                }
            }
            Summarize(ml);
            return ml;
        }

        public static void Summarize(VRGMutationList ml)
        {
            // Counters are reset first, so calling Summarize again after editing Mutations
            // recomputes them instead of adding to them.
            ml.TotalSubstitutions = 0;
            ml.NucleotidesDeleted = 0;
            ml.NucleotidesInserted = 0;
            foreach(VRGMutation m in ml.Mutations)
            {
                switch(m.Type)
                {
                    case MutationType.Substitution:
                        ml.TotalSubstitutions++;
                        break;
                    case MutationType.Insertion:
                        // The first Detail field of an indel is its length.
                        ml.NucleotidesInserted += Int32.Parse(m.Detail.Split('\t')[0]);
                        break;
                    case MutationType.Deletion:
                        // Int32.Parse accepts the trailing tab padding as white space, so
                        // "3\t\t\t\t" parses as 3.
                        ml.NucleotidesDeleted += Int32.Parse(m.Detail);
                        break;
                }
            }
        }

        public static int[] CountTransitionsAndTransversion(MutationList ml)
        {
            // Index 0 counts transitions, index 1 transversions.
            int[] tct = new int[2];
            foreach(Mutation m in ml.Mutations)
            {
                if(m.Type == MutationType.Substitution)
                {
                    string[] pm = m.Detail.Split('\t');
                    char c0 = pm[0][0];
                    char c1 = pm[1][0];
                    // Only A<->G and C<->T changes count as transitions; any other pair, including
                    // degenerate codes, counts as a transversion. The first characters of the
                    // first two Detail fields are compared.
                    if((c0 == 'A' && c1 == 'G') || (c0 == 'G' && c1 == 'A') || (c0 == 'C' && c1 == 'T') || (c0 == 'T' && c1 == 'C'))
                    {
                        tct[0]++;
                    }
                    else
                    {
                        tct[1]++;
                    }
                }
            }
            return tct;
        }
    }
}
