extern alias desktop;
using System;
using System.IO;
using System.Threading.Tasks;
using desktop::ElviDex.Foundation;
using Xunit;

[Collection("central")]
public class LiveCaptureTests
{
    static readonly string SamplePage = Path.Combine(Programs.Out, "..", "stubs", "webview2", "sample-live-page.json");

    static async Task<CardSession> Login(ClientApi api)
    {
        var session = await api.Call<CardSession>("cards/login", new { card_number = "EX1001", password = "pass-1001", tiktok_id = "streamer_one" }, false);
        api.SessionToken = session.token;
        return session;
    }

    [Fact]
    public void CaptureReachesActiveAndUploadsTheFrames()
    {
        Environment.SetEnvironmentVariable("ELVIDEX_WEBVIEW2_PAGE", SamplePage);
        var data = Temp.Folder();
        Ui.Run(async () =>
        {
            using (var api = new ClientApi())
            {
                var session = await Login(api);
                var collector = new LiveCollector(session.token, session.account, session.identity, data);
                await collector.Start();
                await Ui.Until(() => collector.Received == 4 && collector.Pending == 0, 40);
                var comments = await api.Call<CommentPage>("client/comments");
                Assert.Equal("7300000000000000001", comments.roomId);
                Assert.Equal(new[] { "加油", "2", "1" }, comments.items.ConvertAll(c => c.text_content));
                await collector.Stop();
                Assert.False(collector.Running);
                collector.Dispose();
            }
        });
    }
}
