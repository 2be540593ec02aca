/*
 * Lists the children of an already opened directory handle in batches through
 * NtQueryDirectoryFile, and checks every record before any entry is returned. ReadBatch fills one
 * reused 64 KiB buffer per call. It restarts the scan only on the first call and marks the cursor
 * complete when the end-of-enumeration status arrives. Parse then walks the chained
 * variable-length records and rejects truncated, misaligned, duplicate or malformed ones. Callers
 * repeat ReadBatch until IsComplete is true; after Dispose, further reads throw
 * ObjectDisposedException.
 */
using Microsoft.Win32.SafeHandles;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows.Elevation;

namespace LanteZo.Platform.Windows;

internal sealed partial class WindowsStorageDirectoryCursor : IDisposable
{
    internal const int BufferBytes = 64 * 1024;
    /// <summary>
    /// Information class passed to the query; Parse's fixed offsets assume records of this class.
    /// </summary>
    private const int FileIdExtdDirectoryInformation = 60;
    private const uint FileAttributeDirectory = 0x10;
    private const uint FileAttributeReparsePoint = 0x400;
    /// <summary>
    /// throwOnInvalidBytes makes unpaired surrogates raise DecoderFallbackException, which Parse
    /// turns into IOException instead of substituting characters.
    /// </summary>
    private static readonly Encoding Utf16 = new UnicodeEncoding(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);
    private readonly SafeFileHandle _directory;
    /// <summary>
    /// Null once disposed; ReadBatch checks this before anything else.
    /// </summary>
    private byte[]? _buffer;
    private bool _first = true;
    private bool _complete;

    public WindowsStorageDirectoryCursor(SafeFileHandle directory)
    {
        _directory = directory;
        _buffer = new byte[BufferBytes];
    }

    internal bool IsComplete => _complete;

    internal unsafe ImmutableArray<Entry> ReadBatch(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_buffer is null, this);
        if (_complete) return ImmutableArray<Entry>.Empty;
        ct.ThrowIfCancellationRequested();
        IoStatus status;
        Span<byte> buffer = _buffer.AsSpan();
        buffer.Clear();
        fixed (byte* directoryMemory = _buffer)
        {
            // Query by handle with no pattern: the child name remains an exact
            // file-relative component and wildcard semantics are impossible.
            // RestartScan is reserved for the first batch (coherent snapshot);
            // continuation preserves cursor position.
            int rc = NtQueryDirectoryFile(
                _directory,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero,
                &status,
                directoryMemory,
                BufferBytes,
                FileIdExtdDirectoryInformation,
                0,
                IntPtr.Zero,
                _first ? (byte)1 : (byte)0);
            _first = false;
            // Checked before the rc < 0 test because this status is negative as a signed int and
            // would otherwise be thrown as an error; once complete, later calls return empty
            // without querying.
            if (rc == unchecked((int)0x80000006u))
            {
                _complete = true;
                return ImmutableArray<Entry>.Empty;
            }
            if (rc < 0) throw NtFile.Error(rc, "Enumerate the held storage directory");
        }
        ct.ThrowIfCancellationRequested();
        // A successful batch must report progress that fits the buffer; any
        // other byte count is a fatal cursor error and no entry escapes it.
        if (status.Information == 0 || (ulong)status.Information > BufferBytes) throw new IOException("The storage cursor returned an invalid byte count or made no progress.");
        return Parse(_buffer.AsSpan(0, (int)status.Information));
    }

    internal static ImmutableArray<Entry> Parse(ReadOnlySpan<byte> bytes)
    {
        // 88 is the fixed header size before the name, so even one record needs at least that many
        // bytes.
        if (bytes.Length < 88 || bytes.Length > BufferBytes) throw new IOException("The storage cursor batch length is invalid.");
        var entries = ImmutableArray.CreateBuilder<Entry>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (var at = 0; ;)
        {
            var entry = bytes[at..];
            if (entry.Length < 88) throw new IOException("The storage cursor entry is truncated.");
            var next = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            // Header fields: next-entry offset at 0, end-of-file at 40, attributes at 56, name
            // byte length at 60, reparse tag at 68, a 16-byte id at 72, and the name from 88.
            var nameLength = BinaryPrimitives.ReadUInt32LittleEndian(entry[60..]);
            // FileNameLength is in bytes, not UTF-16 characters. Exact UTF-16
            // is only valid with an even byte length.
            if (nameLength == 0 || nameLength > (uint)(entry.Length - 88) || (nameLength & 1) != 0) throw new IOException("The storage cursor name is invalid.");
            var recordLength = 88 + (int)nameLength;
            // Record offsets are 8-byte-aligned progress bounds. A nonzero
            // offset must also reach the computed name end and remain inside the
            // supplied batch; zero is valid only as the terminal final record.
            if (next != 0 && (next < recordLength || (next & 7) != 0 || next > entry.Length - 88)) throw new IOException("The storage cursor offset is invalid.");
            // Only up to 7 bytes of alignment padding may follow the final record; a 98-byte
            // record in a 112-byte remainder leaves 14 and throws.
            if (next == 0 && entry.Length - recordLength > 7) throw new IOException("The storage cursor has an unbounded terminal tail.");
            string name;
            try { name = Utf16.GetString(entry.Slice(88, (int)nameLength)); }
            catch (DecoderFallbackException exception) { throw new IOException("The storage cursor name is malformed UTF-16.", exception); }
            // Dot entries are skipped but still count toward the walk.
            if (name is not "." and not "..")
            {
                // Uniqueness is ordinal, so names differing only in case are both kept.
                if (!StoragePaths.IsChildName(name.AsSpan()) || !names.Add(name)) throw new IOException("The storage cursor name is not one unique exact component.");
                var attributes = BinaryPrimitives.ReadUInt32LittleEndian(entry[56..]);
                var objectId = entry.Slice(72, 16);
                var eof = BinaryPrimitives.ReadInt64LittleEndian(entry[40..]);
                if (eof < 0) throw new IOException("The storage cursor returned a negative file length.");
                entries.Add(new Entry(
                    name,
                    attributes,
                    (attributes & FileAttributeReparsePoint) == 0 ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(entry[68..]),
                    objectId.IndexOfAnyExcept((byte)0) < 0 ? null : Convert.ToHexString(objectId)) { ByteLength = eof });
            }
            if (next == 0) return entries.ToImmutable();
            // checked turns an int overflow into OverflowException rather than wrapping to an
            // earlier offset.
            at = checked(at + (int)next);
        }
    }

    /// <summary>
    /// Only drops the buffer; the directory handle is not disposed here, so the caller keeps
    /// ownership of it.
    /// </summary>
    public void Dispose() => _buffer = null;

    internal sealed record Entry(string Name, uint Attributes, uint ReparseTag, string? ObjectId)
    {
        internal bool IsDirectory => (Attributes & FileAttributeDirectory) != 0;
        internal long ByteLength { get; init; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatus { public nint Status; public nint Information; }

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtQueryDirectoryFile(
        SafeFileHandle file, nint @event, nint apc, nint apcContext,
        IoStatus* io, void* output, uint length, int infoClass, byte single, nint pattern, byte restart);
}
