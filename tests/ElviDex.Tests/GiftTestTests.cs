extern alias desktop;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using desktop::ElviDex.Foundation;
using Xunit;

[Collection("central")]
public class GiftTestTests
{
    readonly CentralHost central;
    public GiftTestTests(CentralHost central) { this.central = central; }

    /// <summary>
    /// Picks the first combo box holding at least one item of type T. Empty boxes never match.
    /// </summary>
    static ComboBox Choices<T>(Form form) { return Ui.All<ComboBox>(form).First(box => box.Items.Cast<object>().Any(item => item is T)); }
    /// <summary>
    /// Looks through every list box for a row whose text contains the given text.
    /// </summary>
    static bool InHistory(Form form, string text) { return Ui.All<ListBox>(form).Any(list => list.Items.Cast<object>().Any(row => row.ToString().Contains(text))); }

    internal static async Task RunGiftTest()
    {
        var window = await DesktopShellTests.Open("本机服务已连接  ·  目录已同步");
        await LoginTests.LogIn(window, "TEST9001", "pass-9001", "test_room");
        var test = await LoginTests.Dialog<GiftTestForm>();
        await LoginTests.Click(window, "连接直播");
        await LoginTests.Shows(window, "已接收互动 4 条");
        await LoginTests.Click(test, "启动测试游戏");
        await LoginTests.Shows(test, "测试游戏已打开。");
        await LoginTests.Click(test, "刷新观众");
        await LoginTests.Shows(test, "已刷新当前直播间的观众。");
        // Four viewers, one for each of the four interactions received above.
        Assert.Equal(4, Choices<GiftTestViewer>(test).Items.Count);
        var viewers = Choices<GiftTestViewer>(test);
        viewers.SelectedItem = viewers.Items.Cast<GiftTestViewer>().First(v => v.nickname == "Ann");
        await LoginTests.Click(test, "发送测试礼物");
        // The gift waits for the service at first; polling reads it applied and lets the next one be sent.
        await Ui.Until(() => InHistory(test, "Ann · Rose × 1 = 1 钻 · 等待后台确认") && InHistory(test, "Ann · Rose × 1 = 1 钻 · 游戏已生效"));
        // The live capture ends: its viewers are no longer in the current room.
        Application.OpenForms.Cast<Form>().First(f => f.Text.StartsWith("TikTok 直播页")).Close();
        await LoginTests.Shows(window, "采集已停止");
        // Bo is still listed after the capture stopped, but sending to him must now be refused.
        viewers.SelectedItem = viewers.Items.Cast<GiftTestViewer>().First(v => v.nickname == "Bo");
        await LoginTests.Click(test, "发送测试礼物");
        await LoginTests.Shows(test, "这位观众不在当前直播间。");
        await Ui.Until(() => !desktop::ElviDex.Runtime.ProcessInstance.Running("Game"), 90);
        await LoginTests.Click(window, "退出测试卡");
        await LoginTests.Shows(window, "尚未登录");
        // Leaving the test card also disposes its test dialog.
        Assert.True(test.IsDisposed);
    }

    [Fact]
    public void TestCardSendsAGiftIsRefusedOutsideTheRoomAndLeavesTestMode()
    {
        var page = Path.Combine(Temp.Folder(), "test-room.json");
        // A copy of the sample page with the room name and id swapped, so the capture belongs to
        // test_room, the room the test card logs in with.
        File.WriteAllText(page, File.ReadAllText(Path.Combine(Programs.Out, "..", "stubs", "webview2", "sample-live-page.json"))
            .Replace("streamer_one", "test_room").Replace("7100000000000000001", "7100000000000000009"));
        // 25 seconds keeps the game open through both gifts.
        var closer = Task.Run(() => GameTests.CloseWhenShown("StandInGame.exe", 25));
        // Held gifts make the "waiting" state visible before "applied". The flag is reset in
        // finally because the service is shared.
        central.Service.HoldTestGifts = true;
        try { Driver.Run("gifttest", page); }
        finally { central.Service.HoldTestGifts = false; }
    }
}
