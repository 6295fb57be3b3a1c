extern alias desktop;
using System.Threading.Tasks;
using desktop::ElviDex.Foundation;
using Xunit;

[Collection("central")]
public class CentralServiceTests
{
    [Fact]
    public async Task SeededCardLogsInAndWrongPasswordIsRefused()
    {
        using (var api = new ClientApi())
        {
            var wrong = await Assert.ThrowsAsync<ApiError>(() => api.Call<CardSession>("cards/login", new { card_number = "EX1002", password = "nope", tiktok_id = "streamer_two" }, false));
            Assert.Equal(401, wrong.Status);
            var session = await api.Call<CardSession>("cards/login", new { card_number = "EX1002", password = "pass-1002", tiktok_id = "streamer_two" }, false);
            api.SessionToken = session.token;
            var me = await api.Call<CardSession>("cards/me");
            Assert.Equal("7100000000000000002", me.identity.uid);
            Assert.Equal(session.account.id, me.account.id);
            api.SessionToken = "not-a-session";
            var stale = await Assert.ThrowsAsync<ApiError>(() => api.Call<CardSession>("cards/me"));
            Assert.Equal("SESSION_INVALID", stale.Code);
        }
    }
}
