/*
 * Tests for the disk usage analysis. A scan runs by building a UnixAnalysisBackend under
 * AnalysisIo.Run on a DeviceIoScheduler, then starting an AnalysisCoordinator session, awaiting
 * its Completion and taking a Snapshot, which projections, comparisons, charts and trees then
 * read. The recovery tests share StoppedReplacementAsync, which saves two catalog entries and
 * renames their files into a half-finished replacement before OwnedAnalysisStore reviews and
 * recovers it. The budget test sits in its own class so that no other test fills the shared memory
 * budget while it runs.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Threading;
using Xunit;

namespace LanteZo.Tests.Core;

/// <summary>
/// Each scan test works in its own temporary folder and deletes it in a finally block, so a failed
/// assertion leaves nothing behind.
/// </summary>
public class AnalysisTests
{
    [Fact]
    public async Task AnalysisCallsMadeOneAfterAnotherRunOnOneWorker()
    {
        // Opening a saved analysis makes several device calls a record; each one started a thread.
        using var io = new DeviceIoScheduler();
        // The callbacks ignore their argument, so the device key here is only a plain string.
        var devices = new AnalysisIoDevices("test-device");
        // The callback returns the thread it ran on, and Assert.Same then requires the second call
        // to hand back that very Thread object.
        var first = await AnalysisIo.Run(io, devices, _ => Thread.CurrentThread);
        Assert.Same(first, await AnalysisIo.Run(io, devices, _ => Thread.CurrentThread));
    }

    [Fact]
    public void TheUnknownCohortHoldsTheUnknownRowsAndNoAddedRemovedOrGrowingOne()
    {
        // Only the change varies between rows; every other field is null, empty or
        // InsufficientCompatibility, so the cohort filter can go by nothing else.
        AnalysisComparisonRow Row(AnalysisChange change) => new(null, null, change, AnalysisComparisonEvidence.InsufficientCompatibility, null, "");
        // Of four rows, one for each change, the Unknown cohort must keep only the Unknown one.
        // Added, Removed and Growing rows belong to other cohorts even though their evidence is
        // insufficient.
        var rows = AnalysisComparisonProjection.Apply([Row(AnalysisChange.Added), Row(AnalysisChange.Unknown), Row(AnalysisChange.Removed), Row(AnalysisChange.Growing)],
            AnalysisComparisonCohort.Unknown, AnalysisComparisonOrder.MetricImpact);
        Assert.Equal([AnalysisChange.Unknown], rows.Select(r => r.Change));
    }

    [Fact]
    public async Task AComparisonChartMarksAFolderWhoseFilesWereAllAddedAsAdded()
    {
        var scan = Directory.CreateTempSubdirectory("lantezo-chart-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(scan, "kept.bin"), "kept");
            using var io = new DeviceIoScheduler();
            // The same scan runs twice, before and after the new folder is made, so the two
            // snapshots differ only by that folder and its two files.
            async Task<AnalysisSnapshot> ScanAsync()
            {
                var source = await AnalysisIo.Run(io, new AnalysisIoDevices(PathUtil.GetDeviceKey(scan)), _ => new UnixAnalysisBackend(scan));
                using var session = new AnalysisCoordinator(io).Start([source]);
                await session.Completion.WaitAsync(TimeSpan.FromSeconds(60));
                return session.Snapshot();
            }
            var before = await ScanAsync();
            var added = Directory.CreateDirectory(Path.Combine(scan, "new")).FullName;
            File.WriteAllText(Path.Combine(added, "one.bin"), "one");
            File.WriteAllText(Path.Combine(added, "two.bin"), "two");
            var after = await ScanAsync();
            // The map pairs the first snapshot's root id with the second's, which is how the
            // comparison knows the two roots are the same place.
            using var comparison = AnalysisComparison.Build(before, after, AnalysisMetric.FileSize,
                new Dictionary<string, string> { [before.Roots[0].Id] = after.Roots[0].Id });
            using var rows = comparison.Retain();
            // The lease wraps the after snapshot with a release action that does nothing, and
            // passes the local function Lease itself as the third argument.
            AnalysisSnapshotLease Lease() => new(after, () => { }, Lease);
            using var lease = Lease();
            using var chart = AnalysisComparisonChart.Build(lease, rows, AnalysisMetric.FileSize, false);
            // The folder has no row of its own; it takes the one change its two files share.
            Assert.Equal(AnalysisChange.Added, chart.Items.Values.Single(i => i.Name == "new").ComparisonChange);
        }
        finally { Directory.Delete(scan, recursive: true); }
    }

    [Fact]
    public void ASecondNameOfAFileWithNoVersionIsNotMarkedChanged()
    {
        using var store = new AnalysisStore();
        // Both entries carry the same identity string "inode-7" and the same measurements, and
        // differ only in name and raw bytes.
        AnalysisEntry Named(string name)
        {
            var raw = System.Text.Encoding.UTF8.GetBytes(name).ToImmutableArray();
            return new(raw, name, raw, AnalysisKind.File, "inode-7", AnalysisMeasurement.Known(100), AnalysisMeasurement.Known(4096),
                AnalysisMeasurement.Known(2), null, "", null, null, "utf8", null, null, 1);
        }
        store.Append(Named("one"), 0, "r", "b");
        store.Append(Named("two"), 0, "r", "b");
        // Appending the second name of the same file must raise no issue, so IssueCount stays
        // zero.
        Assert.Equal(0UL, store.IssueCount);
    }

    [Fact]
    public async Task ALocalScanCountsEveryFileAndItsBytes()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-usage-").FullName;
        try
        {
            var scan = Directory.CreateDirectory(Path.Combine(root, "scan")).FullName;
            Directory.CreateDirectory(Path.Combine(scan, "a", "b"));
            // Worked totals: one.bin 1000 + two.bin 200 + three.bin 30 + .four 4 = 1234 bytes in
            // four files. The hidden .four is counted like any other file.
            File.WriteAllText(Path.Combine(scan, "one.bin"), new string('x', 1000));
            File.WriteAllText(Path.Combine(scan, "a", "two.bin"), new string('y', 200));
            File.WriteAllText(Path.Combine(scan, "a", "b", "three.bin"), new string('z', 30));
            File.WriteAllText(Path.Combine(scan, "a", "b", ".four"), "4444");
            // A second name of one.bin counts once as unique bytes; a link to a file outside is not followed.
            Process.Start("ln", [Path.Combine(scan, "one.bin"), Path.Combine(scan, "a", "same.bin")])!.WaitForExit();
            File.WriteAllText(Path.Combine(root, "outside"), new string('o', 5000));
            // This link targets the 5000-byte file outside the scan root. If it were followed,
            // every total below would be off by 5000.
            File.CreateSymbolicLink(Path.Combine(scan, "a", "outside"), Path.Combine(root, "outside"));
            using var io = new DeviceIoScheduler();
            // As the disk usage page starts: the backend is made under the device's I/O turn.
            var source = await AnalysisIo.Run(io, new AnalysisIoDevices(PathUtil.GetDeviceKey(scan)),
                _ => new UnixAnalysisBackend(scan));
            using var session = new AnalysisCoordinator(io).Start([source]);
            await session.Completion.WaitAsync(TimeSpan.FromSeconds(60));

            var snapshot = session.Snapshot();
            // Finished and Full together mean the walk ended and saw the whole tree, so the totals
            // below are complete rather than partial.
            Assert.Equal(AnalysisPhase.Finished, snapshot.Phase);
            Assert.Equal(NamespaceCoverage.Full, snapshot.Coverage);
            // FileSize counts every name: 1234 plus 1000 more for same.bin, the second name of
            // one.bin, gives 2234. UniqueFileSize counts one.bin once, giving 1234, and Files
            // counts five names.
            Assert.Equal((UInt128)2234, AnalysisAggregate.Project(snapshot, AnalysisMetric.FileSize).Totals.Known);
            Assert.Equal((UInt128)1234, AnalysisAggregate.Project(snapshot, AnalysisMetric.UniqueFileSize).Totals.Known);
            Assert.Equal((UInt128)5, AnalysisAggregate.Project(snapshot, AnalysisMetric.Files).Totals.Known);
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public async Task AStoppedReplacementIsCopiedAndThenRestored()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-recovery-").FullName;
        try
        {
            using var io = new DeviceIoScheduler();
            // The tuple gives the data folder, the operation id that names the pending files, and
            // the bytes kept.fcdsa held before it was replaced.
            var (data, operation, kept) = await StoppedReplacementAsync(io, root);
            await using var owned = await OwnedAnalysisStore.OpenAsync(io, PathUtil.GetDeviceKey(root), () => new UnixAnalysisPrivateDirectory(root, "data"));
            // The copy reads the previous version the review holds; the restore holds the pending record once the catalog is read.
            var copied = await owned.RecoverReplacementAsync(await owned.PrepareReplacementRecoveryAsync(operation), OwnedAnalysisRecoveryAction.CopyPrevious, "copy.fcdsa");
            // CopyPrevious writes the previous version under the given name, and its bytes must
            // equal the old kept.fcdsa.
            Assert.Equal(OwnedAnalysisRecoveryState.CopiedPrevious, copied.State);
            Assert.Equal(kept, File.ReadAllBytes(Path.Combine(data, "copy.fcdsa")));
            // A fresh review is prepared for the restore instead of reusing the one the copy
            // consumed.
            var restored = await owned.RecoverReplacementAsync(await owned.PrepareReplacementRecoveryAsync(operation), OwnedAnalysisRecoveryAction.Restore);
            Assert.Equal(OwnedAnalysisRecoveryState.Restored, restored.State);
            Assert.Equal(kept, File.ReadAllBytes(Path.Combine(data, "kept.fcdsa")));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public async Task ACancelAfterTheIncomingCopyTakesTheEmptyNameIsReportedInterrupted()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-recovery-").FullName;
        try
        {
            using var io = new DeviceIoScheduler();
            var (data, operation, _) = await StoppedReplacementAsync(io, root);
            using var cancel = new CancellationTokenSource();
            await using var owned = await OwnedAnalysisStore.OpenAsync(io, PathUtil.GetDeviceKey(root),
                () => new CancelOnOpen(new UnixAnalysisPrivateDirectory(root, "data"), "kept.fcdsa", cancel));
            var review = await owned.PrepareReplacementRecoveryAsync(operation);
            // Confirmed, and cancelled once the incoming copy holds the empty name, before that copy is checked.
            var error = await Assert.ThrowsAsync<OwnedAnalysisRecoveryException>(
                () => owned.RecoverReplacementAsync(review, OwnedAnalysisRecoveryAction.FinishIncoming, null, cancel.Token));
            // The failure carries its outcome, and Interrupted is the state expected here.
            Assert.Equal(OwnedAnalysisRecoveryState.Interrupted, error.Outcome.State);
            // The name is not left empty: the incoming copy still sits under kept.fcdsa.
            Assert.True(File.Exists(Path.Combine(data, "kept.fcdsa")));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public async Task AReplacementStoppedAfterItsSwitchIsRestored()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-recovery-").FullName;
        try
        {
            using var io = new DeviceIoScheduler();
            var (data, operation, kept) = await StoppedReplacementAsync(io, root);
            // The switch has moved the incoming version to the name; the previous version keeps its copy.
            File.Move(Directory.GetFiles(data, "incoming-*").Single(), Path.Combine(data, "kept.fcdsa"));
            await using var owned = await OwnedAnalysisStore.OpenAsync(io, PathUtil.GetDeviceKey(root), () => new UnixAnalysisPrivateDirectory(root, "data"));
            // Even after the switch, Restore brings back the previous version's bytes under
            // kept.fcdsa.
            var restored = await owned.RecoverReplacementAsync(await owned.PrepareReplacementRecoveryAsync(operation), OwnedAnalysisRecoveryAction.Restore);
            Assert.Equal(OwnedAnalysisRecoveryState.Restored, restored.State);
            Assert.Equal(kept, File.ReadAllBytes(Path.Combine(data, "kept.fcdsa")));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    /// <summary>
    /// kept.fcdsa replaced by a second save of one scan and stopped with the name empty: its entry under the pending
    /// name, both versions under their copies' names. Returns the folder, the operation and the previous version's bytes.
    /// </summary>
    private static async Task<(string Data, Guid Operation, byte[] Kept)> StoppedReplacementAsync(DeviceIoScheduler io, string root)
    {
        var scan = Directory.CreateDirectory(Path.Combine(root, "scan")).FullName;
        File.WriteAllText(Path.Combine(scan, "one.bin"), "one");
        var source = await AnalysisIo.Run(io, new AnalysisIoDevices(PathUtil.GetDeviceKey(scan)), _ => new UnixAnalysisBackend(scan));
        using var session = new AnalysisCoordinator(io).Start([source]);
        await session.Completion.WaitAsync(TimeSpan.FromSeconds(60));
        var snapshot = session.Snapshot();
        // Three ids are used here: previous and incoming name the two saved versions, operation
        // names the replacement, and catalog is read once both are saved.
        Guid previous = Guid.NewGuid(), incoming = Guid.NewGuid(), operation = Guid.NewGuid(), catalog;
        using (var store = new AnalysisPrivateInventoryStore(new UnixAnalysisPrivateDirectory(root, "data"), false))
        {
            // The profile is loaded or created before the catalog, which saves both versions from
            // the same snapshot under different ids.
            new AnalysisPrivateProfileState(store).LoadOrCreate();
            var saved = new AnalysisSavedCatalog(store);
            var view = AnalysisSavedCatalog.ViewForInventory(snapshot, AnalysisSavedView.Default);
            saved.SaveNew("kept.fcdsa", snapshot, previous, view);
            saved.SaveNew("next.fcdsa", snapshot, incoming, view);
            catalog = saved.ReadIdentity(default);
        }
        string data = Path.Combine(root, "data");
        // The bytes are read before the renames below, while kept.fcdsa still holds the previous
        // version.
        var kept = File.ReadAllBytes(Path.Combine(data, "kept.fcdsa"));
        // The previous version's catalog entry becomes the pending replacement record, and the
        // incoming version's entry is deleted, so only the pending record describes the pair.
        File.Move(Path.Combine(data, AnalysisPrivateNames.CatalogEntry(catalog, previous)), Path.Combine(data, AnalysisPrivateNames.PendingReplacement(catalog, previous, incoming, operation)));
        File.Delete(Path.Combine(data, AnalysisPrivateNames.CatalogEntry(catalog, incoming)));
        // Both files then move to their replacement names, leaving kept.fcdsa absent.
        File.Move(Path.Combine(data, "kept.fcdsa"), Path.Combine(data, AnalysisPrivateNames.ReplacementPrevious(previous, operation)));
        File.Move(Path.Combine(data, "next.fcdsa"), Path.Combine(data, AnalysisPrivateNames.ReplacementIncoming(incoming, operation)));
        return (data, operation, kept);
    }

    /// <summary>The private directory, cancelled as the user would once the name is opened for maintenance.</summary>
    private sealed class CancelOnOpen(AnalysisPrivateDirectory inner, string name, CancellationTokenSource cancel) : AnalysisPrivateDirectory
    {
        /// <summary>
        /// Every member forwards to the wrapped directory unchanged, except OpenMaintenance.
        /// </summary>
        internal override void Verify() => inner.Verify();
        internal override (UInt128 BudgetBytes, UInt128 AvailableBytes) Space() => inner.Space();
        internal override AnalysisPrivateFile CreateStaging() => inner.CreateStaging();
        internal override AnalysisPrivateScratchFile CreateScratch() => inner.CreateScratch();
        internal override AnalysisPrivateFile OpenRead(string file) => inner.OpenRead(file);
        internal override AnalysisPrivateFile OpenReplacementFile(string file) => inner.OpenReplacementFile(file);
        internal override string[] Entries(CancellationToken cancellation) => inner.Entries(cancellation);
        internal override AnalysisPrivateFile OpenMaintenance(string file)
        {
            // The token is cancelled before the open is forwarded, so the open itself still
            // succeeds and the cancellation is seen only by whatever checks the token next.
            if (file == name) cancel.Cancel();
            return inner.OpenMaintenance(file);
        }
        public override void Dispose() => inner.Dispose();
    }
}

/// <summary>The memory budget every analysis store shares is filled here: nothing runs beside it.</summary>
[Collection(nameof(FileSystemTests))]
public class AnalysisBudgetTests
{
    [Fact]
    public async Task FoldersTheWalkLeavesUnreadWhenTheMemoryBudgetIsFullAreUnknown()
    {
        var scan = Directory.CreateTempSubdirectory("lantezo-budget-").FullName;
        // filler is disposed only when the test ends, so the budget stays full for the whole scan.
        using var filler = new AnalysisStore();
        try
        {
            // Six folders, a to f, each hold twenty one-byte files.
            foreach (var folder in "abcdef")
                for (var i = 0; i < 20; i++) File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(scan, folder.ToString())).FullName, i + ".bin"), "x");
            AnalysisEntry Named(int bytes)
            {
                var raw = Enumerable.Repeat((byte)'n', bytes).ToImmutableArray();
                return AnalysisEntry.Unavailable(raw, raw, "utf8", AnalysisKind.File, MeasurementState.Failed, "test");
            }
            // The shared budget is filled but for room for about eleven paths: the walk stops in the first folder it lists,
            // and the unread folders' issues need more than what is left.
            var room = new AnalysisStore();
            // room holds 2048 bytes of the budget aside while filler takes the rest.
            room.Append(Named(2048), 0, "r", "b");
            // Entries of falling size are appended until Append returns null. The 1-byte entries
            // come last, so filler takes the budget down to a single byte.
            foreach (var entry in new[] { Named(65536), Named(4096), Named(256), Named(1) }) while (filler.Append(entry, 0, "r", "b") is not null) { }
            // Disposing room hands back its 2048 bytes, and they are all the scan has left to work
            // with.
            room.Dispose();
            using var io = new DeviceIoScheduler();
            var source = await AnalysisIo.Run(io, new AnalysisIoDevices(PathUtil.GetDeviceKey(scan)), _ => new UnixAnalysisBackend(scan));
            using var session = new AnalysisCoordinator(io).Start([source]);
            await session.Completion.WaitAsync(TimeSpan.FromSeconds(60));

            var snapshot = session.Snapshot();
            var tree = AnalysisTree.Build(snapshot, AnalysisAggregate.Project(snapshot, AnalysisMetric.FileSize), false);
            // The folder the walk stopped in and the five it never listed are unknown, not observed empty folders.
            var folders = tree.Items.Values.Where(i => i.Kind == AnalysisKind.Directory && i.NodeId > 1).ToList();
            // The six folders are a to f, and none of them may be shown as an observed empty
            // folder.
            Assert.Equal(6, folders.Count);
            Assert.All(folders, folder => Assert.True(folder.Unknown, folder.Name + " " + folder.Files));
        }
        finally { Directory.Delete(scan, recursive: true); }
    }
}
