using System.Collections.Generic;
using CalriVan;

namespace ARALib
{
    /// <summary>
    /// Extend dictionary class to make copies, etc
    /// </summary>
    public static class ExtendDictionary
    {
        /// <summary>
        /// Copies each key and clones each array, so later edits to the stored arrays do not reach
        /// the copy; used to snapshot alignment maps for revert.
        /// </summary>
        public static Dictionary<string, int[]> Copy(this Dictionary<string, int[]> d)
        {
            Dictionary<string, int[]> d2 = new Dictionary<string, int[]>();
            foreach (KeyValuePair<string, int[]> kv in d)
            {
                d2.Add(kv.Key, (int[])kv.Value.Clone());
            }//end foreach key value pair
            return d2;
        }//end extension method

        /// <summary>
        /// Same deep copy for gap indicator arrays, so a rejected add can restore them.
        /// </summary>
        public static Dictionary<string, GapType[]> Copy(this Dictionary<string, GapType[]> d)
        {
            Dictionary<string, GapType[]> d2 = new Dictionary<string, GapType[]>();
            foreach (KeyValuePair<string, GapType[]> kv in d)
            {
                d2.Add(kv.Key, (GapType[])kv.Value.Clone());
            }//end foreach key value pair
            return d2;
        }//end extension method
    }//end
}//end namespace
