extern alias desktop;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using desktop::ElviDex.Foundation;
using Xunit;

[Collection("central")]
public class GameTests
{
    readonly CentralHost central;
    public GameTests(CentralHost central) { this.central = central; }

    /// <summary>
    /// Logs in with card EX1001, then clicks the page button with that text.
    /// </summary>
    static async Task<MainForm> LoggedInAt(string page)
    {
        var window = await LoginTests.OpenAs("EX1001", "pass-1001", "streamer_one");
        await LoginTests.Click(window, page);
        return window;
    }

    internal static async Task RunProbe()
    {
        var window = await LoggedInAt("游戏中心");
        await LoginTests.Click(window, "启动接入测试");
        await LoginTests.Shows(window, "测试程序已启动。");
        // Passes only once the probe's process has ended.
        await Ui.Until(() => !desktop::ElviDex.Runtime.ProcessInstance.Running("Game"), 60);
    }

    internal static async Task RunLaunch()
    {
        var window = await LoggedInAt("直播连接");
        await LoginTests.Click(window, "连接直播");
        await LoginTests.Shows(window, "直播已连接");
        await LoginTests.Click(window, "游戏中心");
        await LoginTests.Click(window, "启动游戏");
        await LoginTests.Shows(window, "游戏已启动。");
        // Uses the desktop's stored token to read the sessions the central service holds.
        using (var api = new ClientApi { SessionToken = SessionStore.Load() })
        {
            Func<Task<bool>> open = async () => (await api.Call<System.Collections.Generic.List<GameSession>>("client/game-sessions")).Any(s => s.state == "ACTIVE");
            // The game runs past several watch ticks and a heartbeat, and its session stays open.
            for (var end = DateTime.UtcNow.AddSeconds(18); DateTime.UtcNow < end; await Task.Delay(1000))
                Assert.True(desktop::ElviDex.Runtime.ProcessInstance.Running("Game") && await open(), "the session closed while the game ran");
            await Ui.Until(() => !desktop::ElviDex.Runtime.ProcessInstance.Running("Game"), 60);
            // About 20 seconds (100 tries of 200 ms) for the session to stop being ACTIVE.
            for (var tries = 0; await open(); tries++)
            {
                Assert.True(tries < 100, "the game's exit was not reported");
                await Task.Delay(200);
            }
        }
        await LoginTests.Shows(window, "游戏提前退出，已停止继续加款。");
        Assert.Null(Ui.Find<System.Windows.Forms.Label>(window, label => label.Text.Contains("已连接游戏服务")));
        await LoginTests.Shows(window, "已安装 1.0.0");
    }

    [Fact]
    public void GameInstallsStartsThroughGameHostAndItsExitIsReported()
    {
        // The game is killed 26 seconds after it appears, which outlasts the 18-second check. The
        // closer gives up if nothing appears within 120 seconds.
        var closer = Task.Run(() => CloseWhenShown("StandInGame.exe", 26));
        // This page reaches the child as ELVIDEX_WEBVIEW2_PAGE.
        Driver.Run("launch", Path.Combine(Programs.Out, "..", "stubs", "webview2", "sample-live-page.json"));
    }

    [Fact]
    public void ProbeStartsThroughGameHostAndSendsItsTicket()
    {
        // The collection runs serially, so exactly one probe can complete during this run.
        var before = central.Service.ProbesCompleted;
        var closer = Task.Run(() => CloseWhenShown("Probe.exe"));
        Driver.Run("probe");
        Assert.Equal(before + 1, central.Service.ProbesCompleted);
    }

    [Fact]
    public async Task PackageWhoseHashDiffersIsRefusedAndNothingIsInstalled()
    {
        using (var api = new ClientApi())
        {
            api.SessionToken = (await api.Call<CardSession>("cards/login", new { card_number = "EX1002", password = "pass-1002", tiktok_id = "streamer_two" }, false)).token;
            // The session is closed in finally even when the checks fail.
            var session = await api.Call<GameSession>("client/game-sessions", new { client_session_id = Guid.NewGuid().ToString(), game_id = "sanguo", live_session_id = "room" });
            try
            {
                var manifest = session.manifest;
                // Reversing the hash string makes it differ from the package's hash.
                manifest.sha256 = new string(manifest.sha256.Reverse().ToArray());
                var refused = await Assert.ThrowsAsync<InvalidDataException>(() => GamePackageAdapter.Prepare("sanguo", manifest, new Progress<string>(), api.Endpoint, api.SessionToken));
                Assert.Equal("游戏包校验失败，未安装", refused.Message);
                var root = Path.Combine(desktop::DalriVan.BoxPreferences.GamesRoot, "sanguo");
                Assert.False(File.Exists(Path.Combine(root, "installed.json")));
                // A refused package leaves no version folder behind.
                Assert.Empty(Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0]);
            }
            finally { await api.Call<object>("client/game-sessions/" + session.id + "/close", new { }); }
        }
    }

    /// <summary>Ends a game program once it runs, as a user closing its window.</summary>
    internal static void CloseWhenShown(string program, int seconds = 3)
    {
        // Reads /proc, so this works only on Linux. Processes that vanish or can't be read throw
        // and are skipped. Only the first match is killed.
        for (var end = DateTime.UtcNow.AddSeconds(120); DateTime.UtcNow < end; Thread.Sleep(500))
            foreach (var process in Process.GetProcesses())
                try { if (File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(program)) { Thread.Sleep(seconds * 1000); process.Kill(); return; } } catch { }
    }
}
