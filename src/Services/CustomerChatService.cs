/*
 * The customer chat of the main window. It owns the chat store, repository and refresh
 * coordinator; routes the coordinator from the signed-in IdCode and the channel's online agent;
 * keeps the shell's unread badge; opens or brings back the chat window when the shell asks for
 * the agent; and forwards activation, visibility, network and power changes.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;
using DorreRio.App.ViewModels;
using DorreRio.App.Views;
using Microsoft.Win32;

namespace DorreRio.App.Services;

public sealed class CustomerChatService : IDisposable
{
    private readonly Window owner;
    private readonly ShellViewModel shell;
    private readonly CustomerChatApi api;
    private readonly CustomerChatRepository repository;
    private readonly ChatRefreshCoordinator coordinator;
    private CustomerChatWindow? window;
    private (string Owner, string Peer)? route;
    private (string Owner, string Peer)? windowRoute;
    private bool disposed;

    public CustomerChatService(Window owner, ShellViewModel shell, AccountSession accounts, LocalStore store)
    {
        this.owner = owner;
        this.shell = shell;
        api = new CustomerChatApi(accounts.RefreshChatTokenAsync);
        repository = new CustomerChatRepository(api, new CustomerChatStore(store.Root), async token =>
            await accounts.GetChatIdentityAsync(token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("账号信息尚未就绪，请稍后重新打开客服。"));
        coordinator = new ChatRefreshCoordinator(repository, owner.Dispatcher);
        // Every change the repository makes, a sync's included, is published, so the badge follows it alone.
        repository.Changed += snapshot => owner.Dispatcher.BeginInvoke(() => ShowUnread(snapshot));
        shell.ContactRequested += Open;
        shell.PropertyChanged += OnShellChanged;
        owner.IsVisibleChanged += OnMainShown;
        owner.StateChanged += OnMainVisibility;
        NetworkChange.NetworkAvailabilityChanged += OnNetwork;
        SystemEvents.PowerModeChanged += OnPower;
        coordinator.SetOnline(NetworkInterface.GetIsNetworkAvailable());
        Route();
        OnMainVisibility(null, EventArgs.Empty);
    }

    private bool MainVisible => owner.IsVisible && owner.WindowState != WindowState.Minimized;

    public void MainActivated() => coordinator.MainActivated();

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.User)) Route();
        // Until the account refresh ends, a saved account has no access token, so the chat syncs again then.
        else if (e.PropertyName is nameof(ShellViewModel.IsRefreshing) && !shell.IsRefreshing) coordinator.RequestRefresh();
    }

    /// <summary>The chat runs between the signed-in IdCode and the channel's agent, when both are known.</summary>
    private void Route()
    {
        var idCode = shell.User?.IdCode?.Trim();
        var peer = shell.Channel.ValidOnlineCustomer;
        route = !string.IsNullOrEmpty(idCode) && peer is not null && peer != idCode ? (idCode, peer) : null;
        coordinator.UpdateRoute(route?.Owner, route?.Peer);
        if (route is null) shell.CustomerUnreadCount = 0;
        else ShowUnread(repository.Load(route.Value.Owner, route.Value.Peer));
        // A window open for another account or agent closes.
        if (window is not null && route != windowRoute) window.Close();
    }

    private void ShowUnread(CustomerChatSnapshot snapshot)
    {
        if (disposed || route is not { } current || snapshot.Owner != current.Owner || snapshot.Peer != current.Peer) return;
        shell.CustomerUnreadCount = snapshot.Messages.Count(message => !message.IsMine && !message.Read);
    }

    private void Open()
    {
        if (disposed || route is not { } current) return;
        if (window is not null)
        {
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            return;
        }
        var opened = new CustomerChatWindow
        {
            Title = "在线客服",
            Owner = owner,
            DataContext = new CustomerChatWindowViewModel(repository, coordinator, current.Owner, current.Peer, () => MainVisible),
        };
        opened.Closed += (_, _) => { if (window == opened) window = null; };
        window = opened;
        windowRoute = current;
        opened.Show();
    }

    private void OnMainVisibility(object? sender, EventArgs e)
    {
        if (!disposed) coordinator.SetVisibility(MainVisible, window is not null);
    }

    private void OnMainShown(object? sender, DependencyPropertyChangedEventArgs e) => OnMainVisibility(sender, EventArgs.Empty);

    private void OnNetwork(object? sender, NetworkAvailabilityEventArgs e) =>
        owner.Dispatcher.BeginInvoke(() => { if (!disposed) coordinator.SetOnline(e.IsAvailable); });

    private void OnPower(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode is PowerModes.Suspend or PowerModes.Resume)
            owner.Dispatcher.BeginInvoke(() => { if (!disposed) coordinator.SetSuspended(e.Mode == PowerModes.Suspend); });
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        shell.ContactRequested -= Open;
        shell.PropertyChanged -= OnShellChanged;
        owner.IsVisibleChanged -= OnMainShown;
        owner.StateChanged -= OnMainVisibility;
        NetworkChange.NetworkAvailabilityChanged -= OnNetwork;
        SystemEvents.PowerModeChanged -= OnPower;
        window?.Close();
        coordinator.Dispose();
        api.Dispose();
    }
}
