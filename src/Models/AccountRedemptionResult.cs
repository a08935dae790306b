/*
 * Immutable outcome of a redemption: tier, expiry text and warning text.
 */
using DorreRio.App.ViewModels;

namespace DorreRio.App.Models;

public sealed record AccountRedemptionResult(MembershipTier Tier, string Expiry, string Warning);
