/*
 * Captures per-index sort keys and optional values in 256-slot chunks. Each add charges estimated
 * bytes and characters against a shared IndexMemoryBudget, and hitting the row, character or
 * memory limit stops the snapshot and records why in Capacity. Capture fills a snapshot from a key
 * provider and seals it, after which Key reads dense chunks from an array. The owner's Dispose and
 * each Lease hold references, and the storage and budget are released when the last one goes.
 */
namespace LanteZo.Core.Listing;

public sealed record MetadataOrderCoverage(int Count, MetadataCapacity Capacity, string? Names);

public sealed class MetadataOrderSnapshot : IDisposable
{
    public int Count { get; private set; }
    public MetadataCapacity Capacity { get; private set; }
    /// <summary>
    /// Marks the snapshot stopped with the given flag, so later TryAdd calls return false.
    /// </summary>
    public void Limit(MetadataCapacity capacity) => Stop(capacity);
    public string? NameSummary { get; set; }
    public IReadOnlyDictionary<LanteZo.Core.FileSystem.Principal, (LanteZo.Core.FileSystem.NameStatus Status, LanteZo.Core.FileSystem.PrincipalOrderKey Key)>? PrincipalNames
        => _principals;
    /// <summary>
    /// Number of distinct numeric keys interned so far.
    /// </summary>
    internal int CanonicalNumberCount => _numbers?.Count ?? 0;
    public MetadataOrderCoverage Coverage => new(Count, Capacity, NameSummary);

    const int ChunkSize = 256;
    /// <summary>
    /// Present is a 4-word bitmap of filled slots, and Values is allocated only when a non-default
    /// value is added to the chunk.
    /// </summary>
    sealed class KeyChunk
    {
        public readonly System.IComparable?[] Keys = new System.IComparable?[ChunkSize];
        public readonly ulong[] Present = new ulong[ChunkSize / 64];
        public Metadata.MetadataValue[]? Values;
        public bool Contains(int slot) => (Present[slot >> 6] & (1UL << (slot & 63))) != 0;
    }
    readonly IndexMemoryBudget _budget;
    readonly int _maxRows, _maxChars;
    readonly object _gate = new();
    /// <summary>
    /// Chunks created in order from 0 go to _denseChunks, others to _chunks by chunk number; _dense
    /// is the array copy made by Seal.
    /// </summary>
    Dictionary<int, KeyChunk>? _chunks;
    List<KeyChunk>? _denseChunks;
    KeyChunk[] _dense = [];
    Dictionary<LanteZo.Core.FileSystem.Principal, (LanteZo.Core.FileSystem.NameStatus Status, LanteZo.Core.FileSystem.PrincipalOrderKey Key)>? _principals;
    /// <summary>
    /// Maps each numeric key to its first stored instance, so equal keys share one object.
    /// </summary>
    Dictionary<System.IComparable, System.IComparable>? _numbers;
    long _bytes; int _chars; bool _sealed, _stopped;
    /// <summary>
    /// Starts at 1 for the owner; each Lease adds one.
    /// </summary>
    int _references = 1; bool _ownerDisposed;
    public bool IsStopped => _stopped;
    public long ReservedBytes => _bytes;
    public int RetainedCharacters => _chars;
    public MetadataOrderSnapshot(IndexMemoryBudget budget, int maxRows = 1000000, int maxChars = 16000000)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxRows);
        ArgumentOutOfRangeException.ThrowIfNegative(maxChars);
        _budget = budget; _maxRows = maxRows; _maxChars = maxChars;
    }
    public MetadataKeyProvider Keys => new((_, index, _) => Key(index));
    public bool TryAdd(int index, Metadata.MetadataValue value, System.IComparable? key = null, LanteZo.Core.FileSystem.PrincipalName? principalName = null,
        System.Globalization.CompareInfo? comparison = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // A reference count of zero means storage was already released.
        ObjectDisposedException.ThrowIf(System.Threading.Volatile.Read(ref _references) == 0, this);
        if (_sealed) throw new InvalidOperationException("An ordering snapshot is immutable after capture.");
        if (_stopped) return false;
        if (Count >= _maxRows) return Stop(MetadataCapacity.Rows);
        if (!Payload(value.Value, out long valueBytes, out long valueChars) || !Payload(key, out long keyBytes, out long keyChars))
        { Capacity |= MetadataCapacity.UnsupportedPayload; return false; }
        // Covers the MetadataTextKey wrapper created below.
        if (key is string) keyBytes += 64;
        LanteZo.Core.FileSystem.PrincipalOrderKey? cachedKey = null;
        bool insertKey = false;
        if (value.Value is LanteZo.Core.FileSystem.Principal principal && principalName is not null)
        {
            var name = principalName;
            // Reuses the order key built for the first row with this principal, so its name is
            // charged once.
            if (_principals is not null && _principals.TryGetValue(principal, out var existing)) cachedKey = existing.Key;
            else insertKey = true;
            // Retained characters come from the cached key or from id, authority and, if resolved,
            // the name.
            long retainedName = cachedKey?.RetainedCharacters
                ?? (long)principal.Id.Length + principal.Authority.Length
                   + (name.Status == LanteZo.Core.FileSystem.NameStatus.Resolved ? name.Name?.Length ?? 0 : 0);
            keyChars = retainedName; keyBytes = 128 + 2L * keyChars;
        }
        bool numberMiss = false;
        if (key is bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal or DateTime or TimeSpan)
        {
            // Only the first 256 distinct numeric keys are interned; later misses keep their own
            // instance.
            if (_numbers is not null && _numbers.TryGetValue(key, out var canonical)) key = canonical;
            else numberMiss = (_numbers?.Count ?? 0) < 256;
        }
        long principalNameChars = 0;
        if (insertKey && value.Value is LanteZo.Core.FileSystem.Principal capturedPrincipal)
            principalNameChars = (long)capturedPrincipal.Id.Length + capturedPrincipal.Authority.Length;
        long chars = valueChars + keyChars + (value.Detail?.Length ?? 0) + principalNameChars + (insertKey ? keyChars : 0);
        // Checked in long; with a limit of 100, 90 retained and 20 needed, the snapshot stops.
        if (chars > (long)_maxChars - _chars) return Stop(MetadataCapacity.Characters);
        var chunk = Chunk(index / ChunkSize); bool newChunk = chunk is null;
        bool newValues = value != default && chunk?.Values is null;
        // Sums a fixed entry cost, payloads, detail text, and one-time costs for a new chunk, the
        // first container, a values array, a principal entry and an intern entry. For example, the
        // first int key with a default value and no detail into an empty snapshot reserves 16 + 32
        // + 2560 + 256 + 128 + 256 = 3248 bytes.
        long reservation = 16 + valueBytes + keyBytes
                           + (value.Detail is null ? 0 : 32 + 2L * value.Detail.Length)
                           + (newChunk ? 2560 : 0)
                           + (_chunks is null && _denseChunks is null ? 256 : 0)
                           + (newValues ? 64L + 256L * 40 : 0)
                           + (insertKey ? 384L + 2 * (principalNameChars + keyChars) + (_principals is null ? 256 : 0) : 0)
                           + (numberMiss ? 128 + (_numbers is null ? 256 : 0) : 0);
        // The budget receives this snapshot's cumulative total, not just the increment.
        if (!_budget.TryReserve(this, _bytes + reservation)) return Stop(MetadataCapacity.SharedMemory);
        _bytes += reservation; _chars = (int)(_chars + chars);
        if (chunk is null)
        {
            chunk = new KeyChunk();
            // Chunk 1 goes to the dense list only after chunk 0 exists; index 1024 added before
            // 512 goes to the dictionary.
            if (index / ChunkSize == (_denseChunks?.Count ?? 0)) (_denseChunks ??= []).Add(chunk);
            else (_chunks ??= [])[index / ChunkSize] = chunk;
        }
        int slot = index % ChunkSize;
        if (chunk.Contains(slot)) throw new InvalidOperationException("Duplicate snapshot index.");
        if (value.Value is LanteZo.Core.FileSystem.Principal p && principalName is not null)
        {
            var name = principalName;
            var cached = cachedKey ?? new LanteZo.Core.FileSystem.PrincipalOrderKey(p, name,
                comparison ?? System.Globalization.CultureInfo.CurrentCulture.CompareInfo);
            key = cached;
            if (insertKey)
                (_principals ??= []).Add(p, (name.Status, cached));
        }
        else if (key is string text) key = new MetadataTextKey(text, comparison ?? System.Globalization.CultureInfo.CurrentCulture.CompareInfo);
        // Only numeric keys can set numberMiss, so the entry is the key mapped to itself.
        if (numberMiss) (_numbers ??= [])[key!] = key!;
        if (newValues) chunk.Values = new Metadata.MetadataValue[ChunkSize];
        // Key-only rows leave Values untouched, and TryValue then reports default.
        if (value != default) chunk.Values![slot] = value;
        chunk.Keys[slot] = key; chunk.Present[slot >> 6] |= 1UL << (slot & 63); Count++; return true;
    }
    /// <summary>
    /// Returns false so callers can write return Stop(...).
    /// </summary>
    bool Stop(MetadataCapacity capacity) { Capacity |= capacity; _stopped = true; return false; }
    /// <summary>
    /// After this, Key indexes _dense directly and TryAdd throws.
    /// </summary>
    public void Seal() { _dense = _denseChunks?.ToArray() ?? []; _sealed = true; }
    public System.IComparable? Key(int index)
    {
        if (index < 0) return null;
        var chunk = index >> 8;
        // For non-negative indices, >> 8 and & 255 match division and remainder by ChunkSize.
        return chunk < _dense.Length ? _dense[chunk].Keys[index & 255] : Chunk(chunk)?.Keys[index & 255];
    }
    public bool TryValue(int index, out Metadata.MetadataValue value)
    {
        var chunk = index < 0 ? null : Chunk(index / ChunkSize);
        // True whenever the slot holds a key, even if its value is default.
        int slot = index & 255; value = chunk?.Values is null ? default : chunk.Values[slot]; return chunk?.Contains(slot) == true;
    }
    KeyChunk? Chunk(int chunk)
        => chunk < (_denseChunks?.Count ?? 0) ? _denseChunks![chunk]
           : _chunks is not null && _chunks.TryGetValue(chunk, out var value) ? value : null;
    /// <summary>
    /// Throws once the owner has disposed; each lease releases its reference when disposed.
    /// </summary>
    public IDisposable Lease()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_ownerDisposed, this);
            _references++; return new SnapshotLease(this);
        }
    }
    public void Dispose()
    {
        lock (_gate)
        {
            // Repeat disposal by the owner releases nothing further.
            if (_ownerDisposed) return;
            _ownerDisposed = true; Release();
        }
    }
    void Release()
    {
        lock (_gate)
        {
            if (--_references != 0) return;
            // Runs only when the owner and every lease have released.
            _chunks = null; _denseChunks = null; _dense = []; _principals = null; _numbers = null;
            _budget.Release(this);
            _bytes = 0;
        }
    }
    public static bool CanRetain(object? value) => Payload(value, out _, out _);
    /// <summary>
    /// Costs are estimates of 32 bytes base plus 2 per character; "abc" gives 38 bytes and 3 chars,
    /// null costs nothing, and unlisted types are rejected.
    /// </summary>
    static bool Payload(object? value, out long bytes, out long chars)
    {
        chars = 0; bytes = 32;
        switch (value)
        {
            case null: bytes = 0; return true;
            case string text: chars = text.Length; bytes += 2 * chars; return true;
            case LanteZo.Core.FileSystem.Principal principal:
                chars = (long)principal.Id.Length + principal.Authority.Length; bytes += 64 + 2L * chars; return true;
            case LanteZo.Core.FileSystem.PrincipalOrderKey order:
                chars = order.RetainedCharacters;
                bytes += 96 + 2L * chars; return true;
            case MetadataTextKey key:
                chars = key.RetainedCharacters;
                bytes += 64 + 2L * chars; return true;
            case LanteZo.Core.Metadata.FileDetailsFields.Cell cell:
                // A cell is rejected if its nested key is unsupported.
                if (!Payload(cell.Key, out long childBytes, out long childChars)) return false;
                chars = (long)cell.Text.Length + cell.Explanation.Length + childChars;
                bytes = 96 + 2 * chars + childBytes; return true;
            case Version: bytes = 64; return true;
            // Fixed-size values cost only the base and retain no characters.
            case bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal
            or DateTime or DateTimeOffset or TimeSpan or UnixFileMode or (int, int): return true;
        }
        return false;
    }
    sealed class SnapshotLease(MetadataOrderSnapshot owner) : IDisposable
    {
        MetadataOrderSnapshot? _owner = owner;
        /// <summary>
        /// Exchange makes a second Dispose of the same lease a no-op.
        /// </summary>
        public void Dispose() => System.Threading.Interlocked.Exchange(ref _owner, null)?.Release();
    }
    /// <summary>
    /// Checks cancellation every 256 indices and skips null keys. An unsupported key returns false
    /// without stopping, so the loop goes on, while a stop ends it. On any exception the snapshot
    /// is disposed so its budget is returned.
    /// </summary>
    public static MetadataOrderSnapshot Capture(
        EntryStore store, int count, string id, MetadataKeyProvider input, IndexMemoryBudget budget, CancellationToken ct)
    {
        var snapshot = new MetadataOrderSnapshot(budget, 1_000_000, 16_000_000);
        try
        {
            if (input is not null)
                for (int index = 0; index < count; index++)
                {
                    if ((index & 255) == 0) ct.ThrowIfCancellationRequested();
                    var key = input(store, index, id);
                    if (key is not null && !snapshot.TryAdd(index, default, key) && snapshot.IsStopped) break;
                }
            snapshot.Seal();
            return snapshot;
        }
        catch { snapshot.Dispose(); throw; }
    }
}
