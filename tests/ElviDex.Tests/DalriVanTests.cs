extern alias dalrivan;
using System;
using System.IO;
using System.Linq;
using dalrivan::DalriVan;
using Xunit;

/// <summary>The DalriVan launcher's parts that need no WPF, under Mono.</summary>
public class DalriVanLauncherTests
{
    /// <summary>
    /// Writes each name as a file holding "new " plus its name. Names may hold subfolders, as
    /// "assets/ptvfood.png".
    /// </summary>
    static string Package(params string[] names)
    {
        var folder = Temp.Folder();
        foreach (var name in names)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "new " + name);
        }
        return folder;
    }

    [Fact]
    public void SelfTestEntryPassesWithTheShippedCatalog()
    {
        // The self-test gets two minutes and must end with code 0.
        using (var launcher = Programs.Start("dalrivan/DalriVan-Launcher.exe", "--check-core", Temp.Folder(), null, Temp.Folder()))
        {
            Assert.True(launcher.WaitForExit(120000));
            Assert.Equal(0, launcher.ExitCode);
        }
    }

    [Fact]
    public void LauncherUpdateReplacesTheKnownFilesAndRefusesAnyOther()
    {
        var target = Temp.Folder();
        File.WriteAllText(Path.Combine(target, "DalriVan-Launcher.exe"), "old");
        File.WriteAllText(Path.Combine(target, "catalog.json"), "old catalog");
        // One unknown file, evil.dll, makes the whole update fail. The check below shows the
        // launcher was not replaced before the refusal.
        var refused = Assert.ThrowsAny<Exception>(() => LauncherUpdate.Apply(Package("DalriVan-Launcher.exe", "catalog.json", "evil.dll"), target));
        Assert.Contains("evil.dll", refused.Message);
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "DalriVan-Launcher.exe")));

        // A nested asset path is accepted. The replaced files go to exactly one launcher-backup-*
        // folder, since Single throws on none or several.
        LauncherUpdate.Apply(Package("DalriVan-Launcher.exe", "catalog.json", "assets/ptvfood.png"), target);
        Assert.Equal("new DalriVan-Launcher.exe", File.ReadAllText(Path.Combine(target, "DalriVan-Launcher.exe")));
        Assert.Equal("new assets/ptvfood.png", File.ReadAllText(Path.Combine(target, "assets", "ptvfood.png")));
        var backup = Directory.GetDirectories(target, "launcher-backup-*").Single();
        Assert.Equal("old catalog", File.ReadAllText(Path.Combine(backup, "catalog.json")));
    }

    [Fact]
    public void ShippedCatalogRoutesOnlyTheRunnerMapToSignalMode()
    {
        var catalog = Storage.Json.Deserialize<System.Collections.Generic.List<Game>>(File.ReadAllText(Path.Combine(Programs.Out, "dalrivan", "catalog.json")));
        // Assert.Equal compares sequences in order, so the catalog order is part of the check.
        Assert.Equal(new[] { "ptvfood", "ptvup", "ptvrunner", "ptvegg" }, catalog.Select(g => g.id));
        Assert.All(catalog, g => Assert.True(File.Exists(Path.Combine(Programs.Out, "dalrivan", g.cover)), g.cover));
        Assert.True(GteRouting.SignalOnly(catalog.Single(g => g.id == "ptvrunner")));
        Assert.False(GteRouting.SignalOnly(catalog.Single(g => g.id == "ptvegg")));
        // The manifest is otherwise well formed: 64 hash characters and a size of 1. Only the http
        // scheme is left to fail.
        Assert.Equal("An HTTPS URL is required", Assert.ThrowsAny<Exception>(() => Updater.Validate(new Manifest { version = "1.0.0", url = "http://dalrivan.com/x.zip", sha256 = new string('a', 64), executable = "Game.exe", size = 1 })).Message);
    }
}

/// <summary>The launcher's web calls against a listener on this machine.</summary>
public class DalriVanServiceTests
{
    /// <summary>Answers each request with reply("method path?query body", bearer) → (status, json); keeps what it was asked.</summary>
    sealed class Listener : IDisposable
    {
        readonly System.Net.HttpListener http = new System.Net.HttpListener();
        public readonly System.Collections.Generic.List<string> Asked = new System.Collections.Generic.List<string>();
        public readonly string Origin;

        public Listener(Func<string, string, Tuple<int, string>> reply)
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 lets the system choose a free port. The probe is stopped at once so
            // HttpListener can bind that port.
            probe.Start(); var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Origin = "http://127.0.0.1:" + port;
            http.Prefixes.Add(Origin + "/");
            http.Start();
            new System.Threading.Thread(() =>
            {
                while (http.IsListening)
                {
                    System.Net.HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends this thread.
                    try { context = http.GetContext(); } catch { return; }
                    // The key is "METHOD /path?query body". Replies match on its prefix, so a
                    // trailing space after a path means no query string.
                    var asked = context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
                    // The listener thread adds here while the test thread reads the list.
                    lock (Asked) Asked.Add(asked);
                    var answer = reply(asked, context.Request.Headers["Authorization"]);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(answer.Item2);
                    context.Response.StatusCode = answer.Item1;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { http.Close(); }
    }

    static Tuple<int, string> Reply(int status, string json) { return Tuple.Create(status, json); }

    [Fact]
    public void AccountSignInRefreshesAShortSessionAndReadsTheAccount()
    {
        Func<string, string, Tuple<int, string>> service = (asked, bearer) =>
        {
            // The password grant returns expires_in 30. The test expects exactly one refresh_token
            // call afterwards.
            if (asked.StartsWith("POST /auth/v1/token?grant_type=password"))
                return !asked.Contains("\"email\":\"a@example.com\",\"password\":\"right\"") ? Reply(400, "{\"error_description\":\"Invalid login credentials\"}") : Reply(200, "{\"access_token\":\"first\",\"refresh_token\":\"r1\",\"expires_in\":30,\"user\":{\"id\":\"u1\",\"email\":\"a@example.com\"}}");
            if (asked.StartsWith("POST /auth/v1/token?grant_type=refresh_token"))
                return Reply(200, "{\"access_token\":\"second\",\"refresh_token\":\"r2\",\"expires_in\":3600,\"user\":{\"id\":\"u1\"}}");
            // Every other call fails with 401 unless it carries the refreshed token. The account
            // reads therefore pass only after the refresh.
            if (bearer != "Bearer second") return Reply(401, "{\"message\":\"JWT expired\"}");
            if (asked.StartsWith("POST /rest/v1/rpc/my_account "))
                return Reply(200, "{\"id\":\"u1\",\"dravolia_id\":42,\"role\":\"agent\",\"usd_thb_rate\":36.5}");
            if (asked.StartsWith("POST /rest/v1/rpc/my_games ")) return Reply(200, "{\"ptvfood\":\"2030-01-01T00:00:00Z\"}");
            if (asked.StartsWith("POST /rest/v1/rpc/request_withdrawal ")) return Reply(400, "{\"message\":\"below the minimum withdrawal (100)\"}");
            return Reply(404, "{}");
        };
        // AccountConfig.Current is static. It is restored in finally so later tests see the old
        // value.
        var oldConfig = AccountConfig.Current;
        using (var listener = new Listener(service))
            try
            {
                AccountConfig.Current = new AccountConfig { supabaseUrl = listener.Origin, anonKey = "anon" };
                var refused = Assert.ThrowsAny<AccountException>(() => AccountService.SignIn("a@example.com", "wrong").GetAwaiter().GetResult());
                // The service's error text is replaced by a Thai message, while Status keeps the
                // HTTP code.
                Assert.Equal("อีเมลหรือรหัสผ่านไม่ถูกต้อง", refused.Message);
                Assert.Equal(400, refused.Status);

                AccountService.SignIn(" a@example.com ", "right").GetAwaiter().GetResult();
                Assert.Equal(42, AccountService.Current.dravoliaId);
                Assert.True(AccountService.Current.IsAgent && AccountService.Current.Owns("ptvfood"));
                Assert.Equal(36.5m, AccountService.Current.usdThbRate);
                Assert.Equal(1, listener.Asked.Count(a => a.Contains("grant_type=refresh_token")));

                // The service's below-minimum reply is also turned into a Thai message with status
                // 400.
                var below = Assert.ThrowsAny<AccountException>(() => AccountService.RequestWithdrawal(10, "promptpay", "0812345678").GetAwaiter().GetResult());
                Assert.Equal("ยอดถอนต่ำกว่าขั้นต่ำ", below.Message);
                Assert.Equal(400, below.Status);
            }
            finally { AccountService.SignOut().GetAwaiter().GetResult(); AccountConfig.Current = oldConfig; }
    }
}
