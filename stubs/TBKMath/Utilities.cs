// Stand-in for the outside TBKMath library (not served by any package registry): general helpers
// the project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TBKMath
{
    /// <summary>Numeric and collection helpers.</summary>
    public static class Utilities
    {
        /// <summary>Running sum: c[i] = x[0] + ... + x[i], in a new array of the same length.</summary>
        public static double[] Cumulate(this double[] x)
        {
            double[] c = new double[x.Length];
            double sum = 0;
            for (int i = 0; i < x.Length; i++)
            {
                sum += x[i];
                c[i] = sum;
            }
            return c;
        }

        /// <summary>
        /// Writes a three-dimensional matrix to a text file: one tab-delimited block of rows and
        /// columns for each index of the third dimension, headed "[k]" and followed by a blank line.
        /// </summary>
        public static void WriteMatrixToDisk<TCell>(string filename, TCell[,,] m)
        {
            StringBuilder sb = new StringBuilder();
            for (int k = 0; k < m.GetLength(2); k++)
            {
                sb.AppendLine("[" + k + "]");
                for (int i = 0; i < m.GetLength(0); i++)
                {
                    for (int j = 0; j < m.GetLength(1); j++)
                    {
                        if (j > 0)
                        {
                            sb.Append('\t');
                        }
                        sb.Append(Convert.ToString(m[i, j, k], CultureInfo.InvariantCulture));
                    }
                    sb.AppendLine();
                }
                sb.AppendLine();
            }
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>Reorders the dictionary in place by value, highest first; ties keep their order.</summary>
        public static void SortDictionary<TKey>(this Dictionary<TKey, double> d)
        {
            List<KeyValuePair<TKey, double>> entries = d.OrderByDescending(kvp => kvp.Value).ToList();
            d.Clear();
            foreach (KeyValuePair<TKey, double> kvp in entries)
            {
                d.Add(kvp.Key, kvp.Value);
            }
        }
    }

    /// <summary>Sorts dictionaries of scores.</summary>
    public static class DictionarySorter<T>
    {
        /// <summary>Reorders the dictionary in place by value, highest first; ties keep their order.</summary>
        public static void SortDictionary(Dictionary<T, double> d)
        {
            Utilities.SortDictionary(d);
        }
    }
}
