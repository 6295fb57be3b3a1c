/*
 * Checks the service for a newer desktop release, refreshes materials on a timer, and watches the
 * "Game" process so game sessions can be reconciled with the server after it exits. Every async
 * method rechecks shared form state (closing, busy, page) after awaiting, because the form may
 * close or change during the call. Session refreshes use request and account generation counters
 * so that only the newest response for the current account is applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DesktopReleaseState = ElviDex.Release.DesktopReleaseState;
using ProcessInstance = ElviDex.Runtime.ProcessInstance;

namespace ElviDex.Foundation {
    internal sealed partial class MainForm : Form {
        private async Task CheckDesktopUpdate() {
            if (updateClock.ElapsedMilliseconds < nextUpdateCheck) {
                return;
            }
            // The deadline is set before the await, so a failing call still waits a full minute;
            // for example, a check at elapsed 5000 allows the next one at 65000.
            nextUpdateCheck = updateClock.ElapsedMilliseconds + 60000;
            try {
                DesktopReleaseInfo release = await api.Call<DesktopReleaseInfo>(
                    "desktop/release", null, true, CancellationToken.None);
                // The form may have begun closing during the request, so no state is changed.
                if (closing) {
                    return;
                }
                string runningRelease = Environment.GetEnvironmentVariable("ELVIDEX_RUNNING_RELEASE");
                pendingDesktopUpdate = release.HasUpdateFor(runningRelease, Application.ProductVersion) ? release : null;
                if (pendingDesktopUpdate != null) {
                    DesktopReleaseState state = DesktopReleaseState.Load(DesktopReleaseState.DirectoryFor(api.Endpoint));
                    // The update stays pending but is flagged as failed when its hash was rejected
                    // or this hash and revision already failed.
                    desktopUpdateFailed = state.HasRejectedPackage(release.hash)
                        || state.HasFailed(release.hash, release.revision);
                }
                RefreshDesktopUpdateNotice();
            } catch {
            }
        }

        private async void GameTimerTick(object sender, EventArgs e) {
            // The flag stops ticks from overlapping while an earlier refresh is still awaiting; an
            // empty session token skips the refresh.
            if (materialsRefreshing || closing || string.IsNullOrEmpty(api.SessionToken)) {
                return;
            }
            materialsRefreshing = true;
            try {
                await materials.Refresh(api);
                // Re-renders only when the games page is visible, idle and without an open owned
                // dialog.
                if (!closing && page == "games" && !busy && OwnedForms.Length == 0) {
                    Render();
                }
            } catch {
            } finally {
                // Cleared even on failure, so a later tick can retry.
                materialsRefreshing = false;
            }
        }

        private async Task CheckGameExitFallback() {
            if (closing || busy) {
                return;
            }
            bool isRunning = ProcessInstance.Running("Game");
            // Acts only on the first observation or on a change of running state; the first call
            // records the state without a "closed" notice.
            if (alreadyWatchedGame && watchedGameRunning == isRunning) {
                return;
            }
            bool gameExited = alreadyWatchedGame && !isRunning;
            alreadyWatchedGame = true;
            watchedGameRunning = isRunning;
            if (gameExited) {
                notice = UiText.T("游戏已关闭。");
            }
            if (page == "games") {
                Render();
            }
            if (!isRunning) {
                // Also runs on the first observation when the game is not running.
                await RetryGameExit();
            }
        }

        private async Task SynchronizeIdleGameExit() {
            if (closing || busy || ProcessInstance.Running("Game")) {
                return;
            }
            try {
                if (await SynchronizeGameExit()) {
                    notice = UiText.T("游戏已关闭，场次已同步。");
                    if (!closing && !busy && page == "games") {
                        Render();
                    }
                }
            } catch {
                if (closing || busy) {
                    return;
                }
                // A failed sync keeps the exit pending and shows it without a full re-render.
                notice = "游戏已关闭，退出记录等待同步。";
                RefreshGameNotice();
            }
        }

        private async Task<bool> RefreshSessions(bool render) {
            int generation = ++gameSessionsRequest;
            // The disabled-game close token takes precedence over the normal session token.
            string authority = disabledGameCloseToken ?? api.SessionToken;
            if (string.IsNullOrEmpty(authority)) {
                // With no credentials, the local list is cleared, and the result reports a change
                // only if it had entries.
                bool changed = gameSessions.Count > 0;
                gameSessions.Clear();
                return changed;
            }
            int accountAtStart = accountGeneration;
            bool closingDisabledGame = disabledGameCloseToken != null;
            List<GameSession> next;
            try {
                next = await api.Call<List<GameSession>>("client/game-sessions", null, true, CancellationToken.None, authority);
            } catch (ApiError error) {
                // While closing a disabled game, 401 or 403 means that token no longer sees any
                // sessions, so it counts as an empty list.
                if (!closingDisabledGame || (error.Status != 401 && error.Status != 403)) {
                    throw;
                }
                next = new List<GameSession>();
            }
            if (generation != gameSessionsRequest || accountAtStart != accountGeneration
                || authority != (disabledGameCloseToken ?? api.SessionToken)) {
                return false;
            }
            // Compares only id, game_id and state, in order, so a reordered list counts as a
            // change.
            bool changedSessionState = !gameSessions.Select(s => new { s.id, s.game_id, s.state })
                .SequenceEqual(next.Select(s => new { s.id, s.game_id, s.state }));
            gameSessions = next;
            if (closingDisabledGame && next.Count == 0) {
                ClearDisabledGameClose();
            }
            // Also reports a change when disabled-game close mode has just ended, even if both
            // lists were empty.
            return changedSessionState
                || closingDisabledGame && disabledGameCloseToken == null;
        }

        private async Task<bool> TryCloseDisabledGameScene() {
            // A null result means no scene was reported; the local record is dropped only when the
            // server returns CLOSED.
            GameSession scene = await programExits.ReportExited();
            if (scene == null) {
                return false;
            }
            if (scene.state == "CLOSED") {
                ForgetGameScene(scene.id);
            }
            return true;
        }

        private async Task CloseGameScene(GameSession session) {
            if (busy || identitySwitching || identityUncertain || ProcessInstance.Running("Game")) {
                return;
            }
            busy = true;
            // Rendering before the await shows the busy state during the request.
            Render();
            try {
                await api.Call<object>(
                    "client/game-sessions/" + session.id + "/close", new { }, true,
                    CancellationToken.None, disabledGameCloseToken);
                ForgetGameScene(session.id);
                notice = UiText.T("场次已关闭。");
                // Closing the last remaining session ends disabled-game close mode.
                if (disabledGameCloseToken != null && gameSessions.Count == 0) {
                    ClearDisabledGameClose();
                }
            } catch (Exception error) {
                notice = UiText.T(error.Message);
            } finally {
                busy = false;
                if (!closing) {
                    Render();
                }
            }
        }
    }
}
