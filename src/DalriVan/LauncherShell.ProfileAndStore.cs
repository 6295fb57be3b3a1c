/*
 * Builds the launcher's profile page and game store page by appending WPF elements to the shared
 * `sections` panel. Both pages read AccountService.Current, and a game counts as owned only while
 * its expiry in `games` is later than DateTime.UtcNow. Saving a display name goes through
 * AccountService, then reloads the account and calls Build() to redraw. A discount code that has
 * been applied is kept in the storeDiscount fields, and Render() redraws the store around it.
 * Prices and order history start as placeholder panels that LoadPlans and FillOrders fill, each
 * given the renderId taken when the store page was built.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalriVan
{
    public partial class LauncherShell
    {
        /// <summary>
        /// Appends the header, the owned games, the profile editor and the account details to
        /// sections, in that order. If no account is loaded, the page is left empty.
        /// </summary>
        private void ProfilePage()
        {
            var a = AccountService.Current;
            // Every later line dereferences the account, so with no account loaded the method
            // stops before adding anything.
            if (a == null) return;

            var head = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 20)
            };
            head.Children.Add(Ui.Avatar(a.avatarUrl, a.displayName, 96));
            var who = new StackPanel { Margin = new Thickness(20, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            head.Children.Add(who);
            who.Children.Add(Ui.Bold(Line(a.displayName, 28)));
            // ID ของตัวเอง (เบอร์สมาชิก) พร้อมปุ่มคัดลอก
            var idRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            who.Children.Add(idRow);
            idRow.Children.Add(Line(AppLanguage.T("ID ของคุณ: ") + a.DravoliaIdText, 15, muted));
            var copy = Btn("คัดลอก", ColorBrush("#193B58"));
            copy.FontSize = 12;
            copy.Padding = new Thickness(10, 4, 10, 4);
            copy.Margin = new Thickness(10, 0, 0, 0);
            // The copy button copies the same ID text that the row displays, and the toast is
            // shown over the button.
            copy.Click += delegate { Clipboard.SetText(a.DravoliaIdText); Ui.Toast(copy, "คัดลอก ID แล้ว"); };
            idRow.Children.Add(copy);
            var tags = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            who.Children.Add(tags);
            tags.Children.Add(Ui.Pill(Ui.Role(a.role), ColorBrush("#193B58"), Brushes.White));
            // A null games map counts as empty. Only entries whose expiry is still ahead are kept,
            // sorted soonest first. For example, expiries of yesterday, +3 days and +30 days give
            // two entries, with the +3 day one first. This one list drives both the count pill and
            // the "my games" box.
            var live = (a.games ?? new System.Collections.Generic.Dictionary<string, DateTime>())
                .Where(kv => kv.Value > DateTime.UtcNow).OrderBy(kv => kv.Value).ToList();
            // Admins always get the gold "all games" pill. Anyone else gets gold only with at
            // least one live game, and otherwise gets the plain "not bought" pill.
            tags.Children.Add(Ui.Pill(a.IsAdmin ? "เล่นได้ทุกเกม (แอดมิน)"
                : live.Count > 0 ? "เกมที่ซื้อแล้ว: " + live.Count : "ยังไม่ได้ซื้อเกม",
                a.IsAdmin || live.Count > 0 ? Ui.Gold : ColorBrush("#3A2530"),
                a.IsAdmin || live.Count > 0 ? Ui.B("#2A1C00") : Brushes.White));
            sections.Children.Add(head);

            // เกมของฉัน — แสดงเฉพาะเกมที่ยังไม่หมดอายุ
            if (live.Count > 0)
            {
                var mine = new StackPanel();
                mine.Children.Add(Ui.Bold(Text("เกมของฉัน", 18)));
                foreach (var kv in live)
                {
                    // The catalogue may be null or may lack this id. In that case the label comes
                    // from Ui.PlanName, using the key with a "g_" prefix.
                    var g = games == null ? null : games.FirstOrDefault(x => x.id == kv.Key);
                    var row = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
                    var until = Line(AppLanguage.T("เล่นได้ถึง ") + Ui.Date(kv.Value), 13, Ui.Green);
                    // The expiry date is docked right and added first. The name is added last, so
                    // it takes the remaining width, because a DockPanel's last child fills by
                    // default.
                    DockPanel.SetDock(until, Dock.Right); row.Children.Add(until);
                    row.Children.Add(Line(g == null ? Ui.PlanName("g_" + kv.Key) : g.name, 14, null));
                    mine.Children.Add(row);
                }
                sections.Children.Add(Box(mine));
            }

            var box = new StackPanel();
            box.Children.Add(Ui.Bold(Text("ข้อมูลโปรไฟล์", 18)));
            box.Children.Add(Text("ชื่อที่แสดง", 12, muted));
            var name = Ui.Input(a.displayName, 320);
            // The input allows at most 40 characters, and the text is trimmed when it is saved.
            name.MaxLength = 40;
            name.HorizontalAlignment = HorizontalAlignment.Left;
            box.Children.Add(name);
            var save = Btn("บันทึกชื่อ", accent); save.HorizontalAlignment = HorizontalAlignment.Left; box.Children.Add(save);
            save.Click += async delegate
            {
                // Sends the trimmed name with the current avatar unchanged, then reloads the
                // account and rebuilds so the new name shows. A failure in either call is shown in
                // a message box, and the page stays as it was.
                try { await AccountService.UpdateProfile(name.Text.Trim(), a.avatarUrl); await AccountService.Load(); Build(); }
                catch (Exception ex) { MessageBox.Show(AppLanguage.T(ex.Message) + " กรอกใหม่แล้วกด [บันทึกชื่อ] ใต้ช่องกรอก", Title); }
            };

            box.Children.Add(Ui.Bold(Text("รูปโปรไฟล์", 18)));
            ((TextBlock)box.Children[box.Children.Count - 1]).Margin = new Thickness(0, 22, 0, 4);
            var pictures = new WrapPanel { }; box.Children.Add(pictures);
            var upload = Btn("อัปโหลดรูปใหม่", accent); pictures.Children.Add(upload);
            upload.Click += delegate { UploadAvatar(); };
            string providerPic = AccountService.Session == null ? null : AccountService.Session.providerAvatar;
            // The provider-picture button is offered only when the session has a non-empty https
            // picture that differs from the current avatar. Its label says Facebook only when the
            // provider is "facebook", and says Google otherwise.
            if (!string.IsNullOrEmpty(providerPic) && providerPic.StartsWith("https://") && providerPic != a.avatarUrl)
            {
                var usePic = Btn(a.provider == "facebook" ? "ใช้รูปจาก Facebook" : "ใช้รูปจาก Google", ColorBrush("#193B58")); pictures.Children.Add(usePic);
                HookUsePic(usePic, a.displayName, providerPic);
            }

            // The remove button is shown only when an avatar is currently set.
            if (!string.IsNullOrEmpty(a.avatarUrl))
            {
                var remove = Btn("ลบรูป", ColorBrush("#3A2530")); pictures.Children.Add(remove);
                HookRemovePic(remove, a.displayName);
            }
            sections.Children.Add(Box(box));

            // ข้อมูลบัญชี + ทางลัด
            var accountPanel = new StackPanel();
            accountPanel.Children.Add(Ui.Bold(Text("ข้อมูลบัญชี", 18)));
            // Each entry is a label/value pair. A missing email shows "-", and a provider that is
            // neither google nor facebook is shown as email. The agent ID is zero-padded to eight
            // digits, so 1234 becomes "00001234". The expiry suffix is added only when agentUntil
            // has a value.
            foreach (var r in new[] {
                new[]{"อีเมล", a.email ?? "-"},
                new[]{"เข้าสู่ระบบด้วย", a.provider=="google"?"Google":a.provider=="facebook"?"Facebook":AppLanguage.T("อีเมล")},
                new[]{"ระดับบัญชี", AppLanguage.T(Ui.Role(a.role))},
                new[]{"ตัวแทนของคุณ", string.IsNullOrEmpty(a.agentName) ?
                    "-" : a.agentName + " (ID " + a.agentDravoliaId.ToString("00000000") + ")" +
                    (a.agentUntil.HasValue ? AppLanguage.T(" • ถึง ") + Ui.Date(a.agentUntil) : "")}})
            {
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                // The fixed 150-pixel label width lines the values up in one column.
                var k = Text(r[0], 13, muted); k.Width = 150; row.Children.Add(k);
                row.Children.Add(Line(r[1], 13, null));
                accountPanel.Children.Add(row);
            }
            var quick = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            accountPanel.Children.Add(quick);
            var shop = Btn("🛒  ร้านค้าเกม", Ui.Gold); shop.Foreground = Ui.B("#2A1C00");
            // Switches the shell to the store page.
            shop.Click += delegate { Go(PageStore); };
            quick.Children.Add(shop);
            var signOut = Btn("ออกจากระบบ", ColorBrush("#3A2530")); quick.Children.Add(signOut);
            signOut.Click += delegate { SignOutAndRestart(); };
            sections.Children.Add(Box(accountPanel));
        }

        #region ── ไลบรารี: ร้านค้าเกม ───────────────────

        /// <summary>
        /// True only when a code is stored, an account is loaded, the account is not an agent, and
        /// its one-time discount has not been used. A stored code is ignored once any of these
        /// stops holding.
        /// </summary>
        private bool DiscountActive { get { var a = AccountService.Current; return storeDiscountCode != null && a != null && !a.IsAgent && !a.discountUsed; } }

        private void StorePage()
        {
            // Without the account system turned on, the page shows only a notice.
            if (!AccountsOn) { sections.Children.Add(Text("ระบบบัญชียังไม่ได้ตั้งค่า (account.json)", 18, muted)); return; }
            var a = AccountService.Current;
            // The renderId taken here is passed to the async loaders below along with their target
            // panels.
            int id = renderId;
            var head = Ui.Bold(Text("🛒  ร้านค้าเกม", 30));
            sections.Children.Add(head);
            sections.Children.Add(Text("ซื้อเฉพาะเกมที่อยากเล่น ใช้ได้ทุกเครื่องที่ล็อกอินไอดีนี้ • ซื้อซ้ำแล้ววันต่อจากของเดิม", 14, muted));
            // Uses the same rule as the profile page: only games whose expiry is after now are
            // counted.
            int owned = a.games == null ? 0 : a.games.Count(kv => kv.Value > DateTime.UtcNow);
            var ownedBadge = new Border
            {
                Margin = new Thickness(0, 14, 0, 14), HorizontalAlignment = HorizontalAlignment.Left,
                BorderBrush = owned > 0 ? Ui.Gold : ColorBrush("#2B5578"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(20), Padding = new Thickness(16, 7, 16, 7),
                Child = Text(owned > 0 ? "เกมที่ซื้อแล้ว: " + owned : "ยังไม่มีเกมที่ซื้อ • Game To Earn ใช้ฟรี",
                    13, owned > 0 ? Ui.Gold : muted)
            };
            sections.Children.Add(ownedBadge);
            if (a.IsAgent) sections.Children.Add(Ui.Pill("คุณเห็นราคาตัวแทน", Ui.Gold, Ui.B("#2A1C00")));

            // โค้ดส่วนลด + แลกโค้ดเกม
            var tools = new WrapPanel();
            sections.Children.Add(tools);
            // The discount box appears only for non-agents who have not used their discount. The
            // redeem box is always shown.
            if (!a.IsAgent && !a.discountUsed) tools.Children.Add(DiscountBox());
            tools.Children.Add(RedeemBox());
            if (!string.IsNullOrEmpty(a.agentName))
            {
                var agentLine = Text("ตัวแทนของคุณ: " + a.agentName + " (ID " + a.agentDravoliaId.ToString("00000000") + ")" +
                    (a.agentUntil.HasValue ? " • ถึง " + Ui.Date(a.agentUntil) : ""), 13, muted);
                agentLine.Margin = new Thickness(0, 0, 0, 8);
                sections.Children.Add(agentLine);
            }

            var holder = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            sections.Children.Add(holder);
            // This text stays in the panel until LoadPlans fills the holder.
            holder.Children.Add(Text("กำลังโหลดราคา…", 14, muted));
            LoadPlans(holder, id, null, false);

            var orders = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            sections.Children.Add(Ui.Bold(Text("ประวัติคำสั่งซื้อ", 20)));
            sections.Children.Add(orders);
            FillOrders(orders, id, false);
        }

        /// <summary>
        /// Shows either the applied code with a button to drop it, or an input for checking a new
        /// code, depending on DiscountActive.
        /// </summary>
        private UIElement DiscountBox()
        {
            var col = new StackPanel { Width = 330 };
            col.Children.Add(Ui.Bold(Text("โค้ดส่วนลดจากตัวแทน", 16)));
            // The percentage in this description comes from the account's discountPct. The
            // applied-code chip below uses storeDiscountPct from the check response instead.
            col.Children.Add(Text("ลด " + AccountService.Current.discountPct + "% สำหรับการซื้อครั้งแรก ใช้ได้ 1 ครั้งต่อไอดี", 12, muted));
            if (DiscountActive)
            {
                var chip = Text("✓ ใช้โค้ด " + storeDiscountCode + " ของ " + storeDiscountAgent + " • ลด " + storeDiscountPct + "%", 13, Ui.Green);
                chip.Margin = new Thickness(0, 10, 0, 0);
                col.Children.Add(chip);
                var clear = Btn("ไม่ใช้โค้ดนี้", ColorBrush("#3A2530"));
                clear.HorizontalAlignment = HorizontalAlignment.Left; clear.FontSize = 12;
                // Clearing the code makes DiscountActive false, and Render() redraws the page so
                // the input comes back.
                clear.Click += delegate { storeDiscountCode = null; Render(); };
                col.Children.Add(clear);
            }
            else
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                col.Children.Add(row);
                // Input is forced to upper case and capped at 12 characters.
                var box = Ui.Input("", 170); box.MaxLength = 12; box.CharacterCasing = CharacterCasing.Upper;
                row.Children.Add(box);
                var apply = Btn("ใช้โค้ด", accent); apply.Margin = new Thickness(10, 0, 0, 6);
                row.Children.Add(apply);
                // Act runs the check with this button and the success text. The typed code is
                // trimmed and sent to AccountService.CheckDiscount. The response's agent_code,
                // agent_name and discount_pct are stored, so the chip shows the code as the server
                // returned it. Render() then redraws the page into its applied state.
                apply.Click += async (ss, ee) => await Act(apply, "ใช้โค้ดส่วนลดแล้ว", async () => { var r = await AccountService.CheckDiscount(box.Text.Trim()); storeDiscountCode = J.S(r, "agent_code"); storeDiscountAgent = J.S(r, "agent_name"); storeDiscountPct = (int)J.L(r, "discount_pct"); Render(); });
            }
            return Box(col);
        }

        // กรอกโค้ดเกม (จากตัวแทน) แล้วเปิดเกมทันที แม้ยังไม่ได้เลือกซื้อในรายการ
        private UIElement RedeemBox()
        {
            var col = new StackPanel { Width = 330 };
            col.Children.Add(Ui.Bold(Text("แลกโค้ดเกม", 16)));
            col.Children.Add(Text("ได้โค้ดจากตัวแทน กรอกที่นี่เพื่อเปิดเกมทันที", 12, muted));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            col.Children.Add(row);
            // The redeem input allows up to 20 upper-case characters, which is longer than the
            // discount input.
            var box = Ui.Input("", 190); box.MaxLength = 20; box.CharacterCasing = CharacterCasing.Upper;
            row.Children.Add(box);
            var go = Btn("แลกโค้ด", Ui.Gold); go.Foreground = Ui.B("#2A1C00"); go.Margin = new Thickness(10, 0, 0, 6);
            row.Children.Add(go);
            // HookRedeem attaches the redeem behaviour to this input and button.
            HookRedeem(box, go);
            return Box(col);
        }


        // การ์ดฟรี — เกมฟรี (เช่น Game To Earn) ใช้ได้ทันที ไม่ต้องซื้อ
        private UIElement FreeCard()
        {
            var a = AccountService.Current;
            bool has = a != null && (a.IsAdmin || (a.games != null && a.games.Any(kv => kv.Value > DateTime.UtcNow)));
            var col = new StackPanel { Width = 300 };
            var head = new DockPanel();
            head.Children.Add(Ui.Bold(Text("ฟรี", 15)));
            if (!has) { var pill = Ui.Pill("แพ็กเกจปัจจุบัน", ColorBrush("#0F4A2E"), ColorBrush("#5CF29B")); pill.HorizontalAlignment = HorizontalAlignment.Right; head.Children.Add(pill); }
            col.Children.Add(head);
            var name = Ui.Bold(Text("เริ่มต้นใช้งาน", 26)); name.Margin = new Thickness(0, 14, 0, 2);
            col.Children.Add(name);
            col.Children.Add(Text("ใช้ Game To Earn ไลฟ์ TikTok กับ Roblox ได้เลย ไม่ต้องจ่าย", 13, muted));
            var priceRow = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            // The zero price is shown in THB at size 36 when Ui.Thai is set, and in USD at size 40
            // otherwise.
            priceRow.Children.Add(Ui.Bold(Line(Ui.Thai ? Ui.Money(0, "THB") : Ui.Money(0, "USD"), Ui.Thai ? 36 : 40)));
            var per = Text(" / ตลอดไป", 15, muted); per.VerticalAlignment = VerticalAlignment.Bottom; per.Margin = new Thickness(4, 0, 0, 8);
            priceRow.Children.Add(per);
            col.Children.Add(priceRow);
            col.Children.Add(Text("ไม่ต้องใช้บัตรหรือชำระเงิน", 12, muted));

            var feats = new StackPanel { Margin = new Thickness(0, 16, 0, 12) };
            col.Children.Add(feats);
            foreach (var f in new[] { new[]{"✓","Game To Earn: เชื่อม TikTok LIVE → กดคีย์ใน Roblox"},
                                      new[]{"✓","Preset และคำสั่ง ของขวัญ / Like / ติดตาม"},
                                      new[]{"✓","หน้าจอ OBS / TikTok LIVE Studio + แก้วโหล"},
                                      new[]{"✓","เกมฟรีใน DalriVan"},
                                      new[]{"✓","ซื้อเกมที่อยากเล่นได้ทีละเกม"} })
            {
                var featureRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
                // Every entry uses "✓", so each row is green and its text uses the window's
                // foreground. The muted branch would apply only to some other marker.
                featureRow.Children.Add(Line(f[0], 14, f[0] == "✓" ? Ui.Green : muted));
                var featureText = Text(f[1], 13, f[0] == "✓" ? this.Foreground : muted);
                featureText.Margin = new Thickness(10, 0, 0, 0);
                featureText.TextWrapping = TextWrapping.Wrap;
                // MaxWidth 270 keeps the wrapped feature text inside the 300-wide card, beside its
                // mark.
                featureText.MaxWidth = 270;
                featureRow.Children.Add(featureText);
                feats.Children.Add(featureRow);
            }
            var go = Btn("▶  ใช้ Game To Earn ฟรี", ColorBrush("#166534"));
            go.Margin = new Thickness(0, 6, 0, 0); go.FontWeight = FontWeights.Bold;
            // The free card's button goes straight to the Game To Earn page rather than to any
            // purchase flow.
            go.Click += delegate { Go(PageGte); };
            col.Children.Add(go);
            var card = Box(col);
            card.BorderBrush = ColorBrush("#2E8B57");
            return card;
        }
        #endregion
    }
}
