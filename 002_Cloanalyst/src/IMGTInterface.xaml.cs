using System.Collections.Generic;
using System.Text;
using System.Windows.Controls;
using CalriVan;

namespace Cloanalyst
{
    /// <summary>
    /// The IMGT tab: shows the annotations in the headers of the IMGT reference sequences in
    /// dependencies\gene segments as a table.
    /// </summary>
    public partial class IMGTInterface : UserControl
    {
        private FileManager fManager;

        public FileManager FManager
        {
            set { fManager = value; }
        }

        public IMGTInterface()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the IMGT reference file and shows its annotation table; returns quietly when
        /// there is no reference file.
        /// </summary>
        public void ReadIMGTReferenceFile()
        {
            var reference = fManager.GetIMGTReferenceCollection();
            if (reference == null) { return; }
            annotationTable.Text = AnnotationTable(reference.Item1);
        }

        /// <summary>
        /// One row per FASTA record, parsed from its IMGT header, below IMGTAnnotation.Header.
        /// A header with fewer than fifteen fields throws ArgumentException.
        /// </summary>
        public static string AnnotationTable(string referenceFasta)
        {
            StringBuilder sb = new StringBuilder(IMGTAnnotation.Header);
            sb.AppendLine();
            foreach (KeyValuePair<string, string> record in SequenceFileReader.ReadFASTA(referenceFasta))
            {
                sb.AppendLine(IMGTAnnotation.ToString(IMGTAnnotation.Parse(record.Key)));
            }
            return sb.ToString();
        }
    }
}
