namespace LanteZo.Core.Analysis;

/// <summary>Rules the names of a root follow.</summary>
public enum AnalysisNameRules
{
    Unix,
    Windows,
    Posix = Unix,
    Ordinal = Unix,
    WindowsFileSystem = Windows,
    WindowsCaseInsensitive = Windows,
    Ntfs = Windows,
    Opaque,
    Unknown = Opaque
}
