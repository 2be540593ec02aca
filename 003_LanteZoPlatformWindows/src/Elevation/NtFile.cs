using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Elevation;

/// <summary>
/// Opens, inspects, renames and deletes files through the native NT calls, relative to a held
/// folder handle where one is given, so a name is resolved in exactly that folder and never again
/// through a path. Status codes are NTSTATUS values: negative means failure.
/// </summary>
internal static unsafe class NtFile
{
    internal const uint SYNCHRONIZE = 0x00100000, FILE_READ_ATTRIBUTES = 0x80;
    internal const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, FILE_SHARE_DELETE = 4, FILE_SHARE_ALL = 7;
    internal const uint FILE_OPEN = 1, FILE_OPEN_REPARSE_POINT = 0x00200000;
    internal const uint Synchronize = SYNCHRONIZE, ReadAttributes = FILE_READ_ATTRIBUTES, WriteData = 0x2;
    internal const uint ShareRead = FILE_SHARE_READ, ShareWrite = FILE_SHARE_WRITE, ShareDelete = FILE_SHARE_DELETE;
    internal const uint Open = FILE_OPEN, OpenReparsePoint = FILE_OPEN_REPARSE_POINT;
    /// <summary>FILE_DIRECTORY_FILE and FILE_NON_DIRECTORY_FILE.</summary>
    internal const uint Directory = 0x1, NonDirectory = 0x40;
    internal const int STATUS_OBJECT_NAME_NOT_FOUND = unchecked((int)0xC0000034);
    const int StatusObjectNameInvalid = unchecked((int)0xC0000033), StatusNoMoreFiles = unchecked((int)0x80000006);
    const uint SynchronousIoNonAlert = 0x20, SynchronousIoAlert = 0x10, ObjCaseInsensitive = 0x40;
    const uint FileListDirectory = 0x1;

    /// <summary>FILE_BASIC_INFORMATION. A zero time or attribute value leaves that field unchanged
    /// when set.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BasicInfo
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    internal static bool IsReparsePoint(uint attributes) => (attributes & 0x400) != 0;
    internal static bool IsDirectory(uint attributes) => (attributes & 0x10) != 0;

    /// <summary>
    /// Opens <paramref name="name"/> relative to <paramref name="parent"/>, or as a full path when
    /// there is no parent. On failure the handle is an invalid one, safe to dispose. When
    /// <paramref name="singleComponent"/> is set, a name naming anything but one entry (or a stream
    /// of the parent) is refused.
    /// </summary>
    internal static int TryOpen(SafeFileHandle? parent, string name, uint access, uint share, uint disposition,
        uint options, out SafeFileHandle handle, uint attributes = 0, byte[]? security = default, bool singleComponent = false)
    {
        handle = new SafeFileHandle();
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (singleComponent && (name.Length == 0 || name.Contains('\\') || name is "." or ".."))
            return StatusObjectNameInvalid;
        var full = parent is null ? NativePath(name) : name;
        // A handle with SYNCHRONIZE is opened for synchronous I/O, so streams and random access work on it.
        if ((access & SYNCHRONIZE) != 0 && (options & (SynchronousIoAlert | SynchronousIoNonAlert)) == 0)
            options |= SynchronousIoNonAlert;
        var added = false;
        try
        {
            if (parent is not null) parent.DangerousAddRef(ref added);
            fixed (char* text = full)
            fixed (byte* descriptor = security)
            {
                var unicode = new UnicodeString
                {
                    Length = (ushort)(full.Length * 2),
                    MaximumLength = (ushort)(full.Length * 2),
                    Buffer = (nint)text,
                };
                var objectAttributes = new ObjectAttributes
                {
                    Length = sizeof(ObjectAttributes),
                    RootDirectory = parent?.DangerousGetHandle() ?? 0,
                    ObjectName = &unicode,
                    Attributes = ObjCaseInsensitive,
                    SecurityDescriptor = (nint)descriptor,
                };
                var status = NtCreateFile(out var raw, access, &objectAttributes, out _, null, attributes, share,
                    disposition, options, 0, 0);
                if (status >= 0) handle = new SafeFileHandle(raw, true);
                return status;
            }
        }
        finally
        {
            if (added) parent!.DangerousRelease();
        }
    }

    internal static SafeFileHandle OpenOrThrow(SafeFileHandle? parent, string name, uint access, uint share,
        uint disposition, uint options, string operation, uint attributes = 0, byte[]? security = default)
    {
        var status = TryOpen(parent, name, access, share, disposition, options, out var handle, attributes, security);
        if (status < 0)
        {
            handle.Dispose();
            throw Error(status, operation);
        }
        return handle;
    }

    /// <summary>
    /// The exception for a failed NT status: access denied becomes UnauthorizedAccessException,
    /// a missing name FileNotFoundException, anything else an IOException whose HResult carries
    /// the Win32 error (so a sharing violation classifies as one).
    /// </summary>
    internal static Exception Error(int status, string operation)
    {
        var error = OperatingSystem.IsWindows() ? (int)RtlNtStatusToDosError(status) : 0;
        var text = operation + " failed: " + new Win32Exception(error).Message
            + " (NTSTATUS 0x" + status.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + ")";
        return error switch
        {
            5 => new UnauthorizedAccessException(text),
            2 or 3 when status == STATUS_OBJECT_NAME_NOT_FOUND => new FileNotFoundException(text),
            _ => new IOException(text, unchecked((int)0x80070000 | (error & 0xFFFF))),
        };
    }

    internal static BasicInfo GetBasic(SafeFileHandle file)
    {
        BasicInfo info;
        var status = NtQueryInformationFile(file, out _, &info, (uint)sizeof(BasicInfo), 4 /* FileBasicInformation */);
        if (status < 0) throw Error(status, "Read the held object's times and attributes");
        return info;
    }

    internal static void SetBasic(SafeFileHandle file, BasicInfo info)
    {
        var status = NtSetInformationFile(file, out _, &info, (uint)sizeof(BasicInfo), 4 /* FileBasicInformation */);
        if (status < 0) throw Error(status, "Set the held object's times and attributes");
    }

    /// <summary>True when the held object is itself a symbolic link or junction (a name-surrogate
    /// reparse point). Throws Win32Exception when the object cannot be queried.</summary>
    internal static bool IsLink(SafeFileHandle file)
    {
        // FILE_ATTRIBUTE_TAG_INFO: attributes, then the reparse tag.
        var tag = stackalloc uint[2];
        var status = NtQueryInformationFile(file, out _, tag, 8, 35 /* FileAttributeTagInformation */);
        if (status < 0) throw new Win32Exception((int)RtlNtStatusToDosError(status));
        return IsReparsePoint(tag[0]) && (tag[1] & 0x20000000u) != 0;
    }

    /// <summary>Renames the held object to <paramref name="name"/> in the held folder.</summary>
    internal static void Rename(SafeFileHandle file, SafeFileHandle directory, string name, bool replace)
    {
        // FILE_RENAME_INFORMATION: ReplaceIfExists (padded to a pointer), RootDirectory,
        // FileNameLength, FileName.
        var header = IntPtr.Size * 2 + 4;
        var size = header + name.Length * 2;
        var buffer = new byte[size];
        var added = false;
        try
        {
            directory.DangerousAddRef(ref added);
            fixed (byte* info = buffer)
            {
                *info = replace ? (byte)1 : (byte)0;
                *(nint*)(info + IntPtr.Size) = directory.DangerousGetHandle();
                *(uint*)(info + IntPtr.Size * 2) = (uint)(name.Length * 2);
                fixed (char* text = name) Buffer.MemoryCopy(text, info + header, name.Length * 2, name.Length * 2);
                var status = NtSetInformationFile(file, out _, info, (uint)size, 10 /* FileRenameInformation */);
                if (status < 0) throw Error(status, "Rename the held object");
            }
        }
        finally
        {
            if (added) directory.DangerousRelease();
        }
    }

    /// <summary>Marks the held object for deletion; it goes when its last handle closes.</summary>
    internal static void DeleteOpen(SafeFileHandle file)
    {
        byte delete = 1;
        var status = NtSetInformationFile(file, out _, &delete, 1, 13 /* FileDispositionInformation */);
        if (status < 0) throw Error(status, "Delete the held object");
    }

    /// <summary>Opens the held folder again, for listing, as the very same object.</summary>
    internal static int TryReopenDirectoryForListing(SafeFileHandle held, out SafeFileHandle listing) =>
        TryOpen(held, "", FileListDirectory | SYNCHRONIZE, FILE_SHARE_ALL, FILE_OPEN,
            Directory | FILE_OPEN_REPARSE_POINT, out listing);

    /// <summary>
    /// Lists the entries of a held folder opened for listing, "." and ".." left out, reading
    /// <paramref name="bufferKilobytes"/> KiB at a time. Errors propagate.
    /// </summary>
    internal static List<(string Name, uint Attributes)> List(SafeFileHandle directory, int bufferKilobytes, CancellationToken ct)
    {
        var entries = new List<(string, uint)>();
        var buffer = new byte[Math.Max(1, bufferKilobytes) * 1024];
        var restart = true;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int status;
            fixed (byte* start = buffer)
                status = NtQueryDirectoryFile(directory, 0, 0, 0, out _, start, (uint)buffer.Length,
                    1 /* FileDirectoryInformation */, false, null, restart);
            restart = false;
            if (status == StatusNoMoreFiles) return entries;
            if (status < 0) throw Error(status, "List the held folder");
            // FILE_DIRECTORY_INFORMATION: NextEntryOffset at 0, FileAttributes at 56,
            // FileNameLength at 60, FileName at 64.
            var offset = 0;
            while (true)
            {
                var next = BitConverter.ToInt32(buffer, offset);
                var attributes = BitConverter.ToUInt32(buffer, offset + 56);
                var length = BitConverter.ToInt32(buffer, offset + 60);
                var name = System.Text.Encoding.Unicode.GetString(buffer, offset + 64, length);
                if (name is not ("." or "..")) entries.Add((name, attributes));
                if (next == 0) break;
                offset += next;
            }
        }
    }

    /// <summary>A Win32 path in the NT namespace: "\\?\" becomes "\??\", a UNC path "\??\UNC\...".</summary>
    static string NativePath(string path)
    {
        if (path.StartsWith(@"\??\", StringComparison.Ordinal) || path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
            return path;
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return @"\??\" + path[4..];
        var full = Path.GetFullPath(path);
        return full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\??\UNC\" + full[2..] : @"\??\" + full;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ObjectAttributes
    {
        public int Length;
        public nint RootDirectory;
        public UnicodeString* ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor;
        public nint SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct IoStatusBlock
    {
        public nint Status;
        public nint Information;
    }

    [DllImport("ntdll.dll")]
    static extern int NtCreateFile(out nint handle, uint access, ObjectAttributes* attributes, out IoStatusBlock io,
        long* allocationSize, uint fileAttributes, uint share, uint disposition, uint options, nint eaBuffer, uint eaLength);
    [DllImport("ntdll.dll")]
    static extern int NtQueryInformationFile(SafeFileHandle file, out IoStatusBlock io, void* information, uint length, int kind);
    [DllImport("ntdll.dll")]
    static extern int NtSetInformationFile(SafeFileHandle file, out IoStatusBlock io, void* information, uint length, int kind);
    [DllImport("ntdll.dll")]
    static extern int NtQueryDirectoryFile(SafeFileHandle file, nint evt, nint apc, nint apcContext, out IoStatusBlock io,
        void* information, uint length, int kind, bool single, UnicodeString* mask, bool restart);
    [DllImport("ntdll.dll")]
    static extern uint RtlNtStatusToDosError(int status);
}
