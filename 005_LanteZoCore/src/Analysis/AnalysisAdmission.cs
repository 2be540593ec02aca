namespace LanteZo.Core.Analysis;

/// <summary>
/// The process gate every analysis start, scratch and storage path passes. Once an analysis
/// resource could not be released (it is held in the shared quarantine), no new analysis work is
/// admitted in this process.
/// </summary>
public static class AnalysisAdmission
{
    /// <summary>The rule shown beside admission-dependent results.</summary>
    public const string Policy = "New analysis work stops once an analysis resource could not be released";

    /// <summary>Null while new analysis work may start; otherwise the reason it is refused.</summary>
    public static string? Refusal()
    {
        int held = AnalysisResourceQuarantine.Shared.Count;
        return held == 0 ? null
            : $"Analysis is unavailable in this session: {held} analysis resource(s) could not be released. Restart LanteZo to analyse again.";
    }

    /// <summary>Throws InvalidOperationException when new analysis work is refused.</summary>
    public static void AssertCurrent()
    {
        if (Refusal() is { } refusal) throw new InvalidOperationException(refusal);
    }
}
