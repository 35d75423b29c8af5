using System.Windows;
using System.Windows.Controls;


namespace Cloanalyst
{
    /// <summary>
    /// Interaction logic for VDJModelView.xaml
    /// </summary>
    public partial class VDJModelView : UserControl
    {
        private VDJModelViewModel vm;

        #region Constructors
        
        public VDJModelView()
        {
            InitializeComponent();
            // The view model is created here and exposed through VM, so the main window can inject
            // its providers after construction.
            this.vm = new VDJModelViewModel();
            this.DataContext = this.vm;
        }
        
        #endregion

        public VDJModelViewModel VM
        {
            get
            {
                return this.vm;
            }
        }
    }
}
