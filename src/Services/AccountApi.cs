/*
 * The account service over HTTP: visitor sign-in by device id, the user, redemption, the AI key
 * and access tokens. A refused request raises AccountApiException with the server's message, and a
 * network failure raises it with a message for the user. The access token is kept for the user
 * last signed in or looked up, until the caller reports it refused. The base address comes from
 * ServerAddress.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DorreRio.App.Models;

namespace DorreRio.App.Services;

/// <summary>
/// Base address of the maker's services. The environment variable DORRERIO_SERVER replaces every
/// fallback, so that runs and tests reach a server on this machine.
/// </summary>
public static class ServerAddress
{
    public static Uri Resolve(string fallback)
    {
        var value = Environment.GetEnvironmentVariable("DORRERIO_SERVER");
        var address = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        return new Uri(address.EndsWith('/') ? address : address + "/");
    }
}

public sealed class AccountApi : IAccountApi, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient client;
    private readonly bool ownsClient;
    private readonly ApiCredentials credentials;
    private readonly object gate = new();
    private int userId;
    private string? token;

    public AccountApi(HttpClient? client = null, ApiCredentials? credentials = null)
    {
        ownsClient = client is null;
        this.client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        this.client.BaseAddress ??= ServerAddress.Resolve("https://account.example/");
        this.credentials = credentials ?? AndroidApiCredentials.Value;
    }

    public async Task<UserAccount> LoginVisitorAsync(string deviceId, CancellationToken cancellationToken) =>
        Remember(await SendAsync<UserAccount>(HttpMethod.Post, "api/account/visitor", new { deviceId }, cancellationToken)
            .ConfigureAwait(false));

    public async Task<UserAccount> GetUserAsync(int userId, CancellationToken cancellationToken) =>
        Remember(await SendAsync<UserAccount>(HttpMethod.Get, $"api/account/users/{userId}", null, cancellationToken)
            .ConfigureAwait(false));

    public Task<RedemptionResult> RedeemAsync(int userId, string redemptionCode, CancellationToken cancellationToken) =>
        SendAsync<RedemptionResult>(HttpMethod.Post, $"api/account/users/{userId}/redeem", new { code = redemptionCode }, cancellationToken);

    /// <summary>A device without an AI key gets null.</summary>
    public async Task<AlphaApiKey?> GetAlphaKeyAsync(string deviceId, CancellationToken cancellationToken) =>
        await SendAsync<AlphaApiKey?>(HttpMethod.Get, "api/account/alpha-key?deviceId=" + Uri.EscapeDataString(deviceId),
            null, cancellationToken).ConfigureAwait(false);

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        int user;
        lock (gate)
        {
            if (token is not null) return token;
            user = userId;
        }
        if (user <= 0) throw new AccountApiException("账号鉴权尚未就绪，请稍后重试。");
        var issued = await SendAsync<TokenResponse>(HttpMethod.Post, "api/account/token",
            new { credentials.AppId, credentials.AppSecret, userId = user }, cancellationToken).ConfigureAwait(false);
        lock (gate)
        {
            if (userId == user) token = issued.Token;
        }
        return issued.Token;
    }

    public Task<string> RefreshAccessTokenAsync(string invalidToken, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            if (token == invalidToken) token = null;
        }
        return GetAccessTokenAsync(cancellationToken);
    }

    public void Dispose()
    {
        if (ownsClient) client.Dispose();
    }

    /// <summary>A different user drops the token issued for the previous one.</summary>
    private UserAccount Remember(UserAccount user)
    {
        lock (gate)
        {
            if (userId != user.Id) token = null;
            userId = user.Id;
        }
        return user;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);
        try
        {
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NoContent) return default!;
            if (!response.IsSuccessStatusCode)
            {
                var refusal = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
                throw new AccountApiException(refusal ?? "账号服务暂不可用，请稍后重试。");
            }
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new AccountApiException("服务器返回的账号资料不完整，请重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new AccountApiException("网络连接失败，请检查网络后重试。");
        }
    }

    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(error?.Message) ? null : error.Message;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private sealed record TokenResponse(string Token);
    private sealed record ErrorResponse(string? Message);
}
