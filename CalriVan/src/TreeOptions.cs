/*
 * Declares command-line options that the CommandLine library parses into properties; only the
 * alignment option is required.
 */
using CommandLine;

namespace CalriVan
{
    public class TreeOptions
    {
        [Option('A', "alignment", Required = true)]
        public string Alignment { get; set; }
        [Option('W', "weights", Required = false, HelpText = "weights")]
        public string Weights { get; set; }
        [Option('C', "category", Required = false, HelpText = "weights")]
        public string Category { get; set; }
        [Option('U', "usertree", Required = false, HelpText = "user tree in Neuick format" )]
        public string UserTree { get; set; }
        [Option('S', "siterates", Required = false, HelpText = "site rates as double array" )]
        public double[] SiteRates { get; set; }
        /// <summary>
        /// Defaults to an empty string, so Flags is not null when the option is absent.
        /// </summary>
        [Option('F', "flags", Required = false)]
        public string Flags { get; set; } = "";
    }
}
