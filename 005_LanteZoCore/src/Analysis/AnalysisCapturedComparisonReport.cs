/*
 * Captures one view of a durable comparison between two analysis snapshots and can later write it
 * as a CSV, Markdown or HTML report. CaptureAsync validates the inputs and retains leases on both
 * snapshots and on the comparison. It checks that they describe the same revision, reserves a
 * memory budget, and runs the query and projection off the calling thread. The new instance then
 * owns those leases and the reservation. ExportCoreAsync checks the filename and streams
 * WriteAsync into the destination, and ReleaseAsync disposes the leases and returns the budget.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using LanteZo.Core.Analysis;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// A bounded, immutable, exportable review of an applied durable comparison.
/// </summary>
public sealed class AnalysisCapturedComparisonReport : AnalysisCapturedOutput
{
    /// <summary>
    /// Snapshot leases that keep both sides readable until ReleaseAsync nulls them, since
    /// WriteAsync reads their identity, coverage and freshness at export time.
    /// </summary>
    private AnalysisSnapshotLease? _previous, _current;
    /// <summary>
    /// Read lease on the comparison that keeps the captured rows valid; WriteAsync also reads its
    /// taint flags.
    /// </summary>
    private AnalysisComparisonResult.ReadLease? _owner;
    private ImmutableArray<AnalysisComparisonRow> _rows;
    /// <summary>
    /// Budget taken by AnalysisInventoryFormat.Reserve, returned once in ReleaseAsync by exchanging
    /// it with zero.
    /// </summary>
    private long _reservation;
    /// <summary>
    /// The comparison itself, not a lease, read for compatibility flags, full input totals and net
    /// change.
    /// </summary>
    private readonly AnalysisComparisonResult _summary;

    public AnalysisComparisonView View { get; }
    public AnalysisReportFormat Format { get; }
    public AnalysisReportScope Scope { get; }
    public int Rows => _rows.Length;
    public int MatchingRows { get; }
    /// <summary>
    /// True only when a Markdown or HTML capture was cut to 5,000 rows, because CSV keeps every
    /// selected row. For example, 12,000 matches in Markdown give Rows 5,000 and DetailLimited
    /// true.
    /// </summary>
    public bool DetailLimited => Rows != MatchingRows;

    /// <summary>
    /// Takes ownership of leases and a reservation already acquired by CaptureAsync and only
    /// assigns them, so nothing here can fail part-way and leak them.
    /// </summary>
    private AnalysisCapturedComparisonReport(LanteZo.Core.Threading.DeviceIoScheduler io,
        AnalysisSnapshotLease previous, AnalysisSnapshotLease current,
        AnalysisComparisonResult.ReadLease owner, AnalysisComparisonResult summary,
        ImmutableArray<AnalysisComparisonRow> rows, AnalysisComparisonView view,
        AnalysisReportFormat format, bool entire, int matching, long reservation) : base(io, null)
    {
        _previous = previous; _current = current; _owner = owner; _summary = summary;
        _rows = rows; View = view; Format = format; Scope = entire
            ? AnalysisReportScope.EntireResult : AnalysisReportScope.CurrentView;
        MatchingRows = matching; _reservation = reservation;
    }

    public static async Task<AnalysisCapturedComparisonReport> CaptureAsync(
        LanteZo.Core.Threading.DeviceIoScheduler io, AnalysisSnapshotLease previous,
        AnalysisSnapshotLease current, AnalysisComparisonResult comparison,
        AnalysisComparisonView view, AnalysisReportFormat format, bool entire = false,
        CancellationToken cancellation = default,
        IReadOnlyDictionary<string, string>? previousRootDisplayIds = null,
        IReadOnlyDictionary<string, string>? currentRootDisplayIds = null)
    {
        // Null checks run before any lease is taken, so a bad argument acquires nothing.
        ArgumentNullException.ThrowIfNull(io); ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current); ArgumentNullException.ThrowIfNull(comparison);
        AnalysisComparisonView.Validate(view);
        // The view must use the comparison's own metric, because the report labels and
        // missing-value states are chosen from View.Metric.
        if (!Enum.IsDefined(format) ||
            comparison.Metric != view.Metric)
        {
            // The capture and its human exports name the applied metric and interpret that
            // measurement's missing-value states.
            throw new ArgumentException("Choose the applied comparison metric and a supported report format.");
        }
        // These locals record what this call still owns; the finally block disposes whatever is
        // still non-null, so a failure at any later step releases exactly what was acquired.
        AnalysisSnapshotLease? pinnedPrevious = null, pinnedCurrent = null;
        AnalysisComparisonResult.ReadLease? held = null;
        long reservation = 0;
        try
        {
            // If comparison.Retain throws after the snapshot leases succeed, those two leases are
            // still released in the finally block.
            pinnedPrevious = previous.Retain(); pinnedCurrent = current.Retain();
            held = comparison.Retain();
            // The capture owns only a same-revision comparison, so it proves that set
            // equality before sharing rows or relying on their aggregate evidence and totals.
            if (held.Identity(previous: true) != pinnedPrevious.Snapshot.Identity ||
                held.Identity(previous: false) != pinnedCurrent.Snapshot.Identity)
            {
                throw new InvalidOperationException("Comparison report inputs must match the captured accounting revision.");
            }
            // Bound the owned query/rendering index and imported row metadata, not only display strings,
            // so a maximum-size filter cannot bypass the normal analysis ceiling.
            checked
            {
                // Reserves 256 KiB plus 32 bytes per comparison row, computed as long under
                // checked arithmetic. For example, 10,000 rows reserve 262,144 + 320,000 =
                // 582,144. The amount comes back through the ref argument so the finally block can
                // return it if a later step fails.
                AnalysisInventoryFormat.Reserve(262_144 + held.Rows.Length * 32L, ref reservation);
            }
            if (entire)
            {
                // An entire-result capture drops the cohort, query and uncertain-cohort filters
                // but keeps the metric, order, case sensitivity and query side.
                view = view with { Cohort = AnalysisComparisonCohort.All, Query = "", ShowUnknown = false };
            }
            // Snapshots are read into locals before the work is queued, so the lambda uses the
            // leased snapshots.
            var oldSnapshot = pinnedPrevious.Snapshot;
            var currentSnapshot = pinnedCurrent.Snapshot;
            (ImmutableArray<AnalysisComparisonRow> selected, int matching) =
                await Task.Run(() =>
                {
                    // A blank query skips querying altogether. Otherwise an extra comparison lease
                    // is held only while the query runs and is disposed when the lambda returns.
                    using var query = string.IsNullOrWhiteSpace(view.Query) ? null : held!.Retain();
                    using var result = query is null ? null
                        : AnalysisComparisonQuery.Apply(oldSnapshot, currentSnapshot,
                            view.Metric, query!, view.Query, view.CaseSensitive, view.QuerySide,
                            cancellation, previousRootDisplayIds, currentRootDisplayIds);
                    // The rows come from one of three sources. With no query it uses every
                    // comparison row; with ShowUnknown it uses the query's uncertain rows;
                    // otherwise it uses the query's matches. Cohort and order are then applied,
                    // and cancellation is checked for each row as the result is built.
                    var selected = AnalysisComparisonProjection.Apply(
                        result is null ? held!.Rows : view.ShowUnknown ? result.Unknown : result.Matches,
                        view.Cohort, view.Order).Select(row =>
                        {
                            cancellation.ThrowIfCancellationRequested();
                            return row;
                        }).ToImmutableArray();
                    // CSV keeps every selected row, while the other formats keep the first 5,000.
                    // The second value is always the full count, which becomes MatchingRows.
                    return (format == AnalysisReportFormat.Csv ? selected : selected.Take(5_000)
                        .ToImmutableArray(), selected.Length);
                }).ConfigureAwait(false);
            // A cancellation that arrives as the background work finishes still stops the capture
            // before it takes ownership.
            cancellation.ThrowIfCancellationRequested();
            var capture = new AnalysisCapturedComparisonReport(io, pinnedPrevious, pinnedCurrent,
                held, comparison, selected, view, format, entire,
                matching, reservation);
            // Clearing the locals hands ownership to the new instance, so the finally block then
            // releases nothing.
            pinnedPrevious = pinnedCurrent = null; held = null; reservation = 0;
            return capture;
        }
        finally
        {
            // Nested try/finally lets each release run even if an earlier dispose throws, and the
            // reservation is always returned last.
            try { held?.Dispose(); }
            finally
            {
                try { pinnedPrevious?.Dispose(); }
                finally
                {
                    pinnedCurrent?.Dispose();
                    AnalysisInventoryFormat.Release(reservation);
                }
            }
        }
    }

    protected override Task<AnalysisExportReceipt> ExportCoreAsync(
        string name, AnalysisIoDevices devices,
        Func<AnalysisExportDestination> createDestination, bool redactPaths,
        CancellationToken cancellation)
    {
        // Any format other than Markdown or HTML maps to .csv.
        var extension = Format switch
        {
            AnalysisReportFormat.Markdown => ".md",
            AnalysisReportFormat.Html => ".html",
            _ => ".csv",
        };
        AnalysisExportDestination.ValidateName(name);
        // The comparison is ordinal, so the check is case-sensitive; "report.MD" is rejected for a
        // Markdown report.
        if (!name.EndsWith(extension, StringComparison.Ordinal))
        {
            throw new ArgumentException("The comparison report format and filename extension differ.");
        }
        // WriteAsync produces the content into the prepared pipe, and Io and devices are passed
        // through to the shared export path.
        return AnalysisInventoryFormat.ExportNewAsync(Io, devices, name, createDestination,
            (sink, token) => AnalysisInventoryFormat.WritePreparedPipeAsync(sink, Io, devices,
                (stream, stop) => WriteAsync(stream, redactPaths, stop), token), cancellation);
    }

    private async Task WriteAsync(Stream output, bool redact, CancellationToken cancellation)
    {
        // The leases are released only after export (or direct-stream validation) has completed.
        var previous = _previous!.Snapshot; var current = _current!.Snapshot;
        // UTF-8 without a byte-order mark, with invalid-data errors turned on so that text which
        // cannot be encoded throws instead of being replaced. leaveOpen leaves the stream to its
        // owner after the writer is disposed.
        var writer = new StreamWriter(output, new UTF8Encoding(false, true), 65536, leaveOpen: true);
        try
        {
            var scope = Scope == AnalysisReportScope.EntireResult
                ? "Entire unfiltered comparison" : "Captured filtered comparison";
            // Compatibility flags are written as booleans so a reader can tell whether the two
            // sides share policy, basis, scope and verified identity.
            var d = _summary.Compatibility;
            // Complete accounting identifies the evidence contract and totals; paths and query text
            // are identifying local inputs and are omitted when paths are redacted.
            string context = scope + "; " + AnalysisHumanReport.MetricName(View.Metric) + ". "
                + AnalysisHumanReport.MetricDefinition(View.Metric) +
                " Previous observations UTC: " + Interval(previous.Identity) + "; current observations UTC: "
                + Interval(current.Identity) + ". " +
                $"Same policy: {d.SamePolicy}; same basis: {d.SameBasis}; same scope: {d.SameScope}; verified identity context: {d.VerifiedIdentityContext}. " +
                $"Previous coverage: {previous.Coverage}; freshness: {previous.Freshness}. Current coverage: {current.Coverage}; freshness: {current.Freshness}. " +
                "Full input totals (not sums of displayed rows): previous " + Totals(_summary.PreviousTotals) +
                "; current " + Totals(_summary.CurrentTotals) + "; net observed change " + Delta(_summary.NetChange) + ". " +
                "Cohort: " + View.Cohort + "; order: " + View.Order + "; query side: " + View.QuerySide +
                "; case sensitive: " + View.CaseSensitive + "; uncertain query cohort: " + View.ShowUnknown + ". " +
                "Query: " + (redact ? "omitted" : AnalysisHumanReport.Safe(View.Query.Length == 0 ? "none" : View.Query)) + ". " +
                "Declared item rows: " + Rows + "; matching accounting rows: " + MatchingRows + ". " +
                (DetailLimited ? "Detail is limited to the first 5,000 ranked rows; choose full-result CSV for all accounting rows. " : "") +
                (redact ? "Names, paths, source identifiers and query text are omitted throughout. "
                    : "Sensitive displayed paths are included; exact raw values remain in machine inventories. ") +
                (_owner!.Taint.HasFlag(AnalysisTaint.PrivilegedDerived) ? "Contains privileged-derived observations. " : "") +
                (_owner.Taint.HasFlag(AnalysisTaint.ImportedUnverified) ? "Contains imported, unverified observations. " : "") +
                "Shared aliases stay in one accounting row. Attribution movement is not new consumption or freed storage. Unknown values are not zero; unchanged metadata does not prove unchanged contents. Paths are escaped display text and may be abbreviated. No separate insight results or file contents are included. Reports do not authenticate sources or grant file actions.";
            // Column headings for the human formats; CSV writes its own 20-column header instead.
            string[] columns = ["Change", "Previous paths", "Current paths",
                "Previous value / state", "Current value / state", "Signed difference",
                "Relative change", "Evidence", "Notes"];
            if (Format == AnalysisReportFormat.Csv)
            {
                // The CSV header order must match both the metadata row and the item rows written
                // below.
                await writer.WriteLineAsync(Csv(["row_kind", "format_version", "export_scope",
                    "metric", "change", "previous_paths", "current_paths",
                    "previous_value", "previous_state", "current_value", "current_state",
                    "signed_delta", "relative_percent", "comparison_evidence",
                    "previous_observed_utc", "current_observed_utc", "paths_redacted",
                    "spreadsheet_safe", "declared_item_rows", "notes"]).AsMemory(), cancellation);
                // A single metadata row comes first. It carries the net change in signed_delta and
                // the whole context paragraph in notes, with both value states set to "Not
                // observed".
                await writer.WriteLineAsync(Csv(
                    ["metadata", "1", scope, AnalysisHumanReport.MetricName(View.Metric), "", "", "",
                        "", "Not observed", "", "Not observed", Delta(_summary.NetChange), "", "",
                        Interval(previous.Identity), Interval(current.Identity), redact ? "true" : "false", "true", Rows.ToString(CultureInfo.InvariantCulture), context]).AsMemory(), cancellation);
            }
            else if (Format == AnalysisReportFormat.Html)
            {
                // The heading, context and column names are HTML-escaped. The table body is left
                // open here and closed after the rows.
                await writer.WriteLineAsync(("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>LanteZo comparison report</title><style>body{font:1rem system-ui,sans-serif;margin:2rem;color:#171717;background:#fff}table{border-collapse:collapse}td,th{border:1px solid #777;padding:.5rem;overflow-wrap:anywhere}</style></head><body><h1>LanteZo comparison report</h1><p>" +
                    AnalysisHumanReport.Html(context) + "</p><table><thead><tr>" + string.Concat(columns.Select(
                        static value => "<th>" + AnalysisHumanReport.Html(value) + "</th>")) + "</tr></thead><tbody>").AsMemory(),
                    cancellation);
            }
            else
            {
                // Writes the Markdown heading, the escaped context, the header row and a separator
                // row with one "---" per column.
                await writer.WriteLineAsync(("# LanteZo comparison report\n\n" +
                    AnalysisHumanReport.Markdown(context) + "\n\n| " +
                    string.Join(" | ", columns) + " |\n| " +
                    string.Join(" | ", columns.Select(static _ => "---")) + " |").AsMemory(), cancellation);
            }
            foreach (var row in _rows)
            {
                cancellation.ThrowIfCancellationRequested();
                // When paths are redacted, a fixed sentence replaces each row's explanation.
                string explanation = redact
                    ? "Recorded identities and detailed source explanations omitted."
                    : AnalysisHumanReport.Safe(row.Explanation);
                if (Format == AnalysisReportFormat.Csv)
                {
                    // CSV item rows split value and state into separate columns, leaving the
                    // number empty when it is unknown or absent.
                    await writer.WriteLineAsync(Csv([
                        "item", "1", scope, AnalysisHumanReport.MetricName(View.Metric),
                        Change(row.Change), Paths(row.Previous, redact), Paths(row.Current, redact),
                        Number(row.Previous), row.Previous?.Value.State.ToString() ?? "Not observed",
                        Number(row.Current), row.Current?.Value.State.ToString() ?? "Not observed",
                        Delta(row.Delta), Relative(row), row.Evidence.ToString(),
                        Interval(previous.Identity), Interval(current.Identity), redact ? "true" : "false", "true", Rows.ToString(CultureInfo.InvariantCulture), explanation]).AsMemory(), cancellation);
                    // Skips the human-format row path below.
                    continue;
                }
                // Human formats merge value and state into one cell through Value.
                string[] values = [Change(row.Change), Paths(row.Previous, redact),
                    Paths(row.Current, redact), Value(row.Previous), Value(row.Current),
                    Delta(row.Delta), Relative(row), row.Evidence.ToString(), explanation];
                // Each cell is escaped for its format, as HTML table cells or as Markdown table
                // cells.
                await writer.WriteLineAsync((Format == AnalysisReportFormat.Html
                    ? "<tr>" + string.Concat(values.Select(
                        static value => "<td>" + AnalysisHumanReport.Html(value) + "</td>")) + "</tr>"
                    : "| " + string.Join(" | ", values.Select(AnalysisHumanReport.Markdown)) + " |").AsMemory(), cancellation);
            }
            // Closes the tags opened by the HTML header.
            if (Format == AnalysisReportFormat.Html)
                await writer.WriteLineAsync("</tbody></table></body></html>".AsMemory(), cancellation);
            // Flushes buffered text before the finally block disposes the writer.
            await writer.FlushAsync(cancellation).ConfigureAwait(false);
        }
        finally { writer.Dispose(); }
    }

    /// <summary>
    /// Each cell goes through CsvCell before the cells are joined with commas.
    /// </summary>
    private static string Csv(IEnumerable<string> values) =>
        string.Join(',', values.Select(AnalysisHumanReport.CsvCell));
    /// <summary>
    /// Writes the start and observation times in round-trip "O" format, converted to UTC and joined
    /// by an en dash.
    /// </summary>
    private static string Interval(SessionIdentity value) =>
        value.StartedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) +
        " – " + value.ObservedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Empty for an absent side or an unknown value, so the state column carries the explanation.
    /// </summary>
    private static string Number(AnalysisComparisonEntity? value) =>
        value is null || !value.Value.IsKnown ? ""
            : value.Value.Value.Value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Gives "Not observed" when the side is absent, the number when known, and otherwise the
    /// state's enum name.
    /// </summary>
    private static string Value(AnalysisComparisonEntity? value) =>
        value is null ? "Not observed" : value.Value.IsKnown ? Number(value) : value.Value.State.ToString();
    /// <summary>
    /// A sign is added only for a nonzero magnitude, so magnitude 0 prints "0" and a negative 512
    /// prints "-512"; a null delta prints "Unknown".
    /// </summary>
    private static string Delta(AnalysisDelta? delta) => delta is null ? "Unknown"
        : ((delta.Value.Magnitude == 0 ? "" : delta.Value.Negative ? "-" : "+") +
            delta.Value.Magnitude.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Formats the percentage with G17 so the double round-trips. A known delta with no percentage
    /// prints "New / zero baseline".
    /// </summary>
    private static string Relative(AnalysisComparisonRow row) => row.Delta is null ? "Unknown"
        : (row.RelativePercent is { } value ? value.ToString("G17", CultureInfo.InvariantCulture) + "%" : "New / zero baseline");
    /// <summary>
    /// Spells out three change kinds in words; the others fall back to their enum names.
    /// </summary>
    private static string Change(AnalysisChange change) => change switch
    {
        AnalysisChange.NoObservedMetadataChange => "No observed metadata change",
        AnalysisChange.PreviouslyUnknown => "Previously unknown",
        AnalysisChange.Attribution => "Attribution movement",
        _ => change.ToString(),
    };
    /// <summary>
    /// Gives known and identity-unverified counts only for a compatible basis, then lists missing
    /// counts sorted by key. For example, the output could read "5 known; 2 identity-unverified;
    /// missing A: 1, B: 3".
    /// </summary>
    private static string Totals(AnalysisTotals value) => (value.CompatibleBasis
        ? value.Known.ToString(CultureInfo.InvariantCulture) + " known; " +
            value.IdentityUnverified.ToString(CultureInfo.InvariantCulture) + " identity-unverified"
        : "Incomparable bases") + "; missing " +
        string.Join(", ", value.Missing.OrderBy(pair => pair.Key)
            .Select(pair => pair.Key + ": " + pair.Value.ToString(CultureInfo.InvariantCulture)));
    /// <summary>
    /// Writes at most 32 escaped aliases. With 40 aliases, 32 are joined and a note reports "first
    /// 32 of 40"; redaction or an absent side gives an empty cell.
    /// </summary>
    private static string Paths(AnalysisComparisonEntity? entity, bool redact) => redact || entity is null
        ? "" : string.Join("; ", entity.Paths.Take(32).Select(AnalysisHumanReport.Safe)) +
            (entity.Paths.Length > 32 ? " [first 32 of " + entity.Paths.Length.ToString(CultureInfo.InvariantCulture) + " displayed aliases; use the machine inventory for all raw names]" : "");

    /// <summary>
    /// Each dispose is attempted even if an earlier one throws, and the failures are collected. The
    /// fields are then cleared and the reservation is swapped to zero, so a second call disposes
    /// nothing and passes zero to Release. Any failure is rethrown as one close-unconfirmed
    /// exception.
    /// </summary>
    protected override ValueTask ReleaseAsync()
    {
        var failures = new List<Exception>(); try { _owner?.Dispose(); } catch (Exception exception) { failures.Add(exception); }
        try { _previous?.Dispose(); } catch (Exception exception) { failures.Add(exception); }
        try { _current?.Dispose(); } catch (Exception exception) { failures.Add(exception); }
        _rows = []; _previous = _current = null; _owner = null;
        AnalysisInventoryFormat.Release(Interlocked.Exchange(ref _reservation, 0));
        if (failures.Count != 0) throw AnalysisCloseUnconfirmedException.From(new AggregateException(failures));
        return ValueTask.CompletedTask;
    }
}
