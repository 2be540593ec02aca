using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisDatasetGrouping
{
    private sealed partial class State
    {
        /// <summary>
        /// Builds the captured grouping in its fixed stage order: visibility, member, charge and
        /// reference events, folded group summaries, then the summary, order and geometry indexes.
        /// Each index is sorted only after the records it reads are sealed. At most two builds run at
        /// once; a cancelled wait releases nothing. The stages already write one stream at a time, so
        /// a build that holds the working-set device's single stream runs the same way.
        /// </summary>
        internal static async Task<State> BuildAsync(AnalysisObjectChargeIndex.State source, AnalysisDatasetDescriptor descriptor,
            AnalysisMetric metric, AnalysisTotals totals, AnalysisGroupingDimension dimension, DeviceIoScheduler io,
            AnalysisIoDevices device, CancellationToken cancellation, bool singleStream = false)
        {
            if (!Enum.IsDefined(dimension) || dimension == AnalysisGroupingDimension.None) throw new ArgumentOutOfRangeException(nameof(dimension));
            await Builds.WaitAsync(cancellation).ConfigureAwait(false);
            var scope = new BuildScope { source = source, metric = metric, totals = totals, dimension = dimension };
            var stages = new BuildStages { scope = scope };
            try
            {
                // The charges must describe the same captured session as the descriptor.
                if (source.Graph.Header.Identity != descriptor.Identity) throw Invalid();
                stages.state = await AnalysisIo.Run(io, device, scope.CreateState, cancellation).ConfigureAwait(false);
                // Bases are reported only for On disk.
                stages.state.MeasurementBases = metric == AnalysisMetric.OnDisk ? source.ReportBases() : null!;
                while (!stages.state.VisibilityFinished) await AnalysisIo.Run(io, device, stages.VisibilityBatch, cancellation).ConfigureAwait(false);
                await AnalysisIo.Run(io, device, stages.SealVisibility, cancellation).ConfigureAwait(false);
                await SortAsync(stages.state.VisibilityEntries(cancellation), index => new VisibilityIndexAcquire { index = index, stages = stages }.Acquire, 10_000_000);
                while (!stages.state.Emitted) await AnalysisIo.Run(io, device, stages.EmitBatch, cancellation).ConfigureAwait(false);
                await AnalysisIo.Run(io, device, stages.SealEvents, cancellation).ConfigureAwait(false);
                for (int kind = 0; kind < 3; kind++)
                {
                    var events = new EventIndexScope { kind = kind, stages = stages };
                    await SortAsync(stages.state.EventEntries(kind, cancellation), index => new EventIndexAcquire { index = index, scope = events }.Acquire, 10_000_000);
                }
                while (!stages.state.Folded) await AnalysisIo.Run(io, device, stages.FoldBatch, cancellation).ConfigureAwait(false);
                await AnalysisIo.Run(io, device, stages.SealSummaries, cancellation).ConfigureAwait(false);
                for (int kind = 0; kind < 2; kind++)
                {
                    var summaries = new SummaryIndexScope { kind = kind, stages = stages };
                    await SortAsync(stages.state.SummaryEntries(kind, cancellation), index => new SummaryIndexAcquire { index = index, scope = summaries }.Acquire,
                        kind == 0 ? 10_000_002 : 50_000_010);
                }
                for (int kind = 0; kind < 2; kind++)
                {
                    var orders = new OrderIndexScope { kind = kind, stages = stages };
                    await SortAsync(stages.state.PlacementEntries(kind != 0, cancellation), index => new OrderIndexAcquire { index = index, scope = orders }.Acquire, 50_000_010);
                }
                for (int kind = 0; kind < 2; kind++)
                {
                    var geometry = new GeometryIndexScope { kind = kind, stages = stages };
                    await SortAsync(stages.state.GeometryEntries(kind != 0, cancellation), index => new GeometryIndexAcquire { index = index, scope = geometry }.Acquire,
                        kind == 0 ? 10_000_002 : 30_020_002);
                }
                await AnalysisIo.Run(io, device, stages.ReleaseWorkspace, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                State result = stages.state;
                // The caller owns the state now, so the finally does not release it.
                stages.state = null!;
                return result;
            }
            finally
            {
                try { if (stages.state is not null) await AnalysisIo.ReleaseScratchAsync(io, device, stages.state).ConfigureAwait(false); }
                finally { Builds.Release(); }
            }

            // The reader is acquired on the worker before the scratch index is released.
            async Task SortAsync(IEnumerable<AnalysisSortInput> entries, Func<AnalysisSortedIndex, Func<CancellationToken, bool>> acquire, int maximum)
            {
                using IEnumerator<AnalysisSortInput> rows = entries.GetEnumerator();
                AnalysisSortedIndex index = await AnalysisExternalSort.BuildSparseAsync(stages.state.Workspace, io, device, rows, cancellation,
                    maximumRecords: maximum).ConfigureAwait(false);
                try { await AnalysisIo.Run(io, device, acquire(index), cancellation).ConfigureAwait(false); }
                finally { await AnalysisIo.ReleaseScratchAsync(io, device, index).ConfigureAwait(false); }
            }
        }
    }

    private sealed partial class SubsetState
    {
        /// <summary>
        /// Runs after every index is written: each counted member path and each selected charge
        /// must be in its index exactly once, and the build workspace is released.
        /// </summary>
        internal void Synchronize(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (Members.Count != MemberCount || Charges.Count != ChargeCount) throw Invalid();
            Workspace.Dispose();
            Workspace = null!;
        }
    }
}
