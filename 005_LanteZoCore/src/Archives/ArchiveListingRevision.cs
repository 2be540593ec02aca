namespace LanteZo.Core.Archives;

/// <summary>
/// A listing revision that stands for the archive bytes a listing read, without hashing them while
/// listing. The provider that issued the token resolves it to the archive's SHA-256 when a change
/// needs it, and only while the archive is still the object it listed.
/// </summary>
internal static class ArchiveListingRevision
{
    private const string Prefix = "listing:";

    internal static bool IsToken(string? revision) =>
        revision is not null && revision.StartsWith(Prefix, StringComparison.Ordinal);

    internal static string NewToken() => Prefix + Guid.NewGuid().ToString("N");
}
