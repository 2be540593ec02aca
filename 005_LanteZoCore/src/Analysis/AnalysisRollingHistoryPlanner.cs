/*
 * Takes an existing rolling history, an optional incoming entry and a set of protected identities,
 * and plans which existing entries to evict so the history fits the policy's age, entry-count and
 * byte limits. Malformed input throws: more than 4096 rows or protected ids, duplicate identities,
 * empty ids or non-positive byte lengths. Outcomes set by the policy return an unchanged plan
 * instead, listing only the existing ids newest first. Eviction makes two passes over the rows,
 * oldest first: it drops expired rows, then unprotected ones until both limits hold.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>Computes the complete eviction plan without mutating its input.</summary>
public static class AnalysisRollingHistoryPlanner
{
    public static AnalysisRollingHistoryPlan Plan(
        AnalysisRollingHistoryPolicy policy,
        IReadOnlyCollection<AnalysisRollingHistoryEntry> existing,
        DateTimeOffset now,
        AnalysisRollingHistoryEntry? incoming = null,
        IReadOnlySet<Guid>? protectedInventories = null,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(existing);
        policy.Validate();
        cancellation.ThrowIfCancellationRequested();
        // The loop below re-checks the cap while enumerating, so it holds even if enumeration
        // yields more rows than Count reported.
        if (existing.Count > 4096 ||
            protectedInventories?.Count > 4096)
            throw new ArgumentException("The rolling history proposal exceeds the bounded catalog limit.");
        var rows = new List<AnalysisRollingHistoryEntry>(Math.Min(existing.Count, 4096));
        var seen = new SortedSet<Guid>();
        // UInt128 keeps the sum of up to 4096 positive byte lengths from overflowing.
        UInt128 originalBytes = 0;
        foreach (var row in existing)
        {
            cancellation.ThrowIfCancellationRequested();
            if (rows.Count >= 4096)
                throw new ArgumentException("The rolling history proposal exceeds the bounded catalog limit.");
            Validate(row);
            if (!seen.Add(row.InventoryId)) throw new ArgumentException("Rolling history has duplicate inventory identities.");
            rows.Add(row);
            originalBytes += (UInt128)row.Bytes;
        }
        if (incoming is not null)
        {
            Validate(incoming);
            // The incoming entry must be new; an id collision throws rather than replacing the
            // existing row.
            if (seen.Contains(incoming.InventoryId)) throw new ArgumentException("The incoming rolling inventory identity is already present.");
        }
        var protectedIds = new SortedSet<Guid>();
        int protectedCount = 0;
        if (protectedInventories is not null)
            foreach (var id in protectedInventories)
            {
                cancellation.ThrowIfCancellationRequested();
                // Counting inside the loop enforces the cap; SortedSet.Add returning false rejects
                // duplicates, and Guid.Empty is rejected too.
                if (++protectedCount > 4096 || id == Guid.Empty || !protectedIds.Add(id))
                    throw new ArgumentException("The protected history identities are invalid or exceed the bounded catalog limit.");
            }
        // All validation above still runs when the policy is disabled, and this path passes null
        // as the satisfied flag instead of false.
        if (!policy.Enabled) return Unchanged(AnalysisHistoryPlanState.Disabled, null);
        if (incoming is not null && incoming.Bytes > policy.MaximumBytes)
            return Unchanged(AnalysisHistoryPlanState.IncomingTooLarge, false);
        // Any timestamp after now makes ages unreliable, so nothing is planned.
        if (rows.Any(row => row.SavedUtc > now) || incoming is not null && incoming.SavedUtc > now)
            return Unchanged(AnalysisHistoryPlanState.ClockUncertain, false);
        var maximumAge = TimeSpan.FromDays(policy.MaximumAgeDays);
        // The test is >=, so with a 30-day limit an entry exactly 30 days old counts as expired.
        if (incoming is not null && now - incoming.SavedUtc >= maximumAge)
            return Unchanged(AnalysisHistoryPlanState.IncomingExpired, false);
        // Oldest first with ties broken by id, so the eviction order is deterministic.
        var candidates = rows.OrderBy(row => row.SavedUtc).ThenBy(row => row.InventoryId).ToArray();
        var proposed = ImmutableArray.CreateBuilder<AnalysisHistoryEviction>();
        var removed = new SortedSet<Guid>();
        // Count and bytes start with the incoming entry included, so limits are judged on the
        // history after insertion; incoming is never evicted because it is not a candidate.
        int count = rows.Count + (incoming is null ? 0 : 1);
        UInt128 bytes = originalBytes + (incoming is null ? 0 : (UInt128)incoming.Bytes);
        foreach (var row in candidates)
        {
            cancellation.ThrowIfCancellationRequested();
            // An expired protected row aborts the whole plan rather than being kept or evicted.
            if (now - row.SavedUtc >= maximumAge)
            {
                if (protectedIds.Contains(row.InventoryId))
                    return Unchanged(AnalysisHistoryPlanState.ProtectedEntries, false);
                Remove(row, AnalysisHistoryLimit.Age);
            }
        }
        foreach (var row in candidates)
        {
            cancellation.ThrowIfCancellationRequested();
            // Rows already removed for age or protected are skipped, and the reason flags reflect
            // the totals at that moment: with a 10-entry limit, 12 entries and bytes within limit,
            // the first eviction is flagged Count only.
            if (count <= policy.MaximumEntries && bytes <= (UInt128)policy.MaximumBytes) break;
            if (!removed.Contains(row.InventoryId) && !protectedIds.Contains(row.InventoryId))
                Remove(row, (count > policy.MaximumEntries ? AnalysisHistoryLimit.Count : AnalysisHistoryLimit.None)
                    | (bytes > (UInt128)policy.MaximumBytes ? AnalysisHistoryLimit.Bytes : AnalysisHistoryLimit.None));
        }
        // A limit still exceeded here means the protected rows plus the incoming entry alone
        // exceed it.
        if (count > policy.MaximumEntries || bytes > (UInt128)policy.MaximumBytes)
            return Unchanged(AnalysisHistoryPlanState.ProtectedEntries, false);
        var surviving = candidates.Where(row => !removed.Contains(row.InventoryId));
        var withIncoming = incoming is null ? surviving : surviving.Append(incoming);
        return new AnalysisRollingHistoryPlan(
            AnalysisHistoryPlanState.Ready,
            incoming is not null,
            [.. withIncoming.OrderByDescending(row => row.SavedUtc).ThenBy(row => row.InventoryId).Select(row => row.InventoryId)],
            proposed.ToImmutable(),
            bytes,
            true);

        // Shared by both passes; it mutates the captured removed set, eviction list, count and
        // bytes.
        void Remove(AnalysisRollingHistoryEntry row, AnalysisHistoryLimit reason)
        {
            removed.Add(row.InventoryId);
            proposed.Add(new AnalysisHistoryEviction(row.InventoryId, reason));
            count--;
            bytes -= (UInt128)row.Bytes;
        }

        // Reports existing rows only, no evictions and the original byte total.
        AnalysisRollingHistoryPlan Unchanged(
            AnalysisHistoryPlanState state,
            bool? satisfied = false) => new(
                state,
                false,
                [.. rows.OrderByDescending(row => row.SavedUtc).ThenBy(row => row.InventoryId).Select(row => row.InventoryId)],
                [],
                originalBytes,
                satisfied);
    }

    internal static void Validate(AnalysisRollingHistoryEntry row)
    {
        // Rejects a null entry, an empty id or a byte length of zero or less.
        if (row is null || row.InventoryId == Guid.Empty || row.Bytes <= 0)
            throw new ArgumentException("A rolling inventory requires a generated identity and a positive complete byte length.");
    }
}
