/*
 * Holds one directory observation and checks its parts when it is built: parent and leaf text
 * lengths, digest formats, an available origin, and a mode limited to the low nine bits. The
 * version combines the identity with a zero length and the empty SHA-256 evidence value. Matches
 * compares two observations field by field, but only the origin's digest.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

/// <summary>One review-stable directory observation with its catalog metadata and origin.</summary>
internal sealed record ArchiveDirectoryObservation
{
    internal ArchiveDirectoryObservation(
        string identity,
        string parentIdentity,
        string leafName,
        string metadataDigest,
        ArchiveOriginSnapshot origin,
        ArchiveTimestamp modified,
        int mode,
        string? removalMetadataDigest = null)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArchiveTransactionFacts.ValidateText(parentIdentity, 4096);
        ArchiveTransactionFacts.ValidateText(leafName, 1024);
        ArchiveWritePolicy.ValidateDigest(metadataDigest);
        if (removalMetadataDigest is not null) ArchiveWritePolicy.ValidateDigest(removalMetadataDigest);
        // Any mode bit above the low nine fails: 0x1ED passes, but 0x41ED or any negative mode
        // throws.
        if (origin.State == ArchiveOriginState.Unavailable ||
            (mode & ~0x1FF) != 0)
            throw new ArchiveWriteException(
                ArchiveWriteReason.UnsupportedFeature,
                "The folder's metadata or origin could not be captured.");
        // Every directory version uses length 0 and the empty digest, so two versions differ only
        // by identity.
        Version = new ArchiveObjectVersion(
            identity,
            0,
            ArchiveOriginEvidenceRecord.EmptySha256);
        ParentIdentity = parentIdentity;
        LeafName = leafName;
        MetadataDigest = metadataDigest;
        Origin = origin;
        Modified = modified;
        Mode = mode;
        RemovalMetadataDigest = removalMetadataDigest;
    }

    internal ArchiveObjectVersion Version { get; }
    internal string ParentIdentity { get; }
    internal string LeafName { get; }
    internal string MetadataDigest { get; }
    internal ArchiveOriginSnapshot Origin { get; }
    internal ArchiveTimestamp Modified { get; }
    internal int Mode { get; }
    internal string? RemovalMetadataDigest { get; }

    /// <summary>
    /// Unlike the record's own equality, which compares the whole Origin, this checks only
    /// Origin.Digest. Two observations whose origins differ in other fields still match.
    /// </summary>
    internal bool Matches(ArchiveDirectoryObservation other) =>
        Version == other.Version &&
        ParentIdentity == other.ParentIdentity &&
        LeafName == other.LeafName &&
        MetadataDigest == other.MetadataDigest &&
        Origin.Digest == other.Origin.Digest &&
        Modified == other.Modified &&
        Mode == other.Mode &&
        RemovalMetadataDigest == other.RemovalMetadataDigest;
}
