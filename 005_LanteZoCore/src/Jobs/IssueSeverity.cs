namespace LanteZo.Core.Jobs;

/// <summary>How much a job issue matters; ordered so a higher value is worse.</summary>
public enum IssueSeverity
{
    Info,
    Warning,
    Error,
}
