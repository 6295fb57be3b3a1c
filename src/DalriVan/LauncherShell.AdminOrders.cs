/*
 * Builds the admin order list for the launcher window and handles the admin's save actions.
 * LoadAdminOrders fetches orders for the current adminOrderFilter, then draws a row of filter
 * buttons and one boxed row per order with buyer, pricing, payment and note details. Each row can
 * have buttons to view the slip, approve or reject, and these run through Act or ViewSlip. The
 * shared renderId token makes an older load give way to a newer one. The save helpers send
 * settings one at a time, and PlanNumber builds a labelled numeric input.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Web.Script.Serialization;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        /// <summary>
        /// The id argument is the render token for this load. After each await it is compared with
        /// renderId, so results from a load that a newer render has replaced are thrown away and
        /// cannot overwrite the screen.
        /// </summary>
        async void LoadAdminOrders(StackPanel body, int id)
        {
            List<Dictionary<string, object>> orders;
            try
            {
                orders = await AccountService.AdminOrders(adminOrderFilter);
            }
            catch (Exception ex)
            {
                // A failure from a replaced load is also dropped, so its error never takes the
                // place of the current view.
                if (id != renderId)
                    return;
                AdminError(body, ex);
                return;
            }
            if (id != renderId)
                return;
            // The panel is cleared only once the fetch has succeeded and is still current. On
            // failure, AdminError gets the panel as it was.
            body.Children.Clear();

            WrapPanel filters = new WrapPanel();
            // The empty string means no status filter and gets its own caption. The button for the
            // active filter is drawn with the accent brush.
            foreach (string st in new string[] { "review", "pending", "paid", "rejected", "cancelled", "" })
            {
                string cap = st == "" ? "ทั้งหมด" : Ui.Status(st);
                Button b = Btn(cap, st == adminOrderFilter ? accent : ColorBrush("#193B58"));
                b.FontSize = 12;
                // st is declared inside the foreach, so each handler captures its own value. A
                // click stores it in adminOrderFilter and asks for the admin view again, which
                // starts a new render.
                b.Click += delegate { adminOrderFilter = st; View("admin"); };
                filters.Children.Add(b);
            }
            body.Children.Add(filters);

            // When there are no orders, the filter bar is still added first, so the admin can
            // switch filters.
            if (orders.Count == 0) { TextBlock none = Text("ไม่มีรายการ", 14, muted); none.Margin = new Thickness(0, 14, 0, 0); body.Children.Add(none); return; }
            foreach (Dictionary<string, object> o in orders)
            {
                string orderId = J.S(o, "id");
                string st = J.S(o, "status");
                string slip = J.S(o, "slip_path");
                // The left column takes the spare width for the details. The auto-width right
                // column holds the action buttons.
                Grid row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel left = new StackPanel();
                row.Children.Add(left);
                StackPanel head = new StackPanel { Orientation = Orientation.Horizontal };
                head.Children.Add(Ui.Pill(Ui.Status(st), Ui.StatusColor(st), Ui.B("#14202B")));
                head.Children.Add(Ui.Bold(Line("#" + J.S(o, "order_no") + "  " + Ui.Money(J.M(o, "amount"), J.S(o, "currency")) + "  •  " + AppLanguage.T(Ui.PlanName(J.S(o, "plan_code"))), 15)));
                left.Children.Add(head);
                string buyerName = J.S(o, "buyer_name");
                // Each ID is zero-padded to eight digits, so 1234 becomes 00001234.
                string buyerLine = buyerName + " (ID " + J.L(o, "buyer_dravolia_id").ToString("00000000") + ")";
                string targetLine = J.S(o, "target_name") + " (ID " + J.L(o, "target_dravolia_id").ToString("00000000") + ")";
                // The recipient part is added only when the buyer and target IDs differ. The
                // agent-price marker is added only when that flag is true.
                left.Children.Add(Line(AppLanguage.T("ผู้ซื้อ: ") + buyerLine + (J.L(o, "buyer_dravolia_id") != J.L(o, "target_dravolia_id") ? AppLanguage.T("  →  ผู้รับ: ") + targetLine : "") + (J.B(o, "agent_price") ? AppLanguage.T("  • ราคาตัวแทน") : ""), 12, muted));
                if (J.S(o, "kind") == "codes")
                    left.Children.Add(Line(AppLanguage.T("ชุดโค้ดเกม x") + J.L(o, "quantity"), 12, Ui.Gold));
                // This line appears if a discount, a commission amount or an agent name is
                // present. Each part is added on its own, so a 10 percent discount alone shows
                // just the discount part with its code.
                if (J.L(o, "discount_pct") > 0 || J.M(o, "commission_thb") > 0 || !String.IsNullOrEmpty(J.S(o, "commission_agent_name")))
                    left.Children.Add(Line((J.L(o, "discount_pct") > 0 ? AppLanguage.T("ส่วนลด ") + J.L(o, "discount_pct") + "% (" + J.S(o, "discount_code") + ")  " : "") + (String.IsNullOrEmpty(J.S(o, "commission_agent_name")) ? "" : AppLanguage.T("ตัวแทน ") + J.S(o, "commission_agent_name") + "  ") + (J.M(o, "commission_thb") > 0 ? AppLanguage.T("ค่าคอม ") + Ui.Money(J.M(o, "commission_thb"), "THB") : ""), 12, Ui.Gold));
                // The paid date and the PayPal order id are added only when they exist.
                left.Children.Add(Line(AppLanguage.T(Ui.Method(J.S(o, "method"))) + " • " + AppLanguage.T("สร้าง ") + Ui.Date(J.T(o, "created_at")) + (J.T(o, "paid_at").HasValue ? AppLanguage.T(" • ชำระ ") + Ui.Date(J.T(o, "paid_at")) : "") + (String.IsNullOrEmpty(J.S(o, "paypal_order_id")) ? "" : " • PayPal " + J.S(o, "paypal_order_id")), 12, muted));
                if (!String.IsNullOrEmpty(J.S(o, "note")))
                    left.Children.Add(Line(AppLanguage.T("หมายเหตุ: ") + J.S(o, "note"), 12, Ui.Red));

                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(actions, 1);
                row.Children.Add(actions);
                if (!String.IsNullOrEmpty(slip))
                {
                    Button view = Btn("ดูสลิป", ColorBrush("#193B58"));
                    view.FontSize = 12;
                    actions.Children.Add(view);
                    // These are copied into locals so the click handler uses this row's slip path
                    // and caption.
                    string viewPath = slip;
                    string viewCap = orderId + "  " + Ui.Money(J.M(o, "amount"), J.S(o, "currency"));
                    view.Click += async delegate { await ViewSlip(view, viewPath, viewCap); };
                }
                // Only review and pending orders get approve and reject buttons. Other orders can
                // show at most the slip button.
                if (st == "review" || st == "pending")
                {
                    Button approve = Btn("อนุมัติ", ColorBrush("#1E7A52"));
                    approve.FontSize = 12;
                    actions.Children.Add(approve);
                    string approveId = J.S(o, "id"); string approveWho = targetLine;
                    approve.Click += async delegate
                    {
                        // The admin must confirm the amount and the recipient. Any answer other
                        // than Yes stops before any request is sent.
                        MessageBoxResult answer = MessageBox.Show(
                            AppLanguage.T("ยืนยันว่าได้รับเงิน ") + Ui.Money(J.M(o, "amount"), J.S(o, "currency")) +
                            AppLanguage.T(" แล้ว และเปิดเกมให้ ") + approveWho + "?",
                            "DalriVan", MessageBoxButton.YesNo);
                        if (answer != MessageBoxResult.Yes) return;
                        // Act gets the button, a success message and the work to run. The approval
                        // request itself runs only inside that delegate.
                        await Act(approve, "อนุมัติแล้ว • เปิดเกมให้ผู้รับแล้ว", async delegate { await AccountService.AdminApprove(approveId); });
                    };
                    Button reject = Btn("ปฏิเสธ", ColorBrush("#5A1E28"));
                    reject.FontSize = 12;
                    actions.Children.Add(reject);
                    string rejectId = J.S(o, "id");
                    reject.Click += async delegate
                    {
                        // A null reply from Ask cancels the rejection. Any other string, including
                        // an empty one, is sent as the reason.
                        string reason = Ask("เหตุผลที่ปฏิเสธ (ผู้ซื้อจะเห็นข้อความนี้)", "สลิปไม่ถูกต้อง หรือยอดไม่ตรง");
                        if (reason == null) return;
                        await Act(reject, "ปฏิเสธแล้ว", async delegate { await AccountService.AdminReject(rejectId, reason); });
                    };
                }
                body.Children.Add(Box(row));
            }
        }

        /// <summary>
        /// The button stays disabled through the download and the modal slip window, because
        /// ShowDialog blocks until that window closes. The finally block enables it again whether
        /// the fetch, the decode or the dialog fails, and any error message goes to the status
        /// text.
        /// </summary>
        async Task ViewSlip(Button b, string path, string caption)
        {
            b.IsEnabled = false;
            try
            {
                byte[] bytes = await AccountService.AdminSlip(path);
                Window w = Ui.Frame("สลิป " + caption, 520, 760);
                ScrollViewer scrollSlip = new ScrollViewer();
                scrollSlip.Margin = new Thickness(16, 0, 16, 16);
                scrollSlip.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                Image img = new Image();
                // The image scales uniformly inside a scroll viewer that shows a vertical
                // scrollbar only when needed.
                img.Source = Ui.Bitmap(bytes, 0);
                img.Stretch = Stretch.Uniform;
                scrollSlip.Content = img;
                Ui.SetBody(w, scrollSlip);
                w.ShowDialog();
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { b.IsEnabled = true; }
        }

        /// <summary>
        /// Both trimmed values are saved one after the other in a single Act. If the first request
        /// throws, the second one is never sent.
        /// </summary>
        async void SavePromptpay(TextBox ppId, TextBox ppName, Button savePp)
        {
            await Act(savePp, "บันทึกพร้อมเพย์แล้ว", async delegate
            {
                await AccountService.AdminSetSetting("promptpay_id", ppId.Text.Trim());
                await AccountService.AdminSetSetting("promptpay_name", ppName.Text.Trim());
            });
        }

        /// <summary>
        /// One request is sent per field, in list order. A failure stops the rest, but the settings
        /// already saved stay saved.
        /// </summary>
        async void SaveGeneral(List<KeyValuePair<string, TextBox>> fields, Button saveAg)
        {
            await Act(saveAg, "บันทึกการตั้งค่าแล้ว", async delegate
            {
                foreach (KeyValuePair<string, TextBox> kv in fields)
                    await AccountService.AdminSetSetting(kv.Key, kv.Value.Text.Trim());
            });
        }

        /// <summary>
        /// Adds a label and a text box to the panel and returns the box so the caller can read it
        /// later. The value is written with invariant culture and two decimals, so 1234.5 shows as
        /// 1234.50 whatever the system locale is.
        /// </summary>
        TextBox PlanNumber(Panel c, string label, decimal value)
        {
            c.Children.Add(Text(label, 12, muted));
            TextBox box = Ui.Input(value.ToString("0.00", CultureInfo.InvariantCulture), double.NaN);
            c.Children.Add(box);
            return box;
        }
    }
}
