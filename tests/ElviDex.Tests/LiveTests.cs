extern alias desktop;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using desktop::ElviDex.Foundation;
using Xunit;

[Collection("central")]
public class LiveCaptureTests
{
    /// <summary>
    /// The stub pages sit beside out/, under stubs/webview2.
    /// </summary>
    static readonly string Stubs = Path.Combine(Programs.Out, "..", "stubs", "webview2");

    static async Task<MainForm> LoggedIn()
    {
        var window = await LoginTests.OpenAs("EX1001", "pass-1001", "streamer_one");
        await LoginTests.Click(window, "直播连接");
        return window;
    }

    /// <summary>
    /// Matches by title prefix among visible forms; null when no such window is open.
    /// </summary>
    static Form Window(string title) { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text.StartsWith(title)); }

    [Fact]
    public void ConnectUploadsTheFramesListsTheCommentsAndClosingThePageStops()
    {
        // The variable is not reset afterwards, so it stays in force for the rest of the process.
        Environment.SetEnvironmentVariable("ELVIDEX_WEBVIEW2_PAGE", Path.Combine(Stubs, "sample-live-page.json"));
        Ui.Run(async () =>
        {
            var window = await LoggedIn();
            await LoginTests.Click(window, "连接直播");
            await LoginTests.Shows(window, "已接收互动 4 条，待后台确认 0 条");
            await LoginTests.Shows(window, "直播已连接");
            await LoginTests.Click(window, "最近文字弹幕");
            await Ui.Until(() => Window("最近文字弹幕") != null);
            var comments = Window("最近文字弹幕");
            // Environment.NewLine is "\n" under Mono on Linux, so line ends are brought to "\r\n"
            // before comparing.
            Assert.Equal("Cy  加油\r\nBo  2\r\nAnn  1", Ui.Find<TextBox>(comments).Text.Replace(Environment.NewLine, "\r\n"));
            comments.Close();
            Window("TikTok 直播页").Close();
            await LoginTests.Shows(window, "采集已停止");
            // The last folder under live-outbox names the live session; once capture has stopped,
            // an input posted to it must fail with LIVE_STOPPED.
            using (var api = new ClientApi { SessionToken = SessionStore.Load() })
                Assert.Equal("LIVE_STOPPED", (await Assert.ThrowsAsync<ApiError>(() => api.Call<object>("client/live/" + Directory.GetDirectories(Path.Combine(desktop::DalriVan.Storage.Root, "live-outbox")).Select(Path.GetFileName).Last() + "/inputs", new { kind = "close", socketId = "x", seq = 99 }))).Code);
            await DesktopShellTests.Close(window);
        });
    }

    [Fact]
    public void PageOfAnotherOwnerUploadsNothing()
    {
        var page = Path.Combine(Temp.Folder(), "other-owner.json");
        // Swapping this id in a copy of the stub page makes the page belong to a different owner.
        File.WriteAllText(page, File.ReadAllText(Path.Combine(Stubs, "sample-live-page.json")).Replace("7100000000000000001", "7100000000000000002"));
        Environment.SetEnvironmentVariable("ELVIDEX_WEBVIEW2_PAGE", page);
        Ui.Run(async () =>
        {
            var window = await LoggedIn();
            await LoginTests.Click(window, "连接直播");
            await LoginTests.Shows(window, "等待直播页资料");
            // Gives any upload six seconds to happen; the count must still be 0 afterwards.
            await Task.Delay(6000);
            await LoginTests.Shows(window, "已接收互动 0 条，待后台确认 0 条");
            Window("TikTok 直播页").Close();
            await LoginTests.Shows(window, "采集已停止");
            await DesktopShellTests.Close(window);
        });
    }
}
