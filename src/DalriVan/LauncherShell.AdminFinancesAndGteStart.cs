/*
 * Shows two admin pages, one for agent withdrawal requests with a status filter and pay or reject
 * actions and one for the audit log, and keeps Game To Earn presets in step with a cloud RPC and
 * starts the local engine. Each painter awaits its fetch and then quits if renderId has moved on,
 * so only the newest render fills the panel. Cloud pull and push share the gteCloudBusy flag, so
 * only one of them runs at a time. GteStart wraps GteStartEngine, which either starts the engine
 * or reapplies config to the running one.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.IO.Pipes;


namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        async void PaintAdminFinances(StackPanel body, int id) {
            List<Dictionary<string, object>> rows;
            try { rows = await AccountService.AdminWithdrawals(adminWithdrawFilter); }
            catch (Exception ex) { if (id != renderId) return; AdminError(body, ex); return; }
            // A newer Render has started while the fetch was awaited, so this stale call leaves
            // the panel alone. The catch above does the same before it shows an error.
            if (id != renderId) return;
            body.Children.Clear();
            var bar = new WrapPanel(); body.Children.Add(bar);
            string[][] filters = { new[] { "requested", "รอโอน" }, new[] { "paid", "โอนแล้ว" }, new[] { "rejected", "ถูกปฏิเสธ" }, new[] { "", "ทั้งหมด" } };
            foreach (var f in filters) {
                // The button for the filter now in use is painted with the accent brush.
                var key = f[0]; var b = Btn(f[1], key == adminWithdrawFilter ? accent : ColorBrush("#193B58"));
                // A click only stores the key and calls Render, which fetches the list again with
                // the new filter.
                b.FontSize = 12; b.Click += delegate { adminWithdrawFilter = key; Render(); }; bar.Children.Add(b);
            }
            // The filter bar is already added, so the admin can still switch filters when the list
            // is empty.
            if (rows.Count == 0) { var none = Text("ไม่มีรายการ", 14, muted); none.Margin = new Thickness(0, 14, 0, 0); body.Children.Add(none); return; }
            foreach (var r in rows) {
                var withdrawalId = J.S(r, "id");
                var status = J.S(r, "status");
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel();
                grid.Children.Add(left);
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                // Any status other than paid or rejected gets the pending label in gold.
                head.Children.Add(Ui.Pill(status == "paid" ? "โอนแล้ว" : status == "rejected" ? "ถูกปฏิเสธ" : "รอโอน",
                    status == "paid" ? Ui.Green : status == "rejected" ? Ui.Red : Ui.Gold, Ui.B("#14202B")));
                var acct=J.S(r,"account");
                // The agent ID is zero-padded to eight digits, so 4217 shows as 00004217.
                head.Children.Add(Ui.Bold(Line(Ui.Money(J.M(r, "amount_thb"), "THB") + "  •  " + J.S(r, "agent_name") + "  (ID " + J.L(r, "agent_dravolia_id").ToString("00000000") + ")", 15)));
                left.Children.Add(head);
                left.Children.Add(Line((J.S(r, "method") == "bank" ? AppLanguage.T("บัญชีธนาคาร") : AppLanguage.T("พร้อมเพย์")) + ": " + acct, 13, Foreground));
                // The processed date and the admin note are appended only when the row has them.
                left.Children.Add(Line(AppLanguage.T("ขอเมื่อ ") + Ui.Date(J.T(r, "created_at")) + (J.T(r, "processed_at").HasValue ? AppLanguage.T(" • ดำเนินการ ") + Ui.Date(J.T(r, "processed_at")) : "") + (string.IsNullOrEmpty(J.S(r, "admin_note")) ? "" : " • " + J.S(r, "admin_note")), 12, muted));
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(actions, 1);
                grid.Children.Add(actions);
                var copy = Btn("คัดลอกบัญชี", ColorBrush("#193B58")); copy.FontSize = 12; actions.Children.Add(copy);
                // Copies the account string captured for this row, not the last row drawn.
                copy.Click += delegate { Clipboard.SetText(acct); SetStatus(AppLanguage.T("คัดลอกเลขบัญชีแล้ว")); };
                // Only rows still in the requested state get pay and reject buttons.
                if (status == "requested") {
                    var paid = Btn("โอนแล้ว", ColorBrush("#1E7A52")); paid.FontSize = 12; actions.Children.Add(paid);
                    // The RPC runs only when WithdrawNote returns true, and it always passes a
                    // null note. After success, Render reloads the list so the row shows its new
                    // status.
                    paid.Click += async delegate { if (WithdrawNote("โอนให้ ID " + J.L(r, "agent_dravolia_id").ToString("00000000") + " จำนวน " + J.M(r, "amount_thb") + " บาท")) try { await AccountService.AdminProcessWithdrawal(withdrawalId, true, null); SetStatus("บันทึกว่าโอนให้เอเจนแล้ว"); Render(); } catch (Exception ex) { Error("ดำเนินการไม่สำเร็จ", ex); } };
                    var no = Btn("ปฏิเสธ", ColorBrush("#5A1E28")); no.FontSize = 12; actions.Children.Add(no);
                    // Same flow as the pay button, but false marks the request as rejected.
                    no.Click += async delegate { if (WithdrawNote("ปฏิเสธการถอนของ ID " + J.L(r, "agent_dravolia_id").ToString("00000000") + " — ระบบจะคืนยอดเข้ากระเป๋าเอเจนต์")) try { await AccountService.AdminProcessWithdrawal(withdrawalId, false, null); SetStatus(AppLanguage.T("ปฏิเสธแล้ว ยอดคืนในกระเป๋าเอเจนต์")); Render(); } catch (Exception ex) { Error("ดำเนินการไม่สำเร็จ", ex); } };
                }
                body.Children.Add(Box(grid));
            }
        }

        // ---------------- Audit log ----------------
        async void PaintAdminAudit(StackPanel body, int id) {
            List<Dictionary<string, object>> rows;
            try { rows = await AccountService.AdminAudit(); }
            catch (Exception ex) { if (id != renderId) return; AdminError(body, ex); return; }
            if (id != renderId) return;
            body.Children.Clear();
            if (rows.Count == 0) { body.Children.Add(Text("ยังไม่มีบันทึก", 14, muted)); return; }
            foreach (var r in rows) {
                // Serializes the detail object to JSON text, or uses an empty string when the key
                // is absent.
                var detail = r.ContainsKey("detail") ? Storage.Json.Serialize(r["detail"]) : "";
                var box = new StackPanel();
                box.Children.Add(Ui.Bold(Line(Ui.Date(J.T(r, "at")) + "  •  " + J.S(r, "action"), 13)));
                // A null actor falls back to the automatic-system label, and the target ID is
                // shown only when it is above zero.
                box.Children.Add(Line((J.S(r, "actor") ?? AppLanguage.T("ระบบอัตโนมัติ")) + (J.L(r, "target_dravolia_id") > 0 ? "  →  ID " + J.L(r, "target_dravolia_id").ToString("00000000") : "") + "  " + detail, 12, muted));
                var border = Box(box);
                border.Padding = new Thickness(14, 10, 14, 10);
                border.Margin = new Thickness(0, 0, 0, 8);
                body.Children.Add(border);
            }
        }

        // ---------------- Synchronize Game To Earn presets ----------------
        async void GteCloudPull() {
            // Skips the pull while local edits are unsaved (gteDirty), so cloud data cannot
            // overwrite them.
            if (!AccountsOn || gteCloudBusy || gteDirty) return;
            gteCloudBusy = true;
            bool pushLocal = false;
            try {
                var row = await AccountService.RpcObj("gte_get", null);
                // No cloud row exists. The push is deferred to the finally block, because
                // GteCloudPush returns at once while gteCloudBusy is still set.
                if (row == null) { pushLocal = true; return; }
                var updatedAt = GteData.Str(row, "updated_at", "");
                // Applies the cloud copy only if its updated_at is strictly newer than the last
                // synced_at. Equal times are skipped.
                if (GteTime(updatedAt) <= GteTime(GteData.Str(gteState, "synced_at", ""))) return;
                List<Dictionary<string, object>> presets = null;
                object presetsValue, stateValue;
                if (row.TryGetValue("presets", out presetsValue))
                    presets = Storage.Json.Deserialize<List<Dictionary<string, object>>>(Storage.Json.Serialize(presetsValue));
                Dictionary<string, object> state = (row.TryGetValue("state", out stateValue)) ? stateValue as Dictionary<string, object> : null;
                // gteDirty is checked again because the user may have edited during the await.
                if (presets == null || presets.Count == 0 || gteDirty) return;
                // Keys listed in GteLocalKeys keep their local values. Every other state key is
                // taken from the cloud.
                if (state != null) foreach (var kv in state) { if (System.Array.IndexOf(GteLocalKeys, kv.Key) >= 0) continue; gteState[kv.Key] = kv.Value; }
                gtePresets = presets;
                gteState["synced_at"] = updatedAt;
                // Clears cached rows and the selection before GteSelect. The saved preset index is
                // clamped into range, so index 5 with 3 presets selects 2.
                gteRows = null; gteIdx = -1;
                GteSelect(Math.Max(0, Math.Min(GteData.Int(gteState, "preset", 0), gtePresets.Count - 1)));
                GteVoice.Voice = GteData.Str(gteState, "voice", "off");
                GteData.Save(gtePresets, gteState);
                GteKeys.Clear(); gteRouteGeneration++;
                // A running engine is given the new config right away.
                if (GteEngine.Running) { await GteApplyRunnerConfig(); }
                GtePushOverlay();
                GteAddLog("☁ ใช้การตั้งค่าล่าสุดจากเว็บแล้ว", "#88AAC9", "cmd");
                // The live subpage is not re-rendered.
                if (page == PageGte && gteSub != SubLive) Render();
            } catch { }
            finally {
                gteCloudBusy = false;
                if (pushLocal) GteCloudPush();
            }
        }

        async void GteCloudPush() {
            // Unlike the pull, a push goes ahead even when gteDirty is set.
            if (!AccountsOn || gteCloudBusy) return;
            gteCloudBusy = true;
            try {
                var r = await AccountService.RpcObj("gte_save", new Dictionary<string, object> {
                    { "p_presets", gtePresets }, { "p_state", gteState }, { "p_source", "launcher" } });
                // Stores the server's updated_at as synced_at, so the next pull treats this save
                // as already applied.
                if (r != null) { gteState["synced_at"] = GteData.Str(r, "updated_at", ""); GteData.Save(gtePresets, gteState); }
            } catch { }
            finally { gteCloudBusy = false; }
        }

        async void GteStart() {
            try { await GteStartEngine(); }
            catch (Exception ex) {
                // The failure is recorded in three places: LastError, the status bar and the live
                // log.
                GteEngine.LastError = ex.Message;
                status.Text = AppLanguage.T("เริ่มระบบ Game To Earn ไม่สำเร็จ: ") + ex.Message;
                GteAddLog(AppLanguage.T("เริ่มระบบไม่สำเร็จ: ") + ex.Message, "#FF6B6B", "live");
            }
            // The preset subpage is not re-rendered, while other Game To Earn subpages are.
            if (page == PageGte && gteSub != SubPreset) Render();
        }

        async System.Threading.Tasks.Task GteStartEngine() {
            GteEnsureLoaded();
            // When the engine is already running, it only gets fresh config.
            if (GteEngine.Running) { await GteApplyRunnerConfig(); return; }
            // Token and port come from saved state, with port 8767 by default. Start progress
            // messages go to SetStatus.
            await GteEngine.Start(GteData.Str(gteState, "token", ""), GteData.Int(gteState, "port", 8767),
                new Progress<string>(SetStatus));
            // The same process as before is already set up, so the reset below is skipped.
            if (gteEnginePid == GteEngine.Proc.Id) return;
            // A new engine process starts with sequence 0 and a Disconnected status.
            gteEnginePid = GteEngine.Proc.Id; gteSeq = 0; gteStatus = "Disconnected";
            await GteApplyRunnerConfig();
            // The engine may end up on a different port than requested. That port is saved so the
            // next start asks for it.
            if (GteEngine.Port != GteData.Int(gteState, "port", 8767)) {
                gteState["port"] = GteEngine.Port; GteSave(true);
            }
            // The timer is created only once and keeps polling every 300 ms across engine
            // restarts.
            if (gteTimer == null) {
                gteTimer = new System.Windows.Threading.DispatcherTimer();
                gteTimer.Interval = TimeSpan.FromMilliseconds(300);
                gteTimer.Tick += async delegate { await GtePollEvents(); };
                gteTimer.Start();
            }
            GtePushOverlay();
            GteAddLog("ระบบ Game To Earn พร้อมใช้งาน", "#88AAC9", "live");
            status.Text = AppLanguage.T("Game To Earn พร้อมใช้งาน");
        }
    }
}
