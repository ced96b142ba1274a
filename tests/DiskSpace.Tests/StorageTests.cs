/*
 * Checks the SQLite history store, each test on a fresh database inside a TempTree: recovery from
 * a corrupt file, real scans read back unchanged, pruning and note moves, note limits, and alert
 * rules. Scanned builds made-up scan results so folder sizes and times can be set directly.
 * Microsoft.Data.Sqlite pools connections, so the tests clear the pools after disposing a store,
 * before the file is overwritten or deleted.
 */
using DiskSpace.Core;
using DiskSpace.Engine;
using DiskSpace.Storage;
using Microsoft.Data.Sqlite;

namespace DiskSpace.Tests;

public class StorageTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    static readonly VolumeIdentity Volume = new("dev:/test", 7, "Test", "ext4", 1L << 40);

    /// <summary>
    /// The db subfolder does not exist yet, so opening also creates it.
    /// </summary>
    static HistoryStore Open(TempTree tree) => DatabaseHealth.OpenOrRebuild(tree.Path("db", "history.db")).Store;

    /// <summary>A scan result of <paramref name="root"/> whose folders have the given sizes.</summary>
    static ScanResult Scanned(string root, params (string Folder, long Size)[] folders) => new()
    {
        RootPath = root,
        Directories = folders.ToDictionary(f => f.Folder == "" ? root : Path.Join(root, f.Folder), f => new DirStat(f.Size, f.Size, 0, 1)),
        LargestFiles = [],
    };

    [Fact]
    public void AGarbageDatabaseIsMovedAsideAndAFreshOneOpened()
    {
        using var tree = new TempTree();
        var db = tree.Path("history.db");
        var fresh = DatabaseHealth.OpenOrRebuild(db);
        Assert.Equal(DatabaseOpenOutcome.Opened, fresh.Outcome);
        Assert.Equal(0, DatabaseHealth.Measure(fresh.Store, db).Snapshots);
        fresh.Store.Dispose();
        SqliteConnection.ClearAllPools();

        // Each round overwrites the database with text: the rebuild must move it aside intact,
        // report why, and give a store that takes writes.
        for (var i = 0; i < 5; i++)
        {
            File.WriteAllText(db, "this is not a database " + new string('x', 4096));
            var rebuilt = DatabaseHealth.OpenOrRebuild(db);
            using var store = rebuilt.Store;
            Assert.Equal(DatabaseOpenOutcome.RebuiltAfterCorruption, rebuilt.Outcome);
            Assert.StartsWith("this is not a database", File.ReadAllText(rebuilt.QuarantinedTo!));
            Assert.NotNull(rebuilt.FailureDetail);
            store.EnsureVolume(Volume, Now);
            store.Dispose();
            SqliteConnection.ClearAllPools();
        }
        // Five rebuilds leave exactly MaxQuarantineFiles quarantined copies beside the database.
        Assert.Equal(DatabaseHealth.MaxQuarantineFiles, Directory.GetFiles(tree.Root, "history.corrupt-*.db").Length);
    }

    [Fact]
    public void ScansAreRecordedAndReadBackAsScanned()
    {
        using var tree = new TempTree();
        // Folders data, docs, docs/old, music and pics hold files; the second scan follows adding
        // d.mp3 and deleting docs/old.
        tree.File(3000, "data", "docs", "a.txt");
        tree.File(9000, "data", "docs", "old", "b.bin");
        tree.File(500, "data", "music", "c.mp3");
        tree.File(700, "data", "pics", "p.jpg");
        using var store = Open(tree);
        var scanner = new VolumeScanner();
        var volumeId = store.EnsureVolume(Volume, Now);
        // The same Guid with a new label keeps the id and updates the stored label.
        Assert.Equal(volumeId, store.EnsureVolume(Volume with { Label = "Renamed" }, Now));
        Assert.Equal((volumeId, Volume.Guid, "Renamed"), Assert.Single(store.ListVolumes()));

        var first = scanner.Scan(tree.Path("data"));
        var firstId = store.CommitSnapshot(volumeId, first, Now.AddHours(-1));
        tree.File(4000, "data", "music", "d.mp3");
        Directory.Delete(tree.Path("data", "docs", "old"), recursive: true);
        var second = scanner.Scan(tree.Path("data"));
        var secondId = store.CommitSnapshot(volumeId, second, Now);

        // GetTreeAt must give each snapshot's full tree exactly as scanned, so the untouched pics
        // is still in the second tree and the deleted docs/old is not.
        Assert.Equal(first.Directories, store.GetTreeAt(firstId).OrderBy(d => d.Key).ToDictionary());
        Assert.Equal(second.Directories.OrderBy(d => d.Key), store.GetTreeAt(secondId).OrderBy(d => d.Key));
        Assert.Equal(first.LargestFiles, store.GetTopFiles(firstId));
        Assert.Equal("d.mp3", store.GetTopFiles(secondId)[0].FileName);
        var snapshots = store.ListSnapshots(volumeId);
        // Snapshots list oldest first; only the first is a keyframe, and TakenUtc comes back as
        // committed.
        Assert.Equal([(firstId, "complete", true), (secondId, "complete", false)], snapshots.Select(s => (s.SnapshotId, s.Status, s.Keyframe)));
        Assert.Equal(Now, snapshots[1].TakenUtc);

        var stats = DatabaseHealth.Measure(store, store.DatabasePath);
        Assert.Equal(2, stats.Snapshots);
        Assert.Equal(5 + 4, stats.DirRows);
        Assert.True(stats.PathRows >= 5 && stats.TotalBytes > 0);
    }

    [Fact]
    public void PruneThinsOldSnapshotsAndKeepsTreesAndNotesWhole()
    {
        using var tree = new TempTree();
        using var store = Open(tree);
        var volumeId = store.EnsureVolume(Volume, Now);
        var root = tree.Path("vol");
        long Commit(TimeSpan age, params (string, long)[] folders) => store.CommitSnapshot(volumeId, Scanned(root, folders), Now - age);

        // Ages are 5 days, 60 hours, 58 hours and 1 hour; s3 and s4 hold the same tree, and a is
        // 70 from s2 on.
        var s1 = Commit(TimeSpan.FromDays(5), ("", 100), ("a", 50), ("gone", 10));
        var s2 = Commit(TimeSpan.FromHours(60), ("", 120), ("a", 70));
        var s3 = Commit(TimeSpan.FromHours(58), ("", 130), ("a", 70), ("b", 10));
        // Another volume under the same root path shares the path rows; its snapshot supersedes nothing here.
        store.CommitSnapshot(store.EnsureVolume(Volume with { Guid = "dev:/same-root" }, Now), Scanned(root, ("", 1)), Now.AddHours(-2));
        var s4 = Commit(TimeSpan.FromHours(1), ("", 130), ("a", 70), ("b", 10));
        var onS1 = store.AddAnnotation(s1, "first", Now);
        var onS3 = store.AddAnnotation(s3, "third", Now);

        // Premium pruning removes only s3; Free's 3-day horizon then removes s1, five days old,
        // but keeps s2 at 60 hours.
        Assert.Equal(1, store.Prune(volumeId, premium: true, Now));
        Assert.Equal([s1, s2, s4], store.ListSnapshots(volumeId).Select(s => s.SnapshotId));
        Assert.Equal(1, store.Prune(volumeId, premium: false, Now));
        Assert.Equal([s2, s4], store.ListSnapshots(volumeId).Select(s => s.SnapshotId));
        // The kept trees stay whole, with gone from s1 not returning, and notes on removed
        // snapshots move to the next kept one: s1's to s2, s3's to s4.
        Assert.Equal(Scanned(root, ("", 120), ("a", 70)).Directories, store.GetTreeAt(s2));
        Assert.Equal(Scanned(root, ("", 130), ("a", 70), ("b", 10)).Directories, store.GetTreeAt(s4));
        var notes = store.ListAnnotations(volumeId).ToDictionary(a => a.Id, a => a.SnapshotId);
        Assert.Equal(s2, notes[onS1]);
        Assert.Equal(s4, notes[onS3]);

        // A folder gone at a keyframe leaves no tombstone: pruning the keyframe and the scans before it keeps it gone.
        var keyed = store.EnsureVolume(Volume with { Guid = "dev:/keyframes" }, Now);
        var keyedRoot = tree.Path("keyed");
        // This makes 25 snapshots with gone, one 30 minutes after the first without it, and one
        // now; premium pruning removes 25 of these 27 and the latest tree still has no gone.
        for (var i = 0; i < 25; i++)
            store.CommitSnapshot(keyed, Scanned(keyedRoot, ("", 100 + i), ("gone", 1 + i)), Now.AddDays(-5).AddMinutes(i));
        store.CommitSnapshot(keyed, Scanned(keyedRoot, ("", 200)), Now.AddDays(-5).AddMinutes(30));
        var keyedLast = store.CommitSnapshot(keyed, Scanned(keyedRoot, ("", 200)), Now);
        Assert.Equal(25, store.Prune(keyed, premium: true, Now));
        Assert.Equal(Scanned(keyedRoot, ("", 200)).Directories, store.GetTreeAt(keyedLast));

        // A lone snapshot 100 days old is not removed even by Free pruning.
        var lone = store.EnsureVolume(Volume with { Guid = "dev:/lone" }, Now);
        store.CommitSnapshot(lone, Scanned(tree.Path("lone"), ("", 1)), Now.AddDays(-100));
        Assert.Equal(0, store.Prune(lone, premium: false, Now));
        Assert.Single(store.ListSnapshots(lone));

        // Compact leaves no WAL bytes; DeleteAllHistory then empties snapshots, notes and all
        // three row counts, and a new commit still reads back correctly.
        store.Compact();
        Assert.Equal(0, DatabaseHealth.Measure(store, store.DatabasePath).WalBytes);
        store.DeleteAllHistory();
        Assert.Empty(store.ListSnapshots(volumeId));
        Assert.Empty(store.ListAnnotations(volumeId));
        Assert.Equal((0L, 0L, 0L), store.CountRows());
        var again = Commit(TimeSpan.Zero, ("", 5));
        Assert.Equal(Scanned(root, ("", 5)).Directories, store.GetTreeAt(again));
    }

    [Fact]
    public void NotesAreTrimmedCheckedAndCut()
    {
        using var tree = new TempTree();
        using var store = Open(tree);
        var volumeId = store.EnsureVolume(Volume, Now);
        var snapshot = store.CommitSnapshot(volumeId, Scanned(tree.Root, ("", 1)), Now);

        // Notes are trimmed; blank or null text throws ArgumentException.
        var note = store.AddAnnotation(snapshot, "  cleaned the downloads  ", Now);
        Assert.Equal((note, snapshot, "cleaned the downloads"), store.ListAnnotations(volumeId).Select(a => (a.Id, a.SnapshotId, a.Note)).Single());
        Assert.Throws<ArgumentException>(() => store.AddAnnotation(snapshot, " \t ", Now));
        Assert.Throws<ArgumentException>(() => store.AddAnnotation(snapshot, null!, Now));

        // Notes are cut to 500 chars: 600 a's keep 500, but 499 a's then an emoji, a surrogate
        // pair at chars 500 and 501, keep 499 so the pair is not split.
        var longNote = store.AddAnnotation(snapshot, new string('a', 600), Now.AddSeconds(1));
        var emojiNote = store.AddAnnotation(snapshot, new string('a', 499) + "😀" + "tail", Now.AddSeconds(2));
        var notes = store.ListAnnotations(volumeId).ToDictionary(a => a.Id, a => a.Note);
        Assert.Equal(new string('a', 500), notes[longNote]);
        Assert.Equal(new string('a', 499), notes[emojiNote]);

        store.DeleteAnnotation(note);
        // Notes list newest first, so emojiNote (2 s) precedes longNote (1 s).
        Assert.Equal([emojiNote, longNote], store.ListAnnotations(volumeId).Select(a => a.Id));
    }

    [Fact]
    public void AlertRulesFireOncePerWindowAndGoWithTheirAlerts()
    {
        using var tree = new TempTree();
        using var store = Open(tree);
        var volumeId = store.EnsureVolume(Volume, Now);
        // This rule, kind "Folder-Growth" with an empty path, is rejected.
        Assert.Throws<ArgumentException>(() => store.UpsertAlertRule(new AlertRule(0, volumeId, "Folder-Growth", "", 1, 24, true)));

        var rule = new AlertRule(0, volumeId, AlertRule.KindFolderGrowth, "/data", 1 << 30, 24, true);
        // Id 0 inserts and returns a new id; passing that id updates the rule in place and returns
        // it again.
        var ruleId = store.UpsertAlertRule(rule);
        Assert.Equal(ruleId, store.UpsertAlertRule(rule with { Id = ruleId, ThresholdBytes = 5, Enabled = false }));
        Assert.Equal(rule with { Id = ruleId, ThresholdBytes = 5, Enabled = false }, Assert.Single(store.ListAlertRules(volumeId)));

        var alert = new FiredAlert(0, ruleId, volumeId, Now, "/data", 6, "grew", false);
        var window = TimeSpan.FromHours(1);
        // Within a one-hour window the same rule and path fire once: exactly one hour later is
        // suppressed (null), two hours later records, and another path records at once.
        var firstId = store.RecordFiredAlert(alert, window);
        Assert.NotNull(firstId);
        Assert.Null(store.RecordFiredAlert(alert with { FiredUtc = Now.AddHours(1) }, window));
        var laterId = store.RecordFiredAlert(alert with { FiredUtc = Now.AddHours(2) }, window);
        Assert.NotNull(store.RecordFiredAlert(alert with { Path = "/other" }, window));
        // Fired alerts list newest first, and all three start unacknowledged until
        // AcknowledgeAlert.
        Assert.Equal(laterId, store.ListFiredAlerts(volumeId)[0].Id);
        Assert.Equal(3, store.UnacknowledgedAlertCount(volumeId));

        store.AcknowledgeAlert(firstId!.Value);
        Assert.Equal(2, store.UnacknowledgedAlertCount(volumeId));
        Assert.True(store.ListFiredAlerts(volumeId).Single(a => a.Id == firstId).Acknowledged);

        // Deleting a rule deletes the alerts it fired.
        store.DeleteAlertRule(ruleId);
        Assert.Empty(store.ListAlertRules(volumeId));
        Assert.Empty(store.ListFiredAlerts(volumeId));
    }
}
