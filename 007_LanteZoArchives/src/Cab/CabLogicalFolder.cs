using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Cab;

// Retained physical-folder state independent of directory-record buffers.
internal sealed class CabLogicalFolder
{
    // Estimated metadata retained per folder.
    internal const int RetainedBytes = 48;

    /// <summary>
    /// MissingStart is fixed here, while MissingEnd stays settable and can be marked after
    /// construction.
    /// </summary>
    public CabLogicalFolder(int number, bool missingStart)
    {
        Number = number;
        MissingStart = missingStart;
    }

    // Zero-based cabinet folder number.
    internal int Number { get; }

    // Folder is reachable from a preceding cabinet.
    internal bool MissingStart { get; }

    // Trailing extension for a coalesced chain begins in a successor.
    internal bool MissingEnd { get; set; }

    // Common compression identity across validated runs.
    internal ushort Compression
    {
        // Runs share one compression, so only the first is read. Reading this before any runs are
        // assigned throws.
        get { return Runs[0].TypeCompress; }
    }

    // Validated runs in decoder order.
    internal ArraySegment<CabPhysicalRun> Runs { get; set; }

    // Bytes required by the largest assigned logical run.
    internal long Needed { get; set; }
}

// Immutable pairing of one CAB member with its final retained physical folder state.
internal readonly record struct CabLogicalMember(
    CabFileEntry Entry,
    CabLogicalFolder Folder,
    bool SetUnavailable,
    long PackedSize);
