/*
 * Bridges the launcher to a local engine through GteEngine's Get and Post calls, and mirrors the
 * engine's LIVE status to the account service. GtePollEvents pulls new events after the gteSeq
 * cursor and hands each to GteHandle, while GteConnect, GteDisconnect and GteOnGameLaunch start,
 * stop and trigger the connection. The methods share gteStatus, gteState, gteSeq and gteListed.
 * GteHeartbeat only reports while gteStatus is "Connected". GteLiveStop clears the listing that
 * GteHeartbeat sets. Most engine and RPC failures are swallowed, so callers see no exceptions from
 * the polling, heartbeat, overlay and stop paths.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DalriVan
{
    /// <summary>DalriVan launcher shell.</summary>
    public partial class LauncherShell : Window
    {
        private async Task GtePollEvents()
        {
            // The gtePolling flag keeps polls from overlapping. The generation snapshot lets a
            // response that arrives after a route change be dropped at the next check instead of
            // being applied to the new route.
            if (gtePolling || gteChangingRoute || !GteEngine.Running) return;
            gtePolling = true;
            int generation = gteRouteGeneration;
            try
            {
                Dictionary<string, object> result = await GteEngine.Get("events?after=" + gteSeq);
                if (generation != gteRouteGeneration) return;

                Dictionary<string, object> runner = GteData.Sub(result, "runner");
                bool paired = GteData.Bool(runner, "paired", false);
                // Re-renders only when the pairing flag actually flips and the Live sub-page of
                // the GTE page is on screen, which avoids a redraw on every poll.
                if (paired != gteRunnerPaired)
                {
                    gteRunnerPaired = paired;
                    if (page == PageGte && gteSub == SubLive) Render();
                }

                object events;
                if (result != null && result.TryGetValue("events", out events) && events is System.Collections.IEnumerable)
                {
                    foreach (object item in (System.Collections.IEnumerable)events)
                    {
                        var ev = item as Dictionary<string, object>;
                        if (ev != null)
                        {
                            // The cursor only moves forward. With gteSeq 5 and events carrying seq
                            // 7 then 6, it ends at 7. An event without seq counts as 0 and leaves
                            // the cursor alone, though GteHandle still runs for every dictionary
                            // item.
                            gteSeq = Math.Max(gteSeq, GteData.Int(ev, "seq", 0));
                            GteHandle(ev);
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Cleared in finally so a thrown or stale poll never blocks later polls.
                gtePolling = false;
            }
        }

        /// <summary>
        /// Runs only when accounts are on, the connection is "Connected" and show_on_web is not set
        /// false (a missing value counts as true). gteListed becomes true only after the RPC
        /// returns without throwing.
        /// </summary>
        private async void GteHeartbeat()
        {
            if (!AccountsOn || gteStatus != "Connected" || !GteData.Bool(gteState, "show_on_web", true)) return;
            try
            {
                Dictionary<string, object> state = await GteEngine.Get("state");
                Dictionary<string, object> host = GteData.Sub(state, "host");
                Account account = AccountService.Current;
                Game game = games.FirstOrDefault(IsRobloxGame);
                // Each field prefers engine data with a fallback. The username comes from the
                // engine state, then the saved state. The name and avatar come from the host
                // entry, then the current account. The game is the first Roblox game's name,
                // otherwise the PageGte value.
                await AccountService.Rpc("live_heartbeat", new Dictionary<string, object>
                {
                    { "p_username", GteData.Str(state, "username", GteData.Str(gteState, "username", "")) },
                    { "p_display", GteData.Str(host, "name", "") != "" ? GteData.Str(host, "name", "") : account.displayName },
                    { "p_avatar", GteData.Str(host, "avatar", "") != "" ? GteData.Str(host, "avatar", "") : (account.avatarUrl ?? "") },
                    { "p_game", game != null ? game.name : PageGte },
                    { "p_title", GteData.Str(host, "title", "") },
                    { "p_viewers", GteData.Int(host, "viewers", 0) }
                });
                gteListed = true;
            }
            catch
            {
            }
        }

        private async Task GteLiveStop()
        {
            // Cleared before the RPC, so the flag reads false even when live_stop fails.
            gteListed = false;
            try
            {
                await AccountService.Rpc("live_stop", null);
            }
            catch
            {
            }
        }

        private async void GtePushOverlay()
        {
            if (!GteEngine.Running) return;
            Dictionary<string, object> win = GteData.Sub(gteState, "win");
            try
            {
                // Missing settings fall back to defaults. With no win entry the overlay gets count
                // 0, max 10, white color, size 64 and label WIN, and jar scale 100.
                await GteEngine.Post("overlay/config", new Dictionary<string, object>
                {
                    { "win", new Dictionary<string, object>
                        {
                            { "count", GteData.Int(win, "count", 0) },
                            { "max", GteData.Int(win, "max", 10) },
                            { "color", GteData.Str(win, "color", "#ffffff") },
                            { "size", GteData.Int(win, "size", 64) },
                            { "label", GteData.Str(win, "label", "WIN") }
                        }
                    },
                    { "jar", new Dictionary<string, object>
                        {
                            { "scale", GteData.Int(gteState, "jar_scale", 100) }
                        }
                    }
                });
            }
            catch
            {
            }
        }

        private async Task GteConnect()
        {
            GteEnsureLoaded();
            // Trim then TrimStart drops surrounding spaces and every leading '@'. " @streamer99 "
            // becomes "streamer99", which passes the 2–24 letter, digit, underscore or dot rule. A
            // rejected name returns before anything is saved or started.
            string user = GteData.Str(gteState, "username", "").Trim().TrimStart('@');
            if (!Regex.IsMatch(user, "^[A-Za-z0-9_.]{2,24}$"))
            {
                status.Text = AppLanguage.T("กรุณาใส่ชื่อ TikTok เช่น @streamer99");
                return;
            }
            GteSave(true);
            try
            {
                await GteStartEngine();
                if (GteSignalOnly) await GteRunnerTunnel.Start();
                // Set only after the engine and tunnel start, so a failure there lands directly in
                // "Error" with the message kept in gteDetail.
                gteStatus = "Connecting";
                GteRefreshStatus();
                await GteEngine.Post("connect", new Dictionary<string, object> { { "username", user } });
            }
            catch (Exception ex)
            {
                gteStatus = "Error";
                gteDetail = ex.Message;
                status.Text = AppLanguage.T("เชื่อมต่อไม่สำเร็จ: ") + ex.Message;
                GteRefreshStatus();
            }
        }

        private async void GteDisconnect()
        {
            try
            {
                await GteEngine.Post("disconnect", null);
            }
            catch
            {
            }
            // Local state is reset whether or not the engine accepted the disconnect.
            GteKeys.Clear();
            gteStatus = "Offline";
            GteLiveWeb(false);
            GteAddLog(AppLanguage.T("ตัดการเชื่อมต่อ TikTok LIVE"), "#88AAC9", "live");
            GteRefreshStatus();
        }

        /// <summary>ส่ง POST /test ไปที่ engine เพื่อทดสอบ event.</summary>
        private async void GteTest(string kind, string gift, int amount)
        {
            try
            {
                // The engine is started here so a test event can be posted without GteConnect
                // having run.
                await GteStartEngine();
                await GteEngine.Post("test", new Dictionary<string, object>
                {
                    { "kind", kind },
                    { "giftName", gift },
                    { "amount", amount },
                    { "comment", "ทดสอบเสียงอ่านแชท" }
                });
            }
            catch (Exception ex)
            {
                status.Text = AppLanguage.T("ทดสอบไม่สำเร็จ: ") + ex.Message;
            }
        }

        private async Task GteOnGameLaunch(Game game)
        {
            GteEnsureLoaded();
            // The preview plays on every launch. The engine and auto-connect steps follow only
            // when gameToEarnWithRoblox is on.
            await GtePlayPreview(game);
            if (!settings.gameToEarnWithRoblox) return;
            await GteStartEngine();
            if (GteSignalOnly) await GteRunnerTunnel.Start();
            // Auto-connects only when not already connected or connecting and a username is saved.
            // GteConnect then applies its own format check.
            if (gteStatus != "Connected" && gteStatus != "Connecting" && GteData.Str(gteState, "username", "") != "")
            {
                await GteConnect();
            }
        }
    }
}
