/*
 * Renders the admin dashboard into the given panel by awaiting a stats dictionary from
 * AccountService, then filling a wrap of labelled value cards and adding shortcut buttons where
 * counts call for them. The id argument is compared with the shared renderId after the await, so a
 * render that has since been replaced leaves the panel alone.
 */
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
        async void AdminOverview(StackPanel body, int id)
        {
            Dictionary<string, object> d;
            try
            {
                // Failures are shown only while this render is still current; otherwise the
                // exception is dropped and the method returns.
                d = await AccountService.AdminStats();
            }
            catch (Exception x) { if (id == renderId) AdminError(body, x); return; }
            // Another render may have started during the await; clearing the body without this
            // check would wipe the newer page.
            if (id != renderId) return;
            body.Children.Clear();
            var cards = new WrapPanel();
            body.Children.Add(cards);
            // Each entry is a label plus display text: counts come from J.S, and money values are
            // formatted by Ui.Money with their currency code.
            foreach (var m in new [] { new[] { "ผู้ใช้ทั้งหมด", J.S(d, "users") }, new[] { "ผู้เล่นที่มีเกม", J.S(d, "vip") }, new[] { PageAgent, J.S(d, "agents") }, new[] { "สลิปรอตรวจ", J.S(d, "review") }, new[] { "รอชำระ", J.S(d, "pending") }, new[] { "สมัครใหม่ 7 วัน", J.S(d, "new_users_7d") }, new[] { "รายได้ 30 วัน (USD)", Ui.Money(J.M(d, "revenue_usd_30d"), "USD") }, new[] { "รายได้ 30 วัน (THB)", Ui.Money(J.M(d, "revenue_thb_30d"), "THB") }, new[] { "คำขอถอนเงินรอโอน", J.S(d, "withdrawals") }, new[] { "ยอดในกระเป๋าตัวแทนรวม", Ui.Money(J.M(d, "wallets_thb"), "THB") } })
            {
                // The fixed width gives the cards equal width, so the WrapPanel lines them up in
                // even rows.
                var p = new StackPanel { Width = 170.0 }; p.Children.Add(Text(m[0], 12.0, muted)); p.Children.Add(Ui.Bold(Line(m[1], 28.0))); var b = Box(p); b.Padding = new Thickness(18); cards.Children.Add(b);
            }
            // Shortcut buttons appear only when the count is above zero. They open the agent
            // withdrawals or the slips waiting for review.
            if (J.L(d, "withdrawals") > 0) { var go = Btn("ดูคำขอถอนเงิน", Ui.Gold); go.Foreground = Ui.B("#2A1C00"); go.HorizontalAlignment = HorizontalAlignment.Left; go.Click += OpenAgentWithdrawals; body.Children.Add(go); }
            // Added after the withdrawals button, so the two stack in that order below the cards.
            if (J.L(d, "review") > 0) { var go2 = Btn("ตรวจสลิปที่รออยู่", Ui.Gold); go2.Foreground = Ui.B("#2A1C00"); go2.HorizontalAlignment = HorizontalAlignment.Left; go2.Click += OpenOrdersForReview; body.Children.Add(go2); }
        }
    }
}
