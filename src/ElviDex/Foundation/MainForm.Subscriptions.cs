/*
 * Runs the subscription side of the window: a paged list of recharge orders for one game, a
 * purchase flow for an offer, and a dialog that shows one order or its checkout. The purchase flow
 * saves an intent per account and offer, so an operation id is reused across retries and an
 * existing order is found before a new one is created. Each step after an await checks that
 * accountGeneration still matches the value captured at the start, and stops quietly if it does
 * not.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ElviDex.Foundation
{
    internal sealed partial class MainForm : Form
    {
        private async Task OpenSubscriptionCenterAsync(string game, Form parent, int generation)
        {
            var window = ToolWindow("订阅订单");
            try
            {
                var p = Fields(window);
                var page = 1;
                // Assigned null first so the lambda can call itself from the buttons it creates
                // below.
                Func<Task> refresh = null;
                refresh = async () =>
                {
                    var orders = await api.Call<RechargeOrders>(
                        "client/recharge-orders?game=" + Uri.EscapeDataString(game) + "&page=" + page,
                        null, true);
                    // Drops the response if the account changed, the form is closing or the window
                    // was disposed while waiting.
                    if (accountGeneration != generation || closing || window.IsDisposed) return;
                    // Snapshots the controls with ToArray before removing them, since the
                    // collection changes during the loop; removed controls are disposed.
                    foreach (var control in p.Controls.Cast<Control>().ToArray()) { p.Controls.Remove(control); control.Dispose(); }
                    foreach (var order in orders.items)
                    {
                        // Each button fetches the latest copy of its order by id, shows it, then
                        // reloads the current page so the button text shows any new status.
                        p.Controls.Add(ActionButton(order.id + " · " + order.amount + " " + order.currency + " · " + RechargeForm.Status(order.status),
                            async (_, e) =>
                            {
                                try
                                {
                                    if (accountGeneration != generation) return;
                                    var current = await api.Call<RechargeOrder>(
                                        "client/recharge-orders/" + order.id, null, true);
                                    if (accountGeneration != generation) return;
                                    await ShowSubscriptionOrder(current, window);
                                    await refresh();
                                }
                                catch (Exception error) { MessageBox.Show(window, UiText.T(error.Message)); }
                            }));
                    }
                    if (orders.items.Count == 0) p.Controls.Add(new Label { AutoSize = true, Text = Tr("暂无订单") });
                    if (page > 1) p.Controls.Add(ActionButton("上一页", async (_, e) =>
                    {
                        page--;
                        try { await refresh(); }
                        catch (Exception error) { MessageBox.Show(window, UiText.T(error.Message)); }
                    }));
                    // Pages hold 25 orders: on page 2 with a total of 60, 50 < 60 adds the next
                    // button; on page 3, 75 is not below 60, so none is added.
                    if (page * 25 < orders.total) p.Controls.Add(ActionButton("下一页", async (_, e) =>
                    {
                        page++;
                        try { await refresh(); }
                        catch (Exception error) { MessageBox.Show(window, UiText.T(error.Message)); }
                    }));
                };
                // Loads the first page before the dialog opens and shows it only if the account is
                // unchanged and the form is not closing.
                await refresh();
                if (accountGeneration == generation && !closing) { ApplyLanguage(window); window.ShowDialog(parent); }
            }
            finally { window.Dispose(); }
        }

        /// <summary>
        /// With no signed-in account this returns without doing anything.
        /// </summary>
        private async Task StartSubscriptionPurchase(Offer offer, Form parent)
        {
            RechargeOrder order = null;
            var generation = accountGeneration;
            if (account != null)
            {
                var store = new RechargeIntentStore(DalriVan.Storage.Root, account.id, "subscription-" + offer.id);
                var intent = store.Load();
                // A new intent is built only after the offer's channel is listed as enabled, and
                // it records that list's configRevision and the offer's revision.
                if (intent == null)
                {
                    var channels = await api.Call<RechargeChannels>("payments/channels", null, true);
                    if (generation != accountGeneration) return;
                    if (!channels.channels.Any(c => c.id == offer.channel && c.enabled))
                        throw new InvalidOperationException(Tr("支付渠道暂未启用"));
                    intent = new RechargeIntent
                    {
                        operationId = Guid.NewGuid().ToString(),
                        amount = offer.amount,
                        channel = offer.channel,
                        configRevision = channels.configRevision,
                        offerId = offer.id,
                        offerRevision = offer.revision
                    };
                    // Saved before any order is created, so a retry after a failure sends the same
                    // operationId.
                    store.Save(intent);
                }
                // Checks whether an order already exists for this operationId; only a 404 counts
                // as none, and any other error propagates.
                try { order = await api.Call<RechargeOrder>("client/recharge-orders/" + intent.operationId, null, true); }
                catch (ApiError error) { if (error.Status != 404) throw; }
                if (generation != accountGeneration) return;
                try
                {
                    if (order == null) order = await api.Call<RechargeOrder>("client/recharge-orders", new
                    {
                        operationId = intent.operationId,
                        amount = intent.amount,
                        channel = intent.channel,
                        configRevision = intent.configRevision,
                        offerId = intent.offerId,
                        offerRevision = intent.offerRevision
                    }, true);
                }
                catch (ApiError error)
                {
                    // For these two error codes the stored intent is cleared, so the next attempt
                    // builds a new one from current data; on other errors it is kept for a retry.
                    if (error.Code == "SUBSCRIPTION_INVALID" || error.Code == "PAYMENT_QUOTE_CHANGED") store.Clear();
                    throw;
                }
                // CREDITED, FAILED and CLOSED end the purchase and clear the intent; any other
                // status goes on to checkout.
                if (order.status == "CREDITED")
                {
                    store.Clear();
                    MessageBox.Show(parent, Tr("订阅已生效") + " " + order.endsAt);
                    return;
                }
                if (order.status == "FAILED" || order.status == "CLOSED")
                {
                    store.Clear();
                    MessageBox.Show(parent, RechargeForm.Status(order.status));
                    return;
                }
                if (generation != accountGeneration) return;
                await ShowSubscriptionOrder(order, parent);
                if (generation != accountGeneration) return;
                // Re-reads the order after the dialog closes and clears the intent only if it has
                // reached one of those end statuses.
                order = await api.Call<RechargeOrder>("client/recharge-orders/" + intent.operationId, null, true);
                if (order.status == "CREDITED" || order.status == "FAILED" || order.status == "CLOSED") store.Clear();
            }
        }

        private async Task ShowSubscriptionOrder(RechargeOrder order, Form parent)
        {
            if (order.status == "CREDITED") { MessageBox.Show(parent, Tr("订阅已生效") + " " + order.endsAt); return; }
            // For these statuses a checkout is requested with an empty body, and the returned
            // order replaces the one passed in.
            if (order.status == "PREPARING" || order.status == "PENDING" || order.status == "UNKNOWN")
            {
                order = await api.Call<RechargeOrder>("client/recharge-orders/" + order.id + "/checkout",
                    new { }, true);
            }
            // Only this checkout kind with a signed-in account opens the payment form; every other
            // case ends in the read-only receipt below.
            if (order.checkout != null && order.checkout.kind == "binance-personal" && account != null)
            {
                using (var payment = new RechargePaymentForm(api, account.id, order))
                {
                    ApplyLanguage(payment);
                    payment.ShowDialog(parent);
                }
                return;
            }
            using (var receipt = ToolWindow("订阅订单"))
            {
                var p = Fields(receipt);
                AddField(p, "订单编号", new TextBox { ReadOnly = true, Text = order.id });
                // Test orders get a prefix before the status text.
                p.Controls.Add(new Label { AutoSize = true, Text = (order.isTest ? Tr("隔离测试：") : "") + RechargeForm.Status(order.status) });
                p.Controls.Add(ActionButton("关闭", (_, e) => receipt.Close()));
                ApplyLanguage(receipt);
                receipt.ShowDialog(parent);
            }
        }
    }
}
