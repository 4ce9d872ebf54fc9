/*
 * Starts the WPF application and opens the main window after the base startup.
 */
using System.Windows;

namespace RSA911EditChecker
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
