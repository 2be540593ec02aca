/*
 * Holds what was recovered about an interrupted job from its journal. JournalRecord gives lenient
 * typed reads of one journal JSON entry, and InterruptedJob carries the recovered facts plus
 * derived checks that decide whether the transfer may continue.
 */
using System.Text.Json.Nodes;

namespace LanteZo.Core.Jobs;

public sealed class JournalRecord
{
    public JournalRecord(JsonObject node) => Node = node;
    public JsonObject Node { get; }
    public string Type => Get("t") ?? string.Empty;
    /// <summary>
    /// Yields null when the key is missing, holds an object or array, or holds a value that can't
    /// be read as a string, so callers can't tell these cases apart.
    /// </summary>
    public string? Get(string key) => Node[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// A missing or non-integer "n" reads as 0, the same as an explicit step 0.
    /// </summary>
    public int Step => Node["n"] is JsonValue value && value.TryGetValue<int>(out var step) ? step : 0;
}

public sealed record InterruptedJob(string JournalPath, string Kind, string Title, DateTime CreatedUtc,
    IReadOnlyList<string> Sources, string Destination, IReadOnlyList<PendingIntent> OpenIntents,
    IReadOnlyList<string> StagingDirectories, int CompletedSteps, int SourceCount)
{
    public string? JournalId { get; init; }
    /// <summary>The journal file this job left, as cleanup admission names it.</summary>
    public string Journal => JournalPath;
    public bool ContinuationReserved { get; init; }
    public string? ContinuationChildId { get; init; }
    public string? ContinuationParentId { get; init; }
    public bool JournalDamaged { get; init; }
    public IReadOnlyList<CopyArtifactReceipt> CopyArtifacts { get; init; } = Array.Empty<CopyArtifactReceipt>();
    public bool CopyArtifactsCut { get; init; }
    public IReadOnlyList<CopyAnonymousReceipt> AnonymousCopies { get; init; } = Array.Empty<CopyAnonymousReceipt>();
    public bool AnonymousCopiesCut { get; init; }
    public IReadOnlyList<CopyDirectoryReceipt> CopyDirectories { get; init; } = Array.Empty<CopyDirectoryReceipt>();
    public bool CopyDirectoriesCut { get; init; }
    public bool CopyReceiptsInvalid { get; init; }
    public IReadOnlyList<CopyCleanupPending> CopyCleanupPending { get; init; } = Array.Empty<CopyCleanupPending>();
    public bool CopyCleanupPendingCut { get; init; }
    public bool IsReviewedLocalCopy { get; init; }
    public string? StorageJournalLeaf { get; init; }
    /// <summary>
    /// True from either the job kind or the journal path alone, so a journal whose path matches
    /// still counts even under another kind.
    /// </summary>
    public bool IsStorageTransform => Kind == "StorageTransform"
        || StorageJournalPolicy.IsCandidate(JournalPath);
    public bool HasLegacyZipRecovery => OpenIntents.Any(intent => intent.Operation == "zip-update");
    public Archives.ArchiveTransactionRecovery ArchiveTransactions { get; init; }
        = new(Array.Empty<Archives.ArchiveTransactionFacts>(), false, null);
    public IReadOnlyList<FillDirectory> FillDirectories { get; init; } = Array.Empty<FillDirectory>();
    public bool FillDirectoriesCut { get; init; }

    public string? ManifestPath { get; init; }
    /// <summary>
    /// Needs a count from 1 to 1,000,000 that matches the listed sources, unless a manifest path
    /// exists. For example, SourceCount 3 with two listed sources and no manifest is false, but
    /// true once ManifestPath is set.
    /// </summary>
    public bool SourcesKnown => SourceCount > 0 && SourceCount <= 1_000_000
        && (SourceCount == Sources.Count || ManifestPath != null);
    public RecoverableTransferIntent? TransferIntent { get; init; }
    public string? NewName { get; init; }
    public string? TransferIntentProblem { get; init; }
    public bool IsReviewedAnalysisCopy => Kind == "ReviewedAnalysisCopy";
    public bool IsPermissions => Kind == "Permissions";
    public InterruptedPermissionReview? PermissionReview { get; init; }
    public IReadOnlyList<ReviewedAnalysisCopyReceipt> ReviewedCopyReceipts { get; init; } = Array.Empty<ReviewedAnalysisCopyReceipt>();
    /// <summary>
    /// Every condition must hold. Reserved, damaged, storage-transform, reviewed-copy and
    /// permissions jobs are excluded, and a transfer intent must exist and match this job.
    /// </summary>
    public bool CanContinueTransfer => !ContinuationReserved && !JournalDamaged
        && !IsStorageTransform && !IsReviewedAnalysisCopy && !IsReviewedLocalCopy && !IsPermissions && SourcesKnown
        && TransferIntent is { } intent && intent.Matches(this);
}
