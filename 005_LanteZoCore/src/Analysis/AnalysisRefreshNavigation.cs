/*
 * Carries a selection from one analysis refresh to the next by finding the single node in the
 * newer result that is the same observed object. Map works on an in-memory tree and snapshot keyed
 * by string, and MapAsync works on leased datasets read by path id. Both need the same session and
 * an epoch exactly one higher, a unique matching root, matching identity and creation time, and an
 * identical name chain. Any ambiguity or missing data gives null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.Core.Analysis;

public static class AnalysisRefreshNavigation
{
    /// <summary>
    /// Returns the new key for the node named by the old key, or null when there is no unambiguous
    /// counterpart; "scope" passes through once the refresh check holds.
    /// </summary>
    public static string? Map(AnalysisTree previous, AnalysisSnapshot current, string key)
    {
        // Only a direct successor of the same session is mapped, so a different session or an
        // epoch gap of two gives null.
        if (current.Identity.SessionId != previous.Snapshot.Identity.SessionId ||
            current.Identity.Epoch != previous.Snapshot.Identity.Epoch + 1) return null;
        if (key == "scope") return key;
        if (previous.Items.GetValueOrDefault(key)?.NodeId is not { } oldId) return null;
        var oldSnapshot = previous.Snapshot; var oldNodes = oldSnapshot.Nodes.ToDictionary(n => n.Id); var newNodes = current.Nodes.ToDictionary(n => n.Id);
        // Nodes without an observed identity or a complete creation time cannot be matched, so
        // they map to nothing.
        if (!oldNodes.TryGetValue(oldId, out var old) || old.ObservedIdentity is null || old.Times?.CreatedUtc is null || old.Times.CreatedPrecisionTicks is null) return null;
        var oldRoot = oldSnapshot.Roots.FirstOrDefault(r => r.Id == old.RootId); if (oldRoot?.SourceIdentity is null || oldRoot.ObservedObjectIdentity is null) return null;
        // The old root must reappear as exactly one root with the same scheme, source, locator,
        // object identity and name rules.
        var candidates = current.Roots.Where(r => r.Scheme == oldRoot.Scheme && r.SourceIdentity == oldRoot.SourceIdentity && r.CanonicalLocator == oldRoot.CanonicalLocator && r.ObservedObjectIdentity == oldRoot.ObservedObjectIdentity && r.NameRules == oldRoot.NameRules).ToArray();
        if (candidates.Length != 1) return null; AnalysisNode? found = null;
        foreach (var node in current.Nodes.Where(n => n.RootId == candidates[0].Id && n.ObservedIdentity == old.ObservedIdentity && n.Kind == old.Kind && n.Times?.CreatedUtc == old.Times.CreatedUtc && n.Times?.CreatedPrecisionTicks == old.Times.CreatedPrecisionTicks && SamePath(old, n)))
        {
            // A second node passing every test makes the match ambiguous, so null is returned
            // rather than picking one.
            if (found is not null) return null; found = node;
        }
        return found is null ? null : AnalysisTree.Key(found.Id);
        // Walks both ancestor chains in step, comparing name, encoding and raw bytes at each
        // level, with old parents looked up in the old snapshot and new parents in the current
        // one. Both chains must reach ParentId 0 together, and chains deeper than 257 levels count
        // as different.
        bool SamePath(AnalysisNode a, AnalysisNode b)
        {
            for (var guard = 0; guard <= 256; guard++)
            {
                if (a.Name != b.Name || a.NameEncoding != b.NameEncoding || !a.RawName.AsSpan().SequenceEqual(b.RawName.AsSpan())) return false;
                if (a.ParentId == 0 || b.ParentId == 0) return a.ParentId == b.ParentId;
                if (!oldNodes.TryGetValue(a.ParentId, out a!) || !newNodes.TryGetValue(b.ParentId, out b!)) return false;
            }
            return false;
        }
    }

    public static async Task<ulong?> MapAsync(AnalysisDatasetLease previous, AnalysisDatasetLease current, ulong path, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(previous); ArgumentNullException.ThrowIfNull(current); cancellation.ThrowIfCancellationRequested();
        var oldDataset = previous.Descriptor; var newDataset = current.Descriptor;
        if (oldDataset.Identity.SessionId != newDataset.Identity.SessionId || newDataset.Identity.Epoch != oldDataset.Identity.Epoch + 1) return null;
        if (path == 0) return 0;
        // Both leases stay retained until the method returns, so reads from either dataset remain
        // valid.
        await using var retainedOld = await previous.RetainAsync(cancellation).ConfigureAwait(false);
        await using var retainedNew = await current.RetainAsync(cancellation).ConfigureAwait(false);
        var selected = await retainedOld.ReadPathAsync(path, cancellation).ConfigureAwait(false);
        if (selected.ObservedIdentity is null || selected.Times?.CreatedUtc is null || selected.Times.CreatedPrecisionTicks is null)
            return null;
        var oldRoot = oldDataset.Roots.SingleOrDefault(r => r.Id == selected.RootId); if (oldRoot?.SourceIdentity is null || oldRoot.ObservedObjectIdentity is null) return null;
        var candidateIndex = -1;
        for (var i = 0; i < newDataset.Roots.Length; i++)
        {
            var r = newDataset.Roots[i];
            if (r.Scheme != oldRoot.Scheme || r.CanonicalLocator != oldRoot.CanonicalLocator || r.SourceIdentity != oldRoot.SourceIdentity ||
                r.ObservedObjectIdentity != oldRoot.ObservedObjectIdentity || r.NameRules != oldRoot.NameRules) continue;
            if (candidateIndex != -1) return null; candidateIndex = i;
        }
        if (candidateIndex == -1) return null;
        var chain = new List<AnalysisPathMetadata>();
        long bytes = 0;
        for (var level = selected;;)
        {
            cancellation.ThrowIfCancellationRequested();
            // Each level costs 256 plus two per name character plus its raw length, so a
            // 4-character name with 4 raw bytes costs 268.
            bytes = checked(bytes + 256 + level.Name.Length * 2L + level.RawName.Length);
            // Gives up if an ancestor lies under another root, more than 257 levels pile up, or
            // the total exceeds 256 KiB.
            if (level.RootId != selected.RootId || chain.Count > 256 || bytes > 256 * 1024) return null;
            chain.Add(level);
            if (level.ParentId == 0) break;
            level = await retainedOld.ReadPathAsync(level.ParentId, cancellation).ConfigureAwait(false);
        }
        ulong parent = 0; AnalysisPathMetadata? candidate = null;
        // Replays the chain from the top ancestor downward in the new dataset, starting under
        // parent 0.
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            candidate = await retainedNew.FindRefreshChildAsync(candidateIndex, parent, chain[i], cancellation).ConfigureAwait(false);
            if (candidate is null) return null; parent = candidate.Id;
        }
        // The resolved node must still match the selection's kind, identity and creation time, not
        // only its path.
        return candidate is not null && candidate.Kind == selected.Kind && candidate.ObservedIdentity == selected.ObservedIdentity &&
               candidate.Times?.CreatedUtc == selected.Times.CreatedUtc && candidate.Times?.CreatedPrecisionTicks == selected.Times.CreatedPrecisionTicks
            ? candidate.Id : null;
    }
}
