using System;
using System.Threading;
using System.Windows;

namespace ICM
{
    /// <summary>
    /// The program's start: the main window is made first, because the core reads its version
    /// (ICMGlobals.AppInit); then the core, the theme and the database objects; then the window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The core traps unhandled exceptions only when it is made on the thread of this name.
            Thread.CurrentThread.Name = "Main Thread";
            ICM.MainWindow Main = new ICM.MainWindow();
            try
            {
                ICMGlobals.AppInit();
            }
            catch (Exception ex)
            {
                // The core refused to start (its signature check among others): no theme object
                // exists to report through, so the message is shown plainly.
                MessageBox.Show(ex.Message, Main.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
            Main.Show();
        }
    }
}
