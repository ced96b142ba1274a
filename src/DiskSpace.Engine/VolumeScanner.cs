/*
 * Scans a directory tree with a pool of worker threads that take directory paths from one shared
 * queue and record each directory's own logical bytes, allocated bytes and file count. Each worker
 * also keeps its own bounded min-heap of the largest files it has seen. After every thread has
 * joined, own totals are rolled up into their parents from the deepest paths first, and the worker
 * heaps are merged into one list sorted from largest to smallest. The result is Aborted on
 * cancellation, Partial when any directory was denied or only partly read, and Complete otherwise.
 */
using System.Collections.Concurrent;
using System.IO.Enumeration;
using DiskSpace.Core;

namespace DiskSpace.Engine;

/// <summary>Settings for <see cref="VolumeScanner"/>: exclusion filter, worker count, background I/O
/// priority, size of the largest-file list and an optional progress sink.</summary>
public sealed class ScanOptions
{
    public Func<string, bool>? ShouldExclude { get; init; }
    /// <summary>
    /// The default is the processor count capped at 4; Scan raises any value below 1 to 1.
    /// </summary>
    public int DegreeOfParallelism { get; init; } = Math.Min(Environment.ProcessorCount, 4);
    public bool UseBackgroundPriority { get; init; } = true;
    /// <summary>
    /// A value of zero or less keeps no files at all: the heap never has room, and TryPeek on an
    /// empty heap fails.
    /// </summary>
    public int LargestFileCount { get; init; } = 512;
    public IProgress<ScanProgressSnapshot>? Progress { get; init; }
}

/// <summary>Producer/consumer scanner: a single <see cref="ConcurrentQueue{T}"/> (FIFO, so the scan is
/// effectively breadth-first) plus an Interlocked outstanding counter. The counter is incremented before a
/// subdirectory is enqueued and decremented after its processing finishes, so it only reaches zero when
/// nothing is left; the thread that brings it to zero signals completion.</summary>
public sealed class VolumeScanner
{
    /// <summary>Cloud placeholder attributes: such files are counted with no local allocation.</summary>
    private const int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;
    private const int FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x00040000;

    /// <summary>
    /// These fields are updated without Interlocked. Only the worker that dequeued the directory
    /// writes them, and they are read only after all threads have joined.
    /// </summary>
    private sealed class DirAccum
    {
        public long OwnBytes;
        public long OwnAlloc;
        public long OwnFiles;
    }

    public ScanResult Scan(string rootPath, ScanOptions? options = null, CancellationToken ct = default)
    {
        options ??= new ScanOptions();
        var normalizedRoot = PathUtil.Normalize(rootPath);
        if (!Directory.Exists(normalizedRoot))
            throw new DirectoryNotFoundException("Scan root not found: " + normalizedRoot);

        var clusterSize = Native.GetClusterSize(normalizedRoot);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var accums = new ConcurrentDictionary<string, DirAccum>(StringComparer.OrdinalIgnoreCase);
        var queue = new ConcurrentQueue<string>();
        var done = new ManualResetEventSlim(false);
        // Starts at 1 to count the root, which is enqueued before any worker starts.
        var outstanding = 1L;
        var dirsScanned = 0L;
        var filesSeen = 0L;
        var bytesSeen = 0L;
        var denied = 0L;
        var partial = 0L;
        var reparse = 0L;
        // Any worker may set this on cancellation; it is read only after Join.
        var aborted = false;

        accums[normalizedRoot] = new DirAccum();
        queue.Enqueue(normalizedRoot);

        // With IgnoreInaccessible off, access failures throw, so ProcessDirectory can count them.
        // With AttributesToSkip set to None, hidden and system entries are included.
        var enumOptions = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.None,
        };

        var workerHeaps = new ConcurrentBag<PriorityQueue<FileRecord, long>>();

        void ProcessDirectory(string dir, PriorityQueue<FileRecord, long> heap)
        {
            var accum = accums[dir];
            // Enumeration can fail part-way through. batch counts the entries already read, so a failure
            // after some entries is recorded as a partial read rather than a denial.
            var batch = 0;
            try
            {
                // Lazy, low-allocation enumeration: no per-entry FileInfo objects.
                foreach (var (name, length, attr, isDirectory) in new FileSystemEnumerable<(string Name, long Length, FileAttributes Attributes, bool IsDirectory)>(dir, static (ref FileSystemEntry entry) => (entry.FileName.ToString(), entry.IsDirectory ? 0L : entry.Length, entry.Attributes, entry.IsDirectory), enumOptions))
                {
                    // Cancellation is checked every 1024 entries. An early return skips the
                    // dirsScanned increment, but the worker still decrements outstanding.
                    if (++batch % 1024 == 0 && ct.IsCancellationRequested)
                        return;

                    if (isDirectory)
                    {
                        // Directory reparse points are counted but never descended, so links
                        // cannot cause cycles or count the same data twice.
                        if ((attr & FileAttributes.ReparsePoint) != 0)
                        {
                            Interlocked.Increment(ref reparse);
                            continue;
                        }
                        var childPath = Path.Join(dir, name);
                        if (options.ShouldExclude?.Invoke(childPath) == true) continue;
                        // The accumulator is registered and outstanding is incremented before the
                        // path is enqueued. This way a worker that dequeues the path always finds
                        // its entry, and the counter cannot reach zero while the child is still
                        // pending.
                        accums[childPath] = new DirAccum();
                        Interlocked.Increment(ref outstanding);
                        queue.Enqueue(childPath);
                        continue;
                    }

                    var allocSize = ComputeAllocSize(dir, name, length, attr, clusterSize);
                    accum.OwnBytes += length;
                    accum.OwnAlloc += allocSize;
                    accum.OwnFiles++;
                    Interlocked.Add(ref bytesSeen, length);
                    Interlocked.Increment(ref filesSeen);

                    // The heap is a min-heap keyed by length. With room for 3 and lengths 10, 20
                    // and 30, a 25-byte file evicts the 10. Another 10-byte file ties the smallest
                    // and is dropped.
                    if (heap.Count < options.LargestFileCount)
                    {
                        heap.Enqueue(new FileRecord(dir, name, length), length);
                    }
                    else if (heap.TryPeek(out _, out var smallestInHeap) && length > smallestInHeap)
                    {
                        heap.Dequeue();
                        heap.Enqueue(new FileRecord(dir, name, length), length);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                RecordDeniedOrPartial(batch);
            }
            catch (DirectoryNotFoundException)
            {
                // Raced with a concurrent delete; that's not a denial and there's nothing to surface.
            }
            catch (IOException)
            {
                RecordDeniedOrPartial(batch);
            }
            catch (Exception)
            {
                RecordDeniedOrPartial(batch);
            }

            // Failed directories are counted too. Progress is reported on every 250th directory,
            // naming the one just finished.
            var seen = Interlocked.Increment(ref dirsScanned);
            if (seen % 250 == 0 && options.Progress is { } progress)
                progress.Report(new ScanProgressSnapshot(seen, Interlocked.Read(ref filesSeen), Interlocked.Read(ref bytesSeen), dir));
        }

        void RecordDeniedOrPartial(int batch)
        {
            // Entries already read before the failure make this a partial read, not a total denial.
            if (batch > 0) Interlocked.Increment(ref partial);
            else Interlocked.Increment(ref denied);
        }

        void Worker()
        {
            var inBackgroundMode = options.UseBackgroundPriority && Native.EnterBackgroundMode();
            var heap = new PriorityQueue<FileRecord, long>();
            workerHeaps.Add(heap);
            try
            {
                var spin = new SpinWait();
                while (true)
                {
                    // The worker sets done so that the wait state is resolved, then exits.
                    if (ct.IsCancellationRequested) { aborted = true; done.Set(); return; }
                    if (queue.TryDequeue(out var dir))
                    {
                        ProcessDirectory(dir, heap);
                        // Only the worker whose decrement reaches zero signals; idle workers then
                        // see done and leave.
                        if (Interlocked.Decrement(ref outstanding) == 0L)
                            done.Set();
                        spin.Reset();
                    }
                    else
                    {
                        if (done.IsSet) return;
                        // After a few spins, SpinOnce begins sleeping, so idle workers don't burn
                        // CPU while others finish large directories.
                        spin.SpinOnce(sleep1Threshold: 8);
                    }
                }
            }
            finally
            {
                // Background mode applies only to the current thread, so each worker restores its
                // own priority.
                if (inBackgroundMode) Native.ExitBackgroundMode();
            }
        }

        var degree = Math.Max(1, options.DegreeOfParallelism);
        var threads = new Thread[degree];
        for (var i = 0; i < degree; i++)
        {
            threads[i] = new Thread(Worker) { IsBackground = true, Name = $"DiskSpace.Scan.{i}" };
            threads[i].Start();
        }
        foreach (var t in threads) t.Join();

        sw.Stop();

        var directories = new Dictionary<string, DirStat>(accums.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (dir, accum) in accums)
            directories[dir] = new DirStat(accum.OwnBytes, accum.OwnAlloc, accum.OwnBytes, accum.OwnFiles);
        // Deepest paths go first, so every child already holds its subtree totals before it is
        // added to its parent. For example, with root, root\a and root\a\b owning 5, 3 and 2
        // bytes, b makes a 5, and a then makes root 10. OwnBytes keeps only the parent's own
        // bytes.
        foreach (var dir in accums.Keys.OrderByDescending(PathUtil.Depth))
        {
            if (string.Equals(dir, normalizedRoot, StringComparison.OrdinalIgnoreCase)) continue;
            var parent = PathUtil.Parent(dir);
            // Paths whose parent was never recorded are skipped; the root has already been
            // excluded above.
            if (parent is null || !directories.TryGetValue(parent, out var parentStat)) continue;
            var childStat = directories[dir];
            directories[parent] = new DirStat(
                parentStat.SizeBytes + childStat.SizeBytes,
                parentStat.AllocBytes + childStat.AllocBytes,
                parentStat.OwnBytes,
                parentStat.FileCount + childStat.FileCount);
        }

        // Merges the worker heaps with the same keep-the-largest rule, so the final list holds at
        // most LargestFileCount files.
        var finalHeap = new PriorityQueue<FileRecord, long>();
        foreach (var workerHeap in workerHeaps)
        {
            while (workerHeap.TryDequeue(out var file, out var length))
            {
                if (finalHeap.Count < options.LargestFileCount)
                {
                    finalHeap.Enqueue(file, length);
                }
                else if (finalHeap.TryPeek(out _, out var smallest) && length > smallest)
                {
                    finalHeap.Dequeue();
                    finalHeap.Enqueue(file, length);
                }
            }
        }
        var largestFiles = new List<FileRecord>(finalHeap.Count);
        while (finalHeap.TryDequeue(out var f, out _)) largestFiles.Add(f);
        // A min-heap dequeues in ascending order, so reversing puts the largest file first.
        largestFiles.Reverse();

        var (free, total) = GetVolumeSpace(normalizedRoot);

        var status = aborted
            ? ScanStatus.Aborted
            : (denied > 0 || partial > 0 ? ScanStatus.Partial : ScanStatus.Complete);

        return new ScanResult
        {
            RootPath = normalizedRoot,
            Directories = directories,
            LargestFiles = largestFiles,
            Status = status,
            DeniedDirectories = denied,
            PartiallyEnumeratedDirectories = partial,
            ReparsePointsSkipped = reparse,
            Duration = sw.Elapsed,
            FreeBytes = free,
            TotalBytes = total,
        };
    }

    private static long ComputeAllocSize(string dir, string name, long length, FileAttributes attr, long clusterSize)
    {
        // Cloud placeholders report a length but have no local data, so they count as zero
        // allocation.
        if ((attr & (FileAttributes)(FILE_ATTRIBUTE_RECALL_ON_OPEN | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS)) != 0)
            return 0;

        // Sparse and compressed files can occupy less than their rounded length, so the file
        // system is asked directly.
        if ((attr & (FileAttributes.SparseFile | FileAttributes.Compressed)) != 0)
        {
            var fullPath = Path.Join(dir, name);
            return Native.GetCompressedFileSize(fullPath, length);
        }

        if (length == 0) return 0;
        // Rounds up to whole clusters. For example, 5000 bytes with 4096-byte clusters gives (5000
        // + 4095) / 4096 = 2 clusters, or 8192 bytes.
        return ((length + clusterSize - 1) / clusterSize) * clusterSize;
    }

    /// <summary>
    /// Any failure, including a root with no volume part, yields (0, 0) instead of an exception.
    /// </summary>
    private static (long Free, long Total) GetVolumeSpace(string root)
    {
        try
        {
            var volumeRoot = Path.GetPathRoot(root);
            if (string.IsNullOrEmpty(volumeRoot)) return (0, 0);
            var drive = new DriveInfo(volumeRoot);
            return (drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch
        {
            return (0, 0);
        }
    }
}
