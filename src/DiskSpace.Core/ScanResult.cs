namespace DiskSpace.Core;

/// <summary>Raw result of a full scan, in byte/count units. Formatting lives in <see cref="ScanReport"/>.</summary>
public sealed class ScanResult
{
    public required string RootPath { get; init; }
    /// <summary>
    /// Keyed by directory path; PathUtil.FindRoot works over these keys to find the hierarchy root.
    /// </summary>
    public required IReadOnlyDictionary<string, DirStat> Directories { get; init; }
    public required IReadOnlyList<FileRecord> LargestFiles { get; init; }
    public ScanStatus Status { get; init; }
    public long DeniedDirectories { get; init; }
    public long PartiallyEnumeratedDirectories { get; init; }
    public long ReparsePointsSkipped { get; init; }
    public TimeSpan Duration { get; init; }
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
}
