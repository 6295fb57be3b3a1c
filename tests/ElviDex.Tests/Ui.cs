using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Runs test bodies on one WinForms UI thread with its message loop, as the desktop runs its forms.
/// Mono's WinForms keeps one display per process, so every test shares this thread.
/// </summary>
static class Ui
{
    /// <summary>
    /// Lazy, so the UI thread is started once per process, on the first Run.
    /// </summary>
    static readonly Lazy<SynchronizationContext> Thread = new Lazy<SynchronizationContext>(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new System.Threading.Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            // The context is handed back before Application.Run blocks; posts wait in the queue
            // until the loop runs.
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    public static void Run(Func<Task> body, int seconds = 120)
    {
        var done = new TaskCompletionSource<bool>();
        Thread.Value.Post(async delegate
        {
            try { await body(); done.SetResult(true); } catch (Exception error) { done.SetException(error); }
            finally { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose(); }
        }, null);
        // Blocks the test thread; if the body takes longer than the given seconds, the body itself
        // keeps running.
        if (Task.WhenAny(done.Task, Task.Delay(seconds * 1000)).Result != done.Task) throw new TimeoutException("the UI test did not end");
        // Rethrows the body's own exception rather than an AggregateException.
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Waits, with the message loop running, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 30, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        // Polls every 100 ms; run from the UI thread, the condition is checked there, between
        // messages.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("the condition at line " + line + " was not reached");
    }

    public static System.Collections.Generic.IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T) yield return (T)child;
            foreach (var inner in All<T>(child)) yield return inner;
        }
    }

    /// <summary>
    /// Depth first: returns the first match in control order, or null when there is none.
    /// </summary>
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
