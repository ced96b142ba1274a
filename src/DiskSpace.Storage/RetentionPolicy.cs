using DiskSpace.Core;

namespace DiskSpace.Storage;

/// <summary>
/// How long the history store keeps snapshots: as long as the tier can display them.
/// </summary>
public static class RetentionPolicy
{
    public static int HorizonDays(bool premium) =>
        Features.DisplayHistoryDays(premium ? Tier.Premium : Tier.Free);
}
