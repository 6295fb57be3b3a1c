/*
 * Builds the admin user-management panel. It loads the accounts matching the saved search, the
 * games each one owns and the plans tied to a game, then rebuilds the body only if this is still
 * the latest render. The body gets a search toolbar, a count line and one row per account showing
 * its details, badges and action buttons. Each action calls an AccountService method through Act
 * and then calls Render to redraw. The adminSearch field carries the search text between renders,
 * and renderId lets results from an older render be dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        /// <summary>
        /// The id is the render number this call was started for; after every await it is compared
        /// with renderId so an outdated load never touches the body.
        /// </summary>
        async void AdminUsers(StackPanel body, int id)
        {
            List<Dictionary<string, object>> users;
            Dictionary<string, object> userGames;
            List<Plan> gamePlans;
            try
            {
                users = await AccountService.AdminUsers(adminSearch);
                // Owned games are fetched in one call using the ids of the accounts just loaded,
                // and come back as a map keyed by account id.
                userGames = await AccountService.AdminUsersGames(users.Select(x => J.S(x, "id")).ToList());
                
                var allPlans = await AccountService.AllPlans();
                // Only plans with a non-empty gameId are kept for matching against owned games.
                gamePlans = allPlans.Where(x => !string.IsNullOrEmpty(x.gameId)).ToList();
            }
            catch (Exception ex) { if (id == renderId) AdminError(body, ex); return; }
            // Another render may have started during the awaits, so stale results are discarded
            // before the body is cleared.
            if (id != renderId) return;
            body.Children.Clear();
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal }; body.Children.Add(toolbar);
            var tbSearch = Ui.Input(adminSearch, 300); tbSearch.ToolTip = AppLanguage.T("ค้นหาด้วย ID, ชื่อ หรืออีเมล"); toolbar.Children.Add(tbSearch);
            var searchBtn = Btn("ค้นหาผู้ใช้", accent);
            searchBtn.Margin = new Thickness(10, 0, 0, 6);
            searchBtn.IsDefault = true;
            toolbar.Children.Add(searchBtn);
            // Clicking (or pressing Enter, since IsDefault is set) saves the trimmed box text into
            // adminSearch and calls Render to redraw with it.
            searchBtn.Click += (s, e) => {
                adminSearch = tbSearch.Text.Trim();
                Render();
            };
            body.Children.Add(Text(users.Count + " บัญชี (แสดงสูงสุด 100)", 12, muted));
            foreach (var u in users)
            {
                // The value is null when there is no games map, no entry for this account id, or
                // an entry that is not a dictionary.
                var game = userGames != null && userGames.TryGetValue(J.S(u, "id"), out var entry) ? entry as Dictionary<string, object> : null;
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(Ui.Avatar(J.S(u, "avatar_url"), J.S(u, "display_name"), 44));
                var info = new StackPanel { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(info, 1);
                row.Children.Add(info);
                var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
                nameLine.Children.Add(Ui.Bold(Line(J.S(u, "display_name"), 15)));
                // The numeric ID is zero-padded to eight digits, so 42 shows as 00000042.
                nameLine.Children.Add(Line("   ID " + J.L(u, "dravolia_id").ToString("00000000"), 13, muted));
                info.Children.Add(nameLine);
                info.Children.Add(Line((J.S(u, "email") ?? "-") + " • " + (J.S(u, "provider") ?? "") + " • " + AppLanguage.T("สมัคร ") + Ui.Date(J.T(u, "created_at")) + " • " + AppLanguage.T("ล่าสุด ") + Ui.Date(J.T(u, "last_seen")), 12, muted));
                var roleLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                info.Children.Add(roleLine);
                roleLine.Children.Add(Ui.Pill(Ui.Role(J.S(u, "role")), ColorBrush("#193B58"), Brushes.White));
                // Text, background and foreground are all chosen on whether the account owns at
                // least one game, so the gold styling and the count appear together.
                roleLine.Children.Add(Ui.Pill(game != null && game.Count > 0 ? AppLanguage.T("เกมที่ซื้อแล้ว: ") + game.Count : AppLanguage.T("ยังไม่ได้ซื้อเกม"), game != null && game.Count > 0 ? Ui.Gold : ColorBrush("#2B3B4A"), game != null && game.Count > 0 ? Ui.B("#2A1C00") : Brushes.White));
                if (game != null && game.Count > 0)
                {
                    // Each owned entry is shown as its key, " x" and its value, so a key "Gold"
                    // with value 2 shows as "Gold x2", with entries joined by bullets.
                    info.Children.Add(Line(string.Join("  •  ", game.Select(kv =>
                    {
                        string planName = kv.Key;
                        var plan = gamePlans.FirstOrDefault(p => p.name == kv.Key);
                        if (plan != null) planName = plan.name;
                        return planName + " x" + kv.Value;
                    })), 12, Ui.Green));
                }
                if (J.B(u, "banned")) roleLine.Children.Add(Ui.Pill("ถูกระงับ", Ui.Red, Brushes.White));
                // The agent line, with wallet balance and customer count, is added only for
                // accounts that have an agent code.
                if (!string.IsNullOrEmpty(J.S(u, "agent_code")))
                    info.Children.Add(Line(AppLanguage.T("รหัสตัวแทน ") + J.S(u, "agent_code") + " • " + AppLanguage.T("กระเป๋า ") + Ui.Money(J.M(u, "wallet_thb"), "THB") + " • " + AppLanguage.T("ลูกค้า ") + J.L(u, "customers"), 12, Ui.Gold));
                if (!string.IsNullOrEmpty(J.S(u, "agent_name")))
                    info.Children.Add(Line(AppLanguage.T("ผูกกับตัวแทน ") + J.S(u, "agent_name") + " (ID " + J.L(u, "agent_dravolia_id").ToString("00000000") + ")", 12, muted));
                var actions = new WrapPanel { MaxWidth = 330, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(actions, 2);
                row.Children.Add(actions);

                // uid and banned are captured by the click handlers below, so the ban toggle uses
                // the state as loaded, not any change made since.
                var uid = J.S(u, "id");
                var banned = J.B(u, "banned");

                // --- Level adjustment UI ---
                var roleCombo = new ComboBox { ItemsSource = new[] { "user", "agent", "admin" }, SelectedItem = J.S(u, "role"), Width = 90, Margin = new Thickness(0, 6, 8, 0) };
                actions.Children.Add(roleCombo);
                var roleBtn = Btn("ตั้งระดับ", ColorBrush("#193B58"));
                roleBtn.FontSize = 12;
                actions.Children.Add(roleBtn);
                roleBtn.Click += async (s, e) => {
                    // The role sent is the combo's current selection; after saving, Render reloads
                    // so the list shows the stored role.
                    await Act(roleBtn, "บันทึกแล้ว", async () => { await AccountService.AdminSetRole(uid, (string)roleCombo.SelectedItem); Render(); });
                };
                var giveBtn = Btn("+ ให้เกม", Ui.Gold);
                giveBtn.Foreground = Ui.B("#2A1C00");
                giveBtn.FontSize = 12;
                actions.Children.Add(giveBtn);
                giveBtn.Click += async (s, e) => {
                    var game = InputBox(AppLanguage.T("รหัสเกม"), AppLanguage.T("+ ให้เกม"), "");
                    int days;
                    // The grant is dropped if the game prompt returns null or the day count is not
                    // a whole number; the suggested default is 30 days.
                    if (game == null || !int.TryParse(InputBox(AppLanguage.T("จำนวนวัน"), AppLanguage.T("+ ให้เกม"), "30"), out days)) return;
                    await Act(giveBtn, "บันทึกแล้ว", async () => { await AccountService.AdminGrantGame(uid, game.Trim(), days); Render(); });
                };
                var linkBtn = Btn("ผูกตัวแทน", ColorBrush("#193B58"));
                linkBtn.FontSize = 12;
                actions.Children.Add(linkBtn);
                linkBtn.Click += async (s, e) => {
                    var code = InputBox(AppLanguage.T("รหัสตัวแทน "), AppLanguage.T("ผูกตัวแทน"), "");
                    if (code == null) return;
                    long agent;
                    // Input that does not parse as a number is sent as null rather than rejected,
                    // so "abc" sends null.
                    await Act(linkBtn, "บันทึกแล้ว", async () => { await AccountService.AdminSetReferrer(uid, long.TryParse(code.Trim(), out agent) ? agent : (long?)null); Render(); });
                };

                // --- Wallet Management UI (Assign Funds to Agents) ---
                if (!string.IsNullOrEmpty(J.S(u, "agent_code")))
                {
                    var walletBtn = Btn("ปรับกระเป๋า", ColorBrush("#193B58"));
                    walletBtn.FontSize = 12;
                    actions.Children.Add(walletBtn);
                    walletBtn.Click += async (s, e) => {
                        var currentWallet = J.M(u, "wallet_thb");
                        decimal amount;
                        // Parsing uses the invariant culture with NumberStyles.Number, so
                        // "1,500.50" becomes 1500.50 and "-200" becomes -200; a null or unparsable
                        // answer ends the handler without a call.
                        if (!decimal.TryParse(InputBox(AppLanguage.T("จำนวนเงิน (บาท) ปัจจุบัน ") + currentWallet, AppLanguage.T("ปรับกระเป๋า"), "0"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount)) return;
                        await Act(walletBtn, "บันทึกแล้ว", async () => { await AccountService.AdminAdjustWallet(uid, amount, null); Render(); });
                    };
                }

                // No ban button is added for the signed-in admin's own row.
                if (uid != AccountService.Current.id)
                {
                    var banBtn = Btn(banned ? "ปลดระงับ" : "ระงับบัญชี", banned ? ColorBrush("#1E5A3E") : ColorBrush("#5A1E28"));
                    banBtn.FontSize = 12;
                    actions.Children.Add(banBtn);
                    banBtn.Click += async (s, e) =>
                    {
                        // Confirmation is asked only when banning; lifting a ban goes ahead
                        // without a prompt.
                        if (!banned && System.Windows.MessageBox.Show(AppLanguage.T("ระงับบัญชี ") + J.S(u, "display_name") + "?", "DalriVan", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                        await Act(banBtn, "บันทึกแล้ว", async () =>
                        {
                            // The new state is the opposite of the banned value captured when the
                            // row was built.
                            await AccountService.AdminSetBanned(uid, !banned);
                            Render();
                        });
                    };
                }
                // Each finished row is wrapped by Box before being added under the count line.
                body.Children.Add(Box(row));
            }
        }

    }
}
