/*
 * Start retains the selection and runs Capture on a background task. Under a verified account
 * lease, Capture writes each name as a four-byte little-endian length followed by its UTF-8 bytes
 * into an anonymous scratch file, noting the file offset where every 128-name block begins. On
 * success it publishes the file and those offsets under _gate and marks the evidence ready; any
 * failure becomes Problem. TryGet maps an index to its block, reads that block with positional
 * reads and keeps the three most recently loaded blocks. Dispose cancels the capture and waits for
 * it before closing the file.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using LanteZo.Core.Listing;
using LanteZo.Core.State;

namespace LanteZo.Terminal;

/// <summary>
/// Retains a selection and, under an account lease, spills its names as
/// length-prefixed UTF-8 records to an anonymous scratch file, then serves
/// them back by index through a small block cache.
/// </summary>
internal sealed class TerminalRootEvidence : IDisposable
{
    /// <summary>
    /// Names per block, with one stored offset per block; 1000 names give 8 offsets, and a lookup
    /// decodes at most 128 records.
    /// </summary>
    private const int BlockSize = 128;
    /// <summary>
    /// The name length limit is checked on both write and read, so a corrupt length header cannot
    /// force a large allocation.
    /// </summary>
    private const int MaxEncodedName = 4096;

    private readonly int _count;
    /// <summary>
    /// When set, records hold names relative to this folder and TryGet joins them back; when null,
    /// full paths or the item's text are stored.
    /// </summary>
    private readonly string? _commonParent;
    private Task? _capture;
    private FileStream? _file;
    private string? _problem;
    private bool _ready;
    private bool _disposed;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Byte offset of each block's first record, indexed by block number.
    /// </summary>
    private long[] _blocks = Array.Empty<long>();

    internal static TerminalRootEvidence Start(
        SelectionSnapshot selection,
        string scratch,
        Func<AccountMutationCoordinator.Lease?> acquire,
        Action notify)
    {
        // Capture's finally block releases this retained snapshot on every outcome.
        var retained = selection.Retain(selection.Count);
        var evidence = new TerminalRootEvidence(retained);
        // The constructor has already set _count and _commonParent, so Capture can read them.
        evidence._capture = Task.Run(() => evidence.Capture(retained, scratch, acquire, notify));
        return evidence;
    }

    private TerminalRootEvidence(SelectionSnapshot selection)
    {
        _count = selection.Count;
        var parent = selection.CommonParent;
        // Only a file-system parent is kept; any other parent means full names are stored.
        _commonParent = parent is { IsFileSystem: true } ? parent.Path : null;
    }

    internal bool IsPending
    {
        get { lock (_gate) return !_ready && _problem is null && !_disposed; }
    }

    internal string? Problem { get { lock (_gate) return _problem; } }

    private void Capture(
        SelectionSnapshot selection,
        string scratch,
        Func<AccountMutationCoordinator.Lease?> acquire,
        Action notify)
    {
        FileStream? file = null;
        try
        {
            using var coordinated = acquire()
                ?? throw new IOException("No account owner is available for source evidence.");
            coordinated.Verify();
            // Anonymous: the receipt has no path — the application never chooses
            // where it lives, the dirent cannot be replaced, and the kernel
            // removes it when the descriptor that owns it closes.
            var handle = Core.FileSystem.LinuxAnonymousScratch.Open(scratch);
            try { file = new FileStream(handle, FileAccess.ReadWrite, 64 * 1024); }
            catch { handle.Dispose(); throw; }
            using var writer = new BinaryWriter(file, new UTF8Encoding(false), leaveOpen: true);
            // The capacity is the block count rounded up: 300 names give 1 + 299/128 = 3.
            var blocks = new List<long>(1 + (_count - 1) / BlockSize);
            for (int index = 0; index < _count; index++)
            {
                // At each block start the loop checks for cancellation, verifies the lease again
                // and records the offset before writing the block's first record.
                if (index % BlockSize is 0)
                {
                    _stop.Token.ThrowIfCancellationRequested();
                    coordinated.Verify();
                    blocks.Add(file.Position);
                }
                var item = selection[index];
                var name = _commonParent is not null
                    ? item.Name
                    : item.FileSystemPath ?? item.ToString();
                var bytes = Encoding.UTF8.GetBytes(name);
                if (bytes.Length > MaxEncodedName)
                    throw new IOException("A source name is too long for the bounded terminal receipt.");
                // BinaryWriter writes the int as four little-endian bytes, which matches the
                // header that ReadBlock decodes.
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            // Both flushes run before the file is published, so positional reads find every record
            // in the file.
            writer.Flush();
            file.Flush();
            coordinated.Verify();
            lock (_gate)
            {
                // If Dispose has begun, the file is not published and the finally block closes it.
                if (_disposed) return;
                _blocks = blocks.ToArray();
                _file = file;
                _ready = true;
                // Clearing the local hands ownership of the file to the instance, so the finally
                // block leaves it open.
                file = null;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An out-of-memory exception propagates instead of being recorded.
            lock (_gate) if (!_disposed) _problem = ex.Message;
        }
        finally
        {
            file?.Dispose();
            selection.Release();
            // notify runs after every outcome, and its exceptions are swallowed so they cannot
            // fault the task.
            try { notify(); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
    }

    internal bool TryGet(int index, out string? path)
    {
        path = null;
        // The unsigned comparison rejects both negative indexes and indexes at or past _count in
        // one test.
        if ((uint)index >= (uint)_count) return false;
        lock (_gate)
        {
            if (!_ready || _file is null) return false;
            try
            {
                int block = index / BlockSize;
                // For example, index 300 is entry 44 of block 2.
                if (!_cache.TryGetValue(block, out var names))
                {
                    names = ReadBlock(block);
                    _cache.Add(block, names);
                    _cacheOrder.Enqueue(block);
                    // The earliest loaded block is evicted, so no more than three blocks are held.
                    if (_cacheOrder.Count > CacheLimit) _cache.Remove(_cacheOrder.Dequeue());
                }
                var name = names[index % BlockSize];
                path = _commonParent is null ? name : Path.Join(_commonParent, name);
                return true;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException)
            {
                _problem = "The retained source names could not be read: " + exception.Message;
                // After a read failure, later calls return false and IsPending reports false.
                _ready = false;
                return false;
            }
        }
    }

    private const int CacheLimit = 3;
    private readonly Dictionary<int, string[]> _cache = new();
    private readonly Queue<int> _cacheOrder = new();

    private string[] ReadBlock(int block)
    {
        var file = _file ?? throw new ObjectDisposedException(nameof(TerminalRootEvidence));
        // The last block may be short: with 300 names, block 2 holds 300 − 256 = 44.
        var count = Math.Min(BlockSize, _count - block * BlockSize);
        var result = new string[count];
        long offset = _blocks[block];
        Span<byte> header = stackalloc byte[sizeof(int)];
        for (int index = 0; index < count; index++)
        {
            ReadExactly(file.SafeFileHandle, header, offset);
            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            // The length is bounded before the buffer is allocated, so a damaged header fails
            // here.
            if (length < 0 || length > MaxEncodedName || offset + sizeof(int) + length > file.Length)
                throw new InvalidDataException("A retained source-name record is incomplete.");
            var bytes = new byte[length];
            ReadExactly(file.SafeFileHandle, bytes, offset + sizeof(int));
            result[index] = Encoding.UTF8.GetString(bytes);
            offset += sizeof(int) + length;
        }

        return result;
    }

    private static void ReadExactly(Microsoft.Win32.SafeHandles.SafeFileHandle file, Span<byte> bytes, long offset)
    {
        while (!bytes.IsEmpty)
        {
            // A short read continues from the advanced offset; a zero-byte read means the file
            // ended.
            var read = RandomAccess.Read(file, bytes, offset);
            if (read is 0)
                throw new EndOfStreamException("The source-name receipt ended early.");
            bytes = bytes[read..];
            offset += read;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Only the first call proceeds to cleanup.
            if (_disposed) return;
            _disposed = true;
        }

        _stop.Cancel();
        // Waiting for the capture ensures it has either published the file or closed it before
        // cleanup.
        _capture?.GetAwaiter().GetResult();
        lock (_gate)
        {
            _file?.Dispose();
            _file = null;
            _cache.Clear();
            _cacheOrder.Clear();
        }
        _stop.Dispose();
    }
}
