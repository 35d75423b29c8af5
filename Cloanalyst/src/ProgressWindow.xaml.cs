/*
 * Progress window whose close method may be called from any thread.
 */
using System.Windows;

namespace Cloanalyst
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }

        public void closeWindow()
        {
            // Off the UI thread, the call is re-sent synchronously through the dispatcher and then
            // returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(
                    () =>
                    {
                        closeWindow();
                    });

                return;
            }

            Close();
        }
    }
}
