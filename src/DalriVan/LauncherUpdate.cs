/*
 * Self-updates the launcher across two processes. Check reads the release manifest, and when it
 * lists a higher version it installs that payload through Updater. It then starts a temporary copy
 * of the new executable with --apply-launcher, this process id, the install folder and the payload
 * folder. That copy runs Handle, which waits for this process to exit, calls Apply to copy the
 * payload over the install folder with backup and rollback, and starts the updated launcher. Test
 * checks the version rule, the parent wait and Apply's rollback and file filter against scratch
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalriVan;

public static class LauncherUpdate
{
    public const string Version = "2.0.9";
    public const string ManifestUrl = "https://launcher-updates.example/release-manifests/launcher.json";

    /// <summary>
    /// Compares as System.Version, so a malformed string throws; for example "2.1.0" against
    /// "2.0.9" is newer, while "2.0.9" itself is not.
    /// </summary>
    public static bool IsNewer(string version) => new Version(version) > new Version(Version);

    public static async Task<bool> Check(IProgress<string> progress, CancellationToken token)
    {
        // The fresh GUID query value makes every check request a different URL.
        var game = new Game { id = "launcher", manifestUrl = ManifestUrl + "?check=" + Guid.NewGuid().ToString("N") };
        progress.Report(AppLanguage.T("กำลังตรวจอัปเดต Launcher…"));
        var manifest = await Updater.Check(game, token);
        // A false result tells the caller no helper was started.
        if (!IsNewer(manifest.version))
        {
            progress.Report("Launcher " + Version + AppLanguage.T(" เป็นเวอร์ชันล่าสุดแล้ว"));
            return false;
        }
        // Only a manifest naming exactly the launcher executable is accepted, because the helper
        // copy and the restart below both use that file name.
        if (manifest.executable != "DalriVan-Launcher.exe") throw new Exception(AppLanguage.T("ไฟล์ Launcher ใน manifest ไม่ถูกต้อง"));
        await Updater.Install(game, manifest, progress, token);
        var installed = Storage.Current(game);
        // Without the trailing separator, the quoted path passed below cannot end in a backslash
        // that Windows argument parsing would read as escaping the closing quote.
        var current = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Updating files while running the extracted bootstrap copy is safe:
        // it waits for this launcher to exit, copies the extracted payload into
        // the real install folder, then starts the newly installed launcher.
        var helperRoot = Path.Combine(Path.GetTempPath(), "DalriVan-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(helperRoot);
        var helper = Path.Combine(helperRoot, "Updater.exe");
        File.Copy(Path.Combine(installed.folder, "DalriVan-Launcher.exe"), helper);
        // Argument order must match Handle: the pid goes in args[1], the folder to overwrite (this
        // install) in args[2], and the payload folder in args[3].
        Process.Start(new ProcessStartInfo(helper,
            "--apply-launcher " + Process.GetCurrentProcess().Id + " " + Quote(current) + " " + Quote(installed.folder)) { UseShellExecute = false, WorkingDirectory = helperRoot });
        return true;
    }
    private static string Quote(string value) => "\"" + value + "\"";
    public static void WaitForParentExit(int pid, int timeoutMillis)
    {
        Process? parent;
        // GetProcessById throws ArgumentException when no process has that id, so an
        // already-exited parent returns at once.
        try { parent = Process.GetProcessById(pid); }
        catch (ArgumentException) { return; }
        using var _ = parent;
        // A TimeoutException is raised only while the process is still running after the timeout;
        // InvalidOperationException is ignored, so the method returns as if the wait had
        // succeeded.
        try { if (!parent.WaitForExit(timeoutMillis)) throw new TimeoutException(AppLanguage.T("Launcher ยังไม่ปิด กรุณาปิดแล้วลองใหม่")); }
        catch (InvalidOperationException) { }
    }
    public static bool Handle(string[] args)
    {
        // Returning false lets normal startup continue; once the flag is present the method always
        // returns true, even after a failure.
        if (args.Length == 0 || args[0] != "--apply-launcher") return false;
        try
        {
            if (args.Length != 4) throw new Exception("Invalid update arguments");
            var parent = int.Parse(args[1]);
            var target = Path.GetFullPath(args[2]);
            var source = Path.GetFullPath(args[3]);
            WaitForParentExit(parent, 60000);
            Apply(source, target);
            Process.Start(new ProcessStartInfo(Path.Combine(target, "DalriVan-Launcher.exe")) { WorkingDirectory = target, UseShellExecute = false });
        }
        catch (Exception ex)
        {
            // Runs in the temporary helper, so the error file lands in the helper's temp folder
            // and not in the install folder.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-error.txt"), ex.ToString());
            System.Windows.MessageBox.Show(AppLanguage.T("อัปเดต Launcher ไม่สำเร็จ รุ่นเดิมยังอยู่\n") + ex.Message, "DalriVan");
        }
        return true;
    }
    public static void Apply(string source, string target)
    {
        // Accept only the known launcher update contents.
        if (!File.Exists(Path.Combine(source, "DalriVan-Launcher.exe")) || !File.Exists(Path.Combine(source, "catalog.json"))) throw new Exception(AppLanguage.T("แพ็กเกจ Launcher ไม่ครบ"));
        // Every file is checked against the allowed list before anything is copied, so a rejected
        // package leaves the target untouched.
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        var sourceRoot = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var item in files)
        {
            var resolved = item.Substring(sourceRoot.Length);
            // Paths are relative to the payload root; for example "assets\icon.png" passes on its
            // case-insensitive assets prefix, while "unexpected.dll" or a nested "bin\x.dll"
            // throws.
            if (resolved != "DalriVan-Launcher.exe" && resolved != "catalog.json" && resolved != "README.md" && resolved != "account.json" && !resolved.StartsWith("assets" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Unexpected launcher file: " + resolved);
        }
        // A uniquely named backup folder inside the target holds the previous copies of replaced
        // files for rollback.
        var backup = Path.Combine(target, "launcher-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backup);
        var applied = new List<string>();
        try
        {
            foreach (var item in files)
            {
                var rel = item.Substring(sourceRoot.Length);
                var dest = Updater.SafePath(target, rel);
                var original = Updater.SafePath(backup, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest))
                {
                    // Keep a complete last-known-good launcher so a locked or
                    // incompatible replacement can be restored automatically.
                    Directory.CreateDirectory(Path.GetDirectoryName(original)!);
                    File.Copy(dest, original);
                    // The new file is staged beside the destination as ".update" and then swapped
                    // in with File.Replace.
                    File.Copy(item, dest + ".update", true);
                    File.Replace(dest + ".update", dest, null);
                }
                else File.Copy(item, dest);
                // Only fully applied paths are recorded, so rollback touches nothing it did not
                // change.
                applied.Add(rel);
            }
        }
        catch
        {
            // Keep the self-update atomic: remove newly added files and restore
            // replaced files if any part of this package cannot be applied.
            foreach (var rel in applied.AsEnumerable().Reverse())
            {
                var dest = Updater.SafePath(target, rel);
                var original = Updater.SafePath(backup, rel);
                // A backup copy means the file existed before and is restored; no backup means
                // this run added it, so it is deleted.
                if (File.Exists(original)) File.Copy(original, dest, true);
                else if (File.Exists(dest)) File.Delete(dest);
            }
            throw;
        }
    }
    public static void Test(string root)
    {
        var current = new Version(Version);
        var newer = new Version(current.Major, current.Minor + 1, 0);
        // The next minor version must be newer, the current one must not be, and 1.3.0 is older
        // than 2.0.9.
        if (!IsNewer(newer.ToString()) || IsNewer(Version) || IsNewer("1.3.0")) throw new Exception("Self-update version policy failed");
        // No process has this id, so the call must return without waiting.
        WaitForParentExit(int.MaxValue, 100);
        var timedOut = false;
        // This process is still running, so a 20 ms wait on its own pid must time out.
        try { WaitForParentExit(Process.GetCurrentProcess().Id, 20); }
        catch (TimeoutException) { timedOut = true; }
        if (!timedOut) throw new Exception("Updater must wait while parent is running");
        var module = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // The child is expected to exit by itself when started with --update-exit-test; the 10 s
        // wait must outlast it, and a second wait on the dead pid must return quietly.
        var waiter = Process.Start(new ProcessStartInfo(module, "--update-exit-test") { UseShellExecute = false, CreateNoWindow = true })!;
        using (waiter)
        {
            var pid = waiter.Id;
            WaitForParentExit(pid, 10000);
            if (!waiter.HasExited) throw new Exception("Updater did not wait for exiting process");
            WaitForParentExit(pid, 100);
        }

        var payload = Path.Combine(root, "payload");
        var install = Path.Combine(root, "launcher");
        Directory.CreateDirectory(payload);
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(payload, "DalriVan-Launcher.exe"), "new");
        File.WriteAllText(Path.Combine(payload, "catalog.json"), "new catalog");
        File.WriteAllText(Path.Combine(install, "DalriVan-Launcher.exe"), "old");
        File.WriteAllText(Path.Combine(install, "catalog.json"), "old catalog");
        var rolledBack = false;
        // Holding catalog.json open with FileShare.None makes Apply fail partway; whatever order
        // GetFiles yields, the executable must read "old" afterwards.
        using (var locked = new FileStream(Path.Combine(install, "catalog.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            try { Apply(payload, install); } catch { rolledBack = true; }
        }
        if (!rolledBack || File.ReadAllText(Path.Combine(install, "DalriVan-Launcher.exe")) != "old") throw new Exception("Self-update rollback failed");
        Apply(payload, install);
        if (File.ReadAllText(Path.Combine(install, "DalriVan-Launcher.exe")) != "new") throw new Exception("Self-update replacement failed");
        // An extra file outside the allowed list must make Apply throw before any copy.
        File.WriteAllText(Path.Combine(payload, "unexpected.dll"), "bad");
        rolledBack = false;
        try { Apply(payload, install); } catch { rolledBack = true; }
        if (!rolledBack) throw new Exception("Unexpected update file accepted");
    }
}
