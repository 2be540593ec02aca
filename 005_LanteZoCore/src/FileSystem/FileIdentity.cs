namespace LanteZo.Core.FileSystem;

/// Filesystem identity of a path: volume serial plus a per-file id.
public readonly record struct FileIdentity(ulong VolumeSerial, string FileId)
{
    /// <summary>
    /// Serial as 16 hex digits, e.g. 0x1A gives 000000000000001A:id.
    /// </summary>
    public override string ToString() => $"{VolumeSerial:X16}:{FileId}";
}
