using LanteZo.Archives.Rar;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed record Rar5PhysicalMember(
    string Name,
    ArchiveMemberType Type,
    int Occurrence,
    long HeaderOffset,
    long DataOffset,
    long PackedLength,
    long Length,
    uint Attributes,
    int Host,
    ulong Compression,
    ArchiveTimestamp? BasicModified,
    uint? Crc32,
    Rar5RawTimes Times,
    byte[] Blake2sp,
    Rar5RawOwner Owner,
    Rar5CryptoParameters Encryption)
{
    internal ulong HeaderFlags { get; init; }
    /// <summary>Returns 0 for stored file data and a non-zero value for an encoded stream.</summary>
    internal int Method => (int)(Compression >> 7 & 7);
    internal int AlgorithmVersion => (int)(Compression & 0x3F);
    /// <summary>
    /// Numeric RAR dictionary descriptor, not the extracted output size. The base is
    /// 128 KiB shifted by a five-bit exponent. Version 1 adds a five-bit fraction counted
    /// in steps of base/32.
    /// </summary>
    internal long DictionaryBytes
    {
        get
        {
            // Stored data has no dictionary, so the descriptor bits are not read.
            if (Method == 0)
            {
                return 0;
            }

            // Bits 10-14 hold the exponent; even the largest, 31, gives 2^48, well within a long.
            long dictionary = 128L * 1024 << (int)(Compression >> 10 & 0x1F);
            if (AlgorithmVersion != 1)
            {
                return dictionary;
            }

            // Bits 15-19; other versions ignore them.
            long fraction = (long)(Compression >> 15 & 0x1F);
            // Dividing first keeps each step exact, since the base is a power of two of at least
            // 128 KiB. Exponent 0 with fraction 3 gives 131072 + 4096 * 3 = 143360.
            return dictionary + dictionary / 32 * fraction;
        }
    }

    /// <summary>FileTimeExtra owns MTime when present; the basic block is only its fallback.</summary>
    internal ArchiveTimestamp? Modified => Times?.Modified ?? BasicModified;
}

internal sealed record Rar5PhysicalCatalog(
    IReadOnlyList<Rar5PhysicalMember> Members,
    string Revision,
    long Length,
    bool HiddenNames,
    int? HeaderKdfPower)
{
    internal long RetainedHeapBytes { get; init; }
    internal ulong MainHeaderFlags { get; init; }
    internal ulong EndHeaderFlags { get; init; }
    internal ulong EncryptionHeaderFlags { get; init; }
    internal bool? HeaderPasswordCheckPresent { get; init; }
}
