using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using ElviDex.StandIn;
using Xunit;

/// <summary>The launcher as a user starts it, against a central stand-in of its own that names a release.</summary>
public class LauncherStartTests
{
    const string Origin = "http://127.0.0.1:36550";
    /// <summary>
    /// The members of a full release; the test below leaves out ElviDex.exe.config to build one
    /// that must be rejected.
    /// </summary>
    static readonly string[] DesktopFiles = { "ElviDex.exe", "ElviDex.exe.config", "languages.json", "live-page.js", "probe.zip", "probe.manifest.json",
        "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "GameHost.exe", "GameHost.exe.config", "libelvidexwin32.so" };
    readonly string data = Temp.Folder(), win32 = Temp.Folder();

    /// <summary>A release zip of the built desktop files; replace names a member whose content comes from another file.</summary>
    static string Release(string skip = null, string replace = null, string with = null)
    {
        var zip = Path.Combine(Temp.Folder(), "release.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in DesktopFiles.Where(n => n != skip))
                archive.CreateEntryFromFile(Path.Combine(Programs.Out, name == replace ? with : name), name);
        return zip;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the whole zip, the form that state.json records.
    /// </summary>
    static string Hash(string file) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant(); }

    static Central Serve(string zip, int revision)
    {
        var json = new JavaScriptSerializer();
        // The seed is rewritten into a temp folder, so the relative package paths are made
        // absolute under out/central.
        var seed = json.DeserializeObject(File.ReadAllText(Path.Combine(Programs.Out, "central", "central-data.json"))) as System.Collections.Generic.Dictionary<string, object>;
        foreach (System.Collections.Generic.Dictionary<string, object> game in (object[])seed["games"])
            if (game.ContainsKey("package")) game["package"] = Path.Combine(Programs.Out, "central", (string)game["package"]);
        // The revision must rise between serves; the rollback test serves 2 and then 3.
        seed["release"] = new { zip, version = "1.1.0", revision };
        var file = Path.Combine(Temp.Folder(), "central-data.json");
        File.WriteAllText(file, json.Serialize(seed));
        var central = new Central(file);
        central.Start(Origin + "/", "http://127.0.0.1:36551/");
        return central;
    }

    dynamic Launch()
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Programs.Out, "BoxStart.exe") + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["ELVIDEX_WIN32_ROOT"] = win32;
        start.EnvironmentVariables["ELVIDEX_CLIENT_DATA_ROOT"] = data;
        start.EnvironmentVariables["ELVIDEX_CENTRAL_ORIGIN"] = Origin;
        try
        {
            using (var launcher = Process.Start(start))
            {
                // Allows two minutes; the launcher must exit with 0 even when it rolls back or
                // rejects a release.
                Assert.True(launcher.WaitForExit(120000));
                Assert.Equal(0, launcher.ExitCode);
            }
            // Exactly one state.json is expected anywhere below box-releases.
            var state = Directory.GetFiles(Path.Combine(data, "box-releases"), "state.json", SearchOption.AllDirectories).Single();
            return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(state));
        }
        finally { StopDesktops(); }
    }

    /// <summary>Ends the desktops that this test's launcher started.</summary>
    void StopDesktops()
    {
        foreach (var process in Process.GetProcesses())
            try { if (File.ReadAllText("/proc/" + process.Id + "/environ").Contains("ELVIDEX_CLIENT_DATA_ROOT=" + data + "\0")) { process.Kill(); process.WaitForExit(10000); } } catch { }
    }

    [Fact]
    public void NamedReleaseIsInstalledAndStartedAndABrokenNextOneRollsBackToIt()
    {
        var good = Release();
        using (Serve(good, 2))
        {
            var state = Launch();
            Assert.Equal(Hash(good), state["good"]);
            // The release is unpacked into box-releases/<the first subfolder>/<zip hash>/.
            Assert.True(File.Exists(Path.Combine(data, "box-releases", Directory.GetDirectories(Path.Combine(data, "box-releases"))[0].Split('/').Last(), Hash(good), "ElviDex.exe")));
        }
        // The next release's desktop ends before it is ready (the WPF launcher, which stops at once
        // under Mono): the launcher falls back to the last good one.
        var broken = Release(replace: "ElviDex.exe", with: "dalrivan/DalriVan-Launcher.exe");
        using (Serve(broken, 3))
        {
            var state = Launch();
            // The failures are serialized to JSON so the hash can be searched for without knowing
            // their shape.
            Assert.Contains(Hash(broken), new JavaScriptSerializer().Serialize(state["failures"]));
            Assert.Equal(Hash(good), state["good"]);
        }
    }

    [Fact]
    public void ReleaseMissingARequiredFileIsRejectedAndTheBundledDesktopStarts()
    {
        var incomplete = Release(skip: "ElviDex.exe.config");
        using (Serve(incomplete, 2))
        {
            var state = Launch();
            Assert.Contains(Hash(incomplete), ((object[])state["rejectedPackages"]).Cast<string>());
            Assert.Equal("bundled", state["good"]);
        }
    }
}
