// Stand-in for the central service (stubs/central). The real service can't be had on these
// machines, so this small program answers the endpoints that ClientApi, the launcher and the games
// call, from state seeded by central-data.json beside it. It listens on http://127.0.0.1:36540
// (the central origin) and http://127.0.0.1:36546 (the gift-test origin); both share one state.
//
//   mono out/central/CentralService.exe [data file]
//
// Billing is a stand-in too: every order stays PENDING with its checkout. Only a test's own call
// to Central.MarkPaid credits one; no endpoint does.
//
// Live frames: the "payload" of a {kind:"frame"} input record is base64 of UTF-8 JSON, either one
// message or an array of them:
//   {"type":"comment","nickname":"Ann","uid":"1001","text":"hello"}
//   {"type":"gift","nickname":"Ann","uid":"1001","giftId":"rose","count":2}
// Each comment or gift counts RECEIVED in the receipt's results; any other type is UNKNOWN_TYPE. Frames
// that come while the capture is not ACTIVE, or from outside its room ("outside:"), are IGNORED.
// Comments are kept for client/comments and their senders are the gift-test viewers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElviDex.StandIn
{
    /// <summary>A failure answered as {"error":{"code","message"}} with an HTTP status.</summary>
    public sealed class Refusal : Exception
    {
        public readonly int Status; public readonly string Code;
        public Refusal(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    sealed class Identity { public string uid, tiktokId, nickname, bindingId, verifiedAt; public int bindingRevision; }
    sealed class Card
    {
        public string id, card_number, password, display_name, charge_mode, agent_id; public long diamond_balance;
        public int wallet_revision = 1, revision = 1, charge_plan_revision = 1, identityRevision = 1; public bool disabled, test;
        public Identity identity;
    }
    sealed class Game { public string id, name, summary, billing_kind, adapter, updated_at, version, executable, package; public bool visible = true; public int revision = 1, protocolGame = 1; public string sha256; public long size; }
    sealed class Session { public string id, game_id, live_session_id, state = "ACTIVE", code, exitProof, launchId, card; public bool test; }
    sealed class Capture { public string id, card, state = "WAITING_PAGE", reason = "", room_id; public long last_seq; public int control_revision; public readonly HashSet<long> seqs = new HashSet<long>(); }
    sealed class Message { public string eventId, room, card, type, nickname, uid, text, giftId, received_at; public long count; }
    sealed class Order { public string id, operationId, card, amount, channel, status = "PENDING", purpose, game_id, offerId, created; public long diamonds, revision = 1; public bool isTest; }
    sealed class GiftReceipt { public string operationId, giftId, giftName, viewerName, sourceEventId, status; public long quantity, totalDiamonds, chargedDiamonds; }
    sealed class SwitchResult { public string card; public Dictionary<string, object> reply; }

    public sealed class Central : IDisposable
    {
        public const string CentralPrefix = "http://127.0.0.1:36540/", GiftTestPrefix = "http://127.0.0.1:36546/", GiftTestOrigin = "http://127.0.0.1:36546";
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly object gate = new object();
        readonly string folder;
        readonly Dictionary<string, object> config, release;
        readonly List<Dictionary<string, object>> liveUsers, announcements, notices, releaseNotes, materials, gifts, offers, channels;
        readonly List<Dictionary<string, object>> appeals = new List<Dictionary<string, object>>();
        readonly Dictionary<string, Card> cards = new Dictionary<string, Card>();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly List<Game> games = new List<Game>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, string> probes = new Dictionary<string, string>();
        readonly HashSet<string> probesDone = new HashSet<string>();
        readonly Dictionary<string, Capture> captures = new Dictionary<string, Capture>();
        readonly List<Message> messages = new List<Message>();
        readonly Dictionary<string, HashSet<string>> readMarks = new Dictionary<string, HashSet<string>>();
        readonly List<Order> orders = new List<Order>();
        readonly Dictionary<string, GiftReceipt> giftReceipts = new Dictionary<string, GiftReceipt>();
        readonly Dictionary<string, SwitchResult> switches = new Dictionary<string, SwitchResult>();
        readonly Dictionary<string, byte[]> assets = new Dictionary<string, byte[]>();
        readonly Dictionary<string, string> files = new Dictionary<string, string>();
        readonly List<HttpListener> listeners = new List<HttpListener>();
        string releaseHash;
        /// <summary>The origin the current request came in on: game packages are served on the origin that asks.</summary>
        [ThreadStatic] static string requestOrigin;

        /// <summary>Seeds the state from the data file; package and release zips are named relative to it.</summary>
        public Central(string dataFile)
        {
            folder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            var data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile));
            config = (Dictionary<string, object>)data["config"];
            liveUsers = List(data, "liveUsers"); announcements = List(data, "announcements"); materials = List(data, "materials");
            notices = List(data, "notices"); releaseNotes = List(data, "releaseNotes");
            gifts = List(data, "gifts"); offers = List(data, "offers"); channels = List(data, "channels");
            foreach (var c in List(data, "cards"))
            {
                var card = json.ConvertToType<Card>(c);
                // The account id stays the same across restarts, as a real account's does.
                card.id = new Guid(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(card.card_number)).Take(16).ToArray()).ToString(); cards[card.card_number] = card;
                if (c.ContainsKey("tiktokId")) card.identity = Bind(Str(c, "tiktokId"), 1);
            }
            foreach (var g in List(data, "games"))
            {
                var game = json.ConvertToType<Game>(g);
                if (game.package != null)
                {
                    string path = Path.Combine(folder, game.package);
                    game.sha256 = Hash(File.ReadAllBytes(path)); game.size = new FileInfo(path).Length; files[game.sha256] = path;
                }
                games.Add(game);
            }
            foreach (var m in materials)
            {
                // Each image is drawn from its caption here; its hash names it in the document.
                var document = (Dictionary<string, object>)m["document"];
                foreach (var key in new[] { "icon", "cover" }) if (document.ContainsKey(key)) document[key + "Hash"] = Asset(Str(document, key), 320, 180);
                foreach (Dictionary<string, object> section in (System.Collections.ArrayList)document["sections"])
                    if (section.ContainsKey("image")) section["imageHash"] = Asset(Str(section, "image"), 480, 270);
            }
            release = data.ContainsKey("release") ? (Dictionary<string, object>)data["release"] : null;
            if (release != null)
            {
                string zip = Path.Combine(folder, Str(release, "zip"));
                releaseHash = Hash(File.ReadAllBytes(zip)); files[releaseHash] = zip; release["size"] = new FileInfo(zip).Length;
            }
        }

        static List<Dictionary<string, object>> List(Dictionary<string, object> data, string key)
        {
            return data.ContainsKey(key) ? ((System.Collections.ArrayList)data[key]).Cast<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
        }
        static string Str(Dictionary<string, object> body, string key) { object value; return body != null && body.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null; }
        static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"); }
        static string Secret(int bytes)
        {
            var value = new byte[bytes]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(value);
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>A plain picture with a caption, for gift icons, guide images and the checkout's code.</summary>
        static byte[] Picture(string caption, int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, height / 8)))
            using (var output = new MemoryStream())
            {
                graphics.Clear(Color.FromArgb(32, 64, 120));
                graphics.DrawString(caption, font, Brushes.White, new RectangleF(4, 4, width - 8, height - 8));
                bitmap.Save(output, ImageFormat.Png);
                return output.ToArray();
            }
        }
        string Asset(string caption, int width, int height) { var bytes = Picture(caption, width, height); var hash = Hash(bytes); assets[hash] = bytes; return hash; }

        Identity Bind(string tiktokId, int revision)
        {
            var user = liveUsers.FirstOrDefault(u => string.Equals(Str(u, "tiktokId"), tiktokId, StringComparison.OrdinalIgnoreCase));
            if (user == null) throw new Refusal(404, "TIKTOK_ID_NOT_FOUND", "找不到这个 TikTok ID，请核对后重试。");
            return new Identity { uid = Str(user, "uid"), tiktokId = Str(user, "tiktokId"), nickname = Str(user, "nickname"), bindingId = Guid.NewGuid().ToString(), verifiedAt = Now(), bindingRevision = revision };
        }

        public void Start(string centralPrefix = CentralPrefix, string giftTestPrefix = GiftTestPrefix)
        {
            foreach (var prefix in new[] { centralPrefix, giftTestPrefix })
            {
                var listener = new HttpListener(); listener.Prefixes.Add(prefix); listener.Start(); listeners.Add(listener);
                new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            }
        }
        public void Dispose() { foreach (var listener in listeners) try { listener.Close(); } catch { } }

        void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            int status = 200; byte[] body; string type = "application/json; charset=utf-8";
            try
            {
                string path = context.Request.Url.AbsolutePath;
                requestOrigin = "http://" + context.Request.Url.Authority + "/";
                string file = FileFor(path);
                if (file != null) { body = File.ReadAllBytes(file); type = "application/zip"; }
                else if (path.StartsWith("/api/v1/game-assets/") || path.StartsWith("/api/v1/client/gift-tests/icons/")) { body = Image(path); type = "image/png"; }
                else
                {
                    Dictionary<string, object> request = null;
                    if (context.Request.HttpMethod == "POST")
                        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                            request = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
                    string auth = context.Request.Headers["Authorization"];
                    string token = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
                    object reply;
                    lock (gate) reply = Route(path.StartsWith("/api/v1/") ? path.Substring(8) : path, context.Request.QueryString, request, token);
                    body = Encoding.UTF8.GetBytes(json.Serialize(reply));
                }
            }
            catch (Refusal refusal) { status = refusal.Status; body = Error(refusal.Code, refusal.Message); }
            catch (Exception error) { status = 400; body = Error("BAD_REQUEST", error.Message); }
            try
            {
                context.Response.StatusCode = status; context.Response.ContentType = type;
                context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch { }
        }
        byte[] Error(string code, string message) { return Encoding.UTF8.GetBytes(json.Serialize(new { error = new { code, message } })); }

        string FileFor(string path)
        {
            foreach (var prefix in new[] { "/api/v1/game-packages/", "/api/v1/desktop/release/" })
                if (path.StartsWith(prefix) && path.EndsWith(".zip"))
                {
                    string file; lock (gate) if (files.TryGetValue(path.Substring(prefix.Length, path.Length - prefix.Length - 4), out file)) return file;
                    throw new Refusal(404, "NOT_FOUND", "没有这个文件。");
                }
            return null;
        }

        byte[] Image(string path)
        {
            lock (gate)
            {
                byte[] bytes;
                if (path.StartsWith("/api/v1/game-assets/") && assets.TryGetValue(path.Substring(20), out bytes)) return bytes;
                var gift = gifts.FirstOrDefault(g => path == "/api/v1/client/gift-tests/icons/" + Str(g, "giftId") + ".png");
                if (gift != null) return Picture(Str(gift, "name"), 96, 96);
            }
            throw new Refusal(404, "NOT_FOUND", "没有这张图片。");
        }

        Card Account(string token)
        {
            string number;
            if (token == null || !tokens.TryGetValue(token, out number)) throw new Refusal(401, "SESSION_INVALID", "登录已失效，请重新登录。");
            var card = cards[number];
            if (card.disabled) throw new Refusal(403, "CARD_DISABLED", "此卡已停用。");
            return card;
        }

        object Route(string path, System.Collections.Specialized.NameValueCollection query, Dictionary<string, object> body, string token)
        {
            string[] part = path.Split('/');
            bool post = body != null;
            switch (path)
            {
                case "health": return new { status = "ok", serverTime = Now() };
                case "config": return new { revision = Convert.ToInt64(config["revision"]), value = config["value"] };
                case "catalog": return games.Where(g => g.visible).Select(GameRecord).ToList();
                case "desktop/release":
                    return release == null ? (object)new { hash = "bundled", version = Str(config, "bundledVersion"), size = 0, revision = 0 }
                        : new { hash = releaseHash, version = Str(release, "version"), size = Convert.ToInt64(release["size"]), revision = Convert.ToInt32(release["revision"]) };
                case "game-materials": return materials.Select(m => Material(m, false)).ToList();
                case "cards/login": return Login(body);
                case "probes/complete":
                    {
                        string probe = Str(body, "probe_token"), id;
                        if (probe == null || !probes.TryGetValue(probe, out id)) throw new Refusal(404, "PROBE_NOT_FOUND", "接入测试凭证无效或已过期。");
                        return new { id, state = "COMPLETED", duplicate = !probesDone.Add(id) };
                    }
                case "client/heartbeat": if (token != null) Account(token); return new { serverTime = Now() };
                case "notices/active": return new { notices, release_notes = releaseNotes };
                case "comments/active":
                    {
                        string author; tokens.TryGetValue(token ?? "", out author);
                        return new { comments = appeals.Select(a => new { status = a["status"], relation = (string)a["card"] == author ? "本人" : "公开", title = a["title"], content = a["content"] }).Reverse().ToList() };
                    }
            }
            if (part[0] == "game-materials" && part.Length == 2)
            {
                var m = materials.FirstOrDefault(x => Str(x, "gameId") == Uri.UnescapeDataString(part[1]));
                if (m == null) throw new Refusal(404, "MATERIAL_NOT_FOUND", "没有这个游戏的开播文档。");
                return Material(m, true);
            }
            if (part.Length == 4 && part[1] == "game-sessions" && part[3] == "close" && token == null && Str(body, "proof") != null) return ReportExit(part[2], body);
            var card = Account(token);
            switch (path)
            {
                case "cards/me": return CardSession(card, token, null);
                case "comments":
                    if (string.IsNullOrWhiteSpace(Str(body, "title")) || string.IsNullOrWhiteSpace(Str(body, "content"))) throw new Refusal(400, "COMMENT_INPUT", "请填写标题和内容。");
                    appeals.Add(new Dictionary<string, object> { { "card", card.card_number }, { "status", "待审核" }, { "title", Str(body, "title") }, { "content", Str(body, "content") } });
                    return new { };
                case "cards/logout": tokens.Remove(token); return new { };
                case "cards/switch-identity": return SwitchIdentity(card, token, body);
                case "client/game-sessions":
                    if (!post) return sessions.Values.Where(s => s.card == card.card_number).Select(GameSession).ToList();
                    return OpenSession(card, Str(body, "client_session_id"), Str(body, "game_id"), Str(body, "live_session_id"), false);
                case "client/probes":
                    {
                        string id = Guid.NewGuid().ToString(), probe = Secret(32);
                        probes[probe] = id;
                        return new { id, token = probe, expiresAt = DateTime.UtcNow.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:ssZ") };
                    }
                case "client/live/start":
                    {
                        string nonce = Str(body, "clientNonce"); Guid parsed;
                        if (!Guid.TryParse(nonce, out parsed)) throw new Refusal(400, "LIVE_INPUT", "直播编号无效。");
                        Capture capture;
                        if (!captures.TryGetValue(nonce, out capture)) captures[nonce] = capture = new Capture { id = nonce, card = card.card_number };
                        return Info(capture);
                    }
                case "client/comments":
                    {
                        var last = captures.Values.Where(c => c.card == card.card_number && c.room_id != null).LastOrDefault();
                        var room = last == null ? null : last.room_id;
                        return new { roomId = room, items = messages.Where(m => m.type == "comment" && m.room == room && m.card == card.card_number).Reverse().Take(50).Select(m => new { m.nickname, text_content = m.text, m.received_at }).ToList() };
                    }
                case "client/announcements":
                    {
                        HashSet<string> read; readMarks.TryGetValue(card.card_number, out read);
                        return announcements.Select(a => new { id = Str(a, "id"), title = Str(a, "title"), body = Str(a, "body"), published_at = Str(a, "published_at"), readAt = read != null && read.Contains(Str(a, "id")) ? Now() : null }).ToList();
                    }
                case "client/subscriptions/offers": return offers.Select(Offer).ToList();
                case "payments/channels": return new { configRevision = Convert.ToInt64(config["revision"]), channels = channels.Select(c => new { id = Str(c, "id"), enabled = Convert.ToBoolean(c["enabled"]) }).ToList() };
                case "client/recharge-orders":
                    if (post) return CreateOrder(card, body);
                    {
                        string game = query["game"]; int page = Math.Max(1, Convert.ToInt32(query["page"] ?? "1"));
                        var mine = orders.Where(o => o.card == card.card_number && (string.IsNullOrEmpty(game) || o.game_id == game)).Reverse().ToList();
                        return new { items = mine.Skip((page - 1) * 25).Take(25).Select(OrderReply).ToList(), total = mine.Count };
                    }
                case "client/gift-tests/scenes":
                    {
                        if (!card.test) throw new Refusal(403, "TEST_CARD_REQUIRED", "礼物测试需要测试卡。");
                        string id = Str(body, "operation"); Session scene;
                        if (sessions.TryGetValue(id, out scene) && scene.state == "CLOSED") throw new Refusal(409, "TEST_SCENE_CLOSED", "这个测试场已关闭，请重新打开。");
                        return OpenSession(card, id, Str(body, "gameId"), null, true);
                    }
            }
            if (part.Length >= 3 && part[0] == "client" && part[1] == "announcements" && post)
            {
                HashSet<string> read; if (!readMarks.TryGetValue(card.card_number, out read)) readMarks[card.card_number] = read = new HashSet<string>();
                read.Add(part[2]); return new { };
            }
            if (part.Length >= 3 && part[0] == "client" && part[1] == "game-sessions") return SessionCall(card, part, body);
            if (part.Length == 4 && part[0] == "client" && part[1] == "live") return LiveCall(card, part[2], part[3], body);
            if (part.Length >= 3 && part[0] == "client" && part[1] == "recharge-orders")
            {
                var order = orders.FirstOrDefault(o => o.card == card.card_number && (o.id == part[2] || o.operationId == part[2]));
                if (order == null) throw new Refusal(404, "ORDER_NOT_FOUND", "订单尚未创建。");
                return OrderReply(order);
            }
            if (part.Length >= 5 && part[0] == "client" && part[1] == "gift-tests" && part[2] == "scenes") return GiftTestCall(card, part, body);
            throw new Refusal(404, "NOT_FOUND", "没有这个接口：" + path);
        }

        // ---- cards and identity ----
        object Login(Dictionary<string, object> body)
        {
            Card card;
            if (!cards.TryGetValue(Str(body, "card_number") ?? "", out card) || card.password != Str(body, "password"))
                throw new Refusal(401, "CARD_LOGIN_FAILED", "卡号或密码不正确。");
            if (card.disabled) throw new Refusal(403, "CARD_DISABLED", "此卡已停用。");
            string tiktokId = (Str(body, "tiktok_id") ?? "").Trim().TrimStart('@');
            if (card.identity == null) card.identity = Bind(tiktokId, 1);
            else if (!string.Equals(card.identity.tiktokId, tiktokId, StringComparison.OrdinalIgnoreCase))
                throw new Refusal(409, "IDENTITY_MISMATCH", "此卡绑定的是 @" + card.identity.tiktokId + "，登录后可切换账号。");
            string token = Secret(32); tokens[token] = card.card_number;
            return CardSession(card, token, null);
        }

        Dictionary<string, object> CardSession(Card card, string token, string outcome)
        {
            var session = new Dictionary<string, object> {
                { "account", new { card.id, card.card_number, card.display_name, diamond_balance = card.diamond_balance.ToString(), wallet_revision = card.wallet_revision.ToString(), card.agent_id, card.charge_mode, card.disabled, wallet_test = card.test, card.revision, card.charge_plan_revision } },
                { "identity", card.identity }, { "token", token }, { "serverTime", Now() }, { "identityRevision", card.identityRevision.ToString() },
                { "outcome", outcome }, { "giftTest", card.test }, { "credentialVersion", 1 } };
            if (card.test) session["giftTestOrigin"] = GiftTestOrigin;
            return session;
        }

        object SwitchIdentity(Card card, string token, Dictionary<string, object> body)
        {
            if (Str(body, "operation") == "inspect") return CardSession(card, token, null);
            string action = Str(body, "action"), operation = Str(body, "operationId");
            SwitchResult done;
            if (operation != null && switches.TryGetValue(operation, out done))
            {
                if (done.card != card.card_number) throw new Refusal(404, "SWITCH_NOT_FOUND", "没有这个切换操作。");
                return done.reply;
            }
            if (action != "switch") throw new Refusal(404, "SWITCH_NOT_FOUND", "没有这个切换操作。");
            if (card.identity == null || Str(body, "expectedBindingId") != card.identity.bindingId || Str(body, "expectedIdentityRevision") != card.identityRevision.ToString())
                throw new Refusal(409, "IDENTITY_REVISION_CHANGED", "主播资料已变化，请刷新后重试。");
            string tiktokId = Str(body, "tiktokId");
            if (string.Equals(tiktokId, card.identity.tiktokId, StringComparison.OrdinalIgnoreCase)) throw new Refusal(409, "IDENTITY_UNCHANGED", "已经是这个 TikTok ID。");
            card.identity = Bind(tiktokId, card.identity.bindingRevision + 1);
            card.identityRevision++;
            foreach (var capture in captures.Values.Where(c => c.card == card.card_number && c.state != "STOPPED")) { capture.state = "STOPPED"; capture.reason = "IDENTITY_SWITCHED"; }
            var reply = CardSession(card, token, "switched");
            switches[operation] = new SwitchResult { card = card.card_number, reply = reply };
            return reply;
        }

        // ---- games ----
        object GameRecord(Game g) { return new { g.id, g.name, g.summary, g.billing_kind, g.adapter, g.updated_at, g.visible, g.revision }; }
        object Manifest(Game g) { return g.package == null ? null : new { g.version, url = (requestOrigin ?? CentralPrefix) + "api/v1/game-packages/" + g.sha256 + ".zip", g.sha256, g.executable, g.size }; }
        object GameSession(Session s)
        {
            var game = games.First(g => g.id == s.game_id);
            return new { s.id, s.game_id, s.live_session_id, s.state, s.code, s.exitProof, expired = false, superseded = false, game.protocolGame, manifest = Manifest(game) };
        }

        object OpenSession(Card card, string id, string gameId, string liveId, bool test)
        {
            Guid parsed;
            if (!Guid.TryParse(id, out parsed)) throw new Refusal(400, "GAME_SESSION_INPUT", "场次编号无效。");
            if (!games.Any(g => g.id == gameId && g.visible)) throw new Refusal(404, "GAME_NOT_FOUND", "没有这个游戏。");
            Session session;
            if (sessions.TryGetValue(id, out session))
            {
                if (session.card != card.card_number || session.game_id != gameId) throw new Refusal(409, "GAME_SESSION_CONFLICT", "场次编号已被使用。");
                return GameSession(session);
            }
            if (sessions.Values.Any(s => s.card == card.card_number && s.state == "ACTIVE" && s.test == test))
                throw new Refusal(409, "GAME_SESSION_ACTIVE", "还有未关闭的游戏场次，请先关闭。");
            sessions[id] = session = new Session { id = id, card = card.card_number, game_id = gameId, live_session_id = liveId, code = Secret(32), test = test };
            return GameSession(session);
        }

        object SessionCall(Card card, string[] part, Dictionary<string, object> body)
        {
            Session s;
            if (!sessions.TryGetValue(part[2], out s) || s.card != card.card_number) throw new Refusal(404, "GAME_SESSION_NOT_FOUND", "没有这个游戏场次。");
            if (part.Length == 3) return GameSession(s);
            if (s.state == "CLOSED") throw new Refusal(409, "GAME_SESSION_CLOSED", "这个游戏场次已关闭。");
            if (part[3] == "resume")
            {
                s.live_session_id = Str(body, "live_session_id") ?? Str(body, "roomId") ?? Str(body, "liveSessionId") ?? s.live_session_id;
                string launch = Str(body, "launchRequestId") ?? Str(body, "clientSessionId");
                if (launch != null) { s.launchId = launch; s.exitProof = Secret(24); }
                return GameSession(s);
            }
            if (part[3] == "close") { s.state = "CLOSED"; return GameSession(s); }
            throw new Refusal(404, "NOT_FOUND", "没有这个接口。");
        }

        /// <summary>The game's own exit report: no session token, the launch id and the proof the resume gave.</summary>
        object ReportExit(string id, Dictionary<string, object> body)
        {
            Session s;
            if (!sessions.TryGetValue(id, out s) || s.exitProof == null || s.exitProof != Str(body, "proof")) throw new Refusal(403, "EXIT_PROOF_INVALID", "退出凭证无效。");
            bool superseded = s.launchId != Str(body, "launch_id");
            if (!superseded) s.state = "CLOSED";
            return new { s.id, s.state, superseded };
        }

        // ---- live capture ----
        object Info(Capture c) { return new { c.id, c.state, c.reason, c.room_id, c.last_seq, c.control_revision, simulated = true }; }

        object LiveCall(Card card, string id, string action, Dictionary<string, object> body)
        {
            Capture c;
            if (!captures.TryGetValue(id, out c) || c.card != card.card_number) throw new Refusal(404, "LIVE_NOT_FOUND", "没有这个直播连接。");
            if (action == "runtime") return new { };
            if (action == "control")
            {
                int revision = Convert.ToInt32(body.ContainsKey("revision") ? body["revision"] : 0);
                if (revision < c.control_revision) throw new Refusal(409, "LIVE_INPUT_CONFLICT", "直播连接已被更新的操作接管。");
                c.control_revision = revision;
                string requested = Str(body, "requestedState");
                if (requested == "STOPPED") { c.state = "STOPPED"; c.reason = Str(body, "stopReason") ?? ""; }
                else if (c.state == "STOPPED") { }
                else if (requested == "RETURNING_ROOM") { c.state = "RETURNING_ROOM"; c.reason = Str(body, "stopReason") ?? ""; }
                else if (Str(body, "pageState") == "ACTIVE" && card.identity != null && Str(body, "ownerUid") == card.identity.uid && !string.IsNullOrEmpty(Str(body, "roomId")))
                { c.state = "ACTIVE"; c.reason = ""; c.room_id = Str(body, "roomId"); }
                else { c.state = "WAITING_PAGE"; c.reason = Str(body, "pageReason") ?? ""; }
                return Info(c);
            }
            if (action != "inputs") throw new Refusal(404, "NOT_FOUND", "没有这个接口。");
            if (c.state == "STOPPED") throw new Refusal(409, "LIVE_STOPPED", "直播连接已停止。");
            long seq = Convert.ToInt64(body["seq"]);
            if (!c.seqs.Add(seq)) return new { seq, stored = true, duplicate = true, status = "RECORDED" };
            c.last_seq = Math.Max(c.last_seq, seq);
            if (Str(body, "kind") != "frame") return new { seq, stored = true, duplicate = false, status = "RECORDED" };
            // A frame from outside the verified room, or before the room is ACTIVE, is kept but not decoded.
            if (c.state != "ACTIVE" || (Str(body, "socketId") ?? "").StartsWith("outside:")) return new { seq, stored = true, duplicate = false, status = "IGNORED" };
            var decoded = json.DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(Str(body, "payload"))));
            var list = decoded is object[] ? ((object[])decoded).Cast<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>> { (Dictionary<string, object>)decoded };
            var results = new List<object>();
            for (int i = 0; i < list.Count; i++)
            {
                string type = Str(list[i], "type");
                if (type != "comment" && type != "gift") { results.Add(new { status = "UNKNOWN_TYPE", eventId = (string)null, index = i }); continue; }
                var m = new Message { eventId = Guid.NewGuid().ToString(), room = c.room_id, card = card.card_number, type = type, nickname = Str(list[i], "nickname"), uid = Str(list[i], "uid"), text = Str(list[i], "text"), giftId = Str(list[i], "giftId"), count = Convert.ToInt64(list[i].ContainsKey("count") ? list[i]["count"] : 1), received_at = Now() };
                messages.Add(m);
                results.Add(new { status = "RECEIVED", m.eventId, index = i });
            }
            return new { seq, stored = true, duplicate = false, status = "PARSED", results };
        }

        // ---- announcements, materials, offers and orders ----
        Dictionary<string, object> Material(Dictionary<string, object> m, bool withDocument)
        {
            var reply = new Dictionary<string, object>(m);
            if (!withDocument) reply.Remove("document");
            return reply;
        }

        object Offer(Dictionary<string, object> o)
        {
            var game = games.FirstOrDefault(g => g.id == Str(o, "game_id"));
            return new { id = Str(o, "id"), game_id = Str(o, "game_id"), amount = Str(o, "amount"), channel = Str(o, "channel"), revision = Convert.ToInt32(o["revision"]), months = Convert.ToInt32(o["months"]), game = new { name = game == null ? null : game.name } };
        }

        object CreateOrder(Card card, Dictionary<string, object> body)
        {
            string operation = Str(body, "operationId"); Guid parsed;
            if (!Guid.TryParse(operation, out parsed)) throw new Refusal(400, "PAYMENT_INPUT", "订单操作号无效。");
            var existing = orders.FirstOrDefault(o => o.operationId == operation && o.card == card.card_number);
            if (existing != null) return OrderReply(existing);
            if (Convert.ToInt64(body.ContainsKey("configRevision") ? body["configRevision"] : 0) != Convert.ToInt64(config["revision"]))
                throw new Refusal(409, "PAYMENT_QUOTE_CHANGED", "价格已更新，请重新选择。");
            var channel = channels.FirstOrDefault(c => Str(c, "id") == Str(body, "channel"));
            if (channel == null || !Convert.ToBoolean(channel["enabled"])) throw new Refusal(409, "PAYMENT_CHANNEL_UNAVAILABLE", "这个支付方式暂不可用。");
            decimal amount;
            if (!decimal.TryParse(Str(body, "amount"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount) || amount <= 0)
                throw new Refusal(400, "PAYMENT_AMOUNT_INVALID", "请输入正确的金额。");
            var order = new Order { id = Guid.NewGuid().ToString(), operationId = operation, card = card.card_number, channel = Str(channel, "id"), purpose = "recharge", isTest = card.test, created = Now() };
            string offerId = Str(body, "offerId");
            if (!string.IsNullOrEmpty(offerId))
            {
                var offer = offers.FirstOrDefault(o => Str(o, "id") == offerId);
                if (offer == null || Convert.ToInt32(offer["revision"]) != Convert.ToInt32(body.ContainsKey("offerRevision") ? body["offerRevision"] : 0) || Str(offer, "amount") != Str(body, "amount"))
                    throw new Refusal(409, "SUBSCRIPTION_INVALID", "订阅方案已变化，请重新选择。");
                order.purpose = "subscription"; order.offerId = offerId; order.game_id = Str(offer, "game_id");
            }
            else order.diamonds = (long)(amount * Convert.ToInt64(((Dictionary<string, object>)config["value"])["usdtDiamonds"]));
            order.amount = amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            orders.Add(order);
            return OrderReply(order);
        }

        object OrderReply(Order o)
        {
            var payment = (Dictionary<string, object>)config["payment"];
            return new
            {
                o.id, o.amount, currency = "USDT", o.status, revision = o.revision.ToString(), endsAt = (string)null, diamonds = o.diamonds.ToString(), o.purpose, o.isTest,
                checkout = new { kind = "binance-personal", o.amount, currency = "USDT", note = "BOX" + Guid.Parse(o.id).ToString("N"), qrDataUrl = "data:image/png;base64," + Convert.ToBase64String(Picture("BOX" + Guid.Parse(o.id).ToString("N").Substring(0, 12) + "\n" + o.amount + " USDT", 240, 240)), nickname = Str(payment, "nickname"), receiver = Str(payment, "receiver") }
            };
        }

        /// <summary>For tests: how many probe receipts arrived.</summary>
        public int ProbesCompleted { get { lock (gate) return probesDone.Count; } }

        /// <summary>For tests only: the payment of an order arrives. Recharges credit their diamonds.</summary>
        public void MarkPaid(string orderId)
        {
            lock (gate)
            {
                var order = orders.First(o => o.id == orderId || o.operationId == orderId);
                if (order.status == "CREDITED") return;
                order.status = "CREDITED"; order.revision++;
                var card = cards[order.card]; card.diamond_balance += order.diamonds; card.wallet_revision++;
            }
        }

        // ---- gift tests ----
        /// <summary>For tests only: new test gifts answer PENDING, and the next read of one finds it APPLIED.</summary>
        public bool HoldTestGifts;
        string CatalogHash() { return Hash(Encoding.UTF8.GetBytes(json.Serialize(gifts))); }

        object GiftTestCall(Card card, string[] part, Dictionary<string, object> body)
        {
            if (!card.test) throw new Refusal(403, "TEST_CARD_REQUIRED", "礼物测试需要测试卡。");
            Session scene;
            if (!sessions.TryGetValue(part[3], out scene) || scene.card != card.card_number || !scene.test) throw new Refusal(404, "TEST_SCENE_NOT_FOUND", "没有这个测试场。");
            var room = captures.Values.Where(c => c.card == card.card_number && c.state == "ACTIVE").Select(c => c.room_id).LastOrDefault();
            var viewers = messages.Where(m => room != null && m.room == room && m.card == card.card_number).GroupBy(m => m.uid).Select(g => g.Last()).ToList();
            if (part[4] == "options")
                return new
                {
                    catalogHash = CatalogHash(),
                    entries = gifts.Select(g => new { giftId = Str(g, "giftId"), name = Str(g, "name"), singleDiamond = Convert.ToInt64(g["singleDiamond"]) }).ToList(),
                    viewers = new { sourceAvailable = room != null, items = viewers.Select(v => new { recordId = v.eventId, v.nickname, v.uid }).ToList() },
                    fallback = new { recordId = "", nickname = "测试观众", uid = "test-viewer" }
                };
            if (part[4] != "gifts") throw new Refusal(404, "NOT_FOUND", "没有这个接口。");
            GiftReceipt receipt;
            if (part.Length == 6)
            {
                if (!giftReceipts.TryGetValue(part[3] + "/" + part[5], out receipt)) throw new Refusal(404, "TEST_GIFT_NOT_FOUND", "没有这次测试礼物。");
                if (receipt.status == "PENDING") receipt.status = "APPLIED";
                return receipt;
            }
            string operation = Str(body, "operationId");
            if (giftReceipts.TryGetValue(part[3] + "/" + operation, out receipt)) return Duplicate(receipt);
            if (scene.state == "CLOSED") throw new Refusal(409, "TEST_SCENE_CLOSED", "这个测试场已关闭，请重新打开。");
            if (Str(body, "catalogHash") != CatalogHash()) throw new Refusal(409, "TEST_CATALOG_CHANGED", "礼物列表已更新，请刷新。");
            var gift = gifts.FirstOrDefault(g => Str(g, "giftId") == Str(body, "giftId"));
            long quantity = Convert.ToInt64(body.ContainsKey("quantity") ? body["quantity"] : 0);
            if (gift == null || quantity < 1 || quantity > 1000000) throw new Refusal(400, "TEST_GIFT_INPUT", "礼物或数量无效。");
            string viewer = "测试观众", source = null, record = Str(body, "recordId");
            if (!string.IsNullOrEmpty(record))
            {
                var from = viewers.FirstOrDefault(v => v.eventId == record);
                if (from == null) throw new Refusal(409, "VIEWER_NOT_IN_CURRENT_ROOM", "这位观众不在当前直播间。");
                viewer = from.nickname; source = from.eventId;
            }
            receipt = new GiftReceipt { operationId = operation, giftId = Str(gift, "giftId"), giftName = Str(gift, "name"), viewerName = viewer, sourceEventId = source, status = HoldTestGifts ? "PENDING" : "RECEIVED", quantity = quantity, totalDiamonds = quantity * Convert.ToInt64(gift["singleDiamond"]), chargedDiamonds = 0 };
            giftReceipts[part[3] + "/" + operation] = receipt;
            return receipt;
        }
        object Duplicate(GiftReceipt r) { return new { r.operationId, r.giftId, r.giftName, r.viewerName, r.sourceEventId, r.status, r.quantity, r.totalDiamonds, r.chargedDiamonds, duplicate = true }; }

        static void Main(string[] args)
        {
            string data = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "central-data.json");
            using (var central = new Central(data))
            {
                central.Start();
                Console.WriteLine("central stand-in listening on " + CentralPrefix + " and " + GiftTestPrefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
