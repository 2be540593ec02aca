using System.ComponentModel;
using System.Runtime.InteropServices;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// Whether an item is itself a link: its own entry is read, never the object it names.
/// </summary>
public static partial class ReparseLinks
{
    /// <summary>
    /// True when the item at <paramref name="path"/> is a link: on Unix a symbolic link; on Windows
    /// an item whose reparse point names another object (the name-surrogate bit, as symbolic links,
    /// junctions and WSL links carry). Other reparse points, such as cloud placeholders, deduplicated
    /// or compressed (WOF) files, are ordinary files and folders. A trailing separator does not make
    /// the link's target be read. A missing item is no link; other failures to read the entry throw
    /// <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>.
    /// </summary>
    public static bool IsLink(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var entry = Path.TrimEndingDirectorySeparator(path);
        if (entry.Length == 0) entry = path;
        if (!OperatingSystem.IsWindows())
        {
            if (UnixFiles.Stat(entry, followLinks: false) is { } stat) return stat.IsLink;
            // Stat gives null on any failure; the plain attribute read tells a missing item apart
            // from one that cannot be read, and throws for the latter.
            try { return (File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
        }
        return WindowsTag(entry) is { } tag && (tag & ReparseTags.NameSurrogate) != 0;
    }

    /// <summary>The reparse tag of the item's own entry, or null when it has no reparse point or is missing.</summary>
    private static unsafe uint? WindowsTag(string path)
    {
        FindData data;
        using var find = FindFirstFileExW(path, FindExInfoBasic, &data, FindExSearchNameMatch, 0, 0);
        if (find.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            // ERROR_FILE_NOT_FOUND, ERROR_PATH_NOT_FOUND: no item, so no link.
            if (error is 2 or 3) return null;
            if (error == 5) throw new UnauthorizedAccessException("The item's entry could not be read: access is denied.");
            throw new IOException("The item's entry could not be read: " + new Win32Exception(error).Message, new Win32Exception(error));
        }
        // dwReserved0 holds the reparse tag when the reparse-point attribute is set.
        return (data.Attributes & (uint)FileAttributes.ReparsePoint) != 0 ? data.Reserved0 : null;
    }

    private const int FindExInfoBasic = 1;
    private const int FindExSearchNameMatch = 0;

    /// <summary>WIN32_FIND_DATAW.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct FindData
    {
        public uint Attributes;
        // Three FILETIMEs, each two 32-bit halves: 4-byte aligned, so no padding follows Attributes.
        public uint CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh;
        public uint SizeHigh, SizeLow;
        public uint Reserved0, Reserved1;
        public fixed char FileName[260];
        public fixed char AlternateFileName[14];
    }

    private sealed class FindHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        public FindHandle() : base(true) { }
        protected override bool ReleaseHandle() => FindClose(handle);
    }

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial FindHandle FindFirstFileExW(string fileName, int infoLevel, FindData* findData,
        int searchOp, nint searchFilter, int additionalFlags);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool FindClose(nint findFile);
}
