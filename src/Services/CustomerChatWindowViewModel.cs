/*
 * Backs the customer chat window for one conversation. It shows the repository's snapshots as
 * rows, keeping each row by its local id so that only changed values notify, saves the draft as it
 * is typed, recovers sends that a closed program interrupted, sends text and images, marks what the
 * window shows as read, and checks an uncertain delivery with the delivery window.
 */
using System.Collections.ObjectModel;
using System.Windows;
using DorreRio.App.Infrastructure;

namespace DorreRio.App.Services;

/// <summary>
/// Keeps one conversation's rows in step with the repository until WindowClosed, after which
/// snapshots, sends and read marks are ignored.
/// </summary>
public sealed class CustomerChatWindowViewModel : ObservableObject
{
    /// <summary>
    /// Compared against the lower-cased extension, so ".PNG" and ".png" are both accepted.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];
    private readonly CustomerChatRepository repository;
    private readonly ChatRefreshCoordinator coordinator;
    private readonly string owner;
    private readonly string peer;
    private readonly Func<bool> mainVisible;
    private CustomerChatSnapshot snapshot;
    private string draft;
    private string errorText = "";
    /// <summary>
    /// A counter rather than a flag, so overlapping image sends keep CanSendImage false until the
    /// last one finishes.
    /// </summary>
    private int sending;
    private bool closed;

    public CustomerChatWindowViewModel(CustomerChatRepository repository, ChatRefreshCoordinator coordinator,
        string owner, string peer, Func<bool> mainVisible)
    {
        this.repository = repository;
        this.coordinator = coordinator;
        this.owner = owner;
        this.peer = peer;
        this.mainVisible = mainVisible;
        // The recovered snapshot is the starting state, and the saved draft is restored from it.
        snapshot = repository.RecoverInterrupted(owner, peer);
        draft = snapshot.Draft;
        SendCommand = new RelayCommand(_ => SendDraft(), _ => CanSend);
        // Any parameter that is not a row is ignored, and the check runs without being awaited.
        CheckCommand = new RelayCommand(row => { if (row is CustomerChatRow chatRow) _ = CheckAsync(chatRow); });
        repository.Changed += OnChanged;
        Show(snapshot);
        // Reports the chat window as open, together with the main window's current visibility.
        coordinator.SetVisibility(mainVisible(), true);
    }

    public ObservableCollection<CustomerChatRow> Messages { get; } = [];
    public event Action? DisplayChanged;
    public RelayCommand SendCommand { get; }
    /// <summary>Checks a message whose delivery is uncertain; its parameter is the row.</summary>
    public RelayCommand CheckCommand { get; }

    public string Draft
    {
        get => draft;
        set
        {
            // Set returns false for an unchanged value, so the draft is saved only when it really
            // changes; null is stored as "".
            if (!Set(ref draft, value ?? "")) return;
            repository.SaveDraft(owner, peer, draft);
            Raise(nameof(CanSend));
            // Makes the command query CanSend again, which enables or disables the send button.
            SendCommand.Refresh();
        }
    }

    public string ErrorText { get => errorText; set => Set(ref errorText, value ?? ""); }
    public bool CanSend => !closed && !string.IsNullOrWhiteSpace(Draft);
    public bool CanSendImage => !closed && sending == 0;

    /// <summary>Null when every file is an image that exists; otherwise what is wrong with them.</summary>
    public static string? ImageFileError(string[] files) =>
        files.Length is 0 or > 9 ? "一次最多发送9张图片。"
        : files.Any(file => !ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()) || !File.Exists(file))
            ? "只能发送 PNG、JPG、BMP 或 GIF 图片。" : null;

    /// <summary>
    /// Ten files, or none, give the count message before any file is checked, even if every file is
    /// a valid image.
    /// </summary>
    public async Task SendImageFilesAsync(string[] files)
    {
        ErrorText = "";
        // Raised before the try and lowered in finally, so a failure still re-enables image
        // sending.
        sending++;
        Raise(nameof(CanSendImage));
        try
        {
            // Files go one at a time in the given order; the first failure stops the rest, and
            // files already sent stay sent.
            foreach (var file in files)
            {
                var key = await repository.PrepareImageAsync(file, CancellationToken.None);
                // The draft is left alone, so text the user is typing survives an image send.
                await repository.SendAsync(owner, peer, "image", "", key, CancellationToken.None, clearDraft: false);
                coordinator.ActivityChanged(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // InvalidOperationException carries a message meant for the user and is shown as is;
            // anything else gets the generic text.
            ErrorText = ex is InvalidOperationException ? ex.Message : "图片发送失败，请稍后重试。";
        }
        finally
        {
            sending--;
            Raise(nameof(CanSendImage));
        }
    }

    public void MarkRead(IReadOnlyCollection<string> localIds)
    {
        if (closed || localIds.Count == 0) return;
        var ids = localIds.ToHashSet();
        // Sends a copy of the snapshot holding only the given messages; ids missing from the
        // snapshot are dropped.
        repository.MarkRead(snapshot with { Messages = [.. snapshot.Messages.Where(message => ids.Contains(message.LocalId))] });
    }

    public void WindowClosed()
    {
        // Set first, so a snapshot that arrives during or after closing no longer touches the
        // rows.
        closed = true;
        repository.Changed -= OnChanged;
        repository.SaveDraft(owner, peer, draft);
        coordinator.SetVisibility(mainVisible(), false);
    }

    private async void SendDraft()
    {
        // Captured before the await, so edits made while sending do not change what is sent.
        var text = Draft;
        ErrorText = "";
        try
        {
            // The callback writes the field rather than Draft, so clearing the box does not go
            // through SaveDraft, and it runs on the dispatcher because the repository may call it
            // from another thread.
            await repository.SendAsync(owner, peer, "text", CustomerChatContent.Encode(text), null, CancellationToken.None,
                () => Application.Current?.Dispatcher.Invoke(() => { draft = ""; Raise(nameof(Draft)); Raise(nameof(CanSend)); SendCommand.Refresh(); }));
            coordinator.ActivityChanged(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorText = ex is InvalidOperationException ? ex.Message : "消息发送失败，可稍后核对。";
        }
    }

    /// <summary>
    /// Syncs, then lets the user pick the synced message that is this one, or resend it.
    /// </summary>
    private async Task CheckAsync(CustomerChatRow row)
    {
        if (!row.CanCheck) return;
        // Marks the row busy; finally clears the mark on every path, a cancelled dialog included.
        row.SetRetrying(true);
        try
        {
            // Syncs first, so the candidate list includes messages the server delivered.
            await coordinator.RefreshForCheckAsync();
            var window = new Views.CustomerDeliveryWindow(repository.Candidates(row.Message))
            {
                Owner = Application.Current?.Windows.OfType<Views.CustomerChatWindow>().FirstOrDefault(),
            };
            if (window.ShowDialog() != true) return;
            // A chosen candidate takes priority; Resend is used only when none was picked.
            if (window.SelectedCandidate is { } candidate) repository.Confirm(row.Message, candidate);
            else if (window.Resend) await repository.RetryAsync(row.Message, CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorText = ex is InvalidOperationException ? ex.Message : "消息核对失败，请稍后重试。";
        }
        finally { row.SetRetrying(false); }
    }

    private void OnChanged(CustomerChatSnapshot next)
    {
        // The repository is shared, so snapshots for other conversations arrive here too and are
        // skipped.
        if (next.Owner != owner || next.Peer != peer) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(() => Show(next));
        else Show(next);
    }

    /// <summary>Rows follow the snapshot's order; a row that stays is updated in place.</summary>
    private void Show(CustomerChatSnapshot next)
    {
        if (closed) return;
        snapshot = next;
        var changed = false;
        // Existing rows keyed by local id; each one matched below is removed, so whatever is left
        // at the end has no message.
        var rows = Messages.ToDictionary(row => row.LocalId);
        for (var index = 0; index < next.Messages.Count; index++)
        {
            var message = next.Messages[index] with
            {
                ImageFilePath = next.Messages[index].ImageFileKey is { } key ? repository.ImagePath(key) : null,
            };
            // With rows [A,B] and messages [B,A,C], B moves from 1 to 0, A is already at 1, and C
            // is inserted at 2.
            if (rows.Remove(message.LocalId, out var row))
            {
                // Only in-place updates count; insertions, moves and removals do not raise
                // DisplayChanged.
                changed |= row.Update(message);
                var at = Messages.IndexOf(row);
                if (at != index) Messages.Move(at, index);
            }
            else Messages.Insert(index, new CustomerChatRow(message));
        }
        foreach (var gone in rows.Values) Messages.Remove(gone);
        if (changed) DisplayChanged?.Invoke();
    }
}
