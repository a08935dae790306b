/*
 * Enumerations that classify AI hints by kind and display style, and request outcomes.
 */
using DorreRio.App.Models;

namespace DorreRio.App.AI;

public enum AlphaHintKind
{
    Status,
    Recommendations,
    Landlord,
}

public enum AlphaHintStyle
{
    Card,
    Emphasis,
    Assist,
}

public enum AlphaResultKind
{
    Success,
    Rejected,
    Failed,
    TimedOut,
    Invalid,
    NoCredit,
    Unavailable,
    Canceled,
}
