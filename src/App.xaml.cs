/*
 * Starts the program: one MainWindow over the settings kept by LocalSettings. MainWindow's
 * constructor takes the settings store, so the window is created here rather than by StartupUri.
 */
using System.Windows;

namespace IxleTro.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow(new LocalSettings()).Show();
    }
}
