using System.Text.Json.Serialization;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Written before a mutating operation leaves the process. It records the call,
/// the source root, the path, the object's identity, the observation before the
/// change and the desired state.
/// </summary>
internal sealed record StorageJournalIntent(
    long Call,
    int SourceIndex,
    string Path,
    StorageObjectIdentity Identity,
    StorageObservation Before,
    StorageObservationState Desired)
{
    /// <summary>
    /// A scan/review EFS approval, if one was given. Null means none. Kept apart
    /// from Desired so that Desired's equality is unchanged by it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? EfsConsentId { get; init; }

    /// <summary>
    /// Like EfsConsentId, left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StorageEfsReviewedKey? EfsReviewedKey { get; init; }
}

/// <summary>
/// Written after the call ends. Call links it to the intent recorded before that call.
/// </summary>
internal sealed record StorageJournalOutcome(
    long Call,
    StorageCallDisposition Disposition,
    StorageNoCallReason? NoCallReason,
    StorageMutationResult Result);

/// <summary>
/// Outcome counts as written to the journal. Counts only.
/// </summary>
internal sealed record StorageJournalCounts(
    long Changed,
    long AlreadySatisfied,
    long Skipped,
    long Failed,
    long Uncertain,
    long NotProcessed)
{
    /// <summary>
    /// Both records take six positional longs, so arguments in the wrong order still compile and
    /// silently swap counts. Keep the order here and in ToCounts matching.
    /// </summary>
    internal static StorageJournalCounts From(StorageOutcomeCounts c) =>
        new(c.Changed, c.AlreadySatisfied, c.Skipped, c.Failed, c.Uncertain, c.NotProcessed);

    /// <summary>
    /// Inverse of From, so counts read back from the journal equal the ones that were written.
    /// </summary>
    internal StorageOutcomeCounts ToCounts() =>
        new(Changed, AlreadySatisfied, Skipped, Failed, Uncertain, NotProcessed);
}

/// <summary>
/// A root-scoped completion record.
/// </summary>
internal sealed record StorageJournalRootSummary(
    int SourceIndex,
    StorageJournalCounts Counts,
    StorageCompleteness Completeness,
    bool Changed);
