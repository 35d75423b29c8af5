// Stand-in for the outside TBKMath library (not served by any package registry): a delimited
// text table with a header row, with the members the project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TBKMath
{
    /// <summary>
    /// Delimited text table whose first line names the columns. Cells are addressed by column
    /// name and data row (the header is not a row). Empty fields are kept, carriage returns are
    /// dropped and blank lines at the end are ignored.
    /// </summary>
    public class StringTable
    {
        private readonly char delimiter;
        private readonly List<string> columnNames;
        private readonly List<string[]> rows;

        private StringTable(char delimiter, List<string> columnNames, List<string[]> rows)
        {
            this.delimiter = delimiter;
            this.columnNames = columnNames;
            this.rows = rows;
        }

        /// <summary>Reads and parses a file.</summary>
        public static StringTable ReadFromFile(string filename, char delimiter)
        {
            return FromString(File.ReadAllText(filename), delimiter);
        }

        /// <summary>Parses text whose first line is the header.</summary>
        public static StringTable FromString(string text, char delimiter)
        {
            List<string> lines = new List<string>(text.Replace("\r", string.Empty).Split('\n'));
            while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            if (lines.Count == 0)
            {
                throw new FormatException("A string table needs a header line.");
            }
            List<string> names = new List<string>(lines[0].Split(delimiter));
            List<string[]> rows = new List<string[]>();
            for (int i = 1; i < lines.Count; i++)
            {
                rows.Add(pad(lines[i].Split(delimiter), names.Count));
            }
            return new StringTable(delimiter, names, rows);
        }

        private static string[] pad(string[] fields, int length)
        {
            if (fields.Length >= length)
            {
                return fields;
            }
            string[] padded = new string[length];
            for (int j = 0; j < length; j++)
            {
                padded[j] = j < fields.Length ? fields[j] : string.Empty;
            }
            return padded;
        }

        /// <summary>
        /// Inner join on key1 of t1 and key2 of t2: for each row of t1, in order, one row per row
        /// of t2 with the same key. The result has the columns of t1 followed by those of t2 other
        /// than key2, and t1's delimiter.
        /// </summary>
        public static StringTable MergeTableByKeyColumns(StringTable t1, StringTable t2, string key1, string key2)
        {
            int k1 = t1.columnIndex(key1);
            int k2 = t2.columnIndex(key2);
            List<string> names = new List<string>(t1.columnNames);
            for (int j = 0; j < t2.columnNames.Count; j++)
            {
                if (j != k2)
                {
                    names.Add(t2.columnNames[j]);
                }
            }
            Dictionary<string, List<string[]>> t2ByKey = new Dictionary<string, List<string[]>>();
            foreach (string[] row in t2.rows)
            {
                if (!t2ByKey.ContainsKey(row[k2]))
                {
                    t2ByKey.Add(row[k2], new List<string[]>());
                }
                t2ByKey[row[k2]].Add(row);
            }
            List<string[]> rows = new List<string[]>();
            foreach (string[] row1 in t1.rows)
            {
                List<string[]> matches;
                if (!t2ByKey.TryGetValue(row1[k1], out matches))
                {
                    continue;
                }
                foreach (string[] row2 in matches)
                {
                    string[] merged = new string[names.Count];
                    int m = 0;
                    for (int j = 0; j < t1.columnNames.Count; j++)
                    {
                        merged[m++] = row1[j];
                    }
                    for (int j = 0; j < t2.columnNames.Count; j++)
                    {
                        if (j != k2)
                        {
                            merged[m++] = row2[j];
                        }
                    }
                    rows.Add(merged);
                }
            }
            return new StringTable(t1.delimiter, names, rows);
        }

        /// <summary>Number of data rows, the header excluded.</summary>
        public int NRows
        {
            get { return rows.Count; }
        }

        /// <summary>Column names in header order.</summary>
        public List<string> ColumnNames
        {
            get { return columnNames; }
        }

        /// <summary>Whether the header has the column.</summary>
        public bool ContainsColumn(string column)
        {
            return columnNames.Contains(column);
        }

        /// <summary>Cell text of the column in data row <paramref name="row"/>.</summary>
        public string this[string column, int row]
        {
            get { return rows[row][columnIndex(column)]; }
        }

        /// <summary>All values of the column, in row order.</summary>
        public string[] this[string column]
        {
            get
            {
                int j = columnIndex(column);
                string[] values = new string[rows.Count];
                for (int i = 0; i < rows.Count; i++)
                {
                    values[i] = rows[i][j];
                }
                return values;
            }
        }

        private int columnIndex(string column)
        {
            int j = columnNames.IndexOf(column);
            if (j < 0)
            {
                throw new KeyNotFoundException("No column named '" + column + "'.");
            }
            return j;
        }

        /// <summary>The header line and the data rows, delimited, one line each.</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Join(delimiter.ToString(), columnNames));
            foreach (string[] row in rows)
            {
                sb.AppendLine(string.Join(delimiter.ToString(), row));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Tab-delimited rows of differing lengths with no header. Blank lines are skipped and
    /// carriage returns dropped.
    /// </summary>
    public class RaggedTable
    {
        private readonly string[][] data;

        private RaggedTable(string[][] data)
        {
            this.data = data;
        }

        /// <summary>Parses tab-delimited text.</summary>
        public static RaggedTable FromString(string text)
        {
            List<string[]> rows = new List<string[]>();
            foreach (string line in text.Replace("\r", string.Empty).Split('\n'))
            {
                if (line.Trim().Length > 0)
                {
                    rows.Add(line.Split('\t'));
                }
            }
            return new RaggedTable(rows.ToArray());
        }

        public int NRows
        {
            get { return data.Length; }
        }

        /// <summary>Data[row][field].</summary>
        public string[][] Data
        {
            get { return data; }
        }
    }
}
