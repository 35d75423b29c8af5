/*
 * Turns the |-separated description lines of an IMGT reference FASTA into tab-separated rows.
 * Parse maps the first fifteen fields onto the public string fields, folding the partial field
 * into two flags. ToString writes those values back in Header's column order, and AnnotationTable
 * runs every FASTA header through Parse and then ToString. ToStringForIg instead splits the gene
 * name with parseName into family, gene and allele, and writes rows in IgHeader's column order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalriVan;

namespace Cloanalyst
{
    /* 
     * IMGT gene-table description line (fasta format).
     * The different fields are separated by | (vertical bar).
     *
	1. UID

	2. Name: the gene name.

	3. Species

	4. Functionality

	5. F5

	6. Start and End

	7. #nt: the number of nucleotides.

	8. Codon start

	9. #added 5'

	10. #added 3'

	11. #corrected

	12. #Amino acids

	13. #Characters

	14. Partial: "partial in 5'", "partial in 3'" or "partial in 5' and in 3'".

	15. Complement
     *  */
    public class IMGTAnnotation
    {
        /// <summary>
        /// Sixteen columns, one per value ToString writes; the single partial field appears here as
        /// two boolean columns.
        /// </summary>
        public static string Header = "UID\tName\tSpecies\tFunctionality\tF5\tStart and End\t#nt\tCodon Start\t#added 5'\t#added 3'\t#corrected\t#Amino acids\t#Characters\tPartial5'\tPartial3'\tComplement";
        /// <summary>
        /// Column order of ToStringForIg rows; the two IsComplete columns hold the negated partial
        /// flags.
        /// </summary>
        public static string IgHeader = "UID\tSpecies\tLocus\tSegment\tName\tFamilyName\tGeneName\tAllele\tFunctionality\tIsComplete5Prime\tIsComplete3Prime";

		#region description fields
        /// <summary>
        /// Every description field except the two partial flags keeps the raw text of its field,
        /// numbers included, without conversion.
        /// </summary>
        public string UID = null;
        public string Name = null;
        public string Species = null;
        public string Functionality = null;
        public string F5 = null;
        public string StartAndEndPositions = null;
        public string NumberOfNucleotides = null;
        public string CodonStart = null;
        public string NTAdded5p = null;
        public string NTAdded3p = null;
        public string NTCorrected = null;
        public string NAminoAcids = null;
        public string NCharacters = null;
        public bool IsPartial5p = false;
        public bool IsPartial3p = false;
        public string IsComplement = null;
        public string DUMMY = null;
		#endregion description fields


        public static IMGTAnnotation Parse(string descriptor)
        {
            string[] fields = descriptor.Split('|');
            // Fewer than fifteen fields throws ArgumentException, which AnnotationTable catches;
            // fields past the fifteenth are ignored.
            if (fields.Length < 15)
                throw new ArgumentException("The descriptor is malformed.");
            // Only the three exact partial phrases set flags: the combined phrase sets both, and
            // any other text leaves both false.
            return new IMGTAnnotation()
            {
                UID = fields[0],
                Name = fields[1],
                Species = fields[2],
                Functionality = fields[3],
                F5 = fields[4],
                StartAndEndPositions = fields[5],
                NumberOfNucleotides = fields[6],
                CodonStart = fields[7],
                NTAdded5p = fields[8],
                NTAdded3p = fields[9],
                NTCorrected = fields[10],
                NAminoAcids = fields[11],
                NCharacters = fields[12],
                IsPartial5p = fields[13] == "partial in 5'" | fields[13] == "partial in 5' and in 3'",
                IsPartial3p = fields[13] == "partial in 3'" | fields[13] == "partial in 5' and in 3'",
                IsComplement = fields[14],
            };
        }

        public static string ToString(IMGTAnnotation annotation)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(annotation.UID);
            sb.Append("\t" + annotation.Name);
            sb.Append("\t" + annotation.Species);
            sb.Append("\t" + annotation.Functionality);
            sb.Append("\t" + annotation.F5);
            sb.Append("\t" + annotation.StartAndEndPositions);
            sb.Append("\t" + annotation.NumberOfNucleotides);
            sb.Append("\t" + annotation.CodonStart);
            sb.Append("\t" + annotation.NTAdded5p);
            sb.Append("\t" + annotation.NTAdded3p);
            sb.Append("\t" + annotation.NTCorrected);
            sb.Append("\t" + annotation.NAminoAcids);
            sb.Append("\t" + annotation.NCharacters);
            // Booleans print as True or False.
            sb.Append("\t" + annotation.IsPartial5p.ToString());
            sb.Append("\t" + annotation.IsPartial3p.ToString());
            sb.Append("\t" + annotation.IsComplement);
            return sb.ToString();
        }

        /// <summary>
        /// The IMGT tab's table: one row per FASTA record, parsed from its IMGT header, below
        /// Header; a malformed header is shown with the parse message.
        /// </summary>
        public static string AnnotationTable(string referenceFasta)
        {
            StringBuilder sb = new StringBuilder(Header);
            sb.AppendLine();
            // Only each record's key is used, as the descriptor; the value is ignored.
            foreach (KeyValuePair<string, string> record in SequenceFileReader.ReadFASTA(referenceFasta))
            {
                try
                {
                    sb.AppendLine(ToString(Parse(record.Key)));
                }
                catch (ArgumentException e)
                {
                    // A malformed header still gets a row, holding the raw key followed by the
                    // exception message, so one bad record does not stop the table.
                    sb.AppendLine(record.Key + "\t" + e.Message);
                }
            }
            return sb.ToString();
        }

		private static char[] delimiter = new char[]{'-', '/'};

        public static string ToStringForIg(IMGTAnnotation annotation)
        {
			// parseName always returns three entries, any of which may be empty.
			string[] parsedName = parseName(annotation.Name);

            StringBuilder sb = new StringBuilder();
            sb.Append(annotation.UID);
            sb.Append("\t" + annotation.Species);
            // Locus and segment are the third and fourth characters of the family name, for
            // example H and V for IGHV1; a family name shorter than four characters makes this
            // indexing throw.
            sb.Append("\t" + parsedName[0][2]);	//	locus
            sb.Append("\t" + parsedName[0][3]);	//	segment

            sb.Append("\t" + annotation.Name);
            sb.Append("\t" + parsedName[0]);	//	familyName
            sb.Append("\t" + parsedName[1]);	//	geneName
            sb.Append("\t" + parsedName[2]);	//	allele
            sb.Append("\t" + annotation.Functionality);
            sb.Append("\t" + (!annotation.IsPartial5p).ToString());
            sb.Append("\t" + (!annotation.IsPartial3p).ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Splits a gene name into family, gene and allele, taking the first slash as the family
        /// boundary, else the first dash, else the first asterisk. For IGHV3-30-3*01, rest becomes
        /// -30.3*01 and the result is IGHV3, -30.3, 01. A name with none of these separators comes
        /// back whole with two empty strings.
        /// </summary>
        private static string[] parseName(string name)
        {
			int index = name.IndexOf('/');	//	separated by a forward slash
			string familyName;
			string rest;

			if (index < 0)
			{
				index = name.IndexOf('-');	//	separated by a dash
				if (index < 0)
				{
					index = name.IndexOf('*');	//	separated by an asterisk
					if (index < 0)
					{
						return new string[]{name, "", ""};
					}
					// With only an asterisk, rest starts at it, so IGHJ4*02 gives an empty gene
					// and allele 02.
					rest = name.Substring(index);
				}
				else
				{
					// Later dashes become dots so the gene part holds one dash; the slash branch
					// below keeps its separator and any dashes unchanged.
					rest = "-" + name.Substring(index + 1).Replace('-', '.');
				}
				familyName = name.Substring(0, index);
			}
			else
			{
				familyName = name.Substring(0, index);
				rest = name.Substring(index);
			}

			// A missing asterisk leaves the allele empty.
			index = rest.IndexOf('*');	//	allele prefixed by an asterisk

			if (index < 0)
			{
				return new string[]{familyName, rest, ""};
			}

			string allele = rest.Substring(index + 1);
			// The asterisk itself is dropped from both parts.
			rest = rest.Substring(0, index);

			return new string[]{familyName, rest, allele};
        }

		public IMGTAnnotation()
		{
		}
    }
}
