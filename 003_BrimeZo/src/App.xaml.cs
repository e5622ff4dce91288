using System.Windows;

namespace BrimeZo
{
    /// <summary>The viewer: a main window with one tab a recording folder; folders given on the command line open at start.</summary>
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            MainWindow w = new MainWindow();
            w.Show();
            foreach (string folder in e.Args)
                w.OpenFolder(folder);
        }
    }
}
