/*
 * Holds the data shapes exchanged with the central service, the HTTP client that talks to it, and
 * the UI text lookup. ClientApi builds every request as origin + "/api/v1/" + path. It attaches a
 * bearer token when one is available and fills the shape classes from JSON by field name with
 * JavaScriptSerializer. Non-success responses become ApiError carrying the HTTP status and the
 * server's error code. SessionToken is mutable state read on each call, so setting it changes the
 * authorization of every later request. UiText picks a translation row chosen by ELVIDEX_LANGUAGE
 * and loads its table once, on first use.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Reflection;


namespace ElviDex.Foundation
{
    /// <summary>
    /// Field names are the JSON keys the serializer fills. ToString falls back from name to id and
    /// then to an empty string.
    /// </summary>
    public sealed class GameRecord { public string id, name, summary, billing_kind, adapter, updated_at; public bool visible; public int revision; public override string ToString() { return name ?? id ?? ""; } }
    public sealed class GameManifest { public string version, url, sha256, executable; public long size; }
    public sealed class GameSession { public string id, game_id, live_session_id, state, code, exitProof; public bool expired, superseded; public int protocolGame; public GameManifest manifest; }
    public sealed class ProductConfig { public string productName, announcement, timezone; public long cnyDiamonds, usdtDiamonds, minimumCny; }
    public sealed class ConfigResult { public long revision; public ProductConfig value; }
    public sealed class ProbeTicket { public string id, token, expiresAt; }
    public sealed class ProbeResult { public string id, state; public bool duplicate; }
    public sealed class CardAccount { public string id, card_number, display_name, diamond_balance, wallet_revision, agent_id, charge_mode; public bool disabled, wallet_test; public int revision, charge_plan_revision; }
    public sealed class PlatformIdentity { public string uid, tiktokId, nickname, bindingId, verifiedAt; public int bindingRevision; }
    public sealed class CardSession { public CardAccount account; public PlatformIdentity identity; public string token, serverTime, identityRevision, outcome, giftTestOrigin; public bool giftTest; public int credentialVersion; }

    /// <summary>
    /// Thrown by ClientApi.Call for any non-success status. Code holds the server's error code, or
    /// SERVICE_ERROR when the body could not be read that way.
    /// </summary>
    public sealed class ApiError : Exception
    {
        public readonly int Status;
        public readonly string Code;
        public ApiError(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    internal sealed class ClientApi : IDisposable
    {
        internal const string Origin = "http://127.0.0.1:36540";
        /// <summary>
        /// Null when the assembly carries no informational version attribute; Heartbeat then falls
        /// back to environment variables.
        /// </summary>
        private static readonly AssemblyInformationalVersionAttribute BuildVersion =
            (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(typeof(ClientApi).Assembly, typeof(AssemblyInformationalVersionAttribute));
        internal string SessionToken;
        private readonly string origin;
        /// <summary>
        /// Proxy use is turned off. The 25-second timeout set here is replaced in the constructor
        /// by timeoutSeconds.
        /// </summary>
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(25) };
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal string Endpoint { get { return origin; } }
        internal ClientApi(string customOrigin = null, int timeoutSeconds = 25)
        {
            // Precedence is explicit argument, then ELVIDEX_CENTRAL_ORIGIN, then the local
            // default.
            origin = customOrigin ?? System.Environment.GetEnvironmentVariable("ELVIDEX_CENTRAL_ORIGIN") ?? Origin;
            // This has to stay in the constructor, because HttpClient refuses Timeout changes once
            // it has sent a request.
            http.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        }

        /// <summary>
        /// Sends GET when body is null and POST with a JSON body otherwise, so a POST needs a
        /// non-null body even when it has no fields. tokenOverride replaces SessionToken for this
        /// call only, and authorize false sends no Authorization header at all. A success body is
        /// deserialized into T.
        /// </summary>
        internal async Task<T> Call<T>(string path, object body = null, bool authorize = true, CancellationToken cancellation = default(CancellationToken), string tokenOverride = null)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, origin + "/api/v1/" + path))
            {
                if (body != null) request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                string bearer = tokenOverride ?? SessionToken;
                if (authorize && !string.IsNullOrEmpty(bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using (HttpResponseMessage response = await http.SendAsync(request, cancellation).ConfigureAwait(false))
                {
                    string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // These are the fallback message and code. Because message is assigned
                        // before code, a body with a message but no code keeps the server message
                        // with code SERVICE_ERROR.
                        string message = "本机服务暂时不可用，请先启动服务后重试。", code = "SERVICE_ERROR";
                        try
                        {
                            // Expects {"error":{"message":...,"code":...}}. An empty body,
                            // non-JSON text or any other shape throws here and is swallowed by the
                            // catch below.
                            var error = (Dictionary<string, object>)json.Deserialize<Dictionary<string, object>>(raw)["error"];
                            message = Convert.ToString(error["message"]);
                            code = Convert.ToString(error["code"]);
                        }
                        catch { }
                        throw new ApiError((int)response.StatusCode, code, message);
                    }
                    return json.Deserialize<T>(raw);
                }
            }
        }

        internal Task<object> Heartbeat(string id)
        {
            // Over https with no session token yet, the heartbeat becomes an unauthenticated
            // health check instead of a post to client/heartbeat.
            if (origin.StartsWith("https://") && string.IsNullOrEmpty(SessionToken)) return Call<object>("health", null, false);
            // Version precedence is the assembly's informational version, then
            // ELVIDEX_RUNNING_VERSION, then "unknown".
            string version = BuildVersion == null ? (System.Environment.GetEnvironmentVariable("ELVIDEX_RUNNING_VERSION") ?? "unknown") : BuildVersion.InformationalVersion;
            return Call<object>("client/heartbeat", new { instance_id = id, version = version, release = System.Environment.GetEnvironmentVariable("ELVIDEX_RUNNING_RELEASE") ?? "bundled" });
        }
        /// <summary>
        /// Unlike Call, a failure here throws HttpRequestException from EnsureSuccessStatusCode
        /// rather than ApiError, and SessionToken is sent whenever it is set. Its own 25-second
        /// token covers the whole download, separately from http.Timeout.
        /// </summary>
        internal async Task<byte[]> ImageBytes(string path)
        {
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
            using (var request = new HttpRequestMessage(HttpMethod.Get, origin + "/api/v1/" + path))
            {
                if (!string.IsNullOrEmpty(SessionToken)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionToken);
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // below in 32 KiB chunks under the same cancellation token.
                using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[32 * 1024];
                        int count;
                        while ((count = await source.ReadAsync(buffer, 0, buffer.Length, cancellation.Token).ConfigureAwait(false)) > 0)
                            output.Write(buffer, 0, count);
                        return output.ToArray();
                    }
                }
            }
        }
        public void Dispose() { http.Dispose(); }
    }

    internal static class UiText
    {
        /// <summary>
        /// The order of this array sets the row index used by T.
        /// </summary>
        private static readonly string[] Codes = new[] { "zh-CN", "zh-TW", "ja", "en", "th", "ko", "vi", "ar" };
        private static readonly Lazy<Dictionary<string, string[]>> Texts = new Lazy<Dictionary<string, string[]>>(Read);
        /// <summary>
        /// A languages.json file next to the executable takes precedence over the embedded
        /// resource. Each key is source text mapped to its row of translations.
        /// </summary>
        private static Dictionary<string, string[]> Read()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "languages.json");
            string raw;
            if (File.Exists(path)) raw = File.ReadAllText(path);
            else
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ElviDex.languages.json"))
                using (StreamReader reader = new StreamReader(stream))
                    raw = reader.ReadToEnd();
            return new JavaScriptSerializer().Deserialize<Dictionary<string, string[]>>(raw);
        }
        internal static string T(string value)
        {
            // Codes and languages.json rows line up one slot apart: zh-CN gives -1 and returns the
            // text unchanged, zh-TW reads row index 0. An unset or unknown ELVIDEX_LANGUAGE also
            // gives -1.
            int language = Array.IndexOf(Codes, System.Environment.GetEnvironmentVariable("ELVIDEX_LANGUAGE")) - 1;
            if (language < 0 || string.IsNullOrEmpty(value)) return value;
            int uid = value.IndexOf("\nUID", StringComparison.Ordinal);
            // Text from "\nUID" onward is kept as is and only the part before it is translated,
            // for example "X\nUID 5" becomes T("X") + "\nUID 5". A string that starts with "\nUID"
            // (index 0) is looked up whole.
            if (uid > 0) return T(value.Substring(0, uid)) + value.Substring(uid);
            string[] matched;
            // Missing keys and rows too short for the language return the source text. For
            // example, ELVIDEX_LANGUAGE=ja gives index 1, so a one-entry row returns value
            // unchanged.
            return Texts.Value.TryGetValue(value, out matched) && matched.Length > language ? matched[language] : value;
        }
    }
}
