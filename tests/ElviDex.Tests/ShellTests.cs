extern alias desktop;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using desktop::ElviDex.Foundation;
using Xunit;

[Collection("central")]
public class DesktopShellTests
{
    /// <summary>Opens the main window as Program.Main does and waits for its first refresh.</summary>
    internal static async Task<MainForm> Open(string footer)
    {
        var window = new MainForm();
        window.Show();
        // Matches the footer exactly, and the footer text differs depending on whether the service
        // was reached.
        await Ui.Until(() => Ui.Find<Label>(window, label => label.Text == footer) != null);
        return window;
    }

    internal static async Task Close(MainForm window)
    {
        window.Close();
        // Closing may either dispose or only hide the window.
        await Ui.Until(() => window.IsDisposed || !window.Visible);
    }

    [Fact]
    public void StartSyncsConfigAndCatalogFromTheService()
    {
        Ui.Run(async () =>
        {
            var window = await Open("本机服务已连接  ·  目录已同步");
            Assert.NotNull(Ui.Find<Label>(window, label => label.Text.StartsWith("已同步 2 个游戏")));
            Assert.NotNull(Ui.Find<Label>(window, label => label.Text == "本机中心服务替身已连接。"));
            await Close(window);
        });
    }

    [Fact]
    public void StartWithTheServiceDownShowsNotConnected()
    {
        Environment.SetEnvironmentVariable("ELVIDEX_CENTRAL_ORIGIN", "http://127.0.0.1:36549");
        try { Ui.Run(async () => await Close(await Open("本机服务未连接  ·  已显示的目录为上次同步内容"))); }
        finally { Environment.SetEnvironmentVariable("ELVIDEX_CENTRAL_ORIGIN", null); }
    }

    [Fact]
    public void LanguageTableTranslatesByTheChosenLanguage()
    {
        try
        {
            Environment.SetEnvironmentVariable("ELVIDEX_LANGUAGE", "en");
            Assert.Equal("Home", UiText.T("首页"));
            // Each line is looked up on its own; a line with no entry passes through unchanged.
            Assert.Equal("Not logged in\nUID 42", UiText.T("尚未登录\nUID 42"));
            // Text with no entry is returned as it is.
            Assert.Equal("没有的文字", UiText.T("没有的文字"));
            Environment.SetEnvironmentVariable("ELVIDEX_LANGUAGE", "zh-TW");
            Assert.Equal("首頁", UiText.T("首页"));
            Environment.SetEnvironmentVariable("ELVIDEX_LANGUAGE", "zh-CN");
            // zh-CN returns the source text unchanged.
            Assert.Equal("首页", UiText.T("首页"));
        }
        finally { Environment.SetEnvironmentVariable("ELVIDEX_LANGUAGE", null); }
    }
}
