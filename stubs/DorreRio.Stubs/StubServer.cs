/*
 * Stand-in for the maker's servers: the account service (visitor sign-in, users, redemption, the
 * AI key, access tokens), statistics, the platform list and the AI play service, kept in memory.
 * Redemption is billing, so every code is refused unless the test that started the server
 * registered it through StubState.RegisterCode; the AI key goes only to a user whose SVIP such a
 * code made active. The AI answers from the request alone: the smallest legal single, pair or
 * triple, or a pass.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorreRio.Stubs;

/// <summary>
/// Holds accounts, codes, tokens, AI keys, chat and statistics in memory in StubState, and
/// StubServer.Create maps HTTP routes onto it. A visitor is found by device id or else created;
/// each issued token maps to its user id, and the chat routes find their caller by that bearer
/// token. Redeeming removes the normalized code, so a code works once; one ending in svip extends
/// VipExpiry from the later of now and the current expiry, and any other extends MembershipExpiry.
/// The AI routes count each request, then need an apikey header matching a key from alpha-key,
/// which only a user with an unexpired VipExpiry gets.
/// </summary>
public sealed class StubUser
{
    public int Id { get; init; }
    public string Account { get; init; } = "";
    [JsonPropertyName("IDCode")]
    public string IdCode { get; init; } = "";
    public int AddedDays { get; set; }
    public string Devices { get; init; } = "";
    public string From { get; init; } = "visitor";
    public string LastLoginTime { get; set; } = "";
    public string? MembershipExpiry { get; set; }
    public string? VipExpiry { get; set; }
    public string Today { get; set; } = "";
}

public sealed record StubChatMessage(long Id, string From, string To, string Type, string Content, long CreatedAt);

/// <summary>What the stand-in holds. Only a test's own call registers redemption codes.</summary>
public sealed class StubState
{
    internal const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    private int nextUserId = 1000;
    internal readonly ConcurrentDictionary<int, StubUser> Users = new();
    internal readonly ConcurrentDictionary<string, int> Codes = new();
    internal readonly ConcurrentDictionary<string, int> Tokens = new();
    internal readonly ConcurrentDictionary<int, string> AlphaKeys = new();
    internal readonly List<StubChatMessage> Chat = [];
    internal readonly ConcurrentQueue<string> Complaints = new();
    public ConcurrentQueue<JsonElement> Statistics { get; } = new();

    public void RegisterCode(string code, int days) => Codes[Normalize(code)] = days;

    /// <summary>The platform list, as JSON; the program's bundled list unless a test sets another.</summary>
    public string PlatformsJson { get; set; } = File.Exists(Path.Combine(AppContext.BaseDirectory, "platforms.json"))
        ? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "platforms.json")) : "[]";

    public int AiRequests => aiRequests;
    private int aiRequests;
    internal void CountAiRequest() => Interlocked.Increment(ref aiRequests);

    internal static string Normalize(string code) => string.Concat(code.Where(c => !char.IsWhiteSpace(c))).ToLowerInvariant();

    internal static string Now() => DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);

    internal static DateTime? Parse(string? value) =>
        DateTime.TryParseExact(value, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? time : null;

    internal StubUser Visitor(string deviceId)
    {
        var user = Users.Values.FirstOrDefault(u => u.Devices == deviceId);
        if (user is null)
        {
            var id = Interlocked.Increment(ref nextUserId);
            user = Users.GetOrAdd(id, _ => new StubUser
            {
                Id = id,
                Account = "visitor_" + id,
                IdCode = "dr" + RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyz23456789", 8),
                Devices = deviceId,
            });
        }
        user.LastLoginTime = Now();
        user.Today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return user;
    }

    internal static string NewSecret(int length) => RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", length);
}

public static class StubServer
{
    public static WebApplication Create(string[] args, StubState state)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var refused = (string message, int status) => Results.Json(new { message }, statusCode: status);

        app.MapPost("api/account/visitor", (DeviceRequest request) =>
            string.IsNullOrWhiteSpace(request.DeviceId) ? refused("设备标识无效", 400) : Results.Json(state.Visitor(request.DeviceId)));

        app.MapGet("api/account/users/{id:int}", (int id) =>
            state.Users.TryGetValue(id, out var user) ? Results.Json(user) : refused("用户不存在", 404));

        app.MapPost("api/account/users/{id:int}/redeem", (int id, RedeemRequest request) =>
        {
            if (!state.Users.TryGetValue(id, out var user)) return refused("用户不存在", 404);
            var code = StubState.Normalize(request.Code ?? "");
            if (!state.Codes.TryRemove(code, out var days)) return refused("兑换码无效或已被使用", 400);
            var svip = code.EndsWith("svip", StringComparison.Ordinal);
            var current = StubState.Parse(svip ? user.VipExpiry : user.MembershipExpiry);
            var start = current is { } time && time > DateTime.Now ? time : DateTime.Now;
            var expiry = start.AddDays(days).ToString(StubState.TimeFormat, CultureInfo.InvariantCulture);
            if (svip) user.VipExpiry = expiry; else user.MembershipExpiry = expiry;
            user.AddedDays += days;
            return Results.Json(new { user.MembershipExpiry, user.VipExpiry, AddedDays = days, From = "code" });
        });

        app.MapGet("api/account/alpha-key", (string deviceId) =>
        {
            var user = state.Users.Values.FirstOrDefault(u => u.Devices == deviceId);
            if (user is null || StubState.Parse(user.VipExpiry) is not { } expiry || expiry <= DateTime.Now)
                return Results.NoContent();
            var key = state.AlphaKeys.GetOrAdd(user.Id, _ => StubState.NewSecret(32));
            return Results.Json(new { ApiKey = key, Expiration = user.VipExpiry });
        });

        app.MapPost("api/account/token", (TokenRequest request) =>
        {
            if (!state.Users.ContainsKey(request.UserId)) return refused("账号鉴权失败", 401);
            var token = StubState.NewSecret(40);
            state.Tokens[token] = request.UserId;
            return Results.Json(new { token });
        });

        app.MapPost("api/ai/can_be_landlord", (HttpRequest request) => Ai(request, state, form =>
        {
            // Jokers count two and each 2 counts one; the stronger the hand, the higher the bid.
            var hand = form["player_hand_cards"].ToString();
            var strength = hand.Count(c => c is 'X' or 'D') * 2 + hand.Count(c => c == '2');
            var landlord = Math.Min(0.9, 0.3 + strength * 0.1);
            return Results.Json(new { code = Math.Clamp(1 + strength / 2, 1, 3), landlord_win_rate = landlord, farmer_win_rate = 1 - landlord });
        }));
        app.MapPost("api/ai/v2/threedou/predict", (HttpRequest request) => Ai(request, state, Predict));
        app.MapPost("api/ai/v2/paodekuai/predict", (HttpRequest request) => Ai(request, state, Predict));

        // The chat: every conversation between an owner and a peer, by the owner's access token.
        StubUser? Caller(HttpRequest request) =>
            state.Tokens.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var id)
            && state.Users.TryGetValue(id, out var user) ? user : null;
        app.MapGet("api/chat/messages", (HttpRequest request, string peer, int page, int pageSize, long? since) =>
        {
            if (Caller(request) is not { } user) return refused("账号鉴权失败", 401);
            StubChatMessage[] messages;
            lock (state.Chat)
                messages = [.. state.Chat.Where(m => (m.From == user.IdCode && m.To == peer || m.From == peer && m.To == user.IdCode)
                    && (since is null || m.CreatedAt > since))];
            var items = messages.Skip((Math.Max(1, page) - 1) * pageSize).Take(pageSize);
            return Results.Json(new { items, total = messages.Length, pageIndex = page, pageSize });
        });
        app.MapPost("api/chat/messages", (HttpRequest request, ChatSend body) =>
        {
            if (Caller(request) is not { } user) return refused("账号鉴权失败", 401);
            if (string.IsNullOrWhiteSpace(body.Peer) || body.Type is not ("text" or "image") || string.IsNullOrEmpty(body.Content))
                return refused("消息无效", 400);
            lock (state.Chat)
            {
                // Times only go forward, so the order of a conversation is its order of arrival.
                var now = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), state.Chat.Count == 0 ? 0 : state.Chat[^1].CreatedAt + 1);
                var message = new StubChatMessage(state.Chat.Count + 1, user.IdCode, body.Peer, body.Type, body.Content, now);
                state.Chat.Add(message);
                return Results.Json(message);
            }
        });
        app.MapPost("api/chat/complaints", (HttpRequest request, ChatComplaint body) =>
        {
            if (Caller(request) is not { } user) return refused("账号鉴权失败", 401);
            state.Complaints.Enqueue(user.IdCode + ": " + body.Reason);
            return Results.Json(new { ok = true });
        });

        app.MapGet("api/platforms", () => Results.Text(state.PlatformsJson, "application/json"));

        app.MapPost("api/Statistics", (JsonElement body) =>
        {
            state.Statistics.Enqueue(body);
            return Results.Text("1");
        });

        return app;
    }

    private const string Ranks = "3456789TJQKA2XD";

    /// <summary>Checks the key, reads the form, and rejects a hand that holds unknown cards.</summary>
    private static async Task<IResult> Ai(HttpRequest request, StubState state, Func<IFormCollection, IResult> answer)
    {
        state.CountAiRequest();
        var key = request.Headers["apikey"].ToString();
        if (!state.AlphaKeys.Values.Contains(key)) return Results.Json(new { error_code = 401 }, statusCode: 400);
        var form = await request.ReadFormAsync();
        var hand = form["player_hand_cards"].ToString();
        if (hand.Length == 0 || hand.Any(c => !Ranks.Contains(c))) return Results.Json(new { error_code = 40001 }, statusCode: 400);
        return answer(form);
    }

    /// <summary>
    /// A card seen more often than the deck holds makes the state impossible. Otherwise the answer
    /// beats the last play with the smallest group of the same size, or leads the smallest single
    /// and pair; a pass is offered when following.
    /// </summary>
    private static IResult Predict(IFormCollection form)
    {
        var hand = form["player_hand_cards"].ToString();
        var actions = form["card_play_action_seq"].ToString().Split(',');
        var seen = hand + form["other_hand_cards"] + string.Concat(actions);
        if (seen.GroupBy(c => c).Any(group => group.Count() > (group.Key is 'X' or 'D' ? 1 : 4)))
            return Results.Json(new { error_code = 40001 }, statusCode: 400);
        var groups = hand.GroupBy(c => c).OrderBy(group => Ranks.IndexOf(group.Key)).ToArray();
        var last = actions.Reverse().Take(2).FirstOrDefault(action => action.Length > 0) ?? "";
        List<string> options = [];
        if (last.Length == 0)
        {
            options.Add(groups[0].Key.ToString());
            if (groups.FirstOrDefault(group => group.Count() >= 2) is { } pair) options.Add(new string(pair.Key, 2));
        }
        else
        {
            if (last.Distinct().Count() == 1 && groups.FirstOrDefault(group => group.Count() >= last.Length
                    && Ranks.IndexOf(group.Key) > Ranks.IndexOf(last[0])) is { } higher)
                options.Add(new string(higher.Key, last.Length));
            options.Add("");
        }
        var rates = options.Select((option, index) => new object[] { option, Math.Round(0.6 - index * 0.1 + option.Length / 100.0, 2) }).ToArray();
        return Results.Json(new { code = 0, result = rates, win_rates = rates });
    }

    private sealed record ChatSend(string? Peer, string? Type, string? Content);
    private sealed record ChatComplaint(string? Reason);
    private sealed record DeviceRequest(string? DeviceId);
    private sealed record RedeemRequest(string? Code);
    private sealed record TokenRequest(string? AppId, string? AppSecret, int UserId);
}
