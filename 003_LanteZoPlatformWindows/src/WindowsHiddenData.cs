/*
 * Lists, reads and deletes the named data streams and extended attributes of one Windows file
 * system object. Every attribute operation first opens the object itself with OpenObject, which
 * does not follow a link, and streams are listed through that handle but read, opened and deleted
 * by the path plus ":name". NtQueryEaFile returns the extended attributes as one raw buffer of at
 * most 64 KiB, and EaValues walks that buffer entry by entry. Deletion and archive copying write
 * buffers in the same format back through NtSetEaFile. ReadInventory compares the object's
 * identity before and after listing, so a swapped object is reported as changed and its lists are
 * not mixed into the result.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.HiddenData;
using LanteZo.Platform.Windows.Archives;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// The hidden data of an NTFS object: its named data streams and its extended attributes ($EA).
/// Every list is read through one handle to the object itself, opened without following a link.
/// </summary>
public sealed unsafe class WindowsHiddenData : IHiddenData
{
    /// <summary>The largest extended-attribute set NTFS keeps on one object (64 KiB).</summary>
    private const int MaxEaBytes = 65536;
    /// <summary>
    /// QueryEas turns the first two statuses into an empty attribute set and the last two into an
    /// error saying the set is too large for its buffer.
    /// </summary>
    private const int StatusNoEasOnFile = unchecked((int)0xC0000052), StatusNoMoreEas = unchecked((int)0x80000012),
        StatusBufferOverflow = unchecked((int)0x80000005), StatusBufferTooSmall = unchecked((int)0xC0000023);

    /// <summary>The streams of one object with the state of their listing.</summary>
    internal sealed record StreamInventory(HiddenInventoryState State, ImmutableArray<HiddenItem> Items);

    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Streams come first, then attributes, both from the same handle; an error from either list
    /// propagates, whereas ReadInventory records it as a state instead.
    /// </summary>
    public IReadOnlyList<HiddenItem> List(string path)
    {
        using var file = OpenObject(path, 0x80100080u /* GENERIC_READ | SYNCHRONIZE | FILE_READ_ATTRIBUTES */);
        return [.. Streams(file), .. Attributes(file)];
    }

    public byte[] Read(string path, HiddenItem item, int max)
    {
        // A negative limit is rejected up front; a limit of zero still returns an empty value or
        // an empty stream.
        ArgumentOutOfRangeException.ThrowIfNegative(max);
        if (item.Kind == HiddenKind.NtfsAttribute)
        {
            using var file = OpenObject(path, 0x80100080u);
            // The whole attribute set is read and searched by name, ignoring case, and the first
            // match wins; when nothing matches, the default tuple has a null Value, which the ??
            // turns into FileNotFoundException.
            var value = EaValues(file).FirstOrDefault(ea => string.Equals(ea.Name, item.Name, StringComparison.OrdinalIgnoreCase)).Value
                ?? throw new FileNotFoundException("The extended attribute no longer exists.", item.Name);
            // The value is already in memory when it is checked, bounded by the 64 KiB buffer of
            // QueryEas, so max only limits what is returned.
            if (value.Length > max) throw new IOException("The extended attribute is larger than LanteZo reads.");
            return value;
        }
        // A named stream is read by its path through Open, not through a held handle, so its
        // length is the stream's length at the moment it is opened.
        using var stream = Open(path, item);
        if (stream.Length > max) throw new IOException("The stream is larger than LanteZo reads.");
        // Length was checked against an int limit, so the array size always fits.
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    public Stream Open(string path, HiddenItem item)
    {
        // Only streams open here; an extended attribute has no stream form and is read whole by
        // Read.
        if (item.Kind != HiddenKind.Stream) throw new NotSupportedException("Only a named stream opens as a stream.");
        RequireStreamName(item.Name);
        // The "path:name" form addresses the named stream; RequireStreamName has already ruled out
        // a name that adds a colon or a path separator.
        return new FileStream(path + ":" + item.Name, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public void Delete(string path, HiddenItem item)
    {
        // Items whose metadata role refuses deletion stop here with the refusal text, before
        // anything is opened.
        if (HiddenMetadataRoles.DeleteRefusal(item) is { } refusal) throw new InvalidOperationException(refusal);
        if (item.Kind == HiddenKind.Stream)
        {
            RequireStreamName(item.Name);
            File.Delete(path + ":" + item.Name);
            return;
        }
        if (item.Kind != HiddenKind.NtfsAttribute) throw new NotSupportedException("This kind of hidden data is not on NTFS.");
        // An extended attribute is removed by setting it with no value.
        using var file = OpenObject(path, 0x00100010u /* SYNCHRONIZE | FILE_WRITE_EA */);
        // Names are sent as ASCII bytes, and the single length byte at offset 5 limits them to
        // 255.
        var name = Encoding.ASCII.GetBytes(item.Name);
        if (name.Length is 0 or > 255) throw new ArgumentException("Invalid extended attribute name.");
        // The entry is the 8-byte header, the name and its NUL, rounded up to a multiple of 4: a
        // 5-byte name gives (8+5+1+3)&~3 = 16. The next offset, the flags and the value length
        // stay zero, so the one entry names the attribute with an empty value.
        var entry = new byte[(8 + name.Length + 1 + 3) & ~3];
        entry[5] = (byte)name.Length;
        name.CopyTo(entry, 8);
        SetEas(file, entry);
    }

    public HiddenInventory ReadInventory(string path, HiddenInventoryRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsSupported)
            return HiddenInventory.Unavailable(path, HiddenInventoryState.Unsupported, "NTFS streams exist only on Windows.");
        // One handle serves both lists and both identity checks.
        using var file = OpenObject(path, 0x80100080u);
        var identity = ProtectedHexFile.Identity(file);
        // Stream errors are folded into the stream state, and attribute errors are caught
        // separately below, so one failing list leaves the other intact.
        var streams = ReadStreamInventory(file, ct);
        ct.ThrowIfCancellationRequested();
        ImmutableArray<HiddenItem> attributes;
        HiddenInventoryState eaState = HiddenInventoryState.Complete;
        string? eaReason = null;
        try { attributes = Attributes(file); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            attributes = [];
            // Access denial and other I/O errors get different states, and the message is kept as
            // the reason.
            eaState = error is UnauthorizedAccessException ? HiddenInventoryState.Denied : HiddenInventoryState.Failed;
            eaReason = error.Message;
        }
        // The object must be the one the lists were read from.
        if (ProtectedHexFile.Identity(file) != identity)
            return HiddenInventory.Unavailable(path, HiddenInventoryState.Changed, "The object changed while it was read.");
        // Streams come before attributes in the items, and each kind gets its own summary with its
        // state and count.
        return new(path, DateTimeOffset.UtcNow, streams.Items.AddRange(attributes),
            [new(HiddenKind.Stream, streams.State, streams.Items.Length, "named data streams; held object"),
             new(HiddenKind.NtfsAttribute, eaState, attributes.Length, "extended attributes; held object", eaReason)],
            "FileStreamInformation and NtQueryEaFile on the held object")
        {
            Identity = identity,
            BoundToObject = true,
            Notice = "No stream or attribute values were read.",
        };
    }

    /// <summary>The named data streams of the held object, the unnamed data left out.</summary>
    internal static StreamInventory ReadStreamInventory(SafeFileHandle file, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A denied or failed listing returns an empty list with that state instead of throwing;
        // other exceptions still propagate.
        try { return new(HiddenInventoryState.Complete, Streams(file)); }
        catch (UnauthorizedAccessException) { return new(HiddenInventoryState.Denied, []); }
        catch (IOException) { return new(HiddenInventoryState.Failed, []); }
    }

    /// <summary>
    /// The raw extended-attribute set of the held object (FILE_FULL_EA_INFORMATION entries), empty
    /// when it has none, or null when it cannot be read whole.
    /// </summary>
    internal static byte[]? ReadArchiveCopyEas(SafeFileHandle file)
    {
        // Null means the set cannot be copied whole, which includes a set larger than the 64 KiB
        // buffer.
        try { return QueryEas(file); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Gives the held object the extended attributes read from another by <see cref="ReadArchiveCopyEas"/>.</summary>
    internal static void WriteArchiveCopyEas(SafeFileHandle file, byte[] eas)
    {
        // An empty set is not written, so copying from an object without attributes leaves the
        // target unchanged.
        if (eas.Length == 0) return;
        SetEas(file, eas);
    }

    private static ImmutableArray<HiddenItem> Streams(SafeFileHandle file)
    {
        var items = ImmutableArray.CreateBuilder<HiddenItem>();
        foreach (var (name, size) in WindowsArchiveNative.Streams(file))
        {
            // ":name:$DATA" names a data stream; "::$DATA" is the file's own data.
            if (!name.EndsWith(":$DATA", StringComparison.OrdinalIgnoreCase) || name == "::$DATA") continue;
            // name[1..^6] drops the leading colon and the trailing ":$DATA", so ":notes:$DATA"
            // becomes "notes".
            var item = new HiddenItem(name[1..^6], HiddenKind.Stream, size);
            items.Add(item with { Role = HiddenMetadataRoles.Classify(item) });
        }
        return items.ToImmutable();
    }

    private static ImmutableArray<HiddenItem> Attributes(SafeFileHandle file) =>
        [.. EaValues(file).Select(ea =>
        {
            var item = new HiddenItem(ea.Name, HiddenKind.NtfsAttribute, ea.Value.Length) { NativeFlags = ea.Flags };
            return item with { Role = HiddenMetadataRoles.Classify(item) };
        })];

    private static List<(string Name, byte Flags, byte[] Value)> EaValues(SafeFileHandle file)
    {
        var raw = QueryEas(file);
        var result = new List<(string, byte, byte[])>();
        int offset = 0;
        // Each pass needs a full 8-byte header; the loop ends at a zero next offset or when fewer
        // than 8 bytes remain.
        while (raw.Length - offset >= 8)
        {
            // FILE_FULL_EA_INFORMATION: next offset, flags, name length, value length, name, NUL, value.
            int next = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(offset));
            byte flags = raw[offset + 4];
            int nameLength = raw[offset + 5];
            int valueLength = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(offset + 6));
            // If an entry's name, NUL and value would run past the buffer, the whole list fails
            // instead of returning part of it.
            if (offset + 8 + nameLength + 1 + valueLength > raw.Length) throw new IOException("The extended attribute list is malformed.");
            result.Add((Encoding.ASCII.GetString(raw, offset + 8, nameLength), flags,
                raw.AsSpan(offset + 8 + nameLength + 1, valueLength).ToArray()));
            if (next == 0) break;
            // next counts from the start of the current entry.
            offset += next;
        }
        return result;
    }

    private static byte[] QueryEas(SafeFileHandle file)
    {
        // The buffer is always the full 64 KiB, and only the first io.Information bytes of it hold
        // entries.
        var buffer = new byte[MaxEaBytes];
        int status;
        IoStatus io;
        fixed (byte* start = buffer)
            status = NtQueryEaFile(file, out io, start, (uint)buffer.Length, false, null, 0, null, true);
        if (status is StatusNoEasOnFile or StatusNoMoreEas) return [];
        if (status is StatusBufferOverflow or StatusBufferTooSmall)
            throw new IOException("The extended attributes are larger than LanteZo reads.");
        // Any other negative status becomes an exception through NtFile.Error; non-negative
        // statuses fall through as success.
        if (status < 0) throw NtFile.Error(status, "Read the extended attributes");
        return buffer.AsSpan(0, (int)io.Information).ToArray();
    }

    private static void SetEas(SafeFileHandle file, byte[] eas)
    {
        int status;
        fixed (byte* start = eas) status = NtSetEaFile(file, out _, start, (uint)eas.Length);
        if (status < 0) throw NtFile.Error(status, "Write the extended attributes");
    }

    private static SafeFileHandle OpenObject(string path, uint access)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // FILE_OPEN opens only an existing object, FILE_OPEN_REPARSE_POINT opens a link itself
        // instead of its target, and full sharing leaves other holders of the object undisturbed.
        return NtFile.OpenOrThrow(null, path, access, NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN,
            NtFile.FILE_OPEN_REPARSE_POINT, "Open the object for its hidden data");
    }

    private static void RequireStreamName(string name)
    {
        if (name.Length == 0 || name.IndexOfAny(['\\', '/', ':']) >= 0)
            throw new ArgumentException("Invalid stream name.", nameof(name));
    }

    /// <summary>
    /// Laid out as the native I/O status block with two pointer-sized fields; Information carries
    /// the byte count QueryEas keeps.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatus
    {
        public nint Status;
        public nint Information;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryEaFile(SafeFileHandle file, out IoStatus io, void* buffer, uint length,
        [MarshalAs(UnmanagedType.U1)] bool single, void* list, uint listLength, uint* index, [MarshalAs(UnmanagedType.U1)] bool restart);

    [DllImport("ntdll.dll")]
    private static extern int NtSetEaFile(SafeFileHandle file, out IoStatus io, void* buffer, uint length);
}
