namespace LanteZo.Core.Records;

/// <summary>
/// Decoded journal header of an HFS+ volume.
/// </summary>
/// <param name="BigEndian">True if the on-disk journal fields were decoded as big-endian.</param>
/// <param name="Magic">Journal header magic value.</param>
/// <param name="Endian">Journal header endian sentinel value.</param>
/// <param name="Start">Offset of the first pending byte within the journal.</param>
/// <param name="End">Offset just past the last pending byte within the journal.</param>
/// <param name="Size">Total journal size in bytes.</param>
/// <param name="BlockListHeaderSize">Byte length of the block list header.</param>
/// <param name="Checksum">Checksum stored in the journal header.</param>
/// <param name="ComputedChecksum">Checksum computed by the reader.</param>
/// <param name="HeaderSize">Bytes of journal header before the transaction area begins.</param>
/// <param name="Sequence">Journal sequence number.</param>
public sealed record HfsJournalHeader(
    bool BigEndian,
    uint Magic,
    uint Endian,
    long Start,
    long End,
    long Size,
    int BlockListHeaderSize,
    uint Checksum,
    uint ComputedChecksum,
    int HeaderSize,
    uint Sequence
)
{
    /// <summary>
    /// True when the journal header magic is <c>0x4A484452</c> ("JHDR").
    /// </summary>
    public bool OldStyle => Magic is 0x4A484452u;

    /// <summary>
    /// True when <see cref="Checksum"/> equals <see cref="ComputedChecksum"/>.
    /// </summary>
    public bool ChecksumMatches => Checksum == ComputedChecksum;

    /// <summary>True when there's at least one pending transaction (<see cref="Start"/> ≠ <see cref="End"/>).</summary>
    public bool HasTransactions => Start != End;

    /// <summary>True when the decoded offsets lie between the header size and the journal's advertised size.</summary>
    public bool InRange =>
        HeaderSize > 0 &&
        Start >= HeaderSize &&
        Start <= Size &&
        End >= HeaderSize &&
        End <= Size;

    /// <summary>Bytes outstanding in the journal between start and end, wrapping past the end of the journal back to the header.</summary>
    public long Waiting => End >= Start ? End - Start : Size - Start + (End - HeaderSize);
}

/// <summary>
/// A decoded filename from a directory index, tagged with its parent record and sequence number and a flag indicating whether it was recovered from index slack rather than the live B-tree.
/// </summary>
/// <param name="Record">Parent directory record ID.</param>
/// <param name="Sequence">Record sequence number.</param>
/// <param name="Name">The decoded <see cref="NtfsFileName"/> value.</param>
/// <param name="InSlack">Whether the name was recovered from slack space rather than the live B-tree.</param>
public sealed record IndexName(long Record, ushort Sequence, NtfsFileName Name, bool InSlack);
