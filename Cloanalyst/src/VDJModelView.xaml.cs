/*
 * WPF user control bound to a VDJModelViewModel, either newly created or supplied by the caller,
 * which forwards its save-library event to that view model.
 */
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
        /// <summary>
        /// Replacing VM does not update DataContext, so existing bindings keep the earlier view
        /// model.
        /// </summary>
        public VDJModelViewModel VM { get { return vm; } set { vm = value; } }

        public VDJModelView()
        {
            vm = new VDJModelViewModel();
      
            this.DataContext = vm;
            InitializeComponent();
        }
        public VDJModelView(VDJModelViewModel _vm)
        {
            this.vm = _vm;
            this.DataContext = vm;
            InitializeComponent();
            
        }

        private void saveGeneSegmentLibrary(object sender, RoutedEventArgs e) { vm.SaveGeneSegmentLibrary(sender, e); }

    }
}
