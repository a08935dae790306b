/*
 * The customer chat service over HTTP: pages of a conversation after a time, sending a message and
 * submitting a complaint, each authenticated with the identity's access token. A refused token is
 * renewed once through the account session and the request is sent again with the new one.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DorreRio.App.Services;

public sealed class CustomerChatApi : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient client;
    private readonly bool ownsClient;
    private readonly Func<string, CancellationToken, Task<string>> renewToken;

    public CustomerChatApi(Func<string, CancellationToken, Task<string>> renewToken, HttpClient? client = null)
    {
        this.renewToken = renewToken;
        ownsClient = client is null;
        this.client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        this.client.BaseAddress ??= ServerAddress.Resolve("https://chat.example/");
    }

    /// <summary>Messages between the owner and the peer created after since (all when null), oldest first.</summary>
    public Task<CustomerChatPage> MessagesAsync(CustomerChatIdentity who, string peer, long? since, int page, int pageSize, CancellationToken token) =>
        SendAsync<CustomerChatPage>(who, () => new HttpRequestMessage(HttpMethod.Get,
            $"api/chat/messages?peer={Uri.EscapeDataString(peer)}&page={page}&pageSize={pageSize}" + (since is { } after ? $"&since={after}" : "")), token);

    public Task<CustomerChatRemoteMessage> SendAsync(CustomerChatIdentity who, string peer, string type, string content, CancellationToken token) =>
        SendAsync<CustomerChatRemoteMessage>(who, () => new HttpRequestMessage(HttpMethod.Post, "api/chat/messages")
        {
            Content = JsonContent.Create(new { peer, type, content }, options: JsonOptions),
        }, token);

    public Task SubmitComplaintAsync(CustomerChatIdentity who, string reason, CancellationToken token) =>
        SendAsync<JsonElement>(who, () => new HttpRequestMessage(HttpMethod.Post, "api/chat/complaints")
        {
            Content = JsonContent.Create(new { reason }, options: JsonOptions),
        }, token);

    public void Dispose()
    {
        if (ownsClient) client.Dispose();
    }

    private async Task<T> SendAsync<T>(CustomerChatIdentity who, Func<HttpRequestMessage> build, CancellationToken token)
    {
        var accessToken = who.Token;
        for (var attempt = 0; ; attempt++)
        {
            using var request = build();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await client.SendAsync(request, token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                accessToken = await renewToken(accessToken, token).ConfigureAwait(false);
                continue;
            }
            if (!response.IsSuccessStatusCode) throw new HttpRequestException("客服服务暂不可用，请稍后重试。", null, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, token).ConfigureAwait(false)
                ?? throw new InvalidDataException("客服服务返回了空内容。");
        }
    }
}
