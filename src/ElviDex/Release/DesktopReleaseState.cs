using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ElviDex.Release
{
    internal sealed class ReleaseFailure{public string hash;public int revision;}
    internal sealed class DesktopReleaseState
    {
        public List<ReleaseFailure>failures=new List<ReleaseFailure>();public List<string>rejectedPackages=new List<string>();
        /// <summary>
        /// Each origin gets its own folder, named by the first 24 hex digits (12 bytes) of the
        /// SHA-256 of its UTF-8 text.
        /// </summary>
        internal static string DirectoryFor(string origin){using(var sha=System.Security.Cryptography.SHA256.Create()){string digest=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(origin))).Replace("-","").Substring(0,24);return Path.Combine(DalriVan.BoxPreferences.Base,"box-releases",digest);}}
        internal static bool ValidHash(string value)=>value=="bundled"||Regex.IsMatch(value??"","^[a-f0-9]{64}$");
        internal static DesktopReleaseState Load(string root)
        {
            DesktopReleaseState state;
            try{state=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<DesktopReleaseState>(File.ReadAllText(Path.Combine(root,"state.json")));}
            catch(IOException){state=null;}catch(UnauthorizedAccessException){state=null;}catch(ArgumentException){state=null;}catch(InvalidOperationException){state=null;}
            // A missing or unreadable state file starts over, treating the bundled build as known
            // good.
            if(state==null)return new DesktopReleaseState{good="bundled"};
            if(state.failures==null)state.failures=new List<ReleaseFailure>();
            if(state.rejectedPackages==null)state.rejectedPackages=new List<string>();
            // A single legacy failed entry is moved into the failures list and then cleared, so it
            // is migrated only once.
            if(ValidHash(state.failed))state.RecordFailure(state.failed,state.failedRevision);
            state.failed=null;state.failedRevision=0;return state;
        }
        /// <summary>
        /// The bundled build is never reported as failed.
        /// </summary>
        internal bool HasFailed(string hash,int revision){return hash!="bundled"&&failures.Any(x=>x!=null&&x.hash==hash&&x.revision==revision);}
        internal bool HasRejectedPackage(string hash){return rejectedPackages.Contains(hash);}
        internal void RejectPackage(string hash){if(!HasRejectedPackage(hash))rejectedPackages.Add(hash);}
        /// <summary>
        /// This matches a failure of the same hash at this revision or any later one.
        /// </summary>
        internal bool HasFailedFallback(string hash,int revision){return hash!="bundled"&&failures.Any(x=>x!=null&&x.hash==hash&&x.revision>=revision);}
        internal void RecordFailure(string hash,int revision){if(hash!="bundled"&&!HasFailed(hash,revision))failures.Add(new ReleaseFailure{hash=hash,revision=revision});}
        internal void AllowAfterRepair(string hash,int revision){failures.RemoveAll(x=>x!=null&&x.hash==hash&&x.revision==revision);}
        internal void RecordSuccess(string hash,int revision)
        {
            // The previous slot changes only when the good hash changes. Re-recording the same
            // build with a new revision keeps the earlier rollback target.
            if(good!=hash){previous=good;previousRevision=goodRevision;good=hash;}
            goodRevision=revision;
        }
        /// <summary>
        /// Writing to a temp file first and then replacing or moving it means readers see either
        /// the old state or the new one, never a partly written file.
        /// </summary>
        internal void Save(string root){string target=Path.Combine(root,"state.json"),temporary=target+".tmp";File.WriteAllText(temporary,new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(this));if(File.Exists(target))File.Replace(temporary,target,null);else File.Move(temporary,target);}
        public string good,previous,failed;public int goodRevision,previousRevision,failedRevision;
    }
}
