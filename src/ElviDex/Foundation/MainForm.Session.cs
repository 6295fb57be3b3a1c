/*
 * Restores a saved card session without user input, signs the card out, and defines the data
 * shapes for notices, comments, offers and release info. TryRestoreSession and Logout share the
 * form's account, identity, session token and accountGeneration counter. Logout increments that
 * counter, so a restore still waiting on the server sees the mismatch and discards its result.
 * DesktopReleaseInfo decides whether a published desktop build counts as newer than the running
 * one. PtvAdapter verifies the local probe package against its manifest, installs it into a fresh
 * folder, and starts it with an optional ticket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using DalriVan;
using ElviDex.Release;

namespace ElviDex.Foundation {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Needs a complete stored context with positive revisions and a remembered password. After
        /// cards/login returns, everything is re-read and compared: closing, generation, old token,
        /// credential-file generation, account id and uid. If any of them changed during the await,
        /// the new token is logged out on a separate client so it is not left active, and the
        /// method returns false. A failed local save only sets a notice. Any thrown error also
        /// yields false.
        /// </summary>
        async Task<bool> TryRestoreSession(int generation, string oldToken) { try { var context=SessionStore.Context; if(context==null||string.IsNullOrEmpty(context.card)||string.IsNullOrEmpty(context.uid)||string.IsNullOrEmpty(context.bindingId)||context.bindingRevision<1||context.credentialVersion<1) return false; var store=new CredentialStore(Storage.Root); var local=store.Read(context.card); if(local==null||!local.remembered||string.IsNullOrEmpty(local.password))return false; var silent=await api.Call<CardSession>("cards/login",new{card_number=context.card,password=local.password,tiktok_id=context.tiktokId,uid=context.uid,device_id=deviceId,binding=new{account_generation=context.bindingId,expected_binding_revision=context.bindingRevision,credential_version=context.credentialVersion}},false); var currentLocal=store.Read(context.card); if(closing||generation!=accountGeneration||oldToken!=api.SessionToken||currentLocal==null||currentLocal.generation!=local.generation||silent.account.id!=local.accountId||silent.identity.uid!=context.uid){using(var silentApi=new ClientApi(null,25)){silentApi.SessionToken=silent.token;try{await silentApi.Call<CardSession>("cards/logout",new{},true);}catch{}}return false;} ResetIdentitySwitch();account=silent.account;identity=silent.identity;api.SessionToken=silent.token;accountMessage="";try{SessionStore.Save(silent.token,account.card_number,identity,silent.credentialVersion);}catch{notice=UiText.T("登录已恢复，但本机会话保存失败。");}Render();return true; } catch { return false; } }
        static readonly Lazy<ElviDex.Runtime.ClientRuntimeLog> ActivityLog=new Lazy<ElviDex.Runtime.ClientRuntimeLog>(()=>new ElviDex.Runtime.ClientRuntimeLog("box",true));
        /// <summary>
        /// Does nothing while a logout, identity switch or uncertain identity is pending.
        /// </summary>
        async Task Logout()
        {
            if(logoutInFlight||identitySwitching||identityUncertain)return;
            // The collector is detached before the first await, so other code sees no active
            // collector during shutdown.
            logoutInFlight=true;loginButton.Enabled=false;var activeCollector=collector;collector=null;
            // The collector is disposed even if Stop throws. A 401 or 403 means the server no
            // longer holds the session, so logout continues locally. Any other failure keeps the
            // local session, shows a notice and returns.
            try{try{if(activeCollector!=null){try{await activeCollector.Stop("ACCOUNT_LOGOUT");}finally{activeCollector.Dispose();}}await api.Call<CardSession>("cards/logout",new{},true);}catch(ApiError error){if(error.Status!=401&&error.Status!=403){notice=UiText.T("退出未完成：")+UiText.T(error.Message);Render();return;}}catch{notice=UiText.T("退出未完成，请恢复服务连接后重试。");Render();return;}}
            finally{logoutInFlight=false;if(!closing)loginButton.Enabled=true;}
            // Incrementing accountGeneration invalidates any TryRestoreSession still awaiting the
            // server. A failure to clear the stored session is ignored.
            accountGeneration++;ResetIdentitySwitch();api.SessionToken=null;account=null;identity=null;gameSessions.Clear();try{SessionStore.Save(null,null,null,0);}catch{}
            notice=accountMessage="已退出卡号登录。";Render();
        }
    }
    internal sealed class IdentitySwitchRequest
    {
        /// <summary>
        /// Defaults to "switch", so callers only fill the expected revisions and ids.
        /// </summary>
        public string action="switch";
        public string operationId;
        public string deviceId;
        public string expectedBindingId;
        public string tiktokId;
        public string expectedIdentityRevision;
        public int expectedBindingRevision;
    }
    /// <summary>
    /// Field names match the snake_case JSON keys, so they must not be renamed.
    /// </summary>
    internal sealed class Notice{public int priority;public string version,published_text,title,content;}
    internal sealed class ReleaseNote{public string released_at,version,released_text,title,content;public bool required;}
    internal sealed class Comment{public string status,relation,title,content;}
    /// <summary>The reply of notices/active (notices, release notes) and comments/active (comments).</summary>
    internal sealed class NoticeBoard{public List<Notice> notices=new List<Notice>();public List<ReleaseNote> release_notes=new List<ReleaseNote>();public List<Comment> comments=new List<Comment>();}
    internal static class DialogExtensions
    {
        /// <summary>Shows the dialog modally once the caller yields, so that it can fill the dialog meanwhile.</summary>
        internal static Task ShowDialogAsync(this Form form,Control owner){var done=new TaskCompletionSource<DialogResult>();owner.BeginInvoke(new Action(delegate{try{done.SetResult(form.ShowDialog(owner));}catch(Exception error){done.SetException(error);}}));return done.Task;}
        /// <summary>
        /// Returns true only when the user picks Yes; closing the box counts as No.
        /// </summary>
        internal static bool ConfirmAction(this Form form,string text){return MessageBox.Show(form,UiText.T(text),form.Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;}
    }
    internal sealed class AnnounceRow{public string id,title,body,published_at,readAt;}
    internal sealed class CommentRow{public string nickname,text_content,received_at;}
    internal sealed class CommentPage{public string roomId;public List<CommentRow> items;}
    internal sealed class OfferGame{public string name;}
    internal sealed class Offer
    {
        public string id,game_id,amount,channel;
        public int revision,months;
        public OfferGame game;
        /// <summary>
        /// With no game object, game_id stands in. For example, game_id "g1", months 3 and amount
        /// "9.9" give "g1 · 3 &lt;translated months&gt; · 9.9 USDT".
        /// </summary>
        public override string ToString(){return (game==null?game_id:game.name)+" · "+months+" "+MainForm.Tr("个月")+" · "+amount+" USDT";}
    }
    internal sealed class DesktopReleaseInfo
    {
        public string hash,version;public int revision;
        /// <summary>
        /// An invalid hash, or a non-"bundled" release whose version the architecture does not
        /// support, is never an update. If the running hash is valid, any different hash counts as
        /// an update, even an older one. Otherwise the versions are compared numerically: 1.10.0
        /// beats 1.2.0, and an unparsable version gives false.
        /// </summary>
        internal bool HasUpdateFor(string runningHash,string runningVersion)
        {
            if(!DesktopReleaseState.ValidHash(hash)||(hash!="bundled"&&!WindowsClientArchitecture.SupportsRelease(version)))return false;
            if(DesktopReleaseState.ValidHash(runningHash))return hash!=runningHash;
            Version candidate,running;return Version.TryParse(version,out candidate)&&Version.TryParse(runningVersion,out running)&&candidate>running;
        }
    }
}
namespace ElviDex.Foundation
{
    internal static class PtvAdapter
    {
        internal static readonly DalriVan.Game Probe=new DalriVan.Game{id="foundation-probe",name="盒子接入测试"};
        /// <summary>
        /// Checks size before SHA-256. The hash is uppercase hex without dashes, compared ignoring
        /// case.
        /// </summary>
        internal static void PrepareLocalProbe()
        {
            string zip=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"probe.zip");
            var manifest=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Manifest>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"probe.manifest.json")));
            Updater.Validate(manifest);
            if(new FileInfo(zip).Length!=manifest.size)throw new InvalidOperationException("本地测试包大小不匹配，请重新构建。");
            string hash;using(var sha=SHA256.Create())using(var stream=File.OpenRead(zip))hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
            if(!string.Equals(hash,manifest.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("本地测试包校验失败。");
            var current=Storage.Current(Probe);
            // Skips reinstalling when the installed copy has the same hash and its executable
            // still exists.
            if(current!=null&&current.sha256==manifest.sha256&&File.Exists(Updater.SafePath(current.folder,current.executable)))return;
            string root=Storage.GameRoot(Probe);Directory.CreateDirectory(root);
            // The lock file opened with FileShare.None makes a concurrent preparer fail to open it
            // rather than install alongside.
            using(new FileStream(Path.Combine(root,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                // A random eight-character suffix gives each install its own folder, so an
                // existing build is never overwritten.
                string folder=Updater.SafePath(root,"build-"+manifest.version+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
                Directory.CreateDirectory(folder);Updater.Extract(zip,folder,CancellationToken.None);
                if(!File.Exists(Updater.SafePath(folder,manifest.executable)))throw new InvalidOperationException("测试包缺少启动文件。");
                // installed.json is written only after the executable is confirmed, so it never
                // points at an incomplete folder.
                Storage.Save(Path.Combine(root,"installed.json"),new Installed{version=manifest.version,folder=folder,executable=manifest.executable,sha256=manifest.sha256});
            }
        }
        internal static async Task LaunchProbe(string token,ElviDex.Runtime.ProcessInstance instance)
        {
            var start=GameStartPath.ForInstalled(Probe);
            // The ticket goes both on the command line and in PTV_TICKET. An empty token sets
            // neither.
            if(!string.IsNullOrEmpty(token)){start.Arguments="--ptv-ticket="+token;start.EnvironmentVariables["PTV_TICKET"]=token;}
            var process=GameHost.Launch(start,instance,null);
            // The process handle is released after the handoff wait, even if that wait throws.
            try{await GameHost.WaitForHandoff(process,instance);}finally{process.Dispose();}
        }
    }
}
