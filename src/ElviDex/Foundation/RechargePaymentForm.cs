using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElviDex.Foundation;

/// <summary>
/// Payment dialog for one order; polls every 3 seconds until the order reaches a final status or
/// the window closes.
/// </summary>
sealed class RechargePaymentForm : Form {
  readonly ClientApi api; readonly string owner, orderId; readonly bool subscription; readonly Timer timer = new Timer { Interval = 3000 };
  readonly PictureBox picture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(20, 65), Size = new Size(240, 240) };
  readonly Label state = new Label { Location = new Point(20, 333), Size = new Size(590, 65) };
  readonly Button copyNote = new Button { Text = UiText.T("复制付款附言"), Location = new Point(282, 210), Size = new Size(140, 32) };
  readonly Button copyAmount = new Button { Text = UiText.T("复制金额"), Location = new Point(432, 210), Size = new Size(120, 32) };
  bool loading, closed; string revision;
  internal RechargePaymentForm(ClientApi source, string accountId, RechargeOrder order) {
    var pay = order.checkout;
    // Refuses to show anything unless the checkout matches the order: same amount, USDT, note
    // "BOX" plus the order GUID without dashes, and a bounded PNG data URL.
    if (pay == null || pay.kind != "binance-personal" || pay.amount != order.amount || pay.currency != "USDT" || pay.note != "BOX" + Guid.Parse(order.id).ToString("N")
      || !System.Text.RegularExpressions.Regex.IsMatch(pay.qrDataUrl ?? "", "^data:image/png;base64,[A-Za-z0-9+/=]+$") || pay.qrDataUrl.Length > 500000) {
      throw new InvalidDataException(UiText.T("付款信息无效，请重新读取原订单。"));
    }
    owner = accountId; subscription = order.purpose == "subscription"; orderId = order.id; revision = order.revision;
    // Own client with the same session so disposing it on close leaves the caller's client usable.
    api = new ClientApi(source.Endpoint, 25) { SessionToken = source.SessionToken };
    Text = order.isTest ? UiText.T("隔离付款展示 · 无真实付款") : subscription ? "Binance · " + UiText.T("订阅订单") : UiText.T("Binance · 钻石充值"); ClientSize = new Size(630, 450); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; Font = new Font("Microsoft YaHei UI", 9F); AutoScaleMode = AutoScaleMode.Dpi;
    // Substring(22) drops the "data:image/png;base64," prefix checked above; the bitmap is copied
    // so the stream can be closed.
    using (var stream = new MemoryStream(Convert.FromBase64String(pay.qrDataUrl.Substring(22)))) using (var image = Image.FromStream(stream)) picture.Image = new Bitmap(image);
    Controls.Add(new Label { Text = UiText.T("使用币安 App 扫码 · 核对金额并填写本单附言"), Location = new Point(20, 20), Size = new Size(590, 28) });
    Controls.Add(new Label { Text = pay.amount + " USDT", Font = new Font("Microsoft YaHei UI", 20F, FontStyle.Bold), Location = new Point(282, 66), Size = new Size(320, 42) });
    Controls.Add(new Label { Text = (subscription ? UiText.T("购买游戏时间权益") : UiText.T("到账 ") + order.diamonds + UiText.T(" 钻石")) + UiText.T("\r\n收款人：") + pay.nickname + "（" + pay.receiver + "）", Location = new Point(282, 116), Size = new Size(330, 43) });
    Controls.Add(new TextBox { Text = pay.note, ReadOnly = true, Location = new Point(282, 170), Size = new Size(322, 25) });
    Controls.Add(new Label { Text = UiText.T("通用个人码：请在币安填写上方金额及完整附言。\r\n后台会自动核验到账，关闭窗口也会继续查款。"), Location = new Point(282, 254), Size = new Size(324, 66) });
    copyNote.Click += delegate { Clipboard.SetText(pay.note); }; copyAmount.Click += delegate { Clipboard.SetText(pay.amount); };
    var close = new Button { Text = UiText.T("关闭"), Location = new Point(520, 402), Size = new Size(90, 32) }; close.Click += delegate { Close(); }; Controls.AddRange(new Control[] { picture, state, copyNote, copyAmount, close });
    UpdateState(order);
    Shown += async delegate { timer.Start(); await Poll(); };
    timer.Tick += async delegate { await Poll(); };
    FormClosed += delegate { closed = true; timer.Stop(); timer.Dispose(); picture.Image.Dispose(); api.Dispose(); };
  }
  void UpdateState(RechargeOrder order) {
    state.Text = (order.isTest ? UiText.T("隔离测试：") : "") + RechargeForm.Status(order.status) + (order.status == "CREDITED" ? (subscription ? UiText.T("，订阅已生效。") : UiText.T("，已增加 ") + order.diamonds + UiText.T(" 钻石。")) : UiText.T("。请勿重复支付；金额或附言不符时需要核查。")) + (order.reason == null ? "" : "\r\n" + order.reason);
    bool active = new[] { "PREPARING", "PENDING", "UNKNOWN" }.Contains(order.status); picture.Visible = copyNote.Enabled = copyAmount.Enabled = active;
    // Final statuses stop polling; UNKNOWN keeps polling.
    if (new[] { "CREDITED", "REVIEW", "CLOSED", "FAILED" }.Contains(order.status)) timer.Stop();
  }
  async Task Poll() {
    // loading stops overlapping polls when a request outlasts the timer interval.
    if (loading || closed) return;
    loading = true;
    try {
      var session = await api.Call<CardSession>("cards/me");
      // Each await can finish after the form closed; these checks stop touching disposed controls.
      if (closed) return;
      // The session switched account or lost access, so the dialog closes instead of showing
      // another account's order.
      if (session.account == null || session.account.id != owner || (!subscription && !RechargeForm.HasEntry(session.account))) { Close(); return; }
      var order = await api.Call<RechargeOrder>("client/recharge-orders/" + this.orderId);
      if (closed) return;
      // Only equal or newer revisions are applied, so a late stale response never rolls the shown
      // status back.
      if (System.Numerics.BigInteger.Parse(order.revision) >= System.Numerics.BigInteger.Parse(revision)) { revision = order.revision; UpdateState(order); }
    } catch (ApiError error) { if (!closed) { if (error.Status == 401 || error.Status == 403) Close(); else state.Text = UiText.T("暂时无法读取到账状态，后台会继续核验。请勿重复付款。"); } }
    catch { if (!closed) state.Text = UiText.T("暂时无法读取到账状态，请稍后查看原订单，勿重复付款。"); } finally { loading = false; }
  }
}
