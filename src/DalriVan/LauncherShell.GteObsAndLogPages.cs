/*
 * Builds the Game to Earn pages inside the launcher window: a modal gift picker, the OBS overlay
 * dashboard and the event log, plus a few small helpers. The page builders add controls to a
 * StackPanel they are given. Their handlers write into gteState, call GteSave(true), and then
 * either call GtePushOverlay or rebuild through Render(), so each rebuild reads its settings back
 * from gteState. Link buttons copy a URL only while GteEngine.Running is true. The log page shows
 * gteLogs filtered by gteFilter and limited to the newest 400 matches. Closing the window while
 * busy is cancelled and the running work is cancelled instead.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
    // ── Game to Earn ────────────────────────────────────────────────────────

    // เลือกของขวัญจากคลัง TikTok (มีรูปและราคา) คืน Gift ที่เลือก หรือ null ถ้าปิด
    GteData.Gift GtePickGift(string current)
    {
        // Stays null unless a gift button is clicked, so closing the dialog any other way returns
        // null.
        GteData.Gift chosen = null;
        var win = new Window { Title = AppLanguage.T("เลือกของขวัญ"), Width = 760, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = Light ? Ui.B("#F4F8FF") : Ui.B("#00101F"), Foreground = Foreground, FontFamily = FontFamily };
        var root = new DockPanel { Margin = new Thickness(14) };
        win.Content = root;
        var searchBox = Ui.Input("", double.NaN);
        searchBox.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(searchBox, Dock.Top);
        root.Children.Add(searchBox);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var panel = new WrapPanel();
        scroll.Content = panel;
        root.Children.Add(scroll);
        // Rebuilds the whole grid on each call; the query goes through GteData.Norm, and an empty
        // query lists every gift.
        Action fill = () =>
        {
            panel.Children.Clear();
            string q = GteData.Norm(searchBox.Text);
            int shown = 0;
            foreach (var g in GteData.Gifts)
            {
                // Both the query and the gift name are normalized, and a match is a substring
                // match.
                if (q != "" && !GteData.Norm(g.name).Contains(q)) continue;
                // The pre-increment stops at the 241st match, so at most 240 cells appear; with
                // 500 gifts and an empty query, only the first 240 are shown.
                if (++shown > 240) break;
                var cell = new StackPanel { Width = 104 };
                // When GteData.Image returns null, a gift emoji at size 36 takes the picture's
                // place.
                var img = GteData.Image(g.file);
                if (img != null) cell.Children.Add(new System.Windows.Controls.Image { Source = img, Width = 56, Height = 56, Margin = new Thickness(0, 2, 0, 4) });
                else cell.Children.Add(Line("🎁", 36));
                var name = Line(g.name, 11);
                name.TextAlignment = TextAlignment.Center;
                name.HorizontalAlignment = HorizontalAlignment.Center;
                name.MaxHeight = 30;
                cell.Children.Add(name);
                // The price line is added only for a positive price, so zero-priced gifts show a
                // name alone.
                if (g.price > 0) { var pr = Line("💎 " + g.price, 10, muted); pr.HorizontalAlignment = HorizontalAlignment.Center; cell.Children.Add(pr); }
                // The gift whose normalized name equals the normalized current value is drawn in
                // the accent colour.
                var item = new Button { Content = cell, Margin = new Thickness(4), Padding = new Thickness(4, 6, 4, 6), Background = GteData.Norm(g.name) == GteData.Norm(current) ? accent : Ui.B("#14FFFFFF"), Foreground = Foreground, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
                // Each handler captures its own loop gift, records it and closes the window, which
                // lets ShowDialog return.
                item.Click += delegate { chosen = g; win.Close(); };
                panel.Children.Add(item);
            }
        };
        // The handler is attached first and fill runs once by hand, so the list is populated
        // before any typing.
        searchBox.TextChanged += delegate { fill(); };
        fill();
        searchBox.Focus();
        // ShowDialog blocks until the window closes, so chosen already holds the click result on
        // the next line.
        win.ShowDialog();
        return chosen;
    }

    /// <summary>
    /// Builds a 20×20 tile with two darker 10×10 squares in opposite corners and repeats it in
    /// absolute units, so the squares stay 10 units wide whatever the element size; it stands
    /// behind the preview when the background is transparent.
    /// </summary>
    static Brush Checker()
    {
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Ui.B("#2A3440"), null, new RectangleGeometry(new Rect(0, 0, 20, 20))));
        drawing.Children.Add(new GeometryDrawing(Ui.B("#202833"), null, new RectangleGeometry(new Rect(0, 0, 10, 10))));
        drawing.Children.Add(new GeometryDrawing(Ui.B("#202833"), null, new RectangleGeometry(new Rect(10, 10, 10, 10))));
        var brush = new DrawingBrush(drawing);
        brush.TileMode = TileMode.Tile;
        brush.Viewport = new Rect(0, 0, 20, 20);
        brush.ViewportUnits = BrushMappingMode.Absolute;
        return brush;
    }

    // ── แดชบอร์ด OBS ────────────────────────────────────────────────────────
    void GteObsPage(StackPanel content)
    {
        // An empty string here means a transparent background; any other value is used as a
        // colour.
        string bg = GteData.Str(gteState, "obs_bg", "");
        string previewKind = GteData.Str(gteState, "obs_preview", "likers");
        // Falls back to likers when the saved kind matches no widget, which keeps the First lookup
        // further down from throwing.
        if (!GteWidgets.Any(x => x[0] == previewKind)) previewKind = "likers";

        var left = new StackPanel();
        left.Children.Add(GTitle("วิดเจ็ต"));
        // Each widget entry is a string array: kind, label text, button background and text/border
        // colour, in that order.
        foreach (var w in GteWidgets)
        {
            string kind = w[0], label = AppLanguage.T(w[1]);
            // Marks the widget being previewed; its button gets a thicker white border.
            bool block1 = kind == previewKind;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameBtn = Btn(label, Ui.B(w[2]));
            nameBtn.Foreground = Ui.B(w[3]); nameBtn.FontWeight = FontWeights.Bold;
            nameBtn.Padding = new Thickness(12, 10, 12, 10);
            nameBtn.HorizontalContentAlignment = HorizontalAlignment.Left;
            nameBtn.BorderBrush = block1 ? Brushes.White : Ui.B(w[3]);
            nameBtn.BorderThickness = new Thickness(block1 ? 2.5 : 1);
            nameBtn.ToolTip = AppLanguage.T("ดูตัวอย่าง");
            // Saves the chosen preview kind and re-renders, so the right-hand card shows that
            // widget.
            nameBtn.Click += delegate { gteState["obs_preview"] = kind; GteSave(true); Render(); };
            row.Children.Add(nameBtn);

            var linkBtn = GBtn("🔗 OBS", Ui.B("#193B58"), delegate
            {
                // Without a running engine, only the status text changes and nothing is copied.
                if (!GteEngine.Running) { status.Text = AppLanguage.T("ระบบ Game To Earn ยังไม่พร้อม"); return; }
                // chk_obs is set only after the clipboard call succeeds; a clipboard exception is
                // swallowed and leaves state unchanged.
                try { System.Windows.Clipboard.SetText(GteEngine.OverlayUrl(kind, bg)); gteState["chk_obs"] = true; GteSave(true); status.Text = AppLanguage.T("คัดลอกลิงก์แล้ว: ") + label + AppLanguage.T(" • วางใน OBS (Sources → Browser)"); }
                catch { }
            });
            linkBtn.Margin = new Thickness(8, 0, 0, 0);
            linkBtn.ToolTip = AppLanguage.T("คัดลอกลิงก์สำหรับ OBS Browser Source");
            Grid.SetColumn(linkBtn, 1);
            row.Children.Add(linkBtn);

            var tiktokBtn = GBtn("🎵 TikTok", Ui.B("#FE2C55"), delegate
            {
                if (!GteEngine.Running) { status.Text = AppLanguage.T("ระบบ Game To Earn ยังไม่พร้อม"); return; }
                try { System.Windows.Clipboard.SetText(GteEngine.TikTokOverlayUrl(kind, bg)); gteState["chk_obs"] = true; GteSave(true); status.Text = AppLanguage.T("คัดลอกลิงก์แล้ว: ") + label + AppLanguage.T(" • TikTok LIVE Studio: เพิ่มแหล่ง → Link วางลิงก์ ตั้งขนาด 400×600 • เปิด Launcher ไว้ระหว่างไลฟ์"); }
                catch { }
            });
            tiktokBtn.Margin = new Thickness(6, 0, 0, 0);
            tiktokBtn.ToolTip = AppLanguage.T("คัดลอกลิงก์ https สำหรับ TikTok LIVE Studio (แหล่ง Link)");
            Grid.SetColumn(tiktokBtn, 2);
            row.Children.Add(tiktokBtn);

            var win = GBtn("🪟 หน้าต่าง", Ui.B("#14375A"), delegate
            {
                // Window mode substitutes green when the link background is transparent and does
                // not check GteEngine.Running.
                GteOverlayWindow.Show(kind, label.Trim(), (bg == "") ? "#00FF00" : bg);
                gteState["chk_obs"] = true; GteSave(true);
                status.Text = AppLanguage.T("เปิดหน้าต่างแล้ว • ใน TikTok LIVE Studio เพิ่ม Window Capture → เลือก DRAVOLIA Overlay");
            });
            win.Margin = new Thickness(6, 0, 0, 0);
            win.ToolTip = AppLanguage.T("เปิดเป็นหน้าต่างให้ TikTok LIVE Studio / OBS จับภาพ (Window Capture) • คลิกขวาที่หน้าต่างเพื่อเปลี่ยนพื้นหลัง/ปิด");
            Grid.SetColumn(win, 3);
            row.Children.Add(win);
            left.Children.Add(row);
        }

        var backgroundBox = new ComboBox { Width = 200 };
        backgroundBox.Items.Add(AppLanguage.T("พื้นหลังโปร่งใส"));
        backgroundBox.Items.Add(AppLanguage.T("พื้นหลังเขียว (Chroma)"));
        // The index is derived from bg: empty gives 0, and any other stored colour gives 1.
        backgroundBox.SelectedIndex = (bg == "") ? 0 : 1;
        // SelectedIndex is set before this handler is attached, so building the page does not
        // trigger a save and re-render.
        backgroundBox.SelectionChanged += delegate { gteState["obs_bg"] = (backgroundBox.SelectedIndex == 1) ? "#00ff00" : ""; GteSave(true); Render(); };
        left.Children.Add(GRow(new UIElement[] { Line(AppLanguage.T("พื้นหลังลิงก์"), 12, muted), new Border { Width = 8 }, backgroundBox }));

        var note = Line(AppLanguage.T("หน้าต่างใช้พื้นเขียวเสมอ (คลิกขวาเปลี่ยนได้) • ใช้ Chroma Key ลบสีเขียวในโปรแกรมไลฟ์"), 11, muted);
        note.TextWrapping = TextWrapping.Wrap; note.Margin = new Thickness(0, 6, 0, 0);
        left.Children.Add(note);

        var right = new StackPanel();
        var widget = GteWidgets.First(x => x[0] == previewKind);
        right.Children.Add(GTitle(AppLanguage.T("ตัวอย่างผลลัพธ์: ") + AppLanguage.T(widget[1]).Trim()));
        // Preview height depends on the kind: win 160, stats 120, jar 400, and every other kind
        // 380.
        double previewHeight = (previewKind == "win") ? 160 : (previewKind == "stats") ? 120 : (previewKind == "jar") ? 400 : 380;
        var preview = new GteOverlayView(previewKind);
        // A transparent setting shows the checker pattern; otherwise the stored colour fills the
        // preview.
        right.Children.Add(new Border { Height = previewHeight, CornerRadius = new CornerRadius(10), ClipToBounds = true, BorderBrush = Ui.B("#1E4566"), BorderThickness = new Thickness(1), Background = (bg == "") ? Checker() : Ui.B(bg), Child = preview });
        // The message is chosen once when the page is built and changes only on the next render.
        var livePrevStatus = Line(GteEngine.Running ? AppLanguage.T("แสดงผลจริงจาก LIVE • อัปเดตทุก 0.5 วินาที") : AppLanguage.T("ระบบยังไม่พร้อม • รอสักครู่"), 11, muted);
        livePrevStatus.Margin = new Thickness(0, 6, 0, 0);
        right.Children.Add(livePrevStatus);
        // The clear button resets the likers, gifters and jar displays one after another.
        right.Children.Add(GRow(new UIElement[] { GBtn("✨ ใส่ข้อมูลตัวอย่าง", accent, GteInjectDemo), GBtn("🗑 ล้างยอด", Ui.B("#4A0000"), delegate { GteResetOverlayDisplay("likers"); GteResetOverlayDisplay("gifters"); GteResetOverlayDisplay("jar"); }) }));

        content.Children.Add(GCols(GCard(left), GCard(right), 360));

        // win2 is the "win" sub-dictionary of gteState; the handlers below change it in place and
        // then save the whole state.
        var win2 = GteData.Sub(gteState, "win");
        var winPanel = new StackPanel();
        winPanel.Children.Add(GTitle("นับ Win"));
        gtePreview = new TextBlock { Text = GtePreviewText(), FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Foreground, LineHeight = 24, Margin = new Thickness(0, 0, 0, 8) };
        winPanel.Children.Add(gtePreview);
        // Reset, like the −/+ buttons' GteWin, refreshes the preview text through
        // GteRefreshPreview rather than a full Render.
        winPanel.Children.Add(GRow(new UIElement[] { GBtn("−", Ui.B("#193B58"), delegate { GteWin(-1); }), GBtn("+", Ui.B("#193B58"), delegate { GteWin(1); }), GBtn("รีเซ็ต", Ui.B("#4A0000"), delegate { win2["count"] = 0; GteSave(true); GtePushOverlay(); GteRefreshPreview(); }) }));
        int maxV = GteData.Int(win2, "max", 10);
        // Only non-negative integers are accepted; any other text is ignored and the previous
        // maximum stays saved.
        var maxBox = GInput(maxV.ToString(), 56, delegate(string v) { int x; if (int.TryParse(v, out x) && x >= 0) { win2["max"] = x; GteSave(true); GtePushOverlay(); GteRefreshPreview(); } });
        int sizeV = GteData.Int(win2, "size", 64);
        // Size must be between 12 and 200 inclusive, and unlike max it does not refresh the
        // preview text.
        var sizeBox = GInput(sizeV.ToString(), 56, delegate(string v) { int x; if (int.TryParse(v, out x) && x >= 12 && x <= 200) { win2["size"] = x; GteSave(true); GtePushOverlay(); } });
        winPanel.Children.Add(GRow(new UIElement[] { Line(AppLanguage.T("สูงสุด"), 12, muted), new Border { Width = 6 }, maxBox, Line(AppLanguage.T("ขนาด"), 12, muted), new Border { Width = 6 }, sizeBox }));
        var colours = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        colours.Children.Add(Line(AppLanguage.T("สี"), 12, muted));
        foreach (string col in new[] { "#FFFFFF", "#FFD700", "#FF4F9A", "#25F4EE", "#48DDAC", "#FF6B3D" })
        {
            // The comparison ignores case, so the default "#ffffff" highlights the "#FFFFFF"
            // swatch.
            bool isCur = GteData.Str(win2, "color", "#ffffff").Equals(col, StringComparison.OrdinalIgnoreCase);
            var swatch = new Button { Width = 26, Height = 26, Margin = new Thickness(8, 0, 0, 0), Background = Ui.B(col), BorderBrush = isCur ? accent : Brushes.Transparent, BorderThickness = new Thickness(3), Cursor = Cursors.Hand };
            // Re-rendering is what moves the accent border to the newly chosen swatch.
            swatch.Click += delegate { win2["color"] = col; GteSave(true); GtePushOverlay(); Render(); };
            colours.Children.Add(swatch);
        }
        winPanel.Children.Add(colours);

        // ของขวัญเข้าแก้ว
        var jarPanel = new StackPanel();
        jarPanel.Children.Add(GTitle("แก้วโหลของขวัญ"));
        var pct = Line(GteData.Int(gteState, "jar_scale", 100) + "%", 15, Ui.Gold); pct.FontWeight = FontWeights.Bold; pct.Width = 56;
        // The jar scale is a percentage from 40 to 200, defaulting to 100.
        var slider = new Slider { Minimum = 40, Maximum = 200, Value = GteData.Int(gteState, "jar_scale", 100), Width = 200, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 12, 0) };
        // Updates state and label on every change without saving; the cast truncates, so 87.6
        // becomes 87%.
        slider.ValueChanged += delegate { gteState["jar_scale"] = (int)slider.Value; pct.Text = (int)slider.Value + "%"; };
        // Saving and pushing wait for the mouse release, so a drag costs one save rather than one
        // per step.
        slider.PreviewMouseUp += delegate { GteSave(true); GtePushOverlay(); };
        jarPanel.Children.Add(GRow(new UIElement[] { Line("Scale", 13, muted), slider, pct }));
        // Kept in the gteJarCount field, with its text built from gteJarDrops when the page
        // renders.
        gteJarCount = Line(gteJarDrops + " gifts", 13, muted);
        jarPanel.Children.Add(GRow(new UIElement[] { GBtn("⚗ Test Drop", Ui.B("#14375A"), delegate { GteTestDrop(); }), GBtn("🗑 Clear", Ui.B("#5A1010"), delegate { GteResetOverlayDisplay("jar"); }), gteJarCount }));
        content.Children.Add(GCols(GCard(winPanel), GCard(jarPanel), 360));

        var useCard = new StackPanel();
        useCard.Children.Add(GTitle("ใช้กับ TikTok LIVE Studio / OBS"));
        foreach (string line in new[] {
            "TikTok LIVE Studio (แนะนำ): กด 🪟 หน้าต่าง → ใน LIVE Studio เพิ่มแหล่ง \"Window Capture / จับหน้าต่าง\" → เลือก DRAVOLIA Overlay → ใช้ Chroma Key สีเขียว",
            "TikTok LIVE Studio แบบลิงก์: กด 🔗 ลิงก์ → เพิ่มแหล่ง \"Link\" วางลิงก์ (ถ้าภาพเล็กหรือไม่ขึ้น ให้ใช้แบบหน้าต่างแทน)",
            "OBS: กด 🔗 ลิงก์ → Sources → Browser → วางลิงก์ กว้าง 400 สูง 600 (พื้นหลังโปร่งใสใช้ได้เลย)",
            "ต้องเปิด Launcher ค้างไว้ระหว่างไลฟ์ ลิงก์และหน้าต่างจะอัปเดตเองตาม LIVE" })
        {
            var l = Line("• " + AppLanguage.T(line), 13, muted); l.TextWrapping = TextWrapping.Wrap; l.Margin = new Thickness(0, 3, 0, 3); useCard.Children.Add(l);
        }
        content.Children.Add(GCard(useCard));
    }

    /// <summary>
    /// Renders one log entry as a 24-hour timestamp in muted blue followed by the entry text in its
    /// own colour.
    /// </summary>
    UIElement GteLogLine(GteLog l)
    {
        var t = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        t.Inlines.Add(new Run("[" + l.at.ToString("HH:mm:ss") + "] ") { Foreground = Ui.B("#7F9BB5") });
        Brush brush;
        // If Ui.B throws on the entry's colour string, the text falls back to white instead of
        // breaking the page.
        try { brush = Ui.B(l.color); } catch { brush = Brushes.White; }
        t.Inlines.Add(new Run(l.text) { Foreground = brush });
        return t;
    }

    void GteLogPage(StackPanel content)
    {
        var top = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        var leftF = new StackPanel { Orientation = Orientation.Horizontal };
        leftF.Children.Add(Line(AppLanguage.T("ตัวกรอง:"), 13, muted));
        // Each option pairs a filter key, compared against each log entry's cat, with its button
        // label.
        foreach (var option in new[] { new[] { "all", "ทั้งหมด" }, new[] { "live", "LIVE" }, new[] { "cmd", "คำสั่ง" } })
        {
            string key = option[0];
            bool on = gteFilter == key;
            var filterButton = Btn(option[1], on ? accent : Brushes.Transparent);
            filterButton.BorderBrush = on ? accent : Ui.B("#3A6A92"); filterButton.BorderThickness = new Thickness(1);
            filterButton.Padding = new Thickness(16, 6, 16, 6); filterButton.Margin = new Thickness(10, 0, 0, 0);
            if (on) filterButton.Foreground = Brushes.White;
            // Changes the filter and re-renders, which rebuilds the list from gteLogs.
            filterButton.Click += delegate { gteFilter = key; Render(); };
            leftF.Children.Add(filterButton);
        }
        top.Children.Add(leftF);
        var clearButton = Btn("🗑  ล้าง", Brushes.Transparent);
        clearButton.BorderBrush = Ui.B("#3A6A92"); clearButton.BorderThickness = new Thickness(1);
        clearButton.HorizontalAlignment = HorizontalAlignment.Right;
        clearButton.Padding = new Thickness(14, 6, 14, 6);
        // Empties the shared log list, not just the view, then re-renders.
        clearButton.Click += delegate { gteLogs.Clear(); Render(); };
        top.Children.Add(clearButton);
        content.Children.Add(top);

        gteLogPanel = new StackPanel();
        // "all" matches every entry; any other key keeps only entries with that exact category.
        var shownLogs = gteLogs.Where(x => gteFilter == "all" || x.cat == gteFilter).ToList();
        // Keeps the newest 400 matches: with 1000 matches Skip(600) applies, and with 250 it is
        // Skip(0).
        foreach (var l in shownLogs.Skip(Math.Max(0, shownLogs.Count - 400)))
            gteLogPanel.Children.Add(GteLogLine(l));
        // The placeholder depends on the unfiltered list, so a filter that hides every entry
        // leaves the panel blank.
        if (gteLogs.Count == 0)
            gteLogPanel.Children.Add(Line(AppLanguage.T("ยังไม่มีเหตุการณ์ • เชื่อมต่อ LIVE หรือกดทดสอบในหน้าเชื่อมต่อ LIVE"), 13, muted));

        var sv = new ScrollViewer { Content = gteLogPanel, Height = 470, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        content.Children.Add(new Border { Background = Ui.B("#05101A"), BorderBrush = Ui.B("#1E4566"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12, 16, 12), Child = sv });
        // Scrolling waits for Loaded because the content height is known only after layout; the
        // newest entries sit at the bottom.
        sv.Loaded += delegate { sv.ScrollToEnd(); };
    }

    /// <summary>
    /// While busy, the close is refused, the cancellation source is signalled and the user is asked
    /// to close again; otherwise the window closes normally.
    /// </summary>
    void ShellClosing(object s, System.ComponentModel.CancelEventArgs e) { if (busy) { e.Cancel = true; cancellation.Cancel(); status.Text = AppLanguage.T("กำลังยกเลิก กรุณารอแล้วปิดอีกครั้ง"); } }




    long? CurrentAgentTarget() { return agentTarget; }


    /// <summary>
    /// An entry counts as unredeemed when J.T finds no value for "redeemed_at".
    /// </summary>
    static bool IsUnredeemed(Dictionary<string, object> c) { return J.T(c, "redeemed_at") == null; }

    /// <summary>
    /// Switches the admin view to the agent withdrawal tab and rebuilds.
    /// </summary>
    void OpenAgentWithdrawals(object x, RoutedEventArgs e) { adminTab = "ถอนเงินตัวแทน"; Render(); }
    /// <summary>
    /// Opens the orders tab already filtered to orders awaiting review.
    /// </summary>
    void OpenOrdersForReview(object x, RoutedEventArgs e) { adminTab = "คำสั่งซื้อ"; adminOrderFilter = "review"; Render(); }


    /// <summary>
    /// A game is the Roblox one when its id equals the id saved under "roblox" in gteState.
    /// </summary>
    bool IsRobloxGame(Game g) { return g.id == GteData.Str(gteState, "roblox", ""); }
    }
}
