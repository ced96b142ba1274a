/*
 * Defines a stored threshold rule for one volume; its Kind string is checked against two constant
 * values.
 */
namespace DiskSpace.Storage;

/// <summary>
/// A persisted threshold rule.
/// </summary>
public sealed record AlertRule(
    long Id,
    long VolumeId,
    string Kind,
    string TargetPath,
    long ThresholdBytes,
    int WindowHours,
    bool Enabled)
{
    public const string KindFolderGrowth = "folder-growth";
    public const string KindFreeSpaceForecast = "free-space-forecast";

    /// <summary>
    /// The comparison is exact and case-sensitive, and null returns false.
    /// </summary>
    public static bool IsKnownKind(string kind) =>
        kind == KindFolderGrowth || kind == KindFreeSpaceForecast;
}
