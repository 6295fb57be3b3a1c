extern alias desktop;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using desktop::ElviDex.Foundation;
using Xunit;

[Collection("central")]
public class LoginTests
{
    /// <summary>Clicks a button as a user does; a dialog it opens runs in its own message loop.</summary>
    internal static async Task Click(Control root, string caption)
    {
        Button button = null;
        // Waits until the button exists and is enabled, since PerformClick does nothing on a
        // disabled button.
        await Ui.Until(() => (button = Ui.Find<Button>(root, b => b.Text == caption && b.Enabled)) != null);
        // Queued rather than called, so this method returns before the click handler runs.
        root.BeginInvoke(new Action(button.PerformClick));
    }

    internal static async Task<T> Dialog<T>() where T : Form
    {
        T form = null;
        // A form that is open but hidden is skipped.
        await Ui.Until(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null);
        return form;
    }

    internal static async Task Shows(Control root, string text, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        // Waits up to 30 seconds; on timeout the message names the caller's line and lists every
        // label's text, so a failure shows what was on screen.
        try { await Ui.Until(() => Ui.Find<Label>(root, label => label.Text.Contains(text)) != null, 30, line); }
        catch (TimeoutException) { throw new TimeoutException("line " + line + ": no label shows \"" + text + "\"; the labels show: " + string.Join(" | ", Ui.All<Label>(root).Select(l => l.Text))); }
    }

    internal static async Task LogIn(MainForm window, string card, string password, string tiktokId, string expect = null)
    {
        await Click(window, "卡号登录");
        var login = await Dialog<CardLoginForm>();
        // The boxes are taken in Controls order: card, password, TikTok ID. Reordering the
        // dialog's text boxes breaks this.
        var boxes = login.Controls.OfType<TextBox>().ToArray();
        boxes[0].Text = card; boxes[1].Text = password; boxes[2].Text = tiktokId;
        // Always ticked here; the restart test below logs in again with a remembered password.
        login.Controls.OfType<CheckBox>().First().Checked = true;
        await Click(login, "登录");
        // An expected error leaves the dialog open, so it is closed here; a successful login
        // closes or hides it.
        if (expect != null) { await Shows(login, expect); login.Close(); }
        else await Ui.Until(() => login.IsDisposed || !login.Visible);
    }

    /// <summary>Opens the main window and logs in with the card, after logging out a session saved by an earlier test.</summary>
    internal static async Task<MainForm> OpenAs(string card, string password, string tiktokId)
    {
        var window = await DesktopShellTests.Open("本机服务已连接  ·  目录已同步");
        if (SessionStore.Load() != null) { await Click(window, "退出登录"); await Shows(window, "已退出卡号登录。"); }
        await LogIn(window, card, password, tiktokId);
        return window;
    }

    [Fact]
    public void LoginIsSavedAndRestoredAtTheNextStart()
    {
        Ui.Run(async () =>
        {
            var window = await DesktopShellTests.Open("本机服务已连接  ·  目录已同步");
            // An empty card number is refused before any password check.
            await LogIn(window, "", "pass-1002", "streamer_two", "请填写卡号、密码和 TikTok ID。");
            await LogIn(window, "EX1002", "wrong", "streamer_two", "卡号或密码不正确。");
            await LogIn(window, "EX1002", "pass-1002", "streamer_two");
            await Shows(window, "UID：7100000000000000002");
            await DesktopShellTests.Close(window);

            window = await DesktopShellTests.Open("本机服务已连接  ·  目录已同步");
            await Shows(window, "UID：7100000000000000002");
            await DesktopShellTests.Close(window);

            // The service forgets the session: the next start logs in again with the remembered password.
            var stale = SessionStore.Load();
            // Ends the session on the service while the stored token stays, so the next start has
            // to notice this and log in again.
            using (var api = new ClientApi { SessionToken = stale }) await api.Call<object>("cards/logout", new { });
            window = await DesktopShellTests.Open("本机服务已连接  ·  目录已同步");
            await Shows(window, "UID：7100000000000000002");
            // A different token proves that a fresh login happened rather than reuse of the stale
            // one.
            Assert.NotEqual(stale, SessionStore.Load());
            await DesktopShellTests.Close(window);
        });
    }

    [Fact]
    public void LogOutEndsAndForgetsTheSession()
    {
        Ui.Run(async () =>
        {
            var window = await DesktopShellTests.Open("本机服务已连接  ·  目录已同步");
            // Logs in only if no earlier test left a session saved.
            if (SessionStore.Load() == null) await LogIn(window, "EX1002", "pass-1002", "streamer_two");
            var token = SessionStore.Load();
            await Click(window, "退出登录");
            await Shows(window, "已退出卡号登录。");
            Assert.Null(SessionStore.Load());
            using (var api = new ClientApi { SessionToken = token })
                Assert.Equal("SESSION_INVALID", (await Assert.ThrowsAsync<ApiError>(() => api.Call<CardSession>("cards/me"))).Code);
            await DesktopShellTests.Close(window);
        });
    }

    [Fact]
    public void SwitchToAnUnknownIdIsRefusedAndToABindableOneSucceeds()
    {
        Ui.Run(async () =>
        {
            var window = await OpenAs("EX1004", "pass-1004", "streamer_one");
            await Shows(window, "UID：7100000000000000001");
            await Click(window, "切换账号");
            var dialog = await Dialog<IdentitySwitchForm>();
            dialog.Controls.OfType<TextBox>().First().Text = "nobody_here";
            await Click(dialog, "切换");
            await Shows(dialog, "找不到这个 TikTok ID");
            dialog.Controls.OfType<TextBox>().First().Text = "streamer_two";
            await Click(dialog, "切换");
            await Ui.Until(() => dialog.IsDisposed || !dialog.Visible);
            await Shows(window, "UID：7100000000000000002");
            // Logging out leaves no session behind for the next test.
            await Click(window, "退出登录");
            await Shows(window, "已退出卡号登录。");
            await DesktopShellTests.Close(window);
        });
    }
}
