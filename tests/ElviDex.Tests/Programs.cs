using System;
using System.Diagnostics;
using System.IO;

/// <summary>Starts the built programs in out/ under mono, as a user does.</summary>
static class Programs
{
    public static readonly string Out = FindOut();

    static string FindOut()
    {
        // Walks up from the test binaries to the first folder holding out/GameHost.exe, and throws
        // once the file system root is passed.
        for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "out", "GameHost.exe"))) return Path.Combine(folder.FullName, "out");
        throw new FileNotFoundException("out/ with the built programs");
    }

    public static Process Start(string exe, string arguments, string win32Root, string input = null, string dataRoot = null)
    {
        // The exe path is quoted so that spaces in it survive as a single argument to mono.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, exe) + "\" " + arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Out
        };
        start.EnvironmentVariables["ELVIDEX_WIN32_ROOT"] = win32Root;
        if (dataRoot != null) start.EnvironmentVariables["ELVIDEX_CLIENT_DATA_ROOT"] = dataRoot;
        var process = Process.Start(start);
        if (input != null) process.StandardInput.Write(input);
        // Standard input is always closed, so the program sees end of input after the given text,
        // or at once when none is given.
        process.StandardInput.Close();
        return process;
    }
}
