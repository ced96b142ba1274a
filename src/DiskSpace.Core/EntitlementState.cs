using System;

namespace DiskSpace.Core;

/// <summary>
/// Resolved snapshot of the current subscription entitlement. <c>IsPremium</c> is the UI-facing
/// check; callers should never have to consider expiry or state directly.
/// </summary>
/// <param name="Source">Which backend answered this resolution.</param>
public sealed record EntitlementState(
    Tier Tier,
    EntitlementReason Reason,
    bool IsOffline,
    DateTimeOffset? GraceEndsUtc,
    EntitlementSource Source = EntitlementSource.None)
{
    /// <summary>
    /// Depends only on Tier; Reason, offline state and grace are ignored.
    /// </summary>
    public bool IsPremium => Tier == Tier.Premium;

    /// <summary>
    /// Free states are never offline, have no grace end, and carry Source None.
    /// </summary>
    public static EntitlementState Free(EntitlementReason reason) =>
        new(Tier.Free, reason, false, null);
}
