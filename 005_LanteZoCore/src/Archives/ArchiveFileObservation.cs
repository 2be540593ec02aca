/*
 * Holds a validated, immutable snapshot of one retained disk file: its content version, parent
 * identity, leaf name, metadata digest, origin, and optional member time and mode. The constructor
 * rejects malformed text, an unavailable origin and out-of-range modes. Input turns the snapshot
 * into a transform input only when both member time and mode were captured. Matches compares two
 * snapshots field by field.
 */
namespace LanteZo.Core.Archives;

/// <summary>
/// The admitted-time observation of a disk file retained for archive input or
/// replacement. This is an immutable identity and metadata witness, not a promise
/// that a later path still designates the same bytes.
/// </summary>
internal sealed record ArchiveFileObservation
{
    internal ArchiveFileObservation(ArchiveObjectVersion version, string parentIdentity, string leafName, string metadataDigest, ArchiveOriginSnapshot origin, ArchiveTimestamp? memberModified, int? memberMode)
    {
        ArgumentNullException.ThrowIfNull(version); ArgumentNullException.ThrowIfNull(origin);
        ArchiveTransactionFacts.ValidateText(parentIdentity, 4096); ArchiveTransactionFacts.ValidateText(leafName, 1024);
        ArchiveWritePolicy.ValidateDigest(metadataDigest);
        // A null mode is accepted, but a present mode must fit the nine permission bits, 0 to
        // 0x1ff, so 0x200 or -1 throws.
        if (origin.State == ArchiveOriginState.Unavailable || memberMode is < 0 or > 0x1ff) throw new ArgumentException("Incomplete retained-file observation.");
        Version = version; ParentIdentity = parentIdentity; LeafName = leafName; MetadataDigest = metadataDigest; Origin = origin; MemberModified = memberModified; MemberMode = memberMode;
    }
    internal ArchiveObjectVersion Version { get; }
    internal string ParentIdentity { get; }
    internal string LeafName { get; }
    internal string MetadataDigest { get; }
    internal ArchiveOriginSnapshot Origin { get; }
    internal ArchiveTimestamp? MemberModified { get; }
    internal int? MemberMode { get; }
    internal bool HasSparseMainStream { get; init; }
    internal int? DosAttributes { get; init; }
    internal ArchiveTransformInput Input(int id)
    {
        var modified = MemberModified; var mode = MemberMode;
        // Both captured values must be present: a null time or mode throws UnsupportedFeature
        // rather than substituting a default, and DosAttributes is passed through as captured.
        return modified.HasValue && mode.HasValue ? new(id, Version.Length, Version.Sha256, modified.Value, mode.Value, null, DosAttributes) : throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, "The captured file time or mode cannot be represented exactly by this archive input profile.");
    }
    /// <summary>
    /// The origin is compared only by its digest, and the init-only HasSparseMainStream and
    /// DosAttributes are not compared.
    /// </summary>
    internal bool Matches(ArchiveFileObservation other) => Version == other.Version && ParentIdentity == other.ParentIdentity && LeafName == other.LeafName && MetadataDigest == other.MetadataDigest && Origin.Digest == other.Origin.Digest && MemberModified == other.MemberModified && MemberMode == other.MemberMode;
}
