/*
 * Resolves where the client keeps its data and which central service it talks to, stores the
 * user's service, profile, language and games-folder choices in a JSON options file, and guards
 * ZIP reading against symbolic-link entries and malformed central directories. BoxPreferences
 * computes its static fields once, at type initialization, in declaration order: installed origin,
 * base folder, options file, then Current and Root. Save changes therefore take effect on the next
 * process start, while ChangeLanguage also updates Current. GameZip opens packages through
 * ZipArchive; where the runtime lacks entry attributes, it first walks the central directory
 * located by ZipDirectory and then rewinds the stream.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Linq;

namespace DalriVan
{
    /// <summary>
    /// Options as stored in the JSON file; the field names are the serialized keys, and a null or
    /// empty games value means the default folder under Base.
    /// </summary>
    public sealed class BoxOptions
    {
        public string service;
        public string profile;
        public string language;
        public string games;
    }

    public static class BoxPreferences
    {
        /// <summary>
        /// LocalService is the fallback when no service is configured; it skips Endpoint validation
        /// and selects the unhashed games and profile paths.
        /// </summary>
        public const string LocalService = "http://127.0.0.1:36540";
        /// <summary>
        /// Languages and LanguageNames are parallel arrays: the name at index i labels the code at
        /// index i.
        /// </summary>
        public static readonly string[] Languages = { "zh-CN", "zh-TW", "ja", "en", "th", "ko", "vi", "ar" };
        public static readonly string[] LanguageNames = { "简体中文", "繁體中文", "日本語", "English", "ไทย", "한국어", "Tiếng Việt", "العربية" };
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Static initializers run top to bottom, so InstalledService must precede Base, Base must
        /// precede OptionsFile, and both must precede Current; moving a line above its dependency
        /// leaves that dependency null here. An invalid origin file or options file throws during
        /// initialization and fails the whole type.
        /// </summary>
        static readonly string InstalledService = ReadInstalledService();
        public static readonly string Base = BaseDirectory();
        static readonly string OptionsFile = Path.Combine(Base, "box-options.json");
        /// <summary>
        /// Current is read once and stays the same object for the process; only ChangeLanguage
        /// mutates it.
        /// </summary>
        public static readonly BoxOptions Current = Read();
        /// <summary>
        /// Root is derived from Current at startup, so a Save with another service or profile
        /// changes it only after a restart.
        /// </summary>
        public static readonly string Root = ProfileRoot(Current);

        /// <summary>
        /// Saved reads the file anew on each access, unlike Current.
        /// </summary>
        public static BoxOptions Saved { get { return Read(); } }

        public static string GamesRoot { get { return GamesPath(Current); } }

        /// <summary>
        /// With games empty and the local service, the result is Base\games; with games set to
        /// D:\Play and a custom service, it is D:\Play\ElviDexGames plus a hash folder, so each
        /// service keeps separate content.
        /// </summary>
        public static string GamesPath(BoxOptions options)
        {
            // A user-chosen folder gets a ElviDexGames subfolder so launcher content stays apart
            // from the user's own files.
            string parent = String.IsNullOrWhiteSpace(options.games) ?
                Path.Combine(Base, "games") :
                Path.Combine(options.games, "ElviDexGames");
            if (options.service == LocalService) return parent;
            using (SHA256 hash = SHA256.Create())
            {
                // The folder name is the first 24 uppercase hex digits of the SHA-256 of the UTF-8
                // service string, with BitConverter's dashes removed.
                return Path.Combine(parent,
                    BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(options.service))).Replace("-", "").Substring(0, 24));
            }
        }

        /// <summary>
        /// Precedence: the environment variable, then the installed service folder, then the E:
        /// product folder if it exists, then LocalApplicationData\ElviDex.
        /// </summary>
        static string BaseDirectory()
        {
            // GetFullPath resolves a relative value against the current directory.
            string configured = Environment.GetEnvironmentVariable("ELVIDEX_CLIENT_DATA_ROOT");
            if (!String.IsNullOrWhiteSpace(configured))
                return Path.GetFullPath(configured);
            // Installed builds use LocalApplicationData\FsF whether or not the E: folder exists.
            if (InstalledService != null)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FsF");
            if (!Directory.Exists(@"E:\ElviDexData\product-v01"))
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviDex");
            return Path.Combine(@"E:\ElviDexData\product-v01", "client");
        }

        public static string Endpoint(string value)
        {
            if (String.IsNullOrWhiteSpace(value) || value == LocalService) return LocalService;
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                (uri.Scheme != "https" &&
                 (uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.Port <= 1024)) ||
                uri.UserInfo != "" || uri.AbsolutePath != "/" ||
                uri.Query != "" || uri.Fragment != "" || uri.IsUnc)
                throw new InvalidDataException("请输入中央服务的 HTTPS 地址");
            return uri.GetLeftPart(UriPartial.Authority);
        }

        static string ReadInstalledService()
        {
            // The origin file is looked up next to the executable, not under Base, because Base
            // depends on this value.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fsf-service-origin.txt");
            if (!File.Exists(file)) return null;
            string value = Endpoint(File.ReadAllText(file).Trim());
            // Endpoint would accept a local http origin, and it returns LocalService for an empty
            // file; installed builds reject both here.
            if (!value.StartsWith("https://", StringComparison.Ordinal))
                throw new InvalidDataException("安装包需要 HTTPS 服务地址");
            return value;
        }

        static BoxOptions Read()
        {
            // Without an options file, the environment variable wins over the installed origin; if
            // both are null, Endpoint yields LocalService. games stays null, which GamesPath
            // treats as the default folder.
            if (!File.Exists(OptionsFile))
                return new BoxOptions
                {
                    service = Endpoint(Environment.GetEnvironmentVariable("ELVIDEX_CENTRAL_ORIGIN") ?? InstalledService),
                    profile = "",
                    language = "zh-CN",
                };
            BoxOptions value = Json.Deserialize<BoxOptions>(File.ReadAllText(OptionsFile));
            // A stored service is revalidated on every read, so a hand-edited bad origin throws
            // instead of being used.
            value.service = Endpoint(value.service);
            // An unknown or missing language falls back to zh-CN rather than failing.
            if (!Languages.Contains(value.language))
                value.language = "zh-CN";
            return value;
        }

        static string ProfileRoot(BoxOptions options)
        {
            // Preserve the legacy direct-service directory used before the
            // client selected a service endpoint. A custom service gets its
            // own identity-and-locator scope after that compatibility path.
            if (String.IsNullOrEmpty(options.profile) && options.service == LocalService)
                return Base;
            // Every other combination lives under Base\profiles, in a folder named by 32 hex
            // digits of the SHA-256 of service, newline and profile. An empty profile on a custom
            // service therefore still gets its own folder.
            using (SHA256 hash = SHA256.Create())
            {
                return Path.Combine(Base, "profiles",
                    BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(options.service + "\n" + options.profile))).Replace("-", "").Substring(0, 32));
            }
        }

        /// <summary>
        /// Copies Current into process environment variables, so processes started from this one
        /// afterwards inherit the service, the language and, for installed builds, the data root.
        /// </summary>
        public static void Activate()
        {
            // The protocol is replaced with Tls12 only when neither SystemDefault nor Tls12 is
            // already set, so an existing TLS 1.2 or OS-default configuration is left untouched.
            if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault &&
                (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) == 0)
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Environment.SetEnvironmentVariable("ELVIDEX_CENTRAL_ORIGIN", Current.service);
            Environment.SetEnvironmentVariable("ELVIDEX_LANGUAGE", Current.language);
            if (InstalledService != null)
                Environment.SetEnvironmentVariable("ELVIDEX_CLIENT_DATA_ROOT", Base);
        }

        /// <summary>
        /// Reads Saved rather than Current, so any service, profile and games choices saved but not
        /// yet active are kept; the file, Current and the environment are then updated together.
        /// </summary>
        public static void ChangeLanguage(string language)
        {
            if (!Languages.Contains(language))
                throw new InvalidDataException("所选语言无效");
            BoxOptions options = Saved;
            options.language = language;
            WriteOptions(options);
            Current.language = language;
            Environment.SetEnvironmentVariable("ELVIDEX_LANGUAGE", language);
        }

        /// <summary>
        /// Validates and stores all four choices but leaves Current and Root unchanged, so they
        /// apply from the next start; any failure throws before the file is written.
        /// </summary>
        public static void Save(string service, string profile, string language, string games)
        {
            BoxOptions options = new BoxOptions
            {
                service = Endpoint(service),
                profile = (profile ?? "").Trim(),
                language = language,
                games = games
            };
            // Length is checked after trimming, so 80 characters plus surrounding spaces pass.
            if (options.profile.Length > 80 || !Languages.Contains(language))
                throw new InvalidDataException("卡号档案或语言无效");
            if (!String.IsNullOrEmpty(games))
            {
                // A relative games folder is stored as an absolute path, so the saved value
                // doesn't depend on the current directory.
                games = Path.GetFullPath(games);
                options.games = games;
            }
            // A selected Desktop/game-drive folder may not be writable yet.
            // Validate permission before storing the selection.
            string target = GamesPath(options);
            Directory.CreateDirectory(target);
            // The probe name is unique and opened with CreateNew, and DeleteOnClose removes it on
            // dispose; Flush(true) pushes the byte to disk so a refused write throws here.
            string probe = Path.Combine(target, ".elvidex-write-" + Guid.NewGuid().ToString("N"));
            using (FileStream file = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                1, FileOptions.DeleteOnClose)) { file.WriteByte(0); file.Flush(true); }
            // The selection is persisted only after the probe succeeds.
            WriteOptions(options);
        }

        /// <summary>
        /// Writes a uniquely named temp file beside the options file, then swaps it in with
        /// File.Replace over an existing file or File.Move when none exists. The finally block
        /// removes the temp file if any step left it behind.
        /// </summary>
        static void WriteOptions(BoxOptions options)
        {
            Directory.CreateDirectory(Base);
            string temp = OptionsFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF-8 without a byte-order mark.
                File.WriteAllText(temp, Json.Serialize(options), new UTF8Encoding(false));
                // Keep the old selection if the write fails; do not leave
                // partial settings behind.
                if (File.Exists(OptionsFile)) File.Replace(temp, OptionsFile, null);
                else File.Move(temp, OptionsFile);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    static class GameZip
    {
        // On .NET Framework ZipArchiveEntry does not expose ExternalAttributes
        // publicly; where it is missing, keep the conservative directory
        // validation below.
        static readonly Func<ZipArchiveEntry, int> Attributes = ExternalAttributesGetter();

        /// <summary>
        /// Returns null when the runtime has no ExternalAttributes property, which switches Open to
        /// the manual directory scan.
        /// </summary>
        static Func<ZipArchiveEntry, int> ExternalAttributesGetter()
        {
            System.Reflection.PropertyInfo property = typeof(ZipArchiveEntry).GetProperty("ExternalAttributes");
            return property == null ? null : (Func<ZipArchiveEntry, int>)Delegate.CreateDelegate(
                typeof(Func<ZipArchiveEntry, int>), property.GetGetMethod());
        }

        /// <summary>
        /// The stream must be seekable: the legacy check reads from the end, then rewinds to 0
        /// before ZipArchive takes over.
        /// </summary>
        internal static ZipArchive Open(Stream file, System.Threading.CancellationToken cancellation)
        {
            if (Attributes == null) CheckLegacyDirectory(file, cancellation);
            return new ZipArchive(file, ZipArchiveMode.Read);
        }

        internal static bool IsSymbolicLink(ZipArchiveEntry entry)
        {
            // With no attribute getter this returns false, because Open already rejected link
            // entries during its directory scan.
            return Attributes != null && IsSymbolicLink(Attributes(entry));
        }

        static bool IsSymbolicLink(int attributes)
        {
            // The high 16 bits of the external attributes hold a Unix mode, and file-type bits
            // 0xA000 mark a symbolic link. For example, 0xA1FF0000 gives mode 0xA000 and is
            // rejected, while 0x81A40000 gives 0x8000, a regular file.
            int mode = (attributes >> 16) & 0xF000;
            return mode == 0xA000;
        }

        static void CheckLegacyDirectory(Stream file, System.Threading.CancellationToken cancellation)
        {
            // The reader leaves the stream open so Open can still hand it to ZipArchive.
            using (BinaryReader reader = new BinaryReader(file, Encoding.UTF8, true))
            {
                // Read validates the end record and leaves the stream at the first directory
                // header.
                ElviDex.Runtime.ZipDirectory directory = ElviDex.Runtime.ZipDirectory.Read(reader);
                for (long entry = 0; entry < directory.Count; entry++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Each central-directory header has a 46-byte fixed part starting with the
                    // header signature; offset 38 holds the external attributes.
                    byte[] header = reader.ReadBytes(46);
                    if (header.Length != 46 || BitConverter.ToUInt32(header, 0) != 33639248)
                        throw new InvalidDataException("ZIP 文件目录无效");
                    if (IsSymbolicLink(BitConverter.ToInt32(header, 38)))
                        throw new InvalidDataException(AppLanguage.T("ไม่รองรับ symbolic link ใน ZIP"));
                    // Skips the variable-length name, extra field and comment, whose lengths sit
                    // at offsets 28, 30 and 32, landing on the next header.
                    file.Position += BitConverter.ToUInt16(header, 28) +
                        BitConverter.ToUInt16(header, 30) + BitConverter.ToUInt16(header, 32);
                    // Passing End means the counted entries don't fit inside the declared
                    // directory.
                    if (file.Position > directory.End)
                        throw new InvalidDataException("ZIP 文件目录不完整");
                }
            }
            // Rewinds so ZipArchive reads the archive from the start.
            file.Position = 0;
        }
    }
}

namespace ElviDex.Runtime
{
    /// <summary>
    /// Holds the entry count and the byte range of the central directory, after the classic end
    /// record has been cross-checked against any ZIP64 record.
    /// </summary>
    internal sealed class ZipDirectory
    {
        internal readonly long Count;
        internal readonly long Start;
        /// <summary>
        /// End is where the directory stops: at the ZIP64 end record if present, otherwise at the
        /// classic end record.
        /// </summary>
        internal readonly long End;

        ZipDirectory(long count, long start, long end)
        {
            Count = count;
            Start = start;
            End = end;
        }

        internal static ZipDirectory Read(BinaryReader reader)
        {
            Stream stream = reader.BaseStream;
            // The end record is 22 bytes plus a comment of at most 65535 bytes, so it can only lie
            // in this tail; shorter files are read whole.
            int size = (int)Math.Min(stream.Length, 22 + 65535);
            long tail = stream.Length - size;
            stream.Position = tail;
            byte[] data = reader.ReadBytes(size);
            // Scans backwards for a signature whose comment length makes the record end exactly at
            // the last byte. For a 1000-byte file with no comment, the first candidate is offset
            // 978; it is accepted when its length field at +20 is 0, since 978 + 22 + 0 = 1000.
            int offset = data.Length - 22;
            while (offset >= 0 && (BitConverter.ToUInt32(data, offset) != 101010256 ||
                 offset + 22 + BitConverter.ToUInt16(data, offset + 20) != data.Length))
                offset--;
            if (offset < 0) throw new InvalidDataException("缺少 ZIP 目录");
            // Fields at +4 and +6 are disk numbers, +8 and +10 are entry counts, +12 is the
            // directory size and +16 is the directory offset.
            long count = BitConverter.ToUInt16(data, offset + 10);
            long directorySize = BitConverter.ToUInt32(data, offset + 12);
            long directoryStart = BitConverter.ToUInt32(data, offset + 16);
            long directoryEnd = ReadZip64(reader, tail + offset, ref count,
                ref directoryStart, ref directorySize);
            // ZIP64 is in use exactly when ReadZip64 found a locator and returned a position
            // before the classic record.
            bool zip64 = directoryEnd != tail + offset;
            // Disk numbers must be 0 and both counts must equal count; under ZIP64 a field may
            // instead hold its all-ones placeholder.
            if (!Agrees(BitConverter.ToUInt16(data, offset + 4), 0, 65535, zip64) ||
                !Agrees(BitConverter.ToUInt16(data, offset + 6), 0, 65535, zip64) ||
                !Agrees(BitConverter.ToUInt16(data, offset + 8), count, 65535, zip64) ||
                !Agrees(BitConverter.ToUInt16(data, offset + 10), count, 65535, zip64) ||
                !Agrees(BitConverter.ToUInt32(data, offset + 12), directorySize, 4294967295, zip64) ||
                !Agrees(BitConverter.ToUInt32(data, offset + 16), directoryStart, 4294967295, zip64))
                throw new InvalidDataException("ZIP 目录字段冲突");
            // Each header is at least 46 bytes, so 3 entries need a size of at least 138. The
            // directory must also end exactly where End begins, with no gap.
            if (count < 1 || directoryStart < 0 || directorySize < 0 || count > directorySize / 46 ||
                directoryStart > directoryEnd || directorySize != directoryEnd - directoryStart)
                throw new InvalidDataException("ZIP 目录大小无效");
            // Leaves the stream at the first header for the caller's scan.
            stream.Position = directoryStart;
            return new ZipDirectory(count, directoryStart, directoryEnd);
        }

        // Any stored placeholder means this value uses the ZIP64 record.
        // Reject absent or conflicting copies rather than yielding two parsers.
        static bool Agrees(long field, long value, long placeholder, bool zip64)
        {
            // Without ZIP64 only an exact match passes, so a placeholder in a classic archive is
            // rejected.
            return field == value || zip64 && field == placeholder;
        }

        /// <summary>
        /// Returns end unchanged when no ZIP64 locator precedes the end record. Otherwise it
        /// overwrites count, start and size from the ZIP64 record and returns that record's
        /// position.
        /// </summary>
        static long ReadZip64(BinaryReader reader, long end, ref long count, ref long start, ref long size)
        {
            Stream stream = reader.BaseStream;
            // With fewer than 20 bytes before the end record, there is no room for a locator.
            if (end < 20) return end;
            stream.Position = end - 20;
            byte[] locator = reader.ReadBytes(20);
            if (BitConverter.ToUInt32(locator, 0) != 117853008) return end;
            // The disk holding the record (+4) must be 0 and the disk total (+16) must be 1. The
            // record offset (+8) must leave room for the 56-byte record and the locator before
            // end.
            long actualEnd = BitConverter.ToInt64(locator, 8);
            // A locator is unreliable until checked against the physical end
            // of the container and the entire central-directory trailer.
            if (BitConverter.ToUInt32(locator, 4) != 0 || BitConverter.ToUInt32(locator, 16) != 1 ||
                actualEnd < 0 || actualEnd > end - 20 - 56)
                throw new InvalidDataException("ZIP64 目录位置无效");

            stream.Position = actualEnd;
            byte[] record = reader.ReadBytes(56);
            // The size at +4 excludes the record's first 12 bytes and must equal the gap to the
            // locator exactly, so no extensible data follows. The read at +16 covers both disk
            // fields as one 8-byte zero, and the per-disk count at +24 must equal the total at
            // +32.
            long recordSize = BitConverter.ToInt64(record, 4);
            count = BitConverter.ToInt64(record, 32);
            size = BitConverter.ToInt64(record, 40);
            start = BitConverter.ToInt64(record, 48);
            if (BitConverter.ToUInt32(record, 0) != 101075792 ||
                recordSize != end - 20 - actualEnd - 12 || BitConverter.ToInt64(record, 16) != 0 ||
                count != BitConverter.ToInt64(record, 24))
                throw new InvalidDataException("ZIP64 文件目录无效");
            // The ZIP64 record's position becomes End, so the directory must finish right where
            // that record starts.
            return actualEnd;
        }
    }
}
