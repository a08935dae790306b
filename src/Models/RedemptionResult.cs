/*
 * Outcome of redeeming a code: two expiry strings, optional added days and source.
 */
namespace DorreRio.App.Models;

public sealed record RedemptionResult(string? MembershipExpiry, string? VipExpiry, int? AddedDays = null, string? From = null);
