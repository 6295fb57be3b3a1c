/*
 * Prepares and starts an installed game's executable so that it also runs when its path reaches
 * 260 characters. ForInstalled validates the install record and shortens a long path in up to
 * three steps: a per-user junction, a drive letter mapped onto the junction's parent, and the 8.3
 * short form of the working directory. StartCore uses Process.Start for short untracked launches.
 * Otherwise it calls CreateProcess suspended with an explicit environment block, then either
 * resumes the game or hands it with its job to the StartTracked callback.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using DalriVan;
using ElviDex.Runtime;

namespace ElviDex.Foundation
{
    /// <summary>把游戏包内部的长路径改放到程序管理的本机启动目录。</summary>
    internal static class GameStartPath
    {
        private const int MaxProcessPath = 260;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetShortPathName(string path, StringBuilder buffer, uint capacity);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle handle, uint operation, byte[] input, int inputSize, IntPtr output, int outputSize, out int returned, IntPtr overlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint QueryDosDevice(string name, [Out] char[] targets, int capacity);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DefineDosDevice(uint flags, string name, string target);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcess(string application, StringBuilder commandLine, IntPtr processSecurity, IntPtr threadSecurity, bool inherit, uint flags, byte[] environment, string workingDirectory, ref StartupInfo startup, out ProcessInfo created);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint ResumeThread(IntPtr thread);

        [DllImport("kernel32.dll")]
        private static extern bool TerminateProcess(IntPtr process, uint code);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns the drive's current mappings, split at the null separators of QueryDosDevice's
        /// multi-string. One error code means the letter is unmapped and gives an empty array; any
        /// other error throws.
        /// </summary>
        private static string[] DriveTargets(string drive)
        {
            var buffer = new char[32768];
            var length = QueryDosDevice(drive, buffer, buffer.Length);
            if (length != 0)
                return new string(buffer, 0, (int)length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            var error = Marshal.GetLastWin32Error();
            if (error == 2) return new string[0];
            throw new Win32Exception(error, "无法核对游戏启动盘符");
        }

        /// <summary>Reuse or create a DOS drive that points at the private cache.</summary>
        /// <remarks>Effective only in the current session; it does not modify profiles or system settings.</remarks>
        private static string CompactDrive(string cache)
        {
            // The "\??\" form is the form QueryDosDevice reports. The named mutex serializes
            // letter choice between processes in the session, and an abandoned mutex is still
            // acquired, so work continues.
            var target = @"\??\" + LocalDataDirectory.Resolve(cache);
            using (var locks = new Mutex(false, @"Local\ElviDex.GameLaunch.Drives"))
            {
                try { locks.WaitOne(); }
                catch (AbandonedMutexException) { }
                try
                {
                    var unused = new System.Collections.Generic.List<string>();
                    // Scans Z: down to F:, returning a letter at once if its only mapping is the
                    // target, and collecting unmapped letters. If Z: maps elsewhere, Y: is free
                    // and X: maps to the target, X:\ is returned without defining anything.
                    for (var letter = 'Z'; letter >= 'F'; letter--)
                    {
                        var drive = letter + ":";
                        var targets = DriveTargets(drive);
                        if (targets.Length == 0)
                        {
                            unused.Add(drive);
                            continue;
                        }
                        if (targets.Length == 1 && string.Equals(targets[0], target, StringComparison.OrdinalIgnoreCase))
                            return drive + @"\";
                    }
                    // Each free letter is checked again because another process may have taken it.
                    // A newly defined mapping is read back: a single exact match is returned;
                    // otherwise a second DefineDosDevice call with other flags is made, and it
                    // throws if that call fails.
                    foreach (var drive in unused)
                    {
                        if (DriveTargets(drive).Length != 0) continue;
                        if (!DefineDosDevice(0x9, drive, target)) continue;
                        var observed = DriveTargets(drive);
                        if (observed.Length == 1 && string.Equals(observed[0], target, StringComparison.OrdinalIgnoreCase))
                            return drive + @"\";
                        if (!DefineDosDevice(0xf, drive, target)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    throw new IOException("游戏包内部目录较深，Windows 没有可用的游戏启动盘符");
                }
                finally { locks.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// GetShortPathName returns the required size when the buffer is too small, so any result
        /// at or above the capacity gives null, as a zero failure result does.
        /// </summary>
        private static string ShortPath(string path)
        {
            var builder = new StringBuilder(MaxProcessPath);
            var length = GetShortPathName(path, builder, (uint)builder.Capacity);
            return length > 0 && length < builder.Capacity ? builder.ToString() : null;
        }

        /// <summary>
        /// Builds the reparse buffer: a 4-byte tag and a data length, then the substitute name at
        /// offset 0 with its byte length, an empty print name at offset length + 2, then the text
        /// and two nulls. For target C:\G the substitute "\??\C:\G" is 16 bytes, giving data length
        /// 28, print offset 18 and 36 bytes in all. A substitute of more than 65,523 bytes makes
        /// the checked cast throw.
        /// </summary>
        private static void SetJunction(string directory, string target)
        {
            var substitute = Encoding.Unicode.GetBytes(@"\??\" + target);
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                writer.Write(0xa0000003u);
                writer.Write(checked((ushort)(12 + substitute.Length)));
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                writer.Write((ushort)substitute.Length);
                writer.Write(checked((ushort)(substitute.Length + 2)));
                writer.Write((ushort)0);
                writer.Write(substitute);
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                using (var handle = CreateFile(directory, 0x40000000, 0, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero))
                {
                    int returned;
                    if (handle.IsInvalid || !DeviceIoControl(handle, 0x000900a4, buffer.ToArray(), (int)buffer.Length, IntPtr.Zero, 0, out returned, IntPtr.Zero))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "无法为游戏建立启动目录");
                }
            }
        }


        /// <summary>计算短启动目录名称。</summary>
        /// <remarks>仅将不可逆短标识用于路径，不读取或写入用户私有内容。</remarks>
        private static string Digest(string value)
        {
            // Returns the SHA-256 of the UTF-16 bytes as 64 uppercase hex digits; callers keep
            // only prefixes.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.Unicode.GetBytes(value))).Replace("-", "");
        }

        /// <summary>Create the user-specific short junction while launching.</summary>
        /// <remarks>The target stays inside the unchanged game tree; no process path earns administrator rights.</remarks>
        private static string Junction(string directory)
        {
            // The per-user root is "g" plus 8 hex digits taken from the digest of the user SID and
            // the storage root. The root is owned by the user, has inheritance cut off and grants
            // full control only to the user. An existing root that is a reparse point or has
            // another owner is rejected. The junction name is 8 + 3 hex digits of the target
            // digest, for example A1B2C3D4.E5F, so a given target always gets the same name.
            var target = LocalDataDirectory.Resolve(directory);
            SecurityIdentifier user;
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) user = identity.User;
            var root = Path.Combine(DalriVan.Storage.Root, "g" + Digest(user.Value + "|" + Path.GetFullPath(DalriVan.Storage.Root)).Substring(0, 8));
            var security = new System.Security.AccessControl.DirectorySecurity();
            security.SetOwner(user);
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(user, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            var rootDirectory = Directory.CreateDirectory(root, security);
            if ((rootDirectory.Attributes & FileAttributes.ReparsePoint) != 0 || !user.Equals(rootDirectory.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))
                throw new IOException("游戏启动目录的所有者不正确");
            var digest = Digest(target);
            var junction = Path.Combine(root, digest.Substring(0, 8) + "." + digest.Substring(8, 3));
            // The junction is built under a random ".new" name and then moved, so the final name
            // never appears without its reparse point. If the move fails because another launch
            // already created the name, the existing junction is used.
            if (!Directory.Exists(junction))
            {
                var temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".new");
                Directory.CreateDirectory(temporary);
                try
                {
                    SetJunction(temporary, target);
                    try { Directory.Move(temporary, junction); }
                    catch (IOException) { if (!Directory.Exists(junction)) throw; }
                }
                finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, false); }
            }
            // Applies to both new and reused junctions: the junction must be a reparse point that
            // resolves, case-insensitively, to the same target.
            if ((File.GetAttributes(junction) & FileAttributes.ReparsePoint) == 0 || !string.Equals(LocalDataDirectory.Resolve(junction), target, StringComparison.OrdinalIgnoreCase))
                throw new IOException("游戏启动目录与已安装版本不符");
            return junction;
        }

        /// <summary>确认游戏已经安装并可以启动。</summary>
        /// <remarks>只读取本机安装记录和启动文件是否存在；不读取用户私有文件。</remarks>
        internal static bool HasInstalledExecutable(DalriVan.Game game)
        {
            // Any exception from the lookup or validation, including a missing install, yields
            // false.
            try
            {
                InstalledExecutable(game, DalriVan.Storage.Current(game));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>验证已安装记录指向的启动文件。</summary>
        /// <remarks>只接受游戏安装目录内且真实存在的文件。</remarks>
        private static string InstalledExecutable(DalriVan.Game game, Installed installed)
        {
            // The root is given exactly one trailing separator, so the prefix test rejects
            // siblings. With root D:\Games\A\, the folder D:\Games\AB\x fails while D:\Games\A\x
            // passes.
            if (installed == null) throw new InvalidOperationException("游戏尚未安装");
            var root = Path.GetFullPath(DalriVan.Storage.GameRoot(game)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var folder = Path.GetFullPath(installed.folder);
            if (!folder.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("游戏安装目录不正确");
            var exe = Updater.SafePath(folder.TrimEnd(Path.DirectorySeparatorChar), installed.executable);
            if (!File.Exists(exe)) throw new FileNotFoundException("游戏的启动文件缺失", exe);
            return exe;
        }

        /// <summary>Prepare only the application-owned startup directory.</summary>
        /// <remarks>Leaves downloaded and installed game contents untouched.</remarks>
        internal static ProcessStartInfo ForInstalled(DalriVan.Game game)
        {
            return ForInstalled(game, DalriVan.Storage.Current(game));
        }

        /// <summary>
        /// An executable under 260 characters is used directly. A longer one is first rewritten
        /// through the junction; if the working directory is still too long, it goes through the
        /// mapped drive and then the short form. PathTooLongException is thrown if none of these
        /// brings it under the limit.
        /// </summary>
        internal static ProcessStartInfo ForInstalled(DalriVan.Game game, Installed installed)
        {
            var exe = InstalledExecutable(game, installed);
            var workingDirectory = Path.GetDirectoryName(exe);
            if (exe.Length >= MaxProcessPath)
            {
                var executable = Path.GetFileName(exe);
                var originalRoot = Path.GetFullPath(installed.folder).TrimEnd(Path.DirectorySeparatorChar);
                var cache = Junction(originalRoot);
                // Skips the install root and its separator: for root D:\G and D:\G\bin\x.exe the
                // relative part is bin\x.exe.
                var relative = exe.Substring(originalRoot.Length + 1);
                exe = Path.Combine(cache, relative);
                workingDirectory = Path.GetDirectoryName(exe);
                // From here only the working directory is tested; a long executable path on its
                // own is left to StartCore's \\?\ prefix.
                if (workingDirectory.Length >= MaxProcessPath)
                {
                    // The drive maps the per-user root, which is the junction's parent, giving for
                    // example X:\A1B2C3D4.E5F\bin\x.exe.
                    var drive = CompactDrive(Path.GetDirectoryName(cache));
                    exe = Path.Combine(drive, Path.GetFileName(cache), relative);
                    workingDirectory = Path.GetDirectoryName(exe);
                    // A null result from ShortPath keeps the long directory, so the next check
                    // throws.
                    if (workingDirectory.Length >= MaxProcessPath) workingDirectory = ShortPath(workingDirectory) ?? workingDirectory;
                    if (workingDirectory.Length >= MaxProcessPath)
                        throw new PathTooLongException("游戏包内部的启动目录层级超出 Windows 可用的工作目录长度");
                    exe = Path.Combine(workingDirectory, executable);
                }
            }
            return new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = workingDirectory };
        }

        /// <summary>Create a game process with an extended-length path when required.</summary>
        /// <remarks>Uses a new process and does not change user files or registry state.</remarks>
        internal static Process Start(ProcessStartInfo start)
        {
            SafeFileHandle unused;
            return StartCore(start, null, out unused);
        }

        /// <summary>
        /// The callback receives the process, its initial thread id and the job while the thread is
        /// still suspended, and it decides when the game resumes. The caller owns the job.
        /// </summary>
        internal static Process StartTracked(ProcessStartInfo start, Action<Process, int, SafeFileHandle> keeper, out SafeFileHandle job)
        {
            return StartCore(start, keeper, out job);
        }

        private static Process StartCore(ProcessStartInfo start, Action<Process, int, SafeFileHandle> keeper, out SafeFileHandle job)
        {
            var tracked = keeper != null;
            job = null;
            // A tracked start always takes the CreateProcess path, so the game can be placed in
            // the job before it runs.
            if (start.FileName.Length < MaxProcessPath && !tracked) return Process.Start(start);
            var variables = new System.Collections.Generic.List<string>();
            // Each "key=value" string is sorted case-insensitively and ended by a null, with one
            // extra null at the end, all as UTF-16. For {B=2, a=1} the block is "a=1\0B=2\0\0".
            foreach (string key in start.EnvironmentVariables.Keys) variables.Add(key + "=" + start.EnvironmentVariables[key]);
            variables.Sort(StringComparer.OrdinalIgnoreCase);
            var environment = Encoding.Unicode.GetBytes(string.Join("\0", variables) + "\0\0");
            // The executable is quoted and followed by a space and the arguments, e.g.
            // "C:\g\x.exe" -w; a StringBuilder is passed because CreateProcess may write into it.
            var commandLine = new StringBuilder("\"" + start.FileName + "\" " + start.Arguments);
            var startup = new StartupInfo { size = Marshal.SizeOf(typeof(StartupInfo)) };
            // CREATE_SUSPENDED | CREATE_UNICODE_ENVIRONMENT: game context enters Job Object before running.
            ProcessInfo created;
            var executable = start.FileName.Length < MaxProcessPath ? start.FileName : @"\\?\" + start.FileName;
            if (!CreateProcess(executable, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0x00000400 | 0x00000004, environment, start.WorkingDirectory, ref startup, out created))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            Process result = null;
            try
            {
                // Reading Handle makes the Process object open its own handle while the suspended
                // process exists, before the raw handles are closed in finally.
                result = Process.GetProcessById(created.processId);
                var unused = result.Handle;
                if (tracked)
                {
                    job = ProcessInstance.TrackGameProcess(created.process);
                    keeper(result, created.threadId, job);
                }
                else if (ResumeThread(created.thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
                return result;
            }
            catch
            {
                TerminateProcess(created.process, 1);
                if (job != null) { job.Dispose(); job = null; }
                if (result != null) result.Dispose();
                throw;
            }
            finally { CloseHandle(created.thread); CloseHandle(created.process); }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessInfo
        {
            internal IntPtr process;
            internal IntPtr thread;
            internal int processId;
            internal int threadId;
        }

        /// <summary>
        /// Only size is set, so every other field is zero and the game gets default startup
        /// settings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            internal int size;
            internal IntPtr reserved;
            internal IntPtr desktop;
            internal IntPtr title;
            internal uint x;
            internal uint y;
            internal uint width;
            internal uint height;
            internal uint bufferWidth;
            internal uint bufferHeight;
            internal uint attributes;
            internal uint flags;
            internal ushort show;
            internal ushort reservedBytes;
            internal IntPtr reservedData;
            internal IntPtr input;
            internal IntPtr output;
            internal IntPtr error;
        }
    }
}
