/*
 * Partial window code that drives a resident engine over Post/Get calls: it pushes the runner
 * configuration, resets overlay counters, toggles the connection, starts the runner tunnel, copies
 * its pair code and injects sample events. GteApplyRunnerConfig is serialized by a semaphore and
 * skips work when the engine process and the signal flag match what it last applied.
 * GtePlayPreview records the chosen game, then reapplies that configuration if the engine is
 * running. Several async void handlers catch their own exceptions and show the message in the
 * status text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        /// <summary>
        /// With an initial and maximum count of 1, only one GteApplyRunnerConfig runs at a time,
        /// and later callers wait instead of interleaving their requests.
        /// </summary>
        private readonly SemaphoreSlim gteConfigGate = new SemaphoreSlim(1, 1);

        private async Task GteApplyRunnerConfig()
        {
            // Hold the single config authority until the route has been committed locally.
            await gteConfigGate.WaitAsync();
            try
            {
                bool signal = GteSignalOnly;
                int engine = GteEngine.Proc.Id;
                // The engine is keyed by process id, so a restarted engine forces a reapply even
                // when the flag is unchanged; the initial -1 makes the first call always apply.
                if (gteConfiguredEngine == engine && gteConfiguredSignal == signal) return;
                // The route flag is set before any await, and the finally block clears it even if
                // a request throws.
                gteChangingRoute = true; gteRouteGeneration++; GteKeys.Clear();
                // When the signal is off, placeId is sent as an empty string.
                await GteEngine.Post("runner/config", new Dictionary<string, object> { { "enabled", signal }, { "placeId", signal ? "71880688656931" : "" } });
                var state = await GteEngine.Get("state");
                // If "seq" is absent, the sequence falls back to 0.
                gteSeq = GteData.Int(state, "seq", 0);
                if (!signal) GteRunnerTunnel.Stop();
                // These are recorded only after both requests succeed, so a failed attempt is
                // retried on the next call.
                gteConfiguredEngine = engine; gteConfiguredSignal = signal;
            }
            finally { gteChangingRoute = false; gteConfigGate.Release(); }
        }

        private async Task GtePlayPreview(Game game)
        {
            // Null and non-Roblox selections are ignored.
            if (game == null || game.category != "Roblox") return;
            gteRouteGeneration++; GteKeys.Clear(); gteLikeCounter = 0; gteFollowed.Clear();
            gteState["roblox"] = game.id; if (GteSignalOnly && gteSub == SubPreset) gteSub = SubLive; GteSave(true);
            // Replicate the selected test target into the resident engine.
            if (GteEngine.Running) await GteApplyRunnerConfig();
        }

        private async void GteResetOverlayDisplay(string what)
        {
            // Any value other than "jar" clears the like, gift and diamond totals; "jar" clears
            // only the jar drops.
            if (what != "jar") { gteLikes = 0; gteGifts = 0; gteDiamonds = 0; }
            else gteJarDrops = 0;
            // The preview refreshes before the engine call, so the local reset shows even when the
            // engine is unreachable and the error is swallowed.
            GteRefreshPreview();
            try
            {
                await GteEngine.Post("overlay/reset", new Dictionary<string, object> { { "what", what } });
            }
            catch { }
        }

        private bool gteChangingRoute;
        private int gteConfiguredEngine = -1;
        private bool gteConfiguredSignal;

        private async void GteCodeKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) await GteConnect();
        }

        private async Task GteConnectToggle()
        {
            // While connected or connecting this disconnects; in any other state it connects.
            if (gteStatus == "Connected" || gteStatus == "Connecting") { GteDisconnect(); return; }
            await GteConnect();
        }

        private async void GteStartTestWindows()
        {
            try
            {
                status.Text = AppLanguage.T("กำลังเตรียมการเชื่อมต่อ DRAVOLIARunner…");
                await GteStartEngine();
                // The tunnel starts only after the engine has started; if either step throws, its
                // message goes to the status text.
                await GteRunnerTunnel.Start();
                Render();
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        private async void GteCopyPairCode()
        {
            // When the tunnel is stopped, the code is empty and nothing is copied.
            string code = GteRunnerTunnel.Running ? GteRunnerTunnel.PairCode : "";
            if (code == "") return;
            bool copied = false;
            // A busy clipboard raises ExternalException, so this tries up to 5 times with 150 ms
            // between tries.
            for (int attempt = 0; attempt < 5 && !copied; attempt++)
            {
                try { Clipboard.SetText(code); copied = true; } catch (ExternalException) { }
                if (!copied) await Task.Delay(150);
            }
            status.Text = AppLanguage.T(copied ? "คัดลอกแล้ว • วางรหัสใน Game To Earn ภายในเกม" : "เลือกช่องรหัสแล้วกด Ctrl+C เพื่อคัดลอก");
        }

        private async void GteSendAfterCountdown(Action act)
        {
            status.Text = AppLanguage.T("คลิกหน้าต่างเกมเลย… ส่งใน 3 วินาที");
            // The 3-second pause leaves time to focus the game window before act runs.
            await Task.Delay(3000);
            act();
        }

        private async void GteInjectDemo()
        {
            try
            {
                await GteStartEngine();
                string[][] viewers =
                {
                    new[] { "mali", "Mali 🌸" },
                    new[] { "somchai", "Somchai" },
                    new[] { "nok", "Nok" },
                    new[] { "ploy", "Ploy ✨" },
                    new[] { "ton", "Ton" }
                };
                string[] gifts = { "Rose", "Heart Me", "Doughnut", "GG", "Corgi" };
                var rng = new Random();
                for (int i = 0; i < viewers.Length; i++)
                {
                    // Like amounts fall with position: i=0 gives 600 plus 0–39, and i=4 gives 120
                    // plus 0–39.
                    await GteEngine.Post("test", new Dictionary<string, object> { { "kind", "like" }, { "viewer", viewers[i][0] }, { "name", viewers[i][1] }, { "amount", (5 - i) * 120 + rng.Next(40) }, { "demo", true } });
                    // Gift amounts run 15, 12, 9, 6, 3, each paired with the gift at the same
                    // index.
                    await GteEngine.Post("test", new Dictionary<string, object> { { "kind", "gift" }, { "viewer", viewers[i][0] }, { "name", viewers[i][1] }, { "giftName", gifts[i] }, { "amount", (5 - i) * 3 }, { "demo", true } });
                }
                status.Text = AppLanguage.T("ใส่ข้อมูลตัวอย่างแล้ว (ไม่กดคีย์ในเกม)");
            }
            catch (Exception ex) { status.Text = AppLanguage.T("ทดสอบไม่สำเร็จ: ") + ex.Message; }
        }
    }
}
