/*
 * Runs the main window: it loads settings and the platform catalog, opens the account session, and
 * then handles page navigation, dialogs, saving and the start of capture. Account refreshes go
 * through a single in-flight task. A request that arrives while one is running either joins it or
 * queues one more pass, and a failed pass sets a one-shot retry timer. Membership expiry is
 * watched by a one-shot timer set for the nearest future expiry. That timer's callback is posted
 * to the dispatcher captured at construction, and version counters drop callbacks from timers that
 * have since been replaced. InitializeAsync must succeed first, because navigation, refresh,
 * redemption and capture all check IsReady and do nothing until then.
 */
using System.Reflection;
using System.Text.Json;
using DorreRio.App.Infrastructure;
using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.ViewModels;

/// <summary>
/// Must be constructed on the UI thread, because the constructor captures that thread's dispatcher,
/// and every timer callback is later posted to it.
/// </summary>
public sealed class ShellViewModel : ObservableObject, IDisposable
{
    public LocalStore Store { get; }
    public AlphaKeyManager AlphaKeys { get; }
    internal AccountSession Accounts => accounts;
    /// <summary>
    /// Cancelled only by Dispose. Every awaited account, store and platform call takes this token,
    /// so work that finishes after disposal ends as OperationCanceledException and is swallowed by
    /// the when-filtered catches.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    internal event Action? ContactRequested;
    public int CustomerUnreadCount
    {
        get => customerUnreadCount;
        internal set
        {
            // Set returns true only when the value actually changes, so the badge properties are
            // raised only then.
            if (Set(ref customerUnreadCount, value)) { Raise(nameof(HasCustomerUnread)); Raise(nameof(CustomerUnreadText)); }
        }
    }
    public bool HasCustomerUnread => CustomerUnreadCount > 0;
    /// <summary>
    /// Counts above 99 are capped for display: 150 shows as "99+", while 7 shows as "7".
    /// </summary>
    public string CustomerUnreadText => CustomerUnreadCount > 99 ? "99+" : CustomerUnreadCount.ToString();
    /// <summary>
    /// True only when the channel has a valid online contact id and that id differs from the
    /// signed-in user's trimmed IdCode.
    /// </summary>
    public bool HasOnlineCustomer => Channel.ValidOnlineCustomer is { } id && id != User?.IdCode?.Trim();
    public string CustomerContactName => HasOnlineCustomer ? "在线客服" : "微信客服";

    /// <summary>
    /// Only VipExpiry is checked. A null or unparsable value counts as no SVIP, and an expiry
    /// exactly equal to now already counts as expired.
    /// </summary>
    public bool HasActiveSvip
    {
        get
        {
            var expiry = MembershipDisplay.ParseExpiry(User?.VipExpiry);
            var now = accountClock.GetLocalNow().DateTime;
            return expiry is { } value && value > now;
        }
    }

    /// <summary>
    /// AI use counts as wanted when either the "ddz" or the "pdk" preference is true. A missing key
    /// reads as false through GetValueOrDefault.
    /// </summary>
    public Task CheckAlphaKeyAsync() => AlphaKeys.CheckAsync(accounts.Identity?.DeviceId,
        State.Game.AiPreferences.GetValueOrDefault("ddz") || State.Game.AiPreferences.GetValueOrDefault("pdk"),
        HasActiveSvip, accountClock.GetLocalNow().DateTime);
    /// <summary>
    /// Captured lazily from State and cached. InitializeAsync clears the cache after loading a new
    /// State, and Save recaptures it.
    /// </summary>
    public CardBarDisplaySettings DisplaySettings => displaySettings ??= CardBarDisplaySettings.Capture(State);
    public event Action<CardBarDisplaySettings>? DisplaySettingsSaved;
    public HomeViewModel Home { get; private set; } = null!;
    public object? Page { get => page; private set => Set(ref page, value); }
    public string Banner { get => banner; set { banner = value; Raise(); } }
    public bool IsLoading { get => loading; private set { Set(ref loading, value); Raise(nameof(IsReady)); } }
    /// <summary>
    /// Ready only once loading has finished with no startup error, so a failed start keeps the
    /// window not ready until Retry succeeds.
    /// </summary>
    public bool IsReady => !IsLoading && StartupError.Length == 0;
    public string StartupError { get => startupError; private set { Set(ref startupError, value); Raise(nameof(IsReady)); Raise(nameof(HasStartupError)); } }
    public bool HasStartupError => StartupError.Length > 0;
    internal Func<Task>? RecordingStart { get; set; }
    /// <summary>
    /// Refreshing StartCommand makes its can-execute state follow the capture-starting flag.
    /// </summary>
    public bool IsStartingCapture { get => startingCapture; internal set { if (Set(ref startingCapture, value)) Home?.StartCommand.Refresh(); } }
    public string LoadingMessage { get => loadingMessage; private set => Set(ref loadingMessage, value); }
    private string loadingMessage = "正在加载配置…";
    public ChannelConfig Channel { get; } = ChannelConfig.Load();
    public AppState State { get; private set; } = new();
    public IReadOnlyList<PlatformEntry> Platforms { get; private set; } = [];
    public UserAccount? User => user;
    public bool IsRefreshing => refreshing;
    public MembershipDisplay Membership => MembershipDisplay.For(user, accountClock.GetLocalNow().DateTime);
    public DialogViewModel? Dialog { get => dialog; private set => Set(ref dialog, value); }
    public string PageTitle => Page switch
    {
        HomeViewModel => "首页",
        SettingsViewModel => "设置",
        ExchangeViewModel => "兑换",
        PokerOrderViewModel => "自定义扑克牌顺序",
        HelpViewModel => "常见问题",
        PrivacyViewModel => "隐私政策",
        _ => "记牌精灵"
    };
    public string VersionText => "版本号: " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(2) ?? "1.0");
    public RelayCommand NavigateCommand { get; }
    public RelayCommand CloseDialogCommand { get; }
    public RelayCommand RetryCommand { get; }
    public RelayCommand ContactCommand { get; }
    public RelayCommand ShareCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand RefreshAccountCommand { get; }
    public RelayCommand CopyUserIdCommand { get; }
    /// <summary>
    /// Navigate pushes the page being left and Back pops it. Choosing home clears the whole stack.
    /// </summary>
    private readonly Stack<object> history = [];
    private string banner = "";
    private bool loading = true;
    private string startupError = "";
    /// <summary>
    /// Any of the session, clock and catalog may be passed in. When omitted, the defaults are built
    /// under store.Root and use the system clock.
    /// </summary>
    public ShellViewModel(LocalStore store, AccountSession? accounts = null, TimeProvider? timeProvider = null, IPlatformCatalog? platforms = null)
    {
        Store = store;
        this.accounts = accounts ?? AccountSession.CreateDefault(store.Root);
        AlphaKeys = new AlphaKeyManager(store.Root, this.accounts.GetAlphaKeyAsync);
        platformCatalog = platforms ?? new PlatformCatalog(new PlatformCache(store.Root));
        accountClock = timeProvider ?? TimeProvider.System;
        accountDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // A null command parameter navigates home.
        NavigateCommand = new(p => Navigate(p?.ToString() ?? "home"));
        CloseDialogCommand = new(_ => Dialog = null);
        // Disabled while initialization runs, so repeated clicks cannot start overlapping
        // attempts.
        RetryCommand = new(async _ => await InitializeAsync(), _ => !initializing && !disposed);
        RefreshAccountCommand = new(async _ => await RefreshAccountAsync(), _ => IsReady && !disposed);
        CopyUserIdCommand = new(_ =>
        {
            if (user is { IsValid: true })
                Copy(user.DisplayId, "复制成功");
        }, _ => user is { IsValid: true } && !disposed);
        ContactCommand = new(_ =>
        {
            // The online contact is used only when the id check passes and something has
            // subscribed to ContactRequested. Otherwise a dialog shows Channel.Wechat, and its
            // action closes the dialog and copies the value.
            if (Channel.ValidOnlineCustomer is { } customer && customer != user?.IdCode?.Trim() && ContactRequested is not null)
            {
                ContactRequested();
                return;
            }
            string wx = Channel.Wechat;
            Dialog = new DialogViewModel("联系客服", $"专属客服微信：{wx}", "复制微信号", () => { Dialog = null; Copy(wx, "微信号已复制"); }) { CenterBody = true };
        });
        ShareCommand = new(_ => Copy("https://share.example", "分享链接已复制"));
        BackCommand = new(_ => Back());
    }
    /// <summary>
    /// Returns at once when already running, disposed or already ready. A failure leaves
    /// StartupError set and IsReady false, which lets RetryCommand run the whole sequence again.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (initializing || disposed || IsReady)
            return;
        initializing = true;
        RetryCommand.Refresh();
        IsLoading = true; StartupError = "";
        try
        {
            LoadingMessage = "正在加载配置…";
            // The store is read on the thread pool so the UI thread stays responsive.
            State = await Task.Run(Store.Load, lifetime.Token);
            displaySettings = null;
            // The cached platform list is loaded only on the first pass that reaches this line.
            // Later retries reuse it.
            if (!platformCacheLoaded) { await platformCatalog.LoadCachedAsync(lifetime.Token); platformCacheLoaded = true; }
            Platforms = platformCatalog.Entries;
            // On a retry, the HomeViewModel from the earlier attempt dismisses its suggestions
            // before it is replaced.
            Home?.DismissSuggestions();
            Home = new(this);
            // Started at most once per instance and not awaited. Its result arrives later through
            // RefreshPlatformsAsync, and that may happen before or after startup finishes.
            platformRefresh ??= RefreshPlatformsAsync();
            LoadingMessage = "正在连接中…";
        var opened = await accounts.OpenAsync(lifetime.Token);
        lifetime.Token.ThrowIfCancellationRequested();
        // IsLoading must be cleared before Navigate, because Navigate returns without acting until
        // IsReady is true.
        user = accounts.Current; RaiseAccount(); IsLoading = false; ScheduleMembershipExpiry(); Navigate("home"); RefreshAccountCommand.Refresh();
        // The session's warning takes precedence over the store's. A platform warning is joined on
        // a new line, and nulls are dropped, so with only a platform warning the banner shows just
        // that text.
        var warning = opened.Warning ?? Store.LoadWarning;
        if (platformWarning is not null)
            warning = string.Join("\n", new[] { warning, platformWarning }.Where(w => w is not null));
        if (warning is not null)
            Banner = warning;
        // When the account came from cache, a background refresh is started without awaiting it.
        if (opened.FromCache)
            _ = RequestAccountRefreshAsync(AccountRefreshReason.Startup);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (disposed) return;
            // Account and device-identity errors show their own message. Any other failure shows a
            // generic message about loading local files.
            StartupError = ex is AccountApiException or DeviceIdentityException ? ex.Message : "本地资源或配置无法加载，请检查文件访问权限后重试。"; IsLoading = false;
        }
        finally { initializing = false; RetryCommand.Refresh(); }
    }
    public Task RefreshAccountAsync() => RequestAccountRefreshAsync(AccountRefreshReason.Manual);

    /// <summary>
    /// Reconciles the expiry timer first, because time may have passed while the window was in the
    /// background, and then asks for a refresh.
    /// </summary>
    public Task OnForegroundAsync()
    {
        if (!IsReady || disposed)
            return Task.CompletedTask;
        ReconcileMembershipExpiry();
        return RequestAccountRefreshAsync(AccountRefreshReason.Foreground);
    }

    public Task OnMembershipClockChangedAsync()
    {
        if (!IsReady || disposed)
            return Task.CompletedTask;
        // Refreshes only when the previously expected expiry has already passed. Otherwise the
        // reconcile simply rearms the timer.
        return ReconcileMembershipExpiry() ? RequestAccountRefreshAsync(AccountRefreshReason.Expired) : Task.CompletedTask;
    }

    public Task OnRedemptionSucceededAsync() => RequestAccountRefreshAsync(AccountRefreshReason.Redeemed);

    /// <summary>
    /// Only one refresh runs at a time, and callers arriving during it receive the running task.
    /// Only Foreground and Redeemed are queued for one more pass, with a later request overwriting
    /// an earlier one. Startup, Manual, Expired and Retry requests just join the current run.
    /// </summary>
    private Task RequestAccountRefreshAsync(AccountRefreshReason reason)
    {
        if (!IsReady || disposed)
            return Task.CompletedTask;
        var active = accountRefreshTask;
        if (active is not null)
        {
            if (reason is AccountRefreshReason.Foreground or AccountRefreshReason.Redeemed)
                nextAccountRefresh = reason;
            return active;
        }
        // Starting a new refresh makes any pending retry timer obsolete.
        CancelAccountRetry();
        // RunContinuationsAsynchronously keeps awaiting code from running inline while the finally
        // block below is still completing this task.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Stored before the run begins, so a request made during the run's first await sees it and
        // joins.
        accountRefreshTask = completion.Task;
        _ = RunAccountRefreshAsync(reason, completion);
        return completion.Task;
    }

    private async Task RunAccountRefreshAsync(AccountRefreshReason reason, TaskCompletionSource completion)
    {
        refreshing = true;
        Raise(nameof(IsRefreshing));
        try
        {
            var failed = false;
            while (true)
            {
                // Cleared at the start of each pass, so only requests that arrive during this pass
                // cause another pass.
                nextAccountRefresh = null;
                failed = false;
                try
                {
                    var warning = await accounts.RefreshAsync(lifetime.Token);
                    lifetime.Token.ThrowIfCancellationRequested();
                    user = accounts.Current;
                    // The banner is cleared only if it still shows this refresh's earlier error,
                    // which leaves any newer message in place.
                    if (accountRefreshError is not null && Banner == accountRefreshError) Banner = "";
                    accountRefreshError = null;
                    if (warning is not null) Banner = warning;
                    ScheduleMembershipExpiry();
                    RaiseAccount();
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    if (disposed)
                        return;
                    failed = true;
                    accountRefreshError = (ex is AccountApiException ? ex.Message : "会员信息刷新失败，请重试。") + " 已显示上次保存的信息。";
                    Banner = accountRefreshError;
                }
                if (disposed)
                    return;
                if (nextAccountRefresh is not { } queued)
                    break;
                reason = queued;
            }
            // Only the outcome of the final pass counts. A failed Retry pass schedules nothing
            // further, so automatic retries stop after one attempt until some other refresh is
            // requested.
            if (failed && reason != AccountRefreshReason.Retry)
                ScheduleAccountRetry();
        }
        finally
        {
            refreshing = false;
            // Cleared before completion, so a caller that requests again from its continuation
            // starts a fresh run instead of joining this one.
            accountRefreshTask = null;
            if (!disposed)
                Raise(nameof(IsRefreshing));
            // The task always completes successfully, even after failure or cancellation, so
            // awaiting callers never observe an exception.
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Reports whether the previously scheduled expiry has already passed, then rearms the timer
    /// from the current user and republishes account state.
    /// </summary>
    private bool ReconcileMembershipExpiry()
    {
        var expired = nextMembershipExpiry is { } value && value <= accountClock.GetLocalNow().DateTime;
        ScheduleMembershipExpiry();
        RaiseAccount();
        return expired;
    }

    private void ScheduleMembershipExpiry()
    {
        membershipExpiryTimer?.Dispose();
        membershipExpiryTimer = null;
        // Bumping the version invalidates callbacks from older timers that may already be queued
        // on the dispatcher.
        var version = ++membershipTimerVersion;
        var now = accountClock.GetLocalNow().DateTime;
        // Picks the nearest expiry still in the future. A null expiry compares false against now
        // and drops out. For example, a membership ending tomorrow and a VIP that ended yesterday
        // yield tomorrow.
        nextMembershipExpiry = new[] { MembershipDisplay.ParseExpiry(user?.MembershipExpiry), MembershipDisplay.ParseExpiry(user?.VipExpiry) }
            .Where(expiry => expiry > now)
            .Order()
            .FirstOrDefault();
        if (nextMembershipExpiry is not { } expiry || disposed)
            return;
        var delay = expiry - now;
        // Capped at 30 days. When a capped timer fires before the real expiry,
        // OnMembershipClockChangedAsync finds nothing expired and the reconcile rearms the timer
        // for the remaining time.
        if (delay > TimeSpan.FromDays(30))
            delay = TimeSpan.FromDays(30);
        // One-shot timer, because the period is infinite.
        membershipExpiryTimer = accountClock.CreateTimer(_ => DispatchAccountTimer(() =>
        {
            if (version == membershipTimerVersion)
                _ = OnMembershipClockChangedAsync();
        }), null, delay, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void ScheduleAccountRetry()
    {
        CancelAccountRetry();
        // Captures the version just bumped by CancelAccountRetry, so cancelling again makes this
        // callback a no-op.
        var version = accountRetryVersion;
        accountRetryTimer = accountClock.CreateTimer(_ => DispatchAccountTimer(() =>
        {
            if (version == accountRetryVersion)
                _ = RequestAccountRefreshAsync(AccountRefreshReason.Retry);
        }), null, AccountRetryDelay, System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Skips dispatching when the dispatcher is shutting down. The posted action checks disposed
    /// again, because disposal can happen between posting the action and running it.
    /// </summary>
    private void DispatchAccountTimer(Action callback)
    {
        if (accountDispatcher.HasShutdownStarted || accountDispatcher.HasShutdownFinished)
            return;
        _ = accountDispatcher.BeginInvoke(() => { if (!disposed) callback(); });
    }

    private void CancelAccountRetry()
    {
        accountRetryVersion++;
        accountRetryTimer?.Dispose();
        accountRetryTimer = null;
    }

    /// <summary>
    /// Invalidates and disposes both timers and drops any queued extra pass. It is used only on
    /// disposal.
    /// </summary>
    private void StopAccountRefresh()
    {
        membershipTimerVersion++;
        membershipExpiryTimer?.Dispose();
        membershipExpiryTimer = null;
        nextMembershipExpiry = null;
        CancelAccountRetry();
        nextAccountRefresh = null;
    }

    private static readonly TimeSpan AccountRetryDelay = TimeSpan.FromSeconds(30);
    private readonly TimeProvider accountClock;
    private readonly System.Windows.Threading.Dispatcher accountDispatcher;
    private Task? accountRefreshTask;
    private ITimer? membershipExpiryTimer;
    private ITimer? accountRetryTimer;
    private DateTime? nextMembershipExpiry;
    private int membershipTimerVersion;
    private int accountRetryVersion;
    private AccountRefreshReason? nextAccountRefresh;
    private string? accountRefreshError;
    public bool IsRedeeming { get => redeeming; private set => Set(ref redeeming, value); }

    /// <summary>
    /// The current page is saved first, and a failed save keeps the user on that page with the
    /// error in the banner. Unknown keys fall back to Home.
    /// </summary>
    public void Navigate(string key)
    {
        if (!IsReady) return;
        if (Page is not null && !Save()) return;
        try
        {
            if (key == "home") history.Clear(); else if (Page is not null) history.Push(Page);
            // Help and privacy pages are built without the shell, and every other known page
            // receives it.
            Page = key switch { "settings" => new SettingsViewModel(this), "exchange" => new ExchangeViewModel(this), "poker" => new PokerOrderViewModel(this), "help" => new HelpViewModel(), "privacy" => new PrivacyViewModel(), _ => Home };
            Home.Refresh(); Raise(nameof(PageTitle));
        }
        catch (Exception) { Banner = "页面资源无法加载，请稍后重试。"; }
    }
    /// <summary>
    /// When a dialog is open, Back only closes the dialog and does not save.
    /// </summary>
    public void Back()
    {
        if (!IsReady) return;
        if (Dialog is not null) { Dialog = null; return; }
        if (!Save()) return;
        Page = history.Count > 0 ? history.Pop() : Home;
        // A settings page taken from history is replaced by a newly constructed SettingsViewModel
        // instead of the stacked instance.
        if (Page is SettingsViewModel) Page = new SettingsViewModel(this);
        Home.Refresh();
        Raise(nameof(PageTitle));
    }
    /// <summary>
    /// On success it recaptures display settings from State, starting from the previous capture and
    /// the readDisplayTheme flag, then notifies subscribers. On failure it shows the store's error
    /// or a default message.
    /// </summary>
    public bool Save(string? success = null, bool readDisplayTheme = false)
    {
        if (Store.Save(State, out var error))
        {
            displaySettings = CardBarDisplaySettings.Capture(State, displaySettings, readDisplayTheme);
            DisplaySettingsSaved?.Invoke(displaySettings);
            if (success is not null)
                Banner = success;
            return true;
        }
        Banner = error ?? "保存失败"; return false;
    }
    public async Task StartRecordingAsync()
    {
        // Saves, reading the display theme, before capture starts. It does nothing while a capture
        // start is already in progress or when the save fails.
        if (!IsReady || disposed || IsStartingCapture || !Save(null, true)) return;
        if (RecordingStart is not null) await RecordingStart();
    }
    public void StartWithPlatformTip()
    {
        // The platform name is trimmed before it is checked against ConfirmedPlatforms, so " abc "
        // and "abc" count as the same name.
        var p = State.Game.Platform.Trim();
        // An async void local lets the synchronous dialog callbacks start capture.
        async void Start() => await StartRecordingAsync();
        // Each tip is shown once: the blank-platform tip once in total, and the confirmation once
        // per platform name. The acknowledgement is saved before capture starts, and a failed save
        // means capture does not start.
        if (p.Length == 0 && !State.EmptyPlatformTipShown) ShowInfo("温馨提示", "您未输入平台名，系统将使用通用识别模型进行匹配。如遇到识别问题，可以选择平台配置。", "确定", () => { State.EmptyPlatformTipShown = true; if (Save()) Start(); });
        else if (p.Length > 0 && !State.ConfirmedPlatforms.Contains(p)) ShowInfo("平台名：" + p, "请确认平台名与游戏相符。部分平台含有专用识别配置，选择错误可能导致识别失败；搜索不到时可以不填平台名。", "继续", () => { State.ConfirmedPlatforms.Add(p); if (Save()) Start(); });
        else Start();
    }
    /// <summary>
    /// The dialog always closes before the caller's action runs, so the action may open another
    /// dialog.
    /// </summary>
    public void ShowInfo(string title, string body, string? actionText = null, Action? action = null) => Dialog = new DialogViewModel(title, body, actionText, () => { Dialog = null; action?.Invoke(); });
    public void Choose<T>(string title, IEnumerable<T> values, T selected, Action<T> apply, Func<T, string>? label = null, bool grid = false, bool showCancel = true)
    {
        Home.DismissSuggestions();
        Dialog = new DialogViewModel(title, "", null, delegate { })
        {
            IsGrid = grid,
            ShowCancel = showCancel,
            Choices = values.Select(value =>
            {
                // When no label function is given it uses ToString, and a null value becomes an
                // empty string.
                string text = label?.Invoke(value) ?? value?.ToString() ?? "";
                return new ChoiceItem(text, EqualityComparer<T>.Default.Equals(value, selected),
                    new RelayCommand(_ => { Dialog = null; apply(value); }));
            }).ToArray()
        };
    }
    public void Copy(string text, string success)
    {
        // Any clipboard failure is reported in the banner instead of being thrown.
        try { System.Windows.Clipboard.SetText(text); Banner = success; }
        catch (Exception) { Banner = "剪贴板暂不可用，请稍后重试。"; }
    }

    private async Task RefreshPlatformsAsync()
    {
        try
        {
            var result = await platformCatalog.RefreshOnceAsync(lifetime.Token);
            if (disposed || lifetime.IsCancellationRequested)
                return;
            // Platforms are replaced and Home is updated only when the refresh actually changed
            // the catalog.
            if (result.Updated)
            {
                Platforms = platformCatalog.Entries;
                Raise(nameof(Platforms));
                Home.RefreshPlatforms();
            }
            if (result.Warning is not null)
            {
                // Kept so that a warning arriving before startup finishes is added to the startup
                // banner. Once ready, it is shown directly.
                platformWarning = result.Warning;
                if (IsReady)
                    Banner = result.Warning;
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    internal async Task RedeemAsync(ExchangeViewModel source)
    {
        if (!IsReady || disposed || IsRedeeming) return;
        // The code is normalized by RedemptionRules.Extract and written back, so the field shows
        // what will be sent.
        source.Code = RedemptionRules.Extract(source.Code);
        if (source.Code.Length == 0) { source.Message = "请输入兑换码"; return; }
        // The flag rejects a second submission while one is pending.
        IsRedeeming = true;
        source.Message = "";
        try
        {
            var result = await accounts.RedeemAsync(source.Code, lifetime.Token);
            lifetime.Token.ThrowIfCancellationRequested();
            user = accounts.Current;
            ScheduleMembershipExpiry();
            RaiseAccount(); source.Code = "";
            var tier = result.Tier == MembershipTier.Svip ? "SVIP会员" : "VIP会员";
            var message = $"已兑换{tier}，会员将于{result.Expiry}结束。";
            // Returns from the exchange page only if the user is still on it. Back saves before
            // leaving.
            if (Page == source) Back();
            Banner = result.Warning is null ? message : message + " " + result.Warning;
            // Queued with the Redeemed reason, so if a refresh is already running, one more pass
            // picks up the new membership.
            _ = OnRedemptionSucceededAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (disposed) return;
            // For non-API errors the outcome is unknown, so the message asks the user to refresh
            // instead of reporting a failure.
            source.Message = ex is AccountApiException ? ex.Message : "兑换结果暂未确认，请先刷新会员信息确认结果。";
            // When the user has left the exchange page, the message is shown in the banner
            // instead.
            if (Page != source) Banner = source.Message;
        }
        finally { if (!disposed) IsRedeeming = false; }
    }

    private readonly AccountSession accounts;
    private readonly IPlatformCatalog platformCatalog;
    private bool initializing;
    private bool refreshing;
    private bool disposed;
    private bool redeeming;
    private UserAccount? user;
    /// <summary>
    /// The published fields hold the values last raised, so RaiseAccount notifies only about what
    /// changed.
    /// </summary>
    private UserAccount? publishedUser;
    private MembershipDisplay? publishedMembership;
    private bool publishedActiveSvip;
    private bool publishedOnlineCustomer;
    private int customerUnreadCount;
    private CardBarDisplaySettings? displaySettings;
    private object? page;
    private DialogViewModel? dialog;
    private bool startingCapture;
    private bool platformCacheLoaded;
    private Task? platformRefresh;
    private string? platformWarning;
    private void RaiseAccount()
    {
        // The first call has no published membership yet, so it raises every group
        // unconditionally.
        var initial = publishedMembership is null;
        if (publishedOnlineCustomer != HasOnlineCustomer || initial) { publishedOnlineCustomer = HasOnlineCustomer; Raise(nameof(HasOnlineCustomer)); Raise(nameof(CustomerContactName)); }
        if (publishedUser != user || initial) { publishedUser = user; Raise(nameof(User)); CopyUserIdCommand.Refresh(); }
        var membership = Membership;
        if (publishedMembership != membership) { publishedMembership = membership; Raise(nameof(Membership)); Home?.RefreshAccount(); }
        // The AI entitlement is reconciled on Home before HasActiveSvip is raised.
        if (publishedActiveSvip != HasActiveSvip || initial) { publishedActiveSvip = HasActiveSvip; Home?.ReconcileAiEntitlement(); Raise(nameof(HasActiveSvip)); }
        CheckAlphaKeyAsync();
    }
    public void Dispose()
    {
        // Repeat calls do nothing. The disposed flag is set before the token is cancelled, so any
        // continuation that sees cancellation also sees disposed.
        if (disposed) return;
        disposed = true;
        Home?.DismissSuggestions();
        StopAccountRefresh();
        lifetime.Cancel();
        AlphaKeys.Dispose();
        platformCatalog.Dispose();
        accounts.Dispose();
    }
    /// <summary>
    /// Foreground and Redeemed are the only reasons that can queue an extra pass. Retry is the only
    /// reason that never schedules another retry.
    /// </summary>
    private enum AccountRefreshReason { Startup, Foreground, Manual, Redeemed, Expired, Retry }
}
