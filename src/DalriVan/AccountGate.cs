#pragma warning disable CS1591, CS1587, CS0078, CS0162, CS0168, CS0169, CS0219

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Threading;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Linq;
using Size = System.Windows.Size;
using Timer = System.Threading.Timer;
using Button     = System.Windows.Controls.Button;
using Panel      = System.Windows.Controls.Panel;
using TextBox    = System.Windows.Controls.TextBox;
using CheckBox   = System.Windows.Controls.CheckBox;
using ComboBox   = System.Windows.Controls.ComboBox;
using ProgressBar= System.Windows.Controls.ProgressBar;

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
