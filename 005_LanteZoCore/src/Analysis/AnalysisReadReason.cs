namespace LanteZo.Core.Analysis;

/// <summary>Why an entry could not be read.</summary>
public enum AnalysisReadReason
{
    Unknown,
    AccessDenied,
    NotFound,
    NameTooLong,
    LinkLoop,
    InUse,
    IoError,
    DeviceUnavailable,
    None = Unknown
}
