/*
 * Records and checks install receipts: Save hashes every file under a build folder into a JSON
 * receipt tied to a manifest, and Find reuses the current install or scans build folders for one
 * whose receipt, file sizes and SHA-256 hashes all still match that manifest. Digest serves both
 * sides, so a receipt written by Save is checked against the same lowercase hex hashes by
 * ValidFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElviDex.Foundation
{
    internal static class GameInstallReceipt
    {
        const string ReceiptName = ".elvidex-install.json";

        /// <summary>
        /// Hashes the file in 128 KiB chunks and returns 64 lowercase hex characters with no
        /// dashes; cancellation is checked after each chunk read.
        /// </summary>
        internal static string Digest(string path, CancellationToken cancellation)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                var buffer = new byte[128 * 1024];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, count, buffer, 0);
                }
                cancellation.ThrowIfCancellationRequested();
                // The empty final block just closes the hash so sha.Hash can be read.
                sha.TransformFinalBlock(buffer, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        internal static void Save(string folder, DalriVan.Manifest manifest, CancellationToken cancellation)
        {
            var receipt = new InstallReceipt
            {
                package = manifest.sha256,
                version = manifest.version,
                executable = manifest.executable,
                files = new List<InstalledFile>()
            };
            // The receipt is written only after this loop, so it never lists itself.
            foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                cancellation.ThrowIfCancellationRequested();
                // Strips the folder plus one separator, e.g. folder "C:\g\b\" trimmed to "C:\g\b"
                // (6 chars) turns "C:\g\b\bin\x.exe" into "bin\x.exe".
                string relative = path.Substring(folder.TrimEnd(Path.DirectorySeparatorChar).Length + 1);
                // A package file with the receipt's name at the top level would be overwritten by
                // the receipt, so Save throws instead.
                if (relative == ReceiptName) throw new InvalidDataException("游戏包包含保留的安装记录");
                receipt.files.Add(new InstalledFile
                {
                    path = relative,
                    size = new FileInfo(path).Length,
                    hash = Digest(path, cancellation)
                });
            }
            cancellation.ThrowIfCancellationRequested();
            File.WriteAllText(Path.Combine(folder, ReceiptName),
                new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(receipt));
        }

        internal static DalriVan.Installed Find(DalriVan.Game game, DalriVan.Manifest manifest, DalriVan.Installed current, CancellationToken cancellation)
        {
            string root = Path.GetFullPath(DalriVan.Storage.GameRoot(game));
            // Fast path: the current install is returned unchanged only if its metadata equals the
            // manifest and its folder still validates.
            if (current != null && current.version == manifest.version &&
                string.Equals(current.sha256, manifest.sha256, StringComparison.OrdinalIgnoreCase) &&
                current.executable == manifest.executable &&
                ValidFolder(root, current.folder, manifest, cancellation)) return current;
            foreach (var folder in Directory.EnumerateDirectories(root, "build-" + manifest.version + "-*"))
            {
                cancellation.ThrowIfCancellationRequested();
                // The current install's folder is never returned from this scan.
                if (current != null && string.Equals(folder, current.folder, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!ValidFolder(root, folder, manifest, cancellation)) continue;
                // The first valid folder in enumeration order wins; null means no build matches.
                return new DalriVan.Installed { version = manifest.version, folder = folder, executable = manifest.executable, sha256 = manifest.sha256 };
            }
            return null;
        }

        static bool ValidFolder(string root, string folder, DalriVan.Manifest manifest, CancellationToken cancellation)
        {
            try
            {
                cancellation.ThrowIfCancellationRequested();
                folder = Path.GetFullPath(folder);
                // Requiring root plus a separator stops a sibling such as "root-x" from passing
                // the prefix test, and reparse-point folders are refused.
                if (!folder.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    !Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return false;
                var receipt = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Deserialize<InstallReceipt>(
                    File.ReadAllText(Path.Combine(folder, ReceiptName)));
                if (receipt == null || !string.Equals(receipt.package, manifest.sha256, StringComparison.OrdinalIgnoreCase) ||
                    receipt.version != manifest.version || receipt.executable != manifest.executable ||
                    receipt.files == null || receipt.files.Count == 0) return false;
                if (receipt.files.Any(f => f == null || string.IsNullOrEmpty(f.path) || string.IsNullOrEmpty(f.hash) || f.size < 0)) return false;
                // Paths are compared with backslashes turned into slashes, so either form of the
                // executable path matches.
                if (!receipt.files.Any(f => string.Equals(f.path.Replace('\\', '/'), manifest.executable.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))) return false;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in receipt.files)
                {
                    cancellation.ThrowIfCancellationRequested();
                    string path = DalriVan.Updater.SafePath(folder, item.path);
                    // Duplicate resolved paths, missing files, or any size or hash mismatch reject
                    // the folder; size is checked first so a wrong size skips the hash.
                    if (!seen.Add(path) || !File.Exists(path) || new FileInfo(path).Length != item.size ||
                        !string.Equals(Digest(path, cancellation), item.hash, StringComparison.OrdinalIgnoreCase)) return false;
                }
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }
    }
}
