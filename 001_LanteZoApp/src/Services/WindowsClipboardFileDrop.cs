using System.Runtime.InteropServices;

namespace LanteZo.App.Services;

/// <summary>
/// Reads and writes the Windows clipboard directly where the toolkit's clipboard cannot: the
/// native file-drop list, the descriptors of virtual files, its change sequence, and bounded
/// plain text. Off Windows every read finds nothing and every write fails.
/// </summary>
internal static partial class WindowsClipboardFileDrop
{
    private const uint UnicodeText = 13;
    private const uint FileDrop = 15;
    private const uint MoveableMemory = 0x0002;
    private const uint DescriptorAttributes = 0x0004;
    private const uint DescriptorWriteTime = 0x0020;
    private const uint DescriptorFileSize = 0x0040;
    private const uint DirectoryAttribute = 0x0010;
    // FILEDESCRIPTORW: flags, class id, size, point, attributes, three times, size high and low,
    // then 260 UTF-16 name characters.
    private const int DescriptorBytes = 592;
    private const int MaximumDescriptors = 100_000;

    /// <summary>One virtual file or folder a source offers by descriptor rather than by path.</summary>
    internal sealed record VirtualDescriptor(string Name, bool IsDirectory, long? Size, DateTime? ModifiedUtc);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenClipboard(nint owner);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseClipboard();

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EmptyClipboard();

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial nint GetClipboardData(uint format);

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial nint SetClipboardData(uint format, nint memory);

    [LibraryImport("user32.dll")]
    private static partial uint GetClipboardSequenceNumber();

    [LibraryImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint RegisterClipboardFormat(string name);

    [LibraryImport("shell32.dll", EntryPoint = "DragQueryFileW")]
    private static partial uint DragQueryFile(nint drop, uint index, nint buffer, uint characters);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial nint GlobalAlloc(uint flags, nuint bytes);

    [LibraryImport("kernel32.dll")]
    private static partial nint GlobalFree(nint memory);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial nint GlobalLock(nint memory);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalUnlock(nint memory);

    [LibraryImport("kernel32.dll")]
    private static partial nuint GlobalSize(nint memory);

    /// <summary>The clipboard's change count; 0 when it is not available.</summary>
    internal static uint Sequence() => OperatingSystem.IsWindows() ? GetClipboardSequenceNumber() : 0;

    /// <summary>
    /// The native file-drop list, or null when there is none, it cannot be read, or it holds more
    /// than <paramref name="maximum"/> paths.
    /// </summary>
    internal static IReadOnlyList<string>? TryRead(int maximum)
    {
        if (!OperatingSystem.IsWindows() || maximum <= 0) return null;
        return WithClipboard(0, () =>
        {
            nint drop = GetClipboardData(FileDrop);
            if (drop == 0) return null;
            uint count = DragQueryFile(drop, uint.MaxValue, 0, 0);
            if (count == 0 || count > (uint)maximum) return null;
            var paths = new List<string>((int)count);
            for (uint index = 0; index < count; index++)
            {
                uint length = DragQueryFile(drop, index, 0, 0);
                if (length == 0) return null;
                nint buffer = Marshal.AllocHGlobal(checked((int)(length + 1) * 2));
                try
                {
                    if (DragQueryFile(drop, index, buffer, length + 1) != length) return null;
                    paths.Add(Marshal.PtrToStringUni(buffer, (int)length));
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            return (IReadOnlyList<string>?)paths;
        });
    }

    /// <summary>
    /// The virtual files a source offers as a file group descriptor, or null when it offers none
    /// or the descriptor is malformed.
    /// </summary>
    internal static IReadOnlyList<VirtualDescriptor>? TryReadVirtualDescriptors()
    {
        if (!OperatingSystem.IsWindows()) return null;
        uint format = RegisterClipboardFormat("FileGroupDescriptorW");
        if (format == 0) return null;
        return WithClipboard(0, () => ReadLocked(GetClipboardData(format), (data, size) =>
        {
            if (size < 4) return null;
            uint count = (uint)Marshal.ReadInt32(data);
            if (count == 0 || count > MaximumDescriptors || (ulong)size < 4UL + (ulong)count * DescriptorBytes) return null;
            var descriptors = new List<VirtualDescriptor>((int)count);
            for (int index = 0; index < count; index++)
            {
                nint entry = data + 4 + index * DescriptorBytes;
                uint flags = (uint)Marshal.ReadInt32(entry);
                uint attributes = (uint)Marshal.ReadInt32(entry, 36);
                long writeTime = Marshal.ReadInt64(entry, 56);
                uint sizeHigh = (uint)Marshal.ReadInt32(entry, 64);
                uint sizeLow = (uint)Marshal.ReadInt32(entry, 68);
                string name = Marshal.PtrToStringUni(entry + 72, 260);
                int end = name.IndexOf('\0');
                if (end <= 0) return null;
                name = name[..end];
                descriptors.Add(new VirtualDescriptor(
                    name,
                    (flags & DescriptorAttributes) != 0 && (attributes & DirectoryAttribute) != 0,
                    (flags & DescriptorFileSize) != 0 ? (long)(((ulong)sizeHigh << 32) | sizeLow) : null,
                    (flags & DescriptorWriteTime) != 0 && writeTime > 0 ? DateTime.FromFileTimeUtc(writeTime) : null));
            }
            return (IReadOnlyList<VirtualDescriptor>?)descriptors;
        }));
    }

    /// <summary>
    /// Clipboard text of at most <paramref name="maximum"/> characters plus one, so a caller can
    /// tell text over its limit; null when there is no text.
    /// </summary>
    internal static string? ReadBoundedText(int maximum)
    {
        if (!OperatingSystem.IsWindows()) return null;
        return WithClipboard(0, () => ReadLocked(GetClipboardData(UnicodeText), (data, size) =>
        {
            int available = (int)Math.Min((ulong)size / 2, (ulong)maximum + 1);
            string text = Marshal.PtrToStringUni(data, available);
            int end = text.IndexOf('\0');
            return end >= 0 ? text[..end] : text;
        }));
    }

    /// <summary>Replaces the clipboard with plain text; false when the clipboard could not be written.</summary>
    internal static bool WriteText(nint owner, string text)
    {
        if (!OperatingSystem.IsWindows()) return false;
        return WithClipboard(owner, () =>
        {
            if (!EmptyClipboard()) return false;
            nint memory = GlobalAlloc(MoveableMemory, (nuint)((text.Length + 1) * 2));
            if (memory == 0) return false;
            nint data = GlobalLock(memory);
            if (data == 0) { GlobalFree(memory); return false; }
            try
            {
                Marshal.Copy(text.ToCharArray(), 0, data, text.Length);
                Marshal.WriteInt16(data, text.Length * 2, 0);
            }
            finally { GlobalUnlock(memory); }
            // After a successful set the clipboard owns the memory.
            if (SetClipboardData(UnicodeText, memory) != 0) return true;
            GlobalFree(memory);
            return false;
        });
    }

    // Another program may hold the clipboard briefly, so opening is retried for about 100 ms.
    private static T? WithClipboard<T>(nint owner, Func<T?> read)
    {
        for (int attempt = 0; !OpenClipboard(owner); attempt++)
        {
            if (attempt == 10) return default;
            Thread.Sleep(10);
        }
        try { return read(); }
        finally { CloseClipboard(); }
    }

    private static T? ReadLocked<T>(nint memory, Func<nint, nuint, T?> read)
    {
        if (memory == 0) return default;
        nint data = GlobalLock(memory);
        if (data == 0) return default;
        try { return read(data, GlobalSize(memory)); }
        finally { GlobalUnlock(memory); }
    }
}
