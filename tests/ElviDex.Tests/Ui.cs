using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>Runs a test body on a WinForms UI thread with its message loop, as the desktop runs its forms.</summary>
static class Ui
{
    public static void Run(Func<Task> body, int seconds = 120)
    {
        Exception failure = null;
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            var loop = new ApplicationContext();
            context.Post(async delegate
            {
                try { await body(); } catch (Exception error) { failure = error; }
                finally { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose(); loop.ExitThread(); }
            }, null);
            Application.Run(loop);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(seconds * 1000)) throw new TimeoutException("the UI test did not end");
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Waits, with the message loop running, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("the condition was not reached");
    }

    public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            var found = child as T;
            if (found != null && (match == null || match(found))) return found;
            found = Find(child, match);
            if (found != null) return found;
        }
        return null;
    }
}
