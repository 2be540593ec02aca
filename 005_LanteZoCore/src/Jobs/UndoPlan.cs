using System.Text;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>Work that cannot be reversed automatically and is exposed instead of implied.</summary>
/// <remarks>RELIABILITY-AUDIT.md H12: the remainder may be sampled, but its count is never sampled.</remarks>
public sealed record UndoRemainder(string Path, string Reason);

/// <summary>The observed result of one undo step.</summary>
public sealed record UndoOutcome(UndoKind Kind, string From, string To, UndoOutcomeKind Outcome, string Reason);

/// <summary>The non-destructive plan produced from a terminal job's observed effects.</summary>
public sealed class UndoPlan
{
    private readonly IReadOnlyList<UndoStep> _steps;
    private readonly bool _hasRegistry;

    /// <summary>
    /// with-expressions copy records shallowly, so the byte arrays are cloned explicitly; steps
    /// without a registry snapshot are returned as they are.
    /// </summary>
    private static UndoStep CopyStep(UndoStep step)
    {
        var expectation = step.Registry;
        if (expectation is null) return step;
        return step with
        {
            Registry = expectation with
            {
                Expected = expectation.Expected is null
                    ? null
                    : expectation.Expected with
                    {
                        Data = (byte[])expectation.Expected.Data.Clone()
                    },
                Desired = expectation.Desired is null
                    ? null
                    : expectation.Desired with
                    {
                        Data = (byte[])expectation.Desired.Data.Clone()
                    }
            }
        };
    }

    internal UndoPlan(Guid originalId, string title, IReadOnlyList<UndoStep> steps, IReadOnlyList<UndoRemainder> remainder, long remainderCount)
    {
        OriginalId = originalId;
        OriginalTitle = title;
        // WHY: a plan is detached evidence. Registry key and byte payloads are
        // mutable value shapes, so the plan copies both its list and its registry
        // snapshots before exposing them to callers.
        _steps = Array.AsReadOnly(steps.Select(CopyStep).ToArray());
        // Computed once: without registry snapshots, Steps hands out the shared read-only list.
        _hasRegistry = _steps.Any(s => s.Registry is not null);
        Remainder = Array.AsReadOnly(remainder.ToArray());
        // May exceed Remainder.Count when only a sample is listed; ToText reports the difference.
        RemainderCount = remainderCount;
    }

    public Guid OriginalId { get; }
    public string OriginalTitle { get; }
    /// <summary>
    /// Each read allocates fresh copies when registry snapshots exist, so callers looping over it
    /// should keep one result.
    /// </summary>
    public IReadOnlyList<UndoStep> Steps => _hasRegistry
        ? Array.AsReadOnly(_steps.Select(CopyStep).ToArray()) : _steps;
    public IReadOnlyList<UndoRemainder> Remainder { get; }
    public long RemainderCount { get; }
}

/// <summary>Exclusive ownership of terminal evidence while undo is applied or journaled.</summary>
/// <remarks>The reservation keeps destinations, observed identity, and disposition
/// evidence on the job until the undo journal is known to have reached disk.</remarks>
public sealed class UndoReservation : IDisposable
{
    internal UndoReservation(Job original, UndoPlan plan)
    {
        Original = original;
        Plan = plan;
    }

    public Job Original { get; }
    public UndoPlan Plan { get; }

    /// <summary>
    /// Admission and release are decided by the original job, which holds the evidence.
    /// </summary>
    internal bool TryAdmit(Job attempt, Action admission) =>
        Original.AdmitUndo(this, attempt, admission);

    public void Dispose() => Original.ReleaseUndo(this);
}


/// <summary>
/// The report is traceable per step. Windows does not provide a transaction that
/// spans Copy, Move, recycle-bin, RSA, and Synchronize jobs over a running
/// process's whole lifetime; therefore this report distinguishes restoration from
/// explicit keeping, attempted removal, failure, and work that was never attempted.
/// </summary>
public sealed class UndoReport
{
    public UndoReport(UndoPlan plan, IReadOnlyList<UndoOutcome> outcomes, bool needsRecovery = false, string? journalPath = null)
    {
        Plan = plan;
        // Outcomes are copied, so later changes to the caller's list do not reach the report.
        Outcomes = Array.AsReadOnly(outcomes.ToArray());
        NeedsRecovery = needsRecovery;
        JournalPath = journalPath;
    }

    public UndoPlan Plan { get; }
    public IReadOnlyList<UndoOutcome> Outcomes { get; }

    /// <summary>
    /// True when the snapshot was taken while temporary-name recovery was unresolved.
    /// RELIABILITY-AUDIT.md H44: undoability is a decision frozen at job completion, so
    /// no live re-inspection can withdraw it; the report at least carries the state, in
    /// which the moment the snapshot was taken (journal path recorded below).
    /// </summary>
    public bool NeedsRecovery { get; }

    /// <summary>The rename journal path, so the snapshot can be demonstrably tied to its moment.</summary>
    public string? JournalPath { get; }

    /// <summary>
    /// Scans all outcomes on every call; Summary makes five calls.
    /// </summary>
    public int Count(UndoOutcomeKind kind) => Outcomes.Count(o => o.Outcome == kind);

    public string Summary
    {
        get
        {
            var parts = new List<string>();
            // Fixed label order with zero counts omitted: 3 restored and 1 failed gives "3
            // restored · 1 failed".
            foreach (var (kind, label) in new[] {
                (UndoOutcomeKind.Restored, "restored"),
                (UndoOutcomeKind.Removed, "removed"),
                (UndoOutcomeKind.Kept, "kept"),
                (UndoOutcomeKind.Failed, "failed"),
                (UndoOutcomeKind.NotAttempted, "not attempted")
            })
            {
                var n = Count(kind);
                if (n > 0) parts.Add($"{n:N0} {label}");
            }
            return parts.Count == 0 ? "nothing to undo" : string.Join(" · ", parts);
        }
    }

    public string ToText(Func<string, string>? display = null)
    {
        // Identity by default; display is applied to paths, titles and reasons, never to the fixed
        // wording.
        display ??= value => value;
        var text = new StringBuilder("Undo: ").AppendLine(display(Plan.OriginalTitle)).AppendLine(Summary);
        if (NeedsRecovery)
            text.AppendLine("Temporary rename items remain unresolved. Keep the journal and " +
                "review interrupted operations before changing those names.")
                .AppendLine(display(JournalPath ?? ""));
        // Failed first, then kept, not attempted, and restored or removed last; OrderBy is stable,
        // so ties keep their recorded order.
        foreach (var outcome in Outcomes.OrderBy(
            o => o.Outcome switch
            {
                UndoOutcomeKind.Failed => 0,
                UndoOutcomeKind.Kept => 1,
                UndoOutcomeKind.NotAttempted => 2,
                _ => 3
            }))
        {
            text.AppendLine(Describe(outcome, display));
        }
        if (Plan.RemainderCount > 0)
        {
            text.AppendLine()
                .AppendLine($"Effects without a recorded inverse: {Plan.RemainderCount:N0}");
            foreach (var item in Plan.Remainder)
                text.AppendLine(display(item.Path) + ": " + display(item.Reason));
            // RemainderCount 250 with 100 listed adds "150 additional irreversible effects are not
            // individually listed."
            if (Plan.RemainderCount > Plan.Remainder.Count)
                text.AppendLine(
                    $"{Plan.RemainderCount - Plan.Remainder.Count:N0} additional irreversible effects are not individually listed.");
        }
        return text.ToString();
    }

    public static string Describe(UndoOutcome outcome, Func<string, string>? display = null)
    {
        display ??= value => value;
        var from = display(outcome.From);
        var to = display(outcome.To);
        var reason = display(outcome.Reason);
        if (outcome.Outcome == UndoOutcomeKind.Restored)
        {
            // Here From is the current name and To the one restored.
            if (outcome.Kind == UndoKind.RenameBatchBack)
                return $"Renamed \"{from}\" back to \"{to}\".";
            if (outcome.Kind == UndoKind.RestoreRecycled)
                return $"Restored \"{to}\" from {RecycleText.FromDestination}.";
            return $"Restored \"{from}\" to \"{to}\".";
        }
        if (outcome.Outcome == UndoOutcomeKind.Removed)
        {
            var removed = outcome.Kind switch
            {
                UndoKind.RemoveEmptyDirectory => "Removed the created folder \"" + from + "\".",
                UndoKind.RemoveCreatedLink => $"Removed the created link \"{from}\"; its target \"{to}\" was not removed.",
                UndoKind.RemoveCreatedHardLink => $"Removed the created hard link \"{from}\"; \"{to}\" keeps the data.",
                _ => "Removed the created file \"" + from + "\".",
            };
            return removed;
        }
        // A kept outcome reads "Not undone" for KeepCreated and RenameBatchBack and "Kept" for
        // other kinds.
        var label = outcome.Outcome == UndoOutcomeKind.NotAttempted
            ? "Not attempted"
            : outcome.Outcome == UndoOutcomeKind.Failed
                ? "Failed"
                : outcome.Kind is UndoKind.KeepCreated or UndoKind.RenameBatchBack
                    ? "Not undone"
                    : "Kept";

        // A recycled item is named by its destination, as in the restored message.
        var subject = outcome.Kind == UndoKind.RestoreRecycled ? to : from;
        // The is-or pattern binds tighter than &&, so the arrow appears only for these two kinds
        // when the names differ.
        return $"{label}: \"{subject}\"" + ((from != to && outcome.Kind is UndoKind.KeepCreated or UndoKind.RenameBatchBack) ? " → \"" + to + "\"" : "") + ": " + reason;
    }

    /// <summary>
    /// Every step becomes NotAttempted with the same reason; NeedsRecovery is always false here.
    /// </summary>
    internal static UndoReport NotStarted(UndoPlan plan, string reason, string? journalPath = null) =>
        new(plan, plan.Steps.Select(s => new UndoOutcome(s.Kind, s.From, s.To, UndoOutcomeKind.NotAttempted, reason)).ToArray(), false, journalPath);
}
