namespace DiskSpace.Core;

/// <summary>
/// What each tier may use.
/// </summary>
public static class Features
{
    /// <summary>
    /// How many days of history the tier displays: Free gets its longest range preset (3 days),
    /// Premium the longest preset of all (60 days).
    /// </summary>
    public static int DisplayHistoryDays(Tier tier) => tier == Tier.Premium ? 60 : 3;
}
