/*
 * Captures one indexed comparison, together with a memory reservation, as a report that can be
 * exported later as CSV, Markdown or HTML. CreateAsync checks the requested view and reserves
 * memory. It then acquires either a retained filtered query or a read lease on the whole
 * comparison, and passes ownership of both to the constructor. On export, ExportCoreAsync checks
 * the filename and pipes WriteAsync into the destination. WriteAsync pages through the captured
 * rows and resolves the alias paths for each row. ReleaseAsync closes the query or lease and
 * returns the reservation.
 */
using System.Globalization;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>
/// While the report is live, one of _query or _reader holds the captured data, and every read
/// helper below goes through whichever one is set.
/// </summary>
internal sealed class AnalysisCapturedIndexedComparisonReport : AnalysisCapturedOutput
{
    private readonly AnalysisIndexedComparison _summary;
    /// <summary>
    /// Not readonly because ReleaseAsync clears these fields so that a second release has nothing
    /// to close.
    /// </summary>
    private AnalysisIndexedComparison.ReadLease? _reader;
    private AnalysisIndexedComparison.Query? _query;
    private readonly AnalysisDatasetDescriptor _previous;
    private readonly AnalysisDatasetDescriptor _current;
    /// <summary>
    /// Exchanged to zero on release, so the reserved amount is returned only once.
    /// </summary>
    private long _reservation;
    internal AnalysisComparisonView View { get; }
    internal AnalysisReportFormat Format { get; }
    internal AnalysisReportScope Scope { get; }
    internal ulong MatchingRows { get; }
    internal ulong Rows { get; }
    /// <summary>
    /// Only Markdown and HTML can be limited. With 12,000 matching rows, Rows is 5,000 and this is
    /// true; with CSV, Rows equals MatchingRows.
    /// </summary>
    internal bool DetailLimited => Rows != MatchingRows;
    internal AnalysisTaint Taint { get; }
    private AnalysisCapturedIndexedComparisonReport(AnalysisIndexedComparison summary, LanteZo.Core.Threading.DeviceIoScheduler io, AnalysisIoDevices devices,
        AnalysisIndexedComparison.ReadLease? reader, AnalysisIndexedComparison.Query? query,
        AnalysisComparisonView view, AnalysisReportFormat format, bool entire, long reservation) : base(io, devices)
    {
        _summary = summary;
        _reader = reader;
        _query = query;
        View = view;
        Format = format;
        Taint = summary.Taint;
        Scope = entire ? AnalysisReportScope.EntireResult : AnalysisReportScope.FilteredResult;
        // When no query was acquired, CreateAsync took a reader instead, so the null-forgiving
        // access relies on that pairing.
        _previous = query?.Descriptor(true) ?? reader!.Descriptor(true);
        _current = query?.Descriptor(false) ?? reader!.Descriptor(false);
        MatchingRows = query?.Count ?? summary.Count;
        // The 5,000 cap keeps human-readable reports bounded, while CSV declares every matching
        // accounting row.
        Rows = format == AnalysisReportFormat.Csv ? MatchingRows : Math.Min(MatchingRows, 5_000UL);
        _reservation = reservation;
    }
    internal static async Task<AnalysisCapturedIndexedComparisonReport> CreateAsync(AnalysisIndexedComparison comparison,
        LanteZo.Core.Threading.DeviceIoScheduler io, AnalysisIoDevices devices,
        AnalysisComparisonView view, AnalysisReportFormat format, AnalysisIndexedComparison.Query? applied, bool entire, CancellationToken cancellation)
    {
        AnalysisComparisonView.Validate(view);
        if (!Enum.IsDefined(format) || comparison.Metric != view.Metric)
            throw new ArgumentException("Choose the applied comparison metric and a supported report format.");
        // The applied query is checked against the caller's view before any entire-scope reset, so
        // a mismatched capture is rejected even when the whole result is requested.
        if (applied is not null && (!applied.BelongsTo(comparison) || !SameSelection(applied.View, view))) throw new InvalidOperationException("The report must retain the exact applied comparison view.");
        // Entire scope clears the cohort, query text, side and unknown filter. Order and case
        // sensitivity are kept, so a non-default order still needs a query below.
        if (entire) view = view with { Cohort = AnalysisComparisonCohort.All, Query = "", ShowUnknown = false, QuerySide = AnalysisComparisonSide.CurrentOrPrevious };
        AnalysisIndexedComparison.ReadLease? reader = null;
        AnalysisIndexedComparison.Query? query = null; long reservation = 0;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // The reservation is taken before any data source is acquired. If acquiring one fails,
            // the finally block gives the reservation back.
            AnalysisInventoryFormat.Reserve(8_388_608L, ref reservation);
            // An applied query is reused only for the filtered scope. Otherwise a fresh query is
            // built when any view setting differs from the defaults, and a plain lease is retained
            // when none does.
            if (!entire && applied is not null) query = await applied.RetainAsync(cancellation).ConfigureAwait(false);
            else if (!string.IsNullOrWhiteSpace(view.Query) || view.Cohort != AnalysisComparisonCohort.All || view.Order != AnalysisComparisonOrder.Attribution ||
                     view.QuerySide != AnalysisComparisonSide.CurrentOrPrevious || view.ShowUnknown)
                query = await comparison.QueryAsync(view, null, null, cancellation).ConfigureAwait(false);
            else reader = comparison.Retain();
            // A second check after the awaits stops the report from being built and owned when
            // cancellation arrived during acquisition.
            cancellation.ThrowIfCancellationRequested();
            var value = new AnalysisCapturedIndexedComparisonReport(comparison, io, devices, reader, query, view, format, entire, reservation);
            // Clearing the locals moves ownership to the report, so the finally block then closes
            // nothing and releases zero.
            reader = null; query = null; reservation = 0; return value;
        }
        finally
        {
            // On a failure path this closes whichever source was acquired. The inner finally
            // releases the reservation even if closing throws.
            try { await AnalysisIndexedComparison.CloseAsync(query, reader).ConfigureAwait(false); }
            finally { AnalysisInventoryFormat.Release(reservation); }
        }
    }
    /// <summary>
    /// Compares every field that shapes which rows are selected and how they are ordered, so a
    /// query built under different settings is not reused.
    /// </summary>
    private static bool SameSelection(AnalysisComparisonView a, AnalysisComparisonView b) => a.Metric == b.Metric && a.Cohort == b.Cohort && a.Order == b.Order &&
        a.Query == b.Query && a.QuerySide == b.QuerySide && a.CaseSensitive == b.CaseSensitive && a.ShowUnknown == b.ShowUnknown;
    protected override Task<AnalysisExportReceipt> ExportCoreAsync(string name, AnalysisIoDevices devices, Func<AnalysisExportDestination> createDestination, bool redactPaths, CancellationToken cancellation)
    {
        // Format was already checked with Enum.IsDefined, so the default arm only ever serves Csv.
        string extension = Format switch { AnalysisReportFormat.Markdown => ".md", AnalysisReportFormat.Html => ".html", _ => ".csv", };
        // The ordinal comparison means a name ending in ".MD" does not match the Markdown
        // extension.
        AnalysisExportDestination.ValidateName(name); if (!name.EndsWith(extension, StringComparison.Ordinal)) throw new ArgumentException("The comparison report format and filename extension differ.");
        return AnalysisInventoryFormat.ExportNewAsync(Io, devices, name, createDestination, (sink, token) => AnalysisInventoryFormat.WritePreparedPipeAsync(sink, Io, devices, (stream, stop) => WriteAsync(stream, redactPaths, stop), token), cancellation);
    }
    /// <summary>
    /// Rows are fetched 256 at a time. The offset is the number of rows already written.
    /// </summary>
    private Task<AnalysisDatasetPage<AnalysisIndexedComparisonRow>> PageAsync(ulong offset, CancellationToken cancellation)
        => _query is { } query ? query.ReadAsync(offset, 256, cancellation)
            : _reader!.ReadAsync(offset, 256, cancellation);
    /// <summary>
    /// Fetches a single alias of an accounting entity. The offset is the alias index, which lets
    /// PathsAsync stop at any point.
    /// </summary>
    private Task<AnalysisDatasetPage<AnalysisPathMetadata>> MembersAsync(bool previous, ulong entity, ulong offset, CancellationToken cancellation)
        => _query is { } query ? query.ReadMembersAsync(previous, entity, offset, 1, cancellation)
            : _reader!.ReadMembersAsync(previous, entity, offset, 1, cancellation);
    private Task<AnalysisPathMetadata> PathAsync(bool previous, ulong path, CancellationToken cancellation) => _query is { } query ? query.ReadPathAsync(previous, path, cancellation) : _reader!.ReadPathAsync(previous, path, cancellation);
    private async Task WriteAsync(Stream output, bool redact, CancellationToken cancellation)
    {
        // The encoder writes no byte order mark and throws on invalid text. leaveOpen is true, so
        // disposing the writer leaves the pipe stream for the caller.
        using var writer = new StreamWriter(output, new UTF8Encoding(false, true), 65_536, true);
        // Under redaction no lineage is built, so PathsAsync returns an empty string for every
        // path cell.
        AnalysisReportLineage? before = redact ? null : new AnalysisReportLineage(_previous, (path, token) => PathAsync(true, path, token));
        AnalysisReportLineage? now = redact ? null : new AnalysisReportLineage(_current, (path, token) => PathAsync(false, path, token));
        string scope = Scope == AnalysisReportScope.EntireResult ? "Entire unfiltered comparison" : "Captured filtered comparison";
        var compatibility = _summary.Compatibility;
        // The context text is built once and reused: as the notes of the CSV metadata row, as the
        // HTML paragraph, and as the Markdown preamble.
        string context = $"{scope}; {AnalysisHumanReport.MetricName(View.Metric)}. {AnalysisHumanReport.MetricDefinition(View.Metric)} " +
            $"Previous observations UTC: {Interval(_previous.Identity)}; current observations UTC: {Interval(_current.Identity)}. " +
            $"Same policy: {compatibility.SamePolicy}; same basis: {compatibility.SameBasis}; same scope: {compatibility.SameScope}; verified identity context: {compatibility.VerifiedIdentityContext}. " +
            $"Previous coverage: {_previous.Coverage}; freshness: {_previous.Freshness}. Current coverage: {_current.Coverage}; freshness: {_current.Freshness}. " +
            $"Full input totals (not sums of displayed rows): previous {Totals(_summary.PreviousTotals)}; current {Totals(_summary.CurrentTotals)}; net observed change {Delta(_summary.NetChange)}. " +
            $"Cohort: {View.Cohort}; order: {View.Order}; query side: {View.QuerySide}; case sensitive: {View.CaseSensitive}; uncertain query cohort: {View.ShowUnknown}. " +
            $"Query: {(redact ? "omitted" : AnalysisHumanReport.Safe(View.Query.Length == 0 ? "none" : View.Query))}. Declared item rows: {Rows}; matching accounting rows: {MatchingRows}. " +
            (DetailLimited ? "Detail is limited to the first 5,000 ranked rows; choose CSV for all accounting rows. " : "") +
            (redact ? "Names, paths, source identifiers and query text are omitted throughout. " : "Sensitive displayed paths are included; exact raw values remain in machine inventories. ") +
            (Taint.HasFlag(AnalysisTaint.PrivilegedDerived) ? "Contains privileged-derived observations. " : "") +
            (Taint.HasFlag(AnalysisTaint.ImportedUnverified) ? "Contains imported, unverified observations. " : "") +
            "Shared aliases stay in one accounting row. Attribution movement is not new consumption or freed storage. Unknown values are not zero; unchanged metadata does not prove unchanged contents. " +
            "Paths are escaped display text and may be abbreviated. Each path cell has a bounded display size; use machine inventories for complete raw names and aliases. " +
            "No separate insight results or file contents are included. Reports do not authenticate sources or grant file actions.";
        // Display headers for HTML and Markdown. The values built for each row follow this same
        // order.
        string[] columns = ["Change", "Previous paths", "Current paths", "Previous value / state", "Current value / state", "Signed difference", "Relative change", "Evidence", "Notes"];
        if (Format == AnalysisReportFormat.Csv)
        {
            // The CSV header has 20 columns, and Row returns 20 values in the same order.
            await Line(Csv(["row_kind", "format_version", "export_scope", "metric", "change", "previous_paths", "current_paths", "previous_value", "previous_state",
                "current_value", "current_state", "signed_delta", "relative_percent", "comparison_evidence", "previous_observed_utc", "current_observed_utc", "paths_redacted", "spreadsheet_safe", "declared_item_rows", "notes"]));
            // The metadata row leaves change and paths empty, and its signed delta column carries
            // the net change of the whole comparison.
            await Line(Csv(Row(null, "", "", context)));
        }
        else if (Format == AnalysisReportFormat.Html)
            await Line($"<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>LanteZo comparison report</title><style>body{{font:1rem system-ui,sans-serif;margin:2rem;color:#171717;background:#fff}}table{{border-collapse:collapse}}td,th{{border:1px solid #777;padding:.5rem;overflow-wrap:anywhere}}</style></head><body><h1>LanteZo comparison report</h1><p>{AnalysisHumanReport.Html(context)}</p><table><thead><tr>{string.Concat(columns.Select(value => "<th>" + AnalysisHumanReport.Html(value) + "</th>"))}</tr></thead><tbody>");
        else await Line("# LanteZo comparison report\n\n" + AnalysisHumanReport.Markdown(context) + "\n\n| " + string.Join(" | ", columns) + " |\n| " + string.Join(" | ", columns.Select(_ => "---")) + " |");
        ulong written = 0;
        // written serves as both the row count and the next page offset.
        while (written < Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            var page = await PageAsync(written, cancellation).ConfigureAwait(false);
            // An empty page, or a total that differs from the captured count, means the source
            // changed or stopped advancing. Throwing here prevents an endless loop or a mismatched
            // report.
            if (page.Rows.Length == 0 || page.Total != MatchingRows) throw new InvalidDataException("The captured comparison report page did not advance.");
            foreach (var row in page.Rows)
            {
                // A page can go past the cap. At 5,000 rows, nineteen full pages give 4,864 rows,
                // and only 136 rows of the twentieth page are written.
                if (written == Rows) break;
                cancellation.ThrowIfCancellationRequested();
                string oldPaths = await PathsAsync(row.Previous, true, before, cancellation).ConfigureAwait(false);
                string newPaths = await PathsAsync(row.Current, false, now, cancellation).ConfigureAwait(false);
                // Redaction replaces the per-row explanation entirely instead of filtering it.
                string notes = redact ? "Recorded identities and detailed source explanations omitted." : AnalysisHumanReport.Safe(row.Explanation);
                if (Format == AnalysisReportFormat.Csv) await Line(Csv(Row(row, oldPaths, newPaths, notes)));
                else
                {
                    // Unlike CSV, value and state share one cell here: a known number, or else the
                    // state name.
                    string[] values = [Change(row.Change), oldPaths, newPaths, Value(row.Previous), Value(row.Current), Delta(row.Delta), Relative(row), row.Evidence.ToString(), notes];
                    await Line(Format == AnalysisReportFormat.Html
                        ? "<tr>" + string.Concat(values.Select(value => "<td>" + AnalysisHumanReport.Html(value) + "</td>")) + "</tr>"
                        : "| " + string.Join(" | ", values.Select(AnalysisHumanReport.Markdown)) + " |");
                }
                written++;
            }
        }
        // Only HTML needs a closing tail. CSV and Markdown end after the last row.
        if (Format == AnalysisReportFormat.Html) await Line("</tbody></table></body></html>");
        // The writer leaves the stream open, so this flush pushes buffered text before the pipe is
        // completed.
        await writer.FlushAsync(cancellation).ConfigureAwait(false);

        // Every line is written through the same writer and cancellation token.
        Task Line(string text) => writer.WriteLineAsync(text.AsMemory(), cancellation);

        // With a null row this builds the metadata row, which uses the comparison-wide net change
        // and "Not observed" states.
        string[] Row(AnalysisIndexedComparisonRow? row, string oldPaths, string newPaths, string notes) =>
        [
            row is null ? "metadata" : "item", "1", scope, AnalysisHumanReport.MetricName(View.Metric),
            row is null ? "" : Change(row.Change), oldPaths, newPaths,
            Number(row?.Previous), row?.Previous?.Value.State.ToString() ?? "Not observed",
            Number(row?.Current), row?.Current?.Value.State.ToString() ?? "Not observed",
            row is null ? Delta(_summary.NetChange) : Delta(row.Delta), row is null ? "" : Relative(row),
            row?.Evidence.ToString() ?? "",
            Interval(_previous.Identity), Interval(_current.Identity), redact ? "true" : "false", "true",
            Rows.ToString(CultureInfo.InvariantCulture), notes
        ];
    }
    /// <summary>
    /// Joins up to 32 aliases, separated by "; ", within a budget of about 16,384 characters. It
    /// appends a note when fewer than all aliases are shown.
    /// </summary>
    private async Task<string> PathsAsync(AnalysisComparisonAccountingEntity? entity, bool previous, AnalysisReportLineage? lineage, CancellationToken cancellation)
    {
        if (entity is null || lineage is null) return "";
        var text = new StringBuilder(); ulong shown = 0;
        while (shown < entity.ObservedPaths && shown < 32)
        {
            var page = await MembersAsync(previous, entity.Id, shown, cancellation).ConfigureAwait(false);
            // Each call must return exactly one alias, and the entity's alias total must still
            // match. Otherwise the captured data changed during export.
            if (page.Total != entity.ObservedPaths || page.Rows.Length != 1) throw new InvalidDataException("The captured comparison aliases changed.");
            string value = AnalysisHumanReport.Safe(await lineage.ResolveAsync(page.Rows[0], cancellation).ConfigureAwait(false));
            // The 2 covers the separator. With 16,000 characters written, a 400-character value
            // needs 402, which exceeds the remaining 384, so the loop stops.
            if (value.Length + 2 > 16_384 - text.Length) break;
            if (shown != 0) text.Append("; ");
            text.Append(value);
            shown++;
        }
        // For an entity with 40 aliases that hits the 32 limit, this adds "[first 32 of 40 ...]".
        // The note itself may push the text a little past the budget.
        if (shown != entity.ObservedPaths) text.Append(" [first ").Append(shown.ToString(CultureInfo.InvariantCulture)).Append(" of ")
            .Append(entity.ObservedPaths.ToString(CultureInfo.InvariantCulture)).Append(" displayed aliases; use machine inventories for complete raw names]");
        return text.ToString();
    }
    private static string Csv(IEnumerable<string> values) => string.Join(',', values.Select(AnalysisHumanReport.CsvCell));
    /// <summary>
    /// Both ends are written in round-trip ISO 8601 form in UTC.
    /// </summary>
    private static string Interval(SessionIdentity value) => value.StartedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) + " – " + value.ObservedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Empty for a missing entity or an unknown value, so CSV keeps numbers and states in separate
    /// columns.
    /// </summary>
    private static string Number(AnalysisComparisonAccountingEntity? value) => value is null || !value.Value.IsKnown ? "" : value.Value.Value!.Value.ToString(CultureInfo.InvariantCulture);
    private static string Value(AnalysisComparisonAccountingEntity? value) => value is null ? "Not observed" : value.Value.IsKnown ? Number(value) : value.Value.State.ToString();
    /// <summary>
    /// A zero magnitude gets no sign. A negative delta of 42 gives "-42", and a missing delta gives
    /// "Unknown".
    /// </summary>
    private static string Delta(AnalysisDelta? delta) => delta is not { } value ? "Unknown" : (value.Magnitude == 0 ? "" : value.Negative ? "-" : "+") + value.Magnitude.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// G17 keeps the full double precision. A known delta without a percentage means there was no
    /// non-zero previous value.
    /// </summary>
    private static string Relative(AnalysisIndexedComparisonRow row) => row.Delta is not null && row.RelativePercent is { } percent ? percent.ToString("G17", CultureInfo.InvariantCulture) + "%" : (row.Delta is null ? "Unknown" : "New / zero baseline");
    private static string Change(AnalysisChange change) => change switch
    {
        AnalysisChange.NoObservedMetadataChange => "No observed metadata change",
        AnalysisChange.PreviouslyUnknown => "Previously unknown",
        AnalysisChange.Attribution => "Attribution movement",
        _ => change.ToString()
    };
    /// <summary>
    /// Missing counts are sorted by key so the same totals always produce the same text.
    /// </summary>
    private static string Totals(AnalysisTotals value) => (value.CompatibleBasis ? value.Known.ToString(CultureInfo.InvariantCulture) + " known; " + value.IdentityUnverified.ToString(CultureInfo.InvariantCulture) + " identity-unverified" : "Incomparable bases") +
        "; missing " + string.Join(", ", value.Missing.OrderBy(pair => pair.Key).Select(pair => pair.Key + ": " + pair.Value.ToString(CultureInfo.InvariantCulture)));
    protected override async ValueTask ReleaseAsync()
    {
        // The fields are cleared before closing, so a repeated release finds nothing to close.
        var query = _query; var reader = _reader; _query = null; _reader = null;
        // The reservation is returned even if closing the query or reader throws.
        try { await AnalysisIndexedComparison.CloseAsync(query, reader).ConfigureAwait(false); } finally { AnalysisInventoryFormat.Release(Interlocked.Exchange(ref _reservation, 0)); }
    }
}
