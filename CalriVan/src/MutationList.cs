/*
 * Converts between per-read mutation lists and tab-separated text that has a header line and then
 * one row per mutation, each row starting with an ID. Writing builds each row from
 * Mutation.ToString. Reading splits on newlines, skips the header and blank lines, and hands each
 * trimmed row to Mutation.FromString, which yields the leading ID together with the mutation.
 * FromString keeps only the mutations, while FromStringToDictionary groups them by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalriVan
{
    public class MutationList
    {
        public List<Mutation> Mutations;

        public int TotalBases;

        public int TotalSubstitutions;

        public int NucleotidesDeleted;

        public int NucleotidesInserted;

        /// <summary>
        /// Written as the first line of every output and matched exactly so that readers skip it.
        /// </summary>
        public static string Header = "ReadID\tType\tPosition\tDetail.1\tDetail.2";

        public MutationList() { Mutations = new List<Mutation>(); }

        public static string ToString(MutationList mutationList, string queryName, char delimiter = '\t')
        {
            StringBuilder returnString = new StringBuilder(Header + "\n");
            // A null list still yields the header plus one row holding just the query name and a
            // delimiter.
            if (mutationList == null)
            {
                returnString.Append(queryName + delimiter + "\n");
                return returnString.ToString();
            }

            foreach (Mutation item in mutationList.Mutations)
            {
                returnString.Append(queryName + delimiter + Mutation.ToString(item, delimiter) + "\n");
            }
            return returnString.ToString();
        }

        /// <summary>
        /// Rows follow the dictionary's enumeration order, and the key is joined with a tab
        /// whatever delimiter is passed.
        /// </summary>
        public static string ToString(Dictionary<string, MutationList> mutationDict, char delimiter = '\t')
        {
            StringBuilder returnString = new StringBuilder(Header + "\n");
            foreach (KeyValuePair<string, MutationList> kvp in mutationDict)
            {
                foreach (Mutation item in kvp.Value.Mutations)
                {
                    returnString.Append(kvp.Key + "\t" + Mutation.ToString(item, delimiter) + "\n");
                }
            }
            return returnString.ToString();
        }

        public static MutationList FromString(string mutationListString)
        {
            MutationList mutationList = new MutationList();
            // Lines are split on '\n' only; a '\r' left over from CRLF text is dropped before the
            // header and blank-line test, and removed by the Trim below before parsing.
            string[] lines = mutationListString.Split(new char[] { '\n' });
            foreach (string line in lines)
            {
                if (line.TrimEnd('\r') == Header || line.TrimEnd('\r').Length == 0) { continue; }
                Tuple<string, Mutation> mutationLine = Mutation.FromString(line.Trim(), '\t');
                // The ID in Item1 is dropped, so rows from several reads merge into one list in
                // file order.
                mutationList.Mutations.Add(mutationLine.Item2);
            }

            return mutationList;
        }

        public static Dictionary<string, MutationList> FromStringToDictionary(string mutationDictionaryString)
        {
            Dictionary<string, MutationList> returnValue = new Dictionary<string, MutationList>();
            string[] lines = mutationDictionaryString.Split(new char[] { '\n' });
            foreach (string line in lines)
            {
                if (line.TrimEnd('\r') == Header || line.TrimEnd('\r').Length == 0) { continue; }
                Tuple<string, Mutation> mutationLine = Mutation.FromString(line.Trim(), '\t');
                // The first row seen for an ID creates its list, and later rows append to it,
                // keeping line order within each ID.
                if (!returnValue.ContainsKey(mutationLine.Item1)) { returnValue.Add(mutationLine.Item1, new MutationList()); }
                returnValue[mutationLine.Item1].Mutations.Add(mutationLine.Item2);
            }

            return returnValue;
        }
    }
}
