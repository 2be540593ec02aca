namespace LanteZo.Core.Archives;

/// <summary>Why an origin mark could not be read.</summary>
public enum ArchiveOriginFailure
{
    None,
    Unsupported,
    Changed,
    TooLarge,
    AccessDenied,
    InUse,
    IoFailure,
}
