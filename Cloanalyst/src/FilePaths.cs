using Cloanalyst.database;
using System.Data.Entity;
using System.Windows;

namespace Cloanalyst
{
    /// <summary>
    /// Defines the FilePath paths variables 
    /// </summary>
    public enum FilePaths
    {
        /// <summary>
        /// Data directory that configuration files and temporary files are stored under that are required for Cloanalyst 
        /// </summary>
        Base,
        /// <summary>
        /// Where the output and configuation files will be saved as determined by the set output directory
        /// </summary>
        Output,

        /// <summary>
        /// The path file for the gene segment (leave default unless you know what you are doing).
        /// </summary>
        GeneSegments,

        /// <summary>
        /// The path to the mutation model (leave default unless you know what you are doing)
        /// </summary>
        MutationModel,

        /// <summary>
        /// The path to the recombination model (leave default unless you know what you are doing)
        /// </summary>
        RecombinationModel,
        /// <summary>
        /// Unused
        /// </summary>
        Other
    }
}
