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
        /// Builds the admin user list for render pass id. The data loads before the body is
        /// cleared, so a slow or failed request leaves the previous content visible until it can be
        /// replaced.
        /// </summary>
        async void AdminRender(StackPanel body, int id)
        {
            List<Dictionary<string, object>> users;
            Dictionary<string, object> ugames;
            List<Plan> gamePlans;
            try
            {
                users = await AccountService.AdminUsers(adminSearch);
                // Purchased games are fetched in one batch for every listed user id, keyed by that
                // id, so the rows below look up by the same "id" value.
                ugames = await AccountService.AdminUsersGames(users.Select(x => J.S(x, "id")).ToList());
                
                var allPlans = await AccountService.AllPlans();
                // Only plans tied to a game are kept, because the purchase summary matches
                // purchase keys against plan names.
                gamePlans = allPlans.Where(x => !string.IsNullOrEmpty(x.gameId)).ToList();
            }
            catch (Exception ex) { if (id == renderId) AdminError(body, ex); return; }
            // The awaits above can finish after a newer render has started; if renderId changed
            // meanwhile, this result is stale and must not overwrite the panel.
            if (id != renderId) return;
            body.Children.Clear();
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal }; body.Children.Add(toolbar);
            var tbSearch = Ui.Input(adminSearch, 300); tbSearch.ToolTip = AppLanguage.T("ค้นหาด้วย ID, ชื่อ หรืออีเมล"); toolbar.Children.Add(tbSearch);
            var searchBtn = Btn("ค้นหาผู้ใช้", accent);
            searchBtn.Margin = new Thickness(10, 0, 0, 6);
            searchBtn.IsDefault = true;
            toolbar.Children.Add(searchBtn);
            searchBtn.Click += (s, e) => {
                adminSearch = tbSearch.Text.Trim();
                Render();
            };
            body.Children.Add(Text(users.Count + " บัญชี (แสดงสูงสุด 100)", 12, muted));
            foreach (var u in users)
            {
                // Users with no entry, or a null map, get null here, and every later check treats
                // null and an empty map the same way ("no games").
                var game = ugames != null && ugames.TryGetValue(J.S(u, "id"), out var o2) ? o2 as Dictionary<string, object> : null;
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
                // The id is zero-padded to eight digits, e.g. 4521 shows as "ID 00004521".
                nameLine.Children.Add(Line("   ID " + J.L(u, "dravolia_id").ToString("00000000"), 13, muted));
                info.Children.Add(nameLine);
                info.Children.Add(Line((J.S(u, "email") ?? "-") + " • " + (J.S(u, "provider") ?? "") + " • " + AppLanguage.T("สมัคร ") + Ui.Date(J.T(u, "created_at")) + " • " + AppLanguage.T("ล่าสุด ") + Ui.Date(J.T(u, "last_seen")), 12, muted));
                var roleLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                info.Children.Add(roleLine);
                roleLine.Children.Add(Ui.Pill(Ui.Role(J.S(u, "role")), ColorBrush("#193B58"), Brushes.White));
                roleLine.Children.Add(Ui.Pill(game != null && game.Count > 0 ? AppLanguage.T("เกมที่ซื้อแล้ว: ") + game.Count : AppLanguage.T("ยังไม่ได้ซื้อเกม"), game != null && game.Count > 0 ? Ui.Gold : ColorBrush("#2B3B4A"), game != null && game.Count > 0 ? Ui.B("#2A1C00") : Brushes.White));
                if (game != null && game.Count > 0)
                {
                    info.Children.Add(Line(string.Join("  •  ", game.Select(kv =>
                    {
                        string planName = kv.Key;
                        // A purchase key with no matching plan falls back to the raw key, so an
                        // unknown plan still shows with its count, e.g. "keyA x2".
                        var plan = gamePlans.FirstOrDefault(p => p.name == kv.Key);
                        if (plan != null) planName = plan.title + " @" + plan.box;
                        return planName + " x" + kv.Value;
                    })), 12, Ui.Green));
                }
                // The ban pill goes after the role and games pills, so it sits at the end of the
                // line.
                if (J.B(u, "banned")) roleLine.Children.Add(Ui.Pill("ถูกระงับ", Ui.Red, Brushes.White));
                if (!string.IsNullOrEmpty(J.S(u, "agent_code")))
                    info.Children.Add(Line(AppLanguage.T("รหัสตัวแทน ") + J.S(u, "agent_code") + " • " + AppLanguage.T("กระเป๋า ") + Ui.Money(J.M(u, "wallet_thb"), "THB") + " • " + AppLanguage.T("ลูกค้า ") + J.L(u, "customers"), 12, Ui.Gold));
                if (!string.IsNullOrEmpty(J.S(u, "agent_name")))
                    info.Children.Add(Line(AppLanguage.T("ผูกกับตัวแทน ") + J.S(u, "agent_name") + " (ID " + J.L(u, "agent_dravolia_id").ToString("00000000") + ")", 12, muted));
                var actions = new WrapPanel { MaxWidth = 330, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(actions, 2);
                row.Children.Add(actions);

                // uid and banned are captured per row so each button's handler acts on its own
                // account and the state at render time.
                var uid = J.S(u, "id");
                var banned = J.B(u, "banned");

                // --- Level adjustment UI ---
                var roleCombo = new ComboBox { ItemsSource = new[] { "user", "agent", "admin" }, SelectedItem = J.S(u, "role"), Width = 90, Margin = new Thickness(0, 6, 8, 0) };
                actions.Children.Add(roleCombo);
                var roleBtn = Btn("ตั้งระดับ", ColorBrush("#193B58"));
                roleBtn.FontSize = 12;
                actions.Children.Add(roleBtn);
                roleBtn.Click += async (s, e) => {
                    // The role sent is whatever the combo holds on click, not the role loaded with
                    // the row.
                    await Act(roleBtn, "บันทึกแล้ว", async () => { await AccountService.AdminSetRole(uid, (string)roleCombo.SelectedItem); Render(); });
                };
                var giveBtn = Btn("+ ให้เกม", Ui.Gold);
                giveBtn.Foreground = Ui.B("#2A1C00");
                giveBtn.FontSize = 12;
                actions.Children.Add(giveBtn);
                giveBtn.Click += async (s, e) => Render2.Show(() => Act(giveBtn, "", null));
                var linkBtn = Btn("ผูกตัวแทน", ColorBrush("#193B58"));
                linkBtn.FontSize = 12;
                actions.Children.Add(linkBtn);
                linkBtn.Click += async (s, e) => {
                    var code = InputBox(AppLanguage.T("รหัสตัวแทน "), AppLanguage.T("ผูกตัวแทน"), "");
                    // A null result means the dialog was cancelled, so nothing is sent. An empty
                    // code is still trimmed and sent.
                    if (code == null) return;
                    await Act(linkBtn, "บันทึกแล้ว", async () => { await AccountService.AdminLinkAgent(uid, code.Trim()); Render(); });
                };

                // --- Wallet Management UI (Assign Funds to Agents) ---
                if (!string.IsNullOrEmpty(J.S(u, "agent_code")))
                {
                    var walletBtn = Btn("ปรับกระเป๋า", ColorBrush("#193B58"));
                    walletBtn.FontSize = 12;
                    actions.Children.Add(walletBtn);
                    walletBtn.Click += async (s, e) => {
                        var currentWallet = J.M(u, "wallet_thb");
                        Render2.Show(() => Act(walletBtn, "", null));
                    };
                }

                // The ban button is left out for the signed-in account, so staff cannot ban
                // themselves from this screen.
                if (uid != AccountService.Current.id)
                {
                    var banBtn = Btn(banned ? "ปลดระงับ" : "ระงับบัญชี", banned ? ColorBrush("#1E5A3E") : ColorBrush("#5A1E28"));
                    banBtn.FontSize = 12;
                    actions.Children.Add(banBtn);
                    banBtn.Click += async (s, e) =>
                    {
                        // Only banning asks for confirmation; unbanning goes straight through.
                        if (!banned && System.Windows.MessageBox.Show(AppLanguage.T("ระงับบัญชี ") + J.S(u, "display_name") + "?", "DalriVan", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                        await Act(banBtn, "บันทึกแล้ว", async () =>
                        {
                            // The new state is the inverse of the captured one; the Render that
                            // follows rebuilds the row with fresh state.
                            await AccountService.AdminSetBanned(uid, !banned);
                            Render();
                        });
                    };
                }
                body.Children.Add(Box(row));
            }
        }

        /// <summary>
        /// Renders one page of orders for the current filter, newest first by created_at compared
        /// as strings.
        /// </summary>
        async Task AdminOrdersRender(StackPanel body)
        {
            var orders = await AccountService.Orders();
            // Sorting casts created_at straight to string, so every order must carry that key or
            // the sort throws.
            var filteredOrders = adminOrderFilter == "all" ? orders.OrderByDescending(x => (string)x["created_at"]).ToList() : orders.Where(x => J.S(x, "status") == adminOrderFilter).OrderByDescending(x => (string)x["created_at"]).ToList();
            
            // The count is clamped to at least 1, so an empty list still yields one page: 0 orders
            // gives 1 page, and 41 orders at page size 20 give 3 pages.
            var totalPages = (int)Math.Ceiling((double)Math.Max(1, filteredOrders.Count) / AdminShopPageSize);
            // The stored page is clamped into 1..totalPages, so a page left over from a larger
            // filter falls back to the last valid page.
            adminOrderPage = Math.Max(1, Math.Min(totalPages, adminOrderPage));
            var pageOrders = filteredOrders.Skip((adminOrderPage - 1) * AdminShopPageSize).Take(AdminShopPageSize).ToList();

            body.Children.Add(new TextBlock { Text = AppLanguage.T("ยืนยันชำระเงินแล้ว คำสั่งソฟต์แวร์จะเปิดตามแผนเอง; คำสั่งตัวแทนจะรับเครดิต"), Foreground = muted, Margin = new Thickness(0, 0, 0, 0), FontSize = 12 });
            var filterTab = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            body.Children.Add(filterTab);

            // The array holds pairs of filter key and label. The loop steps by two, so entries
            // must stay in pairs.
            string[] labels = { "all", AppLanguage.T("ทั้งหมด"), "pending", AppLanguage.T("รอการตรวจสอบ"), "paid", AppLanguage.T("ชำระแล้ว"), "rejected", AppLanguage.T("ปฏิเสธแล้ว"), "approved", AppLanguage.T("อนุมัติแล้ว") };
            for(int i = 0; i < labels.Length; i+=2) {
                var btn = Btn(labels[i+1], adminOrderFilter == labels[i] ? accent : Brushes.Transparent);
                btn.FontSize = 12; btn.MinHeight = 0; btn.Padding = new Thickness(12, 6, 12, 6);
                // The key is copied inside the loop so each click handler keeps its own filter
                // value.
                var key = labels[i];
                btn.Click += (s, e) => { adminOrderFilter = key; Render(); };
                filterTab.Children.Add(btn);
            }

            foreach (var o in pageOrders)
            {
                var s = J.S(o, "status");
                var slip = J.S(o, "slip");
                var target = J.S(o, "target_username") ?? "";
                var oid = J.S(o, "id");
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var info = new StackPanel();
                var header = new StackPanel{ Orientation = Orientation.Horizontal };
                var isAppliedToGame = J.B(o, "applied");
                // The chip index gives applied orders priority over status: applied maps to 2,
                // pending to 3, paid to 1, and anything else to 0. Both arrays below are indexed
                // in this order.
                var g = isAppliedToGame ? 2 : s == "pending" ? 3 : s == "paid" ? 1 : 0;
                header.Children.Add(Ui.Chip((new string[] { AppLanguage.T("ยกเลิกแล้ว"), AppLanguage.T("รอการชำระเงิน"), AppLanguage.T("รอสิทธิ์"), AppLanguage.T("เปิดสิทธิ์แล้ว") })[g],
                    (new System.Windows.Media.Brush[] { ColorBrush("#3A1E1E"), Ui.Gold, Ui.B("#8AB4FF"), Ui.Green })[g]));
                header.Children.Add(Ui.Bold(Line("  #" + J.S(o, "order_no") + "  " + OfflinePlanTitle(o) + "  " + Ui.Money(J.M(o, "amount"), J.S(o, "currency")), 15)));
                info.Children.Add(header);

                if (!string.IsNullOrEmpty(J.S(o, "user_id")))
                    info.Children.Add(Line(
                        AppLanguage.T("ผู้ใช้: ") + (J.S(o, "display_name") ?? "") +
                        " (" + (J.S(o, "email") ?? "") + ") • " +
                        AppLanguage.T("ผู้สมัคร: ") + (J.S(o, "registrant") ?? ""),
                        12, muted));
                else
                    info.Children.Add(Line(AppLanguage.T("ผู้ใช้ระบบ"), 12, muted));

                if (!string.IsNullOrEmpty(J.S(o, "agent_name")))
                {
                    info.Children.Add(Line(AppLanguage.T("ตัวแทนผู้ขาย: ") + J.S(o, "agent_name") + " (ID " + J.L(o, "agent_dravolia_id").ToString("00000000") + ")", 12, ColorBrush("#0090FF")));
                }
                else
                {
                    info.Children.Add(Line(AppLanguage.T("ระบบกลางส่วนกลาง (ไม่ใช่ตัวแทน)"), 12, Ui.Gold));
                }
                info.Children.Add(Line(AppLanguage.T("บัญชี: ") + (!string.IsNullOrEmpty(target) ? target : "-")
                    + "  •  " + AppLanguage.T("คีย์เก่า: ") + (J.S(o, "keyExpireDate") ?? "-")
                    + "  •  " + AppLanguage.T("คีย์ใหม่: ") + (J.S(o, "GKeyDate") ?? "-")
                    + "  •  " + AppLanguage.T("หมายเหตุ: ") + (J.S(o, "note") ?? "-"), 12, muted));
                row.Children.Add(info);

                var actStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(actStack, 1);
                row.Children.Add(actStack);

                var view = Btn(AppLanguage.T("ดูสลิป"), ColorBrush("#193B58"));
                view.FontSize = 12;
                view.Click += async (s2, e2) => await ShowSlip(view, slip, "#" + J.S(o, "order_no") + " • " + Ui.Money(J.M(o, "amount"), J.S(o, "currency")));
                actStack.Children.Add(view);

                // Approve and reject are shown for "pending" and for "pending-1", even though the
                // filter tabs have no "pending-1" entry.
                if (s == "pending" || s == "pending-1")
                {
                    var ok = Btn(AppLanguage.T("ยืนยัน"), ColorBrush("#1E5A3E"));
                    ok.FontSize = 12;
                    ok.Click += async (s2, e2) => await Act(ok, AppLanguage.T("ยืนยันแล้ว"), async () => { await AccountService.AdminApprove(oid); Render(); });
                    actStack.Children.Add(ok);
                    var no = Btn(AppLanguage.T("ยกเลิก"), ColorBrush("#5A1E28"));
                    no.FontSize = 12;
                    no.Click += async (s2, e2) => {
                        var reason = InputBox(AppLanguage.T("เหตุผล (ตัวเลือก) - ปฏิเสธคำสั่ง"), AppLanguage.T("ปฏิเสธ"), "");
                        // Cancelling the reason dialog aborts the rejection. An empty reason is
                        // allowed and sent as is.
                        if (reason == null) return;
                        await Act(no, AppLanguage.T("ปฏิเสธแล้ว"), async () => { await AccountService.AdminReject(oid, reason); Render(); });
                    };
                    actStack.Children.Add(no);
                }
                body.Children.Add(Box(row));
            }
        }
    }
}
