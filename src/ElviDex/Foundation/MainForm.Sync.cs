/*
 * Keeps the main window in step with the local service. A refresh pass syncs the account, sends a
 * heartbeat, reads game sessions, checks for a desktop update, and reloads the config and catalog.
 * The recharge and live-connection actions wrap their own work around account syncs. The refresh,
 * recharge and live actions each block re-entry with a flag that a finally block clears.
 * SyncAccount compares captured token, generation and sequence values so that results arriving
 * after a newer sync, a logout or an identity change are dropped. On 401 or 403 it clears the
 * session and account.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElviDex.Foundation
{
    internal sealed partial class MainForm : Form
    {
        private async Task RefreshData(bool reconnecting)
        {
            // While a gift test session exists, only its summary is refreshed and the whole
            // service sync is skipped.
            if (giftTestSession != null)
            {
                await RefreshGiftTestSummary(true);
                return;
            }
            if (refreshing || closing || identitySwitching) return;
            refreshing = true;
            loadGeneration++;
            if (!reconnecting) refresh.Enabled = false;
            // Saved-session recovery is offered to one refresh only; the flag is cleared before
            // any await, so a later refresh cannot reuse it even if this one fails.
            var allowRecovery = startupRecoveryPending;
            startupRecoveryPending = false;
            // A reconnecting refresh starts with a partial update and switches to a full render
            // only if the sync succeeds.
            var fullRender = !reconnecting;
            try
            {
                try
                {
                    await SyncAccount(allowRecovery);
                    await api.Heartbeat(deviceId);
                    await ReadGameSessions();
                    await CheckDesktopUpdate();
                    var loadedConfig = await api.Call<ConfigResult>("config");
                    var catalog = await api.Call<List<GameRecord>>("catalog");
                    RefreshMaterials();
                    // If closing began during the awaits, nothing is stored; the finally block
                    // still clears refreshing and skips rendering.
                    if (closing) return;
                    config = loadedConfig;
                    games = catalog;
                    materials.SaveCatalog(catalog);
                    connected = true;
                    fullRender = true;
                    notice = string.IsNullOrEmpty(accountMessage) ? DirectorySyncedNotice : accountMessage;
                    SetFooter("本机服务已连接  ·  目录已同步", Success);
                }
                catch (Exception error)
                {
                    if (closing) return;
                    connected = false;
                    notice = UiText.T("连接失败：") + UiText.T(error.Message);
                    SetFooter("本机服务未连接  ·  已显示的目录为上次同步内容", Color.FromArgb(220, 38, 38));
                }
            }
            finally
            {
                refreshing = false;
                if (!closing)
                {
                    // fullRender stays false only for a failed reconnect, so the footer and notice
                    // change while the previously rendered page is mostly left alone.
                    if (fullRender) Render();
                    else
                    {
                        // The announcement is set directly only when no config has ever loaded.
                        if (config == null) UpdateText(homeAnnouncement, UiText.T(notice));
                        RefreshGameNotice();
                    }
                }
            }
        }
        private async Task OpenRecharge()
        {
            if (openingRecharge || identitySwitching || identityUncertain || busy || !connected || !RechargeForm.HasEntry(account)) return;
            openingRecharge = true;
            // The token and account id are captured so that a logout or account switch during the
            // first sync stops the dialog from opening.
            var token = api.SessionToken;
            var accountId = account.id;
            try
            {
                try
                {
                    await SyncAccount(false);
                    if (closing || token != api.SessionToken || account == null || account.id != accountId || !RechargeForm.HasEntry(account)) return;
                    using (var form = new RechargeForm(api, account, DalriVan.Storage.Root))
                    {
                        // rechargeForm refers to the dialog only while it is shown, and it is
                        // cleared even if ShowDialog throws.
                        rechargeForm = form;
                        try { form.ShowDialog(this); }
                        finally { rechargeForm = null; }
                    }
                    // Syncing again after the dialog closes lets the render reflect whatever
                    // changed while it was open.
                    await SyncAccount(false);
                    if (!closing) Render();
                }
                catch (Exception error)
                {
                    if (!closing)
                        MessageBox.Show(this, UiText.T(error.Message), UiText.T("充值订单"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            finally
            {
                openingRecharge = false;
            }
        }
        private async void ToggleLiveClicked(object sender, EventArgs e)
        {
            await ConnectLive();
        }
        private async void ShowCommentsClicked(object sender, EventArgs e)
        {
            await ShowComments();
        }
        private async Task ConnectLive()
        {
            // The gift test session is read once, so the identity, account, token, storage path
            // and origin all come from the same session even if the field changes during awaits.
            var testSession = giftTestSession;
            var liveIdentity = testSession == null ? identity : testSession.identity;
            var liveAccount = testSession == null ? account : testSession.account;
            if (liveBusy || logoutInFlight || identitySwitching || identityUncertain || liveIdentity == null || liveAccount == null) return;
            liveBusy = true;
            // Rendering before the work starts shows the liveBusy state.
            Render();
            try
            {
                try
                {
                    // A running collector reconnects in place; a stopped one is disposed and
                    // replaced.
                    if (collector != null && collector.Running)
                        await collector.Reconnect();
                    else
                    {
                        if (collector != null) collector.Dispose();
                        // Test collectors use the test session's token and origin and store data
                        // under gift-tests/<account id> beneath the storage root.
                        collector = new LiveCollector(
                            testSession == null ? api.SessionToken : testSession.token,
                            liveAccount,
                            liveIdentity,
                            testSession == null ? DalriVan.Storage.Root : Path.Combine(DalriVan.Storage.Root, "gift-tests", liveAccount.id),
                            testSession == null ? null : testSession.giftTestOrigin,
                            null);
                        // The handler is attached before Start, so changes raised while starting
                        // reach RefreshLiveState.
                        collector.Changed += RefreshLiveState;
                        await collector.Start();
                    }
                }
                catch (Exception error)
                {
                    notice = UiText.T("连接未完成：") + UiText.T(error.Message);
                    if (collector != null)
                    {
                        // Status gets the untranslated text, while notice holds the translated
                        // text.
                        collector.Status = "连接未完成：" + error.Message;
                        collector.CloseLocal(null);
                    }
                }
            }
            finally
            {
                liveBusy = false;
                if (!closing) Render();
            }
        }
        private async void ShowNoticesClicked(object sender, EventArgs e)
        {
            await ShowNotices();
        }
        private async Task SyncAccount(bool allowSavedRecovery)
        {
            var token = api.SessionToken;
            var generation = accountGeneration;
            // The sequence number increases even when the token is empty, so any sync already in
            // flight is superseded.
            var sequence = ++accountSyncSequence;
            if (string.IsNullOrEmpty(token)) return;
            ApiError unauthorized = null;
            try
            {
                // While the identity is uncertain and a switch is pending, the switch resolution
                // is read and completed instead of adopting cards/me.
                var resolving = identityUncertain && pendingIdentitySwitch != null;
                CardSession session;
                if (resolving)
                    session = await ReadSwitchResolution();
                else
                    session = await api.Call<CardSession>("cards/me");
                if (closing || sequence != accountSyncSequence || generation != accountGeneration || token != api.SessionToken) return;
                if (resolving)
                {
                    CompleteSwitchResolution(session);
                    return;
                }
                // The game count is taken before AdoptIdentity, so a change in the number of
                // sessions forces a full render on the games page.
                var gameCount = gameSessions.Count;
                var wasUncertain = identityUncertain;
                AdoptIdentity(session, false);
                if (page == "games" && (wasUncertain || gameCount != gameSessions.Count)) Render();
                else
                {
                    UpdateAccountPresentation();
                    if (page == "home") RefreshHomeAccount();
                    RefreshLiveState();
                }
            }
            catch (ApiError caught)
            {
                // Errors from a superseded sync are swallowed without effect.
                if (sequence != accountSyncSequence || generation != accountGeneration || token != api.SessionToken) return;
                // Other failures propagate to the caller; RefreshData turns them into a
                // connection-failed notice.
                if (caught.Status != 401 && caught.Status != 403) throw;
                unauthorized = caught;
            }
            if (unauthorized == null) return;
            var error = unauthorized;
            // Only a 401 SESSION_INVALID, with recovery allowed, tries the saved session; a
            // successful restore ends here.
            if (error.Status == 401 && error.Code == "SESSION_INVALID" && allowSavedRecovery && await TryRestoreSession(generation, token)) return;
            // This is checked again because TryRestoreSession awaited and the session may have
            // changed meanwhile.
            if (generation != accountGeneration || token != api.SessionToken) return;
            if (collector != null)
            {
                collector.Dispose();
                collector = null;
            }
            // Raising the generation makes any sync still in flight discard its result.
            accountGeneration++;
            api.SessionToken = null;
            account = null;
            identity = null;
            // For a disabled card or restricted agent, game sessions and the saved session are
            // kept and the token is remembered; otherwise both are cleared, and a failure to save
            // is ignored.
            if (error.Code == "CARD_DISABLED" || error.Code == "AGENT_RESTRICTED")
                disabledGameCloseToken = token;
            else
            {
                gameSessions.Clear();
                try { SessionStore.Save(null, null, null, 0); } catch { }
            }
            ResetIdentitySwitch();
            notice = accountMessage = error.Message;
            Render();
        }
    }
}
