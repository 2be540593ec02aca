namespace LanteZo.Core.FileSystem;

/// <summary>
/// A lite, fast drive tag. All fields are facts; shown free space is derived from them.
/// </summary>
public sealed record DriveTag(
    string RootPath,
    string Label,
    string DriveType,
    string Format,
    long FreeBytes,
    long TotalBytes,
    bool Ready,
    string? RemoteName = null)
{
    /// <summary>Gets free space only when capacity is nonzero and readable; otherwise -1.</summary>
    public long ShownFreeBytes => Ready && TotalBytes > 0 ? FreeBytes : -1;
}
