extern alias desktop;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using desktop::ElviDex.Foundation;
using Xunit;

[Collection("central")]
public class RechargeTests
{
    readonly CentralHost central;
    /// <summary>
    /// xUnit passes in the shared fixture of the "central" collection.
    /// </summary>
    public RechargeTests(CentralHost central) { this.central = central; }

    [Fact]
    public void RechargeOrderStaysPendingUntilAPaymentArrivesThenIsCredited()
    {
        Ui.Run(async () =>
        {
            var window = await LoginTests.OpenAs("EX1001", "pass-1001", "streamer_one");
            await LoginTests.Click(window, "钻石充值 / 订单");
            var recharge = await LoginTests.Dialog<RechargeForm>();
            var amount = recharge.Controls.OfType<TextBox>().First();
            // Zero is refused: the amount must be a whole number greater than 0.
            amount.Text = "0";
            await LoginTests.Click(recharge, "创建充值订单");
            await LoginTests.Shows(recharge, "请输入大于 0 的整数金额");
            amount.Text = "10";
            await LoginTests.Click(recharge, "创建充值订单");
            var payment = await LoginTests.Dialog<RechargePaymentForm>();
            await LoginTests.Shows(payment, "等待付款");
            using (var api = new ClientApi { SessionToken = SessionStore.Load() })
                central.Service.MarkPaid((await api.Call<RechargeOrders>("client/recharge-orders?page=1")).items[0].id);
            await LoginTests.Shows(payment, "已到账");
            payment.Close();
            await Ui.Until(() => recharge.Controls.OfType<ListBox>().First().Items.Cast<object>().Any(row => row.ToString().EndsWith("10 USDT · 已到账")));
            recharge.Close();
            await LoginTests.Shows(window, "钻石余额：1,900");
            await DesktopShellTests.Close(window);
        });
    }

    [Fact]
    public void ChangedQuoteEndsTheSavedIntentAndTheOrdersStillListByPage()
    {
        Ui.Run(async () =>
        {
            var window = await LoginTests.OpenAs("EX1001", "pass-1001", "streamer_one");
            var api = new ClientApi { SessionToken = SessionStore.Load() };
            var account = (await api.Call<CardSession>("cards/me")).account;
            var revision = (await api.Call<RechargeChannels>("payments/channels")).configRevision;
            // Creating 26 orders makes sure there is more than one page of 25.
            for (var i = 0; i < 26; i++)
                await api.Call<RechargeOrder>("client/recharge-orders", new { operationId = Guid.NewGuid().ToString(), amount = "1", channel = "binance", configRevision = revision });
            // The total includes orders made by earlier tests, which is why it is read back here.
            var total = (await api.Call<RechargeOrders>("client/recharge-orders?page=1")).total;
            var store = new RechargeIntentStore(desktop::DalriVan.Storage.Root, account.id);
            // Saved with the revision one below the current one, so the form sees a changed quote,
            // drops the intent and asks for a new choice.
            store.Save(new RechargeIntent { operationId = Guid.NewGuid().ToString(), channel = "binance", amount = "20", configRevision = revision - 1 });
            await LoginTests.Click(window, "钻石充值 / 订单");
            var recharge = await LoginTests.Dialog<RechargeForm>();
            await LoginTests.Shows(recharge, "价格已更新，请重新选择。");
            Assert.Null(store.Load());
            var list = recharge.Controls.OfType<ListBox>().First();
            await Ui.Until(() => list.Items.Count == 25);
            await LoginTests.Click(recharge, "下一页");
            // The second page holds what is left after the first 25; for example, a total of 26
            // leaves 1.
            await Ui.Until(() => list.Items.Count == total - 25);
            recharge.Close();
            await DesktopShellTests.Close(window);
        });
    }
}
