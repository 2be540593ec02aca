namespace LanteZo.Core.Records;

/// <summary>A decoded NTFS $FILE_NAME value: the parent directory reference and the name in its namespace
/// (0 POSIX, 1 Win32, 2 DOS, 3 Win32 and DOS).</summary>
public sealed record NtfsFileName(long ParentRecord, ushort ParentSequence, byte Namespace, string Name);
