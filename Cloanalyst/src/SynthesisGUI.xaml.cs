/*
 * Code-behind for a user control that forwards its Go button to a SynthesisGUIConnector, which
 * also serves as the data context for the control's bindings.
 */
using System.Windows;
using System.Windows.Controls;


namespace Cloanalyst
{
    /// <summary>
    /// Interaction logic for SynthesisGUI.xaml
    /// </summary>
    public partial class SynthesisGUI : UserControl
    {
        private SynthesisGUIConnector sgc;
        public SynthesisGUIConnector SGC
        {
            get
            {
                return sgc;
            }
            set
            {
                sgc = value;
                // Bindings in the XAML resolve against the connector, so assigning SGC is what
                // connects the controls to the engine's settings.
                DataContext = sgc;
            }
        }
        
        public SynthesisGUI()
        {
            InitializeComponent();
        }
        
        private void goButton_Click(object sender, RoutedEventArgs e)
        {

            // SGC must be assigned before this button is used, since sgc has no default value.
            sgc.Go();
        }

        private void fromTree_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
