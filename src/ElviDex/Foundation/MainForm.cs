/*
 * Backs the main desktop window with its state fields and helpers for gift-test card mode,
 * recovery of an unconfirmed streamer-account switch, startup checks of bundled files, per-window
 * language direction, small tool dialogs, and game-session bookkeeping. PrepareIdentitySwitch
 * takes one of two paths. With a pending switch, it reconciles through ReadSwitchResolution and
 * then CompleteSwitchResolution. Without one, it reads the current session and passes it to
 * AdoptIdentity. The account, identity and pending-switch fields are shared by these methods, and
 * the busy and switching flags decide through UpdateAccountActions which header buttons can be
 * used.
 */
using System;
using ElviDex.Foundation;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElviDex.Foundation
{
    internal sealed partial class MainForm : Form
    {
        private const int GameNoticeSpace = 37;
        /// <summary>
        /// Left offset of every card on a page; GiftTestPage places the status card and each game
        /// row at this x.
        /// </summary>
        private const int PageInset = 24;
        /// <summary>
        /// Vertical space added below each game row before the next row starts.
        /// </summary>
        private const int CardGap = 16;
        private const string DirectorySyncedNotice = "目录和配置已与后台同步。";
        /// <summary>
        /// When set, the form is in gift-test mode: ShowGiftTestWindow works only while it is
        /// non-null, and UpdateAccountActions keeps account switching disabled.
        /// </summary>
        private CardSession giftTestSession;
        private GiftTestForm giftTestForm;
        /// <summary>
        /// Rows handed over by the gift test window's CatalogLoaded event; GiftTestPage draws one
        /// card for each row.
        /// </summary>
        private List<GameRecord> giftTestGames;
        private bool giftTestRefreshing;
        private bool giftTestConnected;
        private Button switchAccountButton;
        private bool identitySwitching;
        /// <summary>
        /// Set when a switch outcome could not be confirmed; while true, both the login and
        /// switch-account buttons stay disabled.
        /// </summary>
        private bool identityUncertain;
        private IdentitySwitchRequest pendingIdentitySwitch;
        /// <summary>
        /// Session token current when the pending switch was recorded; ReadSwitchResolution refuses
        /// to reconcile under any other token.
        /// </summary>
        private string pendingSwitchToken;
        private string switchRevision;
        private ComboBox languageChoice;
        private Label updateNoticeLabel;
        private readonly Stopwatch updateClock;
        private long nextUpdateCheck;
        private DesktopReleaseInfo pendingDesktopUpdate;
        private bool desktopUpdateFailed;
        private readonly GameProgramExitStore programExits;
        private readonly System.Windows.Forms.Timer gameProcessWatch;
        /// <summary>
        /// Last task started by ReportGameExit, kept so SynchronizeGameExit can hand the same
        /// running task to later callers.
        /// </summary>
        private Task<bool> exitSynchronization;
        private bool alreadyWatchedGame;
        private bool watchedGameRunning;
        private Label gameNoticeLabel;
        private CancellationTokenSource gameInstallCancellation;
        private string installingGameId;
        private bool closeAfterGameInstall;
        /// <summary>
        /// Incremented each time ForgetGameScene drops a scene from the local list.
        /// </summary>
        private int gameSessionsRequest;
        /// <summary>
        /// Non-null until ClearDisabledGameClose resets it and wipes the stored session values.
        /// </summary>
        private string disabledGameCloseToken;
        private string pendingGameLaunch;
        private string pendingGameLaunchScope;
        private readonly GameMaterialStore materials;
        private bool materialsRefreshing;
        private List<GameSession> gameSessions;
        private readonly ClientApi api;
        private readonly Dictionary<string, Button> nav;
        private readonly System.Windows.Forms.Timer heartbeat;
        private readonly string deviceId;
        private LiveCollector collector;
        private bool liveBusy;
        private bool logoutInFlight;
        private Label liveStatusLabel;
        private Label liveDetailLabel;
        private Label liveIdentityLabel;
        private Label homeLiveStatusLabel;
        private Label homeStreamerLabel;
        private Label homeAccountDetail;
        private Label homeAnnouncement;
        private TextBox liveIdBox;
        private Button liveToggleButton;
        private Button viewLivePageButton;
        private Button liveCommentsButton;
        private Label balanceLabel;
        private RechargeForm rechargeForm;
        private Button rechargeButton;
        private bool openingRecharge;
        private CardAccount account;
        private PlatformIdentity identity;
        private Button loginButton;
        private int accountGeneration;
        private int accountSyncSequence;
        private string accountMessage;
        private bool startupRecoveryPending;
        private Panel content;
        private Panel header;
        private Panel sidebar;
        private Label title;
        private Label subtitle;
        private Label footer;
        private Button refresh;
        private Action fitPage;
        private string page;
        private string notice;
        private string footerMessage;
        private bool connected;
        private bool busy;
        private bool refreshing;
        private bool closing;
        private bool closeReady;
        private bool heartbeatInFlight;
        private int loadGeneration;
        private List<GameRecord> games;
        private ConfigResult config;

        /// <summary>
        /// Keeps at most one gift test window. It is created lazily, and FormClosed clears the
        /// field so the next call builds a new one; the IsDisposed check also covers a window that
        /// was disposed some other way. Nothing opens while logging out or closing, or outside
        /// gift-test mode.
        /// </summary>
        private void ShowGiftTestWindow()
        {
            if (giftTestSession == null || logoutInFlight || closing) return;
            if (giftTestForm == null || giftTestForm.IsDisposed)
            {
                giftTestForm = new GiftTestForm(giftTestSession, deviceId);
                // Store the delivered catalog and redraw so the page lists those games; skipped
                // once closing so nothing renders into a closing form.
                giftTestForm.CatalogLoaded += delegate(List<GameRecord> rows) { giftTestGames = rows; if (!closing) Render(); };
                giftTestForm.FormClosed += delegate { giftTestForm = null; };
                giftTestForm.Show();
            }
            else
            {
                // An existing window is shown again, restored if minimized, and brought to the
                // front instead of being duplicated.
                giftTestForm.Show();
                giftTestForm.WindowState = FormWindowState.Normal;
                giftTestForm.Activate();
            }
        }

        /// <summary>
        /// Adapts the header to gift-test mode. The recharge button is removed only if it is still
        /// a header child, so repeated calls are harmless. FitHeader runs last because the button
        /// texts and the set of controls have changed.
        /// </summary>
        private void UpdateGiftTestPresentation()
        {
            if (rechargeButton.Parent == header) header.Controls.Remove(rechargeButton);
            UpdateText(loginButton, "退出测试卡");
            UpdateText(balanceLabel, "礼物测试 · 不扣正式钻石");
            switchAccountButton.Enabled = false;
            FitHeader();
        }
        private void GiftTestPage()
        {
            // The live page is drawn by Live, so this page only handles the home and games views.
            if (page == "live") { Live(); return; }
            Heading(UiText.T(page == "games" ? "游戏中心" : page == "live" ? "直播连接" : "首页"));
            int width = PageWidth;
            Panel status = Card(PageInset, 22, width, 165, false);
            content.Controls.Add(status);
            // Width minus 44 leaves the same 22-pixel margin on both sides of the card.
            status.Controls.Add(LabelAt(giftTestSession.identity.nickname + " · @" + giftTestSession.identity.tiktokId, 22, 18, width - 44, 34, 18, Navy, true));
            status.Controls.Add(LabelAt(giftTestSession.account.card_number + "  ·  UID：" + giftTestSession.identity.uid + "  ·  不扣正式钻石", 22, 62, width - 44, 30, 10, Muted, false));
            status.Controls.Add(ButtonAt("打开礼物测试", 22, 110, 172, delegate { ShowGiftTestWindow(); }, true));
            status.Controls.Add(ButtonAt("查看直播连接", 210, 110, 172, delegate { page = "live"; Render(); }, false));
            // Rows begin under the status card, which spans y 22 to 187; with 116 per row, the
            // first three rows sit at 205, 321 and 437.
            int y = 205;
            foreach (GameRecord game in giftTestGames)
            {
                Panel row = Card(PageInset, y, width, 100, false);
                content.Controls.Add(row);
                // Text is limited to width minus 230 so it stops before the button, which starts
                // at width minus 180 and ends 24 pixels from the card edge.
                row.Controls.Add(LabelAt(game.name, 22, 14, width - 230, 32, 15, Navy, true));
                row.Controls.Add(LabelAt(game.summary, 22, 53, width - 230, 32, 10, Muted, false));
                row.Controls.Add(ButtonAt("礼物测试", width - 180, 30, 156, delegate { ShowGiftTestWindow(); }, true));
                // Each row is 100 high plus the card gap; rows start below the 165-high status
                // card.
                y += 100 + CardGap;
            }
            // Records FitWidePage as the layout routine that fitPage holds for this page.
            fitPage = FitWidePage;
        }
        /// <summary>
        /// Clears the uncertainty flag and all pending switch data; identitySwitching is left for
        /// the caller to manage.
        /// </summary>
        private void ResetIdentitySwitch()
        {
            identityUncertain = false;
            pendingIdentitySwitch = null;
            pendingSwitchToken = null;
            switchRevision = null;
        }

        /// <summary>
        /// Recomputes which buttons can be used. Switching accounts needs normal (non-gift-test)
        /// mode, a known account and identity, a connection, and no busy, live, refresh, heartbeat,
        /// logout or switch operation running. Refresh is blocked only while refreshing or
        /// switching.
        /// </summary>
        private void UpdateAccountActions()
        {
            loginButton.Enabled = !busy && !logoutInFlight && !identitySwitching && !identityUncertain;
            switchAccountButton.Enabled = giftTestSession == null && account != null
                && identity != null && connected && !busy && !liveBusy && !refreshing
                && !heartbeatInFlight && !logoutInFlight && !identitySwitching
                && !identityUncertain;
            refresh.Enabled = !refreshing && !identitySwitching;
        }

        /// <summary>
        /// Settles the account state after a switch that may not have finished. With a pending
        /// request it asks the server to reconcile that operation; otherwise it re-reads
        /// cards/session and adopts it. Every exit path clears identitySwitching, either directly
        /// or by rendering again, and a failure leaves the form in the uncertain state.
        /// </summary>
        private async Task PrepareIdentitySwitch()
        {
            if (logoutInFlight || closing || account == null)
            {
                identitySwitching = false;
                return;
            }
            UpdateText(subtitle, identityUncertain ? "正在重新确认账号状态…" : "正在恢复上次未确认的切换…");
            subtitle.ForeColor = DesktopTheme.Muted;
            try
            {
                CardSession result;
                // ConfigureAwait(true) resumes on the UI thread, which is required because fields
                // and controls are touched after the await.
                if (pendingIdentitySwitch != null) result = await ReadSwitchResolution().ConfigureAwait(true);
                else result = await api.Call<CardSession>("cards/session", null, false, CancellationToken.None).ConfigureAwait(true);
                // A reply lacking account, identity or uid, or one whose wallet revision is older
                // than the one already held, is rejected as not matching the current account and
                // goes to the failure branch.
                if (result.account == null || result.identity == null || string.IsNullOrEmpty(result.identity.uid)
                    || account != null && CompareWalletRevision(result.account.wallet_revision, account.wallet_revision) < 0)
                    throw new InvalidDataException(UiText.T("状态结果不属于当前账号。"));
                if (pendingIdentitySwitch != null) CompleteSwitchResolution(result);
                else
                {
                    AdoptIdentity(result, true);
                    if (pendingIdentitySwitch != null) CompleteSwitchResolution(result);
                }
                identitySwitching = false;
                Render();
            }
            catch (Exception ex)
            {
                // Logging sits in its own try so a log failure cannot stop the state below from
                // being set.
                try { ActivityLog.Value.WriteLine("恢复切换状态失败" + ": " + ex); }
                catch { }
                // pendingIdentitySwitch is kept while the token and revision are dropped;
                // identityUncertain then keeps login and switching disabled through
                // UpdateAccountActions.
                identityUncertain = true;
                pendingSwitchToken = null;
                switchRevision = null;
                identitySwitching = false;
                UpdateText(subtitle, UiText.T("无法获得最终结果。历史卡密尚未恢复；请重新核对后再操作。"));
                subtitle.ForeColor = DesktopTheme.Danger;
                UpdateAccountActions();
            }
        }
        /// <summary>
        /// Sends the stored request back with action "reconcile" and the same operation id and
        /// expected binding and identity revisions, so the server can report the final outcome of
        /// that exact operation.
        /// </summary>
        private Task<CardSession> ReadSwitchResolution()
        {
            IdentitySwitchRequest pending = pendingIdentitySwitch;
            // A pending switch recorded under a different login token is refused before any
            // request is sent.
            if (pending == null || pendingSwitchToken != api.SessionToken)
                throw new InvalidOperationException(UiText.T("待核对操作不属于当前登录。"));
            return api.Call<CardSession>("cards/switch-identity", new
            {
                action = "reconcile",
                operationId = pending.operationId,
                deviceId = pending.deviceId,
                expectedBindingId = pending.expectedBindingId,
                expectedBindingRevision = pending.expectedBindingRevision,
                expectedIdentityRevision = pending.expectedIdentityRevision,
                tiktokId = pending.tiktokId
            }, true);
        }
        /// <summary>
        /// Accepts only the final outcomes switched, cancelled and superseded; anything else
        /// throws, which PrepareIdentitySwitch turns into the uncertain state. Only a completed
        /// switch forces live collection to stop, and the notice names the new streamer or the
        /// streamer that is still current.
        /// </summary>
        private void CompleteSwitchResolution(CardSession result)
        {
            if (result.outcome != "switched" && result.outcome != "cancelled" && result.outcome != "superseded")
                throw new InvalidDataException(UiText.T("切换结果尚未确认。"));
            AdoptIdentity(result, result.outcome == "switched");
            switchRevision = result.identityRevision;
            pendingIdentitySwitch = null;
            notice = result.outcome == "switched" ? UiText.T("已切换到 ") + identity.tiktokId + UiText.T("，可连接新主播的直播。") : UiText.T("上次未确认的切换已停止；当前主播：") + identity.tiktokId;
            UpdateText(subtitle, notice);
            Render();
        }
        private void CloseIdentityCollector()
        {
            // The field is cleared first and the Changed handler removed before closing, so events
            // raised during shutdown no longer reach RefreshLiveState; calling this with no
            // collector does nothing.
            LiveCollector old = collector;
            collector = null;
            if (old != null)
            {
                old.Changed -= RefreshLiveState;
                old.CloseLocal("ACCOUNT_SWITCHED");
                old.Dispose();
            }
        }
        /// <summary>
        /// Makes a session reply the current account and identity. A reply for a different account
        /// id is rejected outright. Live collection and game sessions are reset when asked, when
        /// the streamer binding id, revision or uid changed, or when the state was uncertain.
        /// Values the reply holds in older form are kept from the local copy.
        /// </summary>
        private void AdoptIdentity(CardSession result, bool stopLive)
        {
            if (result == null || result.account == null || result.identity == null || string.IsNullOrEmpty(result.identity.uid)
                || account != null && result.account.id != account.id)
                throw new InvalidDataException(UiText.T("账号资料不一致，请重新登录。"));
            bool changedBinding = identity != null && (identity.bindingId != result.identity.bindingId
                || identity.bindingRevision != result.identity.bindingRevision || identity.uid != result.identity.uid);
            if (stopLive || changedBinding || identityUncertain)
            {
                CloseIdentityCollector();
                gameSessions.Clear();
            }
            // A stale wallet never overwrites a newer one: with local revision 7 and reply
            // revision 5, the local revision 7 and its balance are kept.
            if (account != null && CompareWalletRevision(result.account.wallet_revision, account.wallet_revision) < 0)
            {
                result.account.wallet_revision = account.wallet_revision;
                result.account.diamond_balance = account.diamond_balance;
            }
            // If the reply's charge plan is not recognized, its mode is dropped and the higher
            // plan revision kept; otherwise an older plan revision, for example 3 against local 4,
            // takes the local revision and mode.
            if (account != null && !RechargeForm.HasKnownPlan(result.account))
            {
                result.account.charge_mode = null;
                result.account.charge_plan_revision = Math.Max(result.account.charge_plan_revision, account.charge_plan_revision);
            }
            else if (account != null && result.account.charge_plan_revision < account.charge_plan_revision)
            {
                result.account.charge_plan_revision = account.charge_plan_revision;
                result.account.charge_mode = account.charge_mode;
            }
            account = result.account;
            identity = result.identity;
            accountMessage = "";
            identityUncertain = false;
            SessionContext context = SessionStore.Context;
            try
            {
                // The session is written again only when a pending switch is still stored or any
                // stored field differs from the adopted values.
                if (context == null || context.pendingSwitch != null || context.token != api.SessionToken
                    || context.card != account.card_number || context.uid != identity.uid
                    || context.tiktokId != identity.tiktokId || context.bindingId != identity.bindingId
                    || context.bindingRevision != identity.bindingRevision || context.credentialVersion != result.credentialVersion)
                    SessionStore.Save(api.SessionToken, account.card_number, identity, result.credentialVersion);
                // A false result means the saved credential belongs to another account, so it is
                // left untouched and the user is told.
                if (!new CredentialStore(DalriVan.Storage.Root).UpdateTikTokId(account.id, account.card_number, identity.tiktokId))
                    notice = UiText.T("主播已同步；本机保存记录属于其他账号，未覆盖。");
            }
            catch { notice = UiText.T("主播已同步，但本机保存未完成；下次启动会重新核对当前主播。"); }
        }
        /// <summary>
        /// Fails at startup if a bundled file is missing or damaged. Each listed file must exist
        /// beside the executable and be non-empty, because FileInfo.Length throws for a missing
        /// file. languages.json must contain the home-page key and map every entry to exactly 7
        /// strings, and probe.manifest.json must have sha256 and executable keys. The exception
        /// message is the name of the failing file.
        /// </summary>
        private static void ValidateReleaseResources()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string[] required = { "GameHost.exe", "GameHost.exe.config", "live-page.js", "probe.zip",
                "WebView2Loader.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll" };
            foreach (string file in required)
            {
                FileInfo info = new FileInfo(Path.Combine(directory, file));
                if (info.Length == 0) throw new InvalidDataException(file);
            }
            JavaScriptSerializer json = new JavaScriptSerializer();
            Dictionary<string, string[]> names = json.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(Path.Combine(directory, "languages.json")));
            if (!names.ContainsKey("首页") || names.Values.Any(row => row == null || row.Length != 7))
                throw new InvalidDataException("languages.json");
            Dictionary<string, object> manifest = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(directory, "probe.manifest.json")));
            if (!manifest.ContainsKey("sha256") || !manifest.ContainsKey("executable"))
                throw new InvalidDataException("probe.manifest.json");
        }

        internal static string Tr(string value) { return UiText.T(value); }
        /// <summary>
        /// On every idle pass, each open form that has not been seen before gets ApplyLanguage once
        /// and is recorded in watchedForms. The array snapshot keeps the loop valid if forms open
        /// or close meanwhile.
        /// </summary>
        internal static void WatchWindows()
        {
            Application.Idle += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    object ignored;
                    if (!watchedForms.TryGetValue(form, out ignored)) { watchedForms.Add(form, new object()); ApplyLanguage(form); }
                }
            };
        }
        /// <summary>
        /// Only forms are adjusted; other controls return at once. Arabic switches to right-to-left
        /// text with a mirrored layout, and every other language uses left-to-right. Each property
        /// is assigned only when it differs, to avoid needless re-layout.
        /// </summary>
        internal static void ApplyLanguage(Control root)
        {
            Form form = root as Form;
            if (form == null) return;
            bool arabic = DalriVan.BoxPreferences.Current.language == "ar";
            RightToLeft direction = arabic
                ? RightToLeft.Yes : RightToLeft.No;
            if (form.RightToLeft != direction) form.RightToLeft = direction;
            if (form.RightToLeftLayout != arabic) form.RightToLeftLayout = arabic;
        }
        /// <summary>
        /// Shared base for the tool dialogs: a fixed default size, a minimum size, centered on the
        /// owner, in the app theme and icon.
        /// </summary>
        private static Form ToolWindow(string title) { return new Form { Text = Tr(title), Size = new Size(680, 510), MinimumSize = new Size(540, 440), StartPosition = FormStartPosition.CenterParent, Font = new Font("Microsoft YaHei UI", 10F), BackColor = DesktopTheme.Canvas, ForeColor = DesktopTheme.Ink, Icon = DesktopBrand.WindowIcon }; }
        /// <summary>
        /// Top-down scrolling column that fills the form; AddField stacks labels and controls into
        /// it.
        /// </summary>
        private static FlowLayoutPanel Fields(Form form) { FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) }; form.Controls.Add(panel); return panel; }
        /// <summary>
        /// Adds a translated label, then the control widened to 460.
        /// </summary>
        private static void AddField(Control p, string label, Control control) { p.Controls.Add(new Label { Text = Tr(label), AutoSize = true }); control.Width = 460; p.Controls.Add(control); }
        private static Button ActionButton(string caption, EventHandler handler) { Button b = new Button { Text = Tr(caption), AutoSize = true, MinimumSize = new Size(100, 32) }; DesktopTheme.StyleButton(b, false); b.Click += handler; return b; }
        /// <summary>
        /// Lets the user pick a new games folder, applied at the next start. It is refused while
        /// busy or while the Game process runs, and the check is repeated when saving because
        /// either can change while the dialog is open. An empty folder means the default; preview
        /// shows the resulting install path for the current service.
        /// </summary>
        private void ShowPreferences()
        {
            if (busy || ElviDex.Runtime.ProcessInstance.Running("Game")) { MessageBox.Show(this, Tr("请先关闭游戏并等待下载安装完成，再修改安装位置。")); return; }
            DalriVan.BoxOptions current = DalriVan.BoxPreferences.Saved;
            using (Form form = ToolWindow(UiText.T("修改游戏安装位置")))
            {
                FlowLayoutPanel p = Fields(form);
                TextBox folder = new TextBox { Text = current.games ?? "", ReadOnly = true };
                TextBox actual = new TextBox { ReadOnly = true };
                Action preview = () => actual.Text = DalriVan.BoxPreferences.GamesPath(new DalriVan.BoxOptions { service = current.service, games = folder.Text });
                AddField(p, UiText.T("选择保存位置"), folder);
                AddField(p, UiText.T("实际游戏安装位置"), actual);
                preview();
                p.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(590, 0), Text = Tr("保存后下次启动生效，游戏将在新位置重新下载；旧文件保留。") });
                p.Controls.Add(ActionButton(UiText.T("选择目录"), delegate {
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                        if (dialog.ShowDialog(form) == DialogResult.OK) { folder.Text = dialog.SelectedPath; preview(); }
                    } }));
                p.Controls.Add(ActionButton(UiText.T("恢复默认目录"), delegate { folder.Text = ""; preview(); }));
                p.Controls.Add(ActionButton(UiText.T("保存并在下次启动生效"), delegate {
                    // Saving keeps the stored service, profile and language and replaces only the
                    // folder; setting DialogResult closes the dialog.
                    try { if (busy || ElviDex.Runtime.ProcessInstance.Running("Game")) throw new InvalidOperationException(Tr("请先关闭游戏并等待下载安装完成，再修改安装位置。")); DalriVan.BoxOptions o = DalriVan.BoxPreferences.Saved; DalriVan.BoxPreferences.Save(o.service, o.profile, o.language, folder.Text); form.DialogResult = DialogResult.OK; }
                    catch (Exception ex) { MessageBox.Show(form, UiText.T(ex.Message)); } }));
                ApplyLanguage(form); form.ShowDialog(this); Render();
            }
        }
        /// <summary>
        /// Shows the dialog without blocking and then fills it once the server replies. Notices are
        /// listed by descending priority, release notes by newest release time and then version.
        /// Awaiting shown at the end keeps the using block, and so the form, alive until the user
        /// closes it.
        /// </summary>
        private async Task ShowNotices()
        {
            using (Form form = ToolWindow(UiText.T("公告 / 更新日志")))
            {
                Label title = new Label { Text = "正在获取公告和更新日志…", Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold), Dock = DockStyle.Top, Height = 54 };
                TextBox box = new TextBox { Text = UiText.T("正在读取…"), Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Font = new Font("Microsoft YaHei UI", 10F) };
                form.Controls.Add(box);
                form.Controls.Add(title);
                ApplyLanguage(form);
                Task shown = form.ShowDialogAsync(this);
                try
                {
                    NoticeBoard latest = await api.Call<NoticeBoard>("notices/active", null, false, CancellationToken.None);
                    // The title shows the combined count, for example 2 notices plus 3 notes gives
                    // 5.
                    title.Text = UiText.T("总信息") + (latest.notices.Count + latest.release_notes.Count);
                    form.Text = title.Text;
                    List<string> items = new List<string>();
                    foreach (Notice n in latest.notices.OrderByDescending(n => n.priority)) items.Add("[" + UiText.T("公告") + " v" + n.version + " " + n.published_text + "] " + n.title + "\r\n" + n.content + "\r\n" + UiText.T("优先级") + "：" + n.priority);
                    foreach (ReleaseNote n in latest.release_notes.OrderByDescending(n => n.released_at).ThenByDescending(n => n.version)) items.Add("[" + UiText.T("日志") + " v" + n.version + " " + n.released_text + "] " + n.title + "\r\n" + n.content + "\r\n" + (n.required ? UiText.T("建议更新。") : UiText.T("无需更新。")));
                    box.Text = items.Count == 0 ? UiText.T("暂无公告和更新日志。") : string.Join("\r\n\r\n", items);
                }
                catch (Exception ex)
                {
                    try { ActivityLog.Value.WriteLine("公告和更新日志读取失败" + ": " + ex); }
                    catch { }
                    title.Text = Tr("公告 / 更新日志");
                    box.Text = Tr("公告和更新日志暂时无法获取。");
                }
                await shown;
            }
        }
        /// <summary>
        /// Public complaint dialog: submits a new entry and lists the account's public records.
        /// After a successful submit, a row marked pending review is inserted at the top locally
        /// rather than by reloading the list.
        /// </summary>
        private async Task ShowComments()
        {
            if (account == null) return;
            using (Form form = ToolWindow(UiText.T("公开申诉 / 投诉")))
            {
                FlowLayoutPanel p = Fields(form);
                TextBox title = new TextBox();
                TextBox content = new TextBox { Multiline = true, Height = 130, ScrollBars = ScrollBars.Vertical };
                ListBox records = new ListBox { Height = 160 };
                AddField(p, UiText.T("标题"), title);
                AddField(p, UiText.T("内容"), content);
                AddField(p, UiText.T("我的记录"), records);
                p.Controls.Add(ActionButton(UiText.T("提交公开申诉 / 投诉"), delegate {
                    CardAccount a = account;
                    if (a == null) return;
                    // The account is checked again at click time, because it may have been logged
                    // out or changed since the dialog opened.
                    if (a != account || identity == null) { MessageBox.Show(form, UiText.T("账号状态已变化，请重新登录后再提交。")); return; }
                    if (!form.ConfirmAction("确认提交公开申诉 / 投诉？提交后保留供查看，不能直接撤回。")) return;
                    // The request completes off the UI thread, so the result is marshalled back
                    // with BeginInvoke before any message box or list change.
                    api.Call<object>("comments", new { cardNumber = a.card_number, title = title.Text, content = content.Text }, true, CancellationToken.None)
                    .ContinueWith(task => form.BeginInvoke(new Action(delegate { try { if (task.IsFaulted) throw task.Exception.InnerException ?? task.Exception; MessageBox.Show(form, UiText.T("申诉 / 投诉已提交，可在下方查看记录。")); records.Items.Insert(0,"[" + UiText.T("待审核") + "][" + UiText.T("本人") + "] " + title.Text); } catch (Exception ex) { MessageBox.Show(form, UiText.T(ex.Message)); } })));
                }));
                // Records load after the dialog is shown; all of them are joined into one list
                // item after a hint line and a blank line. A load failure is only logged and
                // leaves the list empty.
                ApplyLanguage(form); Task shown=form.ShowDialogAsync(this); try { NoticeBoard list=await api.Call<NoticeBoard>("comments/active", null, false, CancellationToken.None); StringBuilder sb=new StringBuilder(); foreach(Comment c in list.comments) sb.AppendLine("[" + Tr(c.status)+"]["+Tr(c.relation)+"] " + c.title + "\r\n" + c.content + "\r\n"); form.Invoke(new Action(delegate { records.Items.Add(Tr("点击左侧服务公告，可打开最新公告和版本更新日志。")); records.Items.Add(""); records.Items.Add(sb.Length==0?Tr("暂无公开记录。"):sb.ToString()); })); } catch(Exception ex){ try { ActivityLog.Value.WriteLine("公开记录读取失败" + ": " + ex); } catch { } }
                await shown;
            }
        }
        /// <summary>
        /// The ProcessInstance.ActivateMessage message is handed to ActivateWindow with this
        /// window's handle and not passed to the base handler; all other messages go through
        /// normally.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == ElviDex.Runtime.ProcessInstance.ActivateMessage)
            {
                ElviDex.Runtime.ProcessInstance.ActivateWindow(Handle, message.WParam, message.LParam);
                return;
            }
            base.WndProc(ref message);
        }
        /// <summary>
        /// Applies the language picked in the combo box, whose index maps into
        /// BoxPreferences.Languages. Picking the current language does nothing, and a failed change
        /// restores the previous selection. Scroll position and the live ID selection are saved
        /// first because Render rebuilds the page.
        /// </summary>
        private void SaveLanguage()
        {
            if (languageChoice.SelectedIndex < 0) return;
            string previous = DalriVan.BoxPreferences.Current.language;
            string language = DalriVan.BoxPreferences.Languages[languageChoice.SelectedIndex];
            if (language == previous) return;
            try { DalriVan.BoxPreferences.ChangeLanguage(language); }
            catch (Exception ex)
            {
                languageChoice.SelectedIndex = Array.IndexOf(DalriVan.BoxPreferences.Languages, previous);
                MessageBox.Show(this, Tr(ex.Message));
                return;
            }
            Point scroll = content.AutoScrollPosition;
            int liveSelectionStart = liveIdBox == null ? 0 : liveIdBox.SelectionStart;
            int liveSelectionLength = liveIdBox == null ? 0 : liveIdBox.SelectionLength;
            SuspendLayout();
            try
            {
                // Each nav button keeps its untranslated caption in Tag, so it can be translated
                // again for any language.
                foreach (Button button in nav.Values) UpdateText(button, Tr((string)button.Tag));
                FitSidebar();
                UpdateText(refresh, Tr("刷新"));
                UpdateText(switchAccountButton, Tr("切换账号"));
                UpdateText(rechargeButton, Tr("钻石充值 / 订单"));
                languageChoice.AccessibleName = Tr("语言");
                UpdateText(footer, Tr(footerMessage));
                RefreshDesktopUpdateNotice();
                if (collector != null) collector.ApplyDisplayLanguage();
                ApplyLanguage(this);
                if (page == "live" && liveIdBox != null) UpdateLiveLanguage();
                Render();
                if (liveIdBox != null) liveIdBox.Select(liveSelectionStart, liveSelectionLength);
                // AutoScrollPosition reads back negative offsets but takes positive ones, so a
                // page scrolled 300 down reads as (0, -300) and is restored with (0, 300).
                content.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
            }
            finally { ResumeLayout(); }
        }
        /// <summary>
        /// Empty when no desktop update is pending; otherwise shows either the fallback message
        /// after a failed update or the new version with the note that it applies at the next
        /// start.
        /// </summary>
        private void RefreshDesktopUpdateNotice()
        {
            if (pendingDesktopUpdate == null) UpdateText(updateNoticeLabel, "");
            else UpdateText(updateNoticeLabel, desktopUpdateFailed
                ? Tr("盒子更新启动失败，已回退到可用版本。")
                : Tr("盒子有新版本：") + pendingDesktopUpdate.version + Tr("；结束直播并关闭游戏后，下次启动更新。"));
        }
        /// <summary>
        /// Fire-and-forget refresh of game material; the flag drops calls made while one is
        /// running, and errors are only logged.
        /// </summary>
        private async void RefreshMaterials()
        {
            if (materialsRefreshing) return;
            materialsRefreshing = true;
            try { await materials.Refresh(api); }
            catch (Exception ex)
            {
                try { ActivityLog.Value.WriteLine("游戏资料更新失败" + ": " + ex); }
                catch { }
            }
            finally { materialsRefreshing = false; }
        }
        private async Task<bool> ReadGameSessions()
        {
            return await RefreshSessions(false);
        }
        /// <summary>
        /// Does nothing when no token is held; otherwise clears it and saves an empty session,
        /// ignoring storage errors.
        /// </summary>
        private void ClearDisabledGameClose()
        {
            if (disabledGameCloseToken == null) return;
            disabledGameCloseToken = null;
            try { SessionStore.Save(null, null, null, 0); }
            catch { }
        }
        /// <summary>
        /// Bumps the request counter before removing every session with this id from the local
        /// list.
        /// </summary>
        private void ForgetGameScene(string id)
        {
            gameSessionsRequest++;
            gameSessions.RemoveAll(s => s.id == id);
        }
        /// <summary>
        /// Callers arriving while an exit report is running share that task; once it completes, the
        /// next call starts a new ReportGameExit.
        /// </summary>
        private Task<bool> SynchronizeGameExit()
        {
            Task<bool> current = exitSynchronization;
            if (current != null && !current.IsCompleted) return current;
            return exitSynchronization = ReportGameExit();
        }
    }
}
