using System.Windows.Controls;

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
            annotationTable.Text = IMGTAnnotation.AnnotationTable(reference.Item1);
        }
    }
}
