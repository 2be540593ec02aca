namespace LanteZo.Core.Archives;

/// <summary>
/// A fresh private name reserved in one held destination directory for one artifact of a
/// transaction. It bounds the artifact's length, and only its own directory may claim it, once.
/// </summary>
public sealed class ArchiveArtifactReservation
{
    private readonly IArchiveDestinationSpace owner;
    private int claimed;

    internal ArchiveArtifactReservation(IArchiveDestinationSpace owner, Guid nonce, ArchiveArtifactKind kind,
        string directoryPath, string parentIdentity, long maximumLength, string? publicParentIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);
        ArgumentException.ThrowIfNullOrEmpty(parentIdentity);
        if (nonce == Guid.Empty || !Enum.IsDefined(kind) || maximumLength < 0)
            throw new ArgumentException("Invalid archive artifact reservation.");
        this.owner = owner;
        Nonce = nonce;
        Kind = kind;
        ParentIdentity = parentIdentity;
        PublicParentIdentity = publicParentIdentity;
        MaximumLength = maximumLength;
        // Each reservation gets its own random leaf, so several artifacts of one kind and one
        // transaction never share a name.
        LeafName = FormattableString.Invariant(
            $".lantezo-artifact-{nonce:N}-{kind.ToString().ToLowerInvariant()}-{Guid.NewGuid():N}.tmp");
        Path = System.IO.Path.Combine(directoryPath, LeafName);
    }

    public Guid Nonce { get; }
    public ArchiveArtifactKind Kind { get; }
    public string LeafName { get; }
    public string Path { get; }
    /// <summary>The identity of the directory the artifact is created in.</summary>
    public string ParentIdentity { get; }
    /// <summary>The identity of the public folder that holds a private stage directory, if any.</summary>
    public string? PublicParentIdentity { get; }
    public long MaximumLength { get; }

    /// <summary>Reviews the free space of the reserved directory for this write.</summary>
    internal ArchiveSpaceReview ReviewSpace(ArchiveSpaceEstimate estimate, CancellationToken ct) =>
        owner.ReviewSpace(ParentIdentity, estimate, ct);

    /// <summary>Claims the name for its own directory; a second claim or another directory throws.</summary>
    internal void Claim(IArchiveDestinationSpace directory)
    {
        if (!ReferenceEquals(directory, owner))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "The artifact reservation belongs to another destination directory.");
        if (Interlocked.Exchange(ref claimed, 1) != 0)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "The artifact reservation was already used.");
    }
}
