/*
 * Holds one stored conversation between Owner and Peer, with its sync cursor, bootstrap flag, last
 * send time, messages and draft, and can compare two such snapshots by content.
 */
using System.Linq;

namespace DorreRio.App.Services;

public sealed record CustomerChatSnapshot(
    string Owner,
    string Peer,
    long Cursor,
    bool BootstrapCompleted,
    long? LastUserSend,
    IReadOnlyList<CustomerChatMessage> Messages,
    string Draft = "")
{
    /// <summary>
    /// Record equality would compare the Messages lists by reference, so this compares the counts
    /// and then each pair with the message's SameData. The count check is needed because Zip stops
    /// at the shorter list.
    /// </summary>
    internal bool SameData(CustomerChatSnapshot other) =>
        Owner == other.Owner && Peer == other.Peer && Cursor == other.Cursor
        && BootstrapCompleted == other.BootstrapCompleted && LastUserSend == other.LastUserSend
        && Draft == other.Draft && Messages.Count == other.Messages.Count
        && Messages.Zip(other.Messages).All(pair => pair.First.SameData(pair.Second));
}
