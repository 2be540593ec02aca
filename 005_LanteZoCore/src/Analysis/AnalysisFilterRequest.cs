/*
 * Carries a text filter with case-sensitive and unknown-only switches, an optional root id and an
 * internally captured panel filter, and derives from them an emptiness test, a display summary and
 * the report filter context.
 */
namespace LanteZo.Core.Analysis;

public sealed record AnalysisFilterRequest(string Text, bool CaseSensitive = false, bool UnknownOnly = false, string? RootId = null)
{
    public AnalysisRootDisplayIds? RootDisplayIds { get; init; }
    internal string? PanelFilter { get; init; }

    internal bool IsEmpty => string.IsNullOrWhiteSpace(Text) && RootId is null && PanelFilter is null;
    /// <summary>
    /// With an empty Text and a panel filter this gives "Captured panel filter". With Text "log" it
    /// gives "log · captured panel filter".
    /// </summary>
    internal string Summary => Text + (PanelFilter is not null ? (Text.Length == 0 ? "Captured panel filter" : " · captured panel filter") : "");
    internal AnalysisReportFilterContext ReportContext()
        => new(Text, CaseSensitive, UnknownOnly, RootId is not null) { UsesPanelFilter = PanelFilter is not null };
}
public sealed record AnalysisFilterSummary(AnalysisFilterRequest Request, ulong DefinitePaths, ulong UnknownPaths);
