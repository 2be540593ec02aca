/*
 * Checks each requested merge of a captured directory into an existing source directory and
 * collects the captured ids. Every merge must pass one combined test, and any failure throws the
 * same invalid-request error.
 */
using System.Buffers.Binary;

namespace LanteZo.Core.Archives;

/// <summary>Binds a captured directory to an existing directory member of the source archive.</summary>
internal sealed record ArchiveCapturedDirectoryMerge(
    int CapturedId,
    ArchiveMemberKey ExistingDirectory)
{
    /// <summary>
    /// Validates the merges against the source and the captured inputs and returns the captured ids they bind.
    /// </summary>
    internal static HashSet<int> Review(
        IReadOnlyList<ArchiveCapturedDirectoryMerge>? merges,
        ArchiveCapturedInputs owner,
        ArchiveAssessment source,
        IReadOnlySet<ArchiveMemberKey> sourceKeys,
        IReadOnlyDictionary<ArchiveMemberKey, ArchiveTransformEdit> edits,
        ArchiveWriteBudget budget,
        CancellationToken ct)
    {
        var count = merges?.Count ?? 0;
        // The count limit is checked before the budget is charged, so an oversized list never
        // reaches the budget.
        if (count > 100000) throw ArchiveWriteBudget.Limit();
        // Each merge costs 192 metadata bytes; 1000 merges charge 192000. A null list gives count
        // 0, still charges zero and returns an empty set.
        budget.AddMetadata(0, checked(192L * count), 0);
        var ids = new HashSet<int>();
        for (var i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var value = merges![i];
            // The key must be a directory from the source's current catalog revision, present in
            // the source keys, and not edited. Its id must be positive and known to the owner.
            // ids.Add comes last, so a repeated captured id fails the test.
            if (value is { } merge &&
                source is not null &&
                owner is not null &&
                merge.CapturedId > 0 &&
                merge.ExistingDirectory is { Type: ArchiveMemberType.Directory } directory &&
                directory.CatalogRevision == source.CatalogRevision &&
                sourceKeys.Contains(directory) &&
                !edits.ContainsKey(directory) &&
                owner.Directories.ContainsKey(merge.CapturedId) &&
                ids.Add(merge.CapturedId)) continue;
            throw new ArchiveWriteException(
                ArchiveWriteReason.InvalidRequest,
                "A directory merge must bind one captured directory to an unchanged exact " +
                "source member.");
        }
        return ids;
    }
}
