/*
 * Builds the two Game To Earn pages of the launcher shell into a caller-supplied StackPanel. The
 * first is the live page, with the TikTok connection, the preset or DRAVOLIARunner choice, the
 * Roblox target, a checklist and delayed test buttons. The second is the preset editor, a preset
 * list beside a command table that maps follow, like and gift events to key sequences. Both pages
 * are rebuilt from shared fields such as gteState, gtePresets, gteIdx and gteRows. Most handlers
 * change those fields and then call GteSave and Render, so the page is drawn again from the new
 * state. Preset switching, creation and copying call GteFlush before GteSelect changes gteIdx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DalriVan
{
    public partial class LauncherShell
    {
        private void GteLivePage(StackPanel content)
        {
            // Connecting counts as on, just like Connected. This locks the username box and turns
            // the button into a disconnect button while an attempt is still pending.
            bool on = gteStatus is "Connected" or "Connecting";
            var col1 = new StackPanel();
            col1.Children.Add(GTitle("เชื่อมต่อ TikTok LIVE"));
            // The box shows the stored name with an "@" in front. On edit, it stores the value
            // trimmed and without leading "@" characters, so typing " @@abc " stores "abc".
            var user = GInput(GteData.Str(gteState, "username", "") == "" ? "" : "@" + GteData.Str(gteState, "username", ""), 260, v => gteState["username"] = v.Trim().TrimStart('@'));
            user.ToolTip = "@ชื่อผู้ใช้"; user.IsEnabled = !on;
            // Pressing Enter in the username box runs the same toggle as the button.
            user.KeyDown += async (s, e) => { if (e.Key != Key.Enter) return; await GteConnectToggle(); };
            var connect = GBtn(on ? "ตัดการเชื่อมต่อ" : "เชื่อมต่อ", on ? Ui.B("#7F1D1D") : accent, async () => await GteConnectToggle());
            connect.FontWeight = FontWeights.Bold; connect.Padding = new Thickness(22, 9, 22, 9);
            col1.Children.Add(GRow(user, connect));

            var col2 = new StackPanel();
            col2.Children.Add(GTitle("สถานะการเชื่อมต่อ"));
            // The pill is kept in the gtePill field, so each Render replaces it with a new Border
            // that matches the current status.
            gtePill = new Border
            {
                CornerRadius = new CornerRadius(10), BorderBrush = GteStatusBrush(), BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 7, 12, 7), HorizontalAlignment = HorizontalAlignment.Left,
                Child = Line((gteStatus == "Connected" ? "● " : "○ ") + GteStatusText(), 13, GteStatusBrush())
            };
            col2.Children.Add(gtePill);
            // The detail line appears only for an Error status with a non-empty message. Any other
            // gteDetail text, such as the countdown set by GteDelayed, is not shown here.
            if (gteDetail != "" && gteStatus == "Error")
            {
                var detail = Line(gteDetail, 11, muted);
                detail.Margin = new Thickness(0, 6, 0, 0);
                col2.Children.Add(detail);
            }
            content.Children.Add(GCols(GCard(col1), GCard(col2), 250));

            var col3 = new StackPanel();
            // Signal-only presets show a DRAVOLIARunner note instead of the preset picker. Further
            // down they also skip the preset and voice checks and the test card.
            if (GteSignalOnly)
            {
                col3.Children.Add(GTitle("DRAVOLIARunner • สัญญาณเข้าเกม"));
                var runnerNote = Line(AppLanguage.T("ตั้งค่าของขวัญและสกิลในเกม DRAVOLIARunner"), 13, muted);
                runnerNote.TextWrapping = TextWrapping.Wrap;
                col3.Children.Add(runnerNote);
            }
            else
            {
                col3.Children.Add(GTitle("Preset ที่เลือก"));
                var pick = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
                for (int i = 0; i < gtePresets.Count; i++) pick.Items.Add((i + 1) + ". " + GteData.Str(gtePresets[i], "name", "Preset"));
                pick.SelectedIndex = gteIdx;
                // A SelectedIndex of -1 is ignored. GteFlush runs while gteIdx still points at the
                // old preset, and only then does GteSelect switch, save and redraw.
                pick.SelectionChanged += (s, e) => { if (pick.SelectedIndex < 0) return; GteFlush(); GteSelect(pick.SelectedIndex); GteSave(true); Render(); };
                col3.Children.Add(pick);
            }
            var col4 = new StackPanel();
            col4.Children.Add(GTitle("เป้าหมาย (Roblox)"));
            // Only games in the "Roblox" category can be chosen, and the combo box indexes line up
            // with this filtered list.
            var maps = games.Where(g => g.category == "Roblox").ToList();
            var mapBox = new ComboBox { Width = 165, Margin = new Thickness(0, 0, 8, 0) };
            foreach (var m in maps) mapBox.Items.Add(m.name);
            string lastMap = GteData.Str(gteState, "roblox", "");
            // FindIndex gives -1 when the saved id is empty or unknown, and Math.Max turns that
            // into 0, the first map. The handler is attached on the next line, after this initial
            // selection, so setting it does not trigger a save.
            mapBox.SelectedIndex = Math.Max(0, maps.FindIndex(m => m.id == lastMap));
            // The map id is stored, not the display name, so a saved choice is restored by id on
            // the next render.
            mapBox.SelectionChanged += (s, e) => { if (mapBox.SelectedIndex >= 0) { gteState["roblox"] = maps[mapBox.SelectedIndex].id; GteSave(true); } };
            var open = GBtn("▶ เปิด", accent, () =>
            {
                int i = mapBox.SelectedIndex; if (i < 0) return;
                var g = maps[i];
                OpenRoblox(g);
                status.Text = AppLanguage.T("กำลังเปิด " + g.name);
            });
            col4.Children.Add(GRow(GameIcon(26, true), mapBox, open));
            content.Children.Add(GCols(GCard(col3), GCard(col4), 330));
            if (GteSignalOnly) GteRunnerCard(content);

            var col5 = new StackPanel();
            col5.Children.Add(GTitle("ก่อนเริ่ม LIVE"));
            // This check only mirrors the connection state. It is disabled and its callback does
            // nothing, so the user cannot tick it.
            var tikTokCheck = GCheck("เชื่อมต่อ TikTok LIVE ด้วย @ชื่อผู้ใช้", gteStatus == "Connected", _ => { });
            tikTokCheck.IsEnabled = false;
            col5.Children.Add(tikTokCheck);
            if (!GteSignalOnly)
                col5.Children.Add(GCheck("เลือก Preset ที่ต้องการใช้งาน", GteData.Bool(gteState, "chk_preset", false), v => { gteState["chk_preset"] = v; GteSave(true); }));
            if (!GteSignalOnly)
                col5.Children.Add(GCheck("ตั้งค่าระยะหน่วงและเสียงอ่าน (ถ้าต้องการ)", GteData.Bool(gteState, "chk_voice", false), v => { gteState["chk_voice"] = v; GteSave(true); }));
            col5.Children.Add(GCheck("เปิดหน้า OBS และทดสอบก่อนเริ่ม LIVE", GteData.Bool(gteState, "chk_obs", false), v => { gteState["chk_obs"] = v; GteSave(true); }));
            // Defaults to true when unset. Toggling it saves and then calls GteLiveWeb with the
            // current Connected state, so the change takes effect without reconnecting.
            var webIdle = GCheck("แสดงบนเว็บ DalriVan ว่ากำลังไลฟ์ (รูปโปรไฟล์ + ลิงก์ไปหน้าไลฟ์)",
                GteData.Bool(gteState, "show_on_web", true), v => { gteState["show_on_web"] = v; GteSave(true); GteLiveWeb(gteStatus == "Connected"); });
            webIdle.Margin = new Thickness(0, 10, 0, 0);
            col5.Children.Add(webIdle);
            // This option lives in the app settings, not in gteState, so it is saved through
            // Save() rather than GteSave.
            var autoRb = GCheck("เปิดแมพ Roblox แล้วเชื่อมต่อ TikTok ให้อัตโนมัติ",
                settings.gameToEarnWithRoblox, v => { settings.gameToEarnWithRoblox = v; Save(); });
            autoRb.Margin = new Thickness(0, 2, 0, 0);
            col5.Children.Add(autoRb);
            content.Children.Add(GCard(col5));
            // Signal-only presets end the page here, before the key test card.
            if (GteSignalOnly) return;

            var test = new StackPanel();
            test.Children.Add(GTitle("ทดสอบโดยไม่ต้องไลฟ์"));
            var note = Line(AppLanguage.T("คลิกหน้าต่าง Roblox ภายใน 3 วินาทีหลังกด เพื่อดูว่าคีย์ทำงาน"), 12, muted);
            note.Margin = new Thickness(0, 0, 0, 8);
            test.Children.Add(note);
            // The gift test uses the first row with a non-blank key and falls back to the name
            // "Rose" when there is none. The like test sends like_target, clamped to at least 1.
            // The voice test speaks at once with no delay.
            test.Children.Add(GRow(
                GBtn("🎁 ของขวัญ", Ui.B("#3B2A00"), () => { var r = gteRows.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.key)); GteDelayed(() => GteTest("gift", r?.name ?? "Rose", 1)); }),
                GBtn("❤ Like", Ui.B("#4A1030"), () => GteDelayed(() => GteTest("like", "", Math.Max(1, GteData.Int(GtePreset, "like_target", 100))))),
                GBtn("👤 ติดตาม", Ui.B("#193B58"), () => GteDelayed(() => GteTest("follow", "", 1))),
                GBtn("💬 เสียงอ่าน", Ui.B("#193B58"), () => GteVoice.Say(AppLanguage.T("ทดสอบเสียงอ่านแชท"), true))));
            content.Children.Add(GCard(test));
        }

        /// <summary>การ์ดสำหรับ preset signal-only: เชื่อมกับ DRAVOLIARunner แทน Roblox keys</summary>
        private void GteRunnerCard(StackPanel content)
        {
            // Holds the DRAVOLIARunner pairing controls. The code box and the copy button only
            // have content or are enabled while GteRunnerTunnel.Running is true.
            var card = new StackPanel();
            card.Children.Add(GTitle("เชื่อม Game To Earn กับ DRAVOLIARunner"));
            var note = Line(AppLanguage.T("คัดลอกรหัสจับคู่ → ในเกมกดรูปเฟือง → Game To Earn → จับคู่"), 13, muted);
            note.TextWrapping = TextWrapping.Wrap;
            card.Children.Add(note);
            card.Children.Add(Line(AppLanguage.T(gteRunnerPaired ? "เชื่อมแล้วเฉพาะห้อง DRAVOLIARunner ของคุณ" : "รอจับคู่ห้อง DRAVOLIARunner"), 13, gteRunnerPaired ? Ui.Green : Ui.Gold));
            // A read-only TextBox, so the pair code can still be selected and copied by hand.
            var code = new TextBox
            {
                Text = GteRunnerTunnel.Running ? GteRunnerTunnel.PairCode : "",
                IsReadOnly = true, MinWidth = 220, MaxWidth = 560, Padding = new Thickness(8),
                Margin = new Thickness(0, 8, 0, 8), Background = Ui.B("#102F49"),
                Foreground = Brushes.White, BorderBrush = muted, FontSize = 11
            };
            // Selecting everything on focus lets one click followed by Ctrl+C copy the whole code.
            code.GotKeyboardFocus += (s, e) => code.SelectAll();
            card.Children.Add(code);
            var create = GBtn("สร้างรหัสจับคู่", accent, () => GteStartTestWindows());
            var copy = GBtn("คัดลอกรหัสจับคู่", Ui.B("#166534"), () => GteCopyPairCode());
            copy.IsEnabled = GteRunnerTunnel.Running;
            card.Children.Add(GRow(create, copy));
            content.Children.Add(GCard(card));
        }

        /// <summary>
        /// async void fire-and-forget. Each click starts its own independent 3-second wait and
        /// nothing cancels it. The action runs afterwards on the captured UI context, giving the
        /// user time to focus the Roblox window.
        /// </summary>
        private async void GteDelayed(Action a)
        {
            gteDetail = AppLanguage.T("คลิกเกมภายใน 3 วินาที…"); Render(); status.Text = gteDetail;
            await System.Threading.Tasks.Task.Delay(3000);
            a();
        }

        private void GtePresetPage(StackPanel content)
        {
            // p is the preset selected at render time. The name and command inputs below write
            // straight into this dictionary.
            var p = GtePreset;
            // รายการ preset
            var left = new StackPanel();
            left.Children.Add(GTitle("รายการ Preset"));
            var create = GBtn("+  สร้าง Preset", accent, () =>
            {
                GteFlush();
                // The name comes from the current count, so with 3 presets the new one is "Preset
                // 4". The new preset is then selected as the last index.
                gtePresets.Add(GteData.NewPreset("Preset " + (gtePresets.Count + 1)));
                GteSelect(gtePresets.Count - 1);
                GteSave(true);
                Render();
            });
            create.HorizontalAlignment = HorizontalAlignment.Stretch;
            create.HorizontalContentAlignment = HorizontalAlignment.Center;
            create.Margin = new Thickness(0, 0, 0, 10);
            left.Children.Add(create);
            for (int i = 0; i < gtePresets.Count; i++)
            {
                // idx copies the loop variable so that each click handler captures its own index,
                // not the shared i.
                int idx = i; bool active = (i == gteIdx);
                string label = (i + 1) + ". " + GteData.Str(gtePresets[i], "name", "Preset") + (active ? "   ✓" : "");
                var b = Btn(label, active ? accent : Ui.B("#14FFFFFF"));
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                b.Padding = new Thickness(12, 9, 10, 9);
                b.Margin = new Thickness(0, 0, 0, 6);
                if (active) b.Foreground = Brushes.White;
                // Clicking the preset that is already active does nothing.
                b.Click += (s, e) => { if (idx != gteIdx) { GteSelect(idx); GteSave(true); Render(); } };
                left.Children.Add(b);
            }
            left.Children.Add(GRow(
                GBtn("⧉ สำเนา", Ui.B("#3B0764"), () =>
                {
                    GteFlush();
                    // A JSON round-trip gives an independent dictionary, so later edits to the
                    // copy do not reach the original's values.
                    var copy = Storage.Json.Deserialize<Dictionary<string, object>>(Storage.Json.Serialize(GtePreset));
                    copy["name"] = GteData.Str(copy, "name", "Preset") + " (copy)";
                    gtePresets.Add(copy);
                    GteSelect(gtePresets.Count - 1);
                    GteSave(true);
                    Render();
                }),
                GBtn("ลบ", Ui.B("#7F1D1D"), () =>
                {
                    // Deleting is refused when only one preset is left, so gtePresets is never
                    // empty.
                    if (gtePresets.Count <= 1) { status.Text = AppLanguage.T("ต้องมีอย่างน้อย 1 Preset"); return; }
                    if (MessageBox.Show(AppLanguage.T("ลบ Preset นี้?"), PageGte, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    // Unlike create and copy, no GteFlush runs here. gteRows is set to null before
                    // the current preset is removed.
                    gteRows = null;
                    gtePresets.RemoveAt(gteIdx);
                    // Keeps the same position but clamps it to the new end. Deleting index 2 of 3
                    // selects index 1, and deleting index 0 selects the preset that was second.
                    GteSelect(Math.Min(gteIdx, gtePresets.Count - 1));
                    GteSave(true);
                    Render();
                })));

            // ตัวแก้ไข
            var right = new StackPanel();
            right.Children.Add(GTitle(AppLanguage.T("แก้ไข Preset: ") + (gteIdx + 1) + ". " + GteData.Str(p, "name", "")));
            right.Children.Add(GRow(Line(AppLanguage.T("ชื่อ Preset"), 13, muted), new Border { Width = 8 },
                GInput(GteData.Str(p, "name", ""), 280, v => p["name"] = v)));

            // ตาราง command
            var commands = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var head = Line(AppLanguage.T("คำสั่ง (เหตุการณ์ → ปุ่มกด)"), 13, muted);
            head.Margin = new Thickness(0, 0, 0, 6);
            commands.Children.Add(head);
            // Follow defaults to the sequence "r", enabled and once per user. The row has no
            // delete button.
            commands.Children.Add(GteCmdRow(Line("👤", 18), Line(AppLanguage.T("ติดตาม"), 14), GInput(GteData.Str(p, "follow_seq", "r"), 80, v => p["follow_seq"] = v.Trim()),
                GCheck("เปิดใช้", GteData.Bool(p, "follow_enabled", true), v => p["follow_enabled"] = v),
                GCheck("ครั้งเดียว/คน", GteData.Bool(p, "follow_once", true), v => p["follow_once"] = v), null));
            int likeTarget = GteData.Int(p, "like_target", 100);
            // Only positive integers are kept. Empty, zero, negative or non-numeric input leaves
            // the previous like_target unchanged.
            var likeTargetBox = GInput(likeTarget.ToString(), 70, v => { int target; if (int.TryParse(v, out target) && target > 0) p["like_target"] = target; });
            commands.Children.Add(GteCmdRow(Line("❤", 18, Ui.B("#FF6B9A")), GRow(Line("Like", 14), new Border { Width = 6 }, likeTargetBox),
                GInput(GteData.Str(p, "like_seq", "v"), 80, v => p["like_seq"] = v.Trim()),
                GCheck("เปิดใช้", GteData.Bool(p, "like_enabled", true), v => p["like_enabled"] = v), null, null));
            // The loop runs over a snapshot of gteRows. The row handlers change gteRows itself and
            // call Render to rebuild the table.
            foreach (var g in gteRows.ToList())
            {
                var picker = Btn(string.IsNullOrEmpty(g.name) ? AppLanguage.T("เลือกของขวัญ…") : g.name, Ui.B("#14FFFFFF"));
                picker.Padding = new Thickness(8, 5, 8, 5); picker.MinWidth = 130; picker.HorizontalContentAlignment = HorizontalAlignment.Left;
                // GtePickGift returns null on cancel. A chosen gift only renames the row and sets
                // gteDirty; it is not saved here.
                picker.Click += (s, e) => { var chosen = GtePickGift(g.name); if (chosen != null) { g.name = chosen.name; gteDirty = true; Render(); } };
                var gift = GteData.FindGift(g.name);
                // The price chip appears only for a known gift with a price above zero. Otherwise
                // null is passed into the row.
                TextBlock gemChip = gift != null && gift.price > 0 ? Line("💎" + gift.price, 11, muted) : null;
                // Delta accepts any integer, including zero or negative values. Text that does not
                // parse leaves the old delta in place.
                var valueBox = GRow(GCheck("Win", g.win, v => g.win = v), GInput(g.delta.ToString(), 46, v => { int target; if (int.TryParse(v, out target)) g.delta = target; }));
                var del = GBtn("🗑", Brushes.Transparent, () => { gteRows.Remove(g); gteDirty = true; Render(); });
                del.Padding = new Thickness(8, 4, 8, 4);
                commands.Children.Add(GteCmdRow(GiftIcon(g.name, 28), GRow(picker, new Border { Width = 6 }, gemChip), GInput(g.key, 80, v => g.key = v), valueBox, null, del));
            }
            // A new row gets only the gift name, so its key and value start at their defaults
            // until they are edited.
            var plus = GBtn("+ เพิ่มของขวัญ", Ui.B("#166534"), () =>
            {
                var chosen = GtePickGift("");
                if (chosen != null) { gteRows.Add(new GteRow { name = chosen.name }); gteDirty = true; Render(); }
            });
            plus.Margin = new Thickness(0, 8, 0, 0); plus.HorizontalAlignment = HorizontalAlignment.Left;
            commands.Children.Add(plus);
            // Describes the key syntax: repeated letters press a key several times, spaces
            // separate keys pressed in turn, and words name the special keys.
            var hint = Line(AppLanguage.T("คีย์: yy = กด y สองครั้ง • a b = กด a แล้ว b • ปุ่มพิเศษ: up down left right space enter"), 11, muted);
            hint.Margin = new Thickness(0, 8, 0, 0);
            commands.Children.Add(hint);
            right.Children.Add(commands);

            // The key delay defaults to 130 ms. Values outside 10 to 2000 ms, or text that does
            // not parse, are ignored.
            var delay = GInput(GteData.Int(p, "key_delay_ms", 130).ToString(), 90, v => { int target; if (int.TryParse(v, out target) && target >= 10 && target <= 2000) p["key_delay_ms"] = target; });
            var voice = new ComboBox { Width = 220, VerticalAlignment = VerticalAlignment.Center };
            // Each GteVoices entry is a pair: index 0 is the stored id and index 1 the label
            // shown. Item order matches the array, so SelectedIndex maps straight back to an
            // entry.
            foreach (var vo in GteVoices) voice.Items.Add(AppLanguage.T(vo[1]));
            // An unset voice is treated as "off". An id that is not found gives -1, which is
            // clamped to the first entry.
            voice.SelectedIndex = Math.Max(0, Array.FindIndex(GteVoices, v => v[0] == GteData.Str(gteState, "voice", "off")));
            // The new voice applies to GteVoice immediately, but it is only marked dirty and not
            // saved here.
            voice.SelectionChanged += (s, e) => { if (voice.SelectedIndex >= 0) { gteState["voice"] = GteVoices[voice.SelectedIndex][0]; GteVoice.Voice = GteVoices[voice.SelectedIndex][0]; gteDirty = true; } };
            // Three columns: the delay input, a fixed 20-pixel gap, and the voice picker in column
            // 2.
            var opts = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            opts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            opts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            opts.ColumnDefinitions.Add(new ColumnDefinition());
            var delayColumn = new StackPanel(); delayColumn.Children.Add(Line(AppLanguage.T("ระยะหน่วง (มิลลิวินาที)"), 12, muted)); delayColumn.Children.Add(delay);
            opts.Children.Add(delayColumn);
            var voiceColumn = new StackPanel(); voiceColumn.Children.Add(Line(AppLanguage.T("เสียงอ่านข้อความ"), 12, muted)); voiceColumn.Children.Add(voice);
            Grid.SetColumn(voiceColumn, 2); opts.Children.Add(voiceColumn);
            right.Children.Add(opts);
            // The explicit save button passes false to GteSave, while the other handlers on both
            // pages pass true.
            var save = GBtn("💾  บันทึก", accent, () => { GteSave(false); Render(); });
            save.HorizontalAlignment = HorizontalAlignment.Stretch; save.HorizontalContentAlignment = HorizontalAlignment.Center;
            save.FontWeight = FontWeights.Bold; save.FontSize = 15; save.Padding = new Thickness(12, 11, 12, 11); save.Margin = new Thickness(0, 16, 0, 0);
            right.Children.Add(save);

            content.Children.Add(GteGridExt.WithLeft(GCols(GCard(left), GCard(right), -1), 200));
        }

        /// <summary>แถว command: [รูปปุ่ม?] [เหตุการณ์/ป้าย] [ช่องคีย์] [ค่าแต้ม?] [ตัวเลือก?] [ลบ?]</summary>
        private Grid GteCmdRow(UIElement icon, UIElement label, UIElement key, UIElement a, UIElement b, UIElement del)
        {
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            // A width of 0 is a marker for Auto. The next line then widens the label column to a
            // star width, so the label takes all the space left over.
            foreach (double w in new double[] { 36, 0, 24, 96, 0, 40 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w == 0 ? GridLength.Auto : new GridLength(w) });
            grid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            var arrow = Line("→", 16, muted);
            // The cells map to columns 0 to 5 in order. The arrow always sits in column 2, and a
            // and b share column 4 through GRow.
            var cells = new UIElement[] { icon, label, arrow, key, GRow(a, b), del };
            // Null cells are skipped, but their columns stay defined, so the key and delete cells
            // line up across rows even when some cells are missing.
            for (int i = 0; i < cells.Length; i++)
                if (cells[i] != null)
                {
                    Grid.SetColumn(cells[i], i);
                    if (cells[i] is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
                    grid.Children.Add(cells[i]);
                }
            return new GridWrap(grid, Light);
        }
    }
}
