/*
 * Records one fired alert: its rule, volume, path, observed bytes and acknowledgment.
 */
namespace DiskSpace.Storage;

public sealed record FiredAlert(
    long Id,
    long RuleId,
    long VolumeId,
    DateTimeOffset FiredUtc,
    string Path,
    long ObservedBytes,
    string ReasonCode,
    bool Acknowledged);
