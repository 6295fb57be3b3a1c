/*
 * Chooses, installs and starts a build of the desktop client. Main takes a single-instance lock
 * and a per-service update mutex, then asks the service for its current release. If that release
 * is not already valid on disk, Install downloads it, verifies it and publishes it into a
 * hash-named folder under root. Main then tries candidates in order: the remote release, the last
 * good release, the previous release, and the copy bundled beside the launcher. Launch starts each
 * candidate and waits for a ready signal, and the outcome is stored in DesktopReleaseState so
 * failed builds are skipped on later runs. Main sets the static fields root and instance before
 * Folder, RequireDiskSpace and Launch rely on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using ElviDex.Runtime;

namespace ElviDex.Release {

// 网络不可用或发行无法启动时，回退到此前可用的发行或当前客户端目录。
internal static class BoxStart {
/// <summary>
/// Marker file whose text ValidInstall compares exactly, with no trimming, against the expected
/// version string; a value of "1.2.3" followed by a newline does not match "1.2.3".
/// </summary>
const string VersionFile = ".release-version";
/// <summary>
/// JSON map from file name to lowercase SHA-256 hex, written by Install; when it is present,
/// ValidInstall hashes every listed file again.
/// </summary>
const string InventoryFile = ".release-files.json";
static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
static readonly string Bundled = AppDomain.CurrentDomain.BaseDirectory;
/// <summary>
/// Static initializers run in textual order, so Layout is read from the embedded resource before
/// GameHostSince parses Layout.gameHostSince.
/// </summary>
static readonly ReleaseFileLayout Layout = ReadLayout();
static readonly Version GameHostSince = new Version(Layout.gameHostSince);
static string root;
static ProcessInstance instance;
static readonly uint[] CrcTable = BuildCrcTable();
/// <summary>
/// Lazy, so the log is created only when the first message is written; the ProcessExit handler in
/// Main disposes it only in that case.
/// </summary>
static readonly Lazy<ClientRuntimeLog> history = new Lazy<ClientRuntimeLog>(() => new ClientRuntimeLog("box", false));
/// <summary>
/// "bundled" maps to the launcher's own directory. Any other value must be 64 lowercase hex
/// characters, the length of a SHA-256 digest, so the combined path is always a direct child of
/// root.
/// </summary>
static string Folder(string hash) {
if (hash == "bundled") return Bundled;
if (!Regex.IsMatch(hash ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("版本标识有误");
return Path.Combine(root, hash);
}
static void Log(string message) { try { history.Value.WriteLine(message); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
/// <summary>
/// Accepts 1 to 100 characters that start with a letter or digit and contain only letters, digits,
/// '.', '_' and '-'. It rejects a trailing dot and Windows device names such as "nul" or
/// "COM1.dll", so an accepted name is always a single path component.
/// </summary>
static bool SafeName(string name) { return Regex.IsMatch(name ?? "", @"\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,99}\z") && !name.EndsWith(".") && !Regex.IsMatch(name, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase); }
/// <summary>
/// Produces the same lowercase, dash-free hex form as release.hash and the inventory values, so
/// plain string equality works.
/// </summary>
static string Digest(string file) { using (var stream = File.OpenRead(file))
 using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
/// <summary>
/// Zero-length files and reparse points such as symbolic links both count as missing.
/// </summary>
static bool NonEmptyFile(string file) { return File.Exists(file) && new FileInfo(file).Length > 0 && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0; }
static ReleaseFileLayout ReadLayout() { using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ElviDex.desktop-release-files.json")) using (var reader = new StreamReader(stream)) return Json.Deserialize<ReleaseFileLayout>(reader.ReadToEnd()); }
/// <summary>
/// Game-host files are required unless the version is older than GameHostSince and none of those
/// files exist. Example: an old version with no game-host file yields Layout.baseFiles itself, the
/// same reference, which callers detect with ReferenceEquals. If any game-host file is present, all
/// of them are required.
/// </summary>
static IEnumerable<string> RequiredFiles(Version version, Func<string, bool> contains) { return version < GameHostSince && !Layout.gameHostFiles.Any(contains) ? Layout.baseFiles : Layout.baseFiles.Concat(Layout.gameHostFiles); }
static string KnownLegacyVersion(string file) { string version; return Layout.legacyExecutableVersions.TryGetValue(Digest(file), out version) ? version : null; }
static string ExecutableVersion(string file) { var version = FileVersionInfo.GetVersionInfo(file).ProductVersion; Version parsed; return Version.TryParse(version, out parsed) && parsed > new Version(0, 0, 0, 0) ? version : KnownLegacyVersion(file); }
/// <summary>
/// When only the base file set applies, the executable's hash must also map to exactly this version
/// in the legacy table.
/// </summary>
static bool ValidReleaseFiles(string directory, Version version) { Func<string, bool> contains = name => File.Exists(Path.Combine(directory, name)); var required = RequiredFiles(version, contains); return required.All(n => NonEmptyFile(Path.Combine(directory, n))) && ClientArchitectureMatches(directory) && (!ReferenceEquals(required, Layout.baseFiles) || KnownLegacyVersion(Path.Combine(directory, "ElviDex.exe")) == version.ToString()); }
/// <summary>
/// On x64 any executable is accepted; on other architectures the executable's version must be
/// supported.
/// </summary>
static bool ClientArchitectureMatches(string directory) { return WindowsClientArchitecture.Current == "x64" || WindowsClientArchitecture.SupportsRelease(ExecutableVersion(Path.Combine(directory, "ElviDex.exe"))); }
static bool ValidInstall(string directory, string version) { try {
 Version parsed; if (!Version.TryParse(version, out parsed) || !WindowsClientArchitecture.SupportsRelease(version)) return false;
 // A reparse-point directory is rejected outright.
 if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return false;
     string marker = Path.Combine(directory, VersionFile);
     if (!NonEmptyFile(marker) || File.ReadAllText(marker) != version
         || !ValidReleaseFiles(directory, parsed)) return false;
     string inventory = Path.Combine(directory, InventoryFile);
     // Without an inventory, the marker and required-file checks alone decide; Main's remote path
     // also requires the inventory to exist, but ValidFallback does not.
     if (!File.Exists(inventory)) return true;
     if (!NonEmptyFile(inventory)) return false;
     var files = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(inventory));
     var required = RequiredFiles(parsed, name => File.Exists(Path.Combine(directory, name)));
     // The inventory must name every required file, case-insensitively. Every listed entry must be
     // a safe name, a regular file and match its digest; files that are not listed are not
     // checked.
     return files != null && required.All(name => files.Keys.Contains(name, StringComparer.OrdinalIgnoreCase)) && files.All(item => {
         if (!SafeName(item.Key)) return false;
         var file = Path.Combine(directory, item.Key); return File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0 && Digest(file) == item.Value; });
 } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
 catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } }
/// <summary>
/// For hashed folders, the folder's own marker text is the expected version, so this checks that
/// the install is consistent with itself.
/// </summary>
static bool ValidFallback(string hash) { string folder = Folder(hash); try {
 if (hash != "bundled") return ValidInstall(folder, File.ReadAllText(Path.Combine(folder, VersionFile)));
 // If the bundled executable's version cannot be parsed, it assumes GameHostSince, which forces
 // the full file set.
 Version version; if (!Version.TryParse(ExecutableVersion(Path.Combine(folder, "ElviDex.exe")), out version)) version = GameHostSince;
 return ValidReleaseFiles(folder, version);
 } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } }
/// <summary>
/// Builds the standard reflected CRC-32 table for polynomial 0xEDB88320, the CRC that ZIP stores
/// for each member.
/// </summary>
static uint[] BuildCrcTable() { var table = new uint[256];
 for (uint i = 0; i < table.Length; i++) { var value = i;
  for (var bit = 0; bit < 8; bit++) value = (value & 1) != 0 ? 0xedb88320 ^ (value >> 1) : value >> 1;
  table[i] = value; } return table;
}
/// <summary>
/// item is the 46-byte central directory record. Offsets 20, 24 and 42 hold the compressed size,
/// uncompressed size and local header offset; offset 34 holds the start disk and offset 8 the
/// flags.
/// </summary>
static void VerifyLocalHeader(BinaryReader reader, byte[] item, byte[] name, byte[] extra, long directoryStart) {
 long size = BitConverter.ToUInt32(item, 20), offset = BitConverter.ToUInt32(item, 42);
 bool largeSize = size == UInt32.MaxValue, largeOffset = offset == UInt32.MaxValue;
 // A saturated 0xFFFFFFFF field means the real value is in the ZIP64 extra block (ID 1), whose
 // fields come in the order uncompressed size, compressed size, offset. Example: with all three
 // saturated, the uncompressed size is skipped and the compressed size is read at pos+12.
 if (largeSize || largeOffset) { var found = false;
  for (var pos = 0; pos + 4 <= extra.Length;) {
   var next = pos + 4 + BitConverter.ToUInt16(extra, pos + 2);
   if (next > extra.Length) throw new InvalidDataException("ZIP 扩展目录不完整");
   if (BitConverter.ToUInt16(extra, pos) == 1) {
    var value = pos + 4;
    if (BitConverter.ToUInt32(item, 24) == UInt32.MaxValue) value += 8;
    // A block too short for the needed fields leaves found false, and the check below then throws.
    if (value + (largeSize ? 8 : 0) + (largeOffset ? 8 : 0) > next) break;
    if (largeSize) { size = BitConverter.ToInt64(extra, value); value += 8; } if (largeOffset) offset = BitConverter.ToInt64(extra, value);
    found = true; break;
   }
   pos = next;
  }
  if (!found) throw new InvalidDataException("ZIP64 文件位置缺失"); } var method = BitConverter.ToUInt16(item, 10);
 // The mask 65 covers flag bits 0 and 6, the encryption bits. Only stored (0) and deflate (8) are
 // accepted, and the offset must leave room for a 30-byte local header before the central
 // directory.
 if (offset < 0 || offset > directoryStart - 30 || size < 0 || BitConverter.ToUInt16(item, 34) != 0 || (BitConverter.ToUInt16(item, 8) & 65) != 0 || (method != 0 && method != 8)) throw new InvalidDataException("ZIP 文件位置或格式无效");
 var stream = reader.BaseStream; var directory = stream.Position; stream.Position = offset;
 var local = reader.ReadBytes(30); var nameLength = BitConverter.ToUInt16(local, 26); var extraLength = BitConverter.ToUInt16(local, 28); var payload = stream.Position + nameLength + extraLength;
 // The local header must agree with the central record on method and name bytes. Its data must
 // also end no later than the start of the central directory.
 if (BitConverter.ToUInt32(local, 0) != 0x04034b50 || (BitConverter.ToUInt16(local, 6) & 65) != 0 || BitConverter.ToUInt16(local, 8) != method
     || payload > directoryStart || size > directoryStart - payload
     || !reader.ReadBytes(nameLength).SequenceEqual(name)) throw new InvalidDataException("ZIP 文件本地头不符");
 stream.Position = directory;
}
/// <summary>
/// Reads every central record from wherever ZipDirectory.Read leaves the stream. It returns the
/// stored CRC for each name and checks each record against its local header.
/// </summary>
static Dictionary<string, uint> ReadMemberCrcs(string file) {
 using (var stream = File.OpenRead(file)) using (var reader = new BinaryReader(stream)) { var source = reader.BaseStream; var directory = ZipDirectory.Read(reader);
  var result = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
  for (long member = 0; member < directory.Count; member++) { var item = reader.ReadBytes(46); if (item.Length != 46 || BitConverter.ToUInt32(item, 0) != 0x02014b50) throw new InvalidDataException("ZIP 文件目录无效");
   var nameLength = BitConverter.ToUInt16(item, 28); var extraLength = BitConverter.ToUInt16(item, 30); var nameBytes = reader.ReadBytes(nameLength); var name = Encoding.UTF8.GetString(nameBytes);
   // Names are matched case-insensitively, so "a.dll" and "A.dll" together are rejected as
   // duplicates.
   if (!SafeName(name) || result.ContainsKey(name)) throw new InvalidDataException("ZIP 文件名无效");
   result.Add(name, BitConverter.ToUInt32(item, 16)); var extra = reader.ReadBytes(extraLength);
   // Skips the record's comment; running past directory.End means the record count and the
   // directory size disagree.
   source.Position += BitConverter.ToUInt16(item, 32); if (source.Position > directory.End) throw new InvalidDataException("ZIP 文件目录不完整"); VerifyLocalHeader(reader, item, nameBytes, extra, directory.Start); }
  // The records must fill the directory exactly, with no bytes left over.
  if (source.Position != directory.End) throw new InvalidDataException("ZIP 文件目录长度不符");
  return result; } }
/// <summary>
/// FileMode.CreateNew makes a second entry with the same stage path throw. Output beyond
/// entry.Length aborts at once. The CRC over the decompressed bytes starts at 0xFFFFFFFF, is
/// inverted at the end and must equal the central directory value.
/// </summary>
static void ExtractMember(ZipArchiveEntry entry, string stage, uint expected) { using (var source = entry.Open()) using (var destination = new FileStream(Path.Combine(stage, entry.FullName), FileMode.CreateNew, FileAccess.Write)) { var buffer = new byte[65536]; uint crc = uint.MaxValue; long copied = 0; for (int read; (read = source.Read(buffer, 0, buffer.Length)) > 0;) { copied += read; if (copied > entry.Length) throw new InvalidReleaseContents("发行包文件大小异常：" + entry.FullName, null); for (var index = 0; index < read; index++) crc = CrcTable[(crc ^ buffer[index]) & 0xff] ^ (crc >> 8); destination.Write(buffer, 0, read); } if (copied != entry.Length || (crc ^ uint.MaxValue) != expected) throw new InvalidReleaseContents("发行包内文件无法验证：" + entry.FullName, null); } }
/// <summary>
/// Checks the drive that holds root, which is also where staging and publishing happen.
/// </summary>
static void RequireDiskSpace(long bytes) { if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < bytes) throw new IOException("磁盘空间不足，无法安装盒子更新"); }
static void Install(Release release, HttpClient http, string origin) { var target = Folder(release.hash);
 if (release.size < 1) throw new InvalidDataException("发行包大小有误"); RequireDiskSpace(release.size);
 // Staging sits under root, on the same volume as the target, because Directory.Move cannot cross
 // volumes.
 var stage = Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N")); var archive = stage + ".zip"; Directory.CreateDirectory(stage);
 try {
 using (var response = http.GetAsync(origin + "/api/v1/desktop/release/" + release.hash + ".zip", HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()) {
  // A missing Content-Length (null) also differs from release.size and fails.
  response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength != release.size) throw new InvalidDataException("发行包长度变化");
  using (var source = response.Content.ReadAsStreamAsync().Result)
  using (var destination = File.Create(archive)) { var buffer = new byte[81920]; long copied = 0;
   while (true) { var pending = source.ReadAsync(buffer, 0, buffer.Length); if (!pending.Wait(10000)) throw new TimeoutException("更新下载长时间未收到数据");
    var read = pending.Result; if (read == 0) break;
    // A body that grows past the declared size fails before any extra bytes are written.
    if (read > release.size - copied) throw new InvalidDataException("发行包长度变化"); destination.Write(buffer, 0, read); copied += read; }
   // The archive's SHA-256 must equal release.hash, which also names the target folder.
   if (copied != release.size) throw new EndOfStreamException(); } } if (Digest(archive) != release.hash) throw new InvalidDataException("发行包校验失败");
 // Read the Central Directory CRCs of the verified archive before extraction. This also rejects packages whose
 // actual decompressed bytes cannot be proven, including malformed or encrypted entries.
 try {
  var memberCrcs = ReadMemberCrcs(archive);
  using (var extracted = ZipFile.OpenRead(archive)) {
   // Two independent parsers must agree on the member count.
   if (extracted.Entries.Count != memberCrcs.Count) throw new InvalidReleaseContents("发行包文件目录不符", null);
   long expanded = 0; var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
   // The sum is guarded against Int64 overflow before each addition.
   foreach (var entry in extracted.Entries) { var name = entry.FullName; if (!SafeName(name) || entries.ContainsKey(name) || entry.Length < 0 || entry.Length > Int64.MaxValue - expanded) throw new InvalidReleaseContents("发行包文件目录无效", null); expanded += entry.Length; entries.Add(name, entry); }
   // Second space check, this time for the decompressed total.
   RequireDiskSpace(expanded);
   Func<string, bool> contains = entries.ContainsKey; var files = RequiredFiles(new Version(release.version), contains);
   var missing = files.Where(name => !entries.ContainsKey(name) || entries[name].Length == 0).ToArray(); if (missing.Length != 0) throw new InvalidReleaseContents("发行包缺少有效文件：" + String.Join("、", missing), null);
   foreach (var entry in entries.Values) { uint expected; if (!memberCrcs.TryGetValue(entry.FullName, out expected)) throw new InvalidReleaseContents("发行包文件目录不符", null); ExtractMember(entry, stage, expected); }
   if (ReferenceEquals(files, Layout.baseFiles) && KnownLegacyVersion(Path.Combine(stage, "ElviDex.exe")) != release.version) throw new InvalidReleaseContents("该程序无法确认属于可省略 GameHost 的旧版", null);
   if (!ClientArchitectureMatches(stage)) throw new InvalidReleaseContents("发行包内的盒子程序不支持当前 Windows 架构", null);
  } }
 catch (InvalidDataException malformed) { throw new InvalidReleaseContents("发行包内容无法解压", malformed); }
 // Built before the marker and inventory are written, so those two files are not listed in it.
 var inventory = Directory.EnumerateFiles(stage).ToDictionary(path => Path.GetFileName(path), Digest, StringComparer.OrdinalIgnoreCase);
 File.WriteAllText(Path.Combine(stage, VersionFile), release.version); File.WriteAllText(Path.Combine(stage, InventoryFile), Json.Serialize(inventory));
 // The staged folder must pass the same check Main later applies to the published folder.
 if (!ValidInstall(stage, release.version)) throw new InvalidDataException("发行包缺少客户端运行文件");
 // After a successful move the stage folder no longer exists, so the cleanup removes only
 // leftovers from a failure.
 PublishInstall(stage, target); } finally { if (File.Exists(archive)) File.Delete(archive); if (Directory.Exists(stage)) Directory.Delete(stage, true); }
}

/// <summary>
/// With no existing target this is one move. Otherwise the old folder is renamed aside, the stage
/// is moved in, and the old folder is moved back if that fails.
/// </summary>
static void PublishInstall(string stage, string target) { if (!Directory.Exists(target)) { Directory.Move(stage, target); return; }
 if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("发行目录无效");
 var old = stage + "-replaced"; Directory.Move(target, old);
 try { Directory.Move(stage, target); }
 catch { Directory.Move(old, target); throw; }
 // A failed deletion leaves the "-replaced" folder under root and only logs.
 try { Directory.Delete(old, true); } catch (IOException) { Log("old installation cleanup deferred"); } catch (UnauthorizedAccessException) { Log("old installation cleanup deferred"); }
}

/// <summary>
/// Returns 0 once the child signals ready, 17 when the child exits with 17, and 1 on any other exit
/// or on timeout.
/// </summary>
static int Launch(string hash) { string folder = Folder(hash);
 // The event is unique per launch, and its name is passed in ELVIDEX_START_SIGNAL.
 string ready = "Local\\ElviDexReady-" + Guid.NewGuid().ToString("N");
 var startInfo = new ProcessStartInfo(Path.Combine(folder, "ElviDex.exe")) { UseShellExecute = false, WorkingDirectory = folder };
 // Falls back to the marker text, or to "unknown" for the bundled copy.
 startInfo.EnvironmentVariables["ELVIDEX_RUNNING_VERSION"] = ExecutableVersion(startInfo.FileName)
     ?? (hash == "bundled" ? "unknown" : File.ReadAllText(Path.Combine(folder, VersionFile)));
 startInfo.EnvironmentVariables["ELVIDEX_START_SIGNAL"] = ready; startInfo.EnvironmentVariables["ELVIDEX_RUNNING_RELEASE"] = hash; instance.PrepareChild(startInfo);
 // The manual-reset event exists before the process starts, so an early signal stays set until it
 // is polled.
 using (var started = new EventWaitHandle(false, EventResetMode.ManualReset, ready))
 using (var process = Process.Start(startInfo)) { var timeout = Stopwatch.StartNew();
  while (timeout.Elapsed < TimeSpan.FromMinutes(3)) { if (process.HasExited) return process.ExitCode == 17 ? 17 : 1;
   // If the instance was not adopted by the child, the launcher waits for the child to exit before
   // returning.
   if (started.WaitOne(100)) { if (!instance.ChildAdopted) process.WaitForExit(); return 0; } }
  // A child that never signals is killed, with up to 5 seconds allowed for it to exit.
  if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); }
  return 1; }
}

/// <summary>
/// Saving state is best-effort; disk and permission errors are ignored.
/// </summary>
static void Remember(DesktopReleaseState state) { try { state.Save(root); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

[STAThread]
static int Main() {
AppDomain.CurrentDomain.ProcessExit += (sender, args) => { if (history.IsValueCreated) history.Value.Dispose(); };
// A second launcher activates the existing window or shows a message, then exits with 0.
instance = ProcessInstance.TryEnter("Desktop"); if (instance == null) { if (!ProcessInstance.ActivateExisting()) MessageBox.Show("盒子已经运行，请查看当前或其他 Windows 会话中的盒子窗口。", "FsF"); return 0; } using (instance) {
 DalriVan.BoxPreferences.Activate(); string service = DalriVan.BoxPreferences.Current.service;
 // The first 24 hex characters of SHA-256 over Base, a newline and service make the mutex name
 // distinct for each base and service pair.
 string key; using (var crypto = SHA256.Create()) key = BitConverter.ToString(crypto.ComputeHash(Encoding.UTF8.GetBytes(DalriVan.BoxPreferences.Base + "\n" + service))).Replace("-", "").Substring(0, 24);
 root = DesktopReleaseState.DirectoryFor(service);
 bool leaderCreated; using (var leader = new Mutex(true, "Local\\ElviDexUpdate-" + key, out leaderCreated)) {
  // If the mutex already existed, another launcher for this service is active, so this one exits.
  if (!leaderCreated) return 0;
  var lockFile = Path.Combine(DalriVan.BoxPreferences.Root, "desktop-instance.lock");
  // A lock file that cannot be opened while sharing read and write access is treated as another
  // running instance.
  if (File.Exists(lockFile)) { try { using (File.Open(lockFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {} } catch (IOException) { return 0; } }
 var state = DesktopReleaseState.Load(root);
 LaunchCandidate remote = null;
 try {
  Directory.CreateDirectory(root);
 // Without the Update lock the network step is skipped and only local candidates are tried.
 using (var installLock = ProcessInstance.TryEnter("Update")) if (installLock != null) {
  // No redirects, no proxy, and 8 seconds for each request.
  using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(8) }) {
   Release release = Json.Deserialize<Release>(client.GetStringAsync(service + "/api/v1/desktop/release").GetAwaiter().GetResult());
   // Releases the machine cannot run, and packages rejected earlier, are never installed.
   if (release != null && (release.hash == "bundled" || WindowsClientArchitecture.SupportsRelease(release.version)) && !state.HasRejectedPackage(release.hash)) {
    string folder = Folder(release.hash); bool ready = release.hash == "bundled"
     ? ValidFallback(release.hash) : File.Exists(Path.Combine(folder, InventoryFile)) && ValidInstall(folder, release.version);
    if (!ready && release.hash != "bundled") { try { Install(release, client, service); state.AllowAfterRepair(release.hash, release.revision); ready = true; }
     catch (InvalidReleaseContents rejected) { state.RejectPackage(release.hash); Log(rejected.Message); }
    Remember(state); }
    // The remote release becomes a candidate only if this hash and revision have not already
    // failed.
    if (ready && !state.HasFailed(release.hash, release.revision)) remote = new LaunchCandidate { Hash = release.hash, Revision = release.revision };
   }
  }
 }
 } catch (Exception unavailable) { Log("update unavailable " + unavailable.GetType().Name); }
  // Prevents launching the same folder twice, for example when the remote hash equals state.good.
  var tried = new HashSet<string>(StringComparer.Ordinal);
  foreach (var candidate in new[] { remote, new LaunchCandidate { Hash = state.good, Revision = state.goodRevision },
       new LaunchCandidate { Hash = state.previous, Revision = state.previousRevision }, new LaunchCandidate { Hash = "bundled" } }) {
   if (candidate == null || !DesktopReleaseState.ValidHash(candidate.Hash) || !tried.Add(candidate.Hash)) continue;
   // The remote candidate and the fallbacks use separate failure checks.
   if (ReferenceEquals(candidate, remote) ? state.HasFailed(candidate.Hash, candidate.Revision) : state.HasFailedFallback(candidate.Hash, candidate.Revision)) continue;
   // Fallbacks are validated here; the remote candidate was validated or installed above.
   if (!ReferenceEquals(candidate, remote) && !ValidFallback(candidate.Hash)) { Log("local installation incomplete " + candidate.Hash); continue; }
   bool stable = false;
   // Exit code 17 ends the launcher with 0 without recording success or failure.
   try { var result = Launch(candidate.Hash); if (result == 17) return 0; stable = result == 0; }
   catch (Exception failed) { Log("start failed " + failed.GetType().Name); }
   if (stable) { state.RecordSuccess(candidate.Hash, candidate.Revision); Remember(state); Log("ready " + candidate.Hash); return 0; }
   // The failure is stored before the next candidate is tried, so a crash later still skips this
   // build.
   state.RecordFailure(candidate.Hash, candidate.Revision); Remember(state); Log("startup rollback " + candidate.Hash); }
  // Reached when every candidate was skipped or failed.
  return 1;
 }
} }
}
}
