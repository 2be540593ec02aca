/*
 * Renders a captured disk-analysis result as CSV, HTML or Markdown text into a stream the caller
 * owns. WriteAsync first checks the header against format-specific bounds. It then builds shared
 * prose (scope, observed window, metric, coverage, identity, caveats and filter context) once and
 * reuses it in the chosen format's preamble. After that it streams the rows from the async
 * sequence, counting them against the declared header.Rows so the output has exactly the declared
 * number of items. Values that are unknown, unmeasured or on incompatible bases are written as
 * labels such as "Not measured" or "Incomparable bases", never as zero.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.Core.Analysis;

/// <summary>Writes partial-result reports whose labels preserve incomplete scans differently from unmeasured values.</summary>
public static class AnalysisHumanReport
{
    /// <summary>Writes a UTF-8 report from rows supplied by one bounded producer.</summary>
    public static async Task WriteAsync(Stream output, AnalysisReportHeader header, IAsyncEnumerable<AnalysisReportRow> rows, AnalysisReportFormat format,
        bool redactPaths, CancellationToken cancellation = default)
    {
        // The stream, header and row source are required; format and redaction choices are taken
        // as given.
        ArgumentNullException.ThrowIfNull(output); ArgumentNullException.ThrowIfNull(header); ArgumentNullException.ThrowIfNull(rows);
        // Rejects undefined enum values, an observation window that ends before it starts, and a
        // taint that is empty or holds flags outside the three known ones. Also rejects a
        // detail-limited CSV and any HTML or Markdown report declaring more than 5000 rows. For
        // example, a Markdown report declaring 6000 rows throws here before anything is written,
        // while the same header as CSV passes if it is not detail-limited.
        if (!Enum.IsDefined(format) || !Enum.IsDefined(header.Metric) || !Enum.IsDefined(header.Scope) || !Enum.IsDefined(header.ViewKind) ||
            !Enum.IsDefined(header.Coverage) || !Enum.IsDefined(header.Freshness) || header.ObservedUtc < header.StartedUtc || header.Rows > 10_000_000 ||
            header.Taint == AnalysisTaint.None || (header.Taint & ~(AnalysisTaint.OrdinarySensitive | AnalysisTaint.ImportedUnverified |
                                                                     AnalysisTaint.PrivilegedDerived)) != 0 ||
            format == AnalysisReportFormat.Csv && header.DetailLimited || format != AnalysisReportFormat.Csv && header.Rows > 5000 || header.ScopeLabel.Length > 262144)
            throw new InvalidDataException("The captured report exceeds its format or detail limits. Choose fewer human-report rows or a full CSV export.");
        // These three captured pieces are optional; each is bounds-checked below only when
        // present.
        var context = header.FilterContext;
        var order = header.TableOrder;
        var bases = header.MeasurementBases;
        // Because && binds tighter than ||, each clause guards only its own optional piece. A
        // present filter context needs a non-null query of at most 8192 characters. A present
        // basis set needs an initialized label array of at most 256 labels, each non-null and at
        // most 256 characters, totalling at most 65536.
        if (context != null && (context.Query == null || context.Query.Length > 8192) || order != null && !Enum.IsDefined(order.Sort) ||
            header.FilterTimeZone?.Length > 256 || bases != null && (bases.Labels.IsDefault || bases.Labels.Length > 256 || bases.Labels.Any(label => label == null || label.Length > 256) ||
                bases.Labels.Sum(label => label.Length) > 65536))
            throw new InvalidDataException("The captured report context exceeds its bounds.");
        // UTF-8 without a byte-order mark, throwing instead of substituting on invalid text, with
        // a 64 KiB buffer. leaveOpen keeps the caller's stream usable after the writer is disposed
        // at the end of the method.
        using var writer = new StreamWriter(output, new UTF8Encoding(false, throwOnInvalidBytes: true), 65536, leaveOpen: true);
        var metric = MetricName(header.Metric);
        var scope = ScopeName(header.Scope);
        // With redaction the real scope label never reaches the output; otherwise it is escaped
        // and bounded through Safe.
        var rootOrGroup = redactPaths ? "Captured scope" : Safe(header.ScopeLabel);
        // Both ends use the universal sortable "u" pattern after conversion to UTC; this string is
        // repeated in every CSV row.
        var observed = $"{header.StartedUtc.ToUniversalTime():u} – {header.ObservedUtc.ToUniversalTime():u}";
        // Only the two complete coverage states count as complete; every other state produces the
        // partial-observations warning and sets namespace_incomplete on the CSV metadata row.
        var complete = header.Coverage is NamespaceCoverage.Complete or NamespaceCoverage.CompleteUnderPolicy;
        var coverage = complete ? "Traversal complete under captured policy" : "PARTIAL OBSERVATIONS — not a complete inventory";
        // The privileged-derived note is appended whenever that taint flag is set, whether or not
        // paths are redacted.
        var identity = (redactPaths ? "Names, locators and source identifiers omitted." :
            "Sensitive displayed locations included; raw identities and names are available only in a full .fcdsa inventory.") +
            (header.Taint.HasFlag(AnalysisTaint.PrivilegedDerived) ? " Includes privileged-derived observations." : "");
        // The extra sentences depend on header flags, so the caveat text differs between reports
        // of the same format.
        var caveats = "Folder rollups overlap: do not sum parent and child rows. Shared allocations and charges elsewhere are not exclusive reclaimable space. Unknown measurements are not zero." +
            (header.SummaryDescribesSourceScope ? " The summary describes the captured source scope; selected rows are not added together." : "") +
            (header.NamespaceRowsOnly ? " The table contains real namespace rows. Synthetic accounting buckets are omitted; their charges remain in the source summary." : "");
        if (header.IncludesAccountingReferences)
            caveats += " Accounting groups and reference paths have different roles. Reference file-size/count statistics describe the captured paths and are not additional allocation or an additive partition of the summary.";
        // The filter description is computed once and shared by the CSV metadata notes and the
        // HTML and Markdown preambles.
        var filter = Context(header, redactPaths);

        if (format == AnalysisReportFormat.Csv)
        {
            // Twenty-three column names; Row below must emit the same count in the same order, or
            // every CSV line will be misaligned.
            await WriteLine(Csv([
                "row_kind", "format_version", "export_scope", "metric", "item", "display_location", "entry_kind", "active_known", "identity_unverified", "active_missing",
                "basis_comparable", "file_size_known_bytes", "file_size_missing", "file_paths", "namespace_incomplete", "charges_elsewhere", "filter_context", "coverage",
                "observed_utc", "paths_redacted", "spreadsheet_safe", "declared_item_rows", "notes"]));
            // The metadata row carries the whole-scope totals and all explanatory prose in its
            // notes cell. It passes false for the unknown flags, so Row falls back to the header's
            // unmeasured-evidence flags because its kind is "metadata".
            await WriteLine(Row("metadata", rootOrGroup, "", "", header.Totals, header.Logical, !complete, false, false,
                $"{MetricDefinition(header.Metric)} {filter} {identity} {caveats} Display text is escaped and may be abbreviated. Reports contain observations, not authenticated provenance or permission to access recorded sources. Formula-leading display text is prefixed with an apostrophe."));
        }
        else if (format == AnalysisReportFormat.Html)
        {
            // The head and styling are fixed literals; every variable paragraph that follows goes
            // through Html encoding.
            await writer.WriteLineAsync("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>LanteZo disk space report</title><style>body{font:1rem system-ui,sans-serif;max-width:80rem;margin:2rem auto;padding:0 1rem;color:#171717;background:#fff}table{border-collapse:collapse;width:100%}td,th{border:1px solid #777;padding:.5rem;vertical-align:top;overflow-wrap:anywhere;text-align:left}td{font-variant-numeric:tabular-nums}.notice{font-weight:bold}</style></head><body><h1>LanteZo disk space report</h1>".AsMemory(), cancellation);
            // This is the same paragraph list as the Markdown branch; the only difference is the
            // per-format escaping applied to each entry.
            foreach (var text in new[]
            {
                $"{scope}: {rootOrGroup}", $"Observed UTC: {observed}", $"Metric: {metric}. {MetricDefinition(header.Metric)}", coverage,
                $"Freshness: {header.Freshness}", identity, filter, Summary(header),
                caveats, "Display text is escaped and may be abbreviated. Reports contain observations, not authenticated provenance or permission to access recorded sources.",
                header.DetailLimited ? "Bounded captured detail in the declared order. Use a separately labelled full-result CSV or entire inventory for all observations." :
                    $"Captured report rows: {header.Rows.ToString(CultureInfo.InvariantCulture)}",
                "Insights: no separate insight results were captured for this report."
            })
            { await writer.WriteLineAsync($"<p>{Html(text)}</p>".AsMemory(), cancellation); }
            // There are eight header cells, matching the eight cells built per row in the loop.
            await writer.WriteLineAsync("<h2>Captured items</h2><table><thead><tr><th>Item</th><th>Displayed location</th><th>Known active value</th><th>Identity unverified</th><th>Missing states</th><th>Known file-size bytes</th><th>File paths</th><th>Caveats</th></tr></thead><tbody>".AsMemory(), cancellation);
        }
        else
        {
            await writer.WriteLineAsync("# LanteZo disk space report\n".AsMemory(), cancellation);
            foreach (var text in new[]
            {
                $"{scope}: {rootOrGroup}", $"Observed UTC: {observed}", $"Metric: {metric}. {MetricDefinition(header.Metric)}", coverage,
                $"Freshness: {header.Freshness}", identity, filter, Summary(header),
                caveats, "Display text is escaped and may be abbreviated. Reports contain observations, not authenticated provenance or permission to access recorded sources.",
                header.DetailLimited ? "Bounded captured detail in the declared order. Use a separately labelled full-result CSV or entire inventory for all observations." :
                    $"Captured report rows: {header.Rows.ToString(CultureInfo.InvariantCulture)}",
                "Insights: no separate insight results were captured for this report."
            })
            { await writer.WriteLineAsync($"{Markdown(text)}\n".AsMemory(), cancellation); }
            // The alignment row right-aligns the three numeric columns.
            await writer.WriteLineAsync("## Captured items\n\n| Item | Displayed location | Known active value | Identity unverified | Missing states | Known file-size bytes | File paths | Caveats |\n| --- | --- | ---: | ---: | --- | ---: | ---: | --- |".AsMemory(), cancellation);
        }

        // The count is one-based after the increment, so it doubles as the redacted item number.
        ulong count = 0;
        await foreach (var row in rows.WithCancellation(cancellation).ConfigureAwait(false))
        {
            // This explicit check stops a producer that keeps yielding rows without observing the
            // token itself.
            cancellation.ThrowIfCancellationRequested();
            // Incrementing before comparing means the first row beyond the declared count throws
            // before it is written. The row's kind must also be defined, and its name and location
            // must fit the display bounds.
            if (++count > header.Rows || !Enum.IsDefined(row.Path.Kind) || row.Path.Name.Length > 131072 || row.DisplayLocation?.Length > 262144)
                throw new InvalidDataException("The report rows differ from the declared captured scope or exceed display bounds.");
            // With redaction, the third row is shown as "Item 3". Otherwise accounting groups use
            // their escaped raw name, and other rows use a display name limited to 4096.
            var display = redactPaths ? $"Item {count.ToString(CultureInfo.InvariantCulture)}" :
                row.IsAccountingGroup ? Safe(row.Path.Name) : AnalysisNames.DisplayName(row.Path, 4096);
            var location = redactPaths ? "" : Safe(row.DisplayLocation ?? "");
            // Only non-group rows whose kind is neither File nor Directory lack a measurement;
            // groups, files and directories report their totals.
            var measurementUnavailable = !row.IsAccountingGroup && row.Path.Kind is not AnalysisKind.File and not AnalysisKind.Directory;
            // For an unmeasured row, the Files metric says "Not counted" and the others say "Not
            // measured". Measured rows on mixed bases show "Incomparable bases" instead of a
            // number.
            var active = measurementUnavailable ? header.Metric == AnalysisMetric.Files ? "Not counted" : "Not measured" : row.Totals.CompatibleBasis ? Number(row.Totals.Known) : "Incomparable bases";
            var unity = measurementUnavailable ? "Not measured" : row.Totals.CompatibleBasis ? Number(row.Totals.IdentityUnverified) : "Incomparable bases";
            var missing = Evidence(row.Totals.Missing, row.HasUnmeasuredEvidence);
            // Empty notes are dropped before joining; a row that is namespace-incomplete with
            // charges elsewhere gets "Namespace incomplete; Charges elsewhere". The last slot can
            // be empty when there are no logical missing states and no unmeasured logical
            // evidence.
            var label = string.Join("; ", new[] {
                row.NamespaceIncomplete ? "Namespace incomplete" : "", row.HasChargesElsewhere ? "Charges elsewhere" : "",
                row.IsFilterContext ? "Filter context" : "", row.IsAccountingReference ? "Reference path statistics; not additional allocation" : "",
                row.LogicalNotApplicable ? "Logical file statistics not applicable" : Evidence(row.Logical.Missing, row.HasUnmeasuredLogicalEvidence) }.Where(text => text.Length != 0));
            // measurementUnavailable is passed as Row's boundary flag, which blanks the known
            // active columns and marks missing as "Not measured".
            if (format == AnalysisReportFormat.Csv)
                await WriteLine(Row("item", display, location, row.IsAccountingGroup ? "Accounting group" : row.Path.Kind.ToString(), row.Totals, row.Logical, row.NamespaceIncomplete, row.HasChargesElsewhere, row.IsFilterContext, label, measurementUnavailable, row.HasUnmeasuredEvidence, row.HasUnmeasuredLogicalEvidence, row.LogicalNotApplicable));
            else if (format == AnalysisReportFormat.Html)
                await WriteLine("<tr>"+string.Concat(new[] {display,location,active,unity,missing,row.LogicalNotApplicable ? "Not applicable" : measurementUnavailable ? "Not measured" : Number(row.Logical.KnownBytes),
                    row.LogicalNotApplicable ? "Not applicable" : measurementUnavailable ? "Not counted" : row.Logical.Files.ToString(CultureInfo.InvariantCulture),label}.Select(cell=>"<td>"+Html(cell)+"</td>"))+"</tr>");
            else
                await WriteLine("| "+string.Join(" | ",new[] {display,location,active,unity,missing,row.LogicalNotApplicable ? "Not applicable" : measurementUnavailable ? "Not measured" : Number(row.Logical.KnownBytes),row.LogicalNotApplicable ? "Not applicable" : measurementUnavailable ? "Not counted" : row.Logical.Files.ToString(CultureInfo.InvariantCulture),label}.Select(Markdown))+" |");
        }
        // A producer that stops early is caught only here, after the preamble and earlier rows
        // have already been written to the writer.
        if (count != header.Rows) throw new InvalidDataException("The report ended before every declared captured row was written.");
        // The closing tags are written only after the row count has been confirmed.
        if (format == AnalysisReportFormat.Html) await writer.WriteLineAsync("</tbody></table></body></html>".AsMemory(), cancellation);
        await writer.FlushAsync(cancellation).ConfigureAwait(false);

        Task WriteLine(string value) => writer.WriteLineAsync(value.AsMemory(), cancellation);
        // boundary blanks the active and identity columns and the logical bytes and paths, and
        // labels both missing columns "Not measured". logicalNotApplicable blanks the logical
        // columns and says "Not applicable". Every row repeats scope, metric, coverage, observed
        // window, redaction flag and declared row count, so each CSV line can be read on its own.
        string Row(string kind, string item, string location, string entryKind, AnalysisTotals totals, AnalysisLogicalTotals logical, bool incomplete, bool elsewhere, bool context, string notes,
                   bool boundary = false, bool activeUnknown = false, bool logicalUnknown = false, bool logicalNotApplicable = false) => Csv([
            kind, "1", scope, metric, item, location, entryKind, boundary ? "" : totals.CompatibleBasis ? Number(totals.Known) : "Incomparable bases", boundary ? "" :
            totals.CompatibleBasis ? Number(totals.IdentityUnverified) : "Incomparable bases", boundary ? "Not measured" : Evidence(totals.Missing, activeUnknown || kind == "metadata" && header.HasUnmeasuredEvidence),
            totals.CompatibleBasis ? "true" : "false", logicalNotApplicable || boundary ? "" : Number(logical.KnownBytes), logicalNotApplicable ? "Not applicable" : boundary ? "Not measured" :
            Evidence(logical.Missing, logicalUnknown || kind == "metadata" && header.HasUnmeasuredLogicalEvidence), logicalNotApplicable || boundary ? "" : logical.Files.ToString(CultureInfo.InvariantCulture), incomplete ? "true" : "false",
            elsewhere ? "true" : "false", context ? "true" : "false", coverage, observed, redactPaths ? "true" : "false", "true", header.Rows.ToString(CultureInfo.InvariantCulture), notes]);
    }
    /// <summary>
    /// This is the common escape and bound (4096) for any captured text shown in a report.
    /// </summary>
    internal static string Safe(string value) => AnalysisNames.Display(value, 4096, true);

    /// <summary>
    /// Builds one paragraph in a fixed order: filter predicate, panel filter, timezone, view, row
    /// order, allocation policy and basis labels.
    /// </summary>
    private static string Context(AnalysisReportHeader header, bool redact)
    {
        // Maps a tri-state capture to text, so "not captured" stays distinct from "no".
        string Choice(bool? value) => value == null ? "not captured" : value.Value ? "yes" : "no";
        // An empty query reads as "no text predicate" when the location restriction was captured,
        // and as "query text not captured" when it was not.
        var text = header.FilterContext is { } context ? $"Captured filter query: {(redact ? "omitted" : context.Query.Length != 0 ? Safe(context.Query) : context.RootScoped == null ? "query text not captured" : "no text predicate")}; " +
            $"case sensitive: {Choice(context.CaseSensitive)}; captured-location restriction: {Choice(context.RootScoped)}; unknown-results cohort: {Choice(context.UnknownOnly)}. " :
            "No display predicate limits this captured report scope. ";
        if (header.FilterContext?.UsesPanelFilter == true) text += "A captured panel filter also limits this view. ";
        // The timezone sentence appears only when a filter context exists, and it is omitted under
        // redaction.
        if (header.FilterContext != null) text += $"Recorded filter timezone: {(redact ? "omitted" : header.FilterTimeZone == null ? "not captured" : Safe(header.FilterTimeZone))}. This describes the captured predicate; it is not rerun when the report is opened. ";
        // Basis labels matter only for the OnDisk metric. With redaction the labels are hidden,
        // but their detail-limited note is still emitted.
        var basis = header.Metric == AnalysisMetric.OnDisk && header.MeasurementBases is { } bases ?
            $"Allocation basis labels used in this captured source scope: {(redact ? "labels omitted" : bases.Labels.IsEmpty ? "none available in this metric projection; unqualified facts may remain in the inventory" : string.Join("; ", bases.Labels.Select(Safe)))}" +
            $"{(bases.DetailLimited ? ". Basis label detail is limited; use the full inventory for every fact." : ".")} This source context does not assign an exclusive or reclaimable basis to each table row." :
            header.Metric == AnalysisMetric.OnDisk ? "Provider allocation basis labels were not captured. Use the full inventory for recorded facts." :
            "The active metric uses captured namespace and logical records rather than allocation measurements.";
        // Any view kind not listed falls through to "Folder hierarchy".
        var view = header.ViewKind switch {
            AnalysisReportViewKind.GroupOverview => "Accounting groups", AnalysisReportViewKind.GroupMembers => "Group member paths", AnalysisReportViewKind.SmallItems => "Other small items",
            AnalysisReportViewKind.SmallGroups => "Other accounting groups", AnalysisReportViewKind.SmallGroupMembers => "Other group member paths", _ => "Folder hierarchy" };
        // A captured table order takes precedence; otherwise selected-row reports describe mark
        // order and all others describe source order.
        var order = header.TableOrder?.Describe() ?? (header.Scope == AnalysisReportScope.SelectedRows ? "captured mark order" : "captured source order");
        return text + $"Captured view: {view}. Row order: {order}. {(header.DetailedAllocation ? "Detailed allocation policy. " : "Standard allocation policy. ")}{basis}";
    }

    /// <summary>
    /// Encodes HTML markup characters so captured names cannot inject tags.
    /// </summary>
    internal static string Html(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// Prefixes a backslash to every Markdown-significant character, including the pipe that would
    /// otherwise split a table cell; for example "a.b|c" becomes "a\.b\|c".
    /// </summary>
    internal static string Markdown(string value)
    {
        var escaped = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if ("\\`*_{}[]()<>#+-.!|~".Contains(character, StringComparison.Ordinal)) escaped.Append('\\');
            escaped.Append(character);
        }
        return escaped.ToString();
    }

    internal static string CsvCell(string value)
    {
        // A formula after leading whitespace is still prefixed for the spreadsheet.
        if (value.TrimStart() is ['+' or '-' or '=' or '@', ..]) value = $"'{value}";
        // Every cell is quoted and inner quotes are doubled; for example =1"x becomes "'=1""x".
        return $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }

    /// <summary>
    /// The cells are joined with commas and no line ending; WriteLine supplies the newline.
    /// </summary>
    private static string Csv(IEnumerable<string> values) => string.Join(',', values.Select(value => CsvCell(value)));
    /// <summary>
    /// UInt128 totals are formatted with the invariant culture, so digits never carry locale
    /// separators.
    /// </summary>
    private static string Number(UInt128 value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Yields an empty string when there are no states and no unmeasured evidence, which lets the
    /// row label filter drop it.
    /// </summary>
    private static string Evidence(System.Collections.Immutable.ImmutableDictionary<MeasurementState, ulong> states, bool unknown) =>
        (unknown ? "Unmeasured evidence remains; known values are subtotals. " : "") + States(states);
    private static string States(System.Collections.Immutable.ImmutableDictionary<MeasurementState, ulong> states)
    {
        // An undefined measurement state aborts the report rather than printing a numeric key.
        if (states.Any(pair => !Enum.IsDefined(pair.Key))) throw new InvalidDataException("A report measurement state is unsupported.");
        // Sorting by enum key gives a stable "state: count" order regardless of dictionary
        // enumeration order.
        return string.Join("; ", states.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}: {pair.Value.ToString(CultureInfo.InvariantCulture)}"));
    }

    /// <summary>
    /// Whole-scope totals for the preamble. Active values respect basis compatibility, while
    /// logical bytes and paths are always printed as numbers.
    /// </summary>
    private static string Summary(AnalysisReportHeader header) =>
        $"Known active: {(header.Totals.CompatibleBasis ? Number(header.Totals.Known) : "Incomparable bases")}; identity unverified: {(header.Totals.CompatibleBasis ? Number(header.Totals.IdentityUnverified) : "Incomparable bases")}; " +
        $"missing active: {Evidence(header.Totals.Missing, header.HasUnmeasuredEvidence)}; known file-size bytes: {Number(header.Logical.KnownBytes)}; file paths: {header.Logical.Files.ToString(CultureInfo.InvariantCulture)}; missing logical: " +
        Evidence(header.Logical.Missing, header.HasUnmeasuredLogicalEvidence);
    /// <summary>
    /// Any scope value not listed is described as the entire unfiltered result.
    /// </summary>
    private static string ScopeName(AnalysisReportScope scope) => scope switch { AnalysisReportScope.FilteredView => "Captured filtered view", AnalysisReportScope.SelectedRows => "Captured selected rows", AnalysisReportScope.Scope => "Captured folder", _ => "Entire unfiltered result" };
    /// <summary>
    /// Any metric not listed is named "Files", and MetricDefinition below uses the same fallback.
    /// </summary>
    internal static string MetricName(AnalysisMetric metric) => metric switch { AnalysisMetric.OnDisk => "On disk — reported", AnalysisMetric.FileSize => "File size", AnalysisMetric.UniqueFileSize => "Unique file size", _ => "Files" };
    internal static string MetricDefinition(AnalysisMetric metric) => metric switch { AnalysisMetric.OnDisk => "Provider-reported allocation on compatible bases; this is not exclusive or guaranteed reclaimable space.", AnalysisMetric.FileSize => "Logical bytes per observed file path; aliases can count repeatedly.", AnalysisMetric.UniqueFileSize => "Verified file identity is counted once within scope; unverified identity is separate.", _ => "Observed file paths; unknown namespace coverage is separate." };

    /// <inheritdoc cref="AnalysisInventoryFormat.ExportReportNewAsync"/>
    public static Task<AnalysisExportReceipt> ExportNewAsync(DeviceIoScheduler io, AnalysisIoDevices devices, string name, Func<AnalysisExportDestination> createDestination,
        AnalysisReportHeader header, IAsyncEnumerable<AnalysisReportRow> rows, AnalysisReportFormat format, bool redactPaths, CancellationToken cancellation = default)
        => AnalysisInventoryFormat.ExportReportNewAsync(io, devices, name, createDestination, header, rows, format, redactPaths, cancellation);
}
