/*
 * Shows the main window at startup with the command-line arguments.
 */
using System.Windows;

namespace CalraLia.Windows;

public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e) => new MainWindow(e.Args).Show();
}
