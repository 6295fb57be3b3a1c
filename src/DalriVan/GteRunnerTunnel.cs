/*
 * Builds a pairing code from a temporary tunnel that forwards to GteEngine's local port. Start
 * reuses a running tunnel or a pending attempt. StartCore checks the runner state and token and
 * verifies the bundled executable's SHA-256. It then launches the executable and polls its output
 * until both a tunnel hostname and a registration line appear. Stop bumps a generation counter
 * that pending attempts compare against, so they cancel instead of publishing a stale code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DalriVan
{
    public static class GteRouting
    {
        public const string RunnerPlaceId = "71880688656931";
        /// <summary>
        /// True only for a non-null game whose category and placeId both equal the expected
        /// strings.
        /// </summary>
        public static bool SignalOnly(Game game)
        {
            return game != null && game.category == "Roblox" && game.placeId == RunnerPlaceId;
        }
    }
    public static class GteRunnerTunnel
    {
        const string CloudflaredHash = "76b2805253d0d6ffacb092a7acfbee99e7af6917835c0c5410e23f3ef5052da2";
        static Process process;
        static Task<string> starting;
        static int generation;
        public static string PairCode = "";
        /// <summary>
        /// HasExited throws when no process has been started or associated, so the catch reports
        /// false in that state.
        /// </summary>
        public static bool Running { get { try { return process != null && !process.HasExited && PairCode != ""; } catch { return false; } } }
        /// <summary>
        /// Calls made while an attempt is pending share its task; a completed attempt, including a
        /// failed one, is replaced by a new one.
        /// </summary>
        public static Task<string> Start() { if (Running) return Task.FromResult(PairCode); if (starting == null || starting.IsCompleted) starting = StartCore(generation); return starting; }
        private static async Task<string> StartCore(int version)
        {
            Dictionary<string, object> state = await GteEngine.Get("runner/state");
            if (!GteData.Bool(state, "enabled", false)) throw new Exception("Select DRAVOLIARunner first");
            string token = GteData.Str(state, "pairingToken", "");
            // The token must be exactly 64 lowercase hex characters, and it is later embedded in
            // the pair code.
            if (!Regex.IsMatch(token, "^[a-f0-9]{64}$")) throw new Exception("Invalid game pairing credential");
            string executable = Path.Combine(GteData.AssetsDir, "cloudflared.exe");
            if (!File.Exists(executable)) throw new Exception("Missing assets/cloudflared.exe. Extract the complete Launcher package.");
            // The hash is computed off the calling thread and formatted as lowercase hex without
            // dashes, so it can match the constant.
            string hash = await Task.Run(() => { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(executable)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); });
            if (hash != CloudflaredHash) throw new Exception("cloudflared checksum mismatch");
            // This is checked after the awaits, so a Stop during hashing cancels the attempt
            // before any process is launched.
            if (version != generation) throw new OperationCanceledException();
            // These are written by the output reader threads and read by the polling loop, so they
            // are accessed through Interlocked and Volatile.
            string commandUrl = ""; string lastError = ""; int registered = 0;
            ProcessStartInfo p = new ProcessStartInfo(executable, "tunnel --no-autoupdate --protocol http2 --url http://127.0.0.1:" + GteEngine.Port + " --http-host-header 127.0.0.1:" + GteEngine.Port);
            p.WorkingDirectory = GteData.AssetsDir; p.UseShellExecute = false; p.CreateNoWindow = true; p.WindowStyle = ProcessWindowStyle.Hidden; p.RedirectStandardOutput = true; p.RedirectStandardError = true;
            Process started = new Process { StartInfo = p }; process = started;
            DataReceivedEventHandler collect = (s, e) =>
            {
                if (e.Data == null) return;
                // Only the subdomain label is kept, and a later match overwrites an earlier one.
                Match m = Regex.Match(e.Data, @"https://([a-z0-9-]+)\.trycloudflare\.com"); if (m.Success) Interlocked.Exchange(ref commandUrl, m.Groups[1].Value);
                if (e.Data.Contains("Registered tunnel connection")) Interlocked.Exchange(ref registered, 1);
                if (e.Data.Contains(" ERR ")) Interlocked.Exchange(ref lastError, e.Data);
            };
            started.OutputDataReceived += collect;
            started.ErrorDataReceived += collect;
            try
            {
                started.Start(); started.BeginOutputReadLine(); started.BeginErrorReadLine();
                // 180 attempts at 250 ms each give the tunnel about 45 seconds to come up.
                for (int attempt = 0; attempt < 180; attempt++)
                {
                    if (version != generation) throw new OperationCanceledException();
                    if (started.HasExited) throw new Exception("DRAVOLIARunner connection stopped. Try creating a new pairing code.");
                    // A compare-exchange of null with null is used only as an atomic read of the
                    // current value.
                    string url = Interlocked.CompareExchange(ref commandUrl, null, null);
                    if (!string.IsNullOrEmpty(url) && Volatile.Read(ref registered) == 1)
                    {
                        // The code has the form GTE1|subdomain|token.
                        PairCode = "GTE1|" + url + "|" + token; return PairCode;
                    }
                    await Task.Delay(250);
                }
                throw new Exception("Could not create the DRAVOLIARunner connection. Check your internet connection and try again. " + Interlocked.CompareExchange(ref lastError, null, null));
            }
            catch
            {
                // Any failure, including cancellation, kills the launched process. PairCode is
                // cleared only if this attempt is still current, so a newer attempt's code is not
                // wiped.
                try { if (!started.HasExited) started.Kill(); } catch { }
                if (version == generation) PairCode = "";
                throw;
            }
        }
        public static void Stop()
        {
            Interlocked.Increment(ref generation);
            // The attempt in flight is now stale, so the next Start begins a new one.
            starting = null;
            // The field is cleared before the kill, so Running turns false immediately even if the
            // kill throws.
            PairCode = ""; Process old = process; process = null;
            try { if (old != null && !old.HasExited) old.Kill(); } catch { }
        }
    }
}
