/*
 * Dialog window that shows the current gene segment names and lets the user enter a new name or
 * skip. Callers fill the list through Names, read NewName and set StatusIndicator; both buttons
 * close the dialog with a true result, and Skip tells them apart.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cloanalyst
{
    /// <summary>
    /// Interaction logic for GeneSegmentAdder.xaml
    /// </summary>
    public partial class GeneSegmentAdder : Window
    {
        public bool Skip = false;
        public string Names
        {
            // Appends rather than replaces, so callers add separators themselves and call
            // ClearNames before refilling.
            set { CurrentNamesTextBox.Text += value; }
        }
        public string NewName
        {
            get { return NewNameTextBox.Text; }
            set { NewNameTextBox.Text = value; }
        }
        public void ClearNames()
        {
            CurrentNamesTextBox.Clear();
        }
        public string StatusIndicator
        {
            get { return StatusIndicatorBlock.Text; }
            set { StatusIndicatorBlock.Text = value; }
        }
        public GeneSegmentAdder()
        {
            InitializeComponent();

            NewNameTextBox.Clear();
            ClearNames();
        }
        private void Process_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves both buttons, and it recognises skipping only by the button's
            // name "skipButton".
            if ((sender as Button).Name == "skipButton")
            {
                Skip = true;
            }
            // DialogResult is true even for skip, so callers must check Skip rather than the
            // dialog result.
            DialogResult = true;
            Close();
        }

    }
}
