
/*
 * Event handlers for the main form's closing, refresh, recharge and logout actions, plus the
 * periodic heartbeat. Closing takes two passes: the first close is cancelled while the heartbeat
 * stops and the collector is stopped asynchronously, then closeReady is set and Close() is called
 * again. The second pass goes through the closing branch, which lets it finish. Each heartbeat
 * tick records loadGeneration before its awaits and drops its results if that value has changed.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElviDex.Foundation
{
    internal sealed partial class MainForm : Form
    {
        private async void SyncPendingGameExit()
        {
            await ObserveGameProcess();
        }

        private async void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A close that arrives during shutdown stays cancelled until closeReady is set.
            if (closing)
            {
                e.Cancel = !closeReady;
                return;
            }
            if (giftTestForm != null && !giftTestForm.IsDisposed)
            {
                e.Cancel = true;
                // If the test window does not close, the form stays open and the other checks are
                // skipped.
                if (!await giftTestForm.CloseTestWindow()) return;
            }
            if (gameInstallCancellation != null)
            {
                // The flag is set and the install is cancelled, but this close attempt is still
                // refused.
                e.Cancel = true;
                closeAfterGameInstall = true;
                CancelGameInstall();
                return;
            }
            if (busy || identitySwitching)
            {
                e.Cancel = true;
                notice = UiText.T("正在处理当前操作，请稍候关闭。");
                Render();
                return;
            }
            // The close is cancelled because stopping the collector is awaited, and Close() is
            // called again once it finishes.
            e.Cancel = true;
            closing = true;
            heartbeat.Stop();
            var activeCollector = collector;
            // The field is cleared before the await, so code that runs during the stop finds no
            // collector.
            collector = null;
            if (activeCollector != null)
            {
                using (activeCollector)
                {
                    await activeCollector.Stop("CLIENT_CLOSED");
                }
            }
            closeReady = true;
            Close();
        }

        private async void WhenShown()
        {
            await RefreshData(false);
        }

        private async void RechargeButton_Click(object sender, EventArgs e)
        {
            await OpenRecharge();
        }

        private async void LogoutButton_Click(object sender, EventArgs e)
        {
            if (giftTestSession != null)
            {
                await PerformLogout();
            }
            else if (!string.IsNullOrEmpty(api.SessionToken))
            {
                await Logout();
            }
            else
            {
                ShowCardLogin();
            }
        }

        private async Task HeartbeatTick()
        {
            if (giftTestSession != null)
            {
                await RefreshGiftTestSummary(false);
                return;
            }
            // A tick is skipped while another one or a competing operation is running.
            if (refreshing || closing || busy || heartbeatInFlight || identitySwitching) return;
            heartbeatInFlight = true;
            // Any reload during the awaits changes loadGeneration, and this tick then applies none
            // of its later results.
            var sessionGeneration = loadGeneration;
            var connectedBefore = false;
            try
            {
                await SyncAccount(false);
                await api.Heartbeat(deviceId);
                if (!closing && sessionGeneration == loadGeneration)
                {
                    await RetryGameExit();
                    if (disabledGameCloseToken != null)
                    {
                        var changed = await ReadGameSessions();
                        if (changed && !closing && !busy && page == "games") Render();
                    }
                    if (collector != null) collector.SyncPendingStop();
                }
                await CheckDesktopUpdate();
                if (closing || sessionGeneration != loadGeneration) return;
                if (!connected || config == null) await RefreshData(true);
                else SetFooter("本机服务已连接  ·  本地预览", Success);
            }
            catch
            {
                // Failures after closing starts or after a reload are ignored.
                if (closing || sessionGeneration != loadGeneration) return;
                connectedBefore = connected;
                connected = false;
                notice = "服务连接中断，游戏启动已暂停。服务恢复后会自动重新同步。";
                SetFooter("服务连接中断  ·  等待自动恢复", Color.FromArgb(220, 38, 38));
                // The form re-renders only on the change from connected to disconnected, so
                // repeated failures do not redraw it.
                if (connectedBefore) Render();
            }
            finally
            {
                // Clearing this in finally lets later ticks run even after an exception.
                heartbeatInFlight = false;
                if (!closing && !IsDisposed) UpdateAccountActions();
            }
        }
    }
}
