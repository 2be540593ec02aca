/*
 * Prepares a single duplicate-content read from a captured list of read items. Select narrows the
 * chosen path ids to files that share a byte size with another chosen file and totals their bytes.
 * ReadAsync validates that scope and passes it to the injected run delegate, at most once per
 * plan. The result groups rows whose full-content proofs match on both length and SHA-256.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

internal sealed record AnalysisDuplicateReadScope(
    ImmutableArray<AnalysisPrimaryReadItem> Items,
    BigInteger Bytes,
    int WithoutSizePeer)
{
    /// <summary>
    /// A read needs at least two same-size items whose summed size is at most 8 GiB (8 × 1024³
    /// bytes); the sum is a BigInteger, so it cannot overflow.
    /// </summary>
    internal bool CanRead => Items.Length >= 2 && Bytes <= MaximumBytes;
    internal const long MaximumBytes = 8L * 1024 * 1024 * 1024;
}

internal sealed record AnalysisDuplicateReadRow(
    AnalysisPrimaryReadItem Item,
    AnalysisDuplicateReadState State,
    AnalysisPrimaryContentProof? Proof = null);

internal sealed record AnalysisDuplicateReadResult(
    SessionIdentity Identity,
    ImmutableArray<AnalysisDuplicateReadRow> Rows)
{
    /// <summary>
    /// Only rows with a Full proof count, and groups with a single row are dropped. Larger files
    /// come first, ties go to the group with the smaller lowest path id, and rows within each group
    /// are ordered by path id.
    /// </summary>
    internal ImmutableArray<ImmutableArray<AnalysisDuplicateReadRow>> Groups =>
        ImmutableCollectionsMarshal.AsImmutableArray(Rows
            .Where(row => row.Proof?.Kind == AnalysisContentEvidenceKind.Full)
            .GroupBy(row => (row.Proof!.BytesRead, row.Proof!.Sha256))
            .Where(group => group.Count() >= 2)
            .OrderByDescending(group => group.Key.BytesRead)
            .ThenBy(group => group.Min(row => row.Item.Target.PathId))
            .Select(group => group
                .OrderBy(row => row.Item.Target.PathId)
                .ToImmutableArray())
            .ToArray());
}

internal sealed class AnalysisDuplicateReadPlan
{
    private readonly Func<
        AnalysisDuplicateReadScope,
        CancellationToken,
        Task<AnalysisDuplicateReadResult>> _run;
    /// <summary>
    /// Stays 0 until a ReadAsync call passes validation, then stays 1 permanently.
    /// </summary>
    private int _used;

    public AnalysisDuplicateReadPlan(
        SessionIdentity identity,
        ImmutableArray<AnalysisPrimaryReadItem> items,
        int withoutBinding,
        Func<AnalysisDuplicateReadScope, CancellationToken, Task<AnalysisDuplicateReadResult>> run)
    {
        _run = run;
        Identity = identity;
        Items = items;
        WithoutBinding = withoutBinding;
    }

    internal SessionIdentity Identity { get; }
    internal ImmutableArray<AnalysisPrimaryReadItem> Items { get; }
    internal int WithoutBinding { get; }

    internal AnalysisDuplicateReadScope Select(ImmutableHashSet<ulong> selected)
    {
        var scoped = Items.Where(item => selected.Contains(item.Target.PathId)).ToArray();
        // Any selected id missing from Items makes the counts differ, so the read cannot run
        // against a stale review.
        if (scoped.Length != selected.Count)
            throw new InvalidOperationException(
                "The selected entries differ from the captured read review.");
        // Example: sizes 10, 10 and 20 keep the two 10-byte items (Bytes 20); the 20-byte file is
        // counted in WithoutSizePeer as 1.
        var related = scoped
            .GroupBy(item => item.Target.Bytes)
            .Where(group => group.Count() > 1)
            .SelectMany(group => group)
            .OrderBy(item => item.Target.PathId)
            .ToImmutableArray();
        return new AnalysisDuplicateReadScope(
            related,
            related.Aggregate(
                BigInteger.Zero,
                (bytes, item) => bytes + item.Target.Bytes),
            scoped.Length - related.Length);
    }

    internal Task<AnalysisDuplicateReadResult> ReadAsync(
        ImmutableHashSet<ulong> confirmed,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var scope = Select(confirmed);
        if (!scope.CanRead)
            throw new InvalidOperationException(
                "Choose at least two same-size files within the read limit.");
        // The flag is set only after the scope checks, so a rejected selection does not use up the
        // plan; a second call throws even if the first run failed.
        if (Interlocked.Exchange(ref _used, 1) != 0)
            throw new InvalidOperationException(
                "Open a new content review to confirm another read.");
        return _run(scope, cancellation);
    }
}
