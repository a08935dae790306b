/*
 * Enumerations for the membership tiers and the four card-bar seats.
 */
using System.Security.Cryptography;

namespace DorreRio.App.Models;

public enum MembershipTier
{
    Vip,
    Svip,
}

public enum CardBarSeat
{
    Opposite,
    Upper,
    Self,
    Lower,
}
