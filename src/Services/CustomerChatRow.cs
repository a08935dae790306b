/*
 * Wraps one chat message for binding, adding a local retrying flag and a sender-derived avatar on
 * top of the message record. Update swaps in a new message and raises notifications only for shown
 * values that differ. SetRetrying hides the status text and the check action while a retry runs.
 */
using System.Collections.Concurrent;

namespace DorreRio.App.Services;

// Each row owns its CLR message. UI updates raise only property names whose visible
// value actually changed.
public sealed class CustomerChatRow(CustomerChatMessage message) : Infrastructure.ObservableObject
{
    private bool retrying;
    /// <summary>
    /// Computed from the sender at construction and recomputed only when Update sees From change.
    /// </summary>
    private CustomerChatAvatar avatar = CustomerChatAvatar.FromSender(message.From);
    public CustomerChatMessage Message { get; private set; } = message;
    public string LocalId => Message.LocalId;
    public string Type => Message.Type;
    public string State => Message.State;
    public bool Read => Message.Read;
    public bool IsMine => Message.IsMine;
    public bool CanCheck => Message.CanCheck && !retrying;
    public string DisplayText => Message.DisplayText;
    public string TimeText => Message.TimeText;
    public string StatusText => retrying ? "" : Message.StatusText;
    public string? ImageFilePath => Message.ImageFilePath;
    public string AvatarLetter => avatar.Letter;
    public System.Windows.Media.Brush AvatarBackground => avatar.Background;
    public string AvatarAccessibilityName => "用户 " + Message.From;

    /// <summary>
    /// Compares CanCheck and StatusText before and after flipping the flag, so e.g. a row whose
    /// status is already empty raises only CanCheck.
    /// </summary>
    internal void SetRetrying(bool value)
    {
        if (retrying == value) return;
        bool oldCheck = CanCheck; string oldStatus = StatusText;
        retrying = value;
        if (oldCheck != CanCheck) Raise(nameof(CanCheck));
        if (oldStatus != StatusText) Raise(nameof(StatusText));
    }

    internal bool Update(CustomerChatMessage next)
    {
        var old = Message; Message = next;
        bool changed = false; void Set<T>(T oldValue, T newValue, string property)
        {
            if (!EqualityComparer<T>.Default.Equals(oldValue, newValue)) { changed = true; Raise(property); }
        }
        // Refresh the deterministic account color/initial when the sender changes.
        if (old.From != next.From)
        {
            var oldAvatar = avatar;
            avatar = CustomerChatAvatar.FromSender(next.From);
            Set(oldAvatar.Letter, AvatarLetter, nameof(AvatarLetter));
            Set(oldAvatar.Background, AvatarBackground, nameof(AvatarBackground));
            Set(old.From, next.From, nameof(AvatarAccessibilityName));
        }
        Set(old.IsMine, next.IsMine, nameof(IsMine));
        // The old side applies the current retrying flag, so only the message's own change is
        // reported; flag changes are reported by SetRetrying.
        Set(old.CanCheck && !retrying, CanCheck, nameof(CanCheck));
        Set(old.DisplayText, next.DisplayText, nameof(DisplayText));
        Set(old.TimeText, next.TimeText, nameof(TimeText));
        Set(retrying ? "" : old.StatusText, StatusText, nameof(StatusText));
        Set(old.ImageFilePath, next.ImageFilePath, nameof(ImageFilePath));
        // True when any property notification was raised.
        return changed;
    }
}
