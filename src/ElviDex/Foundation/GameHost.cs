/*
 * Launches a game through a separate GameHost.exe helper process. The caller starts the helper
 * with Launch, which sends a JSON GameHostRequest over stdin, then reads the helper's first output
 * line with WaitForHandoff. Main validates the request and starts the game suspended inside a job
 * through GameStartPath.StartTracked. It writes a start receipt and starts a second helper in
 * --keep-job mode, which checks the game and resumes it. The first helper then writes STARTED or
 * UNKNOWN, polls the job until nothing is active, and returns the game's exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using DalriVan;
using ElviDex.Runtime;

namespace ElviDex.Foundation
{
    /// <summary>
    /// Launch writes this payload and Main reads it; the field names are the JSON keys on both
    /// sides, so renaming one breaks the handoff.
    /// </summary>
    internal sealed class GameHostRequest
    {
        public string executable;
        public string directory;
        public string arguments;
        public string launchId;
        /// <summary>
        /// Main clears the game's environment and copies in only these pairs; a null value makes
        /// Main reject the request.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> environment;
    }

    /// <summary>
    /// StartKeeper sends this to KeepJob. started is the game's UTC file time, which KeepJob
    /// compares with the live process so that a pid reused by another process is rejected.
    /// </summary>
    internal sealed class GameKeeperRequest
    {
        public int pid;
        public int thread;
        public long started;
    }

    internal static class GameHost
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeWaitHandle OpenThread(uint access, bool inherit, int id);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetProcessIdOfThread(SafeWaitHandle thread);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint ResumeThread(SafeWaitHandle thread);

        /// <summary>
        /// Throws unless the helper's first line arrives within 15 seconds and is exactly STARTED,
        /// instance.ChildAdopted is true, and the helper has not exited with a nonzero code; an
        /// UNKNOWN line or a timeout also fails.
        /// </summary>
        internal static async Task WaitForHandoff(Process process, ProcessInstance instance)
        {
            var line = process.StandardOutput.ReadLineAsync();
            var completed = await Task.WhenAny(line, Task.Delay(15000));
            if (completed != line || line.Result != "STARTED" || !instance.ChildAdopted || (process.HasExited && process.ExitCode != 0))
                throw new InvalidOperationException("游戏启动未完成，请检查游戏提示后重试。");
        }

        /// <summary>
        /// ParseExact throws FormatException unless launchId is a hyphenated GUID; the id is
        /// written as 32 hex digits between "game-start-" and ".receipt".
        /// </summary>
        internal static string StartReceiptPath(string root, string launchId)
        {
            return Path.Combine(root, "game-start-" + Guid.ParseExact(launchId, "D").ToString("N") + ".receipt");
        }

        /// <summary>
        /// Creates an empty receipt. FileMode.CreateNew throws if the file already exists, and this
        /// runs inside the StartTracked callback, so reusing a launch id terminates the new game.
        /// </summary>
        private static void RecordGameProcess(string launchId)
        {
            if (String.IsNullOrEmpty(launchId)) return;
            var receipt = StartReceiptPath(DalriVan.Storage.Root, launchId);
            using (var file = new FileStream(receipt, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                file.Flush(true);
        }

        internal static Process Launch(ProcessStartInfo game, ProcessInstance instance, string launchId = null)
        {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameHost.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            instance.PrepareChild(start);
            // The caller's game environment is serialized through stdin so sensitive process values never appear on the command line.
            var request = new GameHostRequest
            {
                executable = game.FileName,
                directory = game.WorkingDirectory,
                arguments = game.Arguments,
                launchId = launchId,
                environment = new System.Collections.Generic.Dictionary<string, string>()
            };
            // ProcessStartInfo.EnvironmentVariables starts as a copy of the current process
            // environment, so inherited variables are sent along with the caller's own.
            foreach (string key in game.EnvironmentVariables.Keys)
                request.environment[key] = game.EnvironmentVariables[key];
            var child = Process.Start(start);
            try
            {
                // The 1 MiB MaxJsonLength matches Main's input limit, and Serialize throws on a
                // larger request, which disposes the helper. Closing stdin gives Main its end of
                // input.
                child.StandardInput.Write(new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }.Serialize(request));
                child.StandardInput.Close();
                return child;
            }
            catch { child.Dispose(); throw; }
        }

        /// <summary>
        /// Runs from the StartTracked callback while the game's first thread is suspended. Returns
        /// true when the keeper replies STARTED within 10 seconds. It also returns true when the
        /// keeper has exited within one more second while the game is still alive; in that case
        /// this process resumes the thread itself.
        /// </summary>
        private static bool StartKeeper(Process game, int thread, SafeFileHandle job, ProcessInstance instance)
        {
            var keeper = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameHost.exe"), "--keep-job")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            instance.PrepareChild(keeper);
            using (var owner = Process.Start(keeper))
            {
                var confirmed = false;
                try
                {
                    owner.StandardInput.Write(new JavaScriptSerializer().Serialize(new GameKeeperRequest { pid = game.Id, thread = thread, started = game.StartTime.ToFileTimeUtc() }));
                    owner.StandardInput.Close();
                    var reply = owner.StandardOutput.ReadLineAsync();
                    confirmed = reply.Wait(10000) && reply.Result == "STARTED";
                }
                catch (IOException) { }
                catch (AggregateException) { }
                // The fallback requires that the keeper has exited, so two processes never resume
                // the initial thread at once.
                if (!confirmed && owner.WaitForExit(1000) && !game.HasExited)
                {
                    ResumeInitial(game, thread, job);
                    confirmed = true;
                }
                return confirmed;
            }
        }

        /// <summary>
        /// The host fallback and KeepJob both call this. Checking that the thread belongs to the
        /// game's pid rejects a reused thread id. The job calls run before ResumeThread, and a
        /// uint.MaxValue result from ResumeThread means failure.
        /// </summary>
        static void ResumeInitial(Process game, int threadId, SafeFileHandle job)
        {
            using (var thread = OpenThread(0x0042, false, threadId))
            {
                if (thread.IsInvalid || (int)GetProcessIdOfThread(thread) != game.Id) throw new InvalidDataException();
                ProcessInstance.ProtectPendingGame(job, false);
                ProcessInstance.RetainGameJob(job, game.Handle);
                if (ResumeThread(thread) == uint.MaxValue) throw new System.ComponentModel.Win32Exception();
            }
        }

        /// <summary>
        /// Keeper mode. Accepts at most 1024 characters and requires a live pid with the recorded
        /// start time that is listed in the job. It then resumes the game, reports STARTED, polls
        /// every 200 ms until the job is idle and returns 0; any exception returns 1.
        /// </summary>
        private static int KeepJob()
        {
            using (var job = ProcessInstance.OpenGameJob())
            {
                Process game = null;
                bool confirmed = false;
                try
                {
                    var input = Console.In.ReadToEnd();
                    if (input.Length > 1024) throw new InvalidDataException();
                    var request = new JavaScriptSerializer().Deserialize<GameKeeperRequest>(input);
                    game = Process.GetProcessById(request.pid);
                    if (game.HasExited || game.StartTime.ToFileTimeUtc() != request.started || Array.IndexOf(ProcessInstance.GameProcessIds(job), request.pid) < 0)
                        throw new InvalidDataException();
                    ResumeInitial(game, request.thread, job);
                    confirmed = true;
                    ReportStarted();
                    while (ProcessInstance.HasActiveProcess(job)) System.Threading.Thread.Sleep(200);
                    return 0;
                }
                catch { return 1; }
                finally
                {
                    if (game != null)
                    {
                        // confirmed is set only after ResumeInitial succeeds. A game that was
                        // found but never resumed is killed, while a resumed game survives a later
                        // failure.
                        if (!confirmed)
                        {
                            try { if (!game.HasExited) game.Kill(); }
                            catch (InvalidOperationException) { }
                        }
                        game.Dispose();
                    }
                }
            }
        }

        private static void ReportStarted()
        {
            try { Console.Out.WriteLine("STARTED"); Console.Out.Flush(); }
            catch (IOException) { }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Returns exit code 17 when TryEnter yields null; keeper mode is chosen only after the
            // instance is entered.
            using (var instance = ProcessInstance.TryEnter("Game"))
            {
                if (instance == null) return 17;
                if (args.Length == 1 && args[0] == "--keep-job") return KeepJob();
                try
                {
                    // The buffer is one character longer than the limit, so a full buffer means
                    // more input remained. Exactly 1,048,576 characters leaves total below
                    // 1,048,577 and is accepted.
                    var buffer = new char[1024 * 1024 + 1];
                    int total = 0;
                    while (total < buffer.Length)
                    {
                        int read = Console.In.Read(buffer, total, buffer.Length - total);
                        if (read <= 0) break;
                        total += read;
                    }
                    if (total == buffer.Length) throw new InvalidDataException("游戏启动资料过长");
                    var request = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }.Deserialize<GameHostRequest>(new string(buffer, 0, total));
                    Array.Clear(buffer, 0, buffer.Length);
                    // launchId is not checked here. A null or empty id skips the receipt, while a
                    // non-GUID id throws inside the start callback and the game is terminated.
                    if (request == null || !Path.IsPathRooted(request.executable) || !File.Exists(request.executable)
                        || !Directory.Exists(request.directory) || request.environment == null)
                        throw new InvalidDataException("游戏启动资料不完整");
                    var start = new ProcessStartInfo(request.executable)
                    {
                        UseShellExecute = false, WorkingDirectory = request.directory, Arguments = request.arguments
                    };
                    start.EnvironmentVariables.Clear();
                    foreach (var item in request.environment)
                        start.EnvironmentVariables[item.Key] = item.Value;
                    instance.PrepareChild(start);
                    bool confirmed = false;
                    SafeFileHandle job;
                    // StartTracked calls the lambda after the game is created suspended and placed
                    // in the job; an exception thrown there terminates the game and reaches the
                    // catch below.
                    using (var game = GameStartPath.StartTracked(start, (process, thread, tracked) =>
                    {
                        RecordGameProcess(request.launchId);
                        confirmed = StartKeeper(process, thread, tracked, instance);
                    }, out job))
                    using (job)
                    {
                        // WaitForHandoff accepts only STARTED, so the caller treats UNKNOWN as a
                        // failure while this helper keeps running.
                        if (confirmed) ReportStarted(); else { try { Console.Out.WriteLine("UNKNOWN"); Console.Out.Flush(); } catch (IOException) { } }
                        // Maps each pid to its start time. The first game process is seeded
                        // because ResumeInitial already retained it; a pid whose start time
                        // changes counts as a new process and is retained again.
                        var observed = new System.Collections.Generic.Dictionary<int, long>();
                        observed[game.Id] = game.StartTime.ToFileTimeUtc();
                        while (ProcessInstance.HasActiveProcess(job))
                        {
                            // A listed process may exit or deny access before it is opened; the
                            // caught errors skip it for this pass only.
                            foreach (int id in ProcessInstance.GameProcessIds(job))
                            {
                                try
                                {
                                    using (var process = Process.GetProcessById(id))
                                    {
                                        var started = process.StartTime.ToFileTimeUtc();
                                        long known;
                                        if (!observed.TryGetValue(id, out known) || known != started)
                                        {
                                            ProcessInstance.RetainGameJob(job, process.Handle);
                                            observed[id] = started;
                                        }
                                    }
                                }
                                catch (ArgumentException) { }
                                catch (InvalidOperationException) { }
                                catch (System.ComponentModel.Win32Exception) { }
                            }
                            System.Threading.Thread.Sleep(200);
                        }
                        game.WaitForExit();
                        return game.ExitCode;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("游戏启动未完成，请关闭已运行的游戏后重试，并检查游戏文件是否完整。", "直播互动盒子");
                    return 1;
                }
            }
        }
    }
}
