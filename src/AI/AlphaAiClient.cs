/*
 * Posts form-encoded requests to an AI advice service and turns each JSON reply into an
 * AlphaResult, which ToHint maps to a hint. RequestAsync loops under one 30-second deadline shared
 * by all attempts. It retries once on a 503, and again after waiting out a 401 when the key has
 * the expected length. Every other outcome becomes a result kind instead of an exception. For the
 * landlord endpoint the reply's code is read as a bid; for other endpoints Recommendations parses
 * the action list, attaches win rates and keeps the best three.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DorreRio.App.Support;

namespace DorreRio.App.AI;

public sealed record AlphaResult(
    AlphaResultKind Kind,
    string? Action = null,
    int Bid = 0,
    double? LandlordWinRate = null,
    double? FarmerWinRate = null)
{
    /// <summary>
    /// Holds up to three parsed actions, those with the highest known win rate first; it stays
    /// empty for bid results and failures.
    /// </summary>
    public IReadOnlyList<AlphaRecommendation> Recommendations { get; init; } = [];
}

public sealed class AlphaAiClient : IAlphaAiClient, IDisposable
{
    public const string DefaultBaseUrl = "http://203.0.113.17:8888/";

    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient, so Dispose leaves a caller-supplied
    /// client open.
    /// </summary>
    private readonly bool _ownsHttp;
    /// <summary>
    /// Invoked anew on each use, so a changed key takes effect on the next attempt within the same
    /// request.
    /// </summary>
    private readonly Func<string> _key;
    /// <summary>
    /// Every wait in the retry loop goes through this, which defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public AlphaAiClient(Func<string> key, HttpClient? http = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _key = key;
        _ownsHttp = http is null;
        _http = http ?? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(2) });
        // The base address is set only if the client has none.
        _http.BaseAddress ??= Services.ServerAddress.Resolve(DefaultBaseUrl);
        // Request time limits come from the deadline token in RequestAsync rather than the client
        // timeout; only connecting has its own two-second cap.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        _delay = delay ?? ((delay, token) => Task.Delay(delay, token));
    }

    public async Task<AlphaResult> RequestAsync(string endpoint, IReadOnlyDictionary<string, string> fields, CancellationToken cancellationToken)
    {
        // The deadline spans all attempts and waits together, not each attempt separately.
        var timeout = DateTime.UtcNow.AddSeconds(30);
        var startupRetries = 0;
        while (true)
        {
            var remaining = timeout - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return new AlphaResult(AlphaResultKind.TimedOut);
            // Each attempt's token fires when the remaining time runs out or when the caller
            // cancels.
            using var attempt = new CancellationTokenSource(remaining);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(attempt.Token, cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.TryAddWithoutValidation("apikey", _key());
            // When the key does not have the expected length, the request carries an empty form
            // instead of the given fields.
            request.Content = new FormUrlEncodedContent(_key().Length == AlphaSupport.KeyLength ? fields : new Dictionary<string, string>());
            // Caller cancellation gives Canceled; deadline cancellation, network and I/O errors
            // give TimedOut; an inner protocol error gives Rejected; any other exception,
            // including malformed JSON, gives Failed.
            try
            {
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
                // startupRetries allows exactly one 503 retry after a two-second wait; a second
                // 503 is parsed like any other reply.
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable && startupRetries != 1)
                {
                    startupRetries = 1; await _delay(TimeSpan.FromSeconds(2), linked.Token).ConfigureAwait(false); continue;
                }
                var length = response.Content.Headers.ContentLength;
                // A missing Content-Length compares false here, so the text is checked again after
                // reading; over 64 KiB either way gives Invalid.
                if (length > 64 * 1024) return new AlphaResult(AlphaResultKind.Invalid);
                var text = await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
                if (text.Length > 64 * 1024) return new AlphaResult(AlphaResultKind.Invalid);
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                if (response.StatusCode == HttpStatusCode.OK && root.TryGetProperty("code", out var successCode))
                {
                    var recommendations = Recommendations(root);
                    // The bid must be a JSON number equal to 1, 2 or 3: 2.0 passes and is cast to
                    // 2, while 0 or 2.5 give Invalid. On other endpoints a missing or malformed
                    // action list gives Invalid, otherwise Action is the top recommendation.
                    return endpoint == "api/ai/can_be_landlord"
                        ? successCode.ValueKind == JsonValueKind.Number && successCode.TryGetDouble(out var bid) && bid is 1 or 2 or 3
                            ? new AlphaResult(AlphaResultKind.Success, Bid: (int)bid, LandlordWinRate: WinRate(root, "landlord_win_rate"), FarmerWinRate: WinRate(root, "farmer_win_rate"))
                            : new AlphaResult(AlphaResultKind.Invalid)
                        : recommendations is null ? new AlphaResult(AlphaResultKind.Invalid) : new AlphaResult(AlphaResultKind.Success, recommendations[0].Action) { Recommendations = recommendations };
                }
                // Error codes are read only from 400 replies on non-landlord endpoints, so a
                // landlord 400 ends as Invalid.
                if (response.StatusCode == HttpStatusCode.BadRequest && endpoint != "api/ai/can_be_landlord" && root.TryGetProperty("error_code", out var error) && error.ValueKind == JsonValueKind.Number && error.TryGetInt32(out var code))
                {
                    if (code == 40001) return new AlphaResult(AlphaResultKind.Rejected);
                    if (code == 401)
                    {
                        // A 401 with a wrongly sized key reports NoCredit at once; otherwise the
                        // loop waits and retries until the deadline.
                        if (_key().Length != AlphaSupport.KeyLength) return new AlphaResult(AlphaResultKind.NoCredit);
                        await AlphaRetry.WaitActiveAsync(linked.Token, _delay).ConfigureAwait(false);
                        if (DateTime.UtcNow >= timeout) return new AlphaResult(AlphaResultKind.TimedOut);
                        continue;
                    }
                    return new AlphaResult(AlphaResultKind.Unavailable);
                }
                return new AlphaResult(AlphaResultKind.Invalid);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return new AlphaResult(AlphaResultKind.Canceled); }
            catch (HttpRequestException rejected) when (rejected.InnerException is WebException { Status: WebExceptionStatus.ProtocolError }) { return new AlphaResult(AlphaResultKind.Rejected); }
            catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException or WebException) { return new AlphaResult(AlphaResultKind.TimedOut); }
            catch { return new AlphaResult(AlphaResultKind.Failed); }
        }
    }

    /// <summary>
    /// Only successes and non-landlord rejections produce a hint. A success with no recommendations
    /// falls back to one entry built from Action, or to an empty action if Action is null.
    /// </summary>
    public static AlphaHint? ToHint(string key, string endpoint, AlphaResult result) => result.Kind switch
    {
        AlphaResultKind.Success when endpoint == "api/ai/can_be_landlord" => Support.AlphaSupport.Landlord(key, result.Bid, result.LandlordWinRate, result.FarmerWinRate),
        AlphaResultKind.Success => Support.AlphaSupport.Advice(key, result.Recommendations.Count > 0 ? result.Recommendations : [new AlphaRecommendation(result.Action ?? "")]),
        AlphaResultKind.Rejected when endpoint != "api/ai/can_be_landlord" => Support.AlphaSupport.Status(key, "牌型错误"),
        _ => null
    };

    private static double? WinRate(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var rate) ? Support.AlphaSupport.ValidWinRate(rate) : null;
    /// <summary>
    /// Takes actions from result, or from best_action when result is absent or yields nothing.
    /// Rated actions sort ahead of unrated ones, then by rate descending, and the first three are
    /// kept: for A, B, C, D with B at 0.6 and D at 0.8, the result is D, B, A.
    /// </summary>
    private static IReadOnlyList<AlphaRecommendation>? Recommendations(JsonElement root)
    {
        var actions = root.TryGetProperty("result", out var value) ? ActionList(value) : null;
        if (actions is not { Count: > 0 }) actions = root.TryGetProperty("best_action", out var fallback) ? ActionList(fallback) : null;
        if (actions is not { Count: > 0 }) return null;
        var rates = new Dictionary<string, double?>(StringComparer.Ordinal);
        if (root.TryGetProperty("win_rates", out var values) && values.ValueKind == JsonValueKind.Array)
        {
            // Only two-element pairs whose first item is a string count; for a repeated action the
            // first rate is kept.
            foreach (var pair in values.EnumerateArray()) if (pair.ValueKind == JsonValueKind.Array && pair.GetArrayLength() == 2 && pair[0].ValueKind == JsonValueKind.String) rates.TryAdd(pair[0].GetString()!, WinRate(pair[1]));
        }
        return actions.Select(action => action with { WinRate = rates.GetValueOrDefault(action.Action) }).OrderByDescending(action => action.WinRate.HasValue).ThenByDescending(action => action.WinRate).Take(3).ToArray();
    }
    private static double? WinRate(JsonElement value) => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var rate) ? Support.AlphaSupport.ValidWinRate(rate) : null;
    private static IReadOnlyList<AlphaRecommendation>? ActionList(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0) return null;
        // An array whose first item is a string is taken as one action in the older single-action
        // shape rather than as a list.
        if (value[0].ValueKind == JsonValueKind.String)
        {
            return Action(value) is { } legacy ? new[] { legacy } : null;
        }
        var actions = new List<AlphaRecommendation>();
        foreach (var recommendation in value.EnumerateArray())
        {
            var action = Action(recommendation);
            // One malformed entry discards the whole list.
            if (action is null) return null;
            actions.Add(action);
        }
        return actions.ToArray();
    }
    private static AlphaRecommendation? Action(JsonElement value)
    {
        // An entry is an array of one or two items whose first item is the action string; any
        // second item is not read.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() is < 1 or > 2 || value[0].ValueKind != JsonValueKind.String) return null;
        var action = value[0].GetString()!;
        // Every character must belong to the allowed set, so an empty string passes.
        return action.Any(c => !"3456789TJQKA2XD".Contains(c)) ? null : new AlphaRecommendation(action);
    }
    public void Dispose() { if (_ownsHttp) _http.Dispose(); }
}
