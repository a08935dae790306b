/*
 * Bundles the snapshot a sync produced with an incoming count and a first-sync flag.
 */
namespace DorreRio.App.Services;

public sealed record CustomerChatSyncResult(CustomerChatSnapshot Snapshot, int NewIncoming, bool FirstSync);
