/*
 * Runs a modal account dialog whose single StackPanel is cleared and refilled for each stage. The
 * stages are a session restore on load, the combined sign-in and sign-up page, a page that waits
 * for a mail link, and a new-password page. Actions go through Run, which sets working and
 * disables the form until the awaited AccountService call returns or throws. Successful paths end
 * the dialog by setting DialogResult to true, which Show reports. Provider sign-in and the
 * mail-link wait share the oauth token source, and closing the window cancels it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalriVan
{
    /// <summary>
    /// Player account window: email/password sign-in and sign-up, password reset by
    /// mail link, and optional Google/Facebook sign-in when the backend enables them.
    /// </summary>
    public class LoginWindow
    {
        readonly Window w;
        /// <summary>
        /// Every page is built as this panel's children, so disabling it in Run disables all inputs
        /// and links at once.
        /// </summary>
        StackPanel form;
        /// <summary>
        /// Points at the status line of whichever page was built last, and stays null until the
        /// first Build, WaitEmail or NewPassword.
        /// </summary>
        TextBlock status;
        /// <summary>
        /// Chooses which variant Build draws. The toggle link flips it, and every return from the
        /// mail wait to the sign-in page resets it to false.
        /// </summary>
        bool signUp;
        /// <summary>
        /// Shared by the provider round trip and the mail-link wait. The back link and window
        /// closing cancel whichever one is current.
        /// </summary>
        CancellationTokenSource oauth;
        /// <summary>
        /// Only Run sets and clears this flag. The main button and OAuth check it, while the forgot
        /// link and NewPassword's button rely on the disabled form instead.
        /// </summary>
        bool working;          // one sign-in flow at a time — stray taps are ignored

        public LoginWindow()
        {
            w = Ui.Frame("บัญชีผู้เล่น", 440, 650);
            // Signals cancellation to any pending provider sign-in or mail-link wait that holds
            // the current token.
            w.Closing += (s, e) => { if (oauth != null) oauth.Cancel(); };
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(34, 4, 34, 24) };
            form = new StackPanel();
            scroll.Content = form;
            Ui.SetBody(w, scroll);
            // DialogResult can only be set once the window is showing as a dialog, so the restore
            // attempt waits for Loaded rather than running in the constructor.
            w.Loaded += async (s, e) => await TryRestore();
        }

        /// <summary>
        /// Returns true only when a flow set DialogResult to true. Closing the window any other way
        /// makes ShowDialog return false.
        /// </summary>
        public bool Show() => w.ShowDialog() == true;

        async Task TryRestore()
        {
            // Without a saved session file under Storage.Root, the form is built at once.
            // Otherwise AccountService.Restore decides whether the dialog closes or falls back to
            // the form.
            if (!File.Exists(Path.Combine(Storage.Root, "session.dat")))
            {
                Build();                 // nothing saved — choose sign-in method
                return;
            }
            // Show a loading state first; restore the session before deciding
            // whether to show the sign-in form at all.
            form.Children.Clear();
            form.Children.Add(Ui.T("กำลังเข้าสู่ระบบ…", 16, Ui.Muted));
            var bar = new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new Thickness(0, 16, 0, 0) };
            form.Children.Add(bar);
            try
            {
                // A false result means the saved session was not usable, so the player signs in
                // normally. A successful restore closes the dialog before the form is ever drawn.
                if (await AccountService.Restore())
                    w.DialogResult = true;
                else
                    Build();
            }
            catch (Exception ex)
            {
                // Build must run before the error is written, because it creates the status
                // TextBlock that the next two lines use.
                Build();
                status.Text = ex.Message;
                status.Foreground = Ui.Red;
            }
        }

        // ---------------- one design: email/password, optional Google/Facebook ----------------
        void Build()
        {
            // Clearing first lets the toggle link rebuild the page in the other mode without
            // stacking a second copy of the controls.
            form.Children.Clear();

            // Sign-in/up share one page; a link switches.
            var title = Ui.Bold(Ui.T(signUp ? "สร้างบัญชี DalriVan" : "ยินดีต้อนรับกลับมา", 26));
            title.Margin = new Thickness(0, 12, 0, 4);
            form.Children.Add(title);
            var sub = Ui.T(signUp ? "สมัครครั้งเดียว ใช้ได้ทุกเกมใน DalriVan" : "เข้าสู่ระบบเพื่อเล่นเกมและซื้อเกม", 13, Ui.Muted);
            sub.Margin = new Thickness(0, 0, 0, 18);
            form.Children.Add(sub);

            // Google/Facebook start hidden; ShowProviders reveals the ones the
            // backend has actually enabled.
            var google = Ui.Btn("ดำเนินการต่อด้วย Google", Brushes.White, Ui.B("#1F1F1F"));
            google.Margin = new Thickness(0, 4, 0, 0);
            google.Click += async (s, e) => await OAuth("google");
            form.Children.Add(google);
            var fb = Ui.Btn("ดำเนินการต่อด้วย Facebook", Ui.B("#1877F2"), null);
            fb.Margin = new Thickness(0, 10, 0, 0);
            fb.Click += async (s, e) => await OAuth("facebook");
            form.Children.Add(fb);
            // Hiding them here, before ShowProviders runs, means a failed provider lookup leaves
            // them collapsed.
            google.Visibility = Visibility.Collapsed;
            fb.Visibility = Visibility.Collapsed;

            // Hidden until a provider is confirmed enabled — an "or" with nothing above it
            // reads as a bug.
            var or = new Grid { Margin = new Thickness(0, 20, 0, 14) };
            or.Children.Add(new Border { Height = 1, Background = Ui.B("#24506F"), VerticalAlignment = VerticalAlignment.Center });
            or.Children.Add(new Border
            {
                Background = Ui.B("#021B30"), HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(10, 0, 10, 0),
                Child = Ui.T("หรือใช้อีเมล", 12, Ui.Muted)
            });
            form.Children.Add(or);
            or.Visibility = Visibility.Collapsed;

            // Not awaited, so the rest of the form is built while the lookup is pending, and the
            // buttons appear later once the backend answers.
            ShowProviders(google, fb, or);

            // name and confirm stay null in sign-in mode. The click handler touches them only
            // behind a signUp check, which holds because every change of signUp rebuilds the page.
            TextBox name = null;
            if (signUp)
            {
                form.Children.Add(Ui.T("ชื่อที่แสดง", 12, Ui.Muted));
                name = Ui.Input("");
                name.MaxLength = 40;
                form.Children.Add(name);
            }
            form.Children.Add(Ui.T("อีเมล", 12, Ui.Muted));
            var email = Ui.Input("");
            form.Children.Add(email);
            form.Children.Add(Ui.T("รหัสผ่าน", 12, Ui.Muted));
            var pass = Ui.Password();
            form.Children.Add(pass);
            PasswordBox confirm = null;
            if (signUp)
            {
                form.Children.Add(Ui.T("ยืนยันรหัสผ่าน", 12, Ui.Muted));
                confirm = Ui.Password();
                form.Children.Add(confirm);
            }

            // Main action: sign in or sign up.
            var go = Ui.Btn(signUp ? "สมัครสมาชิก" : "เข้าสู่ระบบ", Ui.B("#268EFF"), null);
            go.Margin = new Thickness(0, 6, 0, 0);
            go.IsDefault = true;
            form.Children.Add(go);
            go.Click += async (s, e) =>
            {
                // Checks run in order and stop at the first failure. For example, an address
                // without '@' reports only the email message even if the password is also too
                // short.
                if (working) return;
                if (!email.Text.Contains("@")) { Fail("กรุณากรอกอีเมลให้ถูกต้อง"); return; }
                // Length counts UTF-16 characters, so a five-character password is rejected and a
                // six-character one passes.
                if (pass.Password.Length < 6) { Fail("รหัสผ่านต้องยาวอย่างน้อย 6 ตัวอักษร"); return; }
                if (signUp && pass.Password != confirm.Password) { Fail("รหัสผ่านไม่ตรงกัน"); return; }
                if (signUp && string.IsNullOrWhiteSpace(name.Text)) { Fail("กรุณากรอกชื่อที่แสดง"); return; }
                await Run(async () =>
                {
                    if (!signUp)
                    {
                        // A failed sign-in surfaces as an exception that Run catches and displays,
                        // so DialogResult is set only when the call returns normally.
                        await AccountService.SignIn(email.Text, pass.Password);
                        w.DialogResult = true;
                    }
                    else if (await AccountService.SignUp(email.Text, pass.Password, name.Text))
                        w.DialogResult = true;                     // no confirmation step → done
                    else
                        WaitEmail(email.Text.Trim(), false);       // confirmation mail is on its way
                });
            };

            // Switching page + forgot-password share the same row — neither is the
            // primary action, so they sit quiet (Muted) instead of competing with
            // the Sign-in button for attention.
            var links = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var toggle = Link(signUp ? "มีบัญชีแล้ว? เข้าสู่ระบบ" : "ยังไม่มีบัญชี? สมัครสมาชิก");
            // Rebuilding creates fresh inputs, so anything already typed is discarded when the
            // player switches modes.
            toggle.Click += (s, e) => { signUp = !signUp; Build(); };
            DockPanel.SetDock(toggle, Dock.Left);
            links.Children.Add(toggle);
            if (!signUp)
            {
                var forgot = Link("ลืมรหัสผ่าน?");
                forgot.HorizontalAlignment = HorizontalAlignment.Right;
                forgot.Click += async (s, e) =>
                {
                    // Reuses the sign-in page's email field, so the player must type the address
                    // there before tapping the link.
                    if (!email.Text.Contains("@")) { Fail("กรอกอีเมลก่อน แล้วกดลืมรหัสผ่าน"); return; }
                    // WaitEmail runs only if ResetPassword returns without throwing. An error
                    // stays on this page through Run.
                    await Run(async () => { await AccountService.ResetPassword(email.Text); WaitEmail(email.Text.Trim(), true); });
                };
                links.Children.Add(forgot);
            }
            form.Children.Add(links);

            // Added last, so this page's status line sits under the links. Fail and Ok write here
            // until another page replaces it.
            status = Ui.Raw("", 13, Ui.Muted);
            status.Margin = new Thickness(0, 16, 0, 0);
            form.Children.Add(status);
        }

        // Show Google/Facebook buttons only when the backend has actually enabled them.
        async void ShowProviders(Button google, Button facebook, UIElement divider)
        {
            try
            {
                var on = await AccountService.EnabledProviders();
                google.Visibility = on.Contains("google") ? Visibility.Visible : Visibility.Collapsed;
                facebook.Visibility = on.Contains("facebook") ? Visibility.Visible : Visibility.Collapsed;
                divider.Visibility = (on.Contains("google") || on.Contains("facebook")) ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { /* leave them hidden — email sign-in still works */ }
        }

        // The player finishes elsewhere (clicks the mail link); a background check
        // spots the confirmed session and carries them on here automatically.
        async void WaitEmail(string email, bool reset)
        {
            // Cancels any earlier wait or provider flow before the field is replaced, so only the
            // new token stays live.
            if (oauth != null) oauth.Cancel();
            oauth = new CancellationTokenSource();
            var token = oauth.Token;

            form.Children.Clear();
            var title = Ui.Bold(Ui.T(reset ? "ตั้งรหัสผ่านใหม่" : "ยืนยันอีเมลของคุณ", 26));
            title.Margin = new Thickness(0, 12, 0, 8);
            form.Children.Add(title);
            form.Children.Add(Ui.T("เราส่งลิงก์ไปที่", 13, Ui.Muted));
            form.Children.Add(Ui.Bold(Ui.Raw(email, 16)));
            var hint = Ui.T(reset
                ? "เปิดอีเมลบนคอมเครื่องนี้แล้วกดลิงก์ • Launcher จะให้ตั้งรหัสผ่านใหม่ทันที"
                : "เปิดอีเมลบนคอมเครื่องนี้แล้วกดลิงก์ • Launcher จะเข้าสู่ระบบให้อัตโนมัติ", 13, Ui.Muted);
            hint.Margin = new Thickness(0, 14, 0, 0);
            form.Children.Add(hint);
            var spam = Ui.T("ไม่เจออีเมล? ดูในโฟลเดอร์ Spam • ถ้ากดลิงก์จากมือถือ ให้กลับมาเข้าสู่ระบบด้วยรหัสผ่าน",
                12, Ui.Muted);
            spam.Margin = new Thickness(0, 10, 0, 0);
            form.Children.Add(spam);
            form.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new Thickness(0, 18, 0, 6) });
            if (!reset)
            {
                var resend = Link("ส่งอีเมลอีกครั้ง");
                form.Children.Add(resend);
                resend.Click += async (s, e) =>
                {
                    // The link stays disabled after one tap whether the resend succeeded or
                    // failed, so each waiting page allows a single resend.
                    resend.IsEnabled = false;
                    try { await AccountService.ResendSignup(email); Ok("ส่งอีเมลอีกครั้งแล้ว"); }
                    catch (Exception ex) { Fail(ex.Message); }
                };
            }
            var back = Link("กลับไปหน้าเข้าสู่ระบบ");
            form.Children.Add(back);
            // Cancels the token created above, which makes the await below end in
            // OperationCanceledException and rebuild the sign-in page.
            back.Click += CancelWait;
            status = Ui.Raw("", 13, Ui.Muted);
            status.Margin = new Thickness(0, 12, 0, 0);
            form.Children.Add(status);

            bool confirmed = false;
            string checkError = null;
            try { confirmed = await AccountService.WaitForEmailLink(token, reset ? "ยืนยันแล้ว กลับไปตั้งรหัสผ่านใหม่ใน DalriVan Launcher" : "ยืนยันอีเมลสำเร็จ กลับไปที่ DalriVan Launcher ได้เลย"); }
            catch (OperationCanceledException) { signUp = false; Build(); return; }
            catch (Exception ex) { checkError = ex.Message; }

            if (checkError != null)
            {
                // Send them back to the sign-in page with the error rather than
                // leaving a dead spinner.
                signUp = false;
                Build();
                Fail(checkError);
            }
            else if (confirmed && !reset)
                w.DialogResult = true;
            else if (confirmed && reset)
                NewPassword();                          // reset link → choose a new password
            else
            {
                signUp = false;
                Build();
                // In the unconfirmed case, a sign-up is reported as success and the player can now
                // use their password. A reset has to be requested again, and says so as a failure.
                if (reset) Fail("ลิงก์ใช้ไม่ได้บนเครื่องนี้ กรุณากดลืมรหัสผ่านอีกครั้ง");
                else Ok("ยืนยันอีเมลแล้ว • เข้าสู่ระบบด้วยรหัสผ่านได้เลย");
            }
        }

        /// <summary>
        /// Reached only after a confirmed reset link. SetPassword receives just the new password,
        /// and success closes the dialog with DialogResult true.
        /// </summary>
        void NewPassword()
        {
            form.Children.Clear();
            var title = Ui.Bold(Ui.T("ตั้งรหัสผ่านใหม่", 26));
            title.Margin = new Thickness(0, 12, 0, 16);
            form.Children.Add(title);
            form.Children.Add(Ui.T("รหัสผ่านใหม่", 12, Ui.Muted));
            var password = Ui.Password();
            form.Children.Add(password);
            form.Children.Add(Ui.T("ยืนยันรหัสผ่าน", 12, Ui.Muted));
            var repeated = Ui.Password();
            form.Children.Add(repeated);
            var go = Ui.Btn("บันทึกรหัสผ่านและเข้าสู่ระบบ", Ui.B("#268EFF"), null);
            go.IsDefault = true;
            go.Margin = new Thickness(0, 6, 0, 0);
            form.Children.Add(go);
            status = Ui.Raw("", 13, Ui.Muted);
            status.Margin = new Thickness(0, 12, 0, 0);
            form.Children.Add(status);
            go.Click += async (s, e) =>
            {
                // Uses the same six-character minimum as sign-up. Length is checked before the
                // match, so a short mismatched pair reports length first.
                if (password.Password.Length < 6) { Fail("รหัสผ่านต้องยาวอย่างน้อย 6 ตัวอักษร"); return; }
                if (password.Password != repeated.Password) { Fail("รหัสผ่านไม่ตรงกัน"); return; }
                await Run(async () => { await AccountService.SetPassword(password.Password); w.DialogResult = true; });
            };
        }

        /// <summary>
        /// Builds the flat, transparent, left-aligned button used for every secondary action: the
        /// mode toggle, forgot password, resend and back.
        /// </summary>
        Button Link(string text)
        {
            var b = Ui.Btn(text, Brushes.Transparent, Ui.Muted);
            b.Padding = new Thickness(0, 4, 0, 4);
            b.Margin = new Thickness(0);
            b.HorizontalAlignment = HorizontalAlignment.Left;
            return b;
        }

        /// <summary>
        /// Both write to the current status line, so they need a page to have been built first.
        /// </summary>
        void Fail(string m) { status.Text = AppLanguage.T(m); status.Foreground = Ui.Red; }
        void Ok(string m) { status.Text = AppLanguage.T(m); status.Foreground = Ui.Green; }

        /// <summary>Shared action wrapper: shows in-progress + any error.</summary>
        async Task Run(Func<Task> action)
        {
            working = true;
            // Disable the whole form while we work so the player can't change inputs
            // or re-tap links mid-flight.
            form.IsEnabled = false;
            status.Text = AppLanguage.T("กำลังดำเนินการ…");
            status.Foreground = Ui.Muted;
            try { await action(); }
            catch (OperationCanceledException) { if (status != null) Fail("ยกเลิกแล้ว"); }
            catch (Exception ex) { if (status != null) Fail(ex.Message); }
            finally
            {
                // Runs even when the action threw, so a failed call never leaves the form disabled
                // or later taps ignored.
                working = false;
                form.IsEnabled = true;
            }
        }

        /// <summary>Google / Facebook sign-in round trip.</summary>
        async Task OAuth(string provider)
        {
            // Checked here as well as around Run, so a second provider tap cannot replace oauth
            // while the first round trip still holds its token.
            if (working) return;
            // Run disables the form, so closing the window is the only way left to cancel this
            // browser round trip.
            oauth = new CancellationTokenSource();
            await Run(async () =>
            {
                // Replaces Run's generic in-progress text with instructions to finish in the
                // browser and come back.
                status.Text = AppLanguage.T("เปิดเบราว์เซอร์แล้ว • เข้าสู่ระบบให้เสร็จ แล้วกลับมาที่นี่");
                await AccountService.SignInWith(provider, oauth.Token);
                w.DialogResult = true;
            });
            form.IsEnabled = true;
        }

        /// <summary>
        /// Hooked only to the waiting page's back link, where WaitEmail has just assigned oauth.
        /// </summary>
        void CancelWait(object s, RoutedEventArgs e) => oauth.Cancel();
    }
}
