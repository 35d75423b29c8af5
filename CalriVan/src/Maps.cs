/*
 * Converts alignment rows between a gapped sequence and an ungapped sequence plus a per-column
 * map. In the native map, each column holds the index of the last residue at or before it, or -1
 * before the first. The negative map holds the residue index only where a residue stands and -1 at
 * gaps. GapsToMaps and MapsToGaps move between the gapped and native forms; the other methods
 * convert between map forms or to gap labels.
 */
using System.Collections.Generic;

namespace CalriVan
{
    public static class Maps
    {
        /// <summary>
        /// Example: native {-1, 0, 0, 1} becomes {-1, 0, -1, 1}, because a repeat of the previous
        /// value marks a gap.
        /// </summary>
        public static int[] NativeToNegative(int[] inmap)
        {
            int[] outmap = new int[inmap.Length];
            int lastval = -1;
            for (int i = 0; i < inmap.Length; i++)
            {
                if (inmap[i] == lastval)
                    outmap[i] = -1;
                else
                {
                    lastval = lastval + 1;
                    outmap[i] = lastval;
                }
            }
            return outmap;
        }

        /// <summary>
        /// Labels gap columns from a native map: a gap after a residue opens, further gaps
        /// continue, and leading and trailing runs are End. Example: {-1, 0, 0, 0, 1, 1} gives End,
        /// None, Open, Continue, None, End. The map must not be empty.
        /// </summary>
        public static GapType[] NativeToIndicator(int[] map)
        {
            GapType[] gapMap = new GapType[map.Length];
            if (map[0] < 0)
                gapMap[0] = GapType.End;
            for (int i = 1; i < map.Length; i++)
            {
                if (map[i] != map[i - 1])
                    gapMap[i] = GapType.None;
                else
                {
                    if (gapMap[i - 1] == GapType.End)
                        gapMap[i] = GapType.End;
                    else if (gapMap[i - 1] == GapType.Open || gapMap[i - 1] == GapType.Continue)
                        gapMap[i] = GapType.Continue;
                    else if (gapMap[i - 1] == GapType.None)
                        gapMap[i] = GapType.Open;
                }
            }
            // Walks back from the end, turning the trailing gap run into End and stopping at the
            // last residue column.
            for (int i = gapMap.Length - 1; i > -1; i--)
            {
                if (gapMap[i] != GapType.None)
                    gapMap[i] = GapType.End;
                else
                    break;
            }
            return gapMap;
        }

        /// <summary>
        /// Counts the residues seen so far, so {-1, 0, -1, 1} becomes {-1, 0, 0, 1}.
        /// </summary>
        public static int[] NegativeToNative(int[] inmap)
        {
            int[] outmap = new int[inmap.Length];
            int lastval = -1;
            for (int i = 0; i < inmap.Length; i++)
            {
                if (inmap[i] > -1)
                {
                    lastval = lastval + 1;
                }
                outmap[i] = lastval;
            }
            return outmap;
        }

        /// <summary>
        /// Replaces sequence with its gap-free residues and returns the native map; for example,
        /// A-G becomes AG with map {0, 0, 1}.
        /// </summary>
        public static int[] GapsToMaps<U, T>(ref T[] sequence)
            where U : MonomerEncoder<T>, new()
        {
            U mE = new U();
            List<T> seq = new List<T>();
            List<int> map = new List<int>();
            int index = -1;
            for (int i = 0; i < sequence.Length; i++)
            {
                if (!mE.IsGap(sequence[i]))
                {
                    index++;
                    seq.Add(sequence[i]);
                }
                map.Add(index);
            }
            sequence = seq.ToArray();
            return map.ToArray();
        }

        public static T[] MapsToGaps<U, T>(ref int[] map, T[] seq)
                            where U : MonomerEncoder<T>, new()
        {
            U mE = new U();
            List<T> gapSeq = new List<T>();
            List<int> gapMap = new List<int>();
            int lastIndex = -1;
            for (int i = 0; i < map.Length; i++)
            {
                // A column takes the next residue whenever its value exceeds the last one used, so
                // both native and negative maps work. The map is rewritten in native form.
                if (map[i] > -1 && map[i] > lastIndex)
                {
                    lastIndex++;
                    gapSeq.Add(seq[lastIndex]);
                    gapMap.Add(lastIndex);
                }
                else
                {
                    gapSeq.Add(mE.GapValue);
                    gapMap.Add(lastIndex);
                }
            }

            map = gapMap.ToArray();
            return gapSeq.ToArray();
        }
    }
}
