/*
 * Builds the chart state for one side of an indexed comparison, chosen by the previous flag. It
 * first builds a dataset hierarchy, straight from the graph for the default or Files metric and
 * otherwise through an object charge index. It then initializes a ChartState, sorts relation and
 * placement entries into readers and advances the state in bounded slices on the I/O scheduler.
 * After sealing, it builds the color reader and closes the build inputs. Each phase is awaited
 * before the next one starts.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LanteZo.Core.Threading;
using static LanteZo.Core.Analysis.AnalysisInventoryFormat;

namespace LanteZo.Core.Analysis;

internal sealed partial class AnalysisIndexedComparison : IAsyncDisposable
{
    /// <summary>
    /// Its inputs are plain fields that must be set before BuildAsync; hierarchy and state are
    /// outputs it fills.
    /// </summary>
    private sealed class ChartBuild
    {
        public bool previous;
        public AnalysisIndexedComparison owner;
        public CancellationToken cancellation;
        public AnalysisDatasetHierarchy hierarchy;
        public AnalysisIndexedComparison.ChartState state;

        internal async Task<bool> BuildAsync(AnalysisIndexedComparison.State source)
        {
            AnalysisComparisonEntities.State graphState = previous ? source.Previous : source.Current;
            AnalysisDatasetDescriptor descriptor = (previous ? owner._previous : owner._current).Descriptor;
            AnalysisMetric metric = owner.Metric;
            // Only the default and Files metrics skip the charge index; every other metric charges
            // objects first.
            if (metric == default || metric == AnalysisMetric.Files)
            {
                hierarchy = await AnalysisDatasetHierarchy.BuildAsync(
                    graphState.Graph, descriptor, owner.Metric, null, true,
                    owner._io, owner._devices, cancellation).ConfigureAwait(false);
            }
            else
            {
                AnalysisObjectChargeIndex charges = await AnalysisObjectChargeIndex.BuildAsync(
                    graphState.Graph, descriptor, owner.Metric,
                    owner._io, owner._devices, cancellation).ConfigureAwait(false);
                hierarchy = await AnalysisComparisonEntities.BuildAfterProducerCloseAsync(
                    charges, () => charges.BuildHierarchyAsync(cancellation)).ConfigureAwait(false);
            }
            state = new ChartState(source, previous, owner.Metric);
            // Initialization runs as work on the I/O scheduler, not on the calling thread.
            await AnalysisIo.Run(owner._io, owner._devices, _ => {
                state.Initialize();
                return true;
            }, cancellation).ConfigureAwait(false);
            // RelationEntries(false) feeds Relations and RelationEntries(true) feeds Placements;
            // each enumerator is disposed once its reader is built.
            using (IEnumerator<AnalysisSortInput> entries = state.RelationEntries(false, cancellation).GetEnumerator())
            {
                state.Relations = await BuildReaderAsync(state.Workspace,
                    entries, 20_000_000, owner._io,
                    owner._devices, cancellation).ConfigureAwait(false);
            }
            using (IEnumerator<AnalysisSortInput> entries = state.RelationEntries(true, cancellation).GetEnumerator())
            {
                state.Placements = await BuildReaderAsync(state.Workspace,
                    entries, 20_000_000, owner._io,
                    owner._devices, cancellation).ConfigureAwait(false);
            }
            // Each scheduled slice stops after 512 steps, 20 ms, or once the summed charge reaches
            // 262,144. For example, with steps that each return 1000, the slice ends after step
            // 263, at a charge of 263,000. A long build therefore returns to the scheduler between
            // slices.
            while (!state.Finished)
            {
                await AnalysisIo.Run(owner._io, owner._devices, token => {
                    int spent = 0; Stopwatch time = Stopwatch.StartNew();
                    long charge = 0;
                    while (!state.Finished && spent++ < 512 && charge < 262_144) {
                        // Cancellation is checked before every step, not just between slices.
                        token.ThrowIfCancellationRequested();
                        charge += state.Step(token);
                        if (time.ElapsedMilliseconds >= 20) { break; }
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            await AnalysisIo.Run(owner._io, owner._devices, token => {
                // Sealing runs only once Step has reported Finished, and before color entries are
                // enumerated.
                state.Seal(token);
                return true;
            }, cancellation).ConfigureAwait(false);
            using (IEnumerator<AnalysisSortInput> entries = state.ColorEntries(cancellation).GetEnumerator())
            {
                state.Colors = await BuildReaderAsync(state.Workspace,
                    entries, 30_000_001, owner._io,
                    owner._devices, cancellation).ConfigureAwait(false);
            }
            // Build inputs are closed last, after all three readers exist.
            await AnalysisIo.Run(owner._io, owner._devices, _ => {
                state.CloseBuildInputs();
                return true;
            }, cancellation).ConfigureAwait(false);
            return true;
        }
    }
}
