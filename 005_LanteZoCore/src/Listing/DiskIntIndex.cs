/*
 * Stores a fixed number of ints in one of two places, chosen once by Create. When the shared
 * budget grants the bytes, they go in a managed array. Otherwise they go in a memory-mapped
 * scratch file that is deleted when closed. Read and Write branch on whether the array exists.
 * Dispose hands the reservation back and closes the view, the map and the file.
 */
using System.IO.MemoryMappedFiles;

namespace LanteZo.Core.Listing;

/// <summary>
/// A fixed-size array of ints. It lives in memory while the shared budget allows; otherwise it is
/// kept in a deleted-on-close file in the scratch folder, so a huge listing costs disk, not memory.
/// </summary>
internal sealed class DiskIntIndex : IDisposable
{
    private readonly IndexMemoryBudget _budget;
    private int[]? _memory;
    private FileStream? _file;
    private MemoryMappedFile? _map;
    private MemoryMappedViewAccessor? _view;

    private DiskIntIndex(IndexMemoryBudget budget, int capacity)
    {
        _budget = budget;
        Capacity = capacity;
    }

    public int Capacity { get; }

    /// <summary>The memory this index holds (0 when it lives on disk).</summary>
    public long Bytes => _memory is null ? 0 : (long)Capacity * sizeof(int);

    public static DiskIntIndex Create(IndexMemoryBudget budget, string scratchDirectory, int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(capacity);
        var index = new DiskIntIndex(budget, capacity);
        // The reservation is keyed by this index, and Dispose releases it under the same key.
        if (budget.TryReserve(index, (long)capacity * sizeof(int)))
        {
            index._memory = new int[capacity];
            return index;
        }
        try
        {
            Directory.CreateDirectory(scratchDirectory);
            index._file = new FileStream(Path.Join(scratchDirectory, "index-" + Guid.NewGuid().ToString("N")),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            // A zero capacity still gets a one-byte file, since a mapping cannot be made over an
            // empty file. A capacity of 1000 gives 4000 bytes.
            var length = Math.Max(1L, (long)capacity * sizeof(int));
            index._file.SetLength(length);
            index._map = MemoryMappedFile.CreateFromFile(index._file, null, length, MemoryMappedFileAccess.ReadWrite,
                HandleInheritability.None, leaveOpen: true);
            index._view = index._map.CreateViewAccessor(0, length);
            return index;
        }
        catch
        {
            // Dispose closes whatever was opened so far, and the delete-on-close file goes with
            // it.
            index.Dispose();
            throw;
        }
    }

    public int Read(int index)
    {
        // The uint cast rejects negatives and any index at or past Capacity in one compare.
        if ((uint)index >= (uint)Capacity) throw new ArgumentOutOfRangeException(nameof(index));
        // The byte offset is the index times four, computed as long so it cannot overflow: index
        // 600,000,000 reads at byte 2,400,000,000.
        return _memory is { } memory ? memory[index] : _view!.ReadInt32((long)index * sizeof(int));
    }

    public void Write(int index, int value)
    {
        if ((uint)index >= (uint)Capacity) throw new ArgumentOutOfRangeException(nameof(index));
        if (_memory is { } memory) memory[index] = value;
        else _view!.Write((long)index * sizeof(int), value);
    }

    public void Dispose()
    {
        _memory = null;
        // Release runs for both backings, including a disk-backed index whose reservation was
        // refused.
        _budget.Release(this);
        _view?.Dispose();
        _map?.Dispose();
        _file?.Dispose();
        _view = null;
        _map = null;
        _file = null;
    }
}
