using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalriVan
{
// PromptPayWindow — สแกน QR PromptPay ของร้าน แล้วแนบสลิป
public class PromptPayWindow
{
    private readonly Window w;
    public bool SlipSent;

    public PromptPayWindow(Dictionary<string, object> order, string accountName)
    {
        w = Ui.Frame("ชำระด้วย QR พร้อมเพย์", 440, 720);
        var panel = new StackPanel { Margin = new Thickness(30, 0, 30, 24) };
        Ui.SetBody(w, panel);

        string payload = J.S(order, "promptpay_payload");
        string orderId = J.S(order, "id");
        decimal amount  = J.M(order, "amount");

        panel.Children.Add(Ui.Bold(Ui.T("สแกนจ่ายด้วยแอปธนาคาร", 22)));
        panel.Children.Add(Ui.T("คำสั่งซื้อ #" + J.S(order, "order_no") + " • " + Ui.PlanName(J.S(order, "plan_code")), 13, Ui.Muted));

        // QR ของร้าน
        var box = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(14), Padding = new Thickness(12),
            Margin = new Thickness(0, 16, 0, 10), HorizontalAlignment = HorizontalAlignment.Center };
        var qrStack = new StackPanel();
        qrStack.Children.Add(new TextBlock { Text = "PromptPay", FontWeight = FontWeights.Bold, FontSize = 16,
            Foreground = Ui.B("#0A3D6B"), HorizontalAlignment = HorizontalAlignment.Center });
        // A payload the QR builder rejects shows the error text in place of the image, so the
        // window still opens with the amount and the upload button.
        try { qrStack.Children.Add(Ui.Qr(payload, 250)); }
        catch (Exception e) { qrStack.Children.Add(new TextBlock { Text = e.Message, Foreground = Brushes.Black }); }
        box.Child = qrStack;
        panel.Children.Add(box);

        var amountText = Ui.Bold(Ui.Raw(Ui.Money(amount, "THB"), 34, null));
        amountText.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(amountText);
        if (!string.IsNullOrWhiteSpace(accountName))
        {
            var accountText = Ui.T("ชื่อบัญชีผู้รับ: " + accountName, 13, Ui.Muted);
            accountText.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(accountText);
        }

        var steps = Ui.T(
            "1. สแกน QR และตรวจยอดเงินกับชื่อบัญชี\n" +
            "2. โอนให้ตรงยอด แล้วบันทึกสลิป\n" +
            "3. กด \"แนบสลิป\" • แอดมินตรวจแล้ว เกมจะเปิดให้อัตโนมัติ",
            13, Ui.Muted);
        steps.Margin = new Thickness(0, 14, 0, 6);
        panel.Children.Add(steps);

        var status = Ui.Raw("", 13, Ui.Muted);
        var attach = Ui.Btn("แนบสลิปการโอน", Ui.B("#268EFF"), null);
        attach.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(attach);
        attach.Click += (s, e) => AttachSlip(orderId, status, attach);

        var close = Ui.Btn("ปิดหน้าต่าง", Ui.B("#193B58"), null);
        close.Margin = new Thickness(0, 8, 0, 0);
        close.Click += (s, e) => { w.Close(); };
        panel.Children.Add(close);

        status.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(status);
    }

    private async void AttachSlip(string orderId, TextBlock status, Button attach)
    {
        string path = Ui.PickImage("เลือกรูปสลิป");
        if (path == null) return;
        // The button is disabled during upload so a second click cannot send a duplicate; finally
        // re-enables it on success or failure so a new slip can be sent.
        attach.IsEnabled = false;
        status.Text = AppLanguage.T("กำลังอัปโหลดสลิป…"); status.Foreground = Ui.Muted;
        try
        {
            await AccountService.AttachSlip(orderId, Ui.SlipJpeg(path), "image/jpeg");
            // SlipSent stays true after a later failed resend, since only a success sets it.
            SlipSent = true;
            status.Text = AppLanguage.T("ส่งสลิปแล้ว • รอแอดมินตรวจสอบ"); status.Foreground = Ui.Green;
            attach.Content = AppLanguage.T("ส่งสลิปใหม่");
        }
        catch (Exception ex) { status.Text = ex.Message; status.Foreground = Ui.Red; }
        finally { attach.IsEnabled = true; }
    }

    public void Show() { w.ShowDialog(); }
}
}
