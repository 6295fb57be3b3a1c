/*
 * Captures WebSocket traffic from a live-stream page shown in an embedded WebView2 window and
 * uploads it to a backend through a local on-disk outbox. Start registers a session with the
 * control API, creates a LiveOutbox and opens the page. DevTools Network events feed Created,
 * Handshake, Frame and Closed, which write socket, frame and close records to the outbox. A 2.5
 * second timer either reconnects the page or runs Observe, which reports page state and stores the
 * backend's confirmation, and then Pump, which uploads records only while that confirmation is
 * fresh. The lifecycle counter, documentId and addressEpoch act as generation tokens, so late
 * async results from an earlier start, document or address are dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ElviDex.Foundation
{
    internal sealed class LiveCollector : IDisposable
    {
        /// <summary>
        /// Used only by Flush to upload queued input records. controlApi carries the start, runtime
        /// and control calls.
        /// </summary>
        private readonly ClientApi api;
        private readonly ClientApi controlApi;
        private readonly string root;
        private readonly string target;
        /// <summary>
        /// The injected page script, with the target id serialized as JSON so it lands in the
        /// script as a quoted string literal.
        /// </summary>
        private readonly string script;
        private readonly CardAccount account;
        private readonly PlatformIdentity identity;
        /// <summary>
        /// True only when both origin and testPage are exactly the local test addresses; the
        /// constructor rejects any other testPage.
        /// </summary>
        private readonly bool isolated;
        private Form window;
        private WebView2 web;
        private LiveOutbox queue;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2000000 };
        /// <summary>
        /// Keyed by DevTools requestId. Each entry holds epoch, onTarget, socketId, endpoint and
        /// roomId, and later gains "registered" after a 101 handshake and "retired" once its
        /// address is left.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> sockets = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Run ids the backend answered with LIVE_NOT_FOUND; RecoverHistory skips them for the rest
        /// of this object's life.
        /// </summary>
        private readonly HashSet<string> missingHistory = new HashSet<string>();
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread alongside the WebView2 events.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 2500 };
        private bool running;
        private bool disposed;
        private bool pumping;
        private bool observing;
        private bool starting;
        private bool reporting;
        private bool returning;
        /// <summary>
        /// Incremented by Start and by every CloseLocal. Async methods capture it before awaiting
        /// and abandon their work if it has changed.
        /// </summary>
        private int lifecycle;
        private bool reconnectPending;
        private bool recovering;
        private bool checkHistory;
        private bool historyUnreadable;
        private ulong reconnectSince;
        /// <summary>
        /// Records still waiting for backend confirmation across earlier runs of the same account
        /// and binding; shown in the receipt summary.
        /// </summary>
        private int historicalPending;
        /// <summary>
        /// Set when Observe sees a room or owner conflict. While set, Frame tags new frames
        /// "outside:" so they are not counted as target-room traffic.
        /// </summary>
        private bool roomEvidenceConflict;
        /// <summary>
        /// Regenerated by InvalidatePage and CloseLocal. It prefixes each socketId so ids from
        /// different documents cannot collide, and Observe and Pump compare it to spot a document
        /// change during an await.
        /// </summary>
        private string documentId = Guid.NewGuid().ToString("N");
        private string currentAddressKey = "";
        /// <summary>
        /// Bumped whenever the address key changes or the page is invalidated; each socket stores
        /// the epoch it was created in.
        /// </summary>
        private long addressEpoch;
        /// <summary>
        /// Room id the backend has vouched for. Once set, Observe marks an ACTIVE page whose roomId
        /// differs as a conflict.
        /// </summary>
        private string verifiedRoom = "";
        private string ownerUid = "";
        private string roomId = "";
        private string pageState = "CONNECTING";
        private string pageReason = "";
        private string firstLiveTitle = "";
        /// <summary>
        /// Last control reply for the current document. It counts only for 30 seconds after
        /// confirmationRequestedTick.
        /// </summary>
        private LiveCaptureInfo confirmedPage;
        private ulong confirmationRequestedTick;
        /// <summary>
        /// Set when Pump is called while a pump is already running, so the running loop makes
        /// another pass.
        /// </summary>
        private bool uploadRequested;
        /// <summary>
        /// Set after an upload failure. WakeUploader then stays idle, so only the timer's Pump,
        /// which clears the flag, retries.
        /// </summary>
        private bool retryOnTimer;
        internal string Status = "尚未连接";
        internal string Detail = "";
        internal string SessionId = "";
        internal int Received, Rejected, OtherMessages;
        /// <summary>
        /// True when Detail holds an already translated receipt summary. DisplayDetail then skips
        /// translating it and skips appending PendingDetail, which the summary already contains.
        /// </summary>
        private bool showingReceiptSummary;
        private bool stopStatusPending;
        /// <summary>
        /// Epoch of the foreign-address report in flight, or -1 when none; blocks a second report
        /// for the same epoch.
        /// </summary>
        private long foreignRevisionEpoch = -1;
        /// <summary>
        /// Identity by default. Keys are the Chinese source strings, which callers may map to
        /// another display language.
        /// </summary>
        internal static Func<string, string> Translate = delegate(string value) { return value; };
        /// <summary>
        /// Clears the summary flag so DisplayDetail treats the new message as a translation key.
        /// </summary>
        private void SetDetail(string message)
        {
            Detail = message;
            showingReceiptSummary = false;
        }
        private string PageTitle()
        {
            if (!isolated) return Translate("TikTok 直播页 · ") + identity.tiktokId;
            return Translate("隔离采集验收页");
        }
        /// <summary>
        /// The receipt summary is translated when it is built, so it is rebuilt here to pick up a
        /// new language.
        /// </summary>
        internal void ApplyDisplayLanguage()
        {
            if (showingReceiptSummary) UpdateReceiptSummary();
            if (window != null && !window.IsDisposed) window.Text = PageTitle();
        }
        internal event Action Changed;
        internal bool Running { get { return running; } }
        /// <summary>
        /// A status with the incomplete-connection prefix is translated in two parts, prefix and
        /// trailing reason, because the combined text is no single lookup key.
        /// </summary>
        internal string DisplayStatus
        {
            get
            {
                if (!Status.StartsWith("连接未完成：", StringComparison.Ordinal)) return Translate(Status);
                return Translate("连接未完成：") + Translate(Status.Substring("连接未完成：".Length));
            }
        }
        internal string DisplayDetail
        {
            get
            {
                // Appends the free disk space in whole MiB. For example, 3,221,225,472 free bytes
                // / 1,048,576 shows 3072 MiB. A warning follows when the free space is below the
                // backlog's byte size.
                string value = showingReceiptSummary ? Detail : Translate(Detail);
                if (queue != null)
                {
                    if (!showingReceiptSummary) value += (value.Length == 0 ? "" : "；") + PendingDetail();
                    long? free = queue.AvailableBytes;
                    if (free.HasValue)
                    {
                        value += Translate("，磁盘可用 ") + (free.Value / 1048576) + " MiB";
                        if (free.Value < queue.PendingBytes) value += Translate("，磁盘可用空间少于积压占用");
                    }
                }
                return value + (stopStatusPending ? Translate("；后台停止状态待同步，原记录保留") : "");
            }
        }
        internal bool CanReconnect
        {
            get { return running && !disposed && !returning && reconnectPending; }
        }
        /// <summary>
        /// Returns -1 when the outbox cannot be read. PendingDetail turns that value into an
        /// unreadable-queue message.
        /// </summary>
        internal int Pending { get { try { return queue == null ? 0 : queue.Pending; } catch { return -1; } } }
        /// <summary>
        /// Throws if a test page is given without the exact isolated origin pair. The live address
        /// escapes the user id, and the script file is read once here, so a missing file fails
        /// construction.
        /// </summary>
        internal LiveCollector(string token, CardAccount card, PlatformIdentity user, string dataRoot, string origin = null, string testPage = null)
        {
            api = new ClientApi(origin, 25) { SessionToken = token };
            controlApi = new ClientApi(origin, 8) { SessionToken = token };
            account = card; identity = user; root = dataRoot;
            isolated = origin == "http://127.0.0.1:36544" && testPage == "http://127.0.0.1:36545/";
            if (testPage != null && !isolated) throw new ArgumentException(Translate("隔离采集只允许指定本机测试服务"));
            target = isolated ? testPage : "https://www.tiktok.com/@" + Uri.EscapeDataString(user.tiktokId) + "/live";
            script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "live-page.js")).Replace("__TARGET_ID__", json.Serialize(user.tiktokId));
            // While a reconnect is pending, reconnecting waits until 5000 ms have passed since the
            // first request. Otherwise Observe runs, and Pump is skipped if an Observe started
            // elsewhere, such as NavigationCompleted, is still in flight. RecoverHistory returns
            // at once unless checkHistory is set.
            timer.Tick += async delegate
            {
                if (CanReconnect) { if (GetTickCount64() - reconnectSince >= 5000) await Reconnect(); }
                else
                {
                    await Observe();
                    if (!observing)
                    {
                        await Pump();
                    }
                }
                RecoverHistory();
            };
        }
        /// <summary>
        /// Suppressed after Dispose so listeners are never called on a disposed collector.
        /// </summary>
        private void Notify() { if (!disposed && Changed != null) Changed(); }
        /// <summary>
        /// Ignored while running, starting or disposed. If the start call throws, nothing local is
        /// created and the exception propagates. If Dispose or CloseLocal runs during that await,
        /// the changed lifecycle makes this start give up.
        /// </summary>
        internal async Task Start()
        {
            if (running || disposed || starting) return;
            int turn = ++lifecycle;
            starting = true;
            try
            {
                string guid = Guid.NewGuid().ToString();
                SessionId = guid;
                await controlApi.Call<LiveCaptureInfo>("client/live/start", new { clientNonce = SessionId }, true, default(System.Threading.CancellationToken), null);
                if (disposed || turn != lifecycle) return;
                // Any outbox left from an earlier run is released before a new one is created for
                // the new session id.
                if (queue != null) queue.Dispose();
                queue = new LiveOutbox(root, new LiveQueueInfo { id = SessionId, accountId = account.id, bindingId = identity.bindingId, uid = identity.uid });
                running = true;
                stopStatusPending = false;
                Status = "正在加载直播页";
                Notify();
                // On a page failure the capture is closed locally with COLLECTOR_START_FAILED and
                // the stop is reported before the error is rethrown. An OpenPage that returns
                // early because it became stale does not throw.
                try { await OpenPage(turn); }
                catch
                {
                    if (disposed || turn != lifecycle) return;
                    CloseLocal("COLLECTOR_START_FAILED");
                    ReportStop();
                    throw;
                }
                checkHistory = true; RecoverHistory();
            }
            finally { starting = false; }
        }
        /// <summary>
        /// Runs in two passes. The first sums pending counts of every other run for the same
        /// account and binding. The second marks each unfinished run stopped, confirms the stop
        /// with the backend and drains up to 10000 of its records. Any failure leaves checkHistory
        /// set, so the next timer tick tries again.
        /// </summary>
        private async void RecoverHistory()
        {
            if (!running || disposed || recovering || !checkHistory) return;
            recovering = true; bool retry = false;
            int generation = lifecycle;
            try
            {
                List<LiveQueueInfo> otherRuns = LiveOutbox.Existing(root, account.id, identity.bindingId, identity.uid, out historyUnreadable);
                Dictionary<string, int> pendingCounts = new Dictionary<string, int>();
                historicalPending = 0;
                // The current session is left out here. Because it then has no entry in
                // pendingCounts, the second loop skips it through TryGetValue.
                foreach (LiveQueueInfo other in otherRuns.Where(delegate(LiveQueueInfo x) { return x.id != SessionId; }))
                {
                    try
                    {
                        int count = LiveOutbox.PendingFor(root, other.id);
                        pendingCounts.Add(other.id, count);
                        historicalPending += count;
                    }
                    catch { historyUnreadable = true; }
                }
                retry = historyUnreadable;
                UpdateReceiptSummary(); Notify();
                foreach (LiveQueueInfo info in otherRuns)
                {
                    if (!running || disposed || generation != lifecycle) break;
                    int beforePending;
                    if (!pendingCounts.TryGetValue(info.id, out beforePending) || missingHistory.Contains(info.id) || (info.stopConfirmed && beforePending == 0)) continue;
                    try
                    {
                        using (LiveOutbox source = new LiveOutbox(root, info))
                        {
                            // The outbox is reopened, so its state is checked again rather than
                            // trusting the listing snapshot.
                            if (source.Info.stopConfirmed && source.Pending == 0) continue;
                            source.Info.stopped = true;
                            // Bumping the revision and saving before ConfirmStop lets the backend
                            // order this request after any earlier one for that run.
                            source.Info.stopReason = source.Info.stopReason ?? "CLIENT_RESTARTED"; source.Info.revision++;
                            source.SaveInfo();
                            await ConfirmStop(source);
                            // currentCapture is false, so these uploads neither update the receipt
                            // counters nor wait for the original room.
                            await Flush(source, 10000, delegate { return running && generation == lifecycle; }, false);
                            if (source.Pending > 0) retry = true;
                        }
                    }
                    catch (ApiError failure) { if (failure.Status == 404 && failure.Code == "LIVE_NOT_FOUND") missingHistory.Add(info.id); else retry = true; }
                    catch { retry = true; }
                    finally { try { historicalPending += LiveOutbox.PendingFor(root, info.id) - beforePending; } catch { retry = true; historyUnreadable = true; } }
                }
            }
            catch { historyUnreadable = true; retry = true; }
            finally
            {
                checkHistory = retry; recovering = false;
                if (running && generation == lifecycle) { UpdateReceiptSummary(); Notify(); }
            }
        }
        /// <summary>
        /// Staleness check used after each await in OpenPage: the page must still be the current
        /// one in the same lifecycle.
        /// </summary>
        private bool CurrentPage(WebView2 page, int generation)
        {
            return running && !disposed && generation == lifecycle && ReferenceEquals(web, page) && !page.IsDisposed;
        }

        /// <summary>
        /// Lets event handlers attached to an older core ignore events once the page has been
        /// replaced.
        /// </summary>
        private bool CurrentCore(CoreWebView2 core)
        {
            return running && !disposed && web != null && !web.IsDisposed && ReferenceEquals(web.CoreWebView2, core);
        }

        private bool IsTargetPage(string address)
        {
            return AddressKey(address) == "target";
        }

        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();
        private bool HasCurrentPageConfirmation
        {
            // GetTickCount64 counts milliseconds, so a confirmation expires 30 seconds after its
            // request was sent.
            get { return confirmedPage != null && GetTickCount64() - confirmationRequestedTick < 30000; }
        }
        /// <summary>
        /// Upload on arrival needs the page script and a fresh backend reply both to say ACTIVE for
        /// the same non-empty room id.
        /// </summary>
        private bool CanUploadOnArrival
        {
            get
            {
                return running && !returning && pageState == "ACTIVE" && HasCurrentPageConfirmation &&
                    confirmedPage.state == "ACTIVE" && !string.IsNullOrEmpty(roomId) && confirmedPage.room_id == roomId;
            }
        }
        /// <summary>
        /// True while the backend reports the page as loading, not yet live, returning, or in a
        /// heartbeat gap after a room was verified. Flush then holds back target-room frames.
        /// </summary>
        private bool WaitingForOriginalRoom
        {
            get
            {
                return confirmedPage != null && !string.IsNullOrEmpty(verifiedRoom) &&
                    (confirmedPage.state == "WAITING_PAGE" || confirmedPage.state == "WAITING_LIVE" || confirmedPage.state == "RETURNING_ROOM" ||
                    (confirmedPage.state == "ERROR" && confirmedPage.reason == "HEARTBEAT_GAP"));
            }
        }
        /// <summary>
        /// Sends close records only for registered sockets not yet retired, because TrackAddress
        /// already wrote the close for retired ones. Clearing the map makes later DevTools events
        /// for these requestIds find nothing.
        /// </summary>
        private void InvalidatePage()
        {
            confirmedPage = null;
            documentId = Guid.NewGuid().ToString("N"); addressEpoch++; currentAddressKey = ""; ownerUid = ""; roomId = "";
            foreach (Dictionary<string, object> socket in sockets.Values.ToArray())
            {
                if (socket.ContainsKey("registered") && !socket.ContainsKey("retired")) Enqueue(new Dictionary<string, object> { { "kind", "close" }, { "socketId", socket["socketId"] } });
            }
            sockets.Clear();
        }
        /// <summary>
        /// The fields are cleared before closing, so the FormClosed handler sees a non-current
        /// window and does not stop the capture.
        /// </summary>
        private void ClosePage()
        {
            Form old = window;
            window = null; web = null;
            if (old != null && !old.IsDisposed) { old.Close(); old.Dispose(); }
        }
        private async Task OpenPage(int generation)
        {
            Form pageWindow = new Form();
            pageWindow.Text = PageTitle();
            pageWindow.ClientSize = new Size(1040, 720);
            pageWindow.StartPosition = FormStartPosition.CenterParent;
            WebView2 page = new WebView2();
            page.Dock = DockStyle.Fill;
            window = pageWindow; web = page;
            firstLiveTitle = "";
            pageState = "WAITING_PAGE"; pageReason = "PAGE_LOADING";
            pageWindow.Controls.Add(page);
            // Only closing the current window, for example by the user, stops the capture. Windows
            // closed by ClosePage are no longer current.
            pageWindow.FormClosed += async delegate
            {
                bool wasCurrent = ReferenceEquals(window, pageWindow);
                if (wasCurrent) { window = null; web = null; }
                if (wasCurrent && running && !disposed) await Stop();
            };
            pageWindow.Show();
            try
            {
                // After each await the page is checked again. A stale page returns early, and the
                // finally block disposes its window.
                CoreWebView2Environment environment = await BrowserRuntime.CreateAsync(Path.Combine(root, "live-webview"));
                if (!CurrentPage(page, generation)) return;
                await page.EnsureCoreWebView2Async(environment);
                if (!CurrentPage(page, generation)) return;
                // Reports the browser and SDK versions. A failure propagates to Start, which stops
                // the capture, or to ReopenPage, which reconnects or stops.
                await controlApi.Call<object>("client/live/" + SessionId + "/runtime", new { browserVersion = environment.BrowserVersionString, sdkVersion = typeof(CoreWebView2).Assembly.GetName().Version.ToString() }, true, default(System.Threading.CancellationToken), null);
                if (!CurrentPage(page, generation)) return;
                CoreWebView2 core = web.CoreWebView2;
                core.Settings.IsStatusBarEnabled = false; core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                // Popups are swallowed, permission prompts denied and downloads cancelled, so the
                // page stays in this single window.
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                // In isolated mode only the local test port may load; otherwise only platform
                // pages may. A navigation to another user's live room is cancelled and the address
                // re-checked. Any allowed navigation clears the confirmation, which pauses uploads
                // until Observe confirms again.
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                {
                    if (!CurrentCore(core)) return;
                    Uri requestUri;
                    bool allow = Uri.TryCreate(e.Uri, UriKind.Absolute, out requestUri) && (isolated ?
                        requestUri.Scheme == "http" && requestUri.Host == "127.0.0.1" && requestUri.Port == 36545 : IsPlatformPage(requestUri));
                    if (!allow) { e.Cancel = true; return; }
                    if (!isolated && IsOtherLiveRoom(requestUri, identity.tiktokId))
                    {
                        e.Cancel = true; TrackAddress(); return;
                    }
                    confirmedPage = null;
                };
                core.SourceChanged += delegate(object sender, CoreWebView2SourceChangedEventArgs e)
                {
                    if (!CurrentCore(core)) return;
                    // A new document invalidates every socket and id from the previous one before
                    // the address is tracked.
                    if (e.IsNewDocument) { InvalidatePage(); pageState = "WAITING_PAGE"; pageReason = "PAGE_LOADING"; }
                    TrackAddress();
                };
                core.DocumentTitleChanged += delegate { InspectTitle(core); };
                // Handlers are attached before Network.enable, so no socket event is missed.
                Hook(core, "Network.webSocketCreated", Created);
                Hook(core, "Network.webSocketHandshakeResponseReceived", Handshake);
                Hook(core, "Network.webSocketFrameReceived", Frame);
                Hook(core, "Network.webSocketClosed", Closed);
                Hook(core, "Network.webSocketFrameError", FrameError);
                await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                if (!CurrentPage(page, generation)) return;
                // A successful load triggers an immediate Observe. A cancelled navigation, such as
                // one blocked above, does not count as a load failure.
                core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
                {
                    if (!CurrentCore(core)) return;
                    if (e.IsSuccess) await Observe();
                    else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) RequestReconnect("直播页加载失败，等待重新连接");
                };
                // Only browser or renderer exit and an unresponsive renderer ask for a reconnect;
                // other failure kinds are ignored.
                core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e) {
                    if (CurrentCore(core) && (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                        || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                        || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive))
                        RequestReconnect("连接中断，等待网页恢复");
                };
                // The timer starts only after the page is fully wired, and it keeps running across
                // page reopenings until CloseLocal stops it.
                core.Navigate(target);
                timer.Start();
            }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException error)
            { throw new InvalidOperationException("缺少微软 WebView2 网页组件，请联网重新运行 ObdaRex 安装程序。", error); }
            finally
            {
                // Also runs when OpenPage returns early. A still-current window after an exception
                // is left for the caller's CloseLocal to close.
                if (!CurrentPage(page, generation) && !pageWindow.IsDisposed) pageWindow.Dispose();
            }
        }
        private void InspectTitle(CoreWebView2 core)
        {
            if (!CurrentCore(core) || returning) return;
            string title = core.DocumentTitle ?? "";
            if (!Regex.IsMatch(title, @"\(@[^)]+\)")) return;
            if (firstLiveTitle.Length == 0 && IsTargetPage(core.Source)) { firstLiveTitle = title; return; }
            if (firstLiveTitle == title) return;
            pageState = "RETURNING_ROOM"; pageReason = "PAGE_TITLE_CHANGED";
            ReturnToTarget();
        }

        /// <summary>
        /// Events are dropped while returning. A payload that fails to parse, or a handler that
        /// throws, stops the capture through CaptureFailure.
        /// </summary>
        private void Hook(CoreWebView2 core, string name, Action<Dictionary<string, object>> action)
        {
            core.GetDevToolsProtocolEventReceiver(name).DevToolsProtocolEventReceived += delegate(object s, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
            {
                if (!CurrentCore(core) || returning) return;
                try { action(json.Deserialize<Dictionary<string, object>>(e.ParameterObjectAsJson)); }
                catch { CaptureFailure("这条平台消息读取失败，之前已保存的采集记录仍在本机"); }
            };
        }
        /// <summary>
        /// Returns "" for a missing key, so callers compare strings without null checks.
        /// </summary>
        private static string Field(Dictionary<string, object> d, string key) { object value; return d.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
        /// <summary>
        /// Accepts only wss sockets on tiktok.com or its subdomains under /webcast/im/, or any
        /// scheme on the local test port in isolated mode. If room_id appears more than once, the
        /// last value wins; for example "room_id=7%2B1" gives "7+1". The endpoint drops the query.
        /// </summary>
        private void Created(Dictionary<string, object> p)
        {
            Uri uri; if (!Uri.TryCreate(Field(p, "url"), UriKind.Absolute, out uri)) return;
            bool platform = uri.Scheme == "wss" && (uri.Host == "tiktok.com" || uri.Host.EndsWith(".tiktok.com", StringComparison.OrdinalIgnoreCase)) && uri.AbsolutePath.StartsWith("/webcast/im/");
            bool test = isolated && uri.Host == "127.0.0.1" && uri.Port == 36545;
            if (!platform && !test) return;
            string room = "";
            foreach (string item in uri.Query.TrimStart('?').Split('&'))
            {
                string[] pair = item.Split(new[] { '=' }, 2);
                if (pair[0] == "room_id" && pair.Length == 2) room = Uri.UnescapeDataString(pair[1]);
            }
            TrackAddress();
            sockets[Field(p, "requestId")] = new Dictionary<string, object> { { "epoch", addressEpoch }, { "onTarget", currentAddressKey == "target" }, { "socketId", documentId + ":" + Field(p, "requestId") }, { "endpoint", uri.GetLeftPart(UriPartial.Path) }, { "roomId", room } };
        }
        /// <summary>
        /// Registers a socket only after a 101 response, and only if it was created on the target
        /// address in the current epoch. The outgoing record is a copy without the internal epoch
        /// and onTarget keys.
        /// </summary>
        private void Handshake(Dictionary<string, object> p)
        {
            Dictionary<string, object> socket;
            if (!sockets.TryGetValue(Field(p, "requestId"), out socket)) return;
            Dictionary<string, object> response = (Dictionary<string, object>)p["response"];
            if (Convert.ToInt32(response["status"]) != 101) return;
            TrackAddress();
            if (!(bool)socket["onTarget"] || (long)socket["epoch"] != addressEpoch) return;
            Dictionary<string, object> record = new Dictionary<string, object>(socket); record.Remove("onTarget"); record.Remove("epoch");
            record["kind"] = "socket"; record["handshake"] = 101;
            Enqueue(record);
            socket["registered"] = true;
            ResumeChannel(socket);
        }
        /// <summary>
        /// Only binary frames, opcode 2, from registered sockets are stored. An oversized payload
        /// stops the whole capture.
        /// </summary>
        private void Frame(Dictionary<string, object> p)
        {
            Dictionary<string, object> response = (Dictionary<string, object>)p["response"];
            if (Convert.ToInt32(response["opcode"]) != 2) return;
            Dictionary<string, object> socket;
            if (!sockets.TryGetValue(Field(p, "requestId"), out socket) || !socket.ContainsKey("registered")) return;
            string payload = Field(response, "payloadData");
            if (payload.Length > 1398104) { CaptureFailure("这条平台消息超出上限，采集已停止，之前已保存的记录仍在本机"); return; }
            TrackAddress();
            ResumeChannel(socket);
            // Frames are still stored when the page has left the target, the room is in conflict
            // or the socket belongs to an older epoch, but their socketId gets the "outside:"
            // prefix.
            string socketId = (currentAddressKey == "target" && !roomEvidenceConflict && (long)socket["epoch"] == addressEpoch ? "" : "outside:") + Convert.ToString(socket["socketId"]);
            Enqueue(new Dictionary<string, object> { { "kind", "frame" }, { "socketId", socketId }, { "payload", payload } });
        }
        /// <summary>
        /// The expected room is the verified room if there is one, otherwise the room the page
        /// reported. If both are empty, any room id matches.
        /// </summary>
        private bool CurrentChannel(Dictionary<string, object> socket)
        {
            string expectedRoom = string.IsNullOrEmpty(verifiedRoom) ? roomId : verifiedRoom;
            return socket.ContainsKey("registered") && !socket.ContainsKey("retired") && (long)socket["epoch"] == addressEpoch &&
                (string.IsNullOrEmpty(expectedRoom) || Field(socket, "roomId") == expectedRoom);
        }
        /// <summary>
        /// Clears a pending reconnect only once traffic arrives on a live channel of the verified
        /// room, with no conflict and the page on target.
        /// </summary>
        private void ResumeChannel(Dictionary<string, object> socket)
        {
            if (reconnectPending && !string.IsNullOrEmpty(verifiedRoom) && !roomEvidenceConflict && currentAddressKey == "target" && CurrentChannel(socket)) { reconnectPending = false; Notify(); }
        }
        /// <summary>
        /// Asks for a reconnect only when the failing socket is the last current channel.
        /// </summary>
        private void FrameError(Dictionary<string, object> p)
        {
            Dictionary<string, object> socket;
            if (currentAddressKey == "target" && sockets.TryGetValue(Field(p, "requestId"), out socket) &&
                CurrentChannel(socket) && !sockets.Values.Any(delegate(Dictionary<string, object> other) { return !ReferenceEquals(other, socket) && CurrentChannel(other); }))
                RequestReconnect("连接中断，等待网页恢复");
        }
        /// <summary>
        /// The socket is removed before checking the rest, so Any sees only the remaining channels.
        /// Unregistered sockets get no close record.
        /// </summary>
        private void Closed(Dictionary<string, object> p)
        {
            Dictionary<string, object> socket; string key = Field(p, "requestId");
            if (!sockets.TryGetValue(key, out socket)) return;
            if (socket.ContainsKey("registered"))
                Enqueue(new Dictionary<string, object> { { "kind", "close" }, { "socketId", socket["socketId"] } });
            sockets.Remove(key);
            if (currentAddressKey == "target" && CurrentChannel(socket) && !sockets.Values.Any(CurrentChannel))
                RequestReconnect("连接中断，等待网页恢复");
        }
        /// <summary>
        /// Records are dropped once capture has stopped. Any write failure stops the capture, with
        /// a specific message when the disk is full.
        /// </summary>
        private void Enqueue(Dictionary<string, object> record)
        {
            if (!running) return;
            try { queue.Add(record); }
            catch (LiveOutbox.DiskFull reason) { CaptureFailure(reason.Message); return; }
            catch { CaptureFailure("本机记录保存失败，采集已停止；已保存记录保留"); return; }
            WakeUploader();
        }
        /// <summary>
        /// Fire-and-forget. Skipped while uploads are not allowed or a failure is waiting for the
        /// timer's retry.
        /// </summary>
        private async void WakeUploader()
        {
            if (CanUploadOnArrival && !retryOnTimer) await Pump();
        }
        private void CaptureFailure(string reason)
        {
            Status = reason; SetDetail(reason);
            CloseLocal("LOCAL_CAPTURE_FAILURE"); ReportStop(); Notify();
        }
        /// <summary>
        /// The backend must answer for the same run id with state STOPPED. Anything else throws,
        /// and the local stop stays unconfirmed.
        /// </summary>
        private async Task ConfirmStop(LiveOutbox source)
        {
            LiveCaptureInfo reply = await controlApi.Call<LiveCaptureInfo>("client/live/" + source.Info.id + "/control", new { requestedState = "STOPPED", stopReason = source.Info.stopReason, revision = source.Info.revision }, true, default(System.Threading.CancellationToken), null);
            if (reply == null || reply.id != source.Info.id || reply.state != "STOPPED")
                throw new IOException(Translate("后台未确认采集停止"));
            source.ConfirmStop();
        }
        /// <summary>
        /// Returns true when there is nothing to confirm. Returns false when another report is in
        /// flight or the call fails, leaving the stop pending.
        /// </summary>
        private async Task<bool> SyncCurrentStop()
        {
            if (queue == null || queue.Info.stopConfirmed) return true;
            if (reporting) return false;
            reporting = true;
            try { await ConfirmStop(queue); return true; }
            catch { return false; }
            finally { reporting = false; }
        }
        /// <summary>
        /// Keeps stopStatusPending in step with the result and clears the "backend pending" wording
        /// from Status once the stop is confirmed.
        /// </summary>
        private async void ReportStop()
        {
            if (disposed || reporting || queue == null || queue.Info.stopConfirmed) return;
            stopStatusPending = !await SyncCurrentStop();
            if (!stopStatusPending && Status == "采集已停止，后台状态待同步") Status = "采集已停止";
            Notify();
        }
        /// <summary>
        /// Lets the owner retry an unconfirmed stop after capture has ended.
        /// </summary>
        internal void SyncPendingStop()
        {
            if (!running) ReportStop();
        }

        internal static bool IsOtherLiveRoom(Uri address, string targetId)
        {
            if (!IsPlatformPage(address)) return false;
            Match room = Regex.Match(address.AbsolutePath, @"^/@([A-Za-z0-9_][A-Za-z0-9._]{0,63})/live/?$", RegexOptions.IgnoreCase);
            return room.Success && !string.Equals(room.Groups[1].Value, targetId, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Requires https on the default port, the exact www host and no user info.
        /// </summary>
        private static bool IsPlatformPage(Uri u)
        {
            return u != null && u.Scheme == "https" && u.IsDefaultPort && u.Host == "www.tiktok.com" && string.IsNullOrEmpty(u.UserInfo);
        }
        private string AddressKey(string value)
        {
            Uri u; if (!Uri.TryCreate(value, UriKind.Absolute, out u)) return "";
            if (isolated && u.Scheme == "http" && u.Host == "127.0.0.1" && u.Port == 36545 && u.AbsolutePath == "/") return "target";
            if (!IsPlatformPage(u)) return "";
            string raw = value.Split('?', '#')[0];
            if (raw.Contains("%") || u.AbsolutePath.EndsWith("//")) return "page";
            string path = u.AbsolutePath.TrimEnd('/');
            if (string.Equals(path, "/@" + identity.tiktokId + "/live", StringComparison.OrdinalIgnoreCase)) return "target";
            if (!IsOtherLiveRoom(u, identity.tiktokId)) return "page";
            return "other:" + path.ToLowerInvariant();
        }
        /// <summary>
        /// Does nothing unless the address key changed. A change bumps the epoch, drops the
        /// confirmation and retires registered sockets with close records. Retired sockets stay in
        /// the map, so their later frames are still stored as "outside:". Reaching another room
        /// also reports it and returns to the target.
        /// </summary>
        private void TrackAddress()
        {
            string key = AddressKey(web.CoreWebView2.Source);
            if (key == currentAddressKey) return;
            currentAddressKey = key;
            addressEpoch++;
            confirmedPage = null;
            foreach (Dictionary<string, object> socket in sockets.Values.Where(delegate(Dictionary<string, object> x) { return x.ContainsKey("registered") && !x.ContainsKey("retired"); }).ToArray())
            {
                socket["retired"] = true;
                Enqueue(new Dictionary<string, object> { { "kind", "close" }, { "socketId", socket["socketId"] } });
            }
            pageState = key.StartsWith("other:") ? "RETURNING_ROOM" : "WAITING_PAGE";
            pageReason = key.StartsWith("other:") ? "PAGE_OTHER_ROOM" : "PAGE_LOADING";
            if (key.StartsWith("other:"))
            {
                ReportForeignAddress(key, addressEpoch);
                ReturnToTarget();
            }
        }
        /// <summary>
        /// One report per epoch. The revision is bumped and saved before the call so the backend
        /// can order it. A failed call only changes Detail, and the next Observe can report again.
        /// </summary>
        private async void ReportForeignAddress(string key, long epoch)
        {
            if (foreignRevisionEpoch == epoch || !running) return;
            foreignRevisionEpoch = epoch;
            try
            {
                queue.Info.revision++;
                queue.SaveInfo();
                LiveCaptureInfo reply = await controlApi.Call<LiveCaptureInfo>("client/live/" + SessionId + "/control", new { requestedState = "RETURNING_ROOM", stopReason = "PAGE_OTHER_ROOM", revision = queue.Info.revision }, true, default(System.Threading.CancellationToken), null);
                RememberFrozenRoom(reply);
            }
            catch { SetDetail("正在重新同步房间状态"); }
            finally { if (foreignRevisionEpoch == epoch) foreignRevisionEpoch = -1; }
        }
        /// <summary>
        /// Any reply for this session that carries a room id becomes the verified room.
        /// </summary>
        private void RememberFrozenRoom(LiveCaptureInfo reply)
        {
            if (reply != null && reply.id == SessionId && !string.IsNullOrEmpty(reply.room_id)) verifiedRoom = reply.room_id;
        }
        /// <summary>
        /// reconnectSince is set only on the first request, so repeated failures do not push back
        /// the 5 second delay counted by the timer.
        /// </summary>
        private void RequestReconnect(string status)
        {
            if (!running || disposed) return;
            if (!reconnectPending) reconnectSince = GetTickCount64();
            reconnectPending = true; confirmedPage = null; Status = status; Notify();
        }
        /// <summary>
        /// Fire-and-forget, because callers run inside WebView2 event handlers.
        /// </summary>
        private async void ReturnToTarget()
        {
            await ReopenPage(true);
        }

        internal async Task Reconnect()
        {
            if (!CanReconnect) return;
            await ReopenPage(false);
        }
        /// <summary>
        /// Errors after which the session cannot go on: authorization failures and a capture the
        /// backend no longer accepts.
        /// </summary>
        private static bool CannotReuseCapture(ApiError error)
        {
            return error != null && (error.Status == 401 || error.Status == 403 ||
                error.Code == "LIVE_NOT_FOUND" || error.Code == "LIVE_INPUT_CONFLICT" || error.Code == "LIVE_STOPPED");
        }

        /// <summary>
        /// The returning flag makes DevTools handlers, InspectTitle and Observe stand down until
        /// the new page is open. Task.Yield lets the current event handler finish before its page
        /// is closed. Errors that end the session stop the capture; others schedule another
        /// reconnect.
        /// </summary>
        private async Task ReopenPage(bool otherRoom)
        {
            if (!running || disposed || returning) return;
            returning = true;
            int generation = lifecycle;
            reconnectPending = false;
            try
            {
                InvalidatePage();
                Status = otherRoom ? "房间不匹配，正在重新打开原直播间" : "正在重新打开直播间"; Notify();
                await Task.Yield();
                if (!running || disposed || generation != lifecycle) return;
                ClosePage();
                await OpenPage(generation);
            }
            catch (Exception ex)
            {
                if (!running || disposed || generation != lifecycle) return;
                ApiError failure = ex as ApiError;
                if (CannotReuseCapture(failure))
                {
                    Status = failure.Message; CloseLocal("ROOM_RETURN_FAILED"); ReportStop();
                }
                else RequestReconnect("直播页加载失败，等待重新连接");
            }
            finally { returning = false; Notify(); }
        }

        /// <summary>
        /// Title and address checks run first because either may start a return, which is checked
        /// again after each one. The epoch and document are captured so results arriving after an
        /// await are dropped if the page changed meanwhile.
        /// </summary>
        internal async Task Observe()
        {
            if (!running || disposed || returning || observing || web == null || web.CoreWebView2 == null) return;
            InspectTitle(web.CoreWebView2);
            if (returning) return;
            TrackAddress();
            if (returning) return;
            observing = true;
            long observedAddress = addressEpoch; string observedDocument = documentId;
            try
            {
                if (currentAddressKey.StartsWith("other:"))
                {
                    pageState = "RETURNING_ROOM"; pageReason = "PAGE_OTHER_ROOM";
                    ownerUid = ""; roomId = "";
                    ReportForeignAddress(currentAddressKey, observedAddress);
                    ReturnToTarget();
                    return;
                }
                // Script results from a non-target address are discarded and reported as missing
                // page data.
                string result = await web.CoreWebView2.ExecuteScriptAsync(script);
                Dictionary<string, object> value = json.Deserialize<Dictionary<string, object>>(result);
                if (!running || observedAddress != addressEpoch || observedDocument != documentId) return;
                if (currentAddressKey != "target") value = null;
                pageState = value == null ? "WAITING_PAGE" : Field(value, "state"); pageReason = value == null ? "PAGE_DATA_MISSING" : Field(value, "reason");
                ownerUid = value == null ? "" : Field(value, "ownerUid"); roomId = value == null ? "" : Field(value, "roomId");
                // For example, with verifiedRoom "123" and an ACTIVE page reporting room "456",
                // the state becomes WAITING_PAGE with ROOM_EVIDENCE_CONFLICT. An owner mismatch in
                // the verified room only blanks ownerUid and asks for a recheck.
                if (pageState == "ACTIVE" && verifiedRoom != "")
                {
                    if (roomId != verifiedRoom) { pageState = "WAITING_PAGE"; pageReason = "ROOM_EVIDENCE_CONFLICT"; }
                    else if (ownerUid != identity.uid) { ownerUid = ""; pageReason = "OWNER_RECHECK"; }
                }
                else if (pageState == "ACTIVE" && ownerUid != identity.uid) { pageState = "WAITING_PAGE"; pageReason = "OWNER_MISMATCH"; }
                if (pageReason == "ROOM_EVIDENCE_CONFLICT" || pageReason == "PAGE_EVIDENCE_CONFLICT" || pageReason == "OWNER_MISMATCH") roomEvidenceConflict = true;
                // The conflict clears once an ACTIVE page matches the verified room or the
                // expected owner.
                if (pageState == "ACTIVE" && (verifiedRoom == roomId || ownerUid == identity.uid)) roomEvidenceConflict = false;
                if (!CanUploadOnArrival) confirmedPage = null;
                queue.Info.revision++;
                // The revision is saved before the call, and a failed save stops the capture
                // rather than sending an unsaved revision.
                try { queue.SaveInfo(); } catch { CaptureFailure("本机状态保存失败，采集已停止"); return; }
                // Taken before the call, so the 30 second confirmation window counts from the
                // request.
                ulong requestStarted = GetTickCount64();
                LiveCaptureInfo reply = await controlApi.Call<LiveCaptureInfo>("client/live/" + SessionId + "/control", new { pageState, ownerUid, roomId, pageReason, revision = queue.Info.revision }, true, default(System.Threading.CancellationToken), null);
                RememberFrozenRoom(reply);
                if (!running || observedAddress != addressEpoch || observedDocument != documentId) return;
                bool wasUploadReady = CanUploadOnArrival;
                confirmedPage = reply; confirmationRequestedTick = requestStarted;
                // The room becomes verified only when the backend says ACTIVE for the same room
                // with the expected owner.
                if (reply.state == "ACTIVE" && ownerUid == identity.uid && reply.room_id == roomId) verifiedRoom = roomId;
                if (reply.state == "STOPPED")
                {
                    CloseLocal(null); Status = "采集已停止";
                    // The local stop is confirmed only when the reply is for this outbox's run.
                    if (reply.id == queue.Info.id) { try { queue.ConfirmStop(); } catch { Status = "采集已停止，后台状态待同步"; } }
                }
                else if (!reconnectPending) Status = reply.state == "ACTIVE" ?
                    (sockets.Values.Any(CurrentChannel) ? "直播已连接" : "房间已识别，等待弹幕通道") :
                    reply.state == "WAITING_LIVE" ? "主播尚未开播" : reply.state == "RETURNING_ROOM" ? "房间不匹配，正在返回" : "等待直播页资料";
                UpdateReceiptSummary(); Notify();
                // A pump is started only on the change to ready; if upload was already allowed,
                // arriving records keep waking it.
                if (!wasUploadReady) WakeUploader();
            }
            catch (ApiError failure)
            {
                if (!running || observedAddress != addressEpoch || observedDocument != documentId) return;
                confirmedPage = null;
                // Errors that end the session close the capture; others keep the records locally
                // for the next attempt.
                if (CannotReuseCapture(failure)) { Status = failure.Message; CloseLocal(null); }
                else SetDetail("后台连接中断，原始消息保存在本机等待重传");
                Notify();
            }
            catch
            {
                if (!running || observedAddress != addressEpoch || observedDocument != documentId) return;
                confirmedPage = null;
                SetDetail("资料读取或保存未完成，未确认的采集记录已保存在本机"); Notify();
            }
            finally { observing = false; }
        }
        private string PendingDetail()
        {
            // A count of -1 means the outbox could not be read.
            int count = Pending;
            return count < 0 ? Translate("本机队列暂时无法读取") : Translate("待后台确认 ") + count + Translate(" 条采集记录");
        }
        private void UpdateReceiptSummary()
        {
            // Built already translated, with the history totals and flags appended only when they
            // apply.
            showingReceiptSummary = true;
            Detail = Translate("已接收互动 ") + Received + Translate(" 条，") + PendingDetail() +
                Translate("，其他平台消息 ") + OtherMessages + Translate(" 条，需核查 ") + Rejected + Translate(" 条");
            if (historicalPending > 0) Detail += Translate("；历史待后台确认 ") + historicalPending + Translate(" 条采集记录");
            if (historyUnreadable) Detail += Translate("；历史采集记录暂时无法读取");
            if (missingHistory.Count > 0) Detail += Translate("；后台找不到部分历史采集，原记录待核对");
        }
        /// <summary>
        /// Uses per-member results when present. Otherwise a top-level status other than RECORDED,
        /// PARSED or IGNORED counts as rejected.
        /// </summary>
        private void CountReceipt(LiveReceipt receipt)
        {
            if (receipt.results != null && receipt.results.Count > 0)
            {
                foreach (LiveMemberReceipt result in receipt.results) CountStatus(result.status);
            }
            else if (receipt.status != "RECORDED" && receipt.status != "PARSED" && receipt.status != "IGNORED") Rejected++;
        }

        /// <summary>
        /// Duplicates, pending combos and ignored entries change no counter. Any status not listed
        /// counts as rejected.
        /// </summary>
        private void CountStatus(string status)
        {
            switch (status)
            {
                case "DUPLICATE":
                case "PENDING_COMBO":
                case "IGNORED":
                    break;
                case "RECEIVED": Received++; break;
                case "UNKNOWN_TYPE": OtherMessages++; break;
                default: Rejected++; break;
            }
        }

        /// <summary>
        /// Uploads records oldest first until limit, canContinue, disposal or an empty outbox stops
        /// it. For the current capture, while waiting for the original room, it also halts at the
        /// first target frame; socket, close and "outside:" records still flow until then. A record
        /// is acknowledged only when the backend stores it with the same seq, and errors propagate.
        /// </summary>
        private async Task<int> Flush(LiveOutbox source, int limit, Func<bool> canContinue = null, bool currentCapture = true)
        {
            int processed = 0;
            while (processed < limit && (canContinue == null || canContinue()) && !disposed)
            {
                KeyValuePair<string, Dictionary<string, object>> next = source.First();
                if (next.Key == null || (currentCapture && WaitingForOriginalRoom && Field(next.Value, "kind") == "frame" && !Field(next.Value, "socketId").StartsWith("outside:", StringComparison.Ordinal))) break;
                LiveReceipt receipt = await api.Call<LiveReceipt>("client/live/" + source.Info.id + "/inputs", next.Value, true, default(System.Threading.CancellationToken), null);
                long requested = Convert.ToInt64(next.Value["seq"]);
                if (!receipt.stored || receipt.seq != requested) throw new IOException(Translate("后台未明确确认此条消息"));
                source.Acknowledge(next.Key, requested);
                if (currentCapture) CountReceipt(receipt);
                processed++;
            }
            return processed;
        }
        /// <summary>
        /// Needs a fresh confirmation. A call made during a pump only sets uploadRequested. The
        /// loop uploads batches of 16 and stops if the lifecycle, document or confirmation changes,
        /// or if a batch started ready loses readiness. For example, 40 pending gives 16, 16, then
        /// 8, and the loop ends unless more was requested.
        /// </summary>
        internal async Task Pump()
        {
            if (!running || disposed || queue == null || !HasCurrentPageConfirmation)
                return;
            if (pumping)
            {
                uploadRequested = true;
                return;
            }
            pumping = true;
            retryOnTimer = false;
            LiveOutbox source = queue;
            int generation = lifecycle;
            try
            {
                int completed;
                do
                {
                    uploadRequested = false;
                    string sourceDocument = documentId;
                    bool sourceActive = CanUploadOnArrival;
                    completed = await Flush(source, 16, delegate { return generation == lifecycle && documentId == sourceDocument && HasCurrentPageConfirmation && (!sourceActive || CanUploadOnArrival); }, true);
                    if (completed > 0) UpdateReceiptSummary();
                    if (completed == 16 && CanUploadOnArrival)
                    {
                        Notify();
                        // Yields between full batches so UI events and DevTools handlers can run.
                        await Task.Yield();
                    }
                }
                while (generation == lifecycle && CanUploadOnArrival && (completed == 16 || uploadRequested));
            }
            catch (ApiError failure)
            {
                // Failures leave records in the outbox and hand retries to the timer.
                // Authorization errors also stop the capture.
                retryOnTimer = true; SetDetail(failure.Message);
                if (failure.Status == 401 || failure.Status == 403) CloseLocal(null);
            }
            catch
            {
                retryOnTimer = true; SetDetail("未确认的采集记录已保存在本机，等待后台恢复");
            }
            finally { pumping = false; Notify(); }
        }
        internal void ShowPage() { if (window != null && !window.IsDisposed) { window.Show(); window.Activate(); } }
        /// <summary>
        /// Stops locally first, so capture ends even if the backend cannot be reached, then tries
        /// to confirm the stop.
        /// </summary>
        internal async Task Stop(string reason = "USER_STOPPED")
        {
            CloseLocal(reason);
            Status = "采集已停止，后台状态待同步"; Notify();
            bool confirmed = await SyncCurrentStop();
            if (confirmed) { Status = "采集已停止"; stopStatusPending = false; Notify(); }
        }
        /// <summary>
        /// Bumping lifecycle makes every in-flight start, observe, pump and reopen drop its
        /// results. The stop reason keeps an earlier one unless a new one is given, defaulting to
        /// CLIENT_CLOSED.
        /// </summary>
        internal void CloseLocal(string reason = null)
        {
            lifecycle++;
            running = false; reconnectPending = false; timer.Stop();
            if (queue != null)
            {
                queue.Info.stopped = true;
                queue.Info.stopReason = reason ?? queue.Info.stopReason ?? "CLIENT_CLOSED";
                queue.Info.revision++;
                try { queue.SaveInfo(); } catch { SetDetail("停止状态保存失败；原记录保留"); }
            }
            confirmedPage = null;
            documentId = Guid.NewGuid().ToString("N");
            sockets.Clear();
            ClosePage();
        }
        /// <summary>
        /// ReportStop runs before disposed is set because it returns early after disposal. If any
        /// async operation is still in flight, the outbox and clients are released later by
        /// ReleaseWhenIdle.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            CloseLocal();
            ReportStop();
            disposed = true;
            timer.Dispose();
            if (!pumping && !observing && !starting && !reporting && !returning && !recovering)
            {
                if (queue != null) queue.Dispose();
                api.Dispose(); controlApi.Dispose();
            }
            else ReleaseWhenIdle();
        }

        /// <summary>
        /// Polls every 50 ms until all busy flags clear, then releases the outbox and both API
        /// clients.
        /// </summary>
        private async void ReleaseWhenIdle()
        {
            while (pumping || observing || starting || reporting || returning || recovering) await Task.Delay(50);
            if (queue != null) queue.Dispose();
            api.Dispose(); controlApi.Dispose();
        }
    }
}
