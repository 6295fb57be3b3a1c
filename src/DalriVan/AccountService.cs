/*
 * Client-side account layer for a Supabase-style backend. It handles sign-in (password, signup,
 * and PKCE exchanges for email links and browser OAuth through a local loopback callback), REST
 * reads, RPC calls, storage uploads, PayPal and PromptPay ordering, and admin RPCs. Every server
 * call goes through Send, which adds the apikey header and, when auth is requested, first runs
 * EnsureFresh so the bearer token has more than 90 seconds left. Accept builds Session from any
 * token response and persists it, and Load then rebuilds Current, writes the offline cache and
 * raises Changed. Callers normally start with Restore or a sign-in method, and each of those ends
 * in Load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalriVan
{
    public static class AccountService
    {
        // สร้างครั้งเดียวแล้วใช้ร่วมกันทั้งแอป กัน socket exhaustion
        private static readonly HttpClient Http = CreateClient();

        /// <summary>
        /// Runs once, from the static field initializer on first use of the class. Setting
        /// ServicePointManager.SecurityProtocol is process-wide, so it affects every other HTTP
        /// stack in the process too. The 40-second timeout applies to all requests, image downloads
        /// included. A stalled call surfaces as TaskCanceledException, which Restore treats like a
        /// network failure.
        /// </summary>
        private static HttpClient CreateClient()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var c = new HttpClient();
            c.Timeout = TimeSpan.FromSeconds(40);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("DalriVan/2.0.9");
            return c;
        }

        /// <summary>
        /// Both files sit under Storage.Root. SignOutLocal deletes both, so after a local sign-out
        /// neither a saved token nor an offline account is left to restore.
        /// </summary>
        private static string SessionPath { get { return System.IO.Path.Combine(Storage.Root, "session.dat"); } }
        private static string CachePath { get { return System.IO.Path.Combine(Storage.Root, "account.dat"); } }

        /// <summary>
        /// Null means signed out. Accept and Restore replace the whole object and SignOutLocal
        /// clears it; no code here edits its fields in place.
        /// </summary>
        public static Session Session;
        /// <summary>
        /// Snapshot from the last successful Load, or from the offline cache when Restore falls
        /// back. It is null when signed out, and CanPlay returns false for gated games in that
        /// state.
        /// </summary>
        public static Account Current;

        // verifier ของ PKCE ที่รอแลกกับรหัสจากลิงก์ในอีเมล
        private static string pendingVerifier;

        /// <summary>
        /// Set to true only by Restore's cache fallback and reset to false by Load. While it is
        /// true, CanPlay also limits access by how old Current.checkedAt is.
        /// </summary>
        public static bool Offline;

        // ตั้งใน Plans() หลังอ่าน pay_options — บอกปุ่ม "ชำระผ่านระบบ" จะโผล่ไหม.
        // ค่า default false ทำให้ชุดที่ยังไม่เปิด Worker ไม่เห็นปุ่ม PayPal เลย.
        public static bool OnlinePay;
        /// <summary>
        /// Raised through Notify after Load, after an offline restore and after SignOutLocal, so
        /// views can redraw from Current.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Read through AccountConfig.Current on every access rather than cached, so each request
        /// uses whatever config is current at that moment.
        /// </summary>
        private static AccountConfig Cfg { get { return AccountConfig.Current; } }

        /// <summary>
        /// Single path for JSON and binary requests. When bytes is given it wins over json, and
        /// contentType must then be non-null because MediaTypeHeaderValue rejects null. A
        /// non-success status becomes an AccountException that carries the localized text and the
        /// numeric status. A success returns the raw body, which may be empty.
        /// </summary>
        private static async Task<string> Send(HttpMethod method, string url, string json,
            bool auth, byte[] bytes = null, string contentType = null, bool upsert = false)
        {
            // Refreshing happens before the request is built so the Authorization header below
            // carries the new token. EnsureFresh calls Send with auth=false, so this cannot
            // recurse.
            if (auth) await EnsureFresh();
            using (var req = new HttpRequestMessage(method, url))
            {
                req.Headers.Add("apikey", Cfg.anonKey);
                if (auth && Session != null)
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Session.accessToken);
                if (upsert)
                    req.Headers.Add("x-upsert", "true");
                if (bytes != null)
                {
                    req.Content = new ByteArrayContent(bytes);
                    req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                }
                else if (json != null)
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var res = await Http.SendAsync(req))
                {
                    // The body is read before the status check because the error text inside it is
                    // needed for the exception message.
                    string body = await res.Content.ReadAsStringAsync();
                    if (!res.IsSuccessStatusCode)
                        throw new AccountException(Friendly(ErrorText(body, (int)res.StatusCode)), (int)res.StatusCode);
                    return body;
                }
            }
        }

        /// <summary>
        /// Keys are matched as case-insensitive substrings of the server message, and Friendly
        /// returns the first key found. For example, any message containing "Password should be at
        /// least" maps to the fixed six-character text, whatever length the server reports.
        /// </summary>
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "Invalid login credentials", "อีเมลหรือรหัสผ่านไม่ถูกต้อง" },
            { "Email not confirmed", "ยังไม่ได้ยืนยันอีเมล กรุณากดลิงก์ในอีเมลก่อน" },
            { "User already registered", "อีเมลนี้สมัครไว้แล้ว" },
            { "only agents can buy VIP for another ID", "เฉพาะตัวแทนเท่านั้นที่ซื้อเกมให้ไอดีอื่นได้" },
            { "DRAVOLIA ID not found", "ไม่พบไอดีนี้" },
            { "agents only", "เฉพาะตัวแทนเท่านั้น" },
            { "admin only", "เฉพาะแอดมินเท่านั้น" },
            { "account suspended", "บัญชีนี้ถูกระงับ" },
            { "too many unfinished orders", "มีคำสั่งซื้อค้างอยู่มากเกินไป กรุณายกเลิกหรือชำระให้เสร็จก่อน" },
            { "PromptPay ID is not configured correctly", "ยังไม่ได้ตั้งค่าพร้อมเพย์ หรือรูปแบบไม่ถูกต้อง" },
            { "session expired", "เซสชันหมดอายุ กรุณาเข้าสู่ระบบใหม่" },
            { "Password should be at least", "รหัสผ่านต้องยาวอย่างน้อย 6 ตัวอักษร" },
            { "discount code not found", "ไม่พบโค้ดส่วนลดนี้" },
            { "you cannot use your own code", "ใช้โค้ดของตัวเองไม่ได้" },
            { "agents already get agent prices", "ตัวแทนได้ราคาตัวแทนอยู่แล้ว ใช้โค้ดส่วนลดไม่ได้" },
            { "discount already used on this ID", "ไอดีนี้ใช้ส่วนลดครั้งแรกไปแล้ว" },
            { "already linked to another agent", "ไอดีนี้ผูกกับตัวแทนคนอื่นแล้ว" },
            { "finish or cancel your other discounted order first", "มีคำสั่งซื้อที่ใช้ส่วนลดค้างอยู่ กรุณาชำระหรือยกเลิกก่อน" },
            { "VIP code not found", "ไม่พบโค้ดนี้" },
            { "VIP code already used", "โค้ดนี้ถูกใช้ไปแล้ว" },
            { "not enough wallet balance", "ยอดในกระเป๋าเงินไม่พอ" },
            { "below the minimum withdrawal", "ยอดถอนต่ำกว่าขั้นต่ำ" },
            { "already have a pending withdrawal", "มีคำขอถอนเงินรออยู่แล้ว" },
            { "quantity must be 1-100", "จำนวนโค้ดต้องอยู่ระหว่าง 1-100" },
        };

        // แมพจาก plans.game_id → แผน เพื่อรู้ราคาตัวแทนของแต่ละเกม
        public static readonly Dictionary<string, Plan> GamePlans = new Dictionary<string, Plan>();
        // รหัสแผน → ชื่อ ใช้โชว์ในประวัติ
        public static readonly Dictionary<string, string> PlanNames = new Dictionary<string, string>();

        /// <summary>
        /// Posts to rest/v1/rpc/{fn} with the user token. Null args are serialized as an empty
        /// dictionary, so parameterless functions receive "{}" rather than a null body.
        /// </summary>
        public static Task<string> Rpc(string fn, object args)
        {
            return Send(HttpMethod.Post, Rest("rpc/" + fn),
                Storage.Json.Serialize(args ?? new Dictionary<string, object>()), true);
        }

        // เรียก RPC แล้วคืน dictionary (แทน RPC ที่คืนแถวเดียว)
        public static async Task<Dictionary<string, object>> RpcObj(string fn, object args)
        {
            string body = await Rpc(fn, args);
            // An empty body or a JSON null (a function that returned no row) becomes a C# null.
            // AdminUsersGames, for one, replaces that null with an empty dictionary.
            return string.IsNullOrWhiteSpace(body) || body.Trim() == "null" ? null : J.Obj(body);
        }

        public static async Task<List<Dictionary<string, object>>> RpcList(string fn, object args)
        {
            return J.List(await Rpc(fn, args));
        }

        // ดึงข้อความ error จาก body ที่ Supabase ส่งกลับมา
        private static string ErrorText(string body, int status)
        {
            // The keys are tried in the order msg, message, error_description, error, and the
            // first non-blank one wins. If anything here throws, for example on an HTML error
            // page, the catch falls through. Example: a 502 with an HTML body yields "HTTP 502".
            try
            {
                var data = J.Obj(body);
                foreach (var key in new[] { "msg", "message", "error_description", "error" })
                {
                    string m = J.S(data, key);
                    if (!string.IsNullOrWhiteSpace(m)) return m;
                }
            }
            catch { }
            return "HTTP " + status;
        }

        private static string Friendly(string message)
        {
            // A message that matches no key is returned unchanged, so untranslated server text can
            // reach the user.
            foreach (var kv in Messages)
                if (message.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0) return kv.Value;
            return message;
        }

        private static string Rest(string path) { return Cfg.Base + "/rest/v1/" + path; }

        /// <summary>
        /// Builds a dictionary from alternating key/value arguments: A("p_code","X","p_days",3)
        /// gives {p_code:"X", p_days:3}. A trailing unpaired element is ignored, a non-string key
        /// throws InvalidCastException, and a repeated key keeps the last value. Null values are
        /// stored as entries.
        /// </summary>
        private static Dictionary<string, object> A(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        // รับ token ทั้งจาก login และจาก refresh — body ชุดเดียวกัน
        private static void Accept(string json)
        {
            var data = J.Obj(json);
            var user = J.D(data, "user");
            var meta = J.D(user, "user_metadata");
            var s = new Session
            {
                accessToken = J.S(data, "access_token"),
                refreshToken = J.S(data, "refresh_token"),
                userId = J.S(user, "id"),
                email = J.S(user, "email"),
            };
            // Example: with no expires_at and expires_in 3600, expiresAt becomes Now()+3600. When
            // both are missing or zero, the same 3600-second default is used.
            long expiresIn = J.L(data, "expires_in");
            s.expiresAt = J.L(data, "expires_at");
            if (s.expiresAt == 0)
                s.expiresAt = Now() + (expiresIn > 0 ? expiresIn : 3600);
            // avatar_url is preferred and picture is the fallback.
            s.providerAvatar = J.S(meta, "avatar_url") ?? J.S(meta, "picture");
            // body ที่ไม่มีรูปมาด้วย — ยกของเดิมมาไว้
            if (Session != null && s.providerAvatar == null)
                s.providerAvatar = Session.providerAvatar;
            // The check comes after the old avatar is copied but before Session is replaced. A
            // response without a token therefore throws and leaves the previous session untouched.
            if (string.IsNullOrEmpty(s.accessToken))
                throw new AccountException("ไม่ได้รับ token จากเซิร์ฟเวอร์", 0);
            Session = s;
            // Saved on every accepted token, refreshes included, so Restore always reads the most
            // recent refresh token.
            SecureFile.Save(SessionPath, s);
        }

        /// <summary>
        /// Unix time in whole seconds, the same scale as expires_at, so the two subtract directly.
        /// </summary>
        private static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        // refresh token เมื่อเหลืออายุไม่ถึง 90 วินาที
        // RefreshGate กันการ refresh ซ้อนกันด้วย refresh_token ตัวเดียวกัน
        private static readonly SemaphoreSlim RefreshGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Double-checked refresh. The first test skips the semaphore while more than 90 seconds
        /// remain, for example 300 left. At 60 left the caller takes the gate and tests again,
        /// because a caller that waited may find the token already renewed and would otherwise send
        /// the same refresh token a second time. A failed refresh throws from Send, leaves Session
        /// as it was and still releases the gate.
        /// </summary>
        private static async Task EnsureFresh()
        {
            if (Session == null) throw new AccountException("กรุณาเข้าสู่ระบบ", 401);
            if (Session.expiresAt - Now() > 90) return;
            await RefreshGate.WaitAsync();
            try
            {
                if (Session.expiresAt - Now() > 90) return;
                string body = await Send(HttpMethod.Post, Cfg.Base + "/auth/v1/token?grant_type=refresh_token",
                    Storage.Json.Serialize(A("refresh_token", Session.refreshToken)), false);
                Accept(body);
            }
            finally { RefreshGate.Release(); }
        }

        /// <summary>
        /// Only the email is trimmed, not the password. If Load throws (for example, a banned
        /// account), SignIn fails even though Accept has already stored the session. Load's ban
        /// branch clears that session again.
        /// </summary>
        public static async Task SignIn(string email, string password)
        {
            string body = await Send(HttpMethod.Post, Cfg.Base + "/auth/v1/token?grant_type=password",
                Storage.Json.Serialize(A("email", email.Trim(), "password", password)), false);
            Accept(body);
            await Load();
        }

        // ลิงก์ในอีเมลพากลับมาที่ callback ของ Launcher
        private static string EmailRedirect
        {
            // Appended to the signup, resend and recover URLs so the link in the email returns to
            // the loopback listener that WaitForEmailLink opens.
            get { return "?redirect_to=" + Uri.EscapeDataString(Cfg.CallbackBase + "/auth/callback"); }
        }

        // PKCE: Launcher เลือก verifier และส่ง challenge ไปขอรหัส.
        // รหัสที่ได้กลับมาจะแลกเป็น token ได้ด้วย verifier นี้เท่านั้น
        private static string NewChallenge()
        {
            // The verifier is kept in the static pendingVerifier so WaitForEmailLink can exchange
            // the emailed code later. Forty-eight random bytes encode to a 64-character base64url
            // string. The challenge is base64url(SHA-256(verifier)), the s256 method named in the
            // requests. Each call replaces the stored verifier, so only a link from the latest
            // SignUp or ResetPassword can be exchanged.
            pendingVerifier = Base64Url(RandomBytes(48));
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(pendingVerifier)));
        }

        /// <summary>
        /// Returns true when the server signs the user in at once. It returns false when no
        /// access_token comes back, in which case the caller has to wait for the confirmation link
        /// through WaitForEmailLink.
        /// </summary>
        public static async Task<bool> SignUp(string email, string password, string name)
        {
            string challenge = NewChallenge();
            string body = await Send(HttpMethod.Post, Cfg.Base + "/auth/v1/signup" + EmailRedirect,
                Storage.Json.Serialize(A(
                    "email", email.Trim(), "password", password,
                    "data", A("full_name", name.Trim()),
                    "code_challenge", challenge, "code_challenge_method", "s256")), false);
            // มีการตั้งค่ายืนยันอีเมล → token ว่าง แต่มีข้อมูลผู้ใช้กลับมา
            if (string.IsNullOrEmpty(J.S(J.Obj(body), "access_token"))) return false;
            Accept(body);
            await Load();
            return true;
        }

        // ขอส่งอีเมลยืนยันการสมัครอีกครั้ง
        public static Task ResendSignup(string email)
        {
            // Does not call NewChallenge, so the pendingVerifier from the earlier SignUp stays in
            // place for the resent link.
            return Send(HttpMethod.Post, Cfg.Base + "/auth/v1/resend" + EmailRedirect,
                Storage.Json.Serialize(A("type", "signup", "email", email.Trim())), false);
        }

        /// <summary>
        /// The response body is not used. Completion means only that the server accepted the
        /// request to send the reset email.
        /// </summary>
        public static Task ResetPassword(string email)
        {
            // PKCE เหมือนสมัคร: ลิงก์ในอีเมลคืนรหัสที่ต้องแลกด้วย verifier ของ Launcher เอง
            string challenge = NewChallenge();
            return Send(HttpMethod.Post, Cfg.Base + "/auth/v1/recover" + EmailRedirect,
                Storage.Json.Serialize(A("email", email.Trim(), "code_challenge", challenge, "code_challenge_method", "s256")), false);
        }

        // รอผู้ใช้กดลิงก์ในอีเมล แล้วแลกรหัสที่ได้เป็น token
        public static async Task<bool> WaitForEmailLink(CancellationToken token, string message)
        {
            // The listener uses the configured callback port, and the wait runs for up to 30
            // minutes or until the token is cancelled. The message argument is handed to
            // server.Wait.
            using (var server = new Loopback(Cfg.callbackPort))
            {
                var q = await server.Wait("/auth/callback", TimeSpan.FromMinutes(30), token, message);

                string code = null;
                // Errors are checked before the code. Any error text containing "expired" becomes
                // a request-a-new-link message; other text is thrown unchanged with status 400.
                if (q.TryGetValue("error_description", out code) || q.TryGetValue("error", out code))
                    throw new AccountException(code.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "ลิงก์หมดอายุแล้ว กรุณาขอใหม่" : code, 400);

                // PKCE: เซิร์ฟเวอร์ไม่คืน access_token ตรง ๆ ทาง URL แต่คืน code → เอาไปแลกด้วย verifier เดิม
                if (q.TryGetValue("code", out code) && pendingVerifier != null)
                {
                    // After the exchange succeeds the verifier is cleared, so the same link cannot
                    // be exchanged twice. Without a code, or without a verifier in memory (for
                    // example after the app restarted), the method returns false and makes no
                    // request.
                    string body = await Send(HttpMethod.Post, Cfg.Base + "/auth/v1/token?grant_type=pkce",
                        Storage.Json.Serialize(A("auth_code", code, "code_verifier", pendingVerifier)), false);
                    Accept(body);
                    pendingVerifier = null;
                    await Load();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Requires a live session. It is sent with the user token, so after a recovery link is
        /// exchanged it can set the new password.
        /// </summary>
        public static Task SetPassword(string password)
        {
            return Send(HttpMethod.Put, Cfg.Base + "/auth/v1/user",
                Storage.Json.Serialize(A("password", password)), true);
        }

        // อ่านว่าเซิร์ฟเวอร์เปิดล็อกอินผ่านผู้ให้บริการไหนบ้าง
        public static async Task<HashSet<string>> EnabledProviders()
        {
            // Reads the settings endpoint without a user token. Only entries under "external"
            // whose value is a boolean true are kept:
            // {"external":{"google":true,"facebook":false}} gives {"google"}.
            string body = await Send(HttpMethod.Get, Cfg.Base + "/auth/v1/settings", null, false);
            var set = new HashSet<string>();
            var data = J.D(J.Obj(body), "external");
            if (data != null) foreach (var kv in data)
                if (kv.Value is bool && (bool)kv.Value) set.Add(kv.Key);
            return set;
        }

        // ล็อกอินผ่าน Google/Facebook ในเบราว์เซอร์ แล้วรับรหัสกลับทาง loopback
        public static async Task SignInWith(string provider, CancellationToken token)
        {
            // The provider is checked before anything opens, so a disabled provider fails without
            // launching a browser. Any provider other than "google" gets the Facebook wording.
            var enabled = await EnabledProviders();
            if (!enabled.Contains(provider))
                throw new AccountException(provider == "google"
                    ? "ยังไม่ได้เปิดล็อกอินด้วย Google ในเซิร์ฟเวอร์"
                    : "ยังไม่ได้เปิดล็อกอินด้วย Facebook ในเซิร์ฟเวอร์", 400);

            // PKCE: verifier อยู่ในเครื่อง ส่งไปแค่ challenge ใครดักรหัสได้ก็แลกเป็น token ไม่ได้
            string verifier = Base64Url(RandomBytes(48));
            string challenge;
            // This verifier stays local and is not stored in pendingVerifier, so an OAuth attempt
            // does not discard a pending email-link verifier.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

            string redirect = Cfg.CallbackBase + "/auth/callback";
            // The listener is created before the browser opens, and is disposed before Load runs.
            using (var server = new Loopback(Cfg.callbackPort))
            {
                string url = Cfg.Base + "/auth/v1/authorize?provider=" + Uri.EscapeDataString(provider)
                    + "&redirect_to=" + Uri.EscapeDataString(redirect)
                    + "&code_challenge=" + challenge + "&code_challenge_method=s256";
                // Only Facebook gets an explicit scope list, asking for email and public_profile.
                if (provider == "facebook") url += "&scopes=" + Uri.EscapeDataString("email public_profile");
                OpenBrowser(url);

                // OAuth gets a 5-minute window, much shorter than the 30 minutes allowed for email
                // links.
                var p = await server.Wait("/auth/callback", TimeSpan.FromMinutes(5), token, "เข้าสู่ระบบ DalriVan สำเร็จ กลับไปที่ Launcher ได้เลย");
                string code;
                if (p.TryGetValue("error_description", out code) || p.TryGetValue("error", out code))
                    throw new AccountException(code, 400);
                if (!p.TryGetValue("code", out code))
                    throw new AccountException("ไม่ได้รับรหัสยืนยันจากผู้ให้บริการ", 400);

                string body = await Send(HttpMethod.Post, Cfg.Base + "/auth/v1/token?grant_type=pkce",
                    Storage.Json.Serialize(A("auth_code", code, "code_verifier", verifier)), false);
                Accept(body);
            }
            await Load();
        }

        /// <summary>
        /// Only absolute http and https URLs are accepted; anything else, such as file: or a
        /// relative path, throws before a process starts. UseShellExecute hands the URL to the
        /// system's default handler.
        /// </summary>
        public static void OpenBrowser(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
                throw new Exception("URL ไม่ถูกต้อง");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>
        /// Uses the cryptographic RNG because these bytes become PKCE verifiers.
        /// </summary>
        private static byte[] RandomBytes(int n)
        {
            byte[] b = new byte[n];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        /// <summary>
        /// base64url without padding. Example: bytes FB FF encode to "+/8=", which becomes "-_8".
        /// </summary>
        private static string Base64Url(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Returns false when there is no saved session, or it lacks a refresh token. Otherwise it
        /// calls Load, whose first authenticated Send refreshes an expired access token through
        /// EnsureFresh.
        /// </summary>
        public static async Task<bool> Restore()
        {
            Session = SecureFile.Read<Session>(SessionPath);
            if (Session == null || string.IsNullOrEmpty(Session.refreshToken)) return false;
            try
            {
                await Load();
                return true;
            }
            catch (AccountException e)
            {
                // 400, 401 and 403 mean the saved session is no longer usable, so local state is
                // cleared and the user must sign in again. A ban from Load also lands here as 403.
                if (e.Status == 400 || e.Status == 401 || e.Status == 403)
                {
                    SignOutLocal();
                    return false;
                }
                // Any other 4xx is rethrown. Status 0 and 5xx fall through to the cache check, as
                // do HttpRequestException and timeouts.
                if (e.Status != 0 && e.Status < 500) throw;
            }
            catch (System.Net.Http.HttpRequestException) { }
            catch (System.Threading.Tasks.TaskCanceledException) { }

            // ออฟไลน์ใช้ cache ได้ภายในช่วงผ่อนผัน แต่ไม่ใช่บัตรผ่านถาวร
            var cache = SecureFile.Read<Account>(CachePath);
            // The cache must belong to the same userId and have been checked within offlineHours.
            // Example: with offlineHours 72, a cache checked 80 hours ago fails and the connection
            // error below is thrown.
            if (cache != null && cache.id == Session.userId &&
                (DateTime.UtcNow - cache.checkedAt).TotalHours < Cfg.offlineHours)
            {
                Current = cache;
                Offline = true;
                Notify();
                return true;
            }
            throw new AccountException("เชื่อมต่อเซิร์ฟเวอร์ไม่ได้ กรุณาตรวจอินเทอร์เน็ต", 0);
        }

        /// <summary>
        /// Rebuilds the whole Account from the my_account RPC rather than patching Current. Current
        /// is replaced only at the end, so a failure part-way leaves the previous snapshot in
        /// place.
        /// </summary>
        public static async Task<Account> Load()
        {
            var data = await RpcObj("my_account", null);
            var a = new Account
            {
                id = J.S(data, "id"),
                dravoliaId = J.L(data, "dravolia_id"),
                displayName = J.S(data, "display_name"),
                avatarUrl = J.S(data, "avatar_url"),
                provider = J.S(data, "provider"),
                role = J.S(data, "role") ?? "user",
                vipUntil = J.T(data, "vip_until"),
                isVip = J.B(data, "is_vip"),
                banned = J.B(data, "banned"), email = J.S(data, "email"),
                checkedAt = DateTime.UtcNow,
                agentCode = J.S(data, "agent_code"), agentName = J.S(data, "agent_name"),
                agentDravoliaId = J.L(data, "agent_dravolia_id"),
                walletThb = J.M(data, "wallet_thb"), discountUsed = J.B(data, "discount_used"),
                discountPct = (int)J.L(data, "discount_pct"),
                agentUntil = J.T(data, "agent_until"),
            };
            // ใช้เรท USD→THB จากเซิร์ฟเวอร์เมื่อมีค่า

            var rate = J.M(data, "usd_thb_rate");
            // A missing or non-positive rate leaves the Account's own default in place.
            if (rate > 0) a.usdThbRate = rate;
            // A missing or zero discount_pct becomes 10.
            if (a.discountPct <= 0) a.discountPct = 10;
            // A banned account is signed out locally before the throw, so neither the session nor
            // the cache survives.
            if (a.banned) { SignOutLocal(); throw new AccountException("บัญชีนี้ถูกระงับ กรุณาติดต่อแอดมิน", 403); }

            // โหลดเกมและแผนแยกกัน พลาดก็ไม่ทำให้ล็อกอินล้ม
            try
            {
                // Keys are game ids and values are expiry timestamps. AssumeUniversal treats
                // strings without an offset as UTC, and AdjustToUniversal converts strings with an
                // offset to UTC. Null or unparsable values are skipped, and any RPC failure leaves
                // games empty instead of failing sign-in.
                var games = await RpcObj("my_games", null);
                if (games != null) foreach (var kv in games)
                    if (kv.Value != null)
                    {
                        DateTime until;
                        if (DateTime.TryParse(kv.Value.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal |
                            System.Globalization.DateTimeStyles.AssumeUniversal, out until))
                            a.games[kv.Key] = until;
                    }
            }
            catch { }

            // Also updates OnlinePay, GamePlans and PlanNames. Its errors are ignored here.
            try { await Plans(); } catch { }

            Current = a;
            Offline = false;
            // Saved with checkedAt set to now. Restore's offline grace period is measured from
            // this moment.
            SecureFile.Save(CachePath, a);
            Notify();
            return a;
        }

        /// <summary>
        /// The delegate is copied to a local first, so an unsubscribe between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        private static void Notify() { var h = Changed; if (h != null) h(); }

        // ออกจากระบบ → กันหน้าที่เปิดค้างอยู่เห็นข้อมูลบัญชีเก่า
        public static async Task SignOut()
        {
            // Server logout is best effort; local state is cleared even when it fails or no
            // session exists.
            try { if (Session != null) await Send(HttpMethod.Post, Cfg.Base + "/auth/v1/logout", null, true); } catch { }
            SignOutLocal();
        }

        // ล้างเซสชันในเครื่องโดยไม่เรียกเซิร์ฟเวอร์
        private static void SignOutLocal()
        {
            Session = null;
            Current = null;
            SecureFile.Delete(SessionPath);
            SecureFile.Delete(CachePath);
            Notify();
        }

        /// <summary>
        /// Example decisions: if config is disabled, every game is playable. A "free" game needs
        /// only a signed-in user. An admin passes every gated game. Anyone else needs Owns(g.id).
        /// Offline, ownership holds only until checkedAt is offlineHours old. A blank g.access
        /// falls back to Cfg.defaultAccess.
        /// </summary>
        public static bool CanPlay(Game g)
        {
            if (!Cfg.Enabled) return true;
            string access = string.IsNullOrWhiteSpace(g.access) ? Cfg.defaultAccess : g.access;
            if (access == "free") return Current != null;
            if (Current == null) return false;
            if (Current.IsAdmin) return true;
            if (!Current.Owns(g.id)) return false;
            // ออฟไลน์ใช้ของที่เคย verify ผ่านไปแล้ว แต่ไม่เกิน offlineHours
            if (Offline) return (DateTime.UtcNow - Current.checkedAt).TotalHours < Cfg.offlineHours;
            return true;
        }

        // ขอตั๋วเล่นเกมจากเซิร์ฟเวอร์ ครั้งละเกม
        public static async Task<string> PlayTicket(string game)
        {
            var body = await Send(HttpMethod.Post, Cfg.Base + "/functions/v1/play-ticket",
                Storage.Json.Serialize(A("game", game)), true);
            var d = J.Obj(body);
            var ticket = J.S(d, "ticket");
            // A success response without a ticket is turned into a 500-status AccountException, so
            // callers handle one failure type.
            if (string.IsNullOrEmpty(ticket)) throw new AccountException("เซิร์ฟเวอร์ไม่ได้ส่งสิทธิ์เล่นกลับมา", 500);
            return ticket;
        }

        /// <summary>
        /// Resolves access the same way CanPlay does; any value other than "free", including an
        /// unknown one, counts as gated.
        /// </summary>
        public static bool RequiresVip(Game g)
        {
            if (!Cfg.Enabled) return false;
            return (string.IsNullOrWhiteSpace(g.access) ? Cfg.defaultAccess : g.access) != "free";
        }

        // โหลดรูปจาก https แล้วแคชไว้ ขอซ้ำจะได้ task เดิม
        public static Task<byte[]> Image(string url)
        {
            Uri u;
            // Non-https or malformed URLs get an already completed null task, and nothing is
            // cached for them.
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out u) || u.Scheme != "https") return Task.FromResult<byte[]>(null);
            Task<byte[]> task;
            // The lock makes concurrent callers for one URL share a single task. That task stays
            // cached once finished, whether it succeeded or faulted.
            lock (ImageCache)
                if (!ImageCache.TryGetValue(url, out task)) ImageCache[url] = task = DownloadImage(u);
            return task;
        }

        // แคชรูปตาม URL (ล็อกก่อนใช้ทุกครั้ง)
        private static readonly Dictionary<string, Task<byte[]>> ImageCache = new Dictionary<string, Task<byte[]>>();

        /// <summary>
        /// ResponseHeadersRead lets the size check run from the headers before the body is read.
        /// The limit is 3 × 1024 × 1024 = 3,145,728 bytes when the server reports Content-Length.
        /// </summary>
        private static async Task<byte[]> DownloadImage(Uri u)
        {
            using (var res = await Http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                var length = res.Content.Headers.ContentLength;
                if (length != null && length.Value > 3 * 1024 * 1024) throw new Exception("image too large");
                return await res.Content.ReadAsByteArrayAsync();
            }
        }

        /// <summary>
        /// pay_options is read first; any failure or a null result leaves OnlinePay false. The plan
        /// list is fetched with the user token only when signed in, so guests still get it
        /// anonymously.
        /// </summary>
        public static async Task<List<Plan>> Plans()
        {
            Dictionary<string, object> opts = null;
            try { opts = await RpcObj("pay_options", null); } catch { OnlinePay = false; }
            OnlinePay = opts != null && J.B(opts, "online");
            string body = await Send(HttpMethod.Get,
                Rest("plans?select=*&active=eq.true&order=sort"), null, Session != null);
            // The second Select has side effects that run while ToList enumerates. It records
            // every plan name, and maps each active plan that has a game_id into GamePlans. With
            // rows in sort order, a later plan for the same game replaces an earlier one.
            return J.List(body).Select(d => new Plan
            {
                code = J.S(d, "code"),
                name = J.S(d, "name"),
                days = (int)J.L(d, "days"),
                priceUsd = J.M(d, "price_usd"),
                listPriceUsd = J.M(d, "list_price_usd"),
                agentPriceUsd = J.M(d, "agent_price_usd"),
                priceThb = J.M(d, "price_thb"),
                agentPriceThb = J.M(d, "agent_price_thb"),
                active = J.B(d, "active"),
                gameId = J.S(d, "game_id")
            }).Select(p => { PlanNames[p.code] = p.name; if (!string.IsNullOrEmpty(p.gameId) && p.active) GamePlans[p.gameId] = p; return p; }).ToList();
        }

        // ทุกแผนรวมที่ปิดใช้งานแล้วด้วย
        public static async Task<List<Plan>> AllPlans()
        {
            // Includes inactive plans and needs a session. It fills the same two lookups, but
            // GamePlans still takes only active plans.
            string body = await Send(HttpMethod.Get, Rest("plans?select=*&order=sort"), null, true);
            return J.List(body).Select(d => new Plan
            {
                code = J.S(d, "code"), name = J.S(d, "name"),
                days = (int)J.L(d, "days"),
                priceUsd = J.M(d, "price_usd"),
                listPriceUsd = J.M(d, "list_price_usd"),
                agentPriceUsd = J.M(d, "agent_price_usd"),
                priceThb = J.M(d, "price_thb"),
                agentPriceThb = J.M(d, "agent_price_thb"),
                active = J.B(d, "active"), gameId = J.S(d, "game_id")
            }).Select(p => { PlanNames[p.code] = p.name; if (!string.IsNullOrEmpty(p.gameId) && p.active) GamePlans[p.gameId] = p; return p; }).ToList();
        }

        public static Task<Dictionary<string, object>> CreatePromptPay(string plan, long? targetDravoliaId, string kind = "vip", int quantity = 1, string discountCode = null)
        {
            // The order is created server-side with method promptpay. A null target id or discount
            // code is sent as a null parameter.
            return RpcObj("create_order", A("p_plan", plan, "p_method", "promptpay",
                "p_target_dravolia_id", targetDravoliaId, "p_kind", kind, "p_quantity", quantity, "p_discount_code", discountCode));
        }

        public static Task<Dictionary<string, object>> CheckDiscount(string code)
        {
            return RpcObj("check_discount_code", A("p_code", code));
        }

        public static Task<Dictionary<string, object>> RedeemCode(string code)
        {
            return RpcObj("redeem_code", A("p_code", code));
        }

        public static Task<Dictionary<string, object>> WalletBuy(string plan, string kind, long? targetDravoliaId, int quantity)
        {
            return RpcObj("wallet_buy", A("p_plan", plan, "p_kind", kind, "p_target_dravolia_id", targetDravoliaId, "p_quantity", quantity));
        }

        public static Task<Dictionary<string, object>> MyAgent()
        {
            return RpcObj("my_agent", null);
        }

        // โหลดไฟล์สลิปจาก storage ที่ต้องล็อกอิน
        public static async Task<byte[]> AdminSlip(string path)
        {
            // Built by hand instead of through Send because the slip is binary and Send returns
            // the body as a string. EnsureFresh runs first so Session.accessToken is current.
            await EnsureFresh();
            using (var req = new HttpRequestMessage(HttpMethod.Get, Cfg.Base + "/storage/v1/object/authenticated/slips/" + path))
            {
                req.Headers.Add("apikey", Cfg.anonKey);
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Session.accessToken);
                using (var res = await Http.SendAsync(req))
                {
                    if (!res.IsSuccessStatusCode) throw new AccountException("โหลดสลิปไม่สำเร็จ", (int)res.StatusCode);
                    return await res.Content.ReadAsByteArrayAsync();
                }
            }
        }

        public static Task RequestWithdrawal(decimal amount, string method, string account)
        {
            // Amount limits and the single-pending rule are enforced by the server. They surface
            // here through Messages as localized errors.
            return Rpc("request_withdrawal", A("p_amount", amount, "p_method", method, "p_account", account));
        }

        public static string AgentLink(string code)
        {
            // A null code gives an empty ref value instead of throwing.
            return Cfg.Base + "/functions/v1/dl?ref=" + Uri.EscapeDataString(code ?? "");
        }

        public static async Task AttachSlip(string orderId, byte[] image, string contentType)
        {
            // Only image/png gets ".png"; every other type, including unknown ones, gets ".jpg",
            // while the original contentType is still sent.
            string ext = contentType == "image/png" ? ".png" : ".jpg";
            // The tick suffix makes each upload a new object under the user's folder, so
            // re-attaching a slip to one order does not overwrite the earlier file.
            string path = Session.userId + "/" + orderId + "-" + DateTime.UtcNow.Ticks + ext;
            await Send(HttpMethod.Post, Cfg.Base + "/storage/v1/object/slips/" + path, null, true,
                image, contentType);
            // แจ้งฐานข้อมูลหลังอัปโหลดสำเร็จเท่านั้น ไม่งั้น order.slip_path จะชี้ไฟล์หาย
            await Rpc("attach_slip", A("p_order", orderId, "p_path", path));
        }

        public static Task CancelOrder(string orderId)
        {
            return Rpc("cancel_order", A("p_order", orderId));
        }

        public static async Task<List<Dictionary<string, object>>> MyOrders()
        {
            return await RpcList("my_orders", null);
        }

        public static Task UpdateProfile(string name, string avatarUrl)
        {
            return Rpc("update_my_profile", A("p_display_name", name, "p_avatar_url", avatarUrl));
        }

        public static async Task<string> UploadAvatar(byte[] png)
        {
            // Ticks give each avatar a new path; x-upsert lets an upload with an existing path
            // replace it.
            string path = Session.userId + "/avatar-" + DateTime.UtcNow.Ticks + ".png";
            await Send(HttpMethod.Post, Cfg.Base + "/storage/v1/object/avatars/" + path, null, true,
                png, "image/png", upsert: true);
            // Only the public URL is returned. Saving it to the profile is a separate call to
            // UpdateProfile.
            return Cfg.Base + "/storage/v1/object/public/avatars/" + path;
        }

        public static Task<Dictionary<string, object>> LookupPlayer(long dravoliaId)
        {
            return RpcObj("lookup_player", A("p_dravolia_id", dravoliaId));
        }

        public static async Task<string> PayWithPayPal(string plan, string method, long? targetDravoliaId, IProgress<string> progress, CancellationToken token, string kind = "vip", int quantity = 1, string discountCode = null)
        {
            // The listener is opened before the order is created and the browser is sent to
            // PayPal.
            using (var server = new Loopback(Cfg.callbackPort))
            {
                string returnUrl = Cfg.CallbackBase + "/paypal/return";
                string cancelUrl = Cfg.CallbackBase + "/paypal/cancel";

                progress.Report("กำลังสร้างรายการชำระเงิน…");
                string body = await Send(HttpMethod.Post, Cfg.Base + "/functions/v1/paypal-create",
                    Storage.Json.Serialize(A("plan", plan, "method", method, "target_dravolia_id", targetDravoliaId,
                        "kind", kind, "quantity", quantity, "discount_code", discountCode,
                        "return_url", returnUrl, "cancel_url", cancelUrl)), true);
                var created = J.Obj(body);
                string orderId = J.S(created, "order_id");
                string approve = J.S(created, "approve_url");
                // A missing approve link is reported as 502 before any browser opens.
                if (string.IsNullOrEmpty(approve)) throw new AccountException("PayPal ไม่ได้ส่งลิงก์ชำระเงินกลับมา", 502);

                OpenBrowser(approve);
                progress.Report("ชำระเงินให้เสร็จในเบราว์เซอร์ แล้วระบบจะยืนยันให้อัตโนมัติ…");

                string hit = await server.WaitAny(new[] { "/paypal/return", "/paypal/cancel" },
                    TimeSpan.FromMinutes(20), token, "ได้รับข้อมูลแล้ว กลับไปที่ DalriVan Launcher ได้เลย");
                // On the cancel path, cancelling the order is best effort, and "cancelled" is
                // returned even if that call fails.
                if (hit == "/paypal/cancel")
                {
                    try { await CancelOrder(orderId); } catch { }
                    return "cancelled";
                }

                progress.Report("กำลังยืนยันการชำระเงินกับ PayPal…");
                // Up to six capture attempts, each followed by a 3-second delay: about 18 seconds
                // of waiting plus request time. If none reports paid or failed, "waiting" is
                // returned. Cancelling the token during a delay throws TaskCanceledException.
                for (int i = 0; i < 6; i++)
                {
                    string capBody = await Send(HttpMethod.Post, Cfg.Base + "/functions/v1/paypal-capture",
                        Storage.Json.Serialize(A("order_id", orderId)), true);
                    var r = J.Obj(capBody);
                    string status = J.S(r, "status");
                    if (status == "paid")
                    {
                        // The account is reloaded after a paid capture so that Current.games and
                        // VIP state reflect the purchase.
                        await Load();
                        return "paid";
                    }
                    if (status == "failed") return "failed";
                    await Task.Delay(3000, token);
                }
                return "waiting";
            }
        }

        public static Task<Dictionary<string, object>> AdminStats()
        {
            return RpcObj("admin_stats", null);
        }

        public static async Task<List<Dictionary<string, object>>> AdminUsers(string search)
        {
            // Always the first page of up to 100 users; a null search is sent as an empty string.
            return await RpcList("admin_list_users", A("p_search", search ?? "", "p_limit", 100, "p_offset", 0));
        }

        public static async Task<List<Dictionary<string, object>>> AdminOrders(string status)
        {
            return await RpcList("admin_list_orders", A("p_status", status ?? "", "p_limit", 100, "p_offset", 0));
        }

        public static Task AdminApprove(string orderId)
        {
            return Rpc("admin_approve_order", A("p_order", orderId));
        }

        public static Task AdminReject(string orderId, string reason)
        {
            return Rpc("admin_reject_order", A("p_order", orderId, "p_reason", reason ?? ""));
        }

        public static Task AdminSetRole(string userId, string role)
        {
            return Rpc("admin_set_role", A("p_user", userId, "p_role", role));
        }

        public static Task AdminGrantVip(string userId, int days)
        {
            return Rpc("admin_grant_vip", A("p_user", userId, "p_days", days));
        }

        public static Task AdminSetBanned(string userId, bool banned)
        {
            return Rpc("admin_set_banned", A("p_user", userId, "p_banned", banned));
        }

        public static Task AdminUpdatePlan(Plan p)
        {
            // A list price of zero or below and days of zero or below are sent as null rather than
            // as the number.
            return Rpc("admin_update_plan", A("p_code", p.code,
                "p_price_usd", p.priceUsd, "p_list_price_usd", p.listPriceUsd > 0 ? (object)p.listPriceUsd : null,
                "p_agent_price_usd", p.agentPriceUsd,
                "p_price_thb", p.priceThb, "p_agent_price_thb", p.agentPriceThb,
                "p_active", p.active, "p_days", p.days > 0 ? (object)p.days : null,
                "p_name", p.name));
        }

        public static Task AdminGrantGame(string userId, string game, int days)
        {
            return Rpc("admin_grant_game", A("p_user", userId, "p_game", game, "p_days", days));
        }

        public static async Task<Dictionary<string, object>> AdminUsersGames(List<string> userIds)
        {
            // An empty id list returns an empty dictionary without a request, and a null RPC
            // result is also turned into an empty dictionary.
            if (userIds.Count == 0) return new Dictionary<string, object>();
            return await RpcObj("admin_users_games", A("p_users", userIds.ToArray())) ?? new Dictionary<string, object>();
        }

        public static Task<Dictionary<string, object>> AdminUserGames(string userId)
        {
            return RpcObj("admin_user_games", A("p_user", userId));
        }

        public static Task<Dictionary<string, object>> AdminSettings()
        {
            return RpcObj("admin_get_settings", null);
        }

        public static Task AdminSetSetting(string key, string value)
        {
            return Rpc("admin_set_setting", A("p_key", key, "p_value", value ?? ""));
        }

        public static async Task<List<Dictionary<string, object>>> AdminAudit()
        {
            // Fixed at the latest 150 audit rows, with no paging parameters.
            return await RpcList("admin_audit", A("p_limit", 150));
        }

        public static async Task<List<Dictionary<string, object>>> AdminWithdrawals(string status)
        {
            return await RpcList("admin_list_withdrawals", A("p_status", status ?? ""));
        }

        public static Task AdminProcessWithdrawal(string id, bool paid, string note)
        {
            return Rpc("admin_process_withdrawal", A("p_id", id, "p_paid", paid, "p_note", note ?? ""));
        }

        public static Task AdminAdjustWallet(string userId, decimal amount, string note)
        {
            return Rpc("admin_adjust_wallet", A("p_user", userId, "p_amount", amount, "p_note", note ?? ""));
        }

        public static Task AdminSetReferrer(string userId, long? agentDravoliaId)
        {
            // A null agent id is sent as a null parameter.
            return Rpc("admin_set_referrer", A("p_user", userId, "p_agent_dravolia_id", agentDravoliaId));
        }
    }
}
