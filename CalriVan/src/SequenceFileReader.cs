/*
 * Parses sequence text held in memory into plain structures or a collection: FASTA into
 * ID-to-sequence maps, FASTQ into ID-to-sequence-and-quality pairs, tab-delimited NPMF tables into
 * a collection of position mass functions, and gapped FASTA into ID-to-column-position maps. Each
 * parser walks the text line by line through a StringReader, keeping the record being built in
 * local variables. The FASTA parsers flush a record when the next header arrives or input ends,
 * FASTQ on its quality line, and NPMF on the line after its gap row. Sequences are upper-cased,
 * and a repeated ID keeps the first record, except in NPMF, where AddNewPolymer throws on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

namespace CalriVan
{
    /// <summary>General purpose static methods for opening and parsing sequence files</summary>
    public static class SequenceFileReader
    {

        /// <summary>Parse a FastQ encoded string into a dictionary of UID stored sequence/quality scores</summary>
        public static Dictionary<string,string[]> ReadFASTQ(string fastqString)
        {
            Dictionary<string,string[]> _dict = new Dictionary<string,string[]>();
            StringReader _sr = new StringReader(fastqString);

            // Each record spans four lines: Start waits for an '@' header, ReadingSeq takes the
            // next line whole, Waiting demands a '+' line, and ReadingQScore takes the quality
            // line and stores the record; e.g. "@r1", "acg", "+", "III" gives r1 -> ["ACG",
            // "III"].
            FastqReaderState state = FastqReaderState.Start;
            string qualString = "";
            string seqString = "";
            string uid = string.Empty;

            string line; 

            using (_sr)
            {
                // Only this first line is trimmed; later lines are used as read, so a later header
                // with leading spaces does not start with '@' and is skipped in Start.
                line = _sr.ReadLine()?.Trim();
                while (line != null)
                {
                    //State machine to read lines of fastq file. Sequences are converted to uppercase.
                    switch (state)
                    {
                        // Any line that is not a header while in Start, including blank lines
                        // between records, is passed over.
                        case FastqReaderState.Start:
                            //looking for fastq uid coding character @
                            if (line.Length > 0 && line[0] == '@')
                            {
                                //found character, assume remainder of line is the unique 
                                //identifier for polymer
                                uid = line.Substring(1);
                                state = FastqReaderState.ReadingSeq;
                            }
                            break;

                        // The sequence must fit on a single line; it is kept as is, spaces
                        // included, and upper-cased only when stored.
                        case FastqReaderState.ReadingSeq:
                            ////////////////////////////////////////////////
                            //record line as polymer sequence
                            seqString = line;
                            state = FastqReaderState.Waiting;
                            break;

                        // The first character is read without a length check, so an empty line
                        // here throws, and any other line not starting with '+' throws with its
                        // text.
                        case FastqReaderState.Waiting:
                            //waiting to read in the fastq quality score line
                            if (line[0] != '+')
                            {
                                throw new Exception("Unexpected input: "+line);
                            }
                            state = FastqReaderState.ReadingQScore;
                            break;

                        case FastqReaderState.ReadingQScore:
                            // Only the first record for a uid is kept; a later duplicate is
                            // dropped before its lengths are compared.
                            qualString = line;
                            state = FastqReaderState.Waiting;
                            //read in sequence, duplicate identifiers are ignored
                            if (!_dict.ContainsKey(uid))
                            {
                                    // Each quality character scores one residue, so the lengths
                                    // must match; a mismatch aborts the whole parse rather than
                                    // skipping the record.
                                    if (seqString.Length == qualString.Length)
                                    {
                                        _dict.Add(uid, new string[2] 
                                        { seqString.ToUpper(), qualString });
                                    }
                                    else
                                    {
                                        throw new ArgumentException(
                                            "The quality score and sequence are not"+ 
                                            " the same length.");
                                    }
                            }
                            state = FastqReaderState.Start;
                            break;
                    }
                    line = _sr.ReadLine() ;

                } //end while (line != null)

            } //end using
            
            return _dict;
        }

        /// <summary>Parse a FASTA formatted file into a dictionary of UIDs stored sequence strings</summary>
        public static Dictionary<string, string> ReadFASTA(string fastaString)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            StringBuilder sb = new StringBuilder();
            string key = string.Empty;
            StringReader sr = new StringReader(fastaString);

            using (sr)
            {
                string line = sr.ReadLine(); 
                while (line != null)
                {
                    // Blank lines are skipped without closing the current record, so a sequence
                    // may continue after one.
                    if (line == string.Empty)
                    {
                        line = sr.ReadLine();
                        continue;
                    }
                    else if (line[0] == '>')
                    {
                        //FASTA identifier character encountered
                        if (sb.Length > 0 && !dict.ContainsKey(key))
                        {
                            //Save in dictionary
                            //Convert to upper case
                            dict.Add(key, sb.ToString().ToUpper());
                        }
                        // Before this, the previous record was saved only if it had residues and
                        // its ID was new; the buffer is cleared either way, so a skipped
                        // duplicate's residues never run into the next record.
                        sb.Clear();

                        //Assume everything between '>' and end of line is the unique 
                        //polymer sequence ID
                        key = line.Substring(1).Trim();
                    }
                    else
                    {
                        //read in sequence data
                        //Suppress white spaces
                        foreach (char c in line)
                        {
                            // Whitespace inside sequence lines is dropped, so a sequence wrapped
                            // over lines such as "ACG T" and "ga" joins to "ACGTGA" once
                            // upper-cased.
                            if (!Char.IsWhiteSpace(c))
                            {
                                sb.Append(c);
                            }
                        }
                    }
                    line = sr.ReadLine();
                }

                // If we get here, and stringBuilder is non-empty,
                // we have read in a final sequence.
                if (sb.Length > 0 && !dict.ContainsKey(key))
                {
                    // The last record has no header after it, so it is flushed here under the same
                    // empty and duplicate rules.
                    dict.Add(key, sb.ToString().ToUpper());
                }

            }

            return dict;
        }

        /// <summary>Parse a tab-delimited NPMF file into a collection of position mass functions</summary>
        public static PolymerCollection<PMFEnc, double[]> ReadNPMF(string npmfString)
        {
            // Records go in through AddNewPolymer, so a repeated record ID throws
            // ArgumentException.
            PolymerCollection<PMFEnc, double[]> _pc = 
                new PolymerCollection<PMFEnc, double[]>();
            // Counts lines within the current record: 0 is the header, 1 to 5 the A, G, T, C and
            // gap rows, and 6 the line that closes the record.
            int _state = 0;
            string _uid = string.Empty;
            StringReader _sr = new StringReader(npmfString);
            using (_sr)
            {

                string _line = _sr.ReadLine();
                string[] _entries = null;
                int _cols = 0;
                double[][] _store = null;

                while (_line != null)
                {
                    #region Read record

                    if (_line == string.Empty)
                    {
                        _line = _sr.ReadLine();
                        continue;
                    }

                    // Rows split on tabs only; every row needs at least _cols values after its
                    // label or indexing past the end throws.
                    _entries = _line.Split('\t');

                    //State machine for record
                    if (_state == 0)
                    {
                        // The header's first field is the ID and each further field one position;
                        // e.g. "s1\tp1\tp2" gives _cols 2 and two position arrays.
                        _cols = _entries.Length - 1;
                        _store = new double[_cols][];
                        _uid = _entries[0];
                        _state++;
                    }
                    else if (_state == 1)
                    {
                        #region State machine for reading PMF
                        //Read state 1, Adenines. Note leading tabs were suppressed
                        //by split after '\t' delimiter.
                        if (_entries[0] != "A")
                        {
                            throw new System.Exception(
                            "Unexpected character in file");
                        }
                        for (int j = 0; j < _cols; j++)
                        {
                            // Each position gets five values in row order, A at 0, G at 1, T at 2,
                            // C at 3 and gap at 4; the arrays exist only after the A row, which
                            // the label checks force to come first.
                            _store[j] = new double[5];
                            // The invariant culture makes '.' the decimal separator whatever the
                            // machine locale; e.g. the row "A\t0.1\t0.2" sets slot 0 of position 0
                            // to 0.1 and of position 1 to 0.2.
                            if (!double.TryParse(_entries[j + 1], CultureInfo.InvariantCulture, out _store[j][0]))
                            {
                                throw new System.Exception("Entry cannot be parsed as number.");
                            }
                        }
                        _state++;

                    }
                    else if (_state == 2)
                    {
                        //Read state 2, Guanine
                        if (_entries[0] != "G")
                        {
                            throw new System.Exception(
                            "Unexpected character in file");
                        }
                        for (int j = 0; j < _cols; j++)
                        {
                            if (!double.TryParse(_entries[j + 1], CultureInfo.InvariantCulture, out _store[j][1]))
                            {
                                throw new System.Exception("Entry cannot be parsed as number.");
                            }
                        }
                        _state++;
                    }
                    else if (_state == 3)
                    {
                        //Read state 3, Thymidine
                        if (_entries[0] != "T")
                        {
                            throw new System.Exception(
                            "Unexpected character in file");
                        }
                        for (int j = 0; j < _cols; j++)
                        {
                            if (!double.TryParse(_entries[j + 1], CultureInfo.InvariantCulture, out _store[j][2]))
                            {
                                throw new System.Exception("Entry cannot be parsed as number.");
                            }
                        }
                        _state++;

                    }
                    else if (_state == 4)
                    {
                        //Read state 4, Cytosine
                        if (_entries[0] != "C")
                        {
                            throw new System.Exception(
                            "Unexpected character in file");
                        }
                        for (int j = 0; j < _cols; j++)
                        {
                            if (!double.TryParse(_entries[j + 1], CultureInfo.InvariantCulture, out _store[j][3]))
                            {
                                throw new System.Exception("Entry cannot be parsed as number.");
                            }
                        }
                        _state++;

                    }
                    else if (_state == 5)
                    {//Read state 5, gaps
                        // The fifth row must be labelled with a single dash and carries the gap
                        // values.
                        if (_entries[0] != "-")
                        {
                            throw new System.Exception(
                            "Unexpected character in file");
                        }
                        for (int j = 0; j < _cols; j++)
                        {
                            if (!double.TryParse(_entries[j + 1], CultureInfo.InvariantCulture, out _store[j][4]))
                            {
                                throw new System.Exception("Entry cannot be parsed as number.");
                            }
                        }
                        _state++;
                    }
                    else if (_state == 6)
                    {
                        //Store completed record
                        _pc.AddNewPolymer(_uid, "");
                        // The polymer is created with an empty sequence, then given the parsed
                        // array as its sequence; the closing line's text is never read, and blank
                        // lines do not count, so a record with no non-empty line after its gap row
                        // is not stored.
                        _pc[_uid].Seq = _store;
                        _state = 0;
                    }
                    #endregion
                    _line = _sr.ReadLine();
                }
            }


            #endregion
            return _pc;
        }

        /// <summary>Parse a aligned FASTA file into a dictionary of UIDs mapped to sequence position</summary>
        public static bool ReadFASTA(string fastaString, 
            out Tuple<string,Dictionary<string,int[]>> alignment)
        {
            var dict = new Dictionary<string, int[]>();
            StringBuilder sb = new StringBuilder();
            StringBuilder toReturn = new StringBuilder();
            // Holds one entry per alignment column of the current record, gaps included.
            List<int> store = new List<int>();
            string key = string.Empty;
            StringReader sr = new StringReader(fastaString);

            using (sr)
            {
                string line = sr.ReadLine(); //read first line
                while (line != null)
                {
                    if (line == string.Empty)
                    {
                        line = sr.ReadLine();
                        continue;
                    }
                    else if (line[0] == '>')
                    {
                        //FASTA identifier character
                        if (sb.Length > 0 && !dict.ContainsKey(key))
                        {
                            //Save in dictionary
                            //Convert to upper case
                            dict.Add(key, store.ToArray());
                            toReturn.AppendLine(">" + key);
                            // toReturn rebuilds the record as plain upper-cased FASTA without
                            // gaps, only for records that also went into dict.
                            toReturn.AppendLine(sb.ToString().ToUpper());
                        }
                        sb.Clear();
                        // Both buffers reset together so the position list always matches the
                        // residues of the current record.
                        store.Clear();
                        //Assume everything between '>' and end of line is the unique 
                        //polymer sequence ID
                        key = line.Substring(1).Trim();
                    }
                    else
                    {
                        //read in sequence data
                        foreach (char c in line)
                        {
                            if (!Char.IsWhiteSpace(c))
                            {
                                if (c != '-')
                                {
                                    sb.Append(c);
                                }
                                // Each column records the index of the last residue at or before
                                // it, so a gap repeats the residue to its left and a leading gap
                                // gives -1; e.g. "-AC-G" yields [-1, 0, 1, 1, 2] with residues
                                // "ACG".
                                store.Add(sb.Length - 1);
                            }
                        }
                    }
                    line = sr.ReadLine();
                }

                // If we get here, and stringBuilder is nonempty,
                // we have read in a final sequence.
                if (sb.Length > 0 && !dict.ContainsKey(key))
                {
                    // The final record is flushed here; a record made only of gaps has no residues
                    // and is not saved, as at headers.
                    dict.Add(key, store.ToArray());
                    toReturn.AppendLine(">" + key);
                    toReturn.AppendLine(sb.ToString().ToUpper());
                }

            }

            // The first item is the ungapped FASTA text, the second the ID-to-position maps; true
            // is returned on every path that does not throw.
            alignment = new Tuple<string, Dictionary<string, int[]>>(
                toReturn.ToString(), dict);
            return true;
        }
    }
}
