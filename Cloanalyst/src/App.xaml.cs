using System.Windows;

namespace Cloanalyst
{
    /// <summary>
    /// The program's start: opens MainWindow (StartupUri in App.xaml).
    /// </summary>
    public partial class App : Application
    {
    }
}
