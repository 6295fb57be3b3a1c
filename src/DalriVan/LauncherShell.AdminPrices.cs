/*
 * Builds the admin pricing view. It loads all plans and the admin settings, then fills a wrap
 * panel with one editable card per plan, followed by an agent-settings card and a PromptPay card.
 * Each plan card's save button checks its own boxes and sends one rebuilt Plan. The two settings
 * cards hand their text boxes to SavePromptpay and SaveGeneral. A render counter taken at the
 * start lets the method drop its results when another view was rendered while the loads were
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        public async void AdminPrices()
        {
            // Taking a fresh token marks this render as the current one; any later render bumps
            // renderId, which is how the checks after the awaits notice that this render is stale.
            int id = ++renderId;
            ScrollViewer scroll;
            var body = ViewHost(out scroll);
            List<Plan> plans;
            Dictionary<string, object> s;
            try
            {
                // The two loads run one after the other, and a failure in either shows the error
                // only if this render is still current.
                plans = await AccountService.AllPlans();
                s = await AccountService.AdminSettings();
            }
            catch (Exception ex)
            {
                if (id == renderId) AdminError(body, ex);
                return;
            }
            // Returning here keeps a slow load from overwriting a view the user has already moved
            // away from.
            if (id != renderId) return;

            body.Children.Clear();

            var grid = new WrapPanel();
            body.Children.Add(grid);
            foreach (var p in plans)
            {
                var c = new StackPanel { Width = 300 };
                // A plan with no gameId gets the discontinued-sale prefix instead of the game
                // icon.
                c.Children.Add(Ui.Bold(Text((string.IsNullOrEmpty(p.gameId) ? "(เลิกขายแล้ว) " : "🎮 ") + p.name, 17)));
                c.Children.Add(Text("ชื่อที่แสดง", 12, muted));
                var nameBox = Ui.Input(p.name ?? "", double.NaN);
                c.Children.Add(nameBox);
                c.Children.Add(Text("จำนวนวันที่ได้ต่อการซื้อ 1 ครั้ง", 12, muted));
                var daysBox = Ui.Input(p.days.ToString(), double.NaN);
                c.Children.Add(daysBox);

                // Each call appends a label and a box to this card; the "0.##" format shows 12.50
                // as "12.5" and 10 as "10".
                Func<string, decimal, TextBox> addPriceBox = (lbl, v) =>
                {
                    c.Children.Add(Text(lbl, 12, muted));
                    var box = Ui.Input(v.ToString("0.##"), double.NaN);
                    c.Children.Add(box);
                    return box;
                };
                var usd = addPriceBox("ราคาปกติ (USD)", p.priceUsd);
                var list = addPriceBox("ราคาก่อนลด / ขีดฆ่า (USD)", p.listPriceUsd);
                var agentUsd = addPriceBox("ราคาตัวแทน (USD)", p.agentPriceUsd);
                var thb = addPriceBox("ราคา QR พร้อมเพย์ (บาท)", p.priceThb);
                var agentThb = addPriceBox("ราคาตัวแทน QR (บาท)", p.agentPriceThb);
                var active = new CheckBox { Content = AppLanguage.T("เปิดขาย"), IsChecked = p.active, Foreground = Foreground, Margin = new Thickness(0, 0, 0, 8) };
                c.Children.Add(active);
                var save = Btn("บันทึกราคา", accent);
                save.HorizontalAlignment = HorizontalAlignment.Left;
                c.Children.Add(save);

                save.Click += async (ss, ee) => await Act(save, "บันทึกราคาแล้ว", async () =>
                {
                    // Reads with the invariant culture, so "1,234.567" becomes 1234.57, while "0",
                    // a blank or plain text throws with the offending input in the message.
                    Func<TextBox, decimal> dec = t =>
                        decimal.TryParse(t.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal x) && x > 0
                            ? Math.Round(x, 2) : throw new Exception(AppLanguage.T("ราคาไม่ถูกต้อง: ") + t.Text);
                    // A day count outside 1 to 3650 aborts the save before any price is read.
                    if (!int.TryParse(daysBox.Text.Trim(), out int days) || days < 1 || days > 3650)
                        throw new Exception(AppLanguage.T("จำนวนวันต้องเป็น 1-3650"));
                    // The strike-through price is optional: a blank or unparsable box leaves
                    // listUsd at 0, which is saved as is.
                    decimal.TryParse(list.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal listUsd);
                    // Values are read from the boxes at click time. The initializer runs in order,
                    // so the first bad price throws and AdminUpdatePlan is never reached. The code
                    // comes from the loaded plan and selects which plan is updated.
                    var plan = new Plan
                    {
                        code = p.code,
                        name = nameBox.Text.Trim(),
                        days = days,
                        priceUsd = dec(usd),
                        listPriceUsd = Math.Round(listUsd, 2),
                        agentPriceUsd = dec(agentUsd),
                        priceThb = dec(thb),
                        agentPriceThb = dec(agentThb),
                        active = (active.IsChecked ?? false)
                    };
                    await AccountService.AdminUpdatePlan(plan);
                });

                grid.Children.Add(Box(c));
            }

            var ppId = Ui.Input(J.S(s, "promptpay_id"), double.NaN);
            var ppName = Ui.Input(J.S(s, "promptpay_name"), double.NaN);
            // Filled by the settings loop below; the save handler reads it only on click, after
            // the list is complete.
            var fields = new List<KeyValuePair<string, TextBox>>();
            var savePp = Btn("บันทึกพร้อมเพย์", accent);
            savePp.HorizontalAlignment = HorizontalAlignment.Left;
            savePp.Click += (ss, ee) => SavePromptpay(ppId, ppName, savePp);

            var saveAg = Btn("บันทึกการตั้งค่าตัวแทน", accent);
            saveAg.HorizontalAlignment = HorizontalAlignment.Left;
            saveAg.Click += (ss, ee) => SaveGeneral(fields, saveAg);

            var right = new StackPanel { Width = 330 };
            right.Children.Add(Ui.Bold(Text("พร้อมเพย์ (QR)", 17)));
            right.Children.Add(Text("เบอร์มือถือ 10 หลัก, เลขบัตรประชาชน/ผู้เสียภาษี 13 หลัก หรือ e-Wallet 15 หลัก", 12, muted));
            right.Children.Add(ppId);
            right.Children.Add(Text("ชื่อบัญชีที่แสดงใต้ QR", 12, muted));
            right.Children.Add(ppName);
            right.Children.Add(savePp);

            var right2 = new StackPanel { Width = 330 };
            right2.Children.Add(Ui.Bold(Text("ระบบตัวแทน", 17)));
            // Each pair is a settings key and its label; the key both reads the current value and
            // names the field passed on save.
            var settingFields = new[] {
                new[]{"discount_pct","ส่วนลดครั้งแรกด้วยรหัสตัวแทน (%)"},
                new[]{"commission_months","ระยะเวลาผูกลูกค้ากับตัวแทน (เดือน)"},
                new[]{"usd_thb_rate","อัตราแปลง USD → บาท (ค่าคอมและการแสดงผล)"},
                new[]{"min_withdrawal_thb","ถอนเงินขั้นต่ำ (บาท)"},
                new[]{"download_url","ลิงก์ดาวน์โหลด Launcher (ปลายทางของลิงก์ตัวแทน)"}
            };
            foreach (var d in settingFields)
            {
                right2.Children.Add(Text(d[1], 12, muted));
                var box = Ui.Input(J.S(s, d[0]), double.NaN);
                right2.Children.Add(box);
                fields.Add(new KeyValuePair<string, TextBox>(d[0], box));
            }
            right2.Children.Add(saveAg);
            // The agent card is added before the PromptPay card, so it appears first after the
            // plan cards.
            grid.Children.Add(Box(right2));

            var note = Text("PayPal และบัตร: ตั้งค่า PAYPAL_CLIENT_ID / PAYPAL_SECRET / PAYPAL_ENV ใน Supabase Edge Function secrets (ดู server/README.md)", 12, muted);
            note.Margin = new Thickness(0, 16, 0, 0);
            // The note goes at the bottom of the PromptPay card, which is only then added to the
            // grid.
            right.Children.Add(note);
            grid.Children.Add(Box(right));
        }

    }
}
