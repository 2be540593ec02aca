/*
 * Captures a filtered, sorted view of one pinned revision and later streams its rows. The view is
 * either a folder scope's children or a group view's groups or members. CreateAsync checks that
 * exactly one explorer is given and that it matches the owner lease's revision. It then retains
 * that lease, adopts a scope from the explorer, reads a one-row page to learn the row total, and
 * builds the header. The retained lease and adopted scope live in fields that ReleaseAsync
 * disposes together. RowsAsync pages through the same scope up to Header.Rows and can resolve
 * display locations through the lease.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// A filtered, sorted view captured inside one pinned revision.
/// </summary>
public sealed class AnalysisCapturedViewReport : AnalysisCapturedReport
{
    /// <summary>
    /// Retained owner lease, disposed last in ReleaseAsync. LocationAsync uses it to read ancestor
    /// paths and find the matching root in its descriptor.
    /// </summary>
    private readonly AnalysisDatasetLease _source;
    /// <summary>
    /// Exactly one of this and _groups is non-null, as CreateAsync enforces. RowsAsync picks its
    /// branch by whether this is null.
    /// </summary>
    private readonly AnalysisDatasetExplorer? _folders;
    private readonly AnalysisDatasetGroupExplorer? _groups;
    private readonly ulong _parent;
    /// <summary>
    /// Null means the report lists the groups themselves rather than one group's members. An
    /// incoming "scope" is mapped to null before it is stored.
    /// </summary>
    private readonly string? _group;
    private readonly AnalysisTableSort _sort;
    private readonly AnalysisHierarchySort _folderSort;
    private readonly bool _descending;
    /// <summary>
    /// True only when the selected group has kind SharedAcrossGroups. It is passed to every member
    /// row.
    /// </summary>
    private readonly bool _references;

    private AnalysisCapturedViewReport(AnalysisDatasetLease source, AnalysisDatasetExplorer? folders,
        AnalysisDatasetGroupExplorer? groups, ulong parent, string? group, AnalysisTableSort sort,
        AnalysisHierarchySort folderSort, bool descending, bool references, DeviceIoScheduler io,
        AnalysisIoDevices devices, AnalysisReportHeader header, AnalysisReportFormat format)
        : base(io, devices, header, format)
    {
        _source = source;
        _folders = folders;
        _groups = groups;
        _parent = parent;
        _group = group;
        _sort = sort;
        _folderSort = folderSort;
        _descending = descending;
        _references = references;
    }

    /// <summary>
    /// Captures one filtered child scope or group view. The owner lease is
    /// retained for the report's reads and every adopted lease is closed if the
    /// report cannot be finalized.
    /// </summary>
    internal static async Task<AnalysisCapturedViewReport> CreateAsync(AnalysisDatasetLease source,
        DeviceIoScheduler io, AnalysisIoDevices devices, AnalysisDatasetExplorer? folders,
        AnalysisDatasetGroupExplorer? groups, ulong parent, string? group, AnalysisReportFormat format,
        AnalysisTableSort sort, AnalysisHierarchySort folderSort, bool descending,
        CancellationToken cancellation)
    {
        // Comparing the two null tests rejects both the case where both are null and the case
        // where both are set.
        if ((folders is null) == (groups is null)) throw new ArgumentException("Choose one captured view.");
        // A single check covers all three enum arguments.
        if (!Enum.IsDefined(format) || !Enum.IsDefined(sort) || !Enum.IsDefined(folderSort))
            throw new ArgumentOutOfRangeException(nameof(format));
        var descriptor = folders?.Descriptor ?? groups!.Descriptor;
        // The lease and the explorer must share identity and roots. Otherwise ancestor paths read
        // through the lease would not belong to the revision the rows come from.
        if (source.Descriptor.Identity != descriptor.Identity ||
            !source.Descriptor.Roots.Equals(descriptor.Roots))
        {
            throw new InvalidOperationException("The report owner and view must share the same captured source revision.");
        }

        // The retained lease goes to the report. Until the report is built, leaseToAdopt keeps it
        // on the list that the finally block disposes.
        var retained = await source.RetainAsync(cancellation).ConfigureAwait(false);
        AnalysisDatasetLease? leaseToAdopt = retained;
        // These hold whatever the finally block must dispose. They are set to null once the
        // constructed report owns the objects.
        AnalysisDatasetExplorer? foldersToAdopt = null;
        AnalysisDatasetGroupExplorer? groupsToAdopt = null;
        Exception? failure = null;
        try
        {
            AnalysisTotals totals;
            AnalysisLogicalTotals logical;
            ulong rows;
            bool unknown, logicalUnknown;
            string label;
            AnalysisReportViewKind kind;
            AnalysisFilterSummary? filter;
            AnalysisReportBases bases;
            bool references = false;

            if (folders is not null)
            {
                var adopted = await folders.CreateScopeAsync(parent, folders.GeometrySkipped, cancellation).ConfigureAwait(false);
                foldersToAdopt = adopted;
                // A null ancestry means the parent is the top level, labelled "All captured
                // locations". Otherwise the parent must be a visible directory.
                var ancestry = await adopted.ReportParentAsync(parent, cancellation).ConfigureAwait(false);
                if (ancestry is not null && (ancestry.Path.Kind != AnalysisKind.Directory || !ancestry.IsVisible))
                {
                    throw new InvalidOperationException("Choose a visible captured folder.");
                }

                // Only one row is requested, just to obtain the total child count.
                var child = await adopted.ReadChildRowsAsync(parent, folderSort, 0, 1, cancellation,
                    descending).ConfigureAwait(false);
                rows = child.Total;
                // A subset scope, labelled "Other small items in", reports the adopted scope's own
                // totals. Otherwise the parent's totals are used, falling back to the scope's
                // totals when ancestry is null.
                totals = adopted.ReportIsSubset ? adopted.Totals : ancestry?.Totals ?? adopted.Totals;
                logical = adopted.ReportIsSubset ? adopted.LogicalTotals : ancestry?.Logical ?? adopted.LogicalTotals;
                unknown = adopted.ReportIsSubset ? adopted.ReportUnknown
                    : ancestry?.HasUnmeasuredEvidence ?? adopted.ReportUnknown;
                logicalUnknown = adopted.ReportIsSubset ? adopted.ReportLogicalUnknown
                    : ancestry?.HasUnmeasuredLogicalEvidence ?? adopted.ReportLogicalUnknown;
                label = (adopted.ReportIsSubset ? "Other small items in " : "") +
                    (ancestry is null ? "All captured locations" : AnalysisNames.DisplayName(ancestry.Path, 4096));
                kind = adopted.ReportIsSubset ? AnalysisReportViewKind.OtherInScope
                    : AnalysisReportViewKind.Current;
                filter = adopted.Filter;
                bases = adopted.ReportBases;
            }
            else
            {
                // The literal "scope" is treated the same as no group, so it selects the
                // all-groups listing.
                group = group == "scope" ? null : group;
                var adopted = await groups!.CreateScopeAsync(group, groups.GeometrySkipped, cancellation).ConfigureAwait(false);
                groupsToAdopt = adopted;
                // Stays null when no group is named, so the later fallbacks use the adopted
                // scope's values.
                var selected = group is null ? null : await adopted.ReadGroupAsync(group, cancellation).ConfigureAwait(false);
                if (group is null)
                {
                    var page = await adopted.ReadGroupsAsync(0, 1, cancellation, sort, descending).ConfigureAwait(false);
                    rows = page.Total;
                }
                else
                {
                    var page = await adopted.ReadMemberRowsAsync(group, 0, 1,
                        sort, descending, cancellation).ConfigureAwait(false);
                    rows = page.Total;
                }
                // The selected group's totals apply only when GeometrySkipped is zero. Otherwise
                // the adopted scope's totals are used.
                totals = adopted.GeometrySkipped == 0 ? selected?.Totals ?? adopted.Totals : adopted.Totals;
                logical = adopted.GeometrySkipped == 0
                    ? selected?.MemberLogical ?? adopted.LogicalTotals : adopted.LogicalTotals;
                references = selected is not null && selected.Kind == AnalysisGroupKind.SharedAcrossGroups;
                // Evidence counts as unmeasured if any totals are missing, the basis is
                // incompatible, or namespace coverage is not Complete.
                unknown = totals.Missing.Count > 0 || !totals.CompatibleBasis ||
                    descriptor.Coverage != NamespaceCoverage.Complete;
                logicalUnknown = logical.UnknownFiles != 0;
                label = (adopted.GeometrySkipped == 0 ? "" : "Other small items in ") +
                    (selected?.Definition.Label ?? $"All {AnalysisGroupingRules.Title(adopted.Dimension)} groups");
                // Two booleans choose the kind. No group with zero skipped gives AllGroups, and
                // with some skipped gives OtherGroups. A named group gives Group, or
                // GroupOutsideOther when items were skipped.
                kind = group is null
                    ? adopted.GeometrySkipped == 0
                        ? AnalysisReportViewKind.AllGroups
                        : AnalysisReportViewKind.OtherGroups
                    : adopted.GeometrySkipped == 0
                        ? AnalysisReportViewKind.Group
                        : AnalysisReportViewKind.GroupOutsideOther;
                filter = adopted.Filter;
                bases = adopted.ReportBases;
            }

            // Csv is never capped. For any other format, 12000 rows become a header count of 5000
            // with capped set, so RowsAsync stops at 5000.
            bool capped = format != AnalysisReportFormat.Csv && rows > 5000;
            var request = filter?.Request;
            var header = new AnalysisReportHeader(folders?.Metric ?? groups!.Metric,
                AnalysisReportScope.FilteredView, descriptor.Identity.StartedUtc,
                descriptor.Identity.ObservedUtc, descriptor.Coverage, descriptor.Freshness, descriptor.Taint,
                totals, logical, label, capped
                    ? 5000 : rows, capped)
            {
                ViewKind = kind,
                NamespaceRowsOnly = group is not null || folders is not null,
                IncludesAccountingReferences = groups is not null,
                HasUnmeasuredEvidence = unknown,
                HasUnmeasuredLogicalEvidence = logicalUnknown,
                MeasurementBases = bases,
                DetailedAllocation = descriptor.Policy.ComponentPreset == "detailed",
                TableOrder = folders is not null
                    ? AnalysisReportOrder.Folder(folderSort, descending)
                    : new(sort, descending),
                FilterTimeZone = descriptor.Identity.TimeZoneId,
                FilterContext = request is not null && !request.IsEmpty ? request.ReportContext() : null
            };
            // If the constructor succeeds, ownership of the lease and scope passes to the report.
            var report = new AnalysisCapturedViewReport(retained, foldersToAdopt, groupsToAdopt,
                parent, group, sort, folderSort, descending, references, io, devices, header, format);
            // With all three set to null, the finally block disposes nothing on the success path.
            leaseToAdopt = null;
            foldersToAdopt = null;
            groupsToAdopt = null;
            return report;
        }
        catch (Exception exception)
        {
            // The failure is recorded so that any cleanup error can be combined with it.
            failure = exception;
            throw;
        }
        finally
        {
            // Disposal runs scope first, then the lease. Each dispose is attempted even if an
            // earlier one throws, and the errors are aggregated.
            Exception? cleanup = null;
            foreach (IAsyncDisposable? adopted in new IAsyncDisposable?[]
            {
                foldersToAdopt, groupsToAdopt, leaseToAdopt
            })
            {
                try { if (adopted is not null) await adopted.DisposeAsync().ConfigureAwait(false); }
                catch (Exception close) { cleanup = cleanup is null ? close : new AggregateException(cleanup, close); }
            }
            // A cleanup failure is raised as a close-unconfirmed exception. It wraps both the
            // original failure, if any, and the cleanup errors, and replaces the exception already
            // in flight.
            if (cleanup is not null)
                throw AnalysisCloseUnconfirmedException.From(failure is null ? cleanup : new AggregateException(failure, cleanup));
        }
    }

    /// <summary>
    /// Walks ParentId links up to the top, collecting display names from the path up to the last
    /// ancestor. It reverses them and appends them to the root whose Id matches the path's RootId.
    /// Single throws unless exactly one root matches.
    /// </summary>
    private async Task<string> LocationAsync(AnalysisPathMetadata path, CancellationToken cancellation)
    {
        var names = new List<string>();
        int characters = 0;
        var parent = path;
        int depth = 0;
        while (parent.ParentId != 0)
        {
            // The post-increment allows 256 names, and the 257th step throws.
            if (depth++ >= 256)
                throw new InvalidDataException("The report lineage exceeds its bound.");
            string name = AnalysisNames.DisplayName(parent, 4096);
            // Each name costs its length plus one separator character. The checked block turns
            // integer overflow into an exception rather than a wrapped count.
            characters = checked(characters + name.Length + 1);
            // Past 262144 characters a fixed message is returned instead of a truncated location.
            if (characters > 262144)
                return "[Displayed location exceeds the report bound; use the full inventory for raw names.]";
            names.Add(name);
            parent = await _source.ReadPathAsync(parent.ParentId, cancellation).ConfigureAwait(false);
            // Every ancestor must stay under the original path's root.
            if (parent.RootId != path.RootId)
                throw new InvalidDataException("The captured report lineage changed roots.");
        }
        names.Reverse();
        return AnalysisReportLocations.Append(_source.Descriptor.Roots.Single(root => root.Id == path.RootId), names);
    }

    /// <summary>
    /// Disposes the adopted scope and then the retained lease. All disposals are attempted and
    /// their failures are aggregated into one close-unconfirmed exception.
    /// </summary>
    protected override async ValueTask ReleaseAsync()
    {
        Exception? close = null;
        foreach (IAsyncDisposable? adopted in new IAsyncDisposable?[] { _folders, _groups, _source })
        {
            try { if (adopted is not null) await adopted.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { close = close is null ? exception : new AggregateException(close, exception); }
        }
        if (close is not null) throw AnalysisCloseUnconfirmedException.From(close);
    }

    protected override async IAsyncEnumerable<AnalysisReportRow> RowsAsync(bool locations,
        [EnumeratorCancellation] CancellationToken cancellation)
    {
        ulong offset = 0;
        // Header.Rows is the possibly capped count, so paging ends at the cap even when more rows
        // exist.
        while (offset < Header.Rows)
        {
            const int pageSize = 128;
            if (_folders is not null)
            {
                var page = await _folders.ReadChildRowsAsync(_parent, _folderSort, offset, pageSize,
                    cancellation, _descending).ConfigureAwait(false);
                ulong next = page.NextOffset;
                // Take trims the final page to the remaining count. For example, at offset 4992
                // with Header.Rows 5000 and a 128-row page, only 8 rows are yielded.
                foreach (var folder in page.Rows.Take((int)Math.Min(Header.Rows - offset, (ulong)page.Rows.Length)))
                {
                    string? display = locations ? await LocationAsync(folder.Path, cancellation).ConfigureAwait(false) : null;
                    yield return new AnalysisReportRow(folder.Path, display, folder.Totals, folder.Logical,
                        folder.NamespaceIncomplete, folder.HasChargesElsewhere, folder.IsFilterContext)
                    {
                        HasUnmeasuredEvidence = folder.HasUnmeasuredEvidence,
                        HasUnmeasuredLogicalEvidence = folder.HasUnmeasuredLogicalEvidence
                    };
                }
                // The next offset must advance, otherwise the loop would read the same page
                // forever.
                if (next <= offset) throw new InvalidDataException("The captured view report made no progress.");
                offset = next;
                continue;
            }
            {
                if (_group is null)
                {
                    // With no group selected, each row is a group summary and carries no location.
                    var groupPage = await _groups!.ReadGroupsAsync(offset, pageSize, cancellation,
                        _sort, _descending).ConfigureAwait(false);
                    ulong next = groupPage.NextOffset;
                    foreach (var group in groupPage.Rows.Take((int)Math.Min(Header.Rows - offset, (ulong)groupPage.Rows.Length)))
                        yield return AnalysisReportGroupRows.Group(group);
                    if (next <= offset) throw new InvalidDataException("The captured view report made no progress.");
                    offset = next;
                    continue;
                }

                // Member rows of the selected group. Locations are resolved per member when
                // requested.
                var page = await _groups!.ReadMemberRowsAsync(_group,
                        offset, pageSize, _sort, _descending, cancellation).ConfigureAwait(false);
                ulong nextOffset = page.NextOffset;
                foreach (var row in page.Rows.Take((int)Math.Min(Header.Rows - offset, (ulong)page.Rows.Length)))
                {
                    string? display = locations ? await LocationAsync(row.Member.Path, cancellation).ConfigureAwait(false) : null;
                    yield return AnalysisReportGroupRows.Member(row, display, _references);
                }
                // The same progress check applies, so a page that does not advance ends the
                // enumeration with an error.
                if (nextOffset <= offset) throw new InvalidDataException("The captured view report made no progress.");
                offset = nextOffset;
            }
        }
    }
}
