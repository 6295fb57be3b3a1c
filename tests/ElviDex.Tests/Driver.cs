extern alias desktop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using desktop::ElviDex.Foundation;
using Xunit;

/// <summary>
/// Runs one desktop scenario in a process of its own: the Win32 stand-in replaces Mono's named
/// events when it loads, which a test host that used events before can no longer take, so the
/// scenarios that start GameHost run here, with the stand-in loaded first.
/// </summary>
static class Driver
{
    static readonly Dictionary<string, Func<Task>> Scenarios = new Dictionary<string, Func<Task>>
    {
        { "probe", GameTests.RunProbe },
        { "launch", GameTests.RunLaunch },
        { "gifttest", GiftTestTests.RunGiftTest },
    };

    static int Main(string[] args)
    {
        desktop::ElviDex.Runtime.ProcessInstance.Running("Update");
        try { Ui.Run(Scenarios[args[0]], 150); return 0; }
        catch (Exception error) { Console.Error.WriteLine(error); return 1; }
    }

    /// <summary>Runs a scenario as a child process with its own data and Win32 state.</summary>
    public static void Run(string scenario, string livePage = null)
    {
        var start = new ProcessStartInfo("mono", "\"" + typeof(Driver).Assembly.Location + "\" " + scenario)
        {
            UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        };
        start.EnvironmentVariables["ELVIDEX_WIN32_ROOT"] = Temp.Folder();
        start.EnvironmentVariables["ELVIDEX_CLIENT_DATA_ROOT"] = Temp.Folder();
        start.EnvironmentVariables["ELVIDEX_WEBVIEW2_PAGE"] = livePage ?? "";
        using (var process = Process.Start(start))
        {
            var errors = process.StandardError.ReadToEndAsync();
            var ended = process.WaitForExit(180000);
            if (!ended) process.Kill();
            Assert.True(ended && process.ExitCode == 0, scenario + " failed: " + errors.Result);
        }
    }
}
