/*
 * Keeps the signed-in account and device identity in memory. They are backed by a JSON snapshot
 * that AccountStore writes through a temp file and a rename. OpenAsync must run first: it reuses
 * the cached user when the stored identity matches the resolved one, and otherwise logs in as a
 * visitor and saves. RefreshAsync and RedeemAsync need Current and Identity to be set by then.
 * These three methods take turns on one semaphore, so snapshot writes never interleave. The token
 * and chat helpers recheck that the account did not change while they awaited.
 */
using DorreRio.App.Models;

namespace DorreRio.App.Services;

using System.Text.Json;
using System.Threading;

public sealed class AccountStore
{
    public AccountStore(string root)
    {
        FilePath = Path.Combine(root, "account.json");
    }

    public string FilePath { get; }

    /// <summary>
    /// A missing file returns (null, null), so a first run shows no message. A snapshot that fails
    /// to parse, is not version 1, or has an invalid identity or user returns null plus a message
    /// for the caller.
    /// </summary>
    public (AccountSnapshot? Snapshot, string? Error) Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return (null, null);
            var snapshot = JsonSerializer.Deserialize<AccountSnapshot>(File.ReadAllText(FilePath));
            return snapshot is { Version: 1, Identity.IsValid: true, User.IsValid: true }
                ? (snapshot, null)
                : (null, "本地账号资料无法读取，已重新连接。");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return (null, "本地账号资料无法读取，已重新连接。");
        }
    }

    /// <summary>
    /// The snapshot is written to a uniquely named temp file and then moved over account.json, so a
    /// failed write leaves the previous file whole. It returns null on success or a message, and
    /// never throws for IO or access errors.
    /// </summary>
    public string? Save(AccountSnapshot snapshot)
    {
        var temp = $"{FilePath}.tmp-{Guid.NewGuid():N}";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }),
                new System.Text.UTF8Encoding(false));
            File.Move(temp, FilePath, overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "账号已连接，但账号资料保存失败，请检查文件访问权限。";
        }
        finally
        {
            // The temp file still exists only if the move did not happen. Failures while deleting
            // it are swallowed so they cannot replace the save result.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}

public sealed record AccountOpenResult(bool FromCache, string? Warning);

public sealed class AccountSession : IDisposable
{
    private AccountStore store;
    private IDeviceIdentityProvider identities;
    private IAccountApi api;
    private IStatisticsReporter? statistics;
    /// <summary>
    /// One permit makes OpenAsync, RefreshAsync and RedeemAsync run one at a time, so Current,
    /// Identity and the file change in a single order.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Holds 0 or 1, set by compare-exchange in RedeemAsync so that a second redemption fails at
    /// once instead of queuing on gate.
    /// </summary>
    private int redeeming;

    public AccountSession(AccountStore store, IDeviceIdentityProvider identities, IAccountApi api,
        IStatisticsReporter? statistics = null)
    {
        this.store = store;
        this.identities = identities;
        this.api = api;
        this.statistics = statistics;
    }

    /// <summary>
    /// The store and the statistics reporter share the same root folder.
    /// </summary>
    public static AccountSession CreateDefault(string root) =>
        new(new AccountStore(root), new DeviceIdentityProvider(),
            new AccountApi(), new StatisticsReporter(root));

    public bool IsRedeeming => Volatile.Read(ref redeeming) != 0;
    public UserAccount? Current { get; private set; }
    public DeviceIdentity? Identity { get; private set; }

    public async Task<AccountOpenResult> OpenAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Load does blocking file IO, so it runs on the thread pool. Its message is kept and
            // returned even when sign-in succeeds.
            var loaded = await Task.Run(store.Load, cancellationToken).ConfigureAwait(false);
            var identity = await identities.ResolveAsync(loaded.Snapshot?.Identity, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Identity = identity;
            // The cached user is reused only when the stored identity compares equal to the
            // resolved one; any other identity forces a fresh visitor login.
            if (loaded.Snapshot is { } cached && cached.Identity == identity)
            {
                Current = cached.User;
                RecordInstall();
                // The first value is true only on this cached path and false after a login.
                return new AccountOpenResult(true, loaded.Error);
            }
            var user = await api.LoginVisitorAsync(identity.DeviceId, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The response is checked before Current is assigned, so an incomplete user never
            // replaces session state.
            if (!user.IsValid) throw new AccountApiException("服务器返回的账号资料不完整，请重试。");
            Current = user;
            var save = await Task.Run(() => store.Save(new AccountSnapshot(1, identity, user)), cancellationToken).ConfigureAwait(false);
            RecordInstall();
            // A save failure message takes priority over the load message. Current is already set,
            // so the session still works when the disk write failed.
            return new AccountOpenResult(false, save ?? loaded.Error);
        }
        finally { gate.Release(); }
    }

    public async Task<string?> RefreshAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Current is null || Identity is null)
                throw new AccountApiException("用户信息获取失败，请重新连接账号。");
            var user = await api.GetUserAsync(Current.Id, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // A response for a different Id is rejected, so a refresh can never swap the signed-in
            // account.
            if (!user.IsValid || user.Id != Current.Id)
                throw new AccountApiException("服务器返回的账号不匹配，请重试。");
            Current = user;
            RecordInstall();
            // Returns the save message, or null when the snapshot was written.
            return await Task.Run(() => store.Save(new AccountSnapshot(1, Identity, user)), cancellationToken)
                .ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    public async Task<AccountRedemptionResult> RedeemAsync(string input, CancellationToken cancellationToken)
    {
        // Extraction runs before the flag and the gate, so empty input fails without touching any
        // state.
        var code = RedemptionRules.Extract(input);
        if (code.Length == 0)
            throw new AccountApiException("请输入兑换码");
        // The flag is taken before waiting on gate and cleared in the outer finally. This way any
        // exception, including cancellation while waiting, releases it.
        if (Interlocked.CompareExchange(ref redeeming, 1, 0) != 0)
            throw new AccountApiException("正在兑换，请勿重复提交。");
        try
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var account = Current;
                if (account is null || !account.IsValid || Identity is null)
                    throw new AccountApiException("用户信息获取失败，请重新连接账号。");
                var response = await api.RedeemAsync(account.Id, code, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                var tier = RedemptionRules.Tier(code);
                // The tier picks the field: Svip reads and updates VipExpiry, and every other tier
                // updates MembershipExpiry.
                var expiry = tier == MembershipTier.Svip ? response.VipExpiry : response.MembershipExpiry;
                // An expiry that does not parse aborts before Current changes. Local state
                // therefore never holds an unreadable date, even though the server call has
                // already returned.
                if (MembershipDisplay.ParseExpiry(expiry) is null)
                    throw new AccountApiException("兑换失败：返回的会员到期时间无效，请刷新会员信息确认结果。");
                Current = tier == MembershipTier.Svip
                    ? account with { VipExpiry = expiry }
                    : account with { MembershipExpiry = expiry };
                var storeWarning = await Task.Run(() => store.Save(new AccountSnapshot(1, Identity, Current)), cancellationToken)
                    .ConfigureAwait(false);
                // The statistics call is not awaited, so its outcome does not affect the
                // redemption result.
                if (statistics is not null) _ = statistics.RecordRedemptionAsync(Current, code);
                return new AccountRedemptionResult(tier, expiry, storeWarning);
            }
            finally { gate.Release(); }
        }
        finally { Volatile.Write(ref redeeming, 0); }
    }

    private void RecordInstall()
    {
        if (statistics is not null && Current is not null) _ = statistics.RecordInstallAsync(Current);
    }

    public Task<AlphaApiKey?> GetAlphaKeyAsync(string deviceId, CancellationToken cancellationToken) =>
        api.GetAlphaKeyAsync(deviceId, cancellationToken);

    /// <summary>
    /// Returns null unless the account is valid with a non-blank IdCode and the device is valid.
    /// The token delegate returns an empty string if the account or device changes before or after
    /// the request, so a token is never handed out for a different session.
    /// </summary>
    internal Recognition.NativeMembershipContext? NativeMembershipContext()
    {
        var account = Current;
        var device = Identity;
        if (account is null || !account.IsValid || string.IsNullOrWhiteSpace(account.IdCode)
            || device is null || !device.IsValid)
            return null;
        return new Recognition.NativeMembershipContext(account.Id, account.IdCode, device.DeviceId,
            async token =>
            {
                if (!Same()) return "";
                var value = await api.GetAccessTokenAsync(token).ConfigureAwait(false);
                return Same() ? value : "";
            }, Same);
        // Compares the live Current by Id and IdCode, and Identity by equality, against the values
        // captured when the context was built.
        bool Same() => Current?.Id == account.Id && Current?.IdCode == account.IdCode && Identity == device;
    }

    public async Task<CustomerChatIdentity?> GetChatIdentityAsync(CancellationToken cancellationToken)
    {
        var account = Current;
        if (account is null || !account.IsValid || string.IsNullOrWhiteSpace(account.IdCode))
            return null;
        var token = await api.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // The token is used only if IdCode did not change while it was fetched; the IdCode is
        // trimmed for the chat identity.
        return !string.IsNullOrWhiteSpace(token) && Current?.IdCode == account.IdCode
            ? new CustomerChatIdentity(account.IdCode.Trim(), token)
            : null;
    }

    public Task<string> RefreshChatTokenAsync(string invalidToken, CancellationToken cancellationToken) =>
        api.RefreshAccessTokenAsync(invalidToken, cancellationToken);

    public void Dispose()
    {
        statistics?.Dispose();
        // The api is disposed only when its implementation is disposable.
        if (api is IDisposable disposable) disposable.Dispose();
    }
}
