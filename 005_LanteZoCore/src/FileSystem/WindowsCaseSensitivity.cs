using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>The per-folder case rule of NTFS (FILE_CASE_SENSITIVE_INFO).</summary>
[SupportedOSPlatform("windows")]
internal static partial class WindowsCaseSensitivity
{
    private const uint FileReadAttributes = 0x80;
    private const uint ShareAll = 0x7;
    private const uint OpenExisting = 3;
    private const uint BackupSemantics = 0x02000000;
    private const int FileCaseSensitiveInfo = 23;
    private const uint CaseSensitiveDirectory = 0x1;

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    private static partial SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [LibraryImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetInformation(SafeFileHandle file, int infoClass, out uint flags, uint size);

    /// <summary>
    /// The comparer names in the folder follow: ordinal where the folder is marked case-sensitive,
    /// ordinal ignoring case otherwise, and wherever the flag cannot be read.
    /// </summary>
    internal static StringComparer NamesIn(string directory)
    {
        using var folder = CreateFile(directory, FileReadAttributes, ShareAll, 0, OpenExisting, BackupSemantics, 0);
        if (folder.IsInvalid) return StringComparer.OrdinalIgnoreCase;
        return GetInformation(folder, FileCaseSensitiveInfo, out var flags, sizeof(uint)) && (flags & CaseSensitiveDirectory) != 0
            ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
    }
}
