using System.Runtime.InteropServices;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Private scratch files of one private directory that share a few anonymous pool files, so that a
/// scratch file holds no native handle of its own. A window maps its own offsets (0 to 4 GiB) onto
/// 1 MiB chunks of the pool files. Each pool file is created and checked as a scratch file of its
/// own, holds at most 4096 chunks (4 GiB), and closes once no window uses it. A returned chunk is
/// punched out where the filesystem allows it and lent to the next window that needs one.
/// </summary>
internal sealed partial class AnalysisScratchPool(Func<AnalysisHandleScratchFile> create)
{
    private const int ChunkBytes = 1024 * 1024, FileChunks = 4096;
    private readonly Func<AnalysisHandleScratchFile> _create = create;
    /// <summary>Guards the pool files, their free chunks and every window's chunk map.</summary>
    private readonly object _gate = new();
    private readonly List<PoolFile> _files = new();

    /// <summary>A new empty window, backed by a pool file with room (opened when none has).</summary>
    internal AnalysisPrivateScratchFile Open()
    {
        var window = new Window(this);
        lock (_gate) window.Use(Available());
        return window;
    }

    /// <summary>Called under the gate.</summary>
    private PoolFile Available()
    {
        var file = _files.Find(f => f.Free.Count > 0 || f.Next < FileChunks);
        if (file is null) _files.Add(file = new PoolFile(_create()));
        return file;
    }

    [LibraryImport("libc", EntryPoint = "fallocate", SetLastError = true)]
    internal static partial int Fallocate(SafeHandle fd, int mode, long offset, long length);

    private sealed class PoolFile(AnalysisHandleScratchFile file)
    {
        internal readonly AnalysisHandleScratchFile File = file;
        internal readonly Stack<int> Free = new();
        internal int Next, Windows;
        internal (PoolFile File, long Offset) Take() => (this, (long)(Free.Count > 0 ? Free.Pop() : Next++) * ChunkBytes);
    }

    private sealed class Window(AnalysisScratchPool pool) : AnalysisPrivateScratchFile
    {
        private readonly List<(PoolFile? File, long Offset)> _chunks = new();
        private readonly List<PoolFile> _files = new();
        /// <summary>The highest offset written, as a file's length.</summary>
        private long _length;
        private volatile bool _disposed;

        /// <summary>Called under the gate.</summary>
        internal void Use(PoolFile file)
        {
            if (_files.Contains(file)) return;
            _files.Add(file); file.Windows++;
        }
        public override long Length { get { Verify(); lock (pool._gate) return _length; } }
        public override void Verify()
        {
            PoolFile[] files;
            lock (pool._gate) { ObjectDisposedException.ThrowIf(_disposed, this); files = [.. _files]; }
            foreach (var file in files) file.File.Verify();
        }

        /// <summary>
        /// The pool file and offset of this window's <paramref name="offset"/>, and how many of
        /// <paramref name="count"/> bytes lie in its chunk (for a read, also before the window's
        /// end). A write takes a chunk where none is mapped; a read of an unmapped one finds no file.
        /// </summary>
        private (PoolFile? File, long At, int Count) Locate(long offset, int count, bool write)
        {
            int index = (int)(offset / ChunkBytes), within = (int)(offset % ChunkBytes);
            lock (pool._gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                count = Math.Min(count, ChunkBytes - within);
                if (!write) count = (int)Math.Min(count, Math.Max(0, _length - offset));
                while (write && _chunks.Count <= index) _chunks.Add(default);
                var chunk = index < _chunks.Count ? _chunks[index] : default;
                if (write && chunk.File is null)
                {
                    var file = pool.Available();
                    _chunks[index] = chunk = file.Take(); Use(file);
                }
                return (chunk.File, chunk.Offset + within, count);
            }
        }
        public override int ReadAt(Span<byte> buffer, long offset)
        {
            CheckExtent(offset, buffer.Length); ObjectDisposedException.ThrowIf(_disposed, this);
            int read = 0;
            while (read < buffer.Length)
            {
                var (file, at, count) = Locate(offset + read, buffer.Length - read, write: false);
                if (count == 0) break;
                int done = count;
                if (file is null) buffer.Slice(read, count).Clear();
                else done = file.File.ReadAt(buffer.Slice(read, count), at);
                read += done;
                if (done < count) break;
            }
            return read;
        }
        public override void WriteAt(ReadOnlySpan<byte> buffer, long offset)
        {
            CheckExtent(offset, buffer.Length); ObjectDisposedException.ThrowIf(_disposed, this);
            while (!buffer.IsEmpty)
            {
                var (file, at, count) = Locate(offset, buffer.Length, write: true);
                file!.File.WriteAt(buffer[..count], at);
                offset += count; buffer = buffer[count..];
                lock (pool._gate) _length = Math.Max(_length, offset);
            }
        }

        /// <summary>
        /// Returns the chunks to the pool files that stay open; a pool file no other window uses
        /// closes, and its close failure is thrown.
        /// </summary>
        public override void Dispose()
        {
            List<PoolFile> closing = new(); (PoolFile? File, long Offset)[] punched;
            lock (pool._gate) { if (_disposed) return; _disposed = true; punched = [.. _chunks.Where(chunk => chunk.File?.Windows > 1)]; }
            // Chunks of a pool file that stays open are punched outside the gate that every window's
            // access takes: they are still this window's, and it still counts in their pool files.
            foreach (var (file, at) in punched) file!.File.Punch(at, ChunkBytes);
            lock (pool._gate)
            {
                foreach (var file in _files)
                    if (--file.Windows == 0) { pool._files.Remove(file); closing.Add(file); }
                foreach (var (file, at) in _chunks)
                    if (file is not null && !closing.Contains(file)) file.Free.Push((int)(at / ChunkBytes));
                _chunks.Clear(); _files.Clear();
            }
            AnalysisNativeHandle.CloseAll(closing.Select(file => file.File));
        }
    }
}
