using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalriVan
{
    public partial class LauncherShell
    {
        async void PayPayPalCodes()
        {
            int count = askQuantity();
            // A zero quantity is treated as the user backing out, and no payment starts until a
            // plan has been picked.
            if (count == 0 || chosen == null) return;
            await PayOnline(chosen.code, "paypal", null, "codes", count);
        }

        async void PayCardCodes()
        {
            int count = askQuantity();
            if (count == 0 || chosen == null) return;
            await PayOnline(chosen.code, "card", null, "codes", count);
        }

        async void query()
        {
            decimal amount;
            // Parsing uses the invariant culture, so "1,000.50" is accepted but a comma decimal
            // such as "12,5" is not read as twelve and a half; zero and negative amounts are
            // rejected as well.
            if (!decimal.TryParse(amt.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                status.Text = AppLanguage.T("จำนวนเงินไม่ถูกต้อง"); return;
            }
            if (acct.Text.Trim().Length < 5) { status.Text = AppLanguage.T("กรุณากรอกบัญชีที่จะรับเงิน"); return; }
            // When the UI is not in Thai mode the typed amount is converted to baht at Ui.Rate and
            // rounded to 2 places, e.g. 10 at a rate of 35.5 gives 355.00, so the confirmation
            // always shows a baht figure.
            decimal thb = Ui.Thai ? amount : Math.Round(amount * Ui.Rate, 2);
            var cfm = MessageBox.Show(AppLanguage.T("ขอถอน ") + Ui.Local(thb) + AppLanguage.T(" ไปที่ ") + acct.Text.Trim() + "?",
                "DalriVan", MessageBoxButton.YesNo);
            // Any answer other than Yes, including closing the dialog, leaves without sending the
            // request.
            if (cfm != MessageBoxResult.Yes) return;
            await Act(req, "ส่งคำขอถอนเงินแล้ว • รอแอดมินโอน", () => Task.FromResult(0));
        }

        void CopyCode(string code)
        {
            Ui.Copy(code);
            status.Text = AppLanguage.T("คัดลอกโค้ดแล้ว");
        }

        async void BuildPlans(StackPanel holder, int id, Dictionary<string,object> his,
            List<Plan> all, decimal sel, long pendThb)
        {
            var action = new WrapPanel { Margin = new Thickness(0,10,0,0) };
            // The daily-pack exchange button is offered only for id 4, and only while the history
            // map reports a positive "points" value; a missing "points" key would throw here.
            if (id == 4 && his != null && System.Convert.ToInt32(his["points"]) > 0)
                action.Children.Add(Ui.Btn(Ui.Gold, Ui.Navy, T("🔄  แลกแพ็กรายวัน"), (s,e) => Convert("daily")));
            if (id == 12 || id == 24)
                action.Children.Add(Ui.Btn(Ui.Secondary, Ui.Text, T("🔒  บัญชีถอนได้ (เปลี่ยน)"), (s,e) => ChangeWithdrawAccount()));
            var cancel = Ui.Btn(Ui.Danger, Ui.White, T("✕  ยกเลิกรายการ"), (s,e) => CancelOrder());
            // The cancel button is always added but stays collapsed unless there is a pending baht
            // amount, so the action row keeps the same order of children.
            cancel.Visibility = pendThb > 0 ? Visibility.Visible : Visibility.Collapsed;
            action.Children.Add(cancel);
            holder.Children.Add(action);

            var box = Ui.Card();
            var stack = new StackPanel();
            box.Child = stack;
            box.Padding = new Thickness(0);

            var pays = chosen == null ? new List<string>() : chosen.paymentMethods();
            // If the chosen plan lists no payment methods, or no plan is chosen yet, the three
            // default methods are offered so the combo is never empty and index 0 is valid.
            if (pays.Count == 0) pays = new List<string> { "wallet", "paypal", "card" };
            var pickRow = new Grid { Margin = new Thickness(14,10,14,8) };
            pickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            pickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var payHolder = new StackPanel();
            payHolder.Children.Add(new Label { Content = T("2) เลือกวิธีชำระเงิน"), FontWeight = FontWeights.Bold, Foreground = Ui.LightText, FontSize = 12.5, Padding = new Thickness(0) });
            payCombo = Ui.CardCombo();
            payCombo.Margin = new Thickness(0,3,0,2);
            foreach (var p in pays)
                Ui.DropAdd(payCombo, Ui.PayFull("", p));
            payCombo.SelectedIndex = 0;
            payHolder.Children.Add(payCombo);
            var pmake = Ui.Btn(Ui.Blue, Ui.White, T("สร้างธุรกรรม"), (s,e) => CreateBankPay());
            pmake.Width = Double.NaN; pmake.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Column 1 is a fixed 10-pixel gap between the method picker in column 0 and the
            // create button in column 2.
            Grid.SetColumn(pmake, 2);
            pickRow.Children.Add(payHolder);
            pickRow.Children.Add(pmake);
            stack.Children.Add(pickRow);

            var rows = new WrapPanel { Margin = new Thickness(14,4,14,14) };

            foreach (var p in all)
            {
                var b = new Grid { Margin = new Thickness(6), Width = 224, Height = 92 };
                // The plan whose size equals sel is drawn with a black border; sold-out plans get
                // a transparent border and a disabled pick button.
                var tier = (p.size == sel);
                bool sold = p.soldOut;
                var card = new StackPanel { Width = 214, Height = 82 };
                card.Background = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255));
                card.Children.Add(new Grid { Width = 6, HorizontalAlignment = HorizontalAlignment.Left });
                string range = p.sale > 0 ? "  (" + Ui.FmtRange(p.sale, p.price) + ")" : "";
                var lbl = Ui.Lbl(Ui.PlanName(p.name) + "  " + Ui.Money(Ui.DispPrice(p.price, p.sale)) + range, 12.5, FontWeights.SemiBold);
                lbl.HorizontalAlignment = HorizontalAlignment.Center;
                lbl.Margin = new Thickness(0,14,0,4);
                card.Children.Add(lbl);
                var cagePick = sold ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
                var cage = new Border {
                    BorderThickness = new Thickness(4),
                    BorderBrush = tier ? Brushes.Black : cagePick,
                };
                cage.Child = card;
                b.Children.Add(cage);
                var pick = new Button { Content = T("เลือก"), Width = 214, Height = 82,
                    Style = (Style)FindResource("NeoBtnPick"),
                    Cursor = sold ? System.Windows.Input.Cursors.No : System.Windows.Input.Cursors.Hand,
                    IsEnabled = !sold,
                    ToolTip = sold ? Ui.T("หมดรอบ · ไม่งั้นรับได้") : Ui.T("เลือกแพ็กนี้")
                };
                // Picking stores the plan and calls recalc, which the payment methods above depend
                // on.
                pick.Click += (s,e) => { chosen = p; recalc.Invoke(); };
                b.Children.Add(pick);
                rows.Children.Add(b);
            }
            stack.Children.Add(rows);
            holder.Children.Add(box);
        }
    }
}
