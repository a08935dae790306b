/*
 * Declares the account service contract for visitor login, user lookup and code redemption, along
 * with its credential and error types. Implementers must supply the three core calls, while the
 * alpha key and token members have defaults.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DorreRio.App.Models;

namespace DorreRio.App.Services;

public sealed record ApiCredentials(string AppId, string AppSecret);

public sealed class AccountApiException(string message) : Exception(message);

public interface IAccountApi
{
    Task<UserAccount> LoginVisitorAsync(string deviceId, CancellationToken cancellationToken);
    Task<UserAccount> GetUserAsync(int userId, CancellationToken cancellationToken);
    Task<RedemptionResult> RedeemAsync(int userId, string redemptionCode, CancellationToken cancellationToken);

    Task<AlphaApiKey?> GetAlphaKeyAsync(string deviceId, CancellationToken cancellationToken)
        => Task.FromResult<AlphaApiKey?>(null);
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
        => Task.FromException<string>(new AccountApiException("账号鉴权尚未就绪，请稍后重试。"));
    Task<string> RefreshAccessTokenAsync(string invalidToken, CancellationToken cancellationToken)
        => GetAccessTokenAsync(cancellationToken);
}
