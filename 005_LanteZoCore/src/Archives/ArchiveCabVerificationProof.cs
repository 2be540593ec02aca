/*
 * Records the retained binding that two CAB images are compared against, plus an old-to-new raw
 * index map. A transform proof carries the caller's map, while a snapshot proof carries an empty
 * map with Snapshot set.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace LanteZo.Core.Archives;

/// <summary>Fact that exactly preserved/deleted ranges separate two CAB file images.</summary>
public sealed class ArchiveCabVerificationProof
{
    internal ArchiveRetainedBinding Original { get; }
    internal IReadOnlyList<(int Old, int New)> RawMap { get; }
    internal bool Snapshot { get; }

    private ArchiveCabVerificationProof(
        ArchiveRetainedBinding original,
        IReadOnlyList<(int, int)> rawMap,
        bool snapshot)
    {
        Original = original;
        // The map is copied to a new array before wrapping, so later changes to the caller's list
        // do not alter the proof.
        RawMap = Array.AsReadOnly(rawMap.ToArray());
        Snapshot = snapshot;
    }
    internal static ArchiveCabVerificationProof ForTransform(
        ArchiveRetainedBinding original,
        IReadOnlyList<(int, int)> rawMap)
    {
        ArgumentNullException.ThrowIfNull(rawMap);
        return new ArchiveCabVerificationProof(original, rawMap, snapshot: false);
    }
    internal static ArchiveCabVerificationProof ForSnapshot(ArchiveRetainedBinding snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A snapshot proof stores the snapshot binding itself as Original.
        return new ArchiveCabVerificationProof(
            snapshot,
            Array.Empty<(int, int)>(),
            snapshot: true);
    }
}
