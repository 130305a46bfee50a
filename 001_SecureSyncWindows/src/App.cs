using System.Windows;

namespace SecureSync.Windows;

internal static class App
{
    // MainWindow only hides on Closing; its Exit() ends the application.
    [STAThread]
    private static void Main() => new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run(new MainWindow());
}
