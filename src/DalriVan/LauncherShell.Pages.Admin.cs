using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DalriVan
{
    /// <summary>The admin page (a tab per part) and the agent page.</summary>
    public partial class LauncherShell
    {
        /// <summary>
        /// Each tab button's label is also its adminTab value. The prices tab returns early and
        /// gets neither the body panel nor the render id.
        /// </summary>
        void AdminPage()
        {
            sections.Children.Add(Ui.Bold(Text(PageAdmin, 28)));
            var tabs = new WrapPanel { Margin = new Thickness(0, 8, 0, 12) };
            sections.Children.Add(tabs);
            foreach (var tab in new[] { "ภาพรวม", "ผู้ใช้", "คำสั่งซื้อ", "ราคาและการชำระเงิน", "ถอนเงินตัวแทน", "บันทึกระบบ" })
            {
                var name = tab;
                var button = Btn(name, name == adminTab ? accent : ColorBrush("#193B58"));
                button.Margin = new Thickness(0, 0, 8, 8);
                button.Click += delegate { adminTab = name; Render(); };
                tabs.Children.Add(button);
            }
            if (adminTab == "ราคาและการชำระเงิน") { AdminPrices(); return; }
            var body = new StackPanel();
            sections.Children.Add(body);
            // The async loaders get this id so they can drop their results if another Render has
            // run since.
            int id = renderId;
            switch (adminTab)
            {
                case "ผู้ใช้": AdminUsers(body, id); break;
                case "คำสั่งซื้อ": LoadAdminOrders(body, id); break;
                case "ถอนเงินตัวแทน": PaintAdminFinances(body, id); break;
                case "บันทึกระบบ": PaintAdminAudit(body, id); break;
                default: AdminOverview(body, id); break;
            }
        }

        /// <summary>The agent page: the agent code and link, the wallet, plans bought for a player ID or as codes, and a withdrawal request.</summary>
        void AgentPage()
        {
            int id = renderId;
            sections.Children.Add(Ui.Bold(Text(PageAgent, 28)));
            var info = new StackPanel();
            sections.Children.Add(Box(info));
            info.Children.Add(Text("กำลังโหลด…", 13, muted));
            LoadAgent(info, id);

            sections.Children.Add(Ui.Bold(Text("ส่งเกมให้ลูกค้า", 20)));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
            // A stored target is shown zero-padded to eight digits, so 1234 appears as 00001234.
            var target = Ui.Input(agentTarget.HasValue ? agentTarget.Value.ToString("00000000") : "", 170);
            var set = Btn("ค้นหาไอดี", accent); set.Margin = new Thickness(10, 0, 0, 0);
            set.Click += async (s, e) => await Act(set, "✓ ยืนยันผู้รับแล้ว • เลือกเกมด้านล่าง", async () =>
            {
                long player;
                if (!long.TryParse(target.Text.Trim(), out player)) throw new Exception(AppLanguage.T("ID ต้องเป็นตัวเลข 8 หลัก"));
                await AccountService.LookupPlayer(player);
                // agentTarget is set only after the lookup returns without throwing. A failed
                // lookup keeps the previous target.
                agentTarget = player; Render();
            });
            row.Children.Add(target); row.Children.Add(set);
            sections.Children.Add(row);
            var plans = new WrapPanel();
            sections.Children.Add(plans);
            // A delegate that reads the current target is passed only when a target exists. The
            // last argument is true exactly when there is no target.
            LoadPlans(plans, id, agentTarget.HasValue ? (Func<long?>)CurrentAgentTarget : null, !agentTarget.HasValue);

            sections.Children.Add(Ui.Bold(Text("ถอนเงิน", 20)));
            var amount = Ui.Input("", 120); var account = Ui.Input("", 260);
            var withdraw = Btn("ขอถอนเงิน", Ui.Gold); withdraw.Foreground = Ui.B("#2A1C00");
            withdraw.Click += async (s, e) => await Act(withdraw, "ส่งคำขอถอนเงินแล้ว • รอแอดมินโอน", async () =>
            {
                decimal value;
                // Invariant culture reads "1,234.50" as 1234.50, with the comma as a group
                // separator. Zero and negative amounts are rejected.
                if (!decimal.TryParse(amount.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value) || value <= 0) throw new Exception(AppLanguage.T("จำนวนเงินไม่ถูกต้อง"));
                await AccountService.RequestWithdrawal(value, "promptpay", account.Text.Trim());
                // The account is reloaded before rendering, so the page shows the wallet after the
                // request.
                await AccountService.Load(); Render();
            });
            var form = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
            form.Children.Add(amount); account.Margin = new Thickness(10, 0, 10, 0); form.Children.Add(account); form.Children.Add(withdraw);
            sections.Children.Add(form);
        }

        /// <summary>
        /// This is async void. A load error is shown in the panel only when no newer render has
        /// started.
        /// </summary>
        async void LoadAgent(StackPanel info, int id)
        {
            Dictionary<string, object> agent;
            try { agent = await AccountService.MyAgent(); }
            catch (Exception ex) { if (id == renderId) AdminError(info, ex); return; }
            // A render that happened during the await makes this panel stale, so it is left alone.
            if (id != renderId) return;
            info.Children.Clear();
            var code = J.S(agent, "agent_code");
            info.Children.Add(Ui.Bold(Text(AppLanguage.T("รหัสตัวแทน ") + code, 18)));
            var link = AccountService.AgentLink(code);
            info.Children.Add(Line(link, 12, muted));
            var copy = Btn("คัดลอกลิงก์", ColorBrush("#193B58")); copy.HorizontalAlignment = HorizontalAlignment.Left;
            copy.Click += delegate { Ui.Copy(link); Ui.Toast(copy, "คัดลอกแล้ว"); };
            info.Children.Add(copy);
            info.Children.Add(WalletCard());
            // The game codes the agent bought; a click copies one, and the unused ones are marked.
            var codes = J.Arr(agent, "codes");
            int unused = 0;
            // Unused codes are counted in a first pass so the header can show both totals before
            // the list.
            foreach (var c in codes) if (IsUnredeemed(c)) unused++;
            info.Children.Add(Ui.Bold(Line(AppLanguage.T("โค้ดของฉัน (") + unused + AppLanguage.T(" ยังไม่ใช้ / ") + codes.Count + AppLanguage.T(" ทั้งหมด)"), 16)));
            if (codes.Count == 0) info.Children.Add(Text("ยังไม่มีโค้ด", 13, muted));
            foreach (var c in codes)
            {
                string value = J.S(c, "code");
                bool open = IsUnredeemed(c);
                var row = Btn(value + (open ? "  •  " + AppLanguage.T("ยังไม่ใช้") : ""), ColorBrush("#193B58"));
                row.HorizontalAlignment = HorizontalAlignment.Left;
                if (!open) row.Foreground = muted;
                row.Click += delegate { Ui.Copy(value); Ui.Toast(row, "คัดลอกโค้ดแล้ว"); };
                info.Children.Add(row);
            }
        }
    }
}
