/*
 * Handles the account lifecycle on the main form: checking a test card session, logging it out,
 * switching the bound TikTok identity, and adding announcement buttons. Each async path captures a
 * session object, token or accountGeneration before awaiting and compares it afterwards, so
 * results that arrive after a logout or another switch are dropped rather than applied. Identity
 * switching runs as inspect (AdoptSwitchCandidate) then apply (SwitchIdentity). The apply request
 * is saved locally before it is sent, so an interrupted apply can later be resolved through
 * ReadSwitchResolution and CompleteSwitchResolution. Flags such as giftTestRefreshing,
 * logoutInFlight and identitySwitching keep these operations from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ElviDex.Foundation
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Re-reads the test card and sends a heartbeat, fetching the catalog only when redraw is
        /// true. The flag is set before the first await, so a second call during the round trip
        /// returns at once.
        /// </summary>
        private async Task RefreshGiftTestSummary(bool redraw)
        {
            if (giftTestRefreshing || closing || logoutInFlight) return;
            giftTestRefreshing = true;
            CardSession session = giftTestSession;
            try
            {
                using (ClientApi chosen = new ClientApi(session.giftTestOrigin, 25))
                {
                    chosen.SessionToken = session.token;
                    // The returned card is not used; the call only proves the token still works,
                    // since a failure throws into the catch below.
                    CardSession current = await chosen.Call<CardSession>("cards/me");
                    await chosen.Heartbeat(deviceId);
                    List<GameRecord> games = null;
                    if (redraw) games = await chosen.Call<List<GameRecord>>("catalog");
                    // This compares references, not values: PerformLogout nulls giftTestSession
                    // and a new login holds a different object, so stale results are silently
                    // ignored.
                    if (Object.ReferenceEquals(session, giftTestSession))
                    {
                        giftTestConnected = true;
                        if (redraw) giftTestGames = games;
                        if (collector != null) collector.SyncPendingStop();
                        SetFooter("测试卡已连接  ·  不扣正式钻石", Success);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Object.ReferenceEquals(session, giftTestSession))
                {
                    giftTestConnected = false;
                    ApiError remote = ex as ApiError;
                    // A 401 or 403 means the test token is no longer accepted, so the identity
                    // collector is closed; other errors only clear the connected flag.
                    if (remote != null && (remote.Status == 401 || remote.Status == 403))
                        CloseIdentityCollector();
                    SetFooter("测试卡核对未完成：" + ex.Message, Muted);
                }
            }
            finally
            {
                // The flag is cleared in finally so an exception cannot block refreshes for good.
                // redraw chooses a full Render over the lighter live-state update.
                giftTestRefreshing = false;
                if (!closing)
                {
                    if (redraw) Render();
                    else RefreshLiveState();
                }
            }
        }
        /// <summary>
        /// Closes the test window, then stops and disposes the collector, then logs out on the
        /// server. Local state is cleared only if these succeed or the server answers 401/403.
        /// </summary>
        private async Task PerformLogout()
        {
            if (logoutInFlight || liveBusy || giftTestSession == null) return;
            CardSession loggingOut = giftTestSession;
            logoutInFlight = true;
            UpdateAccountActions();
            try
            {
                // If CloseTestWindow returns false, the whole logout is abandoned; the finally
                // block still resets logoutInFlight.
                if (giftTestForm != null && !giftTestForm.IsDisposed
                    && !await giftTestForm.CloseTestWindow()) return;
                LiveCollector stoppedCollector = collector;
                // The field is cleared before awaiting Stop so nothing else reaches the collector
                // while it stops. Dispose runs even if Stop throws.
                collector = null;
                if (stoppedCollector != null)
                {
                    try { await stoppedCollector.Stop("ACCOUNT_LOGOUT"); }
                    finally { stoppedCollector.Dispose(); }
                }
                using (ClientApi chosen = new ClientApi(loggingOut.giftTestOrigin, 25))
                {
                    chosen.SessionToken = loggingOut.token;
                    await chosen.Call<object>("cards/logout", new { });
                }
            }
            catch (ApiError remote)
            {
                // A 401 or 403 means the server no longer accepts the token, so execution falls
                // through to clearing local state as on success.
                if (remote.Status != 401 && remote.Status != 403)
                {
                    SetFooter(remote.Message, Muted);
                    return;
                }
            }
            catch
            {
                SetFooter("退出未完成，请恢复服务连接后重试。", Muted);
                return;
            }
            finally
            {
                logoutInFlight = false;
                if (!closing) UpdateAccountActions();
            }
            // Reached only on success or 401/403. If giftTestSession was replaced during the
            // awaits, the newer session is left untouched.
            if (!Object.ReferenceEquals(loggingOut, giftTestSession)) return;
            // Bumping the generation makes callbacks captured under the old session, such as
            // announcement clicks, ignore themselves.
            accountGeneration++;
            giftTestSession = null;
            giftTestConnected = false;
            giftTestGames.Clear();
            page = "home";
            Render();
            await RefreshData(false);
        }
        /// <summary>
        /// Exceptions are caught inside and shown in a message box. The method refuses to start
        /// while any other account, sync or live operation is active.
        /// </summary>
        private async void RequestIdentitySwitch()
        {
            if (identitySwitching || identityUncertain || busy || liveBusy || refreshing
                || heartbeatInFlight || logoutInFlight || account == null
                || identity == null) return;
            identitySwitching = true;
            // Both counters are bumped before the first await so work started earlier sees a
            // mismatch and drops its results.
            accountGeneration++;
            accountSyncSequence++;
            Render();
            try
            {
                await AdoptSwitchCandidate();
                using (IdentitySwitchForm dialog = new IdentitySwitchForm(
                    account.card_number, identity.tiktokId,
                    SwitchIdentity))
                    dialog.ShowDialog(this);
            }
            catch (Exception ex)
            {
                notice = UiText.T("切换未开始：") + UiText.T(ex.Message);
                MessageBox.Show(this, notice, UiText.T("切换账号"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                identitySwitching = false;
                Render();
            }
        }

        /// <summary>
        /// Asks the server for the current identity with operation "inspect". Its identityRevision
        /// is stored as switchRevision, which SwitchIdentity sends as expectedIdentityRevision.
        /// </summary>
        private async Task AdoptSwitchCandidate()
        {
            string tokenAtStart = api.SessionToken;
            int generation = accountGeneration;
            CardSession candidate = await api.Call<CardSession>(
                "cards/switch-identity",
                new { operation = "inspect", deviceId = deviceId });
            // If a logout, another switch or a token change happened during the call, the
            // candidate describes an old state and must not be adopted.
            if (closing || generation != accountGeneration
                || tokenAtStart != api.SessionToken)
                throw new InvalidOperationException(UiText.T("登录状态已变化，请重新核对。"));
            if (string.IsNullOrEmpty(candidate.identityRevision))
                throw new InvalidDataException(UiText.T("切换资料不完整，请刷新后重试。"));
            AdoptIdentity(candidate, false);
            switchRevision = candidate.identityRevision;
        }

        /// <summary>
        /// Applies a switch to the given TikTok ID and returns normally only when the switch is
        /// confirmed; every other outcome throws with a message for the dialog.
        /// </summary>
        private async Task SwitchIdentity(string requestedTikTokId)
        {
            string normalized = requestedTikTokId.Trim()
                .TrimStart('@').ToLowerInvariant();
            if (!Regex.IsMatch(normalized, "^[a-z0-9_.]{1,64}$"))
                throw new InvalidOperationException(
                    UiText.T("请输入正确的 TikTok ID，不要填写网址。"));
            if (account == null || identity == null || string.IsNullOrEmpty(api.SessionToken))
                throw new InvalidOperationException(UiText.T("登录已失效，请重新登录卡号。"));
            string tokenAtStart = api.SessionToken;
            int generation;
            // Incrementing here also invalidates the generation held by any pending
            // AdoptSwitchCandidate. unchecked lets the counter wrap at int.MaxValue instead of
            // throwing.
            unchecked { generation = ++accountGeneration; }
            {
                ++accountSyncSequence;
                // After an earlier uncertain attempt, the account is synced first, and the switch
                // is refused until the identity state is known again.
                if (identityUncertain)
                {
                    await SyncAccount(false);
                    if (identityUncertain || account == null || identity == null
                        || tokenAtStart != api.SessionToken)
                        throw new InvalidOperationException(
                            UiText.T("切换结果尚未核对，请恢复服务连接或重新登录。"));
                }
            }
            if (string.IsNullOrEmpty(switchRevision))
                await AdoptSwitchCandidate();
            string targetTikTokId = normalized;
            // When the token and target match, the existing request and its operationId are resent
            // unchanged. A new target or token gets a fresh operationId and the current binding
            // revisions.
            if (pendingIdentitySwitch == null || pendingSwitchToken != tokenAtStart
                || pendingIdentitySwitch.tiktokId != targetTikTokId)
            {
                pendingIdentitySwitch = new IdentitySwitchRequest {
                    operationId = Guid.NewGuid().ToString(), deviceId = deviceId,
                    expectedBindingId = identity.bindingId,
                    expectedBindingRevision = identity.bindingRevision,
                    tiktokId = targetTikTokId,
                    expectedIdentityRevision = switchRevision };
                pendingSwitchToken = tokenAtStart;
            }
            // Saving happens before sending, so if it fails the switch is dropped before any
            // server call.
            try { SessionStore.SavePendingSwitch(pendingIdentitySwitch); }
            catch
            {
                pendingIdentitySwitch = null;
                throw new InvalidOperationException(
                    UiText.T("本机无法保存切换进度，本次尚未执行，请稍后重试。"));
            }
            Exception switchFailure = null;
            try
            {
                CardSession result = await api.Call<CardSession>(
                    "cards/switch-identity", pendingIdentitySwitch);
                // A success that arrives after the session changed is not adopted. The catch below
                // rethrows it when the generation or token changed; if only closing is set, it is
                // treated as an uncertain outcome.
                if (closing || generation != accountGeneration
                    || tokenAtStart != api.SessionToken)
                    throw new InvalidOperationException(
                        UiText.T("登录状态已变化，请核对当前主播。"));
                AdoptIdentity(result, true);
                switchRevision = result.identityRevision;
                pendingIdentitySwitch = null;
                notice = UiText.T("已切换到 ") + identity.tiktokId + UiText.T("，可连接新主播的直播。");
                UpdateText(subtitle, notice);
                Render();
                return;
            }
            catch (Exception ex) { switchFailure = ex; }
            if (switchFailure != null)
            {
                // Failures from a superseded session are rethrown as they are, without touching
                // the current state.
                if (generation != accountGeneration || tokenAtStart != api.SessionToken)
                    throw switchFailure;
                ApiError remote = switchFailure as ApiError;
                // Any 4xx counts as a rejection before apply. A 5xx, a timeout or a non-API
                // exception leaves the outcome unknown.
                bool definiteRejection = remote != null && remote.Status >= 400
                    && remote.Status < 500;
                if (definiteRejection)
                {
                    // A definite validation/lifecycle rejection precedes apply.
                    pendingIdentitySwitch = null;
                    switchRevision = null;
                }
                // While identityUncertain is set, RequestIdentitySwitch returns early and
                // SwitchIdentity syncs before trying again.
                identityUncertain = !definiteRejection;
                // A timeout or transport fault may have applied remotely.
                if (!definiteRejection) CloseIdentityCollector();
                // switchOutcome stays null on a definite rejection, so the final check always
                // throws there. For an uncertain failure it holds the resolved outcome, and only
                // "switched" lets the method return normally.
                string switchOutcome = null;
                try
                {
                    if (definiteRejection) await SyncAccount(false);
                    else
                    {
                        CardSession resolution = await ReadSwitchResolution();
                        switchOutcome = resolution.outcome;
                        CompleteSwitchResolution(resolution);
                    }
                }
                catch
                {
                    // After a definite rejection the pending request is already cleared; after an
                    // uncertain failure it is kept and identityUncertain stays set.
                    notice = accountMessage = "切换结果待核对，服务恢复后自动同步。";
                    Render();
                    throw new InvalidOperationException(UiText.T(
                        accountMessage));
                }
                if (account == null) throw new InvalidOperationException(accountMessage);
                // After a definite rejection the message is the server's reason. Otherwise it
                // names the TikTok ID now in identity.
                if (switchOutcome != "switched")
                    throw new InvalidOperationException(definiteRejection
                        ? UiText.T(switchFailure.Message) : UiText.T(
                        "本次切换未完成，已保留当前主播 ") + identity.tiktokId
                        + UiText.T("，可以重试。"));
            }
        }

        /// <summary>
        /// Adds a button for one announcement. Unread items (readAt null) get a dot prefix, which
        /// is removed once the read call succeeds.
        /// </summary>
        private void AddAnnouncement(Control parent, AnnounceRow item)
        {
            // The session generation is captured when the window is created,
            // so a late click from a superseded session is ignored.
            int captured = accountGeneration;
            Form announceForm = null;
            Button row = ActionButton((item.readAt == null ? "● " : "") + item.title, async delegate(object sender, EventArgs e)
            {
                if (captured != accountGeneration) return;
                try
                {
                    // Show the full text before marking it read.
                    MessageBox.Show(announceForm, item.body, item.title);
                    // The item is marked read only after the body has been shown. If this call
                    // fails, the dot stays and the error is shown instead.
                    await api.Call<object>("client/announcements/" + item.id + "/read", new { });
                    ((Button)sender).Text = item.title;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(announceForm, UiText.T(ex.Message));
                }
            });
            parent.Controls.Add(row);
        }
    }
}
