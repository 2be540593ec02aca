/*
 * Records for reviewing a retained journal before cancellation: a reviewed journal and its history
 * feed a report, StorageReviewBinding.From reduces it to the fields that form the binding, and an
 * acknowledgment stores that binding with a choice and the report's leaf and evidence.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>One cancellation approval contemporaneously proven from one current retained journal.</summary>
public sealed record StorageReviewedJournal(
    Guid AssociationId,
    string DirectoryIdentity,
    string JournalLeaf,
    StorageEvidenceVersion Evidence,
    StorageHistorySnapshot History)
{
    /// <summary>
    /// Not copied by StorageReviewBinding.From, so it never affects the binding.
    /// </summary>
    public DateTime? CreatedUtc { get; init; }
}

public sealed record StorageRetainedReviewReport(
    int Version,
    Guid ReportId,
    StorageReviewedJournal Reviewed,
    DateTime ReviewedUtc,
    string ReviewText);

/// <summary>
/// Finite, whole-value cancellation bytes. Every identity and observable journal-proof field is in the
/// preimage; review time and provenance identifiers are intentionally outside it.
/// </summary>
public sealed record StorageReviewBinding(
    Guid AssociationId,
    string DirectoryIdentity,
    string JournalLeaf,
    StorageEvidenceVersion Evidence,
    Guid? JobId,
    long Sequence,
    int? JournalSchema,
    bool EffectUncertain,
    bool Damaged,
    bool LimitReached)
{
    /// <summary>
    /// An empty Prefix.JobId becomes null; a null JournalSchema falls back to
    /// StorageJournalPolicy.VersionFor(Action) when Action is set, and stays null when both are
    /// null.
    /// </summary>
    internal static StorageReviewBinding From(StorageReviewedJournal reviewed) =>
        new(reviewed.AssociationId, reviewed.DirectoryIdentity, reviewed.JournalLeaf, reviewed.Evidence,
            reviewed.History.Prefix.JobId == Guid.Empty ? null : reviewed.History.Prefix.JobId,
            reviewed.History.Prefix.Sequence,
            reviewed.History.JournalSchema ?? (reviewed.History.Action is { } action
                ? StorageJournalPolicy.VersionFor(action) : null),
            reviewed.History.EffectUncertain, reviewed.History.Damaged, reviewed.History.LimitReached);
}

/// <summary>
/// Stores the binding rather than the full history snapshot, so only the bound journal fields are
/// kept.
/// </summary>
public sealed record StorageReviewAcknowledgment(
    int Version,
    Guid AcknowledgmentId,
    Guid ReportId,
    StorageReviewChoice Choice,
    StorageReviewBinding Reviewed,
    string ReportLeaf,
    StorageEvidenceVersion ReportEvidence,
    DateTime AcknowledgedUtc)
{
    /// <summary>
    /// Excluded from JSON because it is derived from AssociationId and AcknowledgmentId under the
    /// "ack" tag.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FileName => StorageReviewNames.Published(Reviewed.AssociationId, "ack", AcknowledgmentId);
}
