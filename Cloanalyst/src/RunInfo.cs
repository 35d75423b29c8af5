/*
 * Holds the settings and results of one analysis run and formats them as one tab-separated row
 * whose 18 columns line up with Header.
 */
using System;
using System.Text;
using CalriVan;
using ARALib;

namespace Cloanalyst
{
    public struct RunInfo
    {
        // output directory
        public string OutputDirectory;
        
        public string FileName;

        // nucleotide sequences
        public int NSequences;



        public bool Complement;
        public int MinLength;
        public string Species;
        public ChainType Chain;

        // gene segment library version
        public string GeneSegmentLibraryVersion;



        public GapProbabilities GapProbabilities;
        


        public double ProbMutation;
        public double ExcThreshold;

        public int MaxCount;
        public int NThreads;


        // Run version
        public string Version;


        // Results
        public string ID;
        public TimeSpan ElapsedTime;
        public DateTime DateTime;
        public string CloanalystBuildNumber;


        /// <summary>
        /// Writes the identifier, date and time, then the input and model settings, the four gap
        /// probabilities, the threshold and count, and finally the build number and a line break.
        /// OutputDirectory, NThreads, Version and ElapsedTime are not written.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // General run info
            sb.Append(ID);
            // The date separator in MM/dd/yyyy and the short time pattern t both follow the
            // current culture, as does the text of the doubles appended below.
            sb.Append("\t" + string.Format("{0:MM/dd/yyyy}", DateTime));
            sb.Append("\t" + string.Format("{0:t}", DateTime));
            sb.Append("\t" + FileName);
            sb.Append("\t" + Complement);
            sb.Append("\t" + MinLength);
            sb.Append("\t" + Species);
            sb.Append("\t" + Chain);
            sb.Append("\t" + GeneSegmentLibraryVersion);
            sb.Append("\t" + NSequences);

            sb.Append("\t" + ProbMutation);
            sb.Append("\t" + GapProbabilities.OpenInsertionProbability);
            sb.Append("\t" + GapProbabilities.ContinueInsertionProbability);
            sb.Append("\t" + GapProbabilities.OpenDeletionProbability);
            sb.Append("\t" + GapProbabilities.ContinueDeletionProbability);
            sb.Append("\t" + ExcThreshold);
            sb.Append("\t" + MaxCount);

            sb.Append("\t" + CloanalystBuildNumber);
            sb.AppendLine();

            return sb.ToString();
        }


        /// <summary>
        /// The column order must stay in step with ToString; adding a value to one without the
        /// other shifts every later column.
        /// </summary>
        public static string Header = "Identifier\tDate\tTime\tFilename\tComplement\tMinLength\tSourceSpecies\tLocus\tGeneSegmentLibrary\t#Sequences\tProbMutation\tProbOpenInsertion\tProbContInsertion\tProbOpenDeletion\tProbContDeletion\tExcThreshold\tMaxCount\tBuild.Number\r\n";
    }
}
