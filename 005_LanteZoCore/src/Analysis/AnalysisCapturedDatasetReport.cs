/*
 * Builds a report over a captured analysis dataset and streams its rows, keeping a retained
 * dataset lease and a hierarchy built from that lease until ReleaseAsync runs. CreateAsync
 * validates the request, retains the source, and builds the hierarchy, applying the filter only
 * for the active-filter scope. It then normalizes folder, label and ordering for the scope, works
 * out the reported row count and truncation flag, and fills the header; on success the new
 * instance takes ownership of lease and hierarchy. RowsAsync streams rows in one of three ways:
 * selected ids one at a time, every namespace row in pages for entire-result CSV, or the folder's
 * children in sort order up to Header.Rows. ReleaseAsync disposes the hierarchy before the lease.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>Prepared local report source retained for the complete report session.</summary>
public sealed class AnalysisCapturedDatasetReport : AnalysisCapturedReport
{
    /// <summary>
    /// Lease owned by this instance: it supplies the path count for the CSV walk and the lineage
    /// source, and is disposed after the hierarchy.
    /// </summary>
    private readonly AnalysisDatasetLease _source;
    private readonly AnalysisDatasetHierarchy _hierarchy;
    private readonly AnalysisReportScope _scope;
    private readonly AnalysisReportFormat _format;
    /// <summary>
    /// Zero means no parent folder; CreateAsync forces zero for every scope other than
    /// ActiveFilter.
    /// </summary>
    private readonly ulong _folder;
    /// <summary>
    /// Only read for SelectedRows; CreateAsync has already checked that the ids are non-zero,
    /// distinct and at most 100,000.
    /// </summary>
    private readonly ImmutableArray<ulong> _selected;
    private readonly AnalysisHierarchySort _sort;
    private readonly bool _descending;

    private AnalysisCapturedDatasetReport(
        AnalysisDatasetLease source,
        AnalysisDatasetHierarchy hierarchy,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        AnalysisReportHeader header,
        AnalysisReportScope scope,
        AnalysisReportFormat format,
        ulong folder,
        ImmutableArray<ulong> selected,
        AnalysisHierarchySort sort,
        bool descending)
        : base(io, devices, header, format)
    {
        _source = source;
        _hierarchy = hierarchy;
        _scope = scope;
        // RowsAsync reads this copy to decide whether entire-result rows take the CSV path walk.
        _format = format;
        _folder = folder;
        _selected = selected;
        _sort = sort;
        _descending = descending;
    }

    /// <summary>
    /// Validates the request and returns a report that owns a fresh retain of the source; the
    /// caller's own lease is not disposed here.
    /// </summary>
    internal static async Task<AnalysisCapturedDatasetReport> CreateAsync(
        AnalysisDatasetLease source,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        AnalysisMetric metric,
        AnalysisReportFormat format,
        AnalysisReportScope scope,
        AnalysisFilterRequest filter,
        ulong folder,
        ImmutableArray<ulong> selected,
        string scopeLabel,
        AnalysisHierarchySort sort,
        bool descending,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(scopeLabel);
        if (!Enum.IsDefined(metric) ||
            !Enum.IsDefined(format) ||
            !Enum.IsDefined(scope) ||
            !Enum.IsDefined(sort))
        {
            throw new ArgumentOutOfRangeException(nameof(scope));
        }
        if (scopeLabel.Length > 262_144)
        {
            throw new InvalidDataException("The report scope label exceeds its bound.");
        }
        // A default ImmutableArray throws on Length or enumeration, so it is replaced with the
        // empty array before the checks below.
        if (selected.IsDefault)
        {
            selected = ImmutableArray<ulong>.Empty;
        }
        // Duplicates are caught by comparing the distinct count: for example [3, 3] gives 1
        // against a length of 2 and is rejected.
        if (selected.Length > 100_000 ||
            selected.Any(static id => id == 0) ||
            selected.Distinct().Count() != selected.Length)
        {
            throw new InvalidDataException(
                "A report selection must contain at most 100,000 distinct " +
                "captured real paths.");
        }
        // Only non-CSV formats have the 5,000-row selection limit; CSV may take the full 100,000.
        if (scope == AnalysisReportScope.SelectedRows &&
            format != AnalysisReportFormat.Csv &&
            selected.Length > 5_000)
        {
            throw new InvalidOperationException(
                "Use CSV to export every marked row, or select at most 5,000 rows " +
                "for a human report.");
        }
        // These locals track ownership: while non-null they are disposed by the finally block, and
        // they are set to null once the new instance owns them.
        AnalysisDatasetLease? retained = await source.RetainAsync(cancellation).
            ConfigureAwait(false);
        AnalysisDatasetHierarchy? hierarchy = null;
        Exception? failure = null;
        try
        {
            hierarchy = scope == AnalysisReportScope.ActiveFilter
                ? await retained.BuildHierarchyAsync(metric, filter, cancellation).
                    ConfigureAwait(false)
                : await retained.BuildHierarchyAsync(metric, cancellation).
                    ConfigureAwait(false);
            // Every non-active-filter scope is independent of the current folder.
            // Its header must therefore describe all captured locations and
            // must not contain filter semantics from a folder that will not be
            // included by this command.
            if (scope != AnalysisReportScope.ActiveFilter)
            {
                folder = 0;
                scopeLabel = scope == AnalysisReportScope.EntireResult
                    ? "All captured locations"
                    : "All captured locations; selected real paths";
            }
            // CSV is independent of the interactive table order. Text, by
            // contrast, is a human report; its deterministic order is metric
            // descending.
            if (scope == AnalysisReportScope.EntireResult &&
                format != AnalysisReportFormat.Csv)
            {
                sort = AnalysisHierarchySort.Metric;
                descending = true;
            }
            // With folder zero there is no parent row, so the header totals and evidence flags
            // below come from the whole hierarchy instead.
            AnalysisHierarchyRow? parent = folder == 0 ? null :
                await hierarchy.ReadAsync(folder, cancellation).ConfigureAwait(false);
            if (parent is not null &&
                (parent.Path.Kind != AnalysisKind.Directory || !parent.IsVisible))
            {
                throw new InvalidOperationException(
                    "Choose a visible captured folder for this report.");
            }
            // Both values go into the header, and RowsAsync uses the row count as the cap for the
            // folder walk.
            bool rowsMayBeTruncated;
            ulong reportedRows;
            if (scope == AnalysisReportScope.SelectedRows)
            {
                // An explicit marked-row report is the caller's selected list.
                // It is independent of the visible filter context, and a stale
                // filter cannot truncate it.
                rowsMayBeTruncated = false;
                reportedRows = (ulong)selected.Length;
            }
            else if (scope == AnalysisReportScope.EntireResult &&
                format == AnalysisReportFormat.Csv)
            {
                // Entire result means every retained captured path, without
                // the 5,000-row human-report cap.
                rowsMayBeTruncated = false;
                reportedRows = retained.Descriptor.Paths;
            }
            else
            {
                // A one-row page is read only to learn the folder's child total.
                AnalysisDatasetPage<AnalysisHierarchyRow> first =
                    await hierarchy.ReadChildrenAsync(
                        folder, sort, 0, 1, cancellation, descending).ConfigureAwait(false);
                // For example, 12,000 children in a text report give 5,000 rows, flagged
                // truncated; in CSV they give 12,000, not flagged unless the scope is
                // EntireResult.
                reportedRows = format == AnalysisReportFormat.Csv
                    ? first.Total
                    : Math.Min(first.Total, 5_000UL);
                // Entire-result text reports are always flagged, even when the total fits, e.g.
                // 300 rows gives 300 reported and true.
                rowsMayBeTruncated = first.Total > reportedRows ||
                    scope == AnalysisReportScope.EntireResult;
            }
            AnalysisDatasetDescriptor descriptor = retained.Descriptor;
            AnalysisReportHeader header = new(
                metric,
                scope,
                descriptor.Identity.StartedUtc,
                descriptor.Identity.ObservedUtc,
                descriptor.Coverage,
                descriptor.Freshness,
                descriptor.Taint,
                parent?.Totals ?? hierarchy.Totals,
                parent?.Logical ?? hierarchy.LogicalTotals,
                scopeLabel,
                reportedRows,
                rowsMayBeTruncated)
            {
                SummaryDescribesSourceScope = scope == AnalysisReportScope.SelectedRows,
                NamespaceRowsOnly = true,
                HasUnmeasuredEvidence = parent?.HasUnmeasuredEvidence ??
                    hierarchy.HasUnmeasuredEvidence,
                HasUnmeasuredLogicalEvidence = parent?.HasUnmeasuredLogicalEvidence ??
                    hierarchy.HasUnmeasuredLogicalEvidence,
                MeasurementBases = hierarchy.MeasurementBases,
                DetailedAllocation = descriptor.Policy.ComponentPreset == "detailed",
                TableOrder = scope == AnalysisReportScope.SelectedRows ||
                    (scope == AnalysisReportScope.EntireResult &&
                     format == AnalysisReportFormat.Csv)
                    ? null
                    : AnalysisReportOrder.Folder(sort, descending),
                // Filter times are the capture's time zone, not the host's.
                FilterTimeZone = descriptor.Identity.TimeZoneId,
                FilterContext = scope == AnalysisReportScope.ActiveFilter &&
                    !filter.IsEmpty ? filter.ReportContext() : null
            };
            // The constructor takes the retained lease, not the caller's source, so the report
            // keeps its own hold.
            AnalysisCapturedDatasetReport captured = new(
                retained, hierarchy, io, devices, header, scope, format, folder,
                selected, sort, descending);
            // Clearing the locals hands both resources to the report, so the finally block
            // disposes nothing on success.
            retained = null;
            hierarchy = null;
            return captured;
        }
        catch (Exception exception)
        {
            // Kept so that a later close failure can be combined with it instead of hiding it.
            failure = exception;
            throw;
        }
        finally
        {
            // On failure or cancellation the hierarchy is disposed before the lease, and the lease
            // is disposed even if the hierarchy's disposal throws.
            Exception? closeFailure = null;
            try
            {
                if (hierarchy is not null) await hierarchy.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception) { closeFailure = exception; }
            try
            {
                if (retained is not null) await retained.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                closeFailure = closeFailure is null ? exception :
                    new AggregateException(closeFailure, exception);
            }
            if (closeFailure is not null)
            {
                // The original failure, if any, is aggregated with the close failure so neither is
                // lost.
                throw new AnalysisCloseUnconfirmedException(
                    failure is null ? closeFailure :
                    new AggregateException(failure, closeFailure));
            }
        }
    }

    /// <summary>
    /// Copies a hierarchy row into a report row; the location is resolved through lineage only when
    /// lineage is present, otherwise it is null.
    /// </summary>
    private async Task<AnalysisReportRow> RowAsync(
        AnalysisHierarchyRow row, AnalysisReportLineage? lineage,
        CancellationToken cancellation) => new(
            row.Path,
            lineage is null ? null : await lineage.ResolveAsync(row.Path, cancellation).
                ConfigureAwait(false),
            row.Totals,
            row.Logical,
            row.NamespaceIncomplete,
            row.HasChargesElsewhere,
            row.IsFilterContext)
        {
            HasUnmeasuredEvidence = row.HasUnmeasuredEvidence,
            HasUnmeasuredLogicalEvidence = row.HasUnmeasuredLogicalEvidence
        };

    /// <summary>
    /// Disposes the hierarchy, then the lease, attempting both even when the first fails; the
    /// failures are combined into one close-unconfirmed exception.
    /// </summary>
    protected override async ValueTask ReleaseAsync()
    {
        Exception? failure = null;
        try { await _hierarchy.DisposeAsync().ConfigureAwait(false); }
        catch (Exception exception) { failure = exception; }
        try { await _source.DisposeAsync().ConfigureAwait(false); }
        catch (Exception exception)
        {
            failure = failure is null ? exception : new AggregateException(failure, exception);
        }
        if (failure is not null) throw AnalysisCloseUnconfirmedException.From(failure);
    }

    protected override async IAsyncEnumerable<AnalysisReportRow> RowsAsync(
        bool locations,
        [EnumeratorCancellation] CancellationToken cancellation)
    {
        // Lineage is created per enumeration over the retained lease, and the finally block clears
        // it even when the consumer stops early.
        AnalysisReportLineage? lineage = locations ? new AnalysisReportLineage(_source) : null;
        try
        {
            if (_scope == AnalysisReportScope.SelectedRows)
            {
                // Read one selected key, emit it, then materialize the next key.
                foreach (ulong id in _selected)
                {
                    cancellation.ThrowIfCancellationRequested();
                    AnalysisHierarchyRow row = await _hierarchy.ReadAsync(id, cancellation)
                        .ConfigureAwait(false);
                    yield return await RowAsync(row, lineage, cancellation).
                        ConfigureAwait(false);
                }
                yield break;
            }
            // Entire-result CSV serializes every captured path, not the
            // table-order view. Walk the paths in 256-row pages.
            if (_scope == AnalysisReportScope.EntireResult &&
                _format == AnalysisReportFormat.Csv)
            {
                ulong cursor = 0;
                // The walk is bounded by the descriptor's path count, and the cursor moves to each
                // page's NextOffset rather than by the page size.
                while (cursor < _source.Descriptor.Paths)
                {
                    AnalysisDatasetPage<AnalysisHierarchyRow> page =
                        await _hierarchy.ReadNamespaceRowsAsync(
                            cursor, 256, cancellation).
                            ConfigureAwait(false);
                    // An empty page would leave the cursor unchanged and loop forever, so it is
                    // treated as corrupt data.
                    if (page.Rows.IsEmpty)
                    {
                        throw new InvalidDataException(
                            "The captured report path page made no progress.");
                    }
                    ulong next = page.NextOffset;
                    foreach (AnalysisHierarchyRow row in page.Rows)
                    {
                        yield return await RowAsync(row, lineage, cancellation).
                            ConfigureAwait(false);
                    }
                    cursor = next;
                }
                yield break;
            }
            // Walk the requested folder's children in bounded pages.
            ulong reported = 0;
            ulong offset = 0;
            // With a 5,000-row cap and 256-row pages, 19 full pages give 4,864 rows and the
            // twentieth contributes 136 before the check below ends the stream.
            while (reported < Header.Rows)
            {
                // The sort and direction are the normalized values from CreateAsync, so
                // entire-result text is read metric descending.
                AnalysisDatasetPage<AnalysisHierarchyRow> page = await _hierarchy.ReadChildrenAsync(
                    _folder, _sort, offset,
                    256, cancellation, _descending).ConfigureAwait(false);
                // As in the CSV walk, an empty page would stall the offset, so the walk fails
                // instead of looping.
                if (page.Rows.IsEmpty)
                {
                    throw new InvalidDataException("The captured folder report made no progress.");
                }
                ulong next = page.NextOffset;
                foreach (AnalysisHierarchyRow row in page.Rows)
                {
                    // Stops in the middle of a page once the cap is reached, so rows past the cap
                    // are never yielded.
                    if (reported >= Header.Rows) yield break;
                    reported++;
                    yield return await RowAsync(row, lineage, cancellation).
                        ConfigureAwait(false);
                }
                offset = next;
            }
        }
        finally { lineage?.Clear(); }
    }
}
