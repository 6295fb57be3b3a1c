using System.Windows;

namespace DalriVan
{
// AccountGate — ประตูบัญชีก่อนเปิดแอป
public static class AccountGate
{
    public static void Run(Application app)
    {
        // Explicit shutdown keeps the app alive after the login dialog closes, since otherwise
        // closing the only window would end it before the shell opens.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        app.Startup += (s, e) =>
        {
            if (AccountConfig.Current.Enabled)
            {
                var login = new LoginWindow();
                // A failed or cancelled sign-in must end the app explicitly, because
                // OnExplicitShutdown would otherwise leave it running with no window.
                if (!login.Show()) { app.Shutdown(); return; }
            }
            var shell = new LauncherShell();
            app.MainWindow = shell;
            // Shutdown mode switches only after the shell is the main window, so closing the shell
            // ends the app.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            shell.Show();
        };
        app.Run();
    }
}
}
