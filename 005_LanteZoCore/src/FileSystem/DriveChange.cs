namespace LanteZo.Core.FileSystem;

/// Which drives appeared and which left.
public sealed record DriveChange(
    IReadOnlyList<string> Added, IReadOnlyList<string> Removed, bool MediaChanged = false);
