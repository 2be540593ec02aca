/*
 * Records each visited storage object once per ledger, keyed by its volume and native object id,
 * and tracks it through admit, settle and close. Admit hashes the key into a fixed table of 65,536
 * chained buckets and either returns an existing record's index as a receipt or appends a new
 * record to fixed-size chunks. Settle, Close and Read then address that record by receipt. Settle
 * must come before Close, and each runs once per record. ObserveUnbound and every non-Limit Admit,
 * duplicates included, draw on one observation limit, while an estimate of retained bytes is
 * capped separately.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

sealed class StorageVisitLedger
{
    internal const int ObservationLimit = 1_000_000;
    internal const long ByteLimit = 64L * 1024 * 1024;
    private const int ChunkSize = 1024;
    private const int BucketCount = 1 << 16;
    private const int ArrayOverhead = 32;
    /// <summary>
    /// Each bucket holds the head record's index plus one, so zero marks an empty bucket.
    /// </summary>
    private readonly int[] _buckets;
    private readonly int _limit;
    private readonly long _byteLimit;
    private long _bytes;
    private int _count;
    private int _observations;
    internal int Count => _count;
    internal int Observations => _observations;
    internal long RetainedBytes => _bytes;

    internal StorageVisitLedger(int limit = ObservationLimit, long byteLimit = ByteLimit)
    {
        if (limit is < 1 or > ObservationLimit || byteLimit is < 1 or > ByteLimit)
            throw new ArgumentOutOfRangeException(nameof(limit));
        _limit = limit;
        _byteLimit = byteLimit;
        // With the defaults this is 4 × 65,536 + 32 + 1,024 × 32 = 294,944 bytes, charged before
        // any record exists.
        var fixedBytes = sizeof(int) * (long)BucketCount + ArrayOverhead + ChunkSize * ArrayOverhead;
        if (fixedBytes > byteLimit) throw new ArgumentOutOfRangeException(nameof(byteLimit), "The ledger needs its fixed bucket and owner capacity.");
        _buckets = new int[BucketCount];
        _bytes = fixedBytes;
    }

    internal bool ObserveUnbound()
    {
        // Consumes an observation without retaining anything; false once the shared limit is
        // reached.
        if (_observations == _limit) return false;
        _observations++;
        return true;
    }

    // Admission fixes one already-held owner set to an observation. Closed indexes remain constant until the ledger goes away.
    internal StorageVisitAdmission Admit(StorageObjectIdentity identity, ulong owners, out int receipt)
    {
        Validate(identity);
        if (owners == 0) throw new ArgumentOutOfRangeException(nameof(owners));
        // Every Limit result leaves receipt at -1, and the checks run before any state is changed.
        receipt = -1;
        if (_observations == _limit) return StorageVisitAdmission.Limit;
        var volume = new Volume(identity.Volume, identity.VolumeBinding);
        var volumeIndex = _volumes.IndexOf(volume);
        var existingVolume = volumeIndex >= 0;
        if (!existingVolume) volumeIndex = _volumes.Count;
        // Only a 32-character uppercase hex id is stored as a Guid; lowercase hex or any other
        // form is kept as an opaque string with a default Guid, so the two spellings of one id are
        // different keys.
        var compact = identity.ObjectId.Length == 2 * (sizeof(long) + sizeof(ulong)) && identity.ObjectId.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F') && Guid.TryParseExact(identity.ObjectId, "N", out _);
        var id = compact ? Guid.ParseExact(identity.ObjectId, "N") : default;
        var key = new Key(id, compact ? null : identity.ObjectId, volumeIndex);
        var hash = Hash(key);
        var bucket = hash & (BucketCount - 1);
        // The cursor is an index plus one; zero ends the chain.
        for (var cursor = _buckets[bucket]; cursor != 0; )
        {
            var candidate = cursor - 1;
            ref var record = ref At(candidate);
            if (record.Hash == hash && record.Key == key)
            {
                receipt = candidate;
                // A duplicate still counts as an observation but adds no bytes and returns the
                // first record's receipt.
                _observations++;
                return record.Live ? StorageVisitAdmission.LiveDuplicate : StorageVisitAdmission.ClosedDuplicate;
            }
            cursor = record.Next;
        }
        // Estimated cost: the opaque string, a first-seen volume with its binding, and a whole new
        // chunk when _count is a multiple of 1,024.
        var additional = compact ? 0L : StringBytes(identity.ObjectId);
        if (!existingVolume) additional += ArrayOverhead + (identity.VolumeBinding is null ? 0L : StringBytes(identity.VolumeBinding));
        var newChunk = _count % ChunkSize == 0;
        if (newChunk) additional += ArrayOverhead + Unsafe.SizeOf<Record>() * (long)ChunkSize;
        // Subtracting from the limit instead of adding to _bytes avoids overflow; a 65th distinct
        // volume is also refused.
        if (_bytes > _byteLimit - additional || !existingVolume && _volumes.Count == 64) return StorageVisitAdmission.Limit;
        if (!existingVolume) _volumes.Add(volume);
        if (newChunk) _chunks.Add(new Record[ChunkSize]);
        receipt = _count++;
        _observations++;
        // The new record becomes the bucket head, and Next keeps the previous head, still encoded
        // as index plus one.
        At(receipt) = new()
        {
            Key = key,
            Owners = owners,
            Hash = hash,
            Next = _buckets[bucket],
            Live = true
        };
        _buckets[bucket] = receipt + 1;
        _bytes += additional;
        return StorageVisitAdmission.New;
    }

    // Effect settlement happens once while owners are still held; costs are observations, not sizes.
    internal void Settle(int receipt, StorageEffect effect)
    {
        if (!Enum.IsDefined(effect)) throw new ArgumentOutOfRangeException(nameof(effect));
        ref var record = ref Require(receipt);
        // A record must be live and unsettled, so a second Settle or a Settle after Close throws.
        if (!record.Live || record.Effect is not null) throw new InvalidOperationException("Settle each admitted observation once while its held owner is live.");
        record.Effect = effect;
    }

    internal void Close(int receipt, bool subtreeComplete)
    {
        ref var record = ref Require(receipt);
        // Close needs a prior Settle and works only once, since it clears Live.
        if (!record.Live || record.Effect is null) throw new InvalidOperationException("Retire each settled held observation once.");
        record.Complete = subtreeComplete;
        record.Live = false;
    }

    internal StorageVisitState Read(int receipt)
    {
        ref readonly var record = ref Require(receipt);
        return new(record.Owners, record.Effect, record.Live, record.Complete);
    }

    /// <summary>
    /// Chunks are never resized, so index 1,500 always maps to chunk 1, slot 476.
    /// </summary>
    private ref Record At(int index) => ref _chunks[index / ChunkSize][index % ChunkSize];
    private ref Record Require(int index)
    {
        // The unsigned cast also rejects negative receipts such as the -1 from a Limit result.
        if ((uint)index >= _count) throw new ArgumentOutOfRangeException(nameof(index));
        return ref At(index);
    }
    /// <summary>
    /// Rounds a string's estimated size up to 8 bytes, e.g. length 5 gives 24 + 10 = 34, stored as
    /// 40.
    /// </summary>
    private static long StringBytes(string text) => ((24L + 2L * text.Length) + 7) & ~7L;
    private static int Hash(Key key)
    {
        Span<byte> bytes = stackalloc byte[sizeof(long) + sizeof(ulong)];
        key.Id.TryWriteBytes(bytes);
        // Both 64-bit halves of the Guid, the volume index and any opaque string's ordinal hash
        // are each passed through Mix and XOR-combined.
        var hash = Mix(BinaryPrimitives.ReadUInt64LittleEndian(bytes));
        hash ^= Mix(BinaryPrimitives.ReadUInt64LittleEndian(bytes[sizeof(ulong)..]) + 0x9E3779B97F4A7C15UL);
        hash ^= Mix((uint)key.Volume);
        if (key.OpaqueId is not null) hash ^= Mix((uint)StringComparer.Ordinal.GetHashCode(key.OpaqueId));
        // Folds the upper 32 bits into the lower ones before masking to a non-negative int.
        hash ^= hash >> ArrayOverhead;
        return (int)(hash & 0x7FFFFFFF);
    }
    /// <summary>
    /// The SplitMix64 finalizer, spreading input bits across the whole 64-bit result.
    /// </summary>
    private static ulong Mix(ulong value)
    {
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }
    private static void Validate(StorageObjectIdentity identity)
    {
        // Ids must be 1 to 256 characters and a binding at most 128; a null binding is allowed.
        if (identity is null || string.IsNullOrEmpty(identity.ObjectId) || identity.ObjectId.Length > 256 || identity.VolumeBinding is { Length: > 128 })
        throw new ArgumentException("A visited object needs its bounded native identity.", nameof(identity));
    }

    private struct Record
    {
        internal Key Key;
        internal ulong Owners;
        internal int Hash;
        internal int Next;
        /// <summary>
        /// Null until Settle; Close requires it to be set.
        /// </summary>
        internal StorageEffect? Effect;
        internal bool Live;
        internal bool Complete;
    }

    private readonly record struct Volume(ulong Serial, string? Binding);
    private readonly record struct Key(Guid Id, string? OpaqueId, int Volume);
    private readonly List<Record[]> _chunks = [];
    private readonly List<Volume> _volumes = [];
}
