// Stand-in for the outside .NET Bio library (not on NuGet): the sequence interface, the FASTA
// parser and the string conversion the project calls.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Bio
{
    /// <summary>A named biological sequence.</summary>
    public interface ISequence
    {
        string ID { get; }
    }

    /// <summary>A sequence read from text, symbols kept as written.</summary>
    internal class TextSequence : ISequence
    {
        public TextSequence(string id, string symbols)
        {
            ID = id;
            Symbols = symbols;
        }

        public string ID { get; private set; }

        public string Symbols { get; private set; }
    }
}

namespace Bio.Extensions
{
    public static class SequenceExtensions
    {
        /// <summary>The symbols of the sequence as a string.</summary>
        public static string ConvertToString(this ISequence sequence)
        {
            return ((TextSequence)sequence).Symbols;
        }
    }
}

namespace Bio.IO.FastA
{
    /// <summary>
    /// Reads FASTA text. A record starts at a line beginning with '>', whose rest is the ID,
    /// verbatim; the following lines up to the next '>' are joined into the sequence. Blank lines
    /// are skipped, case is kept and any symbol is accepted.
    /// </summary>
    public class FastAParser
    {
        /// <summary>Parses every record in the stream, which is left open.</summary>
        public IEnumerable<ISequence> Parse(Stream stream)
        {
            List<ISequence> sequences = new List<ISequence>();
            string id = null;
            StringBuilder symbols = new StringBuilder();
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    if (line[0] == '>')
                    {
                        if (id != null)
                        {
                            sequences.Add(new TextSequence(id, symbols.ToString()));
                        }
                        id = line.Substring(1);
                        symbols.Clear();
                    }
                    else
                    {
                        symbols.Append(line);
                    }
                }
            }
            if (id != null)
            {
                sequences.Add(new TextSequence(id, symbols.ToString()));
            }
            return sequences;
        }
    }
}

namespace Bio.Algorithms.Alignment
{
    /// <summary>The project imports this namespace but uses nothing from it.</summary>
    internal static class NamespaceAnchor
    {
    }
}
