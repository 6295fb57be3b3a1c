/*
 * Starts a local Node engine process and exposes it to the rest of the app over loopback HTTP.
 * Start runs StartCore at most once at a time: it finds or extracts the engine folder, finds or
 * downloads a Node runtime, picks a free port and launches engine.mjs with the port and token in
 * its environment. It then polls the health endpoint and only then stores the HttpClient, which
 * Get, Post and Bytes require. Kill stops the tunnel and the process and clears that client, and
 * the overlay URL builders embed the current Port and Token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DalriVan
{
    /// <summary>ตัวจัดการเครื่องยนต์ Game-To-Earn — รัน Node (engine.mjs) ในเครื่อง ผ่าน HTTP loopback</summary>
    public static class GteEngine
    {
        const string NodeVersion = "24.22.2";
        /// <summary>
        /// Proc, Port and Token are set by StartCore and shared by every API call and URL builder,
        /// so they hold whatever the last start used.
        /// </summary>
        public static Process Proc;
        public static int Port;
        public static string Token = "";
        public static string LastError = "";
        /// <summary>
        /// Assigned only after a successful health check and cleared by Kill; Get, Post and Bytes
        /// treat null as "not ready".
        /// </summary>
        static HttpClient http;
        static Task startTask;
        /// <summary>
        /// Last 20 non-empty lines of engine stdout and stderr, written from the process's output
        /// callbacks, so every access locks on it.
        /// </summary>
        static readonly Queue<string> output = new Queue<string>();
        static bool exitHooked;

        public static bool Running
        {
            // HasExited can throw, for example if the process object is no longer usable, so any
            // exception counts as not running.
            get { try { return Proc != null && !Proc.HasExited && http != null; } catch { return false; } }
        }

        static string Base { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>เริ่มเครื่องยนต์ (ปลอดภัยต่อการเรียกซ้ำ — ถ้ากำลังเริ่ม/พร้อมแล้วจะใช้งาน task เดิม)</summary>
        public static Task Start(string token, int port, IProgress<string> progress)
        {
            if (Running) return Task.FromResult(0);
            // A start still in progress is shared by later callers; a completed one, including one
            // that failed, is replaced with a fresh attempt.
            if (startTask == null || startTask.IsCompleted) startTask = StartCore(token, port, progress);
            return startTask;
        }

        static async Task StartCore(string token, int port, IProgress<string> progress)
        {
            // The tunnel is stopped before a new engine starts, so one left over from an engine
            // that died without Kill does not stay open.
            GteRunnerTunnel.Stop(); // ปิด tunnel รอบเก่า (กันกรณี engine ถูก kill โดยไม่ผ่าน exit handler)
            // The exit handler is attached once per process run and only when a WPF Application
            // exists, so closing the app kills the engine.
            if (!exitHooked && System.Windows.Application.Current != null)
            {
                exitHooked = true;
                System.Windows.Application.Current.Exit += (s, e) => Kill();
            }
            progress.Report("กำลังเตรียมระบบ Game To Earn…");
            var engineDir = await Task.Run(() => EngineDir());
            string node = await NodePath(engineDir, progress);
            // The port may differ from the requested one; Port is assigned before launch because
            // the environment and the health URL both read it.
            Port = FreePort(port);
            Token = token;
            var psi = new ProcessStartInfo(node, "\"" + Path.Combine(engineDir, "engine.mjs") + "\"");
            psi.WorkingDirectory = engineDir;
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.EnvironmentVariables["GTE_PORT"] = Port.ToString();
            psi.EnvironmentVariables["GTE_TOKEN"] = Token;
            psi.EnvironmentVariables["GTE_GIFTS"] = GteData.GiftsDir;
            psi.EnvironmentVariables["GTE_DATA"] = GteData.Dir;
            // The engine also receives this process's ID alongside the data and gifts folders.
            psi.EnvironmentVariables["GTE_PARENT"] = Process.GetCurrentProcess().Id.ToString();
            // The data folder is created before launch because the engine is given its path.
            Directory.CreateDirectory(GteData.Dir);
            Proc = Process.Start(psi);
            // Output is kept only so that startup errors can quote the engine's last lines through
            // Tail.
            Proc.OutputDataReceived += (s, e) => Remember(e.Data);
            Proc.ErrorDataReceived += (s, e) => Remember(e.Data);
            Proc.BeginOutputReadLine(); Proc.BeginErrorReadLine();

            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20), BaseAddress = new Uri("http://127.0.0.1:" + Port + "/") };
            c.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            // รอจน engine ตอบ health
            for (int i = 0; i < 60; i++)
            {
                // If the engine dies during polling, the error includes its last three output
                // lines instead of waiting for all 60 attempts.
                if (Proc.HasExited) { c.Dispose(); throw new Exception(AppLanguage.T("ระบบ Game To Earn หยุดทำงาน: ") + Tail()); }
                // Failed or refused requests are ignored while the engine boots; the client
                // becomes shared only after a 2xx from health.
                try { using (var r = await c.GetAsync("health")) if (r.IsSuccessStatusCode) { http = c; return; } } catch { }
                await Task.Delay(250);
            }
            // After 60 attempts with 250 ms pauses, plus the time each request takes, the process
            // is killed and its output tail is reported.
            Kill();
            c.Dispose();
            throw new Exception(AppLanguage.T("ระบบ Game To Earn ไม่ตอบสนอง ") + Tail());
        }

        static void Remember(string line) { if (string.IsNullOrEmpty(line)) return; lock (output) { output.Enqueue(line); while (output.Count > 20) output.Dequeue(); } }
        /// <summary>
        /// Takes the newest three lines and restores their order; with queued lines a, b, c, d, e
        /// the result is "c d e".
        /// </summary>
        static string Tail() { lock (output) { return string.Join(" ", System.Linq.Enumerable.Reverse(System.Linq.Enumerable.Take(System.Linq.Enumerable.Reverse(output), 3))); } }

        public static void Kill()
        {
            GteRunnerTunnel.Stop(); // ปิด tunnel ก่อน/พร้อม engine
            try { if (Proc != null && !Proc.HasExited) Proc.Kill(); } catch { }
            // Clearing http makes Running false and makes later API calls fail fast, even if
            // killing the process threw.
            http = null;
        }

        // ---------- utilities ----------
        static int FreePort(int preferred)
        {
            // Tries up to 30 ports starting at the preferred one; with 8080 taken and 8081 free,
            // the result is 8081.
            for (int p = preferred; p < preferred + 30; p++)
            {
                try { var l = new TcpListener(System.Net.IPAddress.Loopback, p); l.Start(); l.Stop(); return p; } catch { }
            }
            // If all 30 fail, binding port 0 makes the OS choose a free port, which is read back
            // and released.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            return port;
        }

        /// <summary>แตกโฟลเดอร์ engine ({App}\GameToEarn)</summary>
        static string EngineDir()
        {
            // รุ่นติดตั้งครบ — วางใน {App}\GameToEarn อยู่แล้ว ไม่ต้องแตกไฟล์เอง
            var installed = Path.Combine(Base, "GameToEarn");
            var marker = Path.Combine(installed, "engine.mjs");
            // A full install that already ships engine.mjs and node_modules beside the app is used
            // as is, and the zip is not read.
            if (File.Exists(marker) && Directory.Exists(Path.Combine(installed, "node_modules"))) return installed;
            var zip = Path.Combine(GteData.AssetsDir, "gametoearn-engine.zip");
            var dir = Path.Combine(GteData.Dir, "engine");
            if (!File.Exists(zip))
            {
                // With no package zip, a previously extracted copy is still accepted; otherwise
                // startup fails.
                if (File.Exists(Path.Combine(dir, "engine.mjs"))) return dir;
                throw new Exception(AppLanguage.T("ไม่พบไฟล์ระบบ Game To Earn (assets\\gametoearn-engine.zip)"));
            }
            // ใช้ version.txt ในแพ็กเกจ — เปลี่ยนรุ่น = แตกใหม่
            string ver = "";
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                var versionEntry = archive.GetEntry("version.txt");
                ver = versionEntry == null ? "" : new StreamReader(versionEntry.Open()).ReadToEnd().Trim();
            }
            if (File.Exists(Path.Combine(dir, "engine.mjs")) && File.Exists(Path.Combine(dir, "version.txt"))
                && File.ReadAllText(Path.Combine(dir, "version.txt")).Trim() == ver && ver != "") return dir;
            // Extraction goes to a sibling ".new" folder, and the old copy is deleted only after
            // every entry has been written.
            var tmp = dir + ".new";
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.CreateDirectory(tmp);
                string full = Path.GetFullPath(tmp) + Path.DirectorySeparatorChar;
                using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
                    foreach (var e in archive.Entries)
                    {
                        string d = Path.GetFullPath(Path.Combine(tmp, e.FullName));
                        // Any entry whose resolved path falls outside the temp folder, such as one
                        // using "..", aborts the whole extraction.
                        if (!d.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid engine package");
                        // Entries with an empty Name are directory entries, so only the folder is
                        // created.
                        if (string.IsNullOrEmpty(e.Name)) { Directory.CreateDirectory(d); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(d));
                        e.ExtractToFile(d, true);
                    }
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.Move(tmp, dir);
            return dir;
        }

        static bool NodeOk(string path)
        {
            try
            {
                if (path == null || !File.Exists(path)) return false;
                // Runs the candidate with "-v" and reads its output to get the version.
                var p = Process.Start(new ProcessStartInfo(path, "-v") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
                string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(5000);
                var m = Regex.Match(o, @"v(\d+)\.");
                // Only the major number is checked, so "v18.19.0" gives 18 and is rejected while
                // any v20 or newer passes; any failure also returns false.
                return m.Success && int.Parse(m.Groups[1].Value) >= 20;
            }
            catch { return false; }
        }

        /// <summary>หา node: โฟลเดอร์ engine → runtime ของแอป → TikTok Bridge → PATH → ดาวน์โหลด node.exe official แล้ววาง
        /// ใน runtime\node-v24.22.2 (เป็นของตัวเอง ไม่แตะ PATH ระบบ)</summary>
        static async Task<string> NodePath(string engineDir, IProgress<string> progress)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // This is both the second candidate and the download target, so after one download
            // later starts find it without downloading again.
            string dest = Path.Combine(Storage.Root, "runtime", "node-v" + NodeVersion, "node.exe");
            var candidates = new List<string>
            {
                Path.Combine(engineDir, "node.exe"),
                dest,
                Path.Combine(local, "IslandRaceTikTokBridgeV7", "node.exe")
            };
            // PATH entries are tried after the fixed locations in their listed order, with
            // surrounding quotes trimmed; entries that make an invalid path are skipped.
            foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                try { if (folder.Trim() != "") candidates.Add(Path.Combine(folder.Trim().Trim('"'), "node.exe")); } catch { }
            foreach (var c in candidates)
                if (await Task.Run(() => NodeOk(c))) return c;

            // ดาวน์โหลด official node.exe (v24.22.2 x64 ~30 MB) พร้อมตรวจ checksum — ทำครั้งเดียว
            progress.Report("กำลังดาวน์โหลดตัวช่วย Node.js (ครั้งแรกครั้งเดียว ~30 MB)…");
            // Sets the process-wide default to TLS 1.2 before contacting the Node.js download
            // site.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            using (var c = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
            {
                string baseUrl = "https://nodejs.org/dist/v" + NodeVersion + "/";
                string sums = await c.GetStringAsync(baseUrl + "SHASUMS256.txt");
                // The expected hash is taken from the published SHA-256 list line for
                // win-x64/node.exe; without that line nothing is downloaded.
                var m = Regex.Match(sums, @"(?m)^([a-f0-9]{64})\s+win-x64/node\.exe\s*$");
                if (!m.Success) throw new Exception("Node.js checksum not found");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // The file is streamed to a ".download" temp name and becomes node.exe only after
                // its hash matches, so a partial or altered download is never used.
                string tmp = dest + ".download";
                using (var resp = await c.GetAsync(baseUrl + "win-x64/node.exe", HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    using (var s = await resp.Content.ReadAsStreamAsync())
                    using (var f = File.Create(tmp)) await s.CopyToAsync(f);
                }
                string hash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var f = File.OpenRead(tmp)) hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                if (hash != m.Groups[1].Value) { File.Delete(tmp); throw new Exception("Node.js checksum mismatch"); }
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
            }
            return dest;
        }

        // ---------- API ----------
        public static async Task<Dictionary<string, object>> Get(string path)
        {
            var c = http; if (c == null) throw new Exception(AppLanguage.T("ระบบ Game To Earn ยังไม่พร้อม"));
            // GetStringAsync throws on a non-success status, so errors surface as HTTP exceptions
            // rather than parsed error bodies.
            string s = await c.GetStringAsync(path);
            return Storage.Json.Deserialize<Dictionary<string, object>>(s);
        }

        public static async Task<Dictionary<string, object>> Post(string path, object body)
        {
            var c = http; if (c == null) throw new Exception(AppLanguage.T("ระบบ Game To Earn ยังไม่พร้อม"));
            var content = new StringContent(Storage.Json.Serialize(body ?? new Dictionary<string, object>()),
                                            Encoding.UTF8, "application/json");
            // Unlike Get, the body is read and parsed even on failure so the engine's error
            // message can be shown.
            var resp = await c.PostAsync(path, content);
            string s = await resp.Content.ReadAsStringAsync();
            var r = Storage.Json.Deserialize<Dictionary<string, object>>(s);
            // The exception message comes from GteData.Str on the "error" field, with "HTTP " plus
            // the numeric status as the fallback argument, for example "HTTP 500".
            if (!resp.IsSuccessStatusCode) throw new Exception(GteData.Str(r, "error", "HTTP " + (int)resp.StatusCode));
            return r;
        }

        /// <summary>ดึงไบต์จาก engine (เช่น PNG ของคิวอาร์)</summary>
        public static async Task<byte[]> Bytes(string path)
        {
            // Returns null both when the engine is not ready and when the request fails, so
            // callers must check for null.
            var c = http; if (c == null) return null;
            var r = await c.GetAsync(path);
            return r.IsSuccessStatusCode ? await r.Content.ReadAsByteArrayAsync() : null;
        }

        public static string TikTokOverlayUrl(string kind, string bg)
        {
            // Points an external overlay page at this machine's engine by passing the local port
            // and token as the p and t query values; only bg is URL-escaped.
            return "https://dalrivan.com/obs/?k=" + kind +
                   "&p=" + Port +
                   "&t=" + Token +
                   (string.IsNullOrEmpty(bg) ? "" : "&bg=" + Uri.EscapeDataString(bg));
        }

        public static string OverlayUrl(string kind, string bg)
        {
            // Same overlay served straight from the engine on loopback, with the token in the
            // query string rather than a header.
            return "http://127.0.0.1:" + Port + "/overlay/" + kind + "?t=" + Token +
                   (string.IsNullOrEmpty(bg) ? "" : "&bg=" + Uri.EscapeDataString(bg));
        }
    }
}
