using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        async Task AdminUsers(StackPanel body, TextBox q)
        {
            // Capture the render counter so a result that arrives after another Render() has
            // started can be dropped instead of overwriting the newer page.
            int id = renderId;
            try
            {
                var d = await AccountService.AdminUsers(adminSearch);
                // A newer render has begun while waiting, so this result is stale.
                if (id != renderId) return;
                body.Children.Clear();
                body.Children.Add(AdminPanel(T("ผู้ใช้ทั้งหมด"),
                    new UIElement[] { Text("ค้นหา:", 13, muted), q, Text(SearchNote, 12.0, muted) }, delegate(object s, RoutedEventArgs e)
                {
                    // Only store the search text. Render() runs this method again, and that is
                    // what fetches the filtered list.
                    adminSearch = q.Text.Trim();
                    Render();
                }));
                var users = J.Arr(d, "users");
                var plans = new List<Plan>();
                // Flatten every plan group into one list so both the access line and the grant
                // dialog can look a game up by id.
                foreach (var pu in AccountService.Data.plans) plans.AddRange(PlansOf(pu));
                if (users.Count == 0) body.Children.Add(Empty(Lang("ไม่พบข้อมูล", "No data found")));
                else foreach (Dictionary<string, object> o in users)
                {
                    string uid = J.S(o, "id");
                    var uroles = RolesOf(o);
                    Dictionary<string, object> u = o;
                    var card = new StackPanel();
                    card.Children.Add(FriendCard(o, "รหัส " + J.S(o, "code") + "   ·   wallet " + Ui.Money(J.M(o, "wallet_balance"), J.S(o, "wallet_currency")) + "   ·   " + I(o, "Game days on account", "อายุบริการ") + " " + J.S(o, "trial_days") + T(" วัน")));
                    bool banned = J.B(o, "banned");
                    var userGames = J.Object(o, "active_plans");
                    Func<KeyValuePair<string, object>, string> planLine = kv =>
                    {
                        // Plans are matched by game id, and the first match wins. An unknown id
                        // shows the raw key instead of a name.
                        var pl = plans.FirstOrDefault(x => x.gameId == kv.Key);
                        // Expiry values are read as UTC. A value that fails to parse leaves only
                        // the plan name, with no date.
                        return (pl != null ? pl.name : kv.Key) + " " +
                        (DateTime.TryParse(Convert.ToString(kv.Value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                             DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var until) ? AppLanguage.T("ถึง ") + Ui.Date(until) : "");
                    };
                    card.Children.Add(Ui.Bold(Line("game access:  " + (userGames.Count == 0 ? "-" : string.Join("   ·   ", userGames.Select(planLine))), 12.0, muted)));
                    card.Children.Add(Line(I(o, "Using agent", "ผู้แนะนำ") + ": " + (o.ContainsKey("referrer_agent_id") && o["referrer_agent_id"] != null ? J.S(o, "referrer_agent_id") : T("ไม่มี")) + "   ·   " + I(o, "Wallet", "กระเป๋า") + ": " + (banned ? I(o, "Account disabled", "งดใช้งาน") : I(o, "Normal", "ปกติ"))));
                    var role = Ui.RoleCombo(AppLanguage.Lang == "en" ? new [] { "member", "agent", "admin" } : new [] { "สมาชิก", "ตัวแทน", "ผู้ดูแล" }, roleText(o));
                    var setRole = Btn(T("บันทึกระดับ"), Dim); var give = Btn(T("ให้เกม"), Gold); give.Foreground = B("#2A1C00"); var adj = Btn(T("ปรับยอดบาท"), Dim); var link = Btn(T("ผูกตัวแทน"), Dim); var ban = Btn(banned ? T("เปิดใช้งาน") : T("งดใช้งาน"), banned ? Teal : Red); if (!banned) ban.Foreground = B("#220A0F");
                    setRole.Click += async delegate { await Act(setRole, "เปลี่ยนระดับแล้ว", async () => { await AccountService.AdminSetRole(uid, (string)role.SelectedItem); Render(); }); };
                    give.Click += async delegate {
                        var pick = AskGame(J.S(u, "display_name"), plans, userGames);
                        // The sign of the picked day count chooses the message: positive grants,
                        // negative reduces days already held.
                        if (pick != null) await Act(give, pick.Item2 > 0 ? "ให้เกมแล้ว" : "ลดวันเล่นแล้ว", async () => { await AccountService.AdminGrantGame(uid, pick.Item1, pick.Item2); Render(); });
                    };
                    adj.Click += async delegate {
                        string txt = Ask("จำนวนบาทที่จะเพิ่ม (ใส่ลบเพื่อหัก เช่น -100)", "");
                        decimal amt;
                        // Invariant culture makes "." the decimal point and "," a group separator,
                        // so "1,000.50" means 1000.5. A negative amount deducts. Zero or
                        // unparsable input sends no request.
                        if (txt != null && decimal.TryParse(txt, NumberStyles.Number, CultureInfo.InvariantCulture, out amt) && amt != 0) await Act(adj, "ปรับยอดกระเป๋าแล้ว", async () => { await AccountService.AdminAdjustWallet(uid, amt, AppLanguage.T("แอดมินปรับยอด")); Render(); });
                    };
                    // A cancelled prompt (null) asks for confirmation and then unlinks. Text that
                    // does not parse as a long also sends null, so it unlinks too, but without the
                    // confirmation.
                    link.Click += async delegate { string refTxt = Ask("ID ตัวแทน 8 หลัก (เว้นว่าง = ยกเลิกการผูก)", ""); long parsed; if (refTxt == null && MessageBox.Show(AppLanguage.T("ยกเลิกการผูกตัวแทนของ ") + J.S(u, "display_name") + "?", "DalriVan", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; long? agent = refTxt == null || !long.TryParse(refTxt, out parsed) ? (long?)null : parsed; await Act(link, "บันทึกแล้ว", async () => { await AccountService.AdminSetReferrer(uid, agent); Render(); }); };
                    // The new state is the inverse of the one read when this card was built.
                    // Render() afterwards rebuilds the card, so the button label and colour follow
                    // the saved state.
                    ban.Click += async delegate { bool next = !banned; if (MessageBox.Show((next ? T("งดใช้งาน ") : T("เปิดใช้งาน ")) + J.S(u, "display_name") + "?", "DalriVan", MessageBoxButton.YesNo) == MessageBoxResult.Yes) await Act(ban, T("บันทึกแล้ว"), async () => { await AccountService.AdminSetBan(uid, next, T("งดใช้งาน"), 0); Render(); }); };
                    card.Children.Add(Row(role, setRole));
                    card.Children.Add(Row(give, adj, link, ban));
                    body.Children.Add(Box(card));
                }
            }
            catch (Exception x) { if (id == renderId) AdminError(body, x); }
        }
        /// <summary>
        /// The caller supplies the render id. A failed fetch shows the error only if this render is
        /// still current, then stops before touching the page.
        /// </summary>
        async void AdminOverview(StackPanel body, int id)
        {
            Dictionary<string, object> d;
            try
            {
                d = await AccountService.AdminStats();
            }
            catch (Exception x) { if (id == renderId) AdminError(body, x); return; }
            // Checked again after the await, because the page may have changed while the stats
            // were loading.
            if (id != renderId) return;
            body.Children.Clear();
            var cards = new WrapPanel();
            body.Children.Add(cards);
            foreach (var m in new [] { new[] { "ผู้ใช้ทั้งหมด", J.S(d, "users") }, new[] { "ผู้เล่นที่มีเกม", J.S(d, "vip") }, new[] { PageAgent, J.S(d, "agents") }, new[] { "สลิปรอตรวจ", J.S(d, "review") }, new[] { "รอชำระ", J.S(d, "pending") }, new[] { "สมัครใหม่ 7 วัน", J.S(d, "new_users_7d") }, new[] { "รายได้ 30 วัน (USD)", Ui.Money(J.M(d, "revenue_usd_30d"), "USD") }, new[] { "รายได้ 30 วัน (THB)", Ui.Money(J.M(d, "revenue_thb_30d"), "THB") }, new[] { "คำขอถอนเงินรอโอน", J.S(d, "withdrawals") }, new[] { "ยอดในกระเป๋าตัวแทนรวม", Ui.Money(J.M(d, "wallets_thb"), "THB") } })
            {
                // The fixed width keeps the stat cards in an even grid inside the WrapPanel.
                var p = new StackPanel { Width = 170.0 }; p.Children.Add(Text(m[0], 12.0, muted)); p.Children.Add(Ui.Bold(Line(m[1], 28.0))); var b = Box(p); b.Padding = new Thickness(18); cards.Children.Add(b);
            }
            // Shortcut buttons appear only when the count is above zero. They switch to page 4 for
            // withdrawals or page 2 for slips and re-render.
            if (J.L(d, "withdrawals") > 0) { var go = Btn("ดูคำขอถอนเงิน", Ui.Gold); go.Foreground = Ui.B("#2A1C00"); go.HorizontalAlignment = HorizontalAlignment.Left; go.Click += delegate { page = 4; Render(); }; body.Children.Add(go); }
            if (J.L(d, "review") > 0) { var go2 = Btn("ตรวจสลิปที่รออยู่", Ui.Gold); go2.Foreground = Ui.B("#2A1C00"); go2.HorizontalAlignment = HorizontalAlignment.Left; go2.Click += delegate { page = 2; Render(); }; body.Children.Add(go2); }
        }
    }
}
