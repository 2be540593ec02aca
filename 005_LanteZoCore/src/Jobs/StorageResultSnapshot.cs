/*
 * Records describing a finished storage job: per-root observations, example items with their
 * effects and problems, and an application-owned result snapshot holding counts, reasons and
 * status flags. FinalState reduces the snapshot to a single JobState using a fixed order of
 * checks.
 */
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>One example item with its storage effect and optional problem.</summary>
public sealed record StorageOutcomeExample(
    string Path,
    StorageEffect Effect,
    StorageProblem? Problem);

/// <summary>One selected storage root as observed after execution.</summary>
public sealed record StorageRootResult(
    int SourceIndex,
    StorageObjectIdentity Identity,
    StorageCompleteness Completeness,
    bool Changed);

/// <summary>Completed application-owned result.</summary>
public sealed record StorageResultSnapshot(
    StorageAction Action,
    StorageScope Scope,
    Guid ReviewRevision,
    StorageOutcomeCounts Counts)
{
    public ImmutableArray<StorageRootResult> Roots { get; init; } = ImmutableArray<StorageRootResult>.Empty;
    public ImmutableArray<StorageReasonCount> Reasons { get; init; } = ImmutableArray<StorageReasonCount>.Empty;
    public StorageCompleteness Discovery { get; init; } = StorageCompleteness.UnknownRemainder;
    public bool Canceled { get; init; }
    public bool PersistenceFault { get; init; }
    public bool ReviewPending { get; init; }
    public bool ExecutionRefused { get; init; }
    public ImmutableArray<StorageOutcomeExample> Examples { get; init; } = ImmutableArray<StorageOutcomeExample>.Empty;
    public long OmittedExamples { get; init; }
    public long AmbiguousDuplicates { get; init; }
    public bool ObservationCounts { get; init; }
    public StorageJournalPrefix DurablePrefix { get; init; }
    public string CurrentPath { get; init; }
    public DateTime? ObservedUtc { get; init; }

    /// <summary>
    /// True when any reason has a positive count or the skipped, failed, uncertain and
    /// not-processed counters sum above zero.
    /// </summary>
    public bool HasIssues => Reasons.Any(r => r.Count > 0) ||
                             Counts.Skipped + Counts.Failed + Counts.Uncertain + Counts.NotProcessed > 0;

    public JobState FinalState()
    {
        // Checked before cancellation, so a canceled job with an uncertain outcome, persistence
        // fault or pending review still reports Failed.
        if (Counts.Uncertain > 0 || PersistenceFault || ReviewPending) return JobState.Failed;
        if (Canceled) return JobState.Canceled;
        // Discovery is complete only when the overall flag and every root are Complete; an empty
        // Roots array makes it false.
        bool discovered = Discovery == StorageCompleteness.Complete && Roots.Length > 0 &&
                          Roots.All(r => r.Completeness == StorageCompleteness.Complete);
        if (discovered && !HasIssues && Counts.Successful > 0) return JobState.Completed;
        // Any success that misses the clean path lands here; for example, 3 successful and 1
        // skipped gives CompletedWithIssues.
        if (Counts.Successful > 0) return JobState.CompletedWithIssues;
        // With zero successes, failures, a refusal or an error reason give Failed; all-zero counts
        // with none of these give CompletedWithIssues.
        return Counts.Failed > 0 || ExecutionRefused || Reasons.Any(r => r.Count > 0 && r.Problem.IsError)
            ? JobState.Failed
            : JobState.CompletedWithIssues;
    }
}

/// <summary>Strong-file evidence: identity, byte length and SHA-256 hash.</summary>
public sealed record StorageEvidenceVersion(string Identity, long ByteLength, string Sha256);
