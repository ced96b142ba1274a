namespace DiskSpace.Core;

/// <summary>
/// In-memory, bounded accumulation of file create/delete activity keyed by directory
/// path — the live "who's growing/shrinking the disk right now" signal for the monitor.
/// When <see cref="_maxFolders"/> distinct folders are tracked, activity for new folders
/// is counted in an overflow bucket rather than growing unbounded during a ransomware-scale
/// event. Thread-safe: <see cref="Record"/> is called from the watcher event thread while
/// <see cref="Top"/> is read from the UI monitor loop. Not persisted — resets on a new
/// watcher session; <see cref="Reset"/> models a new session explicitly.
/// </summary>
public sealed class LiveActivityAggregator
{
    public const int DefaultMaxFolders = 2048;

    private readonly int _maxFolders;
    private readonly object _gate = new();
    /// <summary>
    /// Keys compare case-insensitively, so "C:\Temp" and "c:\temp" share one entry; callers must
    /// pass normalized paths or trailing slashes split folders.
    /// </summary>
    private readonly Dictionary<string, Entry> _folders = new(StringComparer.OrdinalIgnoreCase);

    public LiveActivityAggregator(int maxFolders = DefaultMaxFolders)
    {
        // A zero or negative bound is raised to 1, so at least one folder is always tracked before
        // overflow starts.
        _maxFolders = Math.Max(1, maxFolders);
    }

    /// <summary>Total bytes added by activity that couldn't be attributed to a tracked folder.</summary>
    public long OverflowBytesAdded { get; private set; }
    /// <summary>Total bytes removed by activity that couldn't be attributed to a tracked folder.</summary>
    public long OverflowBytesRemoved { get; private set; }
    public int OverflowEvents { get; private set; }
    public bool AtCapacity { get { lock (_gate) return _folders.Count >= _maxFolders; } }

    /// <summary>
    /// Records a change of <paramref name="deltaBytes"/> (negative for removal) in the
    /// folder at <paramref name="folderPath"/> (already <see cref="PathUtil.Normalize"/>d
    /// by the caller). New folders past the capacity bound go to the overflow bucket.
    /// </summary>
    public void Record(string folderPath, long deltaBytes, DateTimeOffset whenUtc)
    {
        lock (_gate)
        {
            if (!_folders.TryGetValue(folderPath, out var entry))
            {
                // Only unseen folders are diverted; folders already tracked keep accumulating
                // after capacity is reached, so the earliest folders win the slots.
                if (_folders.Count >= _maxFolders)
                {
                    // A zero delta counts as an added event with no bytes, so it still bumps the
                    // event count.
                    if (deltaBytes >= 0) OverflowBytesAdded += deltaBytes;
                    else OverflowBytesRemoved += -deltaBytes;
                    OverflowEvents++;
                    return;
                }
                entry = new Entry();
                _folders[folderPath] = entry;
            }

            // Added and Removed are kept as separate positive totals; a folder that gains 100 and
            // loses 100 shows net 0 but 200 bytes of churn.
            if (deltaBytes >= 0) entry.Added += deltaBytes;
            else entry.Removed += -deltaBytes;
            entry.Events++;
            // Last is whatever timestamp the caller passed most recently, not the maximum seen, so
            // out-of-order events can move it backwards.
            entry.Last = whenUtc;
        }
    }

    /// <summary>The most active folders, ranked by absolute net change, then by event count.</summary>
    public List<LiveFolderActivity> Top(int count)
    {
        lock (_gate)
        {
            // The projection is built under the lock so the returned list is a snapshot that later
            // Record calls cannot change.
            return _folders
                .Select(kv => new LiveFolderActivity(kv.Key, kv.Value.Added, kv.Value.Removed, kv.Value.Events, kv.Value.Last))
                .OrderByDescending(f => Math.Abs(f.NetBytes))
                .ThenByDescending(f => f.Events)
                .Take(Math.Max(0, count))
                .ToList();
        }
    }

    /// <summary>Totals across every tracked folder plus the overflow bucket.</summary>
    public (long Added, long Removed, int Events, int Folders) Totals()
    {
        lock (_gate)
        {
            long added = OverflowBytesAdded, removed = OverflowBytesRemoved;
            int events = OverflowEvents;
            foreach (var entry in _folders.Values)
            {
                added += entry.Added; removed += entry.Removed; events += entry.Events;
            }
            // Folders counts only tracked entries; overflow activity adds to the byte and event
            // totals but not to this count.
            return (added, removed, events, _folders.Count);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _folders.Clear();
            // Clearing frees every capacity slot, so folders that overflowed before can be tracked
            // afterwards.
            OverflowBytesAdded = OverflowBytesRemoved = 0;
            OverflowEvents = 0;
        }
    }

    private sealed class Entry
    {
        public long Added;
        public long Removed;
        public int Events;
        public DateTimeOffset Last;
    }
}
