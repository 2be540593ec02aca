/*
 * Builds the report header for a chart of one comparison side. It checks that the projection
 * belongs to this side and unwraps nested "other small items" scopes. It then takes totals,
 * unmeasured flags and a geometry count, either from a subset of small items or from the selected
 * path or whole hierarchy. The retained read lease is handed to the returned capture, and the
 * finally block releases it if anything fails first.
 */
namespace LanteZo.Core.Analysis;

partial class AnalysisIndexedComparison
{
    internal sealed partial class Chart : IAsyncDisposable
    {
        private async Task<ChartCapture> CaptureAsync(AnalysisIndexedComparisonChartProjection projection,
            Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> readMetadata, CancellationToken cancellation)
        {
            // A projection from another side or comparison describes different data, so it is
            // refused before any work.
            if (!projection.BelongsTo(_projectionIdentity))
                throw new InvalidOperationException("Capture the chart of this exact comparison side.");
            using IDisposable admission = AnalysisExplorerAdmission.Acquire();
            ReadLease? source = _source.Retain();
            try
            {
                AnalysisHierarchyRow? selected = null;
                string scope = projection.Scope;
                int other = 0;
                // Each wrapping "other" layer adds its item count and exposes the inner scope. For
                // example, two layers with 3 and 4 items leave other = 7 and the innermost scope.
                // More than 256 layers is rejected, and the checked sum throws on overflow.
                for (int guard = 0; AnalysisTree.Other(scope, out int n, out string next); guard++)
                {
                    if (guard >= 256) throw new InvalidDataException("Display aggregation nesting limit.");
                    other = checked(other + n);
                    scope = next;
                }
                // A path id of 0 means no single location is selected, so the totals cover all
                // captured locations.
                ulong selectedPath = PathId(scope);
                if (selectedPath != 0) selected = await _hierarchy.ReadAsync(selectedPath, cancellation).ConfigureAwait(false);
                string placement = selectedPath == 0 ? "All captured locations"
                    : await new AnalysisReportLineage(Descriptor, readMetadata)
                        .ResolveAsync(selected!.Path, cancellation).ConfigureAwait(false);
                AnalysisTotals smallTotals = default!;
                AnalysisLogicalTotals smallLogicalTotals = default!;
                bool unmeasured = false, logicalUnmeasured = false;
                ulong geometry = 0;
                if (other != 0)
                {
                    // Aggregated small items take their figures from a subset of the selected
                    // path, sized by the summed count, and the label gains a suffix. The subset is
                    // disposed once its values are copied.
                    AnalysisDatasetHierarchy.Subset subset = await _hierarchy.CreateSubsetAsync(
                        selectedPath, other, cancellation).ConfigureAwait(false);
                    await using (subset)
                    {
                        smallTotals = subset.Totals;
                        smallLogicalTotals = subset.LogicalTotals;
                        unmeasured = subset.HasUnmeasuredEvidence;
                        logicalUnmeasured = subset.HasUnmeasuredLogicalEvidence;
                        geometry = subset.GeometryCount;
                        placement += " / Other small items";
                    }
                }
                else
                {
                    // Summing every location at once needs CombinedAreaAvailable; otherwise the
                    // caller must pick one location.
                    if (selectedPath == 0 && !CombinedAreaAvailable)
                        throw new InvalidOperationException("Choose one recorded location with compatible allocation components.");
                    smallTotals = selected?.Totals ?? _hierarchy.Totals;
                    smallLogicalTotals = selected?.Logical ?? _hierarchy.LogicalTotals;
                    unmeasured = selected is null ? _hierarchy.HasUnmeasuredEvidence : selected.HasUnmeasuredEvidence;
                    logicalUnmeasured = selected is null ? _hierarchy.HasUnmeasuredLogicalEvidence : selected.HasUnmeasuredLogicalEvidence;
                    // Only the page total is used, so a one-item page is read.
                    AnalysisDatasetPage<AnalysisTreeItem> page = await _hierarchy.ReadGeometryAsync(
                        selectedPath, 0, 1, cancellation).ConfigureAwait(false);
                    geometry = page.Total;
                }
                cancellation.ThrowIfCancellationRequested();
                AnalysisComparisonChartContext context = _owner.ChartContext with { PreviousSide = Previous };
                AnalysisDatasetDescriptor identity = Descriptor;
                // The header reports at most 5000 geometry items and marks detail as limited when
                // the projection already was limited or the count exceeds that cap.
                AnalysisReportHeader completeHeader = new(_hierarchy.Metric, AnalysisReportScope.FilteredView,
                    identity.Identity.StartedUtc, identity.Identity.ObservedUtc, identity.Coverage, identity.Freshness,
                    context.Taint, smallTotals, smallLogicalTotals, (Previous ? "Previous" : "Current")
                      + " recorded amounts · " + AnalysisNames.Display(placement, 4096, false)
                      + "; full side hierarchy; table filters excluded", Math.Min(geometry, 5000UL),
                    projection.DetailLimited || geometry > 5000UL)
                { HasUnmeasuredEvidence = unmeasured, HasUnmeasuredLogicalEvidence = logicalUnmeasured, NamespaceRowsOnly = true };
                // Clearing source after handing it to the capture transfers ownership, so the
                // finally block does not dispose a lease the capture still holds.
                ChartCapture captured = new(source, completeHeader, context);
                source = null;
                return captured;
            }
            finally
            {
                if (source is not null) await source.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
