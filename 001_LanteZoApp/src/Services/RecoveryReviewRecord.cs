/*
 * Immutable record for one recovery journal entry shown for review, with init-only
 * storage-transform details beside the positional fields. Display and OpenLabel derive user-facing
 * text from these values, passing the title through Formatters.SafeName.
 */
using System.Text.Json;
using LanteZo.Core.Jobs;

namespace LanteZo.App.Services;

public sealed record RecoveryReviewRecord(
    string JournalPath, string Title, string Kind,
    DateTime CapturedUtc, string? Action, string? Report, bool ClosureConfirmed)
{
    public StorageReviewAcknowledgment? StorageAcknowledgment { get; init; }
    public string? StorageRetainedLeaf { get; init; }
    public bool StorageVerified { get; init; }
    public bool StorageEffectUncertain { get; init; }
    internal long StorageOrder { get; init; }

    /// <summary>
    /// Compares Kind ordinally against the enum member's name, not a parsed value.
    /// </summary>
    public bool IsStorage => Kind == nameof(JobKind.StorageTransform);

    /// <summary>
    /// The suffix is chosen in order: with a retained leaf, an unverified record shows
    /// "verification required" whatever its uncertainty flag; without one, an acknowledgment
    /// reports uncertainty if any reviewed flag is set; otherwise closure confirmation decides. A
    /// default CapturedUtc omits the time.
    /// </summary>
    public string Display =>
        Formatters.SafeName(Title) +
        (CapturedUtc == default ? "" : " · " + CapturedUtc.ToLocalTime().ToString("g")) +
        (StorageRetainedLeaf is null
            ? (StorageAcknowledgment is not null
                ? (StorageAcknowledgment.Reviewed.EffectUncertain ||
                   StorageAcknowledgment.Reviewed.Damaged ||
                   StorageAcknowledgment.Reviewed.LimitReached
                    ? " · Reviewed; effect remains uncertain"
                    : " · storage history acknowledged")
                : (ClosureConfirmed ? " · recovery tracking closed" : " · closure not confirmed"))
            : (!StorageVerified ? " · storage history verification required"
                : StorageEffectUncertain ? " · Reviewed; effect remains uncertain"
                : " · storage history acknowledged"));

    public string OpenLabel =>
        (IsStorage ? "Open retained storage history for " : "Open reviewed recovery report for ") +
        Formatters.SafeName(Title);
}
