/*
 * Runs the launch and update flows for a game and refreshes the signed-in account. Play and
 * UpdateGame share the busy flag and one cancellation source: each sets both and shows the
 * progress and cancel controls, then asks Updater for the server manifest and installs it if it is
 * newer. Their finally blocks always clear the flag, dispose the source and hide the controls.
 * Play then checks the installed copy against the manifest and may get a play ticket before
 * launching.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        async Task Play(Game g)
        {
            // The busy flag stops a second Play or UpdateGame from replacing the shared cancellation
            // source while one is still running.
            if (busy || !Gate(g)) return;
            // Roblox entries return before busy is set, so they skip the progress controls and the
            // version check.
            if (g.category == "Roblox") { OpenRoblox(g); return; }
            busy = true; cancellation = new CancellationTokenSource();
            progress.Visibility = Visibility.Visible; cancel.Visibility = Visibility.Visible; Render();
            try {
                status.Text = AppLanguage.T("กำลังตรวจเวอร์ชันก่อนเล่น " + g.name + "…"); Manifest m = await Updater.Check(g, cancellation.Token);
                // Storage.Current is read again below because a successful install changes what it
                // returns.
                if (Updater.Newer(m, Storage.Current(g))) { status.Text = AppLanguage.T("จำเป็นต้องอัปเดต " + g.name + " ก่อนเล่น…"); await Updater.Install(g, m, new Progress<string>(p => status.Text = AppLanguage.T(p)), cancellation.Token); }
                cancellation.Token.ThrowIfCancellationRequested();
                // Versions are parsed rather than compared as text, so "1.02" and "1.2" count as
                // equal, while a different executable name blocks the launch.
                Installed v = Storage.Current(g); if (v == null || new Version(v.version) != new Version(m.version) || !string.Equals(v.executable, m.executable, StringComparison.OrdinalIgnoreCase)) throw new Exception("ต้องติดตั้งเวอร์ชันที่เซิร์ฟเวอร์กำหนดก่อนเล่น");
                // An empty stored hash skips this check; otherwise it must match the manifest,
                // ignoring case.
                if (!String.IsNullOrEmpty(v.sha256) && !String.Equals(v.sha256, m.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("ไฟล์เวอร์ชันที่ติดตั้งไม่ตรงกับเซิร์ฟเวอร์ กรุณาอัปเดต");
                string ticket = null;
                // A ticket failure stops the launch only when the game requires a ticket; for a
                // VIP-only game the error is swallowed and the ticket stays null.
                if (AccountConfig.Current.Enabled && AccountService.Current != null && (g.playTicket || AccountService.RequiresVip(g))) { status.Text = AppLanguage.T("กำลังตรวจสิทธิ์เล่นเกม…"); try { ticket = await AccountService.PlayTicket(g.id); } catch (Exception ex) { if (g.playTicket) throw new Exception(AppLanguage.T("ตรวจสิทธิ์เล่นเกมไม่สำเร็จ ") + ex.Message); } }
                Updater.Play(g, ticket); status.Text = AppLanguage.T("เปิด " + g.name + " v" + v.version + " แล้ว");
            } catch (OperationCanceledException) { status.Text = AppLanguage.T("ยกเลิกแล้ว • ต้องอัปเดตให้สำเร็จก่อนเล่น"); } catch (Exception ex) { status.Text = AppLanguage.T("ยังเปิดเกมไม่ได้: " + ex.Message + " • ต้องเชื่อมต่อและตรวจเวอร์ชันให้สำเร็จ"); }
            finally { busy = false; cancellation.Dispose(); cancellation = null; progress.Visibility = Visibility.Collapsed; cancel.Visibility = Visibility.Collapsed; Render(); }
        }

        async Task UpdateGame(Game g, bool ask)
        {
            if (busy) return; busy = true; cancellation = new CancellationTokenSource();
            progress.Visibility = Visibility.Visible; cancel.Visibility = Visibility.Visible; Render();
            try {
                status.Text = AppLanguage.T("กำลังตรวจเวอร์ชัน " + g.name + "…"); Manifest m = await Updater.Check(g, cancellation.Token);
                // Returning here still runs the finally block, which resets the busy state and the
                // controls.
                if (!Updater.Newer(m, Storage.Current(g))) { status.Text = AppLanguage.T(g.name + " เป็นเวอร์ชันล่าสุดแล้ว"); return; }
                if (ask && MessageBox.Show(AppLanguage.T("ติดตั้ง " + g.name + " v" + m.version + " ?"), "DalriVan", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                await Updater.Install(g, m, new Progress<string>(p => status.Text = AppLanguage.T(p)), cancellation.Token);
            } catch (OperationCanceledException) { status.Text = AppLanguage.T("ยกเลิกแล้ว • เวอร์ชันเดิมยังใช้งานได้"); } catch (Exception ex) { status.Text = AppLanguage.T("ติดตั้งไม่สำเร็จ: " + ex.Message); }
            finally { busy = false; cancellation.Dispose(); cancellation = null; progress.Visibility = Visibility.Collapsed; cancel.Visibility = Visibility.Collapsed; Render(); }
        }

        /// <summary>
        /// As an async void method, it has no caller to observe failures, so the empty catch ends
        /// any error quietly.
        /// </summary>
        async void RefreshAccount() {
            try {
                if (!AccountConfig.Current.Enabled || AccountService.Session == null) return;
                // Games are sorted by key, so dictionary order alone never changes the signature,
                // and a null account gives an empty string.
                Func<Account, string> signature = (x) => x == null ? "" : x.role + "|" + x.displayName + "|" + x.avatarUrl + "|" + String.Join(",", (x.games ?? new System.Collections.Generic.Dictionary<string, DateTime>()).OrderBy(k => k.Key).Select(k => k.Key + k.Value.Ticks));
                string before = signature(AccountService.Current);
                Account account = await AccountService.Load();
                // The view is rebuilt only when role, name, avatar or game entries differ from
                // those before the load.
                if (signature(account) != before) Build();
            } catch {}
        }
    }
}
