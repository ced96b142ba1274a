using System;

namespace DiskSpace.Core;

/// <summary>
/// Source defaults to Store here but to None on EntitlementState.
/// </summary>
public sealed record EntitlementCache(
    string Version,
    bool Premium,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    EntitlementSource Source = EntitlementSource.Store)
{
    public const string CurrentVersion = "ds_entitlement_v2";
    // v1 payloads (no `Source` field) stay readable; they default to Store.
    public const string LegacyVersionV1 = "ds_entitlement_v1";
}
