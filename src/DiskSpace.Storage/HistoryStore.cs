using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using DiskSpace.Core;

namespace DiskSpace.Storage;

/// <summary>
/// The on-disk history store: one SQLite file holding every recorded scan.
///
/// Tables:
///   volume       immutable disk identities
///   snapshot     one row per scan, with health and scan metadata
///   path_dict    the path intern dictionary — every path in the database exists
///                once, as a row, however many snapshots mention it
///   dir_stat     one row per changed directory per snapshot. The only bulk table.
///   top_file     the recorded large files of each snapshot
///
/// Why this shape instead of a row per file:
///   - A snapshot's view needs only its directory aggregates — an
///     O(directories) query — never a file detail row.
///   - "What changed" is a comparison of two snapshots' directory trees and
///     runs off counted aggregates.
///   - Pruning is safe because dir_stat is already rolled up to directories:
///     dropping a snapshot drops directory rows, it never invalidates others.
///
/// Everything here is synchronous — callers do their own threading.
/// </summary>
public sealed class HistoryStore : IDisposable
{
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Keys use the lower-cased name because path_dict.name is COLLATE NOCASE, so "Users" and
    /// "users" under one parent are one row and must share one cached id.
    /// </summary>
    private readonly Dictionary<(long? Parent, string NameLower), long> _pathIdCache = new();
    /// <summary>
    /// Reverse map from path_id to its parent and stored name, filled on insert, lookup and
    /// resolve, so rebuilding a path seldom needs a query.
    /// </summary>
    private readonly Dictionary<long, (long? Parent, string Name)> _pathRowCache = new();

    public string DatabasePath { get; }

    public HistoryStore(string dbPath)
    {
        DatabasePath = Path.GetFullPath(dbPath);
        // SQLite creates the file but not its folder. For a bare file name that is the current
        // folder, so the call creates nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath) ?? ".");
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString());
        _conn.Open();

        try
        {
            Execute("PRAGMA journal_mode = WAL;");
            Execute("PRAGMA synchronous = NORMAL;");
            Execute("PRAGMA foreign_keys = ON;");
            Execute("PRAGMA auto_vacuum = INCREMENTAL;");

            // quick_check(1) stops at the first problem, so any result other than "ok" is that one
            // message and goes straight into the exception.
            var check = Scalar<string>("PRAGMA quick_check(1);");
            if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("History database failed integrity check: " + check);

            // Migrate runs only after the integrity check passes, so schema changes are never made
            // to a file already reported as damaged.
            Migrate();
        }
        catch
        {
            // Release the pooled handle too, so nothing keeps the file open
            // after a failed open. The original exception is rethrown.
            CloseHard();
            throw;
        }
    }

    /// Best-effort shutdown of a failed store: close, dispose, and purge the
    /// pool so the file is genuinely released. Only called when the database
    /// is already unusable, so this must never throw.
    private void CloseHard()
    {
        try
        {
            _conn.Close();
            _conn.Dispose();
            // The pool is purged after Dispose because a disposed pooled connection can still hold
            // the file handle.
            SqliteConnection.ClearPool(_conn);
        }
        catch (Exception)
        {
            // releasing a broken store must not mask the real failure
        }
    }

    private void Migrate()
    {
        Execute(@"
CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT);

CREATE TABLE IF NOT EXISTS volume (
  volume_id      INTEGER PRIMARY KEY AUTOINCREMENT,
  guid           TEXT NOT NULL UNIQUE,
  serial         INTEGER NOT NULL DEFAULT 0,
  label          TEXT NOT NULL DEFAULT '',
  fs_type        TEXT NOT NULL DEFAULT '',
  total_bytes    INTEGER NOT NULL DEFAULT 0,
  first_seen_utc INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS snapshot (
  snapshot_id INTEGER PRIMARY KEY AUTOINCREMENT,
  volume_id   INTEGER NOT NULL REFERENCES volume(volume_id),
  taken_utc   INTEGER NOT NULL,
  free_bytes  INTEGER NOT NULL DEFAULT 0,
  used_bytes  INTEGER NOT NULL DEFAULT 0,
  scan_ms     INTEGER NOT NULL DEFAULT 0,
  scan_mode   TEXT NOT NULL DEFAULT 'full',
  status      TEXT NOT NULL DEFAULT 'complete',
  keyframe    INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_snapshot_volume_time ON snapshot(volume_id, taken_utc);

CREATE TABLE IF NOT EXISTS path_dict (
  path_id   INTEGER PRIMARY KEY AUTOINCREMENT,
  parent_id INTEGER REFERENCES path_dict(path_id),
  name      TEXT NOT NULL COLLATE NOCASE
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_path_dict_parent_name
  ON path_dict(IFNULL(parent_id, 0), name);

CREATE TABLE IF NOT EXISTS dir_stat (
  snapshot_id INTEGER NOT NULL REFERENCES snapshot(snapshot_id),
  path_id     INTEGER NOT NULL REFERENCES path_dict(path_id),
  size_bytes  INTEGER NOT NULL,
  alloc_bytes INTEGER NOT NULL,
  own_bytes   INTEGER NOT NULL,
  file_count  INTEGER NOT NULL,
  deleted     INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (path_id, snapshot_id)
) WITHOUT ROWID;
CREATE INDEX IF NOT EXISTS idx_dir_stat_snapshot ON dir_stat(snapshot_id);

CREATE TABLE IF NOT EXISTS top_file (
  snapshot_id INTEGER NOT NULL REFERENCES snapshot(snapshot_id),
  dir_path    TEXT NOT NULL,
  file_name   TEXT NOT NULL,
  size_bytes  INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_top_file_snapshot ON top_file(snapshot_id);
");
        // DO NOTHING means an existing row, such as '2' written by MigrateV2, is never lowered
        // back to '1' on a later open.
        Execute("INSERT INTO meta(key, value) VALUES('schema_version', '1') " +
                "ON CONFLICT(key) DO NOTHING;");

        try
        {
            // MigrateV2 runs on every open. Its DDL is all IF NOT EXISTS, so repeating it changes
            // nothing.
            MigrateV2();
        }
        catch (SqliteException ex)
        {
            // Schema v2 (annotations + alert_rule + alert_fired) is additive;
            // if SQLite refuses the new DDL, everything bound to the v1
            // tables keeps working.
            SchemaWarning = "annotations/alerts unavailable: " + ex.Message;
        }
    }

    /// <summary>
    ///   Schema v2. Additive only: no existing table is altered.
    ///   Annotations are snapshot-keyed; alert rules belong to a volume,
    ///   and fired alerts are indexed by volume and time.
    /// </summary>
    private void MigrateV2()
    {
        Execute(@"
CREATE TABLE IF NOT EXISTS annotation (
  annotation_id INTEGER PRIMARY KEY AUTOINCREMENT,
  snapshot_id   INTEGER NOT NULL REFERENCES snapshot(snapshot_id),
  note          TEXT NOT NULL,
  created_utc   INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_annotation_snapshot ON annotation(snapshot_id);

CREATE TABLE IF NOT EXISTS alert_rule (
  rule_id         INTEGER PRIMARY KEY AUTOINCREMENT,
  volume_id       INTEGER NOT NULL REFERENCES volume(volume_id),
  kind            TEXT NOT NULL,
  target_path     TEXT NOT NULL DEFAULT '',
  threshold_bytes INTEGER NOT NULL DEFAULT 0,
  window_hours    INTEGER NOT NULL DEFAULT 24,
  enabled         INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS idx_alert_rule_volume ON alert_rule(volume_id);

CREATE TABLE IF NOT EXISTS alert_fired (
  fired_id       INTEGER PRIMARY KEY AUTOINCREMENT,
  rule_id        INTEGER NOT NULL,
  volume_id      INTEGER NOT NULL,
  fired_utc      INTEGER NOT NULL,
  path           TEXT NOT NULL DEFAULT '',
  observed_bytes INTEGER NOT NULL DEFAULT 0,
  reason_code    TEXT NOT NULL DEFAULT '',
  acknowledged   INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_alert_fired_time ON alert_fired(volume_id, fired_utc);
");
        // Unlike the v1 insert, this overwrites, so a database created at v1 is raised to '2' once
        // its v2 tables exist.
        Execute("INSERT INTO meta(key, value) VALUES('schema_version', '2') " +
                "ON CONFLICT(key) DO UPDATE SET value = '2';");
    }

    /// <summary>
    ///   Non-null when the v2 schema could not be created — set once
    ///   during Migrate, never after.
    /// </summary>
    public string? SchemaWarning { get; private set; }

    // ------------------------------------------------------------------
    // annotations
    //
    // User notes attached to a snapshot. When pruning removes a snapshot,
    // its notes move to the next surviving snapshot, or are dropped if
    // there is none.
    // ------------------------------------------------------------------

    public const int MaxAnnotationLength = 500;

    public long AddAnnotation(long snapshotId, string note, DateTimeOffset nowUtc)
    {
        var trimmed = (note ?? string.Empty).Trim();
        // Whitespace-only and null notes both trim to zero length and are rejected before any
        // write.
        if (trimmed.Length == 0) throw new ArgumentException("Annotation cannot be empty.", nameof(note));
        if (trimmed.Length > MaxAnnotationLength)
        {
            // Truncate on a code-point boundary so a supplementary-plane
            // glyph (emoji) never gets split into an unpaired surrogate,
            // which would fail encoding on write.
            int cut = MaxAnnotationLength;
            // If the 500th char is the first half of a surrogate pair, the cut moves back to 499
            // so the pair is dropped whole. A low surrogate at that position ends a complete pair
            // and is kept.
            if (char.IsHighSurrogate(trimmed[cut - 1])) cut--;
            trimmed = trimmed[..cut];
        }

        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO annotation (snapshot_id, note, created_utc)
VALUES ($s, $n, $t) RETURNING annotation_id;";
        cmd.Parameters.AddWithValue("$s", snapshotId);
        cmd.Parameters.AddWithValue("$n", trimmed);
        cmd.Parameters.AddWithValue("$t", nowUtc.ToUnixTimeSeconds());
        return (long)cmd.ExecuteScalar()!;
    }

    public IReadOnlyList<Annotation> ListAnnotations(long volumeId)
    {
        var list = new List<Annotation>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"
SELECT a.annotation_id, a.snapshot_id, a.note, a.created_utc
FROM annotation a
JOIN snapshot s ON s.snapshot_id = a.snapshot_id
WHERE s.volume_id = $v
ORDER BY a.created_utc DESC;";
        cmd.Parameters.AddWithValue("$v", volumeId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new Annotation(
                r.GetInt64(0),
                r.GetInt64(1),
                r.GetString(2),
                DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(3))));
        }
        return list;
    }

    public void DeleteAnnotation(long annotationId)
    {
        Execute("DELETE FROM annotation WHERE annotation_id = $id;",
                ("$id", annotationId));
    }

    // ------------------------------------------------------------------
    // alert rules + fired alerts.
    //
    // Rules are user-declared triggers per volume. Fired alerts are the
    // recorded occurrences of a rule crossing, which can be acknowledged.
    // ------------------------------------------------------------------

    public long UpsertAlertRule(AlertRule rule)
    {
        // Only kinds that AlertRule accepts reach the table, because the kind column itself takes
        // any text.
        if (!AlertRule.IsKnownKind(rule.Kind))
            throw new ArgumentException($"Unknown alert kind '{rule.Kind}'.", nameof(rule));

        // A positive Id means update in place, and VolumeId is then ignored, so a rule cannot be
        // moved to another volume. An Id of zero or below always inserts a new rule.
        if (rule.Id > 0)
        {
            Execute(@"UPDATE alert_rule
                      SET kind = $k, target_path = $p, threshold_bytes = $b, window_hours = $w, enabled = $e
                      WHERE rule_id = $id;",
                ("$k", rule.Kind),
                ("$p", rule.TargetPath),
                ("$b", rule.ThresholdBytes),
                ("$w", rule.WindowHours),
                ("$e", rule.Enabled ? 1 : 0),
                ("$id", rule.Id));
            return rule.Id;
        }

        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO alert_rule (volume_id, kind, target_path, threshold_bytes, window_hours, enabled)
VALUES ($v, $k, $p, $b, $w, $e) RETURNING rule_id;";
        cmd.Parameters.AddWithValue("$v", rule.VolumeId);
        cmd.Parameters.AddWithValue("$k", rule.Kind);
        cmd.Parameters.AddWithValue("$p", rule.TargetPath);
        cmd.Parameters.AddWithValue("$b", rule.ThresholdBytes);
        cmd.Parameters.AddWithValue("$w", rule.WindowHours);
        cmd.Parameters.AddWithValue("$e", rule.Enabled ? 1 : 0);
        return (long)cmd.ExecuteScalar()!;
    }

    public IReadOnlyList<AlertRule> ListAlertRules(long volumeId)
    {
        var list = new List<AlertRule>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT rule_id, volume_id, kind, target_path, threshold_bytes, window_hours, enabled
FROM alert_rule WHERE volume_id = $v ORDER BY rule_id;";
        cmd.Parameters.AddWithValue("$v", volumeId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new AlertRule(
                r.GetInt64(0),
                r.GetInt64(1),
                r.GetString(2),
                r.GetString(3),
                r.GetInt64(4),
                r.GetInt32(5),
                r.GetInt64(6) != 0));
        }
        return list;
    }

    public void DeleteAlertRule(long ruleId)
    {
        // The fired alerts of a rule go first. alert_fired has no foreign key, so nothing else
        // would remove them once the rule is gone.
        Execute("DELETE FROM alert_fired WHERE rule_id = $id;", ("$id", ruleId));
        Execute("DELETE FROM alert_rule WHERE rule_id = $id;", ("$id", ruleId));
    }

    /// <summary>
    ///   Record a fired alert. Returns the new fired_id, or null if an
    ///   identical alert (same rule_id, same path) was already fired in
    ///   the supplied dedup window. The window is a parameter rather
    ///   than implicit wall-clock math so callers can reason about
    ///   "one alert per cycle" cleanly.
    /// </summary>
    public long? RecordFiredAlert(FiredAlert alert, TimeSpan dedupWindow)
    {
        // Example: an alert fired at 10:00 with a one-hour window is suppressed if the same rule
        // and path already fired at or after 09:00. The comparison is inclusive, so a fire exactly
        // on the edge still counts as a duplicate.
        var since = alert.FiredUtc.Subtract(dedupWindow).ToUnixTimeSeconds();
        var dup = Scalar<long>(
            "SELECT COUNT(*) FROM alert_fired\n" +
            "WHERE rule_id = $r AND path = $p AND fired_utc >= $since;",
            ("$r", alert.RuleId),
            ("$p", alert.Path),
            ("$since", since));
        if (dup > 0) return null;

        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO alert_fired (rule_id, volume_id, fired_utc, path, observed_bytes, reason_code, acknowledged)
VALUES ($r, $v, $t, $p, $b, $c, 0) RETURNING fired_id;";
        cmd.Parameters.AddWithValue("$r", alert.RuleId);
        cmd.Parameters.AddWithValue("$v", alert.VolumeId);
        cmd.Parameters.AddWithValue("$t", alert.FiredUtc.ToUnixTimeSeconds());
        cmd.Parameters.AddWithValue("$p", alert.Path);
        cmd.Parameters.AddWithValue("$b", alert.ObservedBytes);
        cmd.Parameters.AddWithValue("$c", alert.ReasonCode);
        return (long)cmd.ExecuteScalar()!;
    }

    public IReadOnlyList<FiredAlert> ListFiredAlerts(long volumeId, int limit = 100)
    {
        var list = new List<FiredAlert>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT fired_id, rule_id, volume_id, fired_utc, path, observed_bytes, reason_code, acknowledged
FROM alert_fired WHERE volume_id = $v ORDER BY fired_utc DESC LIMIT $n;";
        cmd.Parameters.AddWithValue("$v", volumeId);
        // The limit is forced into 1..1000: 0 or a negative value returns one row, and 5000
        // returns 1000.
        cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 1000));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new FiredAlert(
                r.GetInt64(0),
                r.GetInt64(1),
                r.GetInt64(2),
                DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(3)),
                r.GetString(4),
                r.GetInt64(5),
                r.GetString(6),
                r.GetInt64(7) != 0));
        }
        return list;
    }

    public void AcknowledgeAlert(long firedId)
    {
        Execute("UPDATE alert_fired SET acknowledged = 1 WHERE fired_id = $id;",
                ("$id", firedId));
    }

    public int UnacknowledgedAlertCount(long volumeId)
    {
        // The COUNT is narrowed to int, which holds as long as one volume has fewer than about 2.1
        // billion unacknowledged alerts.
        return (int)Scalar<long>(
            "SELECT COUNT(*) FROM alert_fired WHERE volume_id = $v AND acknowledged = 0;",
            ("$v", volumeId));
    }

    /// <summary>Row counts of the main tables.</summary>
    public (long Snapshots, long DirStats, long PathEntries) CountRows() => (
        Scalar<long>("SELECT COUNT(*) FROM snapshot;"),
        Scalar<long>("SELECT COUNT(*) FROM dir_stat;"),
        Scalar<long>("SELECT COUNT(*) FROM path_dict;"));

    /// <summary>
    /// Reclaim space after pruning. Incremental vacuum returns pages freed by
    /// deletes to the OS without locking the whole file for the length of a
    /// full VACUUM. Also folds the WAL back into the main file so the on-disk
    /// footprint is real, not a ballooning WAL.
    /// </summary>
    public void Compact()
    {
        Execute("PRAGMA incremental_vacuum;");
        // TRUNCATE empties the WAL file as well as checkpointing it, so the disk size reported
        // afterwards includes no leftover log.
        Execute("PRAGMA wal_checkpoint(TRUNCATE);");
    }

    /// <summary>
    /// The wipe: drop every snapshot and every aggregate so the store starts
    /// empty. Distinct from Prune() — prune thins history under a retention
    /// policy, this deletes the lot. VACUUMs afterwards so the deleted pages
    /// are actually returned to the OS; a table delete alone leaves the file
    /// the same size.
    /// </summary>
    public void DeleteAllHistory()
    {
        // Deletes run children first because foreign_keys is ON: dir_stat and annotation reference
        // snapshot, and dir_stat references path_dict, so snapshot and path_dict can only go after
        // them.
        using (var tx = _conn.BeginTransaction())
        {
            // Annotations and alert fires refer to snapshots; wipe them first.
            Execute(tx, "DELETE FROM alert_fired;");
            Execute(tx, "DELETE FROM annotation;");
            Execute(tx, "DELETE FROM dir_stat;");
            Execute(tx, "DELETE FROM top_file;");
            Execute(tx, "DELETE FROM snapshot;");
            Execute(tx, "DELETE FROM path_dict;");
            tx.Commit();
        }
        // Without clearing, the caches would hand out path_ids whose rows were just deleted, and
        // new dir_stat rows would fail their foreign key.
        _pathIdCache.Clear();
        _pathRowCache.Clear();
        // VACUUM cannot run inside a transaction, so it comes after the commit.
        Execute("VACUUM;");
    }

    // ------------------------------------------------------------------
    // volumes & snapshots
    // ------------------------------------------------------------------

    public long EnsureVolume(VolumeIdentity identity, DateTimeOffset nowUtc)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO volume (guid, serial, label, fs_type, total_bytes, first_seen_utc)
VALUES ($guid, $serial, $label, $fs, $total, $now)
ON CONFLICT(guid) DO UPDATE SET
  serial = excluded.serial, label = excluded.label,
  fs_type = excluded.fs_type, total_bytes = excluded.total_bytes
RETURNING volume_id;";
        cmd.Parameters.AddWithValue("$guid", identity.Guid);
        cmd.Parameters.AddWithValue("$serial", identity.Serial);
        cmd.Parameters.AddWithValue("$label", identity.Label);
        cmd.Parameters.AddWithValue("$fs", identity.FileSystem);
        cmd.Parameters.AddWithValue("$total", identity.TotalBytes);
        cmd.Parameters.AddWithValue("$now", nowUtc.ToUnixTimeSeconds());
        // RETURNING gives the id on both branches, the new row or the existing one updated in
        // place. first_seen_utc is not in the update list, so it keeps its original value.
        return (long)cmd.ExecuteScalar()!;
    }

    public IReadOnlyList<(long Id, string Guid, string Label)> ListVolumes()
    {
        var list = new List<(long, string, string)>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT volume_id, guid, label FROM volume ORDER BY volume_id;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2)));
        return list;
    }

    /// <summary>
    /// Persist one scan result as a new snapshot. Directory rows are written with
    /// changelog semantics: a directory is written only when its statistics differ
    /// from the volume's previous snapshot (or it is new), and a directory that
    /// disappeared is written once as a 'deleted' marker. An unchanged tree
    /// therefore costs comparisons, not thousands of row writes per snapshot.
    ///
    /// Every 25th snapshot per volume is a full keyframe (every directory row
    /// written) so reads never replay an unbounded changelog. Queries resolve a
    /// directory as of snapshot S as max(snapshot_id <= S) for that path.
    /// </summary>
    public long CommitSnapshot(long volumeId, ScanResult scan, DateTimeOffset takenUtc,
        string scanMode = "full")
    {
        // Both the previous snapshot and the count are read before the transaction opens, so the
        // counter below does not yet include the snapshot being written.
        var prev = Scalar<long?>(
            "SELECT MAX(snapshot_id) FROM snapshot WHERE volume_id = $v;", ("$v", volumeId));
        var prevTree = prev is { } p
            ? GetTreeAt(p)
            : new Dictionary<string, DirStat>(StringComparer.OrdinalIgnoreCase);
        var snapNo = Scalar<long>(
            "SELECT COUNT(*) FROM snapshot WHERE volume_id = $v;", ("$v", volumeId));
        // Example: with 25 snapshots already stored, 25 % 25 == 0 and the 26th is a keyframe, as
        // are the 51st and later ones on the same cycle. The first snapshot of a volume is always
        // a keyframe. After pruning, the count no longer matches the ids, so the spacing shifts.
        bool keyframe = prev is null || snapNo % 25 == 0;

        using var tx = _conn.BeginTransaction();

        long snapshotId;
        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO snapshot (volume_id, taken_utc, free_bytes, used_bytes, scan_ms, scan_mode, status, keyframe)
VALUES ($v, $taken, $free, $used, $ms, $mode, $status, $kf)
RETURNING snapshot_id;";
            cmd.Parameters.AddWithValue("$v", volumeId);
            cmd.Parameters.AddWithValue("$taken", takenUtc.ToUnixTimeSeconds());
            cmd.Parameters.AddWithValue("$free", scan.FreeBytes);
            // Used space is derived from the scan totals, not measured separately.
            cmd.Parameters.AddWithValue("$used", scan.TotalBytes - scan.FreeBytes);
            cmd.Parameters.AddWithValue("$ms", (long)scan.Duration.TotalMilliseconds);
            cmd.Parameters.AddWithValue("$mode", scanMode);
            // Lower-casing keeps stored statuses in the same form as the column default
            // 'complete'.
            cmd.Parameters.AddWithValue("$status", scan.Status.ToString().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$kf", keyframe ? 1 : 0);
            snapshotId = (long)cmd.ExecuteScalar()!;
        }

        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dir_stat (snapshot_id, path_id, size_bytes, alloc_bytes, own_bytes, file_count, deleted)
VALUES ($snap, $path, $size, $alloc, $own, $files, $del);";
            var pSnap = cmd.Parameters.Add("$snap", SqliteType.Integer);
            var pPath = cmd.Parameters.Add("$path", SqliteType.Integer);
            var pSize = cmd.Parameters.Add("$size", SqliteType.Integer);
            var pAlloc = cmd.Parameters.Add("$alloc", SqliteType.Integer);
            var pOwn = cmd.Parameters.Add("$own", SqliteType.Integer);
            var pFiles = cmd.Parameters.Add("$files", SqliteType.Integer);
            var pDel = cmd.Parameters.Add("$del", SqliteType.Integer);
            pSnap.Value = snapshotId;

            foreach (var (path, stat) in scan.Directories)
            {
                // A keyframe skips this test and writes every directory, so as-of reads never have
                // to look before it.
                if (!keyframe && prevTree.TryGetValue(path, out var old) && old == stat)
                    continue; // changelog: unchanged since the previous snapshot

                pPath.Value = InternPath(path, scan.RootPath, tx);
                pSize.Value = stat.SizeBytes;
                pAlloc.Value = stat.AllocBytes;
                pOwn.Value = stat.OwnBytes;
                pFiles.Value = stat.FileCount;
                pDel.Value = 0;
                cmd.ExecuteNonQuery();
            }

            // A keyframe writes no tombstones. A path missing from a keyframe has no row in the
            // replay range that starts there, so it is already absent.
            if (!keyframe)
            {
                // Directories that vanished: one predecessor row each, then silence.
                foreach (var path in prevTree.Keys)
                {
                    // Paths are matched through the dictionary's comparer. prevTree uses
                    // OrdinalIgnoreCase, so a change of case alone is not treated as deletion.
                    if (scan.Directories.ContainsKey(path)) continue;
                    pPath.Value = InternPath(path, scan.RootPath, tx);
                    // Tombstones carry zero statistics. GetTreeAt skips them on the deleted flag,
                    // not on the sizes.
                    pSize.Value = 0; pAlloc.Value = 0; pOwn.Value = 0; pFiles.Value = 0;
                    pDel.Value = 1;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO top_file (snapshot_id, dir_path, file_name, size_bytes) VALUES ($s, $d, $n, $b);";
            var pSnap = cmd.Parameters.Add("$s", SqliteType.Integer);
            var pDir = cmd.Parameters.Add("$d", SqliteType.Text);
            var pName = cmd.Parameters.Add("$n", SqliteType.Text);
            var pBytes = cmd.Parameters.Add("$b", SqliteType.Integer);
            pSnap.Value = snapshotId;
            foreach (var f in scan.LargestFiles)
            {
                pDir.Value = f.DirectoryPath;
                pName.Value = f.FileName;
                pBytes.Value = f.SizeBytes;
                cmd.ExecuteNonQuery();
            }
        }

        // Snapshot, directory rows and top files become visible together or not at all.
        tx.Commit();
        return snapshotId;
    }

    /// <summary>
    /// Reconstruct the directory tree of a volume as it was at a snapshot: for
    /// every directory path, its last recorded state at or before that snapshot
    /// (and after the most recent keyframe), skipping tombstones. One pass.
    /// </summary>
    public Dictionary<string, DirStat> GetTreeAt(long snapshotId)
    {
        var volumeId = Scalar<long>(
            "SELECT volume_id FROM snapshot WHERE snapshot_id = $s;", ("$s", snapshotId));
        // Replay base = the most recent keyframe at or before the target; rows
        // for a path are contiguous across keyframes (every path is written in
        // every keyframe), so scoping the latest-row query to [base, target]
        // yields exactly "last recorded state".
        var baseKeyframe = Scalar<long?>(
            "SELECT MAX(snapshot_id) FROM snapshot WHERE volume_id = $v " +
            "AND snapshot_id <= $s AND keyframe = 1;",
            ("$v", volumeId), ("$s", snapshotId)) ?? snapshotId; // no keyframe found
        var tree = new Dictionary<string, DirStat>(StringComparer.OrdinalIgnoreCase);

        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"
SELECT d.path_id, d.size_bytes, d.alloc_bytes, d.own_bytes, d.file_count, d.deleted
FROM dir_stat d
JOIN (
  SELECT ds.path_id AS pid, MAX(ds.snapshot_id) AS max_snap
  FROM dir_stat ds
  JOIN snapshot s ON s.snapshot_id = ds.snapshot_id
  WHERE s.volume_id = $v AND ds.snapshot_id BETWEEN $kf AND $target
  GROUP BY ds.path_id
) latest ON latest.pid = d.path_id AND latest.max_snap = d.snapshot_id;";
        cmd.Parameters.AddWithValue("$v", volumeId);
        cmd.Parameters.AddWithValue("$kf", baseKeyframe);
        cmd.Parameters.AddWithValue("$target", snapshotId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A path whose latest row in range is a tombstone is left out entirely rather than
            // reported with zero size.
            if (r.GetInt64(5) != 0) continue; // tombstoned at or before this snapshot
            var path = ResolvePath(r.GetInt64(0));
            tree[path] = new DirStat(r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4));
        }
        return tree;
    }

    public IReadOnlyList<SnapshotInfo> ListSnapshots(long volumeId)
    {
        var list = new List<SnapshotInfo>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT snapshot_id, taken_utc, free_bytes, used_bytes, status, scan_mode, keyframe
FROM snapshot WHERE volume_id = $v ORDER BY snapshot_id;";
        cmd.Parameters.AddWithValue("$v", volumeId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new SnapshotInfo(r.GetInt64(0), DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(1)),
                r.GetInt64(2), r.GetInt64(3), r.GetString(4), r.GetString(5), r.GetInt64(6) != 0));
        return list;
    }

    public IReadOnlyList<FileRecord> GetTopFiles(long snapshotId)
    {
        var list = new List<FileRecord>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT dir_path, file_name, size_bytes FROM top_file WHERE snapshot_id = $s ORDER BY size_bytes DESC;";
        cmd.Parameters.AddWithValue("$s", snapshotId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new FileRecord(r.GetString(0), r.GetString(1), r.GetInt64(2)));
        return list;
    }

    // ------------------------------------------------------------------
    // pruning
    // ------------------------------------------------------------------

    /// <summary>
    /// Apply the retention policy to one volume: snapshots older than the
    /// retention horizon are dropped, snapshots older than 48 hours are thinned
    /// to one per day, and the newest snapshot always survives.
    ///
    /// Changelog preservation: before a snapshot is deleted, its directory rows
    /// that the next surviving snapshot does not supersede are moved onto that
    /// survivor, so as-of queries still resolve every path. Its annotations
    /// move along with them.
    /// </summary>
    public int Prune(long volumeId, bool premium, DateTimeOffset nowUtc)
    {
        // Ascending order matters below: the first scan seen on each UTC day is the one kept.
        var snaps = ListSnapshots(volumeId); // ascending
        if (snaps.Count == 0) return 0;

        var horizonCutoff = nowUtc.AddDays(-RetentionPolicy.HorizonDays(premium)).ToUnixTimeSeconds();
        var keep48h = nowUtc.AddHours(-48).ToUnixTimeSeconds();
        var dead = new List<long>();
        var keptDays = new HashSet<string>();

        foreach (var s in snaps)
        {
            var taken = s.TakenUtc.ToUnixTimeSeconds();
            // Timestamps are compared as Unix seconds, matching the stored form.
            if (taken < horizonCutoff)
            {
                dead.Add(s.SnapshotId); // beyond the retention horizon
                continue;
            }
            if (taken >= keep48h) continue; // last 48h: every scan

            // Days are grouped by UTC date, so two scans on one local day can land in separate
            // buckets.
            var day = s.TakenUtc.UtcDateTime.ToString("yyyy-MM-dd");
            if (!keptDays.Add(day)) dead.Add(s.SnapshotId); // 1/day beyond 48h
        }

        // The newest snapshot is kept even when it is older than the horizon, so a volume never
        // loses its last state.
        dead.Remove(snaps[^1].SnapshotId);
        if (dead.Count == 0) return 0;
        var survivorsSorted = snaps.Select(s => s.SnapshotId).Except(dead).OrderBy(x => x).ToList();

        using var tx = _conn.BeginTransaction();
        foreach (var deadId in dead.OrderBy(x => x))
        {
            // The next surviving snapshot takes over the rows it does not
            // itself supersede.
            var next = survivorsSorted.FirstOrDefault(x => x > deadId);

            if (next != 0)
            {
                // Processing dead snapshots oldest first makes chains fold correctly. Example: for
                // dead A then dead B then survivor S, A's rows skip paths that B rewrote, because
                // B's rows still exist in (A, S]. B's rows then move to S when B is processed.
                // A keyframe in (A, S] writes every directory present and no tombstones, so it
                // supersedes all of A's rows; the flags are read as they were before this prune.
                if (!snaps.Any(s => s.Keyframe && s.SnapshotId > deadId && s.SnapshotId <= next))
                    Execute(tx, @"
                    UPDATE dir_stat SET snapshot_id = $next
                    WHERE snapshot_id = $dead
                      AND path_id NOT IN (
                        SELECT ds.path_id FROM dir_stat ds
                        JOIN snapshot s ON s.snapshot_id = ds.snapshot_id
                        WHERE s.volume_id = $v AND ds.snapshot_id > $dead AND ds.snapshot_id <= $next)",
                    ("$next", next), ("$dead", deadId), ("$v", volumeId));
                Execute(tx, @"
                    UPDATE annotation SET snapshot_id = $next
                    WHERE snapshot_id = $dead;",
                    ("$next", next), ("$dead", deadId));
                // A dropped keyframe's rows now end at the successor, which takes over its role.
                if (snaps.Any(s => s.Keyframe && s.SnapshotId == deadId))
                    Execute(tx, "UPDATE snapshot SET keyframe = 1 WHERE snapshot_id = $s;", ("$s", next));
            }
            else
            {
                // No surviving successor to merge into: the annotation has
                // nothing to point at and is dropped along with the snapshot.
                Execute(tx, "DELETE FROM annotation WHERE snapshot_id = $s;", ("$s", deadId));
            }
            // Rows moved onto the successor now carry its id, so this deletes only the ones that
            // were superseded.
            Execute(tx, "DELETE FROM dir_stat WHERE snapshot_id = $s;", ("$s", deadId));
            Execute(tx, "DELETE FROM top_file WHERE snapshot_id = $s;", ("$s", deadId));
            Execute(tx, "DELETE FROM snapshot WHERE snapshot_id = $s;", ("$s", deadId));
        }

        // Mark the oldest survivor as a keyframe so replay stays bounded.
        if (survivorsSorted.Count > 0)
            Execute(tx, "UPDATE snapshot SET keyframe = 1 WHERE snapshot_id = $s;",
                    ("$s", survivorsSorted[0])); // oldest survivor anchors replay

        tx.Commit();
        // The update and then the insert-if-absent together set last_prune_utc whether or not the
        // key already exists. Both run outside the prune transaction.
        Execute("UPDATE meta SET value = $now WHERE key = 'last_prune_utc';",
                ("$now", nowUtc.ToUnixTimeSeconds().ToString()));
        Execute("INSERT INTO meta(key, value) VALUES('last_prune_utc', $now) ON CONFLICT(key) DO NOTHING;",
                ("$now", nowUtc.ToUnixTimeSeconds().ToString()));
        return dead.Count;
    }

    // ------------------------------------------------------------------
    // path dictionary
    // ------------------------------------------------------------------

    private long InternPath(string normalizedPath, string rootPath, SqliteTransaction tx)
    {
        // The root is stored as one component with a null parent. The unique index maps null to 0,
        // which no real path_id uses, so there is one root row per root string.
        if (string.Equals(normalizedPath, rootPath, StringComparison.OrdinalIgnoreCase))
            return InternComponent(null, rootPath, tx);

        // Example: root "C:\" and path "C:\Users\a" give rel "Users\a", interned as "C:\", then
        // "Users", then "a". The path must begin with the root for Substring to be meaningful.
        var rel = normalizedPath.Substring(rootPath.Length).TrimStart(Path.DirectorySeparatorChar);
        long id = InternComponent(null, rootPath, tx);
        foreach (var part in rel.Split(Path.DirectorySeparatorChar))
            id = InternComponent(id, part, tx);
        return id;
    }

    private long InternComponent(long? parentId, string name, SqliteTransaction tx)
    {
        var key = (parentId, name.ToLowerInvariant());
        // A cache hit avoids a query for every component of every directory written during a
        // snapshot.
        if (_pathIdCache.TryGetValue(key, out var cached)) return cached;

        if (TryFindComponent(parentId, name, key, tx, out var found)) return found;

        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO path_dict (parent_id, name) VALUES ($p, $n) RETURNING path_id;";
        cmd.Parameters.AddWithValue("$p", (object?)parentId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$n", name);
        long id;
        try
        {
            id = (long)cmd.ExecuteScalar()!;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // Lost an insert race: the winner's row is already there.
            if (TryFindComponent(parentId, name, key, tx, out var raced)) return raced;
            throw;
        }
        _pathIdCache[key] = id;
        _pathRowCache[id] = (parentId, name);
        return id;
    }

    private bool TryFindComponent(long? parentId, string name,
        (long? Parent, string NameLower) cacheKey, SqliteTransaction tx, out long id)
    {
        using var find = _conn.CreateCommand();
        find.Transaction = tx;
        // name = $n uses the column's NOCASE collation, so a lookup with different letter case
        // still finds the existing row.
        find.CommandText = "SELECT path_id, name FROM path_dict WHERE IFNULL(parent_id, 0) = IFNULL($p, 0) AND name = $n;";
        find.Parameters.AddWithValue("$p", (object?)parentId ?? DBNull.Value);
        find.Parameters.AddWithValue("$n", name);
        using var r = find.ExecuteReader();
        if (!r.Read()) { id = 0; return false; }
        id = r.GetInt64(0);
        _pathIdCache[cacheKey] = id;
        // The cache keeps the name as stored, so resolved paths use the case that was recorded
        // first.
        _pathRowCache[id] = (parentId, r.GetString(1));
        return true;
    }

    private string ResolvePath(long pathId)
    {
        var stack = new List<(long? Parent, string Name)>();
        var id = pathId;
        while (true)
        {
            if (!_pathRowCache.TryGetValue(id, out var comp))
            {
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = "SELECT parent_id, name FROM path_dict WHERE path_id = $id;";
                cmd.Parameters.AddWithValue("$id", id);
                using var r = cmd.ExecuteReader();
                // A path_id with no row ends the walk with an error instead of returning a partial
                // path.
                if (!r.Read()) throw new InvalidDataException($"Dangling path_id {id}");
                comp = (r.IsDBNull(0) ? null : r.GetInt64(0), r.GetString(1));
                _pathRowCache[id] = comp;
                // Both caches are filled so later interning of the same component skips its query.
                _pathIdCache[(comp.Parent, comp.Name.ToLowerInvariant())] = id;
            }
            stack.Add(comp);
            if (comp.Parent is null) break;
            id = comp.Parent.Value;
        }

        // The stack runs from leaf to root, so building starts at the last entry, the root.
        var sb = new System.Text.StringBuilder(stack[^1].Name);
        for (int i = stack.Count - 2; i >= 0; i--)
        {
            // A separator is added only when one is missing. Example: "C:\" + "Users" gives
            // "C:\Users", not "C:\\Users".
            if (sb.Length == 0 || sb[^1] != Path.DirectorySeparatorChar) sb.Append(Path.DirectorySeparatorChar);
            sb.Append(stack[i].Name);
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // SQLite helpers
    // ------------------------------------------------------------------

    private void Execute(string sql, params (string Name, object? Value)[] args)
        => Execute(null, sql, args);

    private void Execute(SqliteTransaction? tx, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    private T Scalar<T>(string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        var v = cmd.ExecuteScalar();
        // A NULL result becomes default(T): null for long?, but 0 for long. So Scalar<long> on a
        // missing snapshot yields volume 0.
        if (v is null or DBNull) return default!;
        // Convert.ChangeType cannot target Nullable<T>, so the underlying type is used and boxed
        // back into T.
        var t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(v, t)!;
    }

    public void Dispose()
    {
        _conn.Dispose();
    }
}
