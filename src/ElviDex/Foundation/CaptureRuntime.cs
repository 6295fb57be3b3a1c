/*
 * Extracts an architecture-specific WebView2 loader into a content-addressed private folder before
 * creating a browser environment, and keeps an append-only, crash-recoverable queue of live
 * capture events on disk. LiveOutbox gives each queue a folder holding an exclusive lease file, an
 * identity.json record and one numbered .event file per entry. Add writes the entries, First reads
 * the oldest one, and Acknowledge deletes it in strict sequence order. Dispose releases the lease.
 * The remaining classes are plain field shapes for JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ElviDex.Release;
using Microsoft.Web.WebView2.Core;

namespace ElviDex.Foundation {
    /// <summary>
    /// FsF ships its own, architecture-specific WebView2 loader and must never
    /// follow or replace whatever another program may have placed in its root.
    /// The DLL is copied from an embedded resource into a content-addressed
    /// private directory, then loaded only from a verified exact file.
    /// </summary>
    internal static class BrowserRuntime {
        internal const string MissingMessage = "缺少微软 WebView2 网页组件，请联网重新运行 FsF 安装程序。";
        /// <summary>
        /// Set once the loader folder has been registered, so later calls skip extraction. On x64
        /// it stays false and the loader path is never overridden.
        /// </summary>
        static bool configured;

        /// <summary>
        /// The loader is installed next to the user data folder, in its parent directory.
        /// SetLoaderDllFolderPath only takes effect if it is called before an environment is
        /// created, so it runs before CreateAsync.
        /// </summary>
        internal static Task<CoreWebView2Environment> CreateAsync(string userDataFolder) {
            if (!configured && WindowsClientArchitecture.Current != "x64") {
                string loaderFolder = InstallLoader(Path.GetDirectoryName(userDataFolder), WindowsClientArchitecture.Current);
                CoreWebView2Environment.SetLoaderDllFolderPath(loaderFolder);
                configured = true;
            }
            return CoreWebView2Environment.CreateAsync(null, userDataFolder);
        }

        /// <summary>
        /// The folder name is the SHA-256 of the embedded bytes, for example
        /// root/webview2-loader/arm64/&lt;64 hex chars&gt;/WebView2Loader.dll. A different loader
        /// build therefore lands in a different folder and never overwrites another one.
        /// </summary>
        static string InstallLoader(string root, string architecture) {
            byte[] source;
            string resourceName = "ElviDex.WebView2." + architecture + ".WebView2Loader.dll";
            using (Stream stream = typeof(BrowserRuntime).Assembly.GetManifestResourceStream(resourceName))
            using (MemoryStream buffer = new MemoryStream()) {
                if (stream == null) throw new InvalidDataException("此版本缺少适合当前 Windows 的网页组件，请重新安装 FsF。");
                stream.CopyTo(buffer);
                source = buffer.ToArray();
            }
            string hash;
            using (SHA256 digest = SHA256.Create()) hash = BitConverter.ToString(digest.ComputeHash(source)).Replace("-", "").ToLowerInvariant();
            string folder = Path.Combine(root, "webview2-loader", architecture, hash);
            string final = Path.Combine(folder, "WebView2Loader.dll");
            // If an exact, non-reparse copy already exists it is reused with no write at all.
            if (Matches(final, source)) return folder;
            Directory.CreateDirectory(folder);
            // The GUID suffix keeps temporary names distinct, so simultaneous launches never write
            // to the same file.
            string temporary = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temporary, source);
                // A concurrent launch may win between the optimistic read and
                // this operation. Accept only that identical content.
                try {
                    // File.Replace covers a file that exists but failed Matches, such as a
                    // truncated copy; otherwise the temporary file is moved into place.
                    if (File.Exists(final)) File.Replace(temporary, final, null);
                    else File.Move(temporary, final);
                } catch (IOException) {
                    if (!Matches(final, source)) throw;
                }
            } finally { File.Delete(temporary); }
            return folder;
        }

        /// <summary>
        /// Links and junctions are rejected, so the loader is only accepted from a regular file.
        /// The length is compared before the whole file is read.
        /// </summary>
        static bool Matches(string path, byte[] contents) {
            FileInfo info = new FileInfo(path);
            return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0 && info.Length == contents.Length &&
                   System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(path), contents);
        }
    }

    /// <summary>
    /// Persisted as identity.json. id, accountId, bindingId and uid must match on every reopen.
    /// sequence is the highest event number issued so far.
    /// </summary>
    sealed class LiveQueueInfo {
        public string id; public string accountId; public string bindingId; public string uid; public long sequence; public int revision;
        public bool stopped; public string stopReason; public bool stopConfirmed;
    }

    /// <summary>
    /// Append-only recording for one owned ElviDex account. The lease file is
    /// held exclusively while the outbox is open. Durable bytes are never
    /// overwritten; each entry is removed only once its receipt is acknowledged.
    /// </summary>
    sealed class LiveOutbox : IDisposable {
        sealed class PendingInput { internal string Path; internal long Sequence, Bytes; }
        /// <summary>
        /// Thrown before a write when the volume reports less free space than the entry needs, or
        /// when a write fails with one of the disk-space error codes checked in Add.
        /// </summary>
        internal sealed class DiskFull : IOException { internal DiskFull(Exception inner=null):base("磁盘空间不足，采集已停止，已保存的记录保留",inner){} }
        /// <summary>
        /// MaxJsonLength caps the characters of every serialized or parsed event and identity at
        /// 2,000,000.
        /// </summary>
        readonly string folder; readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=2000000};
        readonly Queue<PendingInput> pending=new Queue<PendingInput>();
        readonly FileStream lease; long pendingBytes;
        internal readonly LiveQueueInfo Info;

        internal LiveOutbox(string root, LiveQueueInfo info) {
            folder=DirectoryFor(root,info.id); Directory.CreateDirectory(folder);
            // FileShare.None means a second LiveOutbox on the same queue fails here until the
            // first is disposed.
            lease=new FileStream(Path.Combine(folder,"lease"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
            try {
                string identity=Path.Combine(folder,"identity.json");
                // An identity already on disk takes precedence over the one passed in; the passed
                // one is only used for a new queue.
                Info=File.Exists(identity)? json.Deserialize<LiveQueueInfo>(File.ReadAllText(identity)):info;
                if(Info.id!=info.id||Info.accountId!=info.accountId||Info.bindingId!=info.bindingId||Info.uid!=info.uid) throw new IOException("待后台确认的采集记录的主播归属不一致");
                var entries=new List<PendingInput>(); long n;
                foreach(FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*.event")) {
                    // The name must round-trip through InputFileName: "7.event" parses as 7, but
                    // its canonical form is "000000000007.event", so it is rejected. Zero and
                    // negative numbers are rejected as well.
                    if(!long.TryParse(Path.GetFileNameWithoutExtension(file.Name),out n)||n<1||file.Name!=InputFileName(n)) throw new IOException("待后台确认的采集记录序号损坏");
                    entries.Add(new PendingInput{Path=file.FullName,Sequence=n,Bytes=file.Length});
                    // Raising sequence to the highest file number recovers from a crash between
                    // writing an event and saving identity. For example, identity sequence 5 plus
                    // a file 000000000006.event gives 6, so the next Add writes 7.
                    Info.sequence=Math.Max(Info.sequence,n);
                }
                // Sorting by sequence restores FIFO order regardless of the order the directory
                // enumeration returns.
                foreach(PendingInput entry in entries.OrderBy(entry=>entry.Sequence)){pending.Enqueue(entry);pendingBytes+=entry.Bytes;}
                SaveInfo();
            } catch { lease.Dispose(); throw; }
        }
        static string DirectoryFor(string root,string id){return Path.GetFullPath(Path.Combine(root,"live-outbox",id));}
        // Unknown/out-of-range names are rejected instead of silently skipped.
        static string InputFileName(long sequence) { return sequence.ToString("D12",CultureInfo.InvariantCulture)+".event"; }
        internal static int PendingFor(string root,string id){return Directory.GetFiles(DirectoryFor(root,id),"*.event").Length;}
        /// <summary>
        /// Returns every queue whose identity matches the account, binding and uid triple. A
        /// missing or unparsable identity, or an id that differs from its folder name, sets
        /// unreadable, and that folder is skipped.
        /// </summary>
        internal static List<LiveQueueInfo> Existing(string root,string account,string binding,string uid,out bool unreadable) {
            unreadable=false; var result=new List<LiveQueueInfo>(); string parent=Path.Combine(root,"live-outbox");
            if(!Directory.Exists(parent)) return result; var serializer=new JavaScriptSerializer();
            foreach(string folder in Directory.EnumerateDirectories(parent)) {
                LiveQueueInfo info;
                try { info=serializer.Deserialize<LiveQueueInfo>(File.ReadAllText(Path.Combine(folder,"identity.json"))); }
                catch { unreadable=true; continue; }
                if(info==null||info.id!=Path.GetFileName(folder)) unreadable=true;
                else if(info.accountId==account&&info.bindingId==binding&&info.uid==uid) result.Add(info);
            }
            return result;
        }
        /// <summary>
        /// The bytes are flushed to disk before the temporary file takes the target's name, so a
        /// reader sees either the old complete file or the new one.
        /// </summary>
        static void Atomic(string path,byte[] bytes){
            string temporary=path+".tmp-"+Guid.NewGuid().ToString("N");
            try{ using(FileStream stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
                if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);
            }finally{ if(File.Exists(temporary))File.Delete(temporary); }
        }
        internal void SaveInfo(){ Atomic(Path.Combine(folder,"identity.json"),Encoding.UTF8.GetBytes(json.Serialize(Info))); }
        /// <summary>
        /// Calling it again does nothing. If saving fails, the in-memory flag is rolled back so
        /// memory matches disk.
        /// </summary>
        internal void ConfirmStop(){if(Info.stopConfirmed)return;Info.stopConfirmed=true;try{SaveInfo();}catch{Info.stopConfirmed=false;throw;}}
        internal int Pending{get{return pending.Count;}}
        internal long PendingBytes{get{return pendingBytes;}}
        // Calculated from this specific local-profile volume.
        internal long? AvailableBytes{get{try{return new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace;}catch(IOException){return null;}catch(UnauthorizedAccessException){return null;}catch(ArgumentException){return null;}}}
        /// <summary>
        /// The caller's dictionary gets "seq" stamped into it. checked makes overflow throw instead
        /// of wrapping. The event file is written before sequence and identity are updated, so a
        /// failed SaveInfo is repaired by the constructor's rescan.
        /// </summary>
        internal void Add(Dictionary<string,object> value){
            long next=checked(Info.sequence+1);value["seq"]=next;byte[] bytes=Encoding.UTF8.GetBytes(json.Serialize(value));
            var entry=new PendingInput{Path=Path.Combine(folder,InputFileName(next)),Sequence=next,Bytes=bytes.LongLength};
            long? free=AvailableBytes; if(free!=null&&free.Value<entry.Bytes) throw new DiskFull();
            try{Atomic(entry.Path,bytes);pending.Enqueue(entry);pendingBytes+=entry.Bytes;Info.sequence=next;SaveInfo();}
            catch(IOException exception){int error=exception.HResult&0xffff; if(error==0x27||error==0x70) throw new DiskFull(exception); throw;}
        }
        /// <summary>
        /// Reads the oldest entry without removing it. On an empty queue it returns the default
        /// pair, whose key is null.
        /// </summary>
        internal KeyValuePair<string,Dictionary<string,object>> First(){
            if(pending.Count==0)return default(KeyValuePair<string,Dictionary<string,object>>);
            string path=pending.Peek().Path;return new KeyValuePair<string,Dictionary<string,object>>(path,json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path)));
        }
        /// <summary>
        /// Only the head entry can be acknowledged, and its path and sequence must both match. If
        /// the delete throws, the queue and the byte count stay unchanged.
        /// </summary>
        internal void Acknowledge(string file,long sequence){
            PendingInput first=pending.Count==0?null:pending.Peek();
            if(first==null||first.Path!=file||first.Sequence!=sequence)throw new IOException("接收回执不匹配");
            File.Delete(file);pending.Dequeue();pendingBytes-=first.Bytes;
        }
        public void Dispose(){lease.Dispose();}
    }

    /// <summary>
    /// Field names are serialized exactly as written, including the snake_case ones.
    /// </summary>
    sealed class LiveCaptureInfo {
        public string id; public string state; public string reason; public string room_id; public long last_seq; public int control_revision; public bool simulated;
    }
    sealed class LiveReceipt{public long seq;public bool stored,duplicate;public string status;public List<LiveMemberReceipt> results;}
    sealed class LiveMemberReceipt{public string status,eventId;public int index;}
}
