/*
 * Immutable outcome of a redemption: tier, expiry text and warning text.
 */
namespace DorreRio.App.Models;

public sealed record AccountRedemptionResult(MembershipTier Tier, string Expiry, string? Warning);
