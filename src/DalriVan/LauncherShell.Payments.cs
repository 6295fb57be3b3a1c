/*
 * Runs three ways to pay for a plan: a PromptPay QR order, an online PayPal checkout that can be
 * cancelled, and a wallet purchase confirmed in a dialog. Each path reports progress through the
 * shared status text. The two online paths check the shared busy flag before starting, and only
 * PayOnline sets it. Every path ends by redrawing the launcher with Render, or with Build after a
 * PayPal payment succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        async Task PayPromptPay(string plan, long? target, Button b, string kind, int quantity)
        {
            // This path checks busy but never sets it; it only disables the button while the order
            // is being created.
            if (busy) return;
            b.IsEnabled = false;
            status.Text = AppLanguage.T("กำลังสร้าง QR…");
            // If creating the order throws, copy stays null, so the check after the try block
            // skips the QR window.
            Dictionary<string, object> copy = null;
            string name = "";
            try
            {
                copy = await AccountService.CreatePromptPay(plan, target, kind, quantity, DiscountFor(kind, target));
                // If only this payment_info call throws, copy is already set, so the window still
                // opens with an empty name.
                var pi = await AccountService.RpcObj("payment_info", null); name = J.S(pi, "promptpay_name");
                status.Text = AppLanguage.T("สร้างคำสั่งซื้อแล้ว • สแกนเพื่อชำระเงิน");
            }
            catch (Exception ex) { status.Text = AppLanguage.T("สร้างคำสั่งซื้อไม่สำเร็จ: ") + ex.Message; }
            finally { b.IsEnabled = true; }
            if (copy == null) return;
            var w = new PromptPayWindow(copy, name);
            w.Show();
            // Show is modal, so SlipSent is read once the user has closed the window.
            if (w.SlipSent) status.Text = AppLanguage.T("ส่งสลิปแล้ว • เกมจะเปิดให้หลังแอดมินอนุมัติ");
            Render();
        }

        async Task PayOnline(string plan, string method, long? target, string kind, int quantity)
        {
            if (busy) return;
            busy = true;
            // The field holds a token source only while a payment runs; the finally block disposes
            // it and sets it back to null.
            cancellation = new CancellationTokenSource();
            progress.Visibility = Visibility.Visible;
            cancel.Visibility = Visibility.Visible;
            cancel.Content = AppLanguage.T("ยกเลิกการชำระเงิน");
            string result = null;
            try
            {
                // Progress<string> runs its callback on the context it was created on, here the UI
                // thread, so messages can set status directly.
                result = await AccountService.PayWithPayPal(plan, method, target,
                    new Progress<string>(message => status.Text = message), cancellation.Token, kind, quantity, DiscountFor(kind, target));
            }
            catch (OperationCanceledException) { status.Text = AppLanguage.T("หมดเวลาหรือยกเลิกการรอ • ถ้าจ่ายแล้ว ระบบจะยืนยันให้อัตโนมัติภายหลัง"); }
            catch (Exception ex) { status.Text = AppLanguage.T("ชำระเงินไม่สำเร็จ: ") + ex.Message; }
            finally
            {
                busy = false;
                cancellation.Dispose();
                cancellation = null;
                progress.Visibility = Visibility.Collapsed;
                cancel.Visibility = Visibility.Collapsed;
                // Restores the cancel button's earlier label, because the same button is used
                // outside payments.
                cancel.Content = AppLanguage.T("ยกเลิกดาวน์โหลด");
            }
            // Any result other than "paid" re-renders, including null after an exception; in that
            // case the catch block's message stays.
            if (result == "paid")
            {
                storeDiscountCode = null;
                status.Text = AppLanguage.T(kind == "codes" ? "ชำระเงินสำเร็จ • โค้ดเกมอยู่ในหน้าตัวแทนแล้ว" :
                    (!target.HasValue ? "ชำระเงินสำเร็จ • เกมพร้อมเล่นแล้ว" : "ชำระเงินสำเร็จ • ส่งเกมให้ไอดีปลายทางแล้ว"));
                Build();
            }
            else
            {
                if (result == "waiting") status.Text = AppLanguage.T("PayPal กำลังตรวจสอบรายการ • เกมจะเปิดอัตโนมัติเมื่อยืนยันแล้ว");
                else if (result == "cancelled") status.Text = AppLanguage.T("ยกเลิกการชำระเงินแล้ว");
                else if (result == "failed") status.Text = AppLanguage.T("PayPal ปฏิเสธรายการ กรุณาลองวิธีอื่น");
                Render();
            }
        }

        async Task PayWallet(Plan p, string kind, long? target, int quantity, Button b)
        {
            // The total is the agent price times the quantity, for example 150 × 3 = 450.
            decimal total = p.agentPriceThb * quantity;
            // The "00000000" format pads the target ID to eight digits, for example 1234 becomes
            // "00001234".
            string item = kind == "codes" ? (AppLanguage.T("โค้ด ") + AppLanguage.T(Ui.PlanName(p.code)) + " x" + quantity) :
                (AppLanguage.T(Ui.PlanName(p.code)) + (target.HasValue ? AppLanguage.T(" ให้ ID ") + target.Value.ToString("00000000") : ""));
            // The purchase runs only when the user answers Yes; the account is reloaded before
            // Render so the view shows the new balance.
            if (MessageBox.Show(AppLanguage.T("จ่ายด้วยกระเป๋าเงิน ") + Ui.Local(total) + AppLanguage.T(" สำหรับ ") + item + "?", "DalriVan", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                await Act(b, kind == "codes" ? "สร้างโค้ดเกมแล้ว" : "ส่งเกมแล้ว", async () => { await AccountService.WalletBuy(p.code, kind, target, quantity); await AccountService.Load(); Render(); });
        }
    }
}
