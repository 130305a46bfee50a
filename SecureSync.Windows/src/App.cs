using System.Windows;

namespace SecureSync.Windows;

internal static class App
{
    // MainWindow only hides on Closing; its Exit() ends the application.
    [STAThread]
    private static void Main()
    {
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var window = new MainWindow();
        // At sign-in (--startup) the window still loads, for its hotkey, clipboard listener and tray icon, then stays in the tray.
        if (Environment.GetCommandLineArgs().Contains("--startup")) window.Loaded += (_, _) => window.Hide();
        application.Run(window);
    }
}
