/*
 * Holds one captured state of an analysis catalog (its optional id, saved entries, unindexed
 * names, pending deletions and replacements, and a metadata byte count) plus one disposable
 * resource it owns until Dispose.
 */
namespace LanteZo.Core.Analysis;

public sealed class AnalysisCatalogSnapshot : IDisposable
{
    private IDisposable? _memory;

    internal AnalysisCatalogSnapshot(
        Guid? id,
        System.Collections.Immutable.ImmutableArray<AnalysisSavedEntry> entries,
        System.Collections.Immutable.ImmutableArray<string> unindexed,
        int metadataBytes,
        IDisposable memory,
        System.Collections.Immutable.ImmutableArray<AnalysisPendingDeletion> pending = default,
        System.Collections.Immutable.ImmutableArray<AnalysisPendingReplacement> replacements = default)
    {
        CatalogId = id;
        Entries = entries;
        UnindexedNames = unindexed;
        MetadataBytes = metadataBytes;
        _memory = memory;
        // Omitted optional arguments arrive as default arrays and are swapped for Empty, so
        // callers can enumerate both properties without checking IsDefault.
        PendingDeletions = pending.IsDefault
            ? System.Collections.Immutable.ImmutableArray<AnalysisPendingDeletion>.Empty
            : pending;
        PendingReplacements = replacements.IsDefault
            ? System.Collections.Immutable.ImmutableArray<AnalysisPendingReplacement>.Empty
            : replacements;
    }

    public Guid? CatalogId { get; }
    public System.Collections.Immutable.ImmutableArray<AnalysisSavedEntry> Entries { get; }
    public System.Collections.Immutable.ImmutableArray<string> UnindexedNames { get; }
    public System.Collections.Immutable.ImmutableArray<AnalysisPendingDeletion> PendingDeletions { get; }
    public System.Collections.Immutable.ImmutableArray<AnalysisPendingReplacement> PendingReplacements { get; }
    internal int MetadataBytes { get; }

    /// <summary>
    /// Interlocked.Exchange takes the resource and clears the field in one atomic step, so repeated
    /// or concurrent Dispose calls release it only once.
    /// </summary>
    public void Dispose() => System.Threading.Interlocked.Exchange(ref _memory, null)?.Dispose();
}
