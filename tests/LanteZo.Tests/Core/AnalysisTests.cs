using System.Diagnostics;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Threading;
using Xunit;

namespace LanteZo.Tests.Core;

public class AnalysisTests
{
    [Fact]
    public async Task AnalysisCallsMadeOneAfterAnotherRunOnOneWorker()
    {
        // Opening a saved analysis makes several device calls a record; each one started a thread.
        using var io = new DeviceIoScheduler();
        var devices = new AnalysisIoDevices("test-device");
        var first = await AnalysisIo.Run(io, devices, _ => Thread.CurrentThread);
        Assert.Same(first, await AnalysisIo.Run(io, devices, _ => Thread.CurrentThread));
    }

    [Fact]
    public void TheUnknownCohortHoldsTheUnknownRowsAndNoAddedRemovedOrGrowingOne()
    {
        AnalysisComparisonRow Row(AnalysisChange change) => new(null, null, change, AnalysisComparisonEvidence.InsufficientCompatibility, null, "");
        var rows = AnalysisComparisonProjection.Apply([Row(AnalysisChange.Added), Row(AnalysisChange.Unknown), Row(AnalysisChange.Removed), Row(AnalysisChange.Growing)],
            AnalysisComparisonCohort.Unknown, AnalysisComparisonOrder.MetricImpact);
        Assert.Equal([AnalysisChange.Unknown], rows.Select(r => r.Change));
    }

    [Fact]
    public async Task ALocalScanCountsEveryFileAndItsBytes()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-usage-").FullName;
        try
        {
            var scan = Directory.CreateDirectory(Path.Combine(root, "scan")).FullName;
            Directory.CreateDirectory(Path.Combine(scan, "a", "b"));
            File.WriteAllText(Path.Combine(scan, "one.bin"), new string('x', 1000));
            File.WriteAllText(Path.Combine(scan, "a", "two.bin"), new string('y', 200));
            File.WriteAllText(Path.Combine(scan, "a", "b", "three.bin"), new string('z', 30));
            File.WriteAllText(Path.Combine(scan, "a", "b", ".four"), "4444");
            // A second name of one.bin counts once as unique bytes; a link to a file outside is not followed.
            Process.Start("ln", [Path.Combine(scan, "one.bin"), Path.Combine(scan, "a", "same.bin")])!.WaitForExit();
            File.WriteAllText(Path.Combine(root, "outside"), new string('o', 5000));
            File.CreateSymbolicLink(Path.Combine(scan, "a", "outside"), Path.Combine(root, "outside"));
            using var io = new DeviceIoScheduler();
            // As the disk usage page starts: the backend is made under the device's I/O turn.
            var source = await AnalysisIo.Run(io, new AnalysisIoDevices(PathUtil.GetDeviceKey(scan)),
                _ => new UnixAnalysisBackend(scan));
            using var session = new AnalysisCoordinator(io).Start([source]);
            await session.Completion.WaitAsync(TimeSpan.FromSeconds(60));

            var snapshot = session.Snapshot();
            Assert.Equal(AnalysisPhase.Finished, snapshot.Phase);
            Assert.Equal(NamespaceCoverage.Full, snapshot.Coverage);
            Assert.Equal((UInt128)2234, AnalysisAggregate.Project(snapshot, AnalysisMetric.FileSize).Totals.Known);
            Assert.Equal((UInt128)1234, AnalysisAggregate.Project(snapshot, AnalysisMetric.UniqueFileSize).Totals.Known);
            Assert.Equal((UInt128)5, AnalysisAggregate.Project(snapshot, AnalysisMetric.Files).Totals.Known);
        }
        finally { Directory.Delete(root, recursive: true); }
    }
}
