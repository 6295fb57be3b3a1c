/*
 * Fetches a game's JSON manifest over HTTPS and checks it. When the manifest describes a newer
 * build, downloads the ZIP into a throwaway stage folder, checks its length and SHA-256, extracts
 * it with path checks, and moves the result into a fresh build folder recorded in installed.json.
 * Check reads the manifest, Newer decides whether Install should run, and Play launches the
 * executable named by the current installed record. SafePath keeps every manifest or ZIP path
 * inside its root, and Https is applied both to configured URLs and to the final URL after
 * redirects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalriVan
{
    public class Updater
    {
        /// <summary>
        /// One client is shared by every request; the static initializer sets the process-wide
        /// protocol to TLS 1.2 before it is built, and the 30-minute timeout bounds whole
        /// downloads.
        /// </summary>
        static readonly HttpClient Http = CreateClient();
        static HttpClient CreateClient()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var c = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("DalriVan/1.0");
            return c;
        }
        public static void Https(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https") throw new Exception(AppLanguage.T("ต้องใช้ URL แบบ HTTPS"));
        }
        public static async Task<Manifest> Check(Game g, CancellationToken token)
        {
            Https(g.manifestUrl);
            using (var response = await Http.GetAsync(g.manifestUrl, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                Https(response.RequestMessage.RequestUri.ToString()); // ป้องกัน redirect ลด https
                using (var s = await response.Content.ReadAsStreamAsync())
                using (var data = new MemoryStream())
                {
                    // Reads in 4 KB chunks and throws once the total would exceed 64 KB, so an
                    // oversized response is never fully buffered.
                    var buffer = new byte[4096]; int n;
                    while ((n = await s.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        if (data.Length + n > 65536) throw new Exception(AppLanguage.T("Manifest มีขนาดใหญ่เกินไป")); data.Write(buffer, 0, n);
                    }
                    // UTF-8 decoding keeps a leading byte order mark as U+FEFF, so it is trimmed
                    // before deserializing.
                    var m = Storage.Json.Deserialize<Manifest>(System.Text.Encoding.UTF8.GetString(data.ToArray()).TrimStart('\uFEFF')); Validate(m); return m;
                }
            }
        }
        /// <summary>
        /// Throws on the first rule broken: version must parse as System.Version ("1.0.0" passes,
        /// "1" fails), size must be 1 to 21474836480 bytes, sha256 must be exactly 64 hex digits,
        /// and executable must be relative, colon-free, inside its root and end in .exe.
        /// </summary>
        public static void Validate(Manifest m)
        {
            Version v;
            if (m == null || !Version.TryParse(m.version, out v)) throw new Exception(AppLanguage.T("เวอร์ชันต้องเป็นตัวเลข เช่น 1.0.0"));
            Https(m.url);
            if (m.size <= 0 || m.size > 21474836480L) throw new Exception(AppLanguage.T("ขนาด ZIP ใน manifest ไม่ถูกต้อง (สูงสุด 20 GB)"));
            if (m.sha256 == null || m.sha256.Length != 64 || m.sha256.Any(c => !Uri.IsHexDigit(c))) throw new Exception(AppLanguage.T("ต้องระบุ SHA-256 ของ ZIP"));
            if (string.IsNullOrWhiteSpace(m.executable) || Path.IsPathRooted(m.executable) || m.executable.Contains(":")) throw new Exception(AppLanguage.T("ตำแหน่ง executable ไม่ถูกต้อง"));
            // The temp folder is only a sample root and the returned path is discarded; the call
            // rejects entries such as "../x.exe" that climb out of any root.
            SafePath(Path.GetTempPath(), m.executable);
            if (!m.executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new Exception(AppLanguage.T("ต้องระบุไฟล์ .exe"));
        }
        public static string SafePath(string root, string entry)
        {
            var p = Path.GetFullPath(Path.Combine(root, entry.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling such as C:\g2\a.exe from matching root C:\g
            // by prefix.
            var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!p.StartsWith(r, StringComparison.OrdinalIgnoreCase) || entry.Contains(":")) throw new Exception(AppLanguage.T("ZIP มีตำแหน่งไฟล์ที่ไม่ปลอดภัย"));
            return p;
        }
        /// <summary>
        /// A missing install always counts as newer. Installed 1.1.5 against manifest 1.2.0 gives
        /// true. At equal versions, a different executable or a different recorded hash also gives
        /// true. An empty stored hash skips the hash test.
        /// </summary>
        public static bool Newer(Manifest m, Installed i)
        {
            if (i == null) return true;
            int c = new Version(m.version).CompareTo(new Version(i.version));
            return c > 0 || (c == 0 && (!string.Equals(m.executable, i.executable, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrEmpty(i.sha256) && !string.Equals(m.sha256, i.sha256, StringComparison.OrdinalIgnoreCase))));
        }
        public static async Task Install(Game g, Manifest m, IProgress<string> progress, CancellationToken token)
        {
            Validate(m);
            var root = Storage.GameRoot(g); Directory.CreateDirectory(root);
            // Opening update.lock with FileShare.None makes a second concurrent install of the
            // same game throw here instead of sharing the folder.
            using (new FileStream(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
            string stage = Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
            string zip = Path.Combine(stage, "download.zip"), payload = Path.Combine(stage, "payload"); Directory.CreateDirectory(payload);
            try
            {
                // A 2 GB ZIP needs 6 GB free on the drive holding the game root.
                var drive = new DriveInfo(Path.GetPathRoot(root)); if (drive.AvailableFreeSpace < m.size * 3) throw new Exception(AppLanguage.T("พื้นที่ว่างไม่เพียงพอ"));
                using (var response = await Http.GetAsync(m.url, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    // A Content-Length header is compared only when present; without it, the byte
                    // count below still enforces the exact size.
                    response.EnsureSuccessStatusCode(); Https(response.RequestMessage.RequestUri.ToString()); var len = response.Content.Headers.ContentLength; if (len.HasValue && len.Value != m.size) throw new Exception(AppLanguage.T("ขนาดไฟล์บนเซิร์ฟเวอร์ไม่ตรงกับ manifest"));
                    using (var s = await response.Content.ReadAsStreamAsync()) using (var f = File.Create(zip))
                    {
                        var buffer = new byte[81920]; long total = 0; int n;
                        while ((n = await s.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        { total += n; if (total > m.size) throw new Exception(AppLanguage.T("ไฟล์ดาวน์โหลดมีขนาดเกินกำหนด")); await f.WriteAsync(buffer, 0, n, token); progress.Report(AppLanguage.T("กำลังดาวน์โหลด  ") + (total * 100 / m.size) + "%  •  " + (total >> 20) + " MB"); }
                        if (total != m.size) throw new Exception(AppLanguage.T("ไฟล์ดาวน์โหลดไม่ครบ"));
                    }
                }
                progress.Report(AppLanguage.T("กำลังตรวจสอบ SHA-256…"));
                // The digest becomes upper-case hex without dashes, so the comparison below
                // ignores case to accept lower-case manifest hashes.
                var sha = await Task.Run(() => { using (var algorithm = SHA256.Create()) using (var f = File.OpenRead(zip)) return BitConverter.ToString(algorithm.ComputeHash(f)).Replace("-", ""); }, token);
                if (!sha.Equals(m.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception(AppLanguage.T("SHA-256 ไม่ตรงกัน ยกเลิกการติดตั้ง"));
                progress.Report(AppLanguage.T("กำลังติดตั้ง…")); await Task.Run(() => Extract(zip, payload, token), token);
                // The executable must exist inside the extracted payload before anything is moved.
                var exe = SafePath(payload, m.executable); if (!File.Exists(exe)) throw new Exception(AppLanguage.T("ไม่พบไฟล์เกม: ") + m.executable);
                token.ThrowIfCancellationRequested();
                // Both folders sit under the game root, so the move lands the verified payload
                // under a unique name such as build-1.2.0-1a2b3c4d.
                var final = Path.Combine(root, "build-" + m.version + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)); Directory.Move(payload, final);
                // installed.json is written last, so any earlier failure leaves the previous
                // record in place.
                var p = Path.Combine(root, "installed.json"); var ins = new Installed { version = m.version, folder = final, executable = m.executable, sha256 = m.sha256 }; Storage.Save(p, ins); progress.Report(AppLanguage.T("ติดตั้งสำเร็จ • v") + m.version);
            }
            finally { try { Directory.Delete(stage, true); } catch { } }
            }
        }
        /// <summary>
        /// Caps the archive at 100000 entries and 40 GiB of declared uncompressed length (40L
        /// &lt;&lt; 30), checked cumulatively before each entry is written.
        /// </summary>
        public static void Extract(string zip, string payload, CancellationToken token)
        {
            using (var file = File.OpenRead(zip)) using (var archive = GameZip.Open(file, token))
            {
                if (archive.Entries.Count > 100000) throw new Exception(AppLanguage.T("ZIP มีไฟล์มากเกินไป"));
                long total = 0;
                foreach (var e in archive.Entries)
                {
                    token.ThrowIfCancellationRequested(); total += e.Length; if (total > 40L << 30) throw new Exception(AppLanguage.T("ZIP แตกไฟล์เกิน 40 GB"));
                    var target = SafePath(payload, e.FullName); if (GameZip.IsSymbolicLink(e)) throw new Exception(AppLanguage.T("ไม่รองรับ symbolic link ใน ZIP"));
                    // An entry with an empty Name is a directory entry. FileMode.CreateNew makes a
                    // duplicate file name throw rather than overwrite.
                    if (string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(target);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(target)); using (var input = e.Open()) using (var output = new FileStream(target, FileMode.CreateNew)) { var b = new byte[81920]; int r; while ((r = input.Read(b, 0, b.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(b, 0, r); } } }
                }
            }
        }
        public static void Play(Game g, string ticket = null)
        {
            var ins = Storage.Current(g); if (ins == null) throw new Exception(AppLanguage.T("ยังไม่ได้ติดตั้งเกม"));
            var root = Storage.GameRoot(g) + Path.DirectorySeparatorChar;
            // The recorded folder must resolve under the game root before the executable is
            // resolved within it, so an edited installed.json cannot point elsewhere.
            if (!Path.GetFullPath(ins.folder).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception(AppLanguage.T("ตำแหน่งติดตั้งไม่ถูกต้อง"));
            var exe = SafePath(ins.folder, ins.executable); if (!File.Exists(exe)) throw new Exception(AppLanguage.T("ไม่พบไฟล์เกม กรุณาติดตั้งใหม่"));
            var psi = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false };
            // A non-empty ticket value reaches the game both as a command-line argument and as an
            // environment variable.
            if (!string.IsNullOrEmpty(ticket)) { psi.Arguments = "--dravolia-ticket=" + ticket; psi.EnvironmentVariables["DRAVOLIA_TICKET"] = ticket; }
            // The process handle is released at once; the caller does not wait for the game to
            // exit.
            using (Process.Start(psi)) { }
        }
    }
}
