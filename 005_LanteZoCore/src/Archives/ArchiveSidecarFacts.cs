/*
 * Holds what is reserved for one durable archive sidecar: its role, path and byte bound, plus an
 * identity and sealed version that are filled in later. The constructor checks every fact, and the
 * Bind methods return new copies that record the identity and then the version. AdvancesFrom
 * checks that a later copy changed no fixed fact and counts the newly recorded ones.
 */
namespace LanteZo.Core.Archives;

/// <summary>All sealed, permission-owned state merged before a durable archive sidecar becomes clean.</summary>
public sealed record ArchiveSidecarFacts
{
    public ArchiveSidecarRole Role { get; }
    public string Path { get; }
    public long MaximumLength { get; }
    public string Identity { get; }
    public ArchiveObjectVersion Version { get; }
    public int? OriginSources { get; }

    public ArchiveSidecarFacts(
        ArchiveSidecarRole role, string path, long maximumLength, string identity = null, ArchiveObjectVersion version = null, int? originSources = null)
    {
        // The byte bound must lie between 0 and 134217728 inclusive.
        if (!Enum.IsDefined(role) || maximumLength is < 0 or > 134217728)
            throw new ArgumentException("Invalid archive sidecar role or byte bound.");
        ArchiveTransactionFacts.ValidatePath(path);
        if (identity is not null) ArchiveTransactionFacts.ValidateText(identity, 4096);
        // A version must belong to the recorded identity and fit within the byte bound.
        if (version is not null &&
            (version.Identity != identity || version.Length > maximumLength))
            throw new ArgumentException("The sidecar version differs from its reserved object or byte bound.");
        // OriginEvidence requires a count from 0 to 100001 and rejects null; every other role
        // requires null.
        if (role == ArchiveSidecarRole.OriginEvidence ? originSources is not >= 0 or > 100001 : originSources is not null)
            throw new ArgumentException("The sidecar source count differs from its role.");
        (Role, Path, MaximumLength, Identity, Version, OriginSources) =
            (role, path, maximumLength, identity, version, originSources);
    }

    internal ArchiveSidecarFacts BindIdentity(string identity)
    {
        if (Identity is not null) throw new InvalidOperationException("The sidecar identity was already recorded.");
        // The version is cleared, so binding an identity always leaves the sidecar awaiting its
        // version.
        return new(Role, Path, MaximumLength, identity, null, OriginSources);
    }

    internal ArchiveSidecarFacts BindVersion(ArchiveObjectVersion version)
    {
        // The version can be bound only after an identity and only once.
        if (Identity is null || Version is not null) throw new InvalidOperationException("The sidecar is not awaiting its sealed version.");
        return new(Role, Path, MaximumLength, Identity, version, OriginSources);
    }
    internal int AdvancesFrom(ArchiveSidecarFacts previous)
    {
        // An identity or version already recorded must be kept unchanged.
        if (Role != previous.Role || Path != previous.Path || MaximumLength != previous.MaximumLength ||
            OriginSources != previous.OriginSources || previous.Identity is not null && Identity != previous.Identity ||
            previous.Version is not null && Version != previous.Version) throw new ArgumentException("An archive sidecar reservation changed or lost evidence.");
        // Returns 0, 1 or 2: a previous copy with neither fact against one holding both yields 2.
        return (previous.Identity is null && Identity is not null ? 1 : 0) + (previous.Version is null && Version is not null ? 1 : 0);
    }
}
