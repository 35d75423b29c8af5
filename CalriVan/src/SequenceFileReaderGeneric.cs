using System;
using System.Linq;
using System.Text;
using System.IO;

namespace CalriVan
{
    /// <summary>Static methods for reading and parsing FASTA/FASTQ sequences</summary>
    /// <typeparam name = "U"> The monomer encoder type</typeparam>
    /// <typeparam name = "T"> The native encoder type</typeparam>
    public static class SequenceFileReader<U,T>
        where U : MonomerEncoder<T>, new()
    {

        /// <summary>Parse a nucleotide containing FastQ file stream into a collection</summary>
        public static PolymerCollection<U,T> ReadFASTQ(Stream stream)
        {
            PolymerCollection<U, T> pc = new PolymerCollection<U,T>();
            //Offset for interpreting the sequence data...
            int offset = -33;

            FastqReaderState state = FastqReaderState.Start;

            string uid = string.Empty;
            StringBuilder sequence = new StringBuilder();
            byte[] quality = null;
            uint count = 0;

            using (StreamReader sr = new StreamReader(stream))
            {
                string line = sr.ReadLine()?.Trim();

                while (line != null)
                {
                    //State machine to read lines of fastq file. Sequences are converted to uppercase.
                    switch (state)
                    {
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
                        case FastqReaderState.ReadingSeq:
                            sequence = new StringBuilder();
                            for (int i = 0; i < line.Length; i++)
                            {
                                sequence.Append(line[i]);
                            }
                            state = FastqReaderState.Waiting;
                            break;
                        case FastqReaderState.Waiting:
                            //waiting to read in the fastq quality score line
                            if (line[0] != '+')
                            {
                                throw new Exception("Unexpected input: " + line);
                            }
                            state = FastqReaderState.ReadingQScore;
                            break;
                        case FastqReaderState.ReadingQScore:
                            quality = new byte[line.Length];
                            //read in quality scores
                            for (int i = 0; i < line.Length; i++)
                            {
                                quality[i] = 
                                    (byte)(line[i] + offset);
                            }
                            state = FastqReaderState.Waiting;
                            // For a repeated UID the first record is kept. Records whose sequence
                            // and quality lengths differ are dropped silently.
                            if (!pc.Contains(uid))
                            {
                                //records whose sequence and quality lengths differ are skipped
                                if (sequence.Length == quality.Length)
                                {
                                    pc.AddMember(new Polymer<U,T>(uid, sequence.ToString().ToUpper()) 
                                    { Qual = quality });
                                }
                            }
                            count++;
                            //reset
                            state = FastqReaderState.Start;
                            break;


                    }
                    line = sr.ReadLine();
                }
            }
            return pc;
        }

        /// <summary>Parse a FASTA file stream into a collection</summary>
        public static PolymerCollection<U, T> ReadFASTA(Stream stream)
        {
            PolymerCollection<U,T> pc = new PolymerCollection<U,T>();
            StringBuilder sb = new StringBuilder();
            string key = string.Empty;

            using (StreamReader sr = new StreamReader(stream))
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
                        if (sb.Length > 0 && !pc.Contains(key))
                        {
                            //Save in dictionary
                            //Convert to upper case
                            pc.AddMember(new Polymer<U,T>(key, sb.ToString().ToUpper()));
                        }
                        sb.Clear();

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
                                sb.Append(c);
                            }
                        }
                    }
                    line = sr.ReadLine();
                }

                // This final flush catches a last record that has no following header.
                if (sb.Length > 0)
                {
                    if (!pc.Contains(key))
                    {
                        pc.AddMember(new Polymer<U, T>(key, sb.ToString().ToUpper()));
                    }
                }

            }
            return pc;
        }
    }
}
