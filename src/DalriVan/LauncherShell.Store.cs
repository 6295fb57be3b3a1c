using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DalriVan
{
    /// <summary>The store's cards: a plan per game with its ways to pay, the agent wallet, and the order history.</summary>
    public partial class LauncherShell
    {
        /// <summary>The applied agent discount code, for a first purchase for oneself only.</summary>
        string DiscountFor(string kind, long? target) { return DiscountActive && target == null && kind != "codes" ? storeDiscountCode : null; }

        /// <summary>
        /// Error messages and the empty notice both use this so they look like a card in the list.
        /// </summary>
        UIElement EmptyState(string message) { return Box(Text(message, 14, muted)); }

        /// <summary>A plan card: the game and its days, the price (agent price for agents), PromptPay, PayPal/card when online payment is on, and the wallet for agents.</summary>
        UIElement GameCard(Plan p, Func<long?> target, bool wallet)
        {
            var a = AccountService.Current;
            // With no account this is false, so the list price is shown and no wallet button is
            // offered.
            bool agentPrice = a != null && a.IsAgent;
            var col = new StackPanel { Width = 300 };
            col.Children.Add(Ui.Bold(Text(Ui.PlanName(p.code), 18)));
            col.Children.Add(Text(p.days + AppLanguage.T(" วัน"), 13, muted));
            decimal thb = agentPrice ? p.agentPriceThb : p.priceThb;
            col.Children.Add(Ui.Bold(Ui.Raw(Ui.Local(thb), 26, Ui.Gold)));
            // The discount line appears only when DiscountFor returns a code, which requires no
            // target.
            if (DiscountFor("vip", target == null ? null : target()) != null) col.Children.Add(Text(AppLanguage.T("ลด ") + storeDiscountPct + "%", 12, Ui.Green));
            var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            col.Children.Add(buttons);
            // A "codes" purchase never gets the personal discount, since DiscountFor refuses that
            // kind.
            string kind = wallet ? "codes" : "vip";
            var promptPay = Btn("พร้อมเพย์", accent); buttons.Children.Add(promptPay);
            // target is called when the button is pressed, not when the card is built, so the
            // target current at click time is used.
            promptPay.Click += async delegate { await PayPromptPay(p.code, target == null ? null : target(), promptPay, kind, 1); };
            if (AccountService.OnlinePay)
            {
                var online = Btn("PayPal / บัตร", ColorBrush("#193B58")); online.Margin = new Thickness(8, 0, 0, 0); buttons.Children.Add(online);
                // The "paypal" method string is sent for both PayPal and card, since they share
                // this one button.
                online.Click += async delegate { await PayOnline(p.code, "paypal", target == null ? null : target(), kind, 1); };
            }
            // The wallet button is offered only to agents whose balance was positive when the card
            // was built.
            if (agentPrice && a.walletThb > 0)
            {
                var fromWallet = Btn("จ่ายด้วยกระเป๋าเงิน", Ui.Gold); fromWallet.Foreground = Ui.B("#2A1C00"); fromWallet.Margin = new Thickness(8, 0, 0, 0); buttons.Children.Add(fromWallet);
                fromWallet.Click += async delegate { await PayWallet(p, kind, target == null ? null : target(), 1, fromWallet); };
            }
            var card = Box(col); card.Margin = new Thickness(0, 0, 14, 14);
            return card;
        }

        /// <summary>The agent's wallet balance beside the plans.</summary>
        UIElement WalletCard()
        {
            var a = AccountService.Current;
            var col = new StackPanel { Width = 300 };
            col.Children.Add(Ui.Bold(Text("กระเป๋าเงินตัวแทน", 16)));
            // With no account the balance shows as zero instead of failing.
            col.Children.Add(Ui.Bold(Ui.Raw(Ui.Money(a == null ? 0 : a.walletThb, "THB"), 26, Ui.Gold)));
            var card = Box(col); card.Margin = new Thickness(0, 0, 14, 14);
            return card;
        }

        /// <summary>The player's orders, newest first, with cancel for an order still waiting for payment.</summary>
        async void FillOrders(StackPanel holder, int id, bool wallet)
        {
            List<Dictionary<string, object>> orders;
            // An error is shown only if this render is still current; otherwise it is dropped
            // silently.
            try { orders = await AccountService.MyOrders(); }
            catch (Exception ex) { if (id == renderId) { holder.Children.Clear(); holder.Children.Add(EmptyState(ex.Message)); } return; }
            // After the await another render may have replaced the page, and this holder would
            // then be detached, so stale results are discarded.
            if (id != renderId) return;
            holder.Children.Clear();
            if (orders.Count == 0) { holder.Children.Add(EmptyState(AppLanguage.T("ยังไม่มีคำสั่งซื้อ"))); return; }
            foreach (var o in orders)
            {
                var st = J.S(o, "status");
                var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                row.Children.Add(Ui.Pill(Ui.Status(st), Ui.StatusColor(st), Ui.B("#14202B")));
                row.Children.Add(Line("  " + Ui.PlanName(J.S(o, "plan_code")) + " • " + Ui.Money(J.M(o, "amount"), J.S(o, "currency")) + " • " + Ui.Method(J.S(o, "method")) + " • " + Ui.Date(J.T(o, "created_at")), 13, null));
                // Only orders still in the "pending" status get a cancel button.
                if (st == "pending")
                {
                    // orderId is captured per iteration, so each cancel button cancels its own
                    // order.
                    var orderId = J.S(o, "id");
                    var cancel = Btn("ยกเลิกคำสั่งซื้อ", ColorBrush("#3A2530")); cancel.FontSize = 12; cancel.Margin = new Thickness(10, 0, 0, 0);
                    // Render after cancelling reloads the order list, so the cancelled order shows
                    // its new status.
                    cancel.Click += async (s, e) => await Act(cancel, "ยกเลิกแล้ว", async () => { await AccountService.CancelOrder(orderId); Render(); });
                    row.Children.Add(cancel);
                }
                holder.Children.Add(row);
            }
        }
    }
}
