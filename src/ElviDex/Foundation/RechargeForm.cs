using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElviDex.Foundation;

/// <summary>Checkout details of an order, as the service returns them.</summary>
sealed class RechargeCheckout { public string kind, amount, currency, note, qrDataUrl, nickname, receiver; }

/// <summary>
/// A recharge or subscription order. revision is a decimal string compared as a BigInteger.
/// </summary>
sealed class RechargeOrder {
  /// <summary>
  /// The checkout is null when the service sends none; OpenOrder then shows only the id and status.
  /// </summary>
  public string id, status, amount, currency, endsAt, purpose, revision, reason, diamonds; public bool isTest; public RechargeCheckout checkout;
}

sealed class RechargeOrders { public List<RechargeOrder> items = new List<RechargeOrder>(); public int total; }

sealed class RechargeChannel { public string id; public bool enabled; }

sealed class RechargeChannels { public List<RechargeChannel> channels = new List<RechargeChannel>(); public long configRevision; }

/// <summary>
/// Diamond recharge and the account's order list. A new order is journalled first as a
/// RechargeIntent, so that a retry after a crash or a lost reply resumes the same operation.
/// </summary>
sealed class RechargeForm : Form {
  static readonly Dictionary<string, string> Statuses = new Dictionary<string, string> {
    { "PREPARING", "正在准备付款" }, { "PENDING", "等待付款" }, { "UNKNOWN", "到账状态核验中" }, { "CREDITED", "已到账" },
    { "REVIEW", "人工核查中" }, { "CLOSED", "订单已关闭" }, { "FAILED", "订单失败" } };
  readonly ClientApi api; readonly CardAccount account; readonly RechargeIntentStore store;
  readonly ComboBox channel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(110, 20), Size = new Size(180, 28) };
  readonly TextBox amount = new TextBox { Location = new Point(110, 58), Size = new Size(180, 28) };
  readonly Button create = new Button { Text = UiText.T("创建充值订单"), Location = new Point(310, 56), Size = new Size(150, 32) };
  readonly ListBox orders = new ListBox { Location = new Point(20, 130), Size = new Size(560, 220) };
  readonly Button previous = new Button { Text = UiText.T("上一页"), Location = new Point(20, 360), Size = new Size(90, 30) };
  readonly Button next = new Button { Text = UiText.T("下一页"), Location = new Point(120, 360), Size = new Size(90, 30) };
  readonly Label state = new Label { Location = new Point(20, 96), Size = new Size(560, 28) };
  long configRevision; int page = 1; bool working;

  /// <summary>
  /// Either plan counts as known, even on a disabled account; only HasEntry looks at disabled.
  /// </summary>
  internal static bool HasKnownPlan(CardAccount account) { return account != null && (account.charge_mode == "diamond" || account.charge_mode == "time"); }
  /// <summary>Only a usable account on the diamond plan buys diamonds.</summary>
  internal static bool HasEntry(CardAccount account) { return account != null && !account.disabled && account.charge_mode == "diamond"; }
  /// <summary>
  /// A null or unlisted status shows as "状态未知"; every label passes through UiText.T.
  /// </summary>
  internal static string Status(string status) { string text; return UiText.T(status != null && Statuses.TryGetValue(status, out text) ? text : "状态未知"); }

  internal RechargeForm(ClientApi source, CardAccount owner, string root) {
    api = source; account = owner; store = new RechargeIntentStore(root, owner.id);
    Text = UiText.T("钻石充值"); ClientSize = new Size(600, 410); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; Font = new Font("Microsoft YaHei UI", 9F);
    Controls.Add(new Label { Text = UiText.T("支付渠道"), Location = new Point(20, 24), Size = new Size(88, 24) });
    Controls.Add(new Label { Text = UiText.T("金额"), Location = new Point(20, 62), Size = new Size(88, 24) });
    Controls.AddRange(new Control[] { channel, amount, create, state, orders, previous, next });
    // Every handler goes through Run, so a click while another operation is running is ignored.
    create.Click += async delegate { await Run(CreateOrder); };
    orders.DoubleClick += async delegate { var order = orders.SelectedItem as OrderRow; if (order != null) await Run(() => OpenOrder(order.Order)); };
    previous.Click += async delegate { page--; await Run(LoadOrders); };
    next.Click += async delegate { page++; await Run(LoadOrders); };
    // Channels load first so an intent can be resumed; the order list refreshes in finally even
    // when resuming throws.
    Shown += async delegate { await Run(async () => { await LoadChannels(); try { await ResumeIntent(); } finally { await LoadOrders(); } }); };
  }

  /// <summary>The account left the diamond plan while the dialog was open.</summary>
  internal void HideForModeChange() { if (!IsDisposed) Close(); }

  sealed class OrderRow { public RechargeOrder Order; public override string ToString() { return Order.id + " · " + Order.amount + " " + Order.currency + " · " + Status(Order.status); } }

  /// <summary>
  /// Only one operation runs at a time. An error message goes to the state label, and after each
  /// await the form may already be disposed.
  /// </summary>
  async Task Run(Func<Task> work) {
    if (working || IsDisposed) return;
    working = true; create.Enabled = false;
    try { await work(); }
    catch (Exception error) { if (!IsDisposed) state.Text = UiText.T(error.Message); }
    finally { working = false; if (!IsDisposed) create.Enabled = true; }
  }

  async Task LoadChannels() {
    var result = await api.Call<RechargeChannels>("payments/channels", null, true);
    configRevision = result.configRevision;
    channel.Items.Clear();
    foreach (var item in result.channels.Where(c => c.enabled)) channel.Items.Add(item.id);
    if (channel.Items.Count > 0) channel.SelectedIndex = 0; else state.Text = UiText.T("支付渠道暂未启用");
  }

  async Task LoadOrders() {
    // Previous can take the page below 1, so it is clamped here.
    if (page < 1) page = 1;
    var result = await api.Call<RechargeOrders>("client/recharge-orders?page=" + page, null, true);
    if (IsDisposed) return;
    orders.Items.Clear();
    foreach (var order in result.items) orders.Items.Add(new OrderRow { Order = order });
    // Pages hold 25 orders. For example, on page 2 with a total of 50, Next is disabled; with a
    // total of 51, it is enabled.
    previous.Enabled = page > 1; next.Enabled = page * 25 < result.total;
  }

  /// <summary>An intent left by an earlier attempt is resumed before a new one can be made.</summary>
  async Task ResumeIntent() {
    var intent = store.Load();
    if (intent != null) await Submit(intent);
  }

  async Task CreateOrder() {
    var text = amount.Text.Trim();
    // The amount must be 1 to 30 digits with no leading zero, so "0" and "007" are rejected.
    if (!System.Text.RegularExpressions.Regex.IsMatch(text, "^[1-9][0-9]{0,29}$")) { state.Text = UiText.T("请输入大于 0 的整数金额"); return; }
    if (channel.SelectedItem == null) { state.Text = UiText.T("支付渠道暂未启用"); return; }
    // Only one intent per account is kept, so an unresolved one blocks a new order.
    if (store.Load() != null) { state.Text = UiText.T("上一笔充值仍在处理，请先核对原订单"); return; }
    // The operation id and the quote revision are fixed here and reused unchanged on every retry.
    var intent = new RechargeIntent { operationId = Guid.NewGuid().ToString(), channel = (string)channel.SelectedItem, amount = text, configRevision = configRevision };
    // The intent is saved before the request is sent, so a crash after sending still leaves the
    // operation id on disk.
    store.Save(intent);
    await Submit(intent);
  }

  async Task Submit(RechargeIntent intent) {
    RechargeOrder order = null;
    // The order is first looked up by operation id, so a retry does not create a second order. A
    // 404 means it was never created; any other error stops here.
    try { order = await api.Call<RechargeOrder>("client/recharge-orders/" + intent.operationId, null, true); }
    catch (ApiError error) { if (error.Status != 404) throw; }
    try {
      if (order == null) order = await api.Call<RechargeOrder>("client/recharge-orders", new { operationId = intent.operationId, amount = intent.amount, channel = intent.channel, configRevision = intent.configRevision }, true);
    } catch (ApiError error) {
      // A changed quote makes the saved intent stale; the next attempt builds a new one.
      if (error.Code == "PAYMENT_QUOTE_CHANGED") store.Clear();
      throw;
    }
    // Only final statuses clear the intent; any other status keeps it, so the next open resumes
    // it.
    if (order.status == "CREDITED" || order.status == "FAILED" || order.status == "CLOSED") store.Clear();
    state.Text = Status(order.status);
    await OpenOrder(order);
    await LoadOrders();
  }

  async Task OpenOrder(RechargeOrder order) {
    // Orders still awaiting payment are reloaded through the checkout call to get payment details.
    if (order.status == "PREPARING" || order.status == "PENDING" || order.status == "UNKNOWN")
      order = await api.Call<RechargeOrder>("client/recharge-orders/" + order.id + "/checkout", new { }, true);
    // The form may have closed during the await.
    if (IsDisposed) return;
    if (order.checkout != null && order.checkout.kind == "binance-personal") {
      using (var payment = new RechargePaymentForm(api, account.id, order)) payment.ShowDialog(this);
    } else MessageBox.Show(this, order.id + "\r\n" + Status(order.status) + (order.checkout == null ? "" : "\r\n" + order.checkout.amount + " " + order.checkout.currency + " · " + order.checkout.note), Text);
    // The order is reloaded after the payment dialog closes. The intent is cleared only for a
    // final status whose order id equals the saved operation id.
    var current = await api.Call<RechargeOrder>("client/recharge-orders/" + order.id, null, true);
    if (current.status == "CREDITED" || current.status == "FAILED" || current.status == "CLOSED") { var saved = store.Load(); if (saved != null && saved.operationId == current.id) store.Clear(); }
  }
}
