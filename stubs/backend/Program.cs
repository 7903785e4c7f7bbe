// Stand-in for Sylevik's own servers, which can't be had here: the backend (backend.example),
// telemetry and locations (sylevik.example), promos and the retention offer (service.example),
// support contacts (helpdesk.example), the subscription (subscription.example), IP ranges
// (sylevik.ru), content (content.example), the payment page (pay.example, shop.example) and the
// generate_204 probes (probe.service.example, check.example, cp.cloudflare.com). One server
// dispatches on the path, whatever the host; state lives in memory. It serves HTTPS on
// 127.0.0.1:443 (certificate from stubs/setup-machine) and HTTP on 127.0.0.1:80.
// The wire formats are those of shared/API.md. Billing answers unpaid: a payment stays pending
// unless a test's own call marks it paid (POST /stand-in/payments/{id}/succeed); support answers
// only on a test's own call (POST /stand-in/chat/{accountId}/reply), and so do a broadcast and a
// service notice (POST /stand-in/broadcasts, /stand-in/service-notices: one heartbeat element).
// What only the operator decides is also set by a test's own call: an offer (POST /stand-in/offer,
// /stand-in/offer/retention), a promo slide (POST /stand-in/promos) and an account's traffic limit
// (POST /stand-in/accounts/{accountId}/traffic). The nodes count each account's traffic.
// E-mail codes are written to the console, as the mail service would send them. It contacts
// nothing outside this machine. The VPN nodes are in Nodes.cs.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SylevikBackendStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        string pfx = Environment.GetEnvironmentVariable("SYLEVIK_STANDIN_PFX");
        int httpPort = int.Parse(Environment.GetEnvironmentVariable("SYLEVIK_STANDIN_HTTP_PORT") ?? "80");
        int httpsPort = int.Parse(Environment.GetEnvironmentVariable("SYLEVIK_STANDIN_HTTPS_PORT") ?? "443");
        int nodeBase = int.Parse(Environment.GetEnvironmentVariable("SYLEVIK_STANDIN_NODE_PORT") ?? "20441");

        var state = new State();
        var nodes = new Nodes(state);
        for (int i = 0; i < State.Locations.Length; i++) nodes.Start(State.Locations[i], nodeBase + i);

        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Limits.MaxRequestBodySize = 32 * 1024 * 1024;
            k.Listen(System.Net.IPAddress.Loopback, httpPort);
            if (!string.IsNullOrEmpty(pfx) && File.Exists(pfx))
                k.Listen(System.Net.IPAddress.Loopback, httpsPort, o => o.UseHttps(pfx, ""));
        });
        var app = builder.Build();
        var api = new Api(state);
        app.Run(api.Handle);
        Console.WriteLine($"stand-in: http 127.0.0.1:{httpPort}" + (string.IsNullOrEmpty(pfx) ? "" : $", https 127.0.0.1:{httpsPort}") + $", nodes from {nodeBase}");
        app.Run();
    }
}

public sealed class Location
{
    public string Code, NameRu, CityRu;
    public int Port;
}

public sealed class Account
{
    public string Id, SubToken, Email, PasswordHash, PendingEmail, Code, PlanCode, PlanTitle, SupportCode, ReferralCode, InvitedBy;
    public Guid Uuid = Guid.NewGuid();
    public string Status = "expired";
    public DateTime? ExpireAt;
    public bool IsTrial, AutoRenew, HasEmail, QuestStarted;
    public int DeviceLimit = 1, SubRev = 1, CodeAttempts = 3, ChatReadId;
    // Traffic of the current period: the plan's gigabytes (decimal, 10^9 bytes) plus top-ups.
    public long UpBytes, DownBytes;
    public int? TrafficGb;
    public int TopupGb;
    public DateTime? TrafficResetAt;
    // Offers: this account's pay token per campaign, the public campaigns it claimed, paid uses.
    public readonly Dictionary<string, string> OfferTokens = new Dictionary<string, string>();
    public readonly HashSet<string> ClaimedOffers = new HashSet<string>();
    public readonly Dictionary<string, int> OfferUses = new Dictionary<string, int>();
    public readonly HashSet<string> Devices = new HashSet<string>();
    public readonly List<JsonObject> Chat = new List<JsonObject>();
    public readonly List<string> Payments = new List<string>();
    public readonly List<JsonObject> Cards = new List<JsonObject>();
    public JsonObject QuestReport;
    public string QuestState = "available";
    public int QuestAttempt;

    public bool Active => (Status == "active" || Status == "trial") && ExpireAt > DateTime.UtcNow;

    public int? LimitGb => TrafficGb.HasValue ? TrafficGb + TopupGb : null;

    public bool OverLimit => LimitGb.HasValue && UpBytes + DownBytes >= LimitGb.Value * 1000000000L;

    // A new period starts at the reset date: the count and the top-ups start again.
    public void RollTraffic()
    {
        while (TrafficResetAt <= DateTime.UtcNow)
        {
            UpBytes = DownBytes = 0; TopupGb = 0;
            TrafficResetAt = TrafficResetAt.Value.AddMonths(1);
        }
    }

    public void StartTraffic(int? gb, DateTime resetAt)
    {
        UpBytes = DownBytes = 0; TopupGb = 0; TrafficGb = gb; TrafficResetAt = resetAt;
    }
}

// An offer published by a test's own call: the body as given ("offer" in the shape of API.md
// without tokens and prices, "policy", and "accountId" to address one account only; a retention
// offer has "acceptLabel", "declineLabel", "autoRenew"). Its public claim token is made here.
public sealed class Campaign
{
    public JsonObject Body;
    public string ClaimToken = State.NewToken();
    public string Id => Body["offer"]?["campaignId"]?.ToString();
}

public sealed class Payment
{
    public string Id, AccountId, PlanCode, PlanTitle, Kind = "subscription", Status = "pending", OfferCampaign;
    public int AmountRub, DiscountRub;
    public bool AutoRenew;
    public DateTime CreatedAt = DateTime.UtcNow;
    public DateTime? PaidAt, OpenedAt;
    public int OpenCount;
}

public sealed class State
{
    public static readonly Location[] Locations =
    {
        new Location { Code = "de", NameRu = "Германия", CityRu = "Франкфурт" },
        new Location { Code = "nl", NameRu = "Нидерланды", CityRu = "Амстердам" },
        new Location { Code = "fi", NameRu = "Финляндия", CityRu = "Хельсинки" },
    };

    public static readonly (string Code, string Title, string PlanCode, string Period, int Months, int Devices, int Price, int Gb)[] Plans =
    {
        ("personal_1m", "Личная", "personal", "1m", 1, 3, 300, 500),
        ("personal_12m", "Личная", "personal", "12m", 12, 3, 2900, 500),
        ("family_1m", "Семейная", "family", "1m", 1, 5, 450, 1000),
    };

    public static readonly (string Code, string Title, int Gb, int Price)[] Topups = { ("traffic_10", "10 ГБ", 10, 150) };

    // The trial's gigabytes, for the whole trial.
    public const int TrialGb = 10;

    public readonly object Lock = new object();
    public readonly Dictionary<string, Account> ByToken = new Dictionary<string, Account>();
    public readonly Dictionary<string, Account> ById = new Dictionary<string, Account>();
    public readonly Dictionary<string, Account> ByEmail = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Account> TrialByDevice = new Dictionary<string, Account>();
    // Which device (hwid, name) holds each session, and why a session that ended was ended.
    public readonly Dictionary<string, (string Hwid, string Name)> TokenDevice = new Dictionary<string, (string, string)>();
    public readonly Dictionary<string, JsonObject> EndedTokens = new Dictionary<string, JsonObject>();
    public readonly Dictionary<string, Payment> Payments = new Dictionary<string, Payment>();
    public readonly Dictionary<string, (string Mime, string Name, byte[] Bytes)> Attachments = new Dictionary<string, (string, string, byte[])>();
    public readonly ConcurrentDictionary<string, string> Attributed = new ConcurrentDictionary<string, string>();
    public int NextId = 100, NextMessageId = 1;
    // Broadcasts and service notices published by a test's own call; every heartbeat carries them.
    public readonly JsonArray Broadcasts = new JsonArray(), ServiceNotices = new JsonArray();
    // Offers and promo slides published by a test's own call.
    public Campaign Offer, RetentionOffer;
    public readonly JsonArray PromoSlides = new JsonArray();
    public int PromoRev = 1;

    public string NewId(string prefix) { lock (Lock) return prefix + (NextId++); }

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public Account NewAccount()
    {
        var a = new Account { Id = NewId(""), SubToken = NewToken(), SupportCode = NewToken().Substring(0, 6).ToUpperInvariant(), ReferralCode = NewToken().Substring(0, 6).ToUpperInvariant() };
        ById[a.Id] = a;
        return a;
    }

    public string IssueToken(Account a, string hwid = null, string name = null)
    {
        string token = NewToken();
        ByToken[token] = a;
        if (!string.IsNullOrEmpty(hwid)) TokenDevice[token] = (hwid, name);
        return token;
    }

    // Ends the account's sessions that the filter picks; their next call gets 401 with the context.
    public void EndSessions(Account a, Func<string, bool> pick, JsonObject context)
    {
        foreach (var t in ByToken.Where(p => p.Value == a && pick(p.Key)).Select(p => p.Key).ToList())
        {
            ByToken.Remove(t);
            EndedTokens[t] = (JsonObject)context.DeepClone();
        }
    }

    // The account of the UUID when its subscription is active now and within its traffic.
    public Account ActiveUuid(Guid id)
    {
        lock (Lock)
        {
            var a = ById.Values.FirstOrDefault(x => x.Uuid == id && x.Active);
            a?.RollTraffic();
            return a == null || a.OverLimit ? null : a;
        }
    }

    // Bytes a node relayed for the account; crossing the limit changes the account.
    public void Count(Account a, int bytes, bool up)
    {
        lock (Lock)
        {
            bool over = a.OverLimit;
            if (up) a.UpBytes += bytes; else a.DownBytes += bytes;
            if (!over && a.OverLimit)
            {
                a.SubRev++;
                Console.WriteLine($"[traffic] account {a.Id} used its {a.LimitGb} GB");
            }
        }
    }
}

public sealed class Api
{
    private readonly State _s;
    private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public Api(State s) { _s = s; }

    public async Task Handle(HttpContext ctx)
    {
        var req = ctx.Request;
        string path = req.Path.Value ?? "/";
        string body = "";
        if (!(req.ContentType ?? "").StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            using (var reader = new StreamReader(req.Body, Encoding.UTF8)) body = await reader.ReadToEndAsync();
        Result r;
        try { r = await Dispatch(ctx, req.Method, path, body); }
        catch (Exception e) { r = Error(500, "internal", e.Message); }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.Method} {req.Host}{path}{req.QueryString} -> {r.Status}");
        ctx.Response.StatusCode = r.Status;
        ctx.Response.Headers["Date"] = DateTime.UtcNow.ToString("R");
        foreach (var h in r.Headers) ctx.Response.Headers[h.Key] = h.Value;
        if (r.Bytes != null)
        {
            ctx.Response.ContentType = r.ContentType;
            ctx.Response.ContentLength = r.Bytes.Length;
            await ctx.Response.Body.WriteAsync(r.Bytes);
        }
    }

    private sealed class Result
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Bytes;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
    }

    private static Result Json(JsonNode node, int status = 200) => new Result { Status = status, Bytes = Encoding.UTF8.GetBytes(node.ToJsonString(Opts)) };
    private static Result Text(string text, string type = "text/plain; charset=utf-8", int status = 200) => new Result { Status = status, ContentType = type, Bytes = Encoding.UTF8.GetBytes(text) };
    private static Result Empty(int status) => new Result { Status = status };

    private static Result Error(int status, string code, string detail, JsonObject context = null)
    {
        var o = new JsonObject { ["code"] = code, ["detail"] = detail };
        if (context != null) o["context"] = context;
        return Json(o, status);
    }

    // A body with an ETag, or 304 when the client already holds it.
    private static Result Tagged(HttpContext ctx, JsonNode node)
    {
        string text = node.ToJsonString(Opts);
        string etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16).ToLowerInvariant() + "\"";
        var r = ctx.Request.Headers["If-None-Match"].ToString() == etag ? Empty(304) : Text(text, "application/json; charset=utf-8");
        r.Headers["ETag"] = etag;
        return r;
    }

    private static JsonObject Body(string body)
    {
        try { return JsonNode.Parse(body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    private static string Str(JsonObject o, string key) => o.TryGetPropertyValue(key, out var v) && v is JsonValue jv && jv.TryGetValue(out string s) ? s : null;

    private Account Bearer(HttpContext ctx)
    {
        string auth = ctx.Request.Headers["Authorization"].ToString();
        if (!auth.StartsWith("Bearer ")) return null;
        lock (_s.Lock) return _s.ByToken.TryGetValue(auth.Substring(7).Trim(), out var a) ? a : null;
    }

    private static Result Unauthorized() => Error(401, "invalid_token", "token is not known", new JsonObject { ["reason"] = "other" });

    private static string Hwid(HttpContext ctx) => ctx.Request.Headers["x-hwid"].ToString();

    private static string Iso(DateTime? t) => t?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("sylevik-standin:" + password)));

    private JsonObject AccountJson(Account a, string token, JsonObject trial = null)
    {
        int daysLeft = a.ExpireAt.HasValue ? Math.Max(0, (int)Math.Ceiling((a.ExpireAt.Value - DateTime.UtcNow).TotalDays)) : 0;
        a.RollTraffic();
        string status = a.Active ? a.Status : "expired";
        var o = new JsonObject
        {
            ["accountId"] = a.Id,
            ["subUrl"] = "https://subscription.example/s/" + a.SubToken,
            ["status"] = status,
            ["expireAt"] = Iso(a.ExpireAt),
            ["daysLeft"] = daysLeft,
            ["deviceLimit"] = a.DeviceLimit,
            ["devicesUsed"] = a.Devices.Count,
            ["autoRenew"] = a.AutoRenew,
            ["planTitle"] = a.PlanTitle,
            // The account names its plan family ("personal", "family"), as /plans does in planCode.
            ["planCode"] = State.Plans.FirstOrDefault(x => x.Code == a.PlanCode).PlanCode,
            ["isTrial"] = a.IsTrial && a.Active,
            ["trafficUsedBytes"] = a.UpBytes + a.DownBytes,
            ["trafficLimitGb"] = a.LimitGb,
            ["trafficResetAt"] = Iso(a.TrafficResetAt),
            ["supportCode"] = a.SupportCode,
            ["hasEmail"] = a.HasEmail,
            ["subRev"] = a.SubRev,
        };
        if (token != null) o["clientToken"] = token;
        if (trial != null) o["trial"] = trial;
        return o;
    }

    private async Task<Result> Dispatch(HttpContext ctx, string method, string path, string body)
    {
        var q = ctx.Request.Query;
        string[] seg = path.Trim('/').Split('/');

        // Any path ending in /generate_204, on any host, gets 204 with an empty body, as the
        // public cp.cloudflare.com probe does. This stub also adds an X-Via-Tunnel header, which
        // that public probe does not send.
        if (path.EndsWith("/generate_204"))
        {
            var r = Empty(204);
            r.Headers["X-Via-Tunnel"] = "1";
            return r;
        }
        if (path == "/health") return Text("ok");
        if (seg.Length == 2 && seg[0] == "s") return Subscription(ctx, seg[1]);
        if (seg.Length >= 2 && seg[0] == "p") return PayPage(seg[1]);
        if (seg.Length == 4 && seg[0] == "stand-in" && seg[1] == "payments" && seg[3] == "succeed" && method == "POST") return MarkPaid(seg[2]);
        if (seg.Length == 4 && seg[0] == "stand-in" && seg[1] == "chat" && seg[3] == "reply" && method == "POST") return SupportReply(seg[2], Body(body));
        if (seg.Length == 2 && seg[0] == "stand-in" && seg[1] == "broadcasts" && method == "POST") { lock (_s.Lock) _s.Broadcasts.Add(Body(body)); return Empty(204); }
        if (seg.Length == 2 && seg[0] == "stand-in" && seg[1] == "service-notices" && method == "POST") { lock (_s.Lock) _s.ServiceNotices.Add(Body(body)); return Empty(204); }
        if (seg.Length >= 2 && seg[0] == "stand-in" && seg[1] == "offer" && method == "POST") return PublishOffer(Body(body), seg.Length == 3 && seg[2] == "retention");
        if (seg.Length == 2 && seg[0] == "stand-in" && seg[1] == "promos" && method == "POST") { lock (_s.Lock) { _s.PromoSlides.Add(Body(body)); _s.PromoRev++; } return Empty(204); }
        if (seg.Length == 4 && seg[0] == "stand-in" && seg[1] == "accounts" && seg[3] == "traffic" && method == "POST") return SetTraffic(seg[2], Body(body));
        if (seg.Length < 2 || seg[0] != "app" || seg[1] != "v1") return Error(404, "not_found", path);
        string bearer = ctx.Request.Headers["Authorization"].ToString();
        lock (_s.Lock)
            if (bearer.StartsWith("Bearer ") && _s.EndedTokens.TryGetValue(bearer.Substring(7).Trim(), out var ended))
                return Error(401, "invalid_token", "the session has ended", (JsonObject)ended.DeepClone());
        string rest = string.Join("/", seg.Skip(2));
        var json = Body(body);

        switch (method + " " + rest)
        {
            case "POST trial": return Trial(ctx, json);
            case "GET me": { var a = Bearer(ctx); if (a == null) return Unauthorized(); lock (_s.Lock) { a.Devices.Add(Hwid(ctx)); return Json(AccountJson(a, null)); } }
            case "GET subscription":
            {
                var a = Bearer(ctx); if (a == null) return Unauthorized();
                lock (_s.Lock) return Json(a.Active ? new JsonObject { ["allowed"] = true } : new JsonObject { ["allowed"] = false, ["reason"] = a.IsTrial ? "trial_ended" : (a.PlanCode == null ? "no_subscription" : "expired") });
            }
            case "POST reset-link": { var a = Bearer(ctx); if (a == null) return Unauthorized(); lock (_s.Lock) { a.SubToken = State.NewToken(); a.SubRev++; return Json(new JsonObject { ["subUrl"] = "https://subscription.example/s/" + a.SubToken }); } }
            case "GET update/manifest":
            {
                // The published release (ReleaseVersion); its one blob is the installer stand-in
                // (stubs/installer), or SYLEVIK_STANDIN_UPDATE_FILE.
                string version = ReleaseVersion();
                byte[] blob = UpdateBlob();
                if (string.IsNullOrEmpty(version) || blob == null) return Empty(204);
                string sha = Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant();
                bool mandatory = Environment.GetEnvironmentVariable("SYLEVIK_STANDIN_UPDATE_MANDATORY") == "1";
                return Json(new JsonObject { ["version"] = version, ["url"] = "https://backend.example/app/v1/update/blob/" + sha, ["sha256"] = sha, ["mandatory"] = mandatory, ["notes"] = "", ["releasedAt"] = Iso(DateTime.UtcNow) });
            }
            case "GET update/keys": case "GET update/release": return Empty(204);
            case "GET app-devices": return AppDevices(ctx);
            case "GET payments": return PaymentsList(ctx);
            case "GET vpn-devices":
            {
                var a = Bearer(ctx); if (a == null) return Unauthorized();
                var list = new JsonArray();
                lock (_s.Lock) foreach (var d in a.Devices) list.Add(new JsonObject { ["publicId"] = "v" + d.GetHashCode().ToString("x"), ["title"] = "Windows", ["name"] = DeviceName(d), ["lastSeenAt"] = Iso(DateTime.UtcNow), ["platform"] = "windows" });
                return Json(new JsonObject { ["status"] = "ok", ["devices"] = list });
            }
            case "POST vpn-devices/unlink-all": { var a = Bearer(ctx); if (a == null) return Unauthorized(); lock (_s.Lock) { a.Devices.Clear(); a.Uuid = Guid.NewGuid(); a.SubRev++; } return Empty(204); }
            case "GET plans": return Json(PlansJson());
            case "POST pay": case "POST topup": return Pay(ctx, json, rest == "topup");
            case "GET plan-change": { var a = Bearer(ctx); if (a == null) return Unauthorized(); lock (_s.Lock) return Json(PlanChange(a, q["plan"])); }
            case "POST offer/retention": return Retention(ctx);
            case "GET offer": { var a = Bearer(ctx); if (a == null) return Unauthorized(); lock (_s.Lock) return Json(new JsonObject { ["offer"] = OfferFor(_s.Offer, a), ["policy"] = _s.Offer?.Body["policy"]?.DeepClone() }); }
            case "GET offer/public": lock (_s.Lock) return Tagged(ctx, new JsonObject { ["offer"] = OfferFor(_s.Offer, null), ["policy"] = _s.Offer?.Body["policy"]?.DeepClone() });
            case "POST offer/claim": return Claim(ctx, json);
            case "POST autorenew": { var a = Bearer(ctx); if (a == null) return Unauthorized(); lock (_s.Lock) a.AutoRenew = json["enabled"]?.GetValue<bool>() ?? false; return Json(new JsonObject { ["autoRenew"] = a.AutoRenew }); }
            case "GET topups": return Json(new JsonObject { ["topups"] = new JsonArray(State.Topups.Select(t => (JsonNode)new JsonObject { ["code"] = t.Code, ["title"] = t.Title, ["gb"] = t.Gb, ["priceRub"] = t.Price }).ToArray()) });
            case "GET billing":
            {
                var a = Bearer(ctx); if (a == null) return Unauthorized();
                lock (_s.Lock) return Json(new JsonObject { ["recurrentsAvailable"] = true, ["methods"] = new JsonArray(a.Cards.Select(c => (JsonNode)c.DeepClone()).ToArray()), ["autoRenew"] = a.AutoRenew, ["nextChargeAt"] = a.AutoRenew ? Iso(a.ExpireAt) : null, ["nextChargeRub"] = a.AutoRenew ? State.Plans.FirstOrDefault(x => x.Code == a.PlanCode).Price : null, ["planTitle"] = a.PlanTitle });
            }
            case "GET chat/messages": return ChatMessages(ctx);
            case "POST chat/messages": return ChatSend(ctx, json);
            case "POST chat/read": { var a = Bearer(ctx); if (a == null) return Unauthorized(); lock (_s.Lock) a.ChatReadId = Math.Max(a.ChatReadId, json["lastReadId"]?.GetValue<int>() ?? 0); return Empty(204); }
            case "POST chat/attachments": return await Upload(ctx);
            case "GET promos": return Tagged(ctx, Promos());
            case "POST promos/events": return Empty(204);
            case "POST attribution/events":
            {
                string key = ctx.Request.Headers["Idempotency-Key"].ToString();
                bool duplicate = !string.IsNullOrEmpty(key) && !_s.Attributed.TryAdd(key, Str(json, "event_name") ?? "");
                return Json(new JsonObject { ["accepted"] = true, ["reason"] = "accepted", ["attributed"] = false, ["duplicate"] = duplicate });
            }
            case "POST attribution/bind": return Bearer(ctx) == null ? Error(401, "auth_rejected", "no session") : Empty(204);
            case "GET content": return Tagged(ctx, Content());
            case "GET bypass": return Tagged(ctx, Bypass());
            case "GET bypass/ipranges": return Tagged(ctx, new JsonObject { ["version"] = "r-2026-12-01", ["country"] = "RU", ["updatedAt"] = "2026-12-01T00:00:00Z", ["ttlSeconds"] = 21600, ["v4"] = new JsonArray("5.8.0.0/16", "77.88.0.0/18", "87.250.224.0/19"), ["v6"] = new JsonArray("2a02:6b8::/32") });
            case "POST heartbeat": return await Heartbeat(ctx, json);
            case "POST telemetry":
            {
                string[] lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // The intake's own log: which events arrived, in order.
                Console.WriteLine("[telemetry] " + string.Join(" ", lines.Select(l => Str(Body(l), "type") ?? "?")));
                return Json(new JsonObject { ["accepted"] = lines.Length });
            }
            case "GET locations": return Json(LocationsJson());
            case "POST locations/request": return Bearer(ctx) == null ? Unauthorized() : Json(new JsonObject { ["reply"] = "received" });
            case "POST locations/pings": return Empty(204);
            case "GET support/contacts":
                return Json(new JsonObject
                {
                    ["telegram"] = new JsonObject { ["username"] = "sylevik_support", ["url"] = "https://t.me/sylevik_support", ["title"] = "Telegram" },
                    ["email"] = new JsonObject { ["address"] = "support@sylevik.example", ["url"] = "mailto:support@sylevik.example", ["title"] = "Почта" },
                    ["hours"] = "10:00–22:00", ["responseTime"] = "обычно в течение часа",
                });
            case "GET quest": return Quest(ctx);
            case "GET referral":
            {
                var a = Bearer(ctx); if (a == null) return Unauthorized();
                lock (_s.Lock)
                {
                    int invited = _s.ById.Values.Count(x => x.InvitedBy == a.Id);
                    int qualified = _s.ById.Values.Count(x => x.InvitedBy == a.Id && x.PlanCode != null);
                    return Json(new JsonObject { ["code"] = a.ReferralCode, ["url"] = "https://sylevik.example/r/" + a.ReferralCode, ["invited"] = invited, ["qualified"] = qualified, ["daysEarned"] = qualified * 7, ["inviterDays"] = 7, ["canBind"] = a.InvitedBy == null });
                }
            }
            case "POST referral/claim": return ReferralClaim(ctx, json);
        }

        if (rest.StartsWith("auth/")) return Auth(ctx, rest.Substring(5), json);
        if (method == "POST" && seg.Length == 5 && seg[2] == "vpn-devices" && seg[4] == "unlink")
        {
            var a = Bearer(ctx); if (a == null) return Unauthorized();
            lock (_s.Lock) { a.Devices.RemoveWhere(d => "v" + d.GetHashCode().ToString("x") == seg[3]); a.SubRev++; }
            return Empty(204);
        }
        if (method == "GET" && seg.Length == 4 && seg[2] == "pay") return PayStatus(ctx, seg[3]);
        if (method == "DELETE" && seg.Length == 4 && seg[2] == "cards")
        {
            var a = Bearer(ctx); if (a == null) return Unauthorized();
            lock (_s.Lock) a.Cards.RemoveAll(c => c["id"]?.ToString() == seg[3]);
            return Empty(204);
        }
        if (method == "GET" && seg.Length == 5 && seg[2] == "chat" && seg[3] == "attachments")
        {
            if (Bearer(ctx) == null) return Unauthorized();
            lock (_s.Lock)
                if (_s.Attachments.TryGetValue(seg[4], out var f)) return new Result { ContentType = f.Mime, Bytes = f.Bytes };
            return Error(404, "not_found", "no such attachment");
        }
        if (seg.Length == 5 && seg[2] == "quest") return QuestAction(ctx, seg[4], json);
        if (method == "GET" && seg.Length == 5 && seg[2] == "update" && seg[3] == "blob") return UpdateBlobRange(ctx, seg[4]);
        return Error(404, "not_found", path);
    }

    // The name a device gave when it signed in (call under _s.Lock).
    private string DeviceName(string hwid) =>
        _s.TokenDevice.Values.Where(x => x.Hwid == hwid && !string.IsNullOrEmpty(x.Name)).Select(x => x.Name).LastOrDefault() ?? "Компьютер";

    // The published release: SYLEVIK_STANDIN_UPDATE_VERSION, else the version of the Sylevik.exe
    // built beside this stand-in (its AppSettings.AppVersion, read once), so that a check finds it
    // current.
    private static string ReleaseVersion()
    {
        string version = Environment.GetEnvironmentVariable("SYLEVIK_STANDIN_UPDATE_VERSION");
        return string.IsNullOrEmpty(version) ? BuiltVersion.Value : version;
    }

    private static readonly Lazy<string> BuiltVersion = new Lazy<string>(() =>
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "../../../../../Sylevik.App/bin/Debug/net48/Sylevik.exe");
        if (!File.Exists(exe)) return null;
        using var pe = new PEReader(File.OpenRead(exe));
        var md = pe.GetMetadataReader();
        foreach (var handle in md.FieldDefinitions)
        {
            var field = md.GetFieldDefinition(handle);
            if (md.GetString(field.Name) != "AppVersion" || md.GetString(md.GetTypeDefinition(field.GetDeclaringType()).Name) != "AppSettings") continue;
            var blob = md.GetBlobReader(md.GetConstant(field.GetDefaultValue()).Value);
            return blob.ReadUTF16(blob.Length);
        }
        return null;
    });

    private static byte[] UpdateBlob()
    {
        string file = Environment.GetEnvironmentVariable("SYLEVIK_STANDIN_UPDATE_FILE")
            ?? Path.Combine(AppContext.BaseDirectory, "../../../../installer/bin/Debug/net48/SylevikLegacySetup.exe");
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    // The blob whose SHA-256 is asked for, whole or from the offset of "Range: bytes=N-".
    private static Result UpdateBlobRange(HttpContext ctx, string sha)
    {
        byte[] blob = UpdateBlob();
        if (blob == null || !string.Equals(Convert.ToHexString(SHA256.HashData(blob)), sha, StringComparison.OrdinalIgnoreCase))
            return Error(404, "not_found", "no such blob");
        string range = ctx.Request.Headers["Range"].ToString();
        if (!range.StartsWith("bytes=") || !long.TryParse(range.Substring(6).TrimEnd('-'), out long from))
            return new Result { ContentType = "application/octet-stream", Bytes = blob };
        if (from >= blob.Length)
        {
            var gone = Empty(416);
            gone.Headers["Content-Range"] = "bytes */" + blob.Length;
            return gone;
        }
        var part = new Result { Status = 206, ContentType = "application/octet-stream", Bytes = blob.Skip((int)from).ToArray() };
        part.Headers["Content-Range"] = "bytes " + from + "-" + (blob.Length - 1) + "/" + blob.Length;
        return part;
    }

    private Result Trial(HttpContext ctx, JsonObject json)
    {
        string hwid = Hwid(ctx);
        bool newAccount = json["newAccount"]?.GetValue<bool>() ?? false;
        lock (_s.Lock)
        {
            // The server's rule: one trial per device id. A device that had it gets its account back.
            if (!newAccount && !string.IsNullOrEmpty(hwid) && _s.TrialByDevice.TryGetValue(hwid, out var known))
            {
                known.Devices.Add(hwid);
                return Json(AccountJson(known, _s.IssueToken(known, hwid, Str(json, "deviceName")), new JsonObject { ["granted"] = false, ["reason"] = "already_used" }));
            }
            var a = _s.NewAccount();
            a.Devices.Add(hwid);
            JsonObject trial;
            if (!string.IsNullOrEmpty(hwid) && !_s.TrialByDevice.ContainsKey(hwid))
            {
                _s.TrialByDevice[hwid] = a;
                a.Status = "trial"; a.IsTrial = true; a.ExpireAt = DateTime.UtcNow.AddDays(3);
                a.PlanTitle = "Пробный период"; a.DeviceLimit = 1; a.SubRev++;
                a.StartTraffic(State.TrialGb, a.ExpireAt.Value);
                trial = new JsonObject { ["granted"] = true, ["reason"] = null };
            }
            else trial = new JsonObject { ["granted"] = false, ["reason"] = "already_used" };
            return Json(AccountJson(a, _s.IssueToken(a, hwid, Str(json, "deviceName")), trial));
        }
    }

    private Result Auth(HttpContext ctx, string op, JsonObject json)
    {
        string email = (Str(json, "email") ?? "").Trim().ToLowerInvariant();
        string password = Str(json, "password");
        lock (_s.Lock)
        {
            Account me = Bearer(ctx);
            switch (op)
            {
                case "login":
                {
                    if (!_s.ByEmail.TryGetValue(email, out var a) || a.PasswordHash != Hash(password ?? ""))
                        return Error(401, "invalid_credentials", "wrong e-mail or password");
                    string hwid = Hwid(ctx), name = Str(json, "deviceName") ?? "Компьютер";
                    // Over the device limit the sessions of the other devices end, oldest first,
                    // and the answer names them.
                    var others = _s.ByToken.Where(p => p.Value == a && _s.TokenDevice.TryGetValue(p.Key, out var d) && d.Hwid != hwid)
                        .Select(p => _s.TokenDevice[p.Key]).GroupBy(d => d.Hwid).Select(g => g.First()).ToList();
                    var endedList = new JsonArray();
                    foreach (var d in others.Take(Math.Max(0, others.Count + 1 - a.DeviceLimit)))
                    {
                        _s.EndSessions(a, t => _s.TokenDevice.TryGetValue(t, out var x) && x.Hwid == d.Hwid,
                            new JsonObject { ["reason"] = "session_limit", ["by"] = new JsonObject { ["deviceName"] = name, ["platform"] = "windows" }, ["deviceLimit"] = a.DeviceLimit });
                        a.Devices.Remove(d.Hwid);
                        endedList.Add(new JsonObject { ["deviceName"] = d.Name ?? "Компьютер", ["platform"] = "windows", ["os"] = "Windows", ["lastSeenAt"] = Iso(DateTime.UtcNow) });
                    }
                    a.Devices.Add(hwid);
                    var answer = AccountJson(a, _s.IssueToken(a, hwid, name));
                    if (endedList.Count > 0) answer["endedSessions"] = new JsonObject { ["reason"] = "session_limit", ["deviceLimit"] = a.DeviceLimit, ["devices"] = endedList };
                    return Json(answer);
                }
                case "register":
                {
                    if (me == null) return Unauthorized();
                    if (!email.Contains('@') || email.EndsWith("@example.invalid")) return Error(422, "bad_email_domain", "the mail domain does not take mail");
                    if (_s.ByEmail.TryGetValue(email, out var owner) && owner != me) return Error(409, "email_taken", "the e-mail belongs to another account");
                    me.PendingEmail = email; me.PasswordHash = Hash(password ?? ""); me.CodeAttempts = 3;
                    SendCode(me, email);
                    return Json(new JsonObject { ["mailSent"] = true });
                }
                case "verify":
                {
                    if (me == null) return Unauthorized();
                    if (me.PendingEmail == null || Str(json, "code") != me.Code)
                    {
                        me.CodeAttempts = Math.Max(0, me.CodeAttempts - 1);
                        return Error(400, "bad_code", "the code does not fit", new JsonObject { ["attempts_left"] = me.CodeAttempts });
                    }
                    _s.ByEmail[me.PendingEmail] = me;
                    me.Email = me.PendingEmail; me.PendingEmail = null; me.Code = null; me.HasEmail = true;
                    // The session that confirmed the address goes on; no new token.
                    return Json(AccountJson(me, ctx.Request.Headers["Authorization"].ToString().Substring(7).Trim()));
                }
                case "recover":
                {
                    // Always 204, so no one can learn which addresses have accounts.
                    if (_s.ByEmail.TryGetValue(email, out var a)) SendCode(a, email);
                    return Empty(204);
                }
                case "reset":
                {
                    if (!_s.ByEmail.TryGetValue(email, out var a) || a.Code == null || Str(json, "code") != a.Code)
                        return Error(400, "bad_code", "the code does not fit", new JsonObject { ["attempts_left"] = 2 });
                    a.PasswordHash = Hash(password ?? ""); a.Code = null;
                    // Other sessions end; their next call learns why.
                    _s.EndSessions(a, t => true, new JsonObject { ["reason"] = "password_reset" });
                    return Json(AccountJson(a, _s.IssueToken(a, Hwid(ctx), Str(json, "deviceName"))));
                }
                case "email/check":
                {
                    if (me == null) return Unauthorized();
                    bool exists = _s.ByEmail.TryGetValue(email, out var owner);
                    return Json(new JsonObject { ["deliverable"] = email.Contains('@'), ["exists"] = exists, ["mine"] = exists && owner == me, ["suggestion"] = null });
                }
                case "email/claim":
                {
                    if (me == null) return Unauthorized();
                    if (_s.ByEmail.TryGetValue(email, out var owner) && owner != me) return Error(409, "email_taken", "the e-mail belongs to another account");
                    // The address is bound at once and the password comes by mail, as the app
                    // tells the user; signing in elsewhere then works with it.
                    string sent = State.NewToken().Substring(0, 10);
                    _s.ByEmail[email] = me;
                    me.Email = email; me.HasEmail = true; me.PasswordHash = Hash(sent);
                    Console.WriteLine($"[mail] to {email}: your Sylevik password is {sent}");
                    return Json(new JsonObject { ["mailSent"] = true });
                }
            }
        }
        return Error(404, "not_found", "auth/" + op);
    }

    private static void SendCode(Account a, string email)
    {
        a.Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
        Console.WriteLine($"[mail] to {email}: your Sylevik code is {a.Code}");
    }

    private Result Subscription(HttpContext ctx, string token)
    {
        lock (_s.Lock)
        {
            var a = _s.ById.Values.FirstOrDefault(x => x.SubToken == token);
            if (a == null) return Text("", status: 404);
            string hwid = Hwid(ctx);
            if (!string.IsNullOrEmpty(hwid)) a.Devices.Add(hwid);
            var r = Text("");
            r.Headers["profile-title"] = "Sylevik";
            a.RollTraffic();
            // total=0 is no limit.
            r.Headers["subscription-userinfo"] = $"upload={a.UpBytes}; download={a.DownBytes}; total={(a.LimitGb ?? 0) * 1000000000L}; expire=" + (a.ExpireAt.HasValue ? new DateTimeOffset(a.ExpireAt.Value).ToUnixTimeSeconds() : 0);
            if (!a.Active || a.OverLimit)
            {
                // A stub: 200 without links, and the state says why.
                r.Headers["x-sub-state"] = a.Active ? "limited" : "expired";
                r.Headers["announce"] = "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(a.Active ? "Трафик закончился" : "Подписка закончилась")); // header values are ASCII
                return r;
            }
            if (a.Devices.Count > a.DeviceLimit && a.Devices.Count > 1)
            {
                r.Headers["x-sub-state"] = "device_limit";
                return r;
            }
            r.Headers["x-sub-state"] = "active";
            string wanted = ctx.Request.Headers["X-Ion-Location"].ToString().Trim().ToLowerInvariant();
            var served = State.Locations.FirstOrDefault(l => l.Code == wanted);
            IEnumerable<Location> list = served != null ? new[] { served } : State.Locations;
            if (served != null) r.Headers["X-Ion-Location-Served"] = served.Code;
            else if (wanted.Length > 0 && wanted != "auto") r.Headers["X-Ion-Location-Fallback"] = "unknown";
            var sb = new StringBuilder();
            foreach (var l in list)
                sb.Append("vless://").Append(a.Uuid.ToString("D")).Append("@127.0.0.1:").Append(l.Port)
                  .Append("?type=tcp&security=none&encryption=none#").Append(Uri.EscapeDataString(l.NameRu)).Append('\n');
            r.Bytes = Encoding.UTF8.GetBytes(sb.ToString());
            return r;
        }
    }

    private JsonObject LocationsJson()
    {
        var list = new JsonArray();
        foreach (var l in State.Locations)
            list.Add(new JsonObject { ["code"] = l.Code, ["nameRu"] = l.NameRu, ["cityRu"] = l.CityRu, ["status"] = "ok", ["load"] = "low", ["selectable"] = true, ["nodes"] = new JsonArray(new JsonObject { ["host"] = "127.0.0.1", ["port"] = l.Port }) });
        return new JsonObject { ["requestEnabled"] = true, ["locations"] = list };
    }

    // What paying for another plan family does to the paid days: they are converted at the
    // monthly price of each plan. "none" without a paid subscription or for an unknown family.
    private static JsonObject PlanChange(Account a, string family)
    {
        var from = State.Plans.FirstOrDefault(x => x.Code == a.PlanCode);
        var to = State.Plans.Where(x => x.PlanCode == family).OrderBy(x => x.Months).FirstOrDefault();
        if (!a.Active || a.IsTrial || from.Code == null || to.Code == null) return new JsonObject { ["kind"] = "none" };
        int remaining = (int)Math.Ceiling((a.ExpireAt.Value - DateTime.UtcNow).TotalDays);
        int converted = from.PlanCode == to.PlanCode ? remaining : remaining * from.Price * to.Months / (to.Price * from.Months);
        string kind = from.PlanCode == to.PlanCode ? "same" : to.Devices > from.Devices ? "upgrade" : "downgrade";
        return new JsonObject { ["kind"] = kind, ["fromPlan"] = from.PlanCode, ["toPlan"] = to.PlanCode, ["fromDeviceLimit"] = from.Devices, ["toDeviceLimit"] = to.Devices, ["remainingDays"] = remaining, ["convertedDays"] = converted, ["currentExpireAt"] = Iso(a.ExpireAt) };
    }

    private static JsonArray PlansJson()
    {
        var list = new JsonArray();
        foreach (var p in State.Plans)
            list.Add(new JsonObject { ["code"] = p.Code, ["title"] = p.Title, ["planCode"] = p.PlanCode, ["periodCode"] = p.Period, ["subtitle"] = "", ["deviceLimit"] = p.Devices, ["trafficGb"] = p.Gb, ["months"] = p.Months, ["priceRub"] = p.Price, ["autoRenewAvailable"] = true });
        return list;
    }

    private Result Pay(HttpContext ctx, JsonObject json, bool topup)
    {
        var a = Bearer(ctx); if (a == null) return Unauthorized();
        string code = Str(json, topup ? "code" : "planCode");
        int price; string title;
        if (topup)
        {
            var pack = State.Topups.FirstOrDefault(t => t.Code == code);
            if (pack.Code == null) return Error(400, "plan_not_found", "no such top-up");
            price = pack.Price; title = pack.Title;
        }
        else
        {
            var plan = State.Plans.FirstOrDefault(p => p.Code == code);
            if (plan.Code == null) return Error(400, "plan_not_found", "no such plan");
            price = plan.Price; title = plan.Title;
        }
        bool savedCard = json["useSavedMethod"]?.GetValue<bool>() == true;
        if (savedCard && a.Cards.Count == 0) return Error(409, "no_saved_method", "no saved card");
        lock (_s.Lock)
        {
            // With an offer's pay token the price is the offer's, while the offer is this account's.
            string offerToken = Str(json, "offerToken");
            Campaign campaign = null;
            int full = price;
            if (offerToken != null && !topup)
            {
                campaign = new[] { _s.Offer, _s.RetentionOffer }.FirstOrDefault(c => c != null && a.OfferTokens.GetValueOrDefault(c.Id) == offerToken);
                var row = OfferFor(campaign, a)?["target"]["periods"].AsArray().FirstOrDefault(x => (string)x["planCode"] == code);
                string refusal = campaign == null ? (a.OfferTokens.ContainsValue(offerToken) ? "offer_revoked" : "offer_invalid") : OfferRefusal(campaign, a) ?? (row == null ? "offer_invalid" : null);
                if (refusal != null) return Error(422, refusal, "the offer does not give this price", new JsonObject { ["fullRub"] = full });
                price = (int)row["offerRub"];
            }
            // A pending payment for the same plan and price is handed out again rather than doubled.
            var pending = _s.Payments.Values.FirstOrDefault(p => p.AccountId == a.Id && p.PlanCode == code && p.OfferCampaign == campaign?.Id && p.Status == "pending");
            bool reused = pending != null;
            var pay = pending ?? new Payment { Id = _s.NewId("p"), AccountId = a.Id, PlanCode = code, PlanTitle = title, AmountRub = price, DiscountRub = full - price, OfferCampaign = campaign?.Id, Kind = topup ? "traffic_topup" : (string)PlanChange(a, State.Plans.First(x => x.Code == code).PlanCode)["kind"] == "same" ? "manual_renewal" : "subscription", AutoRenew = json["autoRenew"]?.GetValue<bool>() ?? false };
            _s.Payments[pay.Id] = pay;
            if (!reused) a.Payments.Add(pay.Id);
            var answer = new JsonObject { ["paymentId"] = pay.Id, ["confirmationUrl"] = "https://pay.example/p/" + pay.Id, ["confirmationOpenUrl"] = "https://pay.example/p/" + pay.Id + "/open", ["reused"] = reused, ["status"] = pay.Status, ["renewalAmountRub"] = full };
            // A saved card is charged without the buyer: no payment page.
            if (savedCard) { answer.Remove("confirmationUrl"); answer.Remove("confirmationOpenUrl"); }
            var change = topup ? null : PlanChange(a, State.Plans.First(x => x.Code == code).PlanCode);
            if (change != null && ((string)change["kind"] == "upgrade" || (string)change["kind"] == "downgrade")) answer["planChange"] = change;
            return Json(answer);
        }
    }

    // The test's own call: the operator publishes an offer, or withdraws it with "offer":null.
    private Result PublishOffer(JsonObject json, bool retention)
    {
        var c = json["offer"] is JsonObject ? new Campaign { Body = json } : null;
        if (c != null && (c.Id == null || Str((JsonObject)json["offer"], "title") == null || OfferRefusal(c, null) == "offer_invalid"))
            return Error(400, "bad_offer", "an offer needs campaignId, title and a target.planCode of /plans");
        lock (_s.Lock)
            if (retention) _s.RetentionOffer = c;
            else _s.Offer = c;
        return Empty(204);
    }

    // Why the campaign gives the account (null: the public showcase) no price now, as /pay names
    // it; null when it does. A campaign for one account also reaches an account that claimed it.
    private static string OfferRefusal(Campaign c, Account a)
    {
        var offer = c.Body["offer"];
        if (!State.Plans.Any(p => p.Code == offer["target"]?["planCode"]?.ToString())) return "offer_invalid";
        if (DateTime.TryParse(offer["validUntil"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var until) && until <= DateTime.UtcNow) return "offer_expired";
        string only = c.Body["accountId"]?.ToString();
        if (only != null && (a == null || (a.Id != only && !a.ClaimedOffers.Contains(c.Id)))) return "offer_unavailable";
        if (a != null && a.OfferUses.GetValueOrDefault(c.Id) >= ((int?)offer["usesAllowed"] ?? 1)) return "offer_unavailable";
        return null;
    }

    // The offer as the account (null: the public showcase, with its claim token) sees it, priced
    // for every period of the target's plan family; null when there is none (call under _s.Lock).
    private static JsonObject OfferFor(Campaign c, Account a)
    {
        if (c == null || OfferRefusal(c, a) != null) return null;
        var o = (JsonObject)c.Body["offer"].DeepClone();
        var target = State.Plans.First(p => p.Code == o["target"]["planCode"].ToString());
        int discount = (int?)o["discountPercent"] ?? 0, allowed = (int?)o["usesAllowed"] ?? 1;
        var periods = new JsonArray();
        foreach (var p in State.Plans.Where(p => p.PlanCode == target.PlanCode))
            periods.Add(new JsonObject { ["periodCode"] = p.Period, ["planCode"] = p.Code, ["planTitle"] = p.Title, ["fullRub"] = p.Price, ["offerRub"] = p.Price * (100 - discount) / 100 });
        o["target"] = new JsonObject { ["planCode"] = target.Code, ["planTitle"] = target.Title, ["periods"] = periods };
        o["usesAllowed"] = allowed;
        o["usesLeft"] = allowed - (a == null ? 0 : a.OfferUses.GetValueOrDefault(c.Id));
        if (a == null) o["claimToken"] = c.ClaimToken;
        else o["offerToken"] = a.OfferTokens.TryGetValue(c.Id, out var token) ? token : a.OfferTokens[c.Id] = State.NewToken();
        return o;
    }

    // A public offer's claim token binds the campaign to the session's account.
    private Result Claim(HttpContext ctx, JsonObject json)
    {
        var a = Bearer(ctx); if (a == null) return Unauthorized();
        lock (_s.Lock)
        {
            var c = _s.Offer;
            if (c == null || c.ClaimToken != Str(json, "claimToken")) return Error(422, "claim_invalid", "no such claim");
            string refusal = OfferRefusal(c, null);
            if (refusal == "offer_expired") return Error(410, "claim_expired", "the offer has ended");
            if (refusal != null || OfferRefusal(c, a) != null) return Error(409, "claim_not_eligible", "the offer is not for this account");
            a.ClaimedOffers.Add(c.Id);
            return Json(new JsonObject { ["campaignId"] = c.Id });
        }
    }

    private Result Retention(HttpContext ctx)
    {
        var a = Bearer(ctx);
        lock (_s.Lock)
        {
            var offer = a == null ? null : OfferFor(_s.RetentionOffer, a);
            if (offer == null) return Json(new JsonObject { ["available"] = false, ["reason"] = a == null ? "no_account" : "no_offer", ["offer"] = null });
            var b = _s.RetentionOffer.Body;
            return Json(new JsonObject { ["available"] = true, ["reason"] = null, ["acceptLabel"] = b["acceptLabel"]?.DeepClone(), ["declineLabel"] = b["declineLabel"]?.DeepClone(), ["autoRenew"] = b["autoRenew"]?.DeepClone() ?? false, ["offer"] = offer });
        }
    }

    // The test's own call: the operator sets the account's gigabytes for this period (top-ups
    // start again; "limitGb":null is no limit, and 0 or less is refused as no usable limit).
    private Result SetTraffic(string accountId, JsonObject json)
    {
        if ((int?)json["limitGb"] <= 0) return Error(400, "bad_limit", "limitGb must be above 0, or null for no limit");
        lock (_s.Lock)
        {
            if (!_s.ById.TryGetValue(accountId, out var a)) return Error(404, "not_found", "no such account");
            a.RollTraffic();
            a.TrafficGb = (int?)json["limitGb"]; a.TopupGb = 0;
            a.TrafficResetAt ??= DateTime.UtcNow.AddMonths(1);
            a.SubRev++;
            return Json(new JsonObject { ["trafficUsedBytes"] = a.UpBytes + a.DownBytes, ["trafficLimitGb"] = a.LimitGb, ["trafficResetAt"] = Iso(a.TrafficResetAt) });
        }
    }

    private Result PayPage(string id)
    {
        lock (_s.Lock)
        {
            if (!_s.Payments.TryGetValue(id, out var p)) return Text("no such payment", status: 404);
            p.OpenedAt ??= DateTime.UtcNow; p.OpenCount++;
            return Text($"<html><body><h1>Оплата {p.AmountRub} ₽</h1><p>{p.PlanTitle}: платёж {p.Id} ожидает оплаты.</p><p>Это стенд: платёжной службы здесь нет.</p></body></html>", "text/html; charset=utf-8");
        }
    }

    // The test's own call: the payment service reports the payment paid.
    private Result MarkPaid(string id)
    {
        lock (_s.Lock)
        {
            if (!_s.Payments.TryGetValue(id, out var p)) return Error(404, "not_found", "no such payment");
            if (p.Status == "succeeded") return Json(new JsonObject { ["status"] = p.Status });
            p.Status = "succeeded"; p.PaidAt = DateTime.UtcNow;
            var a = _s.ById[p.AccountId];
            var plan = State.Plans.FirstOrDefault(x => x.Code == p.PlanCode);
            if (p.OfferCampaign != null) a.OfferUses[p.OfferCampaign] = a.OfferUses.GetValueOrDefault(p.OfferCampaign) + 1;
            a.TopupGb += State.Topups.FirstOrDefault(t => t.Code == p.PlanCode).Gb;
            if (plan.Code != null)
            {
                var change = PlanChange(a, plan.PlanCode);
                // A renewal keeps the traffic period; a new plan starts one with its gigabytes.
                if ((string)change["kind"] == "same") a.TrafficGb = plan.Gb;
                else a.StartTraffic(plan.Gb, DateTime.UtcNow.AddMonths(1));
                DateTime from = a.Active && !a.IsTrial ? a.ExpireAt.Value : DateTime.UtcNow;
                if ((string)change["kind"] is "upgrade" or "downgrade") from = DateTime.UtcNow.AddDays((int)change["convertedDays"]);
                if (p.AutoRenew && a.Cards.Count == 0)
                    a.Cards.Add(new JsonObject { ["id"] = a.Cards.Count + 1, ["kind"] = "card", ["isDefault"] = true, ["brand"] = "VISA", ["last4"] = "4242", ["expMonth"] = 12, ["expYear"] = DateTime.UtcNow.Year + 3 });
                a.ExpireAt = from.AddMonths(plan.Months);
                a.Status = "active"; a.IsTrial = false; a.PlanCode = plan.Code; a.PlanTitle = plan.Title; a.DeviceLimit = plan.Devices; a.AutoRenew = p.AutoRenew;
            }
            a.SubRev++;
            return Json(new JsonObject { ["status"] = p.Status });
        }
    }

    private Result PayStatus(HttpContext ctx, string id)
    {
        var a = Bearer(ctx); if (a == null) return Unauthorized();
        lock (_s.Lock)
        {
            if (!_s.Payments.TryGetValue(id, out var p) || p.AccountId != a.Id) return Error(404, "not_found", "no such payment");
            return Json(new JsonObject { ["status"] = p.Status, ["expireAt"] = Iso(a.ExpireAt), ["autoRenew"] = a.AutoRenew, ["amountRub"] = p.AmountRub, ["confirmationOpenedAt"] = Iso(p.OpenedAt), ["confirmationOpenCount"] = p.OpenCount, ["confirmationReturnedAt"] = null });
        }
    }

    private Result PaymentsList(HttpContext ctx)
    {
        var a = Bearer(ctx); if (a == null) return Unauthorized();
        var list = new JsonArray();
        // Pages of ten, newest first; the cursor is where the next page starts.
        int.TryParse(ctx.Request.Query["cursor"], out int start);
        int total;
        lock (_s.Lock)
        {
            total = a.Payments.Count;
            foreach (var id in Enumerable.Reverse(a.Payments).Skip(start).Take(10))
            {
                var p = _s.Payments[id];
                list.Add(new JsonObject { ["id"] = p.Id, ["kind"] = p.Kind, ["status"] = p.Status, ["planTitle"] = p.PlanTitle, ["amountRub"] = p.AmountRub, ["discountRub"] = p.DiscountRub, ["refundedAmountRub"] = 0, ["refundPending"] = false, ["createdAt"] = Iso(p.CreatedAt), ["paidAt"] = Iso(p.PaidAt), ["periodCode"] = p.PlanCode?.Split('_').Last() });
            }
        }
        bool more = start + 10 < total;
        return Json(new JsonObject { ["hasMore"] = more, ["nextCursor"] = more ? (start + 10).ToString() : null, ["payments"] = list });
    }

    private Result AppDevices(HttpContext ctx)
    {
        var a = Bearer(ctx); if (a == null) return Unauthorized();
        string me = Hwid(ctx);
        var list = new JsonArray();
        lock (_s.Lock)
            foreach (var d in a.Devices)
                list.Add(new JsonObject { ["publicId"] = "d" + d.GetHashCode().ToString("x"), ["appBuild"] = "legacy", ["osName"] = "Windows", ["osVersion"] = "10.0", ["appOnline"] = d == me, ["lastSeenAt"] = Iso(DateTime.UtcNow), ["isCurrent"] = d == me, ["platform"] = "windows", ["deviceName"] = DeviceName(d), ["vpnDeviceId"] = "v" + d.GetHashCode().ToString("x"), ["firstSeenAt"] = Iso(DateTime.UtcNow) });
        return Json(new JsonObject { ["truncated"] = false, ["onlineWindowS"] = 300, ["devices"] = list });
    }

    private Result ChatMessages(HttpContext ctx)
    {
        var a = Bearer(ctx); if (a == null) return Unauthorized();
        int.TryParse(ctx.Request.Query["afterId"], out int after);
        lock (_s.Lock)
            return Json(new JsonObject
            {
                ["messages"] = new JsonArray(a.Chat.Where(m => (int)m["id"] > after).Select(m => (JsonNode)m.DeepClone()).ToArray()),
                ["gate"] = new JsonObject { ["blocked"] = false, ["allowRead"] = true, ["rev"] = 1 },
            });
    }

    private Result ChatSend(HttpContext ctx, JsonObject json)
    {
        var a = Bearer(ctx); if (a == null) return Unauthorized();
        string text = Str(json, "text") ?? "";
        if (text.Length > 2000) return Error(422, "validation", "text too long");
        lock (_s.Lock)
        {
            int id = _s.NextMessageId++;
            var attachments = new JsonArray();
            var files = new JsonArray();
            if (json["attachmentIds"] is JsonArray ids)
                foreach (var node in ids)
                {
                    string att = node?.ToString();
                    if (att == null || !_s.Attachments.TryGetValue(att, out var f)) return Error(400, "bad_file", "unknown attachment " + att);
                    if (f.Mime.StartsWith("image/")) attachments.Add(new JsonObject { ["kind"] = "image", ["id"] = att, ["bytes"] = f.Bytes.Length, ["mime"] = f.Mime, ["width"] = 0, ["height"] = 0 });
                    else files.Add(new JsonObject { ["kind"] = "file", ["id"] = att, ["name"] = f.Name, ["mime"] = f.Mime, ["bytes"] = f.Bytes.Length, ["available"] = true });
                }
            string ts = Iso(DateTime.UtcNow);
            a.Chat.Add(new JsonObject { ["id"] = id, ["author"] = "user", ["text"] = text, ["ts"] = ts, ["attachments"] = attachments, ["files"] = files });
            Console.WriteLine($"[support] account {a.Id} ({a.SupportCode}) wrote: {text}");
            return Json(new JsonObject { ["id"] = id, ["ts"] = ts });
        }
    }

    // The test's own call: a support agent answers in the account's chat (text, up to 3 actions).
    private Result SupportReply(string accountId, JsonObject json)
    {
        lock (_s.Lock)
        {
            if (!_s.ById.TryGetValue(accountId, out var a)) return Error(404, "not_found", "no such account");
            int id = _s.NextMessageId++;
            string ts = Iso(DateTime.UtcNow);
            a.Chat.Add(new JsonObject { ["id"] = id, ["author"] = "support", ["text"] = Str(json, "text") ?? "", ["ts"] = ts, ["attachments"] = new JsonArray(), ["files"] = new JsonArray(), ["actions"] = json["actions"]?.DeepClone() ?? new JsonArray() });
            return Json(new JsonObject { ["id"] = id, ["ts"] = ts });
        }
    }

    private async Task<Result> Upload(HttpContext ctx)
    {
        var a = Bearer(ctx); if (a == null) return Unauthorized();
        if (ctx.Request.ContentLength > 20 * 1024 * 1024) return Error(413, "too_large", "file too large");
        var form = await ctx.Request.ReadFormAsync();
        var file = form.Files.FirstOrDefault();
        if (file == null || file.Length == 0) return Error(400, "bad_file", "no file part");
        var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        string mime = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType;
        string id = _s.NewId("att_");
        lock (_s.Lock) _s.Attachments[id] = (mime, file.FileName, ms.ToArray());
        return Json(new JsonObject { ["id"] = id, ["kind"] = mime.StartsWith("image/") ? "image" : "file", ["name"] = file.FileName, ["mime"] = mime, ["bytes"] = ms.Length, ["width"] = 0, ["height"] = 0 });
    }

    private async Task<Result> Heartbeat(HttpContext ctx, JsonObject json)
    {
        var a = Bearer(ctx);
        int.TryParse(ctx.Request.Query["wait"], out int wait);
        int seen;
        lock (_s.Lock) seen = a?.SubRev ?? 0;
        // A long poll: the answer comes early when the account changes.
        for (int waited = 0; a != null && waited < Math.Min(wait, 25) * 1000; waited += 250)
        {
            lock (_s.Lock) if (a.SubRev != seen) break;
            await Task.Delay(250);
        }
        int unread;
        int? lastSupportId;
        JsonNode broadcasts, serviceNotices, offerId;
        bool trialOffer;
        string hwid = Hwid(ctx), version = ReleaseVersion();
        lock (_s.Lock)
        {
            offerId = a == null ? null : OfferFor(_s.Offer, a)?["campaignId"]?.DeepClone();
            // The trial is on offer while this device has not had it.
            trialOffer = hwid.Length > 0 && !_s.TrialByDevice.ContainsKey(hwid);
            var answers = a == null ? new List<int>() : a.Chat.Where(m => (string)m["author"] == "support").Select(m => (int)m["id"]).ToList();
            unread = answers.Count(id => id > a.ChatReadId);
            lastSupportId = answers.Count == 0 ? null : answers.Max();
            broadcasts = _s.Broadcasts.DeepClone(); serviceNotices = _s.ServiceNotices.DeepClone();
        }
        var o = new JsonObject
        {
            ["questRev"] = 1, ["bypassRev"] = "2026-12-01a", ["ipRangesRev"] = "r-2026-12-01", ["offerId"] = offerId,
            ["trialOffer"] = trialOffer, ["debugLog"] = false,
            // The release the manifest publishes.
            ["update"] = version == null ? null : new JsonObject
            {
                ["version"] = version,
                ["mandatory"] = Environment.GetEnvironmentVariable("SYLEVIK_STANDIN_UPDATE_MANDATORY") == "1",
            },
            ["notices"] = new JsonObject { ["supportUnread"] = unread, ["supportLastMessageId"] = lastSupportId, ["offerPending"] = offerId != null, ["offerCampaignId"] = offerId?.DeepClone() },
            ["serviceNotices"] = serviceNotices, ["broadcasts"] = broadcasts,
            ["supportGate"] = new JsonObject { ["blocked"] = false, ["allowRead"] = true, ["title"] = null, ["message"] = null, ["until"] = null, ["rev"] = 1 },
            ["nextS"] = 60,
        };
        if (a != null) lock (_s.Lock) o["subRev"] = a.SubRev;
        return Json(o);
    }

    private Result Quest(HttpContext ctx)
    {
        // Bearer optional (API.md): a signed-out user sees the campaign, open to join once signed in.
        var a = Bearer(ctx);
        lock (_s.Lock) return Json(QuestJson(a));
    }

    // The campaign that runs: the review quest, or "days for friends" when
    // SYLEVIK_STANDIN_QUEST=q_friends.
    private static JsonObject QuestJson(Account a) => new JsonObject
    {
        ["quest"] = Environment.GetEnvironmentVariable("SYLEVIK_STANDIN_QUEST") == "q_friends" ? new JsonObject
        {
            ["id"] = "q_friends", ["rev"] = 1, ["status"] = "active", ["tab"] = true, ["tabTitle"] = "Дни за друзей", ["title"] = "Дни за друзей",
            ["reward"] = "7 дней за каждого друга", ["intro"] = "Приглашайте друзей в Sylevik: за каждого друга, который подключится, вы получите дни подписки.",
            ["cta"] = new JsonObject { ["start"] = new JsonObject { ["text"] = "Показать мою ссылку" } },
        } : new JsonObject
        {
            ["id"] = "q_review", ["rev"] = 1, ["status"] = "active", ["tab"] = true, ["tabTitle"] = "Задание", ["endsAt"] = "2027-12-31T00:00:00Z", ["slotsLeft"] = 37,
            ["title"] = "Отзыв о Sylevik", ["reward"] = "30 дней бесплатно", ["intro"] = "Расскажите о Sylevik и получите месяц.", ["task"] = "Опубликуйте отзыв и пришлите ссылку.",
            ["links"] = new JsonArray(), ["form"] = new JsonObject { ["fields"] = new JsonArray(new JsonObject { ["key"] = "url", ["kind"] = "url", ["label"] = "Ссылка на отзыв", ["required"] = true, ["placeholder"] = "https://", ["maxLen"] = 500 }) },
        },
        ["participation"] = a == null ? new JsonObject { ["state"] = "available", ["attempt"] = 1 } : new JsonObject { ["state"] = a.QuestState, ["attempt"] = a.QuestAttempt, ["report"] = a.QuestReport?.DeepClone() },
    };

    private Result QuestAction(HttpContext ctx, string action, JsonObject json)
    {
        var a = Bearer(ctx); if (a == null) return Unauthorized();
        lock (_s.Lock)
        {
            if (action == "start")
            {
                if (a.QuestState != "available") return Error(409, "state_changed", "already started");
                a.QuestState = "started"; a.QuestAttempt = 1;
            }
            else if (action == "submit")
            {
                if (a.QuestState != "started") return Error(409, "state_changed", "not started");
                string url = json["values"]?["url"]?.ToString();
                if (string.IsNullOrEmpty(url) || !url.StartsWith("https://")) return Error(422, "validation", "bad report", new JsonObject { ["fields"] = new JsonObject { ["url"] = "Нужна ссылка https://" } });
                a.QuestState = "submitted"; a.QuestReport = (JsonObject)json["values"].DeepClone();
            }
            else return Error(404, "quest_not_found", action);
            return Json(QuestJson(a));
        }
    }

    private Result ReferralClaim(HttpContext ctx, JsonObject json)
    {
        var a = Bearer(ctx); if (a == null) return Unauthorized();
        string code = (Str(json, "code") ?? "").Trim().ToUpperInvariant();
        lock (_s.Lock)
        {
            if (code.Length < 4) return Error(400, "bad_code", "bad code");
            var inviter = _s.ById.Values.FirstOrDefault(x => x.ReferralCode == code);
            if (inviter == null) return Error(404, "code_not_found", "no such code");
            if (inviter == a) return Error(409, "self_invite", "own code");
            if (a.InvitedBy != null) return Error(409, "already_bound", "already bound");
            a.InvitedBy = inviter.Id;
            return Json(new JsonObject { ["ok"] = true });
        }
    }

    // The feed: its own slide, then the slides a test's own call published.
    private JsonObject Promos()
    {
        var slides = new JsonArray(new JsonObject
        {
            ["id"] = "family", ["ver"] = 1, ["kind"] = "card", ["style"] = "gift", ["icon"] = "devices",
            ["title"] = "Семейная подписка", ["text"] = "До пяти устройств в одной подписке.",
            ["action"] = new JsonObject { ["type"] = "screen", ["screen"] = "plans" },
        });
        lock (_s.Lock)
        {
            foreach (var slide in _s.PromoSlides) slides.Add(slide.DeepClone());
            return new JsonObject { ["rev"] = _s.PromoRev, ["ttlS"] = 3600, ["autoplayS"] = 0, ["slides"] = slides };
        }
    }

    private static JsonObject Doc(string id, string title, params JsonObject[] blocks) => new JsonObject { ["id"] = id, ["ver"] = 1, ["kind"] = "system", ["muteable"] = false, ["title"] = title, ["blocks"] = new JsonArray(blocks) };

    private static JsonObject Content() => new JsonObject
    {
        ["rev"] = 1, ["ttlS"] = 21600,
        ["docs"] = new JsonObject
        {
            ["tg"] = Doc("d:1", "Прокси для Telegram", new JsonObject { ["id"] = "lead", ["kind"] = "lead", ["text"] = "Telegram может ходить через Sylevik." }, new JsonObject { ["id"] = "steps", ["kind"] = "steps", ["items"] = new JsonArray("Откройте Telegram", "Нажмите «Добавить прокси»") }, new JsonObject { ["id"] = "add", ["kind"] = "button", ["style"] = "primary", ["label"] = "Добавить прокси", ["action"] = "tg_add_proxy" }),
            ["device2"] = Doc("d:2", "Второе устройство", new JsonObject { ["id"] = "lead", ["kind"] = "lead", ["text"] = "Подключите телефон по ключу из профиля." }),
            ["site"] = Doc("d:3", "Сайт", new JsonObject { ["id"] = "text", ["kind"] = "text", ["text"] = "Личный кабинет — на сайте." }, new JsonObject { ["id"] = "open", ["kind"] = "button", ["style"] = "secondary", ["label"] = "Открыть сайт", ["action"] = "open_url", ["url"] = "https://sylevik.example/" }),
            ["legal_offer"] = Doc("d:4", "Публичная оферта", new JsonObject { ["id"] = "t", ["kind"] = "text", ["text"] = "Текст оферты." }),
            ["legal_privacy"] = Doc("d:5", "Политика конфиденциальности", new JsonObject { ["id"] = "t", ["kind"] = "text", ["text"] = "Текст политики." }),
        },
        ["feed"] = new JsonArray(new JsonObject
        {
            ["id"] = "d:14", ["ver"] = 1, ["title"] = "Добро пожаловать", ["tone"] = "normal", ["createdAt"] = "2026-12-01T00:00:00Z", ["dismissible"] = true,
            ["blocks"] = new JsonArray(new JsonObject { ["kind"] = "text", ["text"] = "Sylevik защищает соединение одним нажатием." }, new JsonObject { ["kind"] = "button", ["label"] = "Тарифы", ["style"] = "primary", ["action"] = "open_plans" }),
        }),
    };

    private static JsonObject Bypass() => new JsonObject
    {
        ["listVersion"] = "2026-12-01a", ["ttlSeconds"] = 21600, ["updatedAt"] = "2026-12-01T00:00:00Z",
        ["entries"] = new JsonArray(
            new JsonObject { ["domain"] = "sberbank.ru", ["match"] = "suffix", ["category"] = "bank" },
            new JsonObject { ["domain"] = "gosuslugi.ru", ["match"] = "suffix", ["category"] = "gov" },
            new JsonObject { ["domain"] = "ozon.ru", ["match"] = "suffix", ["category"] = "shop" }),
        ["apps"] = new JsonArray(),
        ["keep"] = new JsonArray(),
    };
}
