/*
 * Holds the query text and flags that filter an analysis report, with a constructor and
 * Deconstruct shaped like those of a positional record.
 */
namespace LanteZo.Core.Analysis;

public sealed record AnalysisReportFilterContext
{
    public AnalysisReportFilterContext(string Query, bool? CaseSensitive, bool UnknownOnly, bool? RootScoped)
    {
        this.Query = Query;
        this.CaseSensitive = CaseSensitive;
        this.UnknownOnly = UnknownOnly;
        this.RootScoped = RootScoped;
    }

    public string Query { get; init; }

    public bool? CaseSensitive { get; init; }

    public bool UnknownOnly { get; init; }

    public bool? RootScoped { get; init; }

    /// <summary>
    /// Can be set only through init. The constructor leaves it false and Deconstruct omits it, but
    /// record equality still compares it.
    /// </summary>
    internal bool UsesPanelFilter { get; init; }

    public void Deconstruct(out string Query, out bool? CaseSensitive, out bool UnknownOnly, out bool? RootScoped)
    {
        Query = this.Query;
        CaseSensitive = this.CaseSensitive;
        UnknownOnly = this.UnknownOnly;
        RootScoped = this.RootScoped;
    }
}
