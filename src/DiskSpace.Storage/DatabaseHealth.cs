using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace DiskSpace.Storage;

/// <summary>
/// What came of opening (and, if needed, recovering) the history database. A corruption
/// is never a crash: it's quarantined and a fresh database started.
/// </summary>
public sealed record DatabaseOpenResult(
    HistoryStore Store,
    DatabaseOpenOutcome Outcome,
    string? QuarantinedTo,
    string? FailureDetail);

public enum DatabaseOpenOutcome
{
    /// <summary>The database opened normally.</summary>
    Opened,
    /// <summary>The existing database was unreadable and was set aside; a fresh one was created.</summary>
    RebuiltAfterCorruption,
}

/// <summary>
/// The history store's corruption handling: a corrupted database is moved aside
/// rather than deleted &mdash; it's diagnostic evidence and may be recoverable &mdash; and a fresh
/// one started. <see cref="HistoryStore"/> detects corruption on every entry point
/// (<see cref="InvalidDataException"/>).
/// </summary>
public static class DatabaseHealth
{
    /// <summary>Bounded retention for quarantined copies.</summary>
    public const int MaxQuarantineFiles = 3;

    /// <summary>
    /// Opens the store, recovering from corruption by quarantining the database. Never throws for
    /// corruption; a filesystem error that isn't corruption (disk full, permissions) propagates &mdash;
    /// that one is genuinely fatal and belongs to the caller's crash path.
    /// </summary>
    public static DatabaseOpenResult OpenOrRebuild(string dbPath)
    {
        try
        {
            return new DatabaseOpenResult(new HistoryStore(dbPath), DatabaseOpenOutcome.Opened, null, null);
        }
        catch (InvalidDataException corrupt)
        {
            // Both the store's own corruption signal and SQLite's corruption codes take the same
            // recovery path.
            return Rebuild(dbPath, corrupt.Message);
        }
        catch (SqliteException sql) when (IsCorruption(sql))
        {
            return Rebuild(dbPath, sql.Message);
        }
    }

    /// <summary>
    /// Only these SQLite codes count as corruption; any other SqliteException propagates to the
    /// caller.
    /// </summary>
    private static bool IsCorruption(SqliteException ex) =>
        ex.SqliteErrorCode is SQLitePCL.raw.SQLITE_CORRUPT or SQLitePCL.raw.SQLITE_NOTADB;

    private static DatabaseOpenResult Rebuild(string dbPath, string detail)
    {
        var full = Path.GetFullPath(dbPath);
        var dir = Path.GetDirectoryName(full) ?? ".";
        // The directory may not exist yet; the quarantine paths and the fresh database are built
        // inside it.
        Directory.CreateDirectory(dir);

        var stamp = DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyyMMdd-HHmmss");
        var stem = Path.GetFileNameWithoutExtension(full);
        var quarantine = Path.Combine(dir, $"{stem}.corrupt-{stamp}.db");
        // Two recoveries within one second share a stamp, so a numeric suffix keeps the earlier
        // copy, e.g. history.corrupt-20240101-120000-1.db.
        for (var n = 1; File.Exists(quarantine); n++)
        {
            quarantine = Path.Combine(dir, $"{stem}.corrupt-{stamp}-{n}.db");
        }

        // The main file itself must move, or the reopen below meets the same damage: a failure
        // here propagates like any other filesystem error.
        if (File.Exists(full)) File.Move(full, quarantine);
        // The WAL and SHM sidecars move with the main file; left behind, they would be paired with
        // the fresh database under the same name.
        MoveAside(full + "-wal", quarantine + "-wal");
        MoveAside(full + "-shm", quarantine + "-shm");
        PruneQuarantine(dir, stem);

        // This second open is not guarded, so if the fresh database also fails, the exception
        // reaches the caller.
        return new DatabaseOpenResult(new HistoryStore(dbPath), DatabaseOpenOutcome.RebuiltAfterCorruption, quarantine, detail);
    }

    private static void MoveAside(string from, string to)
    {
        try
        {
            if (File.Exists(from))
            {
                // overwrite is needed for the sidecars: a stale quarantine -wal or -shm may
                // already sit at the target even when the .db name was free.
                File.Move(from, to, overwrite: true);
            }
        }
        catch (IOException)
        {
            // Best effort: a sidecar WAL/SHM missing or locked must not block recovery.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    // Quarantined copies accumulate across crashes; without a bound the diagnostic directory
    // grows without end. Latest few only.
    private static void PruneQuarantine(string dir, string stem)
    {
        // Pruning is best effort; a failure here must never turn a successful rebuild into a
        // crash.
        try
        {
            // Ordered newest first by creation time, so the three most recent copies survive and
            // every older one is deleted together with its sidecars.
            foreach (var old in new DirectoryInfo(dir).GetFiles($"{stem}.corrupt-*.db")
                         .OrderByDescending(f => f.CreationTimeUtc)
                         .Skip(MaxQuarantineFiles)
                         .ToList())
            {
                TryDelete(old.FullName);
                TryDelete(old.FullName + "-wal");
                TryDelete(old.FullName + "-shm");
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Current size and invariant counts for the Settings pane. Tolerant: files
    /// that are momentarily absent count as zero bytes rather than throwing.
    /// </summary>
    public static DatabaseStats Measure(HistoryStore store, string dbPath)
    {
        // The SHM file is not measured; only the main file and WAL are reported.
        var main = SafeLength(dbPath);
        var wal = SafeLength(dbPath + "-wal");
        var (snapshots, dirRows, pathRows) = store.CountRows();
        return new DatabaseStats(main, wal, snapshots, dirRows, pathRows);
    }

    private static long SafeLength(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }
}
