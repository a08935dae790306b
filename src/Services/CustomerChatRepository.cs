/*
 * Mediates between a remote chat API and a local store, and funnels every network call through one
 * semaphore so syncs, sends and complaints never overlap. A sync pages through the full history,
 * or everything since the stored cursor. It imports images outside the store transaction, then
 * merges the remote messages by server id inside store.Update. A send first saves and publishes a
 * "sending" row, then waits for the gate, posts, and marks the row "sent", or "failed" or
 * "unknown" depending on how far it got. Rows left "unknown" can be matched to synced messages
 * through Confirm, or resent in place through RetryAsync.
 */
using System.Buffers.Text;
using System.IO;
using System.Net.Http;
using System.Windows.Threading;
using DorreRio.App.Infrastructure;

namespace DorreRio.App.Services;

public sealed class CustomerChatRepository(CustomerChatApi api, CustomerChatStore store,
    Func<CancellationToken, Task<CustomerChatIdentity>> identity)
{
    /// <summary>
    /// One-at-a-time gate shared by SyncAsync, the network phase of SendCoreAsync and
    /// SubmitComplaintAsync.
    /// </summary>
    private readonly SemaphoreSlim requests = new(1, 1);
    public event Action<CustomerChatSnapshot>? Changed;
    public CustomerChatSnapshot Load(string owner, string peer) => store.Load(owner, peer);
    public string ImagePath(string key) => store.ImagePath(key);
    public Task<string> PrepareImageAsync(string path, CancellationToken token) => store.PrepareImageAsync(path, token);
    /// <summary>
    /// Raises Changed synchronously on the caller's thread, then hands back the same snapshot so
    /// callers can chain it.
    /// </summary>
    private CustomerChatSnapshot Publish(CustomerChatSnapshot snapshot) { Changed?.Invoke(snapshot); return snapshot; }
    public CustomerChatSnapshot MarkRead(CustomerChatSnapshot snapshot) => Publish(store.MarkRead(snapshot));
    public void SaveDraft(string owner, string peer, string draft) =>
        store.Update(owner, peer, s => s.Draft == draft ? s : s with { Draft = draft });
    /// <summary>
    /// Rows still marked "sending" become "unknown", since it can't be told whether they reached
    /// the server; when no row is sending, the snapshot is passed back untouched.
    /// </summary>
    public CustomerChatSnapshot RecoverInterrupted(string owner, string peer) =>
        store.Update(owner, peer, s => !s.Messages.Any(m => m.State == "sending") ? s : s with
        {
            Messages = [.. s.Messages.Select(m => m.State == "sending" ? m with { State = "unknown" } : m)]
        });

    /// <summary>
    /// Verifies owner and peer, then rejects an identity that now belongs to another owner or has a
    /// blank token, so no request goes out for an account that changed after the chat opened.
    /// </summary>
    private async Task<CustomerChatIdentity> IdentityAsync(string owner, string peer, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(peer) || peer.Length < 2 || owner == peer)
            throw new InvalidOperationException("账号或客服信息尚未就绪，请稍后重新打开客服。");
        var account = await identity(token).ConfigureAwait(false);
        if (account?.Owner != owner || string.IsNullOrWhiteSpace(account.Token))
            throw new InvalidOperationException("账号信息已变化，请重新打开客服。");
        token.ThrowIfCancellationRequested(); return account;
    }

    public async Task<CustomerChatSyncResult> SyncAsync(string owner, string peer, CancellationToken token)
    {
        await requests.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var account = await IdentityAsync(owner, peer, token).ConfigureAwait(false);
            var before = store.Load(owner, peer); var first = !before.BootstrapCompleted;
            // The first sync passes no lower bound and so fetches all history. Later syncs start
            // one below the cursor, so messages sharing the cursor's timestamp are fetched again:
            // a cursor of 5000 gives 4999. Math.Max turns a cursor of 0 into 0 rather than -1.
            var lower = first ? (long?)null : Math.Max(0, before.Cursor - 1);
            // Keyed by server id, so a message that shifts across page boundaries while paging is
            // counted once.
            var all = new Dictionary<long, CustomerChatRemoteMessage>();
            bool complete = false;
            // Capped at 1000 pages of 20, i.e. 20,000 messages; a longer history never sets
            // complete and fails below.
            for (var page = 1; page <= 1000; page++)
            {
                var result = await api.MessagesAsync(account, peer, lower, page, 20, token).ConfigureAwait(false);
                foreach (var item in result.Items) all[item.Id] = item;
                // Paging stops once the pages cover Total or a page comes back empty: with Total
                // 45 it stops after page 3, because 60 >= 45. Fewer distinct ids than Total means
                // items were skipped, so the sync throws rather than saving a gap.
                if (page * 20 >= result.Total || result.Items.Count == 0)
                {
                    if (all.Count < result.Total) throw new InvalidDataException("客服分页不完整，请刷新重试。");
                    complete = true; break;
                }
            }
            if (!complete) throw new InvalidDataException("客服历史过多或分页异常，请稍后重试。");
            token.ThrowIfCancellationRequested();
            // Image JSON/base64 decoding and temp-file writes are expensive on the WPF UI thread.
            // Import each image only in this command-serialized sync operation, then keep the
            // transactional update below limited to cheap state/message merge work.
            var prepared = all.Values.Select(remote => (remote, key: ImportImage(remote))).ToArray();
            // Both are written inside the Update lambda. incoming counts new messages from others,
            // on non-first syncs only. changed records whether the merge altered any data.
            int incoming = 0; bool changed = false;
            var snapshot = store.Update(owner, peer, current =>
            {
                token.ThrowIfCancellationRequested(); var list = current.Messages.ToList();
                foreach (var (remote, importedKey) in prepared)
                {
                    // Matching on ServerId keeps an existing row's LocalId, LocalTime, read flag
                    // and earlier image key, including a row SendCoreAsync already stamped with
                    // this id.
                    int index = list.FindIndex(m => m.ServerId == remote.Id);
                    var local = index >= 0 ? list[index] : null;
                    // On the first sync nothing counts as incoming, and new rows are marked read;
                    // later, only the owner's own new messages start read.
                    if (local is null && remote.From != owner && !first) incoming++;
                    var next = new CustomerChatMessage(local?.LocalId ?? Guid.NewGuid().ToString("N"), remote.Id,
                        owner, peer, remote.From, remote.To, remote.Type,
                        remote.Type == "image" ? "" : remote.Content, remote.CreatedAt, local?.LocalTime ?? remote.CreatedAt,
                        "sent", importedKey ?? local?.ImageFileKey, local?.Read ?? first || remote.From == owner);
                    if (index >= 0) list[index] = next; else list.Add(next);
                }
                // The cursor moves to the newest CreatedAt fetched and never moves back; an empty
                // fetch keeps it.
                long cursor = all.Count == 0 ? current.Cursor : Math.Max(current.Cursor, all.Values.Max(m => m.CreatedAt));
                // MaxTime merges the latest display time of the owner's non-failed messages with
                // the stored value, so LastUserSend never decreases.
                long? mine = list.Where(m => m.IsMine && m.State != "failed").Select(m => (long?)m.DisplayTime).Max();
                var updated = current with { Cursor = cursor, BootstrapCompleted = true, LastUserSend = MaxTime(current.LastUserSend, mine), Messages = Ordered(list) };
                // Returning current when the data is the same leaves changed false, so nothing is
                // published.
                changed = !current.SameData(updated); return changed ? updated : current;
            });
            if (changed) Publish(snapshot);
            return new CustomerChatSyncResult(snapshot, incoming, first);
        }
        finally { requests.Release(); }
    }

    /// <summary>
    /// Returns null for non-image messages and for images that fail to decode or write, so one bad
    /// image doesn't abort the sync; the merge then keeps any key the row already had.
    /// </summary>
    private string? ImportImage(CustomerChatRemoteMessage remote)
    {
        if (remote.Type != "image") return null;
        try { return store.ImportImage(remote.Content); }
        catch (Exception ex) when (ex is FormatException or IOException or NotSupportedException or ArgumentException or System.Runtime.InteropServices.COMException)
        { return null; }
    }
    /// <summary>
    /// A null counts as absent: MaxTime(null, 7) is 7 and MaxTime(3, 7) is 7.
    /// </summary>
    private static long? MaxTime(long? a, long? b) => a is null ? b : b is null ? a : Math.Max(a.Value, b.Value);
    /// <summary>
    /// Unsent rows, which have no server id, sort after sent ones with the same display time;
    /// LocalId breaks any remaining tie.
    /// </summary>
    private static CustomerChatMessage[] Ordered(IEnumerable<CustomerChatMessage> messages) =>
        messages.OrderBy(m => m.DisplayTime).ThenBy(m => m.ServerId ?? long.MaxValue).ThenBy(m => m.LocalId).ToArray();
    public Task<CustomerChatSnapshot> SendAsync(string owner, string peer, string type, string content,
        string? imageKey, CancellationToken token, Action? queued = null, bool clearDraft = true) =>
        SendCoreAsync(owner, peer, type, content, imageKey, token, queued, clearDraft, null);
    /// <summary>
    /// A synced message is a candidate when it is absent from the BaselineIds, not older than
    /// BaselineTime, and has the same sender, recipient and type. Text must match exactly; images
    /// must share a non-null image key.
    /// </summary>
    public IReadOnlyList<CustomerChatMessage> Candidates(CustomerChatMessage pending) =>
        Load(pending.Owner, pending.Peer).Messages.Where(m => m.ServerId is not null
            && !(pending.BaselineIds ?? []).Contains(m.ServerId.Value)
            && m.DisplayTime >= pending.BaselineTime && m.From == pending.From && m.To == pending.To && m.Type == pending.Type
            && (m.Type == "image" ? m.ImageFileKey is not null && m.ImageFileKey == pending.ImageFileKey : m.Content == pending.Content)).ToArray();
    /// <summary>
    /// Rechecks the candidate against a fresh load, then drops the pending row, leaving the synced
    /// server message as the only copy.
    /// </summary>
    public void Confirm(CustomerChatMessage pending, CustomerChatMessage candidate)
    {
        if (!Candidates(pending).Any(m => m.ServerId == candidate.ServerId)) throw new InvalidOperationException("消息状态已变化，请重新核对。");
        Publish(store.Update(pending.Owner, pending.Peer, current => current with { Messages = current.Messages.Where(m => m.LocalId != pending.LocalId).ToArray() }));
    }
    /// <summary>
    /// A retry reuses the LocalId, so the existing row is replaced rather than duplicated, and it
    /// never clears the draft.
    /// </summary>
    public Task<CustomerChatSnapshot> RetryAsync(CustomerChatMessage message, CancellationToken token, Action? queued = null) =>
        SendCoreAsync(message.Owner, message.Peer, message.Type, message.Content, message.ImageFileKey, token, queued, false, message.LocalId);

    private async Task<CustomerChatSnapshot> SendCoreAsync(string owner, string peer, string type, string content,
        string? imageKey, CancellationToken token, Action? queued, bool clearDraft, string? retryLocalId)
    {
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(peer) || peer.Length < 2 || owner == peer)
            throw new InvalidOperationException("账号或客服信息尚未就绪，请稍后重新打开客服。");
        // An image is read from its stored file and base64-encoded before anything is saved, so a
        // missing file throws without leaving a row.
        string payload = type == "image"
            ? Convert.ToBase64String(await File.ReadAllBytesAsync(store.ImagePath(imageKey!), token).ConfigureAwait(false))
            : content;
        if (type != "image" && (type != "text" || string.IsNullOrWhiteSpace(CustomerChatContent.Decode(content))))
            throw new InvalidOperationException("消息内容为空或不支持。");
        string localId = retryLocalId ?? Guid.NewGuid().ToString("N");
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A retry must still find its original row checkable, with the same type, content and
        // image key. The new row records the current cursor and known server ids as its baseline
        // for Candidates, and keeps the original LocalTime.
        var snapshot = store.Update(owner, peer, current =>
        {
            // Persist retry intent and server-position baseline.
            var original = retryLocalId is null ? null : current.Messages.FirstOrDefault(m => m.LocalId == retryLocalId);
            if (retryLocalId is not null && (original is null || !original.CanCheck || original.Type != type || original.Content != content || original.ImageFileKey != imageKey))
                throw new InvalidOperationException("消息状态已变化，请重新核对。");
            var pending = new CustomerChatMessage(localId, null, owner, peer, owner, peer, type, content, null, now, "sending", imageKey, true, current.Cursor,
                current.Messages.Where(m => m.ServerId is not null).Select(m => m.ServerId!.Value).ToArray());
            if (original is not null) pending = pending with { LocalTime = original.LocalTime };
            var messages = original is null ? current.Messages.Append(pending) : current.Messages.Select(m => m.LocalId == localId ? pending : m);
            return current with { LastUserSend = now, Messages = Ordered(messages), Draft = type == "text" && clearDraft ? "" : current.Draft };
        });
        // entered decides whether the gate must be released. posted is set once the identity check
        // passes: earlier failures mark the row "failed", later ones "unknown", since the server
        // may have received it.
        bool entered = false, posted = false;
        try
        {
            // The row is published before waiting for the gate, so it shows as sending even while
            // a sync holds the gate.
            queued?.Invoke(); Publish(snapshot); await requests.WaitAsync(token).ConfigureAwait(false); entered = true;
            var account = await IdentityAsync(owner, peer, token).ConfigureAwait(false); posted = true;
            var remote = await api.SendAsync(account, peer, type, payload, token).ConfigureAwait(false);
            // Any other row already holding the returned server id is dropped before stamping, so
            // the message never appears twice.
            return Publish(store.Update(owner, peer, current => current with
            {
                Messages = Ordered(current.Messages.Where(m => m.ServerId != remote.Id).Select(m => m.LocalId == localId
                    ? m with { ServerId = remote.Id, CreatedAt = remote.CreatedAt, State = "sent" } : m))
            }));
        }
        catch { Publish(store.Update(owner, peer, current => current with { Messages = current.Messages.Select(m => m.LocalId == localId
            ? m with { State = posted ? "unknown" : "failed" } : m).ToArray() })); throw; }
        finally { if (entered) requests.Release(); }
    }
    public async Task SubmitComplaintAsync(string owner, string peer, string reason, CancellationToken token)
    {
        await requests.WaitAsync(token).ConfigureAwait(false);
        try { var account = await IdentityAsync(owner, peer, token).ConfigureAwait(false); await api.SubmitComplaintAsync(account, reason, token).ConfigureAwait(false); }
        finally { requests.Release(); }
    }
}
