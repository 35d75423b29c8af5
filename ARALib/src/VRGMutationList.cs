/*
 * Holds the mutations found for reads and writes or reads them as tab-separated tables, one line
 * per mutation, each prefixed with a read ID. The dictionary writer emits Header first, then each
 * key's mutations in turn. Both parsers skip the header and empty lines and hand each line to
 * VRGMutation.FromString. FromStringToDictionary regroups lines by read ID, while FromString
 * merges them into one list and drops the IDs.
 */
using System;
using System.Collections.Generic;
using System.Text;

using TBKMath;
using CalriVan;

namespace ARALib
{
    public class VRGMutationList : MutationList
    {
        private List<VRGMutation> mutations;

        public List<VRGMutation> Mutations
        {
            get
            {
                return mutations;
            }
            set
            {
                mutations = value;
            }
        }

        public VRGMutationList() : base()
        {
            mutations = new List<VRGMutation>();
        }

        /// <summary>
        /// Column names for the dictionary format; the four Detail-related names cover the five
        /// substitution Detail fields after Region.
        /// </summary>
        public static string Header = "ReadID\tType\tPosition\tRegion\tDetail.1\tDetail.2\tAAPosition\tAADetail.1\tAADetail.2";

        /// <summary>
        /// Writes no header line; a null list gives an empty string, and each line ends with "\n".
        /// </summary>
        public static string ToString(VRGMutationList mutationList, string queryName, char delimiter = '\t')
        {
            StringBuilder sb = new StringBuilder();
            if (mutationList == null) return "";
            foreach (VRGMutation mutation in mutationList.mutations)
            {
                sb.Append(queryName + delimiter + VRGMutation.ToString(mutation, delimiter) + "\n");
            }
            return sb.ToString();
        }

        public static string ToString(Dictionary<string, VRGMutationList> mutationDict, char delimiter = '\t')
        {
            StringBuilder sb = new StringBuilder(Header + "\n");
            foreach (KeyValuePair<string, VRGMutationList> pair in mutationDict)
            {
                foreach (VRGMutation mutation in pair.Value.mutations)
                {
                    sb.Append(pair.Key + "\t" + VRGMutation.ToString(mutation, delimiter) + "\n");
                }
            }
            return sb.ToString();
        }

        public static MutationList FromString(string mutationListString)
        {
            VRGMutationList vrgml = new VRGMutationList();
            string[] lines = mutationListString.Split('\n');
            foreach (string line in lines)
            {
                // Trim removes a trailing carriage return but also trailing tabs, so an indel
                // Detail such as "3\t\t\t\t" comes back as "3".
                if (line == Header || line.Length == 0) continue;
                Tuple<string, VRGMutation> pair = VRGMutation.FromString(line.Trim());
                vrgml.mutations.Add(pair.Item2);
            }
            return vrgml;
        }

        public static Dictionary<string, VRGMutationList> FromStringToDictionary(string mutationDictionaryString)
        {
            Dictionary<string, VRGMutationList> dict = new Dictionary<string, VRGMutationList>();
            string[] lines = mutationDictionaryString.Split('\n');
            foreach (string line in lines)
            {
                if (line == Header || line.Length == 0) continue;
                Tuple<string, VRGMutation> pair = VRGMutation.FromString(line.Trim());
                // The first line for a read creates its list; later lines for that read append in
                // file order.
                if (!dict.ContainsKey(pair.Item1))
                {
                    dict.Add(pair.Item1, new VRGMutationList());
                }
                dict[pair.Item1].mutations.Add(pair.Item2);
            }
            return dict;
        }
    }
}
