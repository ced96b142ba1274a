using System;

namespace DiskSpace.Core;

/// <summary>
/// Live activity of one folder since the watcher session began.
/// </summary>
public sealed record LiveFolderActivity(
    string FolderPath,
    long BytesAdded,
    long BytesRemoved,
    int Events,
    DateTimeOffset LastUtc)
{
    /// <summary>Bytes added less bytes removed; negative when the folder shrank.</summary>
    public long NetBytes => BytesAdded - BytesRemoved;
}
