/*
 * Three async dialog flows on the main form: an announcements list, a recent text-comment viewer
 * with a refresh button, and a purchase or renewal window for a game's subscription offers. Each
 * flow records accountGeneration before awaiting the server and checks it, and the closing flag,
 * afterwards, so a reply that arrives after an account switch or during shutdown is dropped rather
 * than shown. Results appear in modal tool windows built with Fields, AddField and ActionButton,
 * with ApplyLanguage applied just before ShowDialog. Exceptions are shown through
 * UiText.T(ex.Message).
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElviDex.Foundation
{
    internal sealed partial class MainForm : Form
    {
        private async Task Announcements()
        {
            // A logged-in account is required here.
            if (account == null) { MessageBox.Show(this, Tr("请先登录")); return; }
            // Snapshot of the generation, compared after the await to detect an account change
            // while the request was in flight.
            int gen = accountGeneration;
            try
            {
                List<AnnounceRow> rows = await api.Call<List<AnnounceRow>>("client/announcements", null);
                if (gen != accountGeneration || closing) return;
                using (Form window = ToolWindow(UiText.T("公告")))
                {
                    FlowLayoutPanel p = Fields(window);
                    // An empty list still opens the window, with a single placeholder label.
                    if (rows.Count == 0) p.Controls.Add(new Label { AutoSize = true, Text = Tr("暂无公告") });
                    foreach (AnnounceRow item in rows) AddAnnouncement(p, item);
                    ApplyLanguage(window); window.ShowDialog(this);
                }
            }
            catch (Exception ex) { MessageBox.Show(this, UiText.T(ex.Message)); }
        }

        private async Task RecentComments()
        {
            // A non-null giftTestSession counts as guest mode, which lets the comments window open
            // without an account.
            bool guest = giftTestSession != null;
            if (account == null && !guest) { MessageBox.Show(this, Tr("请先登录")); return; }
            int gen = accountGeneration;
            using (Form window = ToolWindow(UiText.T("最近文字弹幕")))
            {
                TextBox box = new TextBox { ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
                window.Controls.Add(box);
                // Shared loader used both for the first load and by the refresh button.
                Func<Task> read = async delegate
                {
                    CommentPage page;
                    if (giftTestSession == null) page = await api.Call<CommentPage>("client/comments", null);
                    else
                    {
                        // In guest mode a separate client is built for each read from the
                        // session's origin and token, and disposed right after the call.
                        using (ClientApi guestClient = new ClientApi(giftTestSession.giftTestOrigin, 25))
                        {
                            guestClient.SessionToken = giftTestSession.token;
                            page = await guestClient.Call<CommentPage>("client/comments", null);
                        }
                    }
                    // The IsDisposed check covers a refresh that finishes after the window has
                    // been closed.
                    if (gen != accountGeneration || closing || box.IsDisposed) return;
                    // A null roomId shows a placeholder; otherwise each comment becomes one
                    // "nickname  text" line.
                    box.Text = page.roomId == null ? Tr("当前没有已连接的直播间") : string.Join(Environment.NewLine, page.items.Select(r => r.nickname + "  " + r.text_content));
                };
                Button refreshButton = ActionButton(UiText.T("刷新"), async delegate
                {
                    try { await read(); }
                    catch (Exception ex) { box.Text = UiText.T(ex.Message); }
                });
                refreshButton.Dock = DockStyle.Bottom; window.Controls.Add(refreshButton);
                // The first read runs before the window is shown, so a failure here shows a
                // message box and the window never opens.
                try { await read(); if (gen == accountGeneration && !closing) { ApplyLanguage(window); window.ShowDialog(this); } }
                catch (Exception ex) { MessageBox.Show(this, UiText.T(ex.Message)); }
            }
        }

        private async Task Purchase(GameRecord game)
        {
            List<Offer> offers;
            try
            {
                int gen = accountGeneration;
                // Offers are fetched only for a logged-in account and a "time" billing kind;
                // otherwise the list stays empty and no offer picker or purchase button is added.
                if (account == null || game.billing_kind != "time") offers = new List<Offer>();
                else offers = await api.Call<List<Offer>>("client/subscriptions/offers", null);
                if (gen != accountGeneration || closing) return;
                using (Form window = ToolWindow(UiText.T("购买/续订")))
                {
                    FlowLayoutPanel p = Fields(window);
                    p.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(580, 0), Text = game.name });
                    ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    // Only offers whose game_id matches this game are listed.
                    foreach (Offer offer in offers.Where(o => o.game_id == game.id)) box.Items.Add(offer);
                    if (box.Items.Count > 0)
                    {
                        box.SelectedIndex = 0;
                        AddField(p, UiText.T("订阅期限"), box);
                        p.Controls.Add(ActionButton(UiText.T("购买或续订"), async delegate (object sender, EventArgs e)
                        {
                            // The button is disabled while the purchase runs to block repeat
                            // clicks, and is re-enabled in finally only if it still exists.
                            Button b = (Button)sender; b.Enabled = false;
                            try { Offer offer = (Offer)box.SelectedItem; await StartSubscriptionPurchase(offer, window); }
                            catch (Exception ex) { MessageBox.Show(window, UiText.T(ex.Message)); }
                            finally { if (!b.IsDisposed) b.Enabled = true; }
                        }));
                    }
                    if (account != null && game.billing_kind == "time") p.Controls.Add(ActionButton(Tr("订阅订单"), async delegate
                    {
                        // gen is passed on so the subscription center can apply the same
                        // stale-account check.
                        try { await OpenSubscriptionCenterAsync(game.id, window, gen); }
                        catch (Exception ex) { MessageBox.Show(window, UiText.T(ex.Message)); }
                    }));
                    ApplyLanguage(window); window.ShowDialog(this);
                }
            }
            catch (Exception ex) { MessageBox.Show(this, UiText.T(ex.Message)); }
        }
    }
}
