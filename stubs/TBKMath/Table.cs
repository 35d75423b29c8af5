// Stand-in for the outside TBKMath library (not served by any package registry): a tab-delimited
// text table with no header handling, with the members the project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TBKMath
{
    /// <summary>
    /// Tab-delimited text table. Row 0 is the first line of the text, header or not; blank lines
    /// at the end are ignored and carriage returns are dropped.
    /// </summary>
    public class Table
    {
        private string[][] rows;
        private string[,] data;

        /// <summary>Reads the table from a file.</summary>
        public Table(string filename)
        {
            parse(File.ReadAllText(filename));
        }

        /// <summary>Reads the table from a stream, which is left open.</summary>
        public Table(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                parse(reader.ReadToEnd());
            }
        }

        /// <summary>Number of rows, counting a header line if there is one.</summary>
        public int NRows
        {
            get { return rows.Length; }
        }

        /// <summary>Number of columns: the most fields in any row.</summary>
        public int NColumns
        {
            get { return data.GetLength(1); }
        }

        /// <summary>Cell text by [row, column]; cells past the end of a short row are empty.</summary>
        public string[,] Data
        {
            get { return data; }
        }

        /// <summary>The fields of row i as they appear in the text.</summary>
        public string[] Row(int i)
        {
            return rows[i];
        }

        private void parse(string text)
        {
            List<string> lines = new List<string>(text.Replace("\r", string.Empty).Split('\n'));
            while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            rows = new string[lines.Count][];
            int nColumns = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                rows[i] = lines[i].Split('\t');
                nColumns = Math.Max(nColumns, rows[i].Length);
            }
            data = new string[rows.Length, nColumns];
            for (int i = 0; i < rows.Length; i++)
            {
                for (int j = 0; j < nColumns; j++)
                {
                    data[i, j] = j < rows[i].Length ? rows[i][j] : string.Empty;
                }
            }
        }
    }
}
