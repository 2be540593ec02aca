namespace LanteZo.Core.Analysis;

/// <summary>Outcome of a fast NTFS read.</summary>
public enum AnalysisNtfsOutcome
{
    Partial,
    Cancelled,
    AuthorizationDeclined,
    /// <summary>Discovery read every record of the volume.</summary>
    Finished
}
