/*
 * Wires the launcher window's account actions: changing or removing the profile picture, signing
 * out with a restart, redeeming a game code and listing plans. Each click handler runs its work
 * through Act, which locks the button, shows progress and then either the success text or the
 * exception message in the status line. After a change succeeds, the account is reloaded and Build
 * redraws the window. LoadPlans compares its id with renderId so only the newest render fills its
 * holder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        // ---- shared wrapper: disables the button, reports progress/result in the status line ----
        async Task Act(Button b, string success, Func<Task> action)
        {
            // Disabling the button keeps a second click from starting the same action while the
            // first is still awaited.
            b.IsEnabled = false;
            status.Text = AppLanguage.T("กำลังดำเนินการ…");
            try
            {
                await action();
                status.Text = AppLanguage.T(success);
            }
            catch (Exception ex)
            {
                // The exception message itself is appended as is, without translation.
                status.Text = AppLanguage.T("ไม่สำเร็จ: ") + ex.Message;
            }
            finally
            {
                // Runs on success and on failure alike, so the button never stays locked.
                b.IsEnabled = true;
            }
        }

        // ---- profile picture: use a provider picture ----
        void HookUsePic(Button usePic, string displayName, string providerPic)
        {
            usePic.Click += async (s, e) => await Act(usePic, "เปลี่ยนรูปแล้ว", async () =>
            {
                // The display name is sent back unchanged; only the picture becomes the provider's
                // one.
                await AccountService.UpdateProfile(displayName, providerPic);
                // Reloading before Build lets the redrawn window show the updated account.
                await AccountService.Load();
                Build();
            });
        }

        // ---- profile picture: remove ----
        void HookRemovePic(Button remove, string displayName)
        {
            remove.Click += async (s, e) => await Act(remove, "ลบรูปแล้ว", async () =>
            {
                // Passing null as the picture removes it.
                await AccountService.UpdateProfile(displayName, null);
                await AccountService.Load();
                Build();
            });
        }

        // ---- sign out, then restart the launcher ----
        async void SignOutAndRestart()
        {
            // Any answer other than Yes cancels, and nothing is signed out.
            if (MessageBox.Show(AppLanguage.T("ออกจากระบบ DalriVan?"), "DalriVan", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            await AccountService.SignOut();
            // A new instance of the running executable starts before this one shuts down.
            Process.Start(Assembly.GetExecutingAssembly().Location);
            Application.Current.Shutdown();
        }


        // ---- redeem a game code ----
        void HookRedeem(TextBox box, Button go)
        {
            go.Click += async (s, e) =>
            {
                // Trimmed codes under 6 characters are rejected before any request, and Act never
                // runs, so the button stays enabled.
                if (box.Text.Trim().Length < 6)
                {
                    status.Text = AppLanguage.T("กรุณากรอกโค้ดเกม");
                    return;
                }
                string detail = null;
                await Act(go, "แลกโค้ดสำเร็จ", async () =>
                {
                    var r = await AccountService.RedeemCode(box.Text.Trim());
                    await AccountService.Load();
                    Build();
                    string gameName = J.S(r, "game_name");
                    // Act sets its success text after this lambda returns, so the game and days
                    // are shown once Act is done. An empty game_name reads as every game.
                    detail = AppLanguage.T("แลกโค้ดสำเร็จ • ได้ ") + (string.IsNullOrEmpty(gameName) ? AppLanguage.T("ทุกเกม") : gameName) + " " + J.L(r, "days") + AppLanguage.T(" วัน");
                });
                // If the action threw, detail is still null and Act's failure text stays.
                if (detail != null) status.Text = detail;
            };
        }

        // ---- plans of each game, loaded into the holder unless a newer render started ----
        async void LoadPlans(WrapPanel holder, int id, Func<long?> target, bool wallet)
        {
            List<Plan> plans;
            try
            {
                plans = await AccountService.Plans();
            }
            catch (Exception ex)
            {
                // If renderId has changed since this call began, a newer render owns the holder,
                // so the error is not shown.
                if (id == renderId)
                {
                    holder.Children.Clear();
                    holder.Children.Add(Text("โหลดราคาไม่สำเร็จ: " + ex.Message, 13, Ui.Red));
                }
                return;
            }
            if (id != renderId) return;
            holder.Children.Clear();
            // The free card appears only when there is no target and the list is not for the
            // wallet.
            if (target == null && !wallet) holder.Children.Add(FreeCard());
            // Plans with an empty gameId get no card.
            foreach (Plan p in plans.Where(x => !string.IsNullOrEmpty(x.gameId)))
                holder.Children.Add(GameCard(p, target, wallet));
        }
    }
}
