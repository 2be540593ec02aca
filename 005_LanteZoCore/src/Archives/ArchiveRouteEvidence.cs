namespace LanteZo.Core.Archives;

/// <summary>
/// The frozen native-route <c>verification_run_key</c> identifiers; these byte
/// strings are the resulting matrix dimension, so they are retained verbatim and
/// are never derived from a mutable physical directory name.
/// </summary>
internal static class ArchiveRouteEvidence
{
    internal const string Windows = "AWQ-win-x64-NTFS";
    internal const string Linux = "AWQ-linux-x64-ext4";
    internal const string MacOS = "AWQ-osx-arm64-apfs";
    /// <summary>
    /// Suffixes extend a route key. For example, Requalification(Windows) yields
    /// "AWQ-win-x64-NTFS/r2".
    /// </summary>
    internal static string Requalification(string route) => route + "/r2";
    internal static string Cab(string route) => route + "/cab";
    internal static string Edit(string route) => route + "/edit";
}
