/*
 * Turns incoming live-stream events (status, gift, like, follow, chat) into running counters, log
 * entries and queued key presses, and builds the Game To Earn page that shows them. GteHandle is
 * the entry point for each event: it updates shared counters such as gteLikes, gteGifts,
 * gteDiamonds, gteJarDrops, gteLikeCounter and gteFollowed, then calls GteRefreshPreview,
 * GteRefreshStatus or GteAddLog to update whatever controls exist. GameToEarnPage clears the
 * cached control references before it rebuilds the page, and the refresh helpers null-check them.
 * That lets events arriving mid-render skip controls that are not there yet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO.Compression;
using Microsoft.Win32;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        // ---- Game To Earn ----
        private void GteHandle(Dictionary<string, object> e)
        {
            // The event kind picks exactly one branch below; an unrecognised kind falls through
            // and changes nothing.
            string kind = GteData.Str(e, "kind", "");
            var preset = GtePreset;
            // One per-key delay from the preset, defaulting to 130 ms, is passed to every Enqueue
            // call in this method.
            int keyDelay = GteData.Int(preset, "key_delay_ms", 130);

            // Demo events only bump the counters and refresh the preview: no log line, no key
            // presses, no win change. Unlike a live gift, the amount here is not clamped to at
            // least 1.
            if (GteData.Bool(e, "demo", false))
            {
                if (kind == "like") gteLikes += GteData.Int(e, "amount", 0);
                if (kind == "gift") { gteGifts += GteData.Int(e, "amount", 0); gteDiamonds += GteData.Int(e, "diamonds", 0); gteJarDrops += GteData.Int(e, "amount", 0); }
                GteRefreshPreview();
                return;
            }
            if (kind == "status")
            {
                // The previous status is kept so the reset below fires only on a transition into
                // Connected.
                string prev = gteStatus;
                gteStatus = GteData.Str(e, "status", gteStatus);
                gteDetail = GteData.Str(e, "detail", "");
                string stText = GteStatusText() + (gteDetail != "" ? " • " + gteDetail : "");
                GteAddLog(stText, gteStatus == "Connected" ? "#48DDAC" : gteStatus == "Error" ? "#FF6B6B" : "#88AAC9", "live");
                // Repeated Connected events keep like progress and the follow set; only a fresh
                // connection starts them over.
                if (gteStatus == "Connected" && prev != "Connected") { gteLikeCounter = 0; gteFollowed.Clear(); }
                // Any status other than Connected drops pending key presses.
                if (gteStatus != "Connected") GteKeys.Clear();
                // Web listing and heartbeat follow the connection state.
                GteLiveWeb(gteStatus == "Connected");
                GteRefreshStatus();
                return;
            }
            if (kind == "gift")
            {
                // A missing, zero or negative amount counts as one gift.
                int amount = Math.Max(1, GteData.Int(e, "amount", 1));
                string name = GteData.Str(e, "giftName", "Gift");
                string raw = GteData.Str(e, "rawName", "");
                gteGifts += amount;
                gteDiamonds += GteData.Int(e, "diamonds", 0);
                gteJarDrops += amount;
                string method = GteData.Str(e, "method", "");
                // Gifts whose detection method starts with "image" get a picture marker in the
                // log.
                string via = method.StartsWith("image") ? " 🖼" : "";
                // The raw name is appended only when it differs from the display name after
                // normalisation.
                GteAddLog("🎁 " + Who(e) + " ส่ง " + name + " x" + amount + via + ((raw != "" && GteData.Norm(raw) != GteData.Norm(name)) ? " (" + raw + ")" : ""), "#FFD84D", "live");
                // Gifts drive the game only when a row is assigned for this gift.
                // Otherwise the gift just shows up in the log.
                var row = gteRows.FirstOrDefault(r => GteData.Norm(r.name) == GteData.Norm(name)) ?? gteRows.FirstOrDefault(r => raw != "" && GteData.Norm(r.name) == GteData.Norm(raw));

                // The row is found by display name first, then by raw name. In signal-only mode
                // gifts are logged and counted but trigger nothing.
                if (!GteSignalOnly && row != null)
                {
                    if (!string.IsNullOrWhiteSpace(row.key))
                    {
                        // For example, a gift x3 mapped to key "x" queues three presses of "x".
                        GteKeys.Enqueue(row.key, amount, keyDelay);
                        GteAddLog("⌨ " + name + " x" + amount + " → กด '" + row.key + "'", "#25F4EE", "cmd");
                    }
                    // The win change scales with the gift count: a row delta of 2 and an amount of
                    // 3 call GteWin(6).
                    if (row.win && row.delta != 0) GteWin(row.delta * amount);
                }
                GteRefreshPreview();
                return;
            }
            if (kind == "like")
            {
                // Like amounts are not clamped, so a missing amount adds 0.
                int add = GteData.Int(e, "amount", 0);
                gteLikes += add;
                if (!GteSignalOnly)
                {
                    if (GteData.Bool(preset, "like_enabled", true))
                    {
                        // The target is forced to at least 1 so the drain loop below always ends.
                        int target = Math.Max(1, GteData.Int(preset, "like_target", 100));
                        string likeKeys = GteData.Str(preset, "like_seq", "v");
                        gteLikeCounter += add;
                        int fires = 0;
                        // Whole targets are drained and the remainder carries over: counter 40
                        // plus 250 likes with target 100 gives 290, then 2 fires, leaving 90.
                        while (gteLikeCounter >= target) { gteLikeCounter -= target; fires++; }
                        // A blank key sequence still drains the counter; it just queues nothing.
                        if (fires > 0 && likeKeys.Trim() != "")
                        {
                            GteKeys.Enqueue(likeKeys, fires, keyDelay);
                            GteAddLog("❤ Like ครบ " + target + " → กด '" + likeKeys + "' x" + fires, "#FF6B9A", "cmd");
                        }
                    }
                }
                GteRefreshPreview();
                return;
            }
            if (kind == "follow")
            {
                // Events without a viewer share the empty string, so under follow_once only the
                // first of them triggers keys.
                string viewer = GteData.Str(e, "viewer", "");
                GteAddLog("👤 " + Who(e) + " ติดตามแล้ว", "#B6D1EE", "live");
                // The follow is logged before this check, so it appears even in signal-only mode.
                if (GteSignalOnly) return;
                if (!GteData.Bool(preset, "follow_enabled", true)) return;
                if (GteData.Bool(preset, "follow_once", true))
                {
                    // Each viewer triggers once per connection, because gteFollowed is cleared
                    // when the status turns Connected.
                    if (gteFollowed.Contains(viewer)) return;
                    gteFollowed.Add(viewer);
                }
                string followKeys = GteData.Str(preset, "follow_seq", "r");
                if (followKeys.Trim() != "")
                {
                    GteKeys.Enqueue(followKeys, 1, keyDelay);
                    GteAddLog("⌨ ติดตาม → กด '" + followKeys + "'", "#25F4EE", "cmd");
                }
                return;
            }
            if (kind == "chat")
            {
                string comment = GteData.Str(e, "comment", "");
                GteAddLog("💬 " + Who(e) + ": " + comment, "#D9E8F7", "live");
                // Chat has no signal-only check; every comment goes to the voice output.
                GteVoice.Say(comment, false);
            }
        }

        // ---- LIVE web + per-minute heartbeat ----
        private void GteLiveWeb(bool live)
        {
            // The timer is created once, on first use, and each 60-second tick sends a heartbeat.
            if (gteBeat == null) { gteBeat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) }; gteBeat.Tick += (s, e) => GteHeartbeat(); }
            // Listing needs a live connection, accounts turned on, and show_on_web (default true).
            if (live && AccountsOn && GteData.Bool(gteState, "show_on_web", true))
            {
                // One heartbeat goes out immediately; the timer then repeats it every minute.
                GteHeartbeat(); gteBeat.Start();
            }
            else
            {
                gteBeat.Stop();
                // The stop call is made only when the stream is currently listed.
                if (gteListed) GteLiveStop();
            }
        }

        private void GteWin(int delta)
        {
            var w = GteData.Sub(gteState, "win");
            int max = GteData.Int(w, "max", 10);
            // The count is kept between 0 and max, and a max of 0 or less means no ceiling. For
            // example, count 9 with delta 3 and max 10 stores 10.
            int now = GteData.Int(w, "count", 0) + delta;
            if (now < 0) now = 0;
            if (max > 0 && now > max) now = max;
            w["count"] = now;
            // A positive delta is shown with an explicit plus sign; a negative one already carries
            // its minus.
            GteAddLog("🏆 Win " + (delta > 0 ? "+" : "") + delta + " = " + now + (max > 0 ? "/" + max : ""), "#FFC94A", "cmd");
            // This sends the new win count to the overlay at once; nothing is sent while the engine
            // is stopped.
            GtePushOverlay();
            GteRefreshPreview();
        }

        private void GteAddLog(string text, string color, string cat)
        {
            // Text is translated when the entry is logged, not when it is displayed.
            var log = new GteLog { at = DateTime.Now, text = AppLanguage.T(text), color = color, cat = cat };
            gteLogs.Add(log);
            // The log keeps the newest 600 entries and drops the oldest first.
            if (gteLogs.Count > 600) gteLogs.RemoveAt(0);
            // A line is added live only while the Log sub-page is showing and the filter is "all"
            // or matches this category. The panel itself is trimmed to 400 lines, separately from
            // the 600-entry store.
            if (gteLogPanel != null && page == PageGte && gteSub == SubLog && (gteFilter == "all" || gteFilter == cat))
            {
                gteLogPanel.Children.Add(GteLogLine(log));
                if (gteLogPanel.Children.Count > 400) gteLogPanel.Children.RemoveAt(0);
                // The view scrolls to the newest line only when the panel sits directly inside a
                // ScrollViewer.
                var scroll = gteLogPanel.Parent as ScrollViewer;
                if (scroll != null) scroll.ScrollToEnd();
            }
        }

        private string GteStatusText()
        {
            switch (gteStatus)
            {
                // The connected text appends the username stored in the page state.
                case "Connected": return AppLanguage.T("เชื่อมต่อแล้ว") + " @" + GteData.Str(gteState, "username", "");
                case "Connecting": return AppLanguage.T("กำลังเชื่อมต่อ…");
                case "Error": return AppLanguage.T("เชื่อมต่อไม่สำเร็จ • จะลองใหม่อัตโนมัติ");
                case "Ended": return AppLanguage.T("LIVE จบแล้ว");
                default: return AppLanguage.T("ยังไม่เชื่อมต่อ");
            }
        }

        private Brush GteStatusBrush()
        {
            if (gteStatus == "Connected") return Ui.Green;
            if (gteStatus == "Connecting") return Ui.Gold;
            if (gteStatus == "Error") return Ui.Red;
            // Ended and unknown statuses use the muted brush.
            return muted;
        }

        private void GteRefreshStatus()
        {
            // The Live sub-page is rebuilt in full; other sub-pages only update the side status
            // label.
            if (page != PageGte) return;
            if (gteSub == SubLive) { Render(); return; }
            if (gteSideStatus != null) { gteSideStatus.Text = GteSideText(); gteSideStatus.Foreground = GteStatusBrush(); }
        }

        private string GteSideText()
        {
            // While the engine is stopped, this text ignores the connection status.
            if (!GteEngine.Running) return "○ " + AppLanguage.T("ระบบ: ยังไม่เริ่ม");
            return "● " + AppLanguage.T("ระบบ: ") + (gteStatus == "Connected" ? GteStatusText() : AppLanguage.T("พร้อมใช้งาน"));
        }

        private void GteRefreshPreview()
        {
            // Both controls may be null between renders, so each is updated only when present.
            if (gtePreview != null) gtePreview.Text = GtePreviewText();
            if (gteJarCount != null) gteJarCount.Text = gteJarDrops + " gifts";
        }

        private string GtePreviewText()
        {
            var w = GteData.Sub(gteState, "win");
            // Counts use thousands separators, and the max is shown only when it is above zero
            // (default 10).
            return "❤  Like: " + gteLikes.ToString("#,0") + "\n" +
                   "🎁  Gift: " + gteGifts.ToString("#,0") + "   💎 " + gteDiamonds.ToString("#,0") + "\n" +
                   "🏆  Win: " + GteData.Int(w, "count", 0) + (GteData.Int(w, "max", 10) > 0 ? " / " + GteData.Int(w, "max", 10) : "");
        }

        // ---- Actions ----







        private Border GCard(UIElement child)
        {
            // Card colours switch between light and dark theme values.
            return new Border
            {
                Background = Light ? Ui.B("#FFFFFF") : Ui.B("#CC0A2640"), BorderBrush = Light ? Ui.B("#C9DCEF") : Ui.B("#24506F"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 14, 18, 16), Margin = new Thickness(0, 0, 0, 12), Child = child
            };
        }

        private TextBlock GTitle(string text)
        {
            var t = Ui.Bold(Line(AppLanguage.T(text), 15));
            t.Margin = new Thickness(0, 0, 0, 10);
            return t;
        }

        private TextBox GInput(string text, double width, Action<string> changed)
        {
            TextBox t = Ui.Input(text, width);
            t.Margin = new Thickness(0, 0, 10, 0);
            t.VerticalAlignment = VerticalAlignment.Center;
            // Every keystroke passes the new text to the callback and marks the preset dirty.
            // Leaving the Preset tab while it is dirty triggers a save.
            t.TextChanged += (s, e) => { changed(t.Text); gteDirty = true; };
            return t;
        }

        private Button GBtn(string text, Brush bg, Action click)
        {
            Button b = Btn(text, bg);
            b.FontSize = 13;
            b.Padding = new Thickness(14, 8, 14, 8);
            b.Margin = new Thickness(0, 0, 8, 0);
            // The caller's action runs on every click, with the event arguments dropped.
            b.Click += (s, e) => click();
            return b;
        }

        private CheckBox GCheck(string text, bool value, Action<bool> changed)
        {
            var c = new CheckBox { Content = AppLanguage.T(text), IsChecked = value, Foreground = Foreground, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 16, 4) };
            // A null check state is treated as unchecked, and any click marks the preset dirty.
            c.Click += (s, e) => { changed(c.IsChecked == true); gteDirty = true; };
            return c;
        }

        private StackPanel GRow(params UIElement[] items)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            // Null items are skipped, so callers can pass optional controls inline.
            foreach (var i in items) if (i != null) p.Children.Add(i);
            return p;
        }

        // Two columns: left + right. Pass a rightWidth of 0 for a flexible second column.
        private Grid GCols(UIElement left, UIElement right, double rightWidth)
        {
            // The left column takes the remaining star width and the middle column is a fixed
            // 12-pixel gap.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            // A rightWidth of 0 or less makes both outer columns star-sized, so they split the
            // space equally.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = rightWidth > 0 ? new GridLength(rightWidth) : new GridLength(1, GridUnitType.Star) });
            g.Children.Add(left);
            Grid.SetColumn(right, 2);
            g.Children.Add(right);
            return g;
        }

        // Gift picture (or a 🎁 fallback).
        private FrameworkElement GiftIcon(string name, double size)
        {
            var gift = GteData.FindGift(name);
            // With no matching gift or no loadable image, the icon falls back to a gift emoji at
            // 70% of the size.
            BitmapImage bmp = gift == null ? null : GteData.Image(gift.file);
            if (bmp != null) return new System.Windows.Controls.Image { Source = bmp, Width = size, Height = size, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            var t = Line("🎁", size * 0.7);
            t.Margin = new Thickness(0, 0, 8, 0);
            return t;
        }

        private void GameToEarnPage()
        {
            GteEnsureLoaded();
            // Signal-only mode has no Preset page, so a saved Preset selection is redirected to
            // Live.
            if (GteSignalOnly && gteSub == SubPreset) gteSub = SubLive;
            // Only start the engine if it didn't report a startup error.
            if (!GteEngine.Running && string.IsNullOrEmpty(GteEngine.LastError)) GteStart();
            // Cached controls from the previous render are cleared so event-driven refreshes skip
            // them until new ones are assigned.
            gteLogPanel = null;
            gtePreview = null;
            gteJarCount = null;
            gtePill = null;

            var frame = new Grid();
            frame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(196) });
            frame.ColumnDefinitions.Add(new ColumnDefinition());

            var side = new Border
            {
                Background = Light ? Ui.B("#E9F1FB") : Ui.B("#9900101E"), BorderBrush = Light ? Ui.B("#C9DCEF") : Ui.B("#1E4566"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10), Margin = new Thickness(0, 0, 16, 0), MinHeight = 560
            };
            var sideGrid = new Grid();
            side.Child = sideGrid;
            var column = new StackPanel();
            sideGrid.Children.Add(column);
            var sideTitle = new StackPanel { Margin = new Thickness(8, 4, 0, 14) };
            sideTitle.Children.Add(Ui.Bold(Line(PageGte, 16)));
            sideTitle.Children.Add(Line("TikTok LIVE → Roblox", 11, muted));
            column.Children.Add(sideTitle);
            // Each tab pairs an icon with a sub-page key, and the translated key doubles as the
            // tab label.
            var gteTabs = new[] { new[] { "((•))", SubLive }, new[] { "☰", SubPreset }, new[] { "▭", SubObs }, new[] { "≡", SubLog } };
            foreach (var s in gteTabs)
            {
                string key = s[1];
                bool chosen = gteSub == key;
                // Signal-only mode has no Preset tab.
                if (GteSignalOnly && key == SubPreset) continue;
                Button item = Btn(s[0] + "   " + AppLanguage.T(key), chosen ? accent : Brushes.Transparent);
                item.HorizontalContentAlignment = HorizontalAlignment.Left;
                item.Padding = new Thickness(14, 11, 8, 11);
                item.Margin = new Thickness(0, 0, 0, 6);
                item.FontWeight = chosen ? FontWeights.Bold : FontWeights.Normal;
                if (chosen) item.Foreground = Brushes.White;
                // The handler captures this iteration's key, so each tab switches to its own
                // sub-page.
                item.Click += (s0, e0) =>
                {
                    // Unsaved preset edits are saved before leaving the Preset tab.
                    if (gteSub == SubPreset && gteDirty) GteSave(true);
                    gteSub = key; Render();
                };
                column.Children.Add(item);
            }
            // The status label shares sideGrid with the tab column, and bottom alignment pins it
            // under the tabs.
            gteSideStatus = Line(GteSideText(), 12, GteStatusBrush());
            gteSideStatus.VerticalAlignment = VerticalAlignment.Bottom;
            gteSideStatus.Margin = new Thickness(10, 0, 0, 6);
            gteSideStatus.TextWrapping = TextWrapping.Wrap;
            sideGrid.Children.Add(gteSideStatus);
            frame.Children.Add(side);

            var content = new StackPanel();
            Grid.SetColumn(content, 1);
            frame.Children.Add(content);
            var crumb = Line("⌂  ›  " + AppLanguage.T(gteSub), 12, muted);
            crumb.Margin = new Thickness(2, 2, 0, 4);
            content.Children.Add(crumb);
            var gteTitleIcon = new Dictionary<string, string> { { SubLive, "((•))" }, { SubPreset, "☰" }, { SubObs, "▭" }, { SubLog, "≡" } };
            // The lookup throws if gteSub is not one of the four sub-page keys.
            var title = Ui.Bold(Line(gteTitleIcon[gteSub] + "  " + AppLanguage.T(gteSub), 26));
            title.Margin = new Thickness(0, 0, 0, 14);
            content.Children.Add(title);

            // When startup failed, an error card is shown. Its retry button clears LastError so
            // GteStart runs again before the page is redrawn.
            if (!GteEngine.Running && !string.IsNullOrEmpty(GteEngine.LastError))
            {
                var err = new StackPanel();
                err.Children.Add(Line(AppLanguage.T("เริ่มระบบ Game To Earn ไม่สำเร็จ: ") + GteEngine.LastError, 13, Ui.Red));
                err.Children.Add(GRow(GBtn("↻  ลองอีกครั้ง", accent, () => { GteEngine.LastError = ""; GteStart(); Render(); })));
                content.Children.Add(GCard(err));
            }

            // Any sub-page value other than Live, Preset or Obs renders the Log page.
            if (gteSub == SubLive) GteLivePage(content);
            else if (gteSub == SubPreset) GtePresetPage(content);
            else if (gteSub == SubObs) GteObsPage(content);
            else GteLogPage(content);

            // The finished two-column frame is added to the shared sections panel.
            sections.Children.Add(frame);
        }
    }
}
