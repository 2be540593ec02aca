using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>
/// Creates the private stage of a journaled transaction: the reservation is journaled before
/// anything exists, and the created object's identity is journaled before any byte is written.
/// </summary>
internal static class ArchiveJournaledStage
{
    internal static T Create<T>(JobJournal journal, ArchiveTransactionFacts facts,
        ArchiveArtifactReservation reservation, Func<ArchiveArtifactReservation, T> create, CancellationToken ct)
        where T : class, IArchiveRetainedStage
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(reservation);
        ArgumentNullException.ThrowIfNull(create);
        ct.ThrowIfCancellationRequested();
        if (facts.Phase != ArchiveTransactionPhase.Reserved || facts.Sequence != 1 || facts.StageIdentity is not null
            || reservation.Kind != ArchiveArtifactKind.Stage || reservation.Nonce != facts.Nonce
            || reservation.Path != facts.StagePath || reservation.ParentIdentity != facts.ParentIdentity
            || reservation.MaximumLength != facts.StageMaximumLength)
            throw new ArgumentException("The native stage creation differs from its durable reservation.");
        // The reservation is durable before the stage exists, so a crash leaves a recorded name.
        journal.ArchiveTransaction(facts);
        T? stage = null;
        try
        {
            stage = create(reservation);
            string identity = stage.ReviewCreation(reservation, ct);
            if (identity != stage.ObjectIdentity) throw Changed();
            journal.ArchiveTransaction(facts.BindCreatedStage(identity));
            return stage;
        }
        catch
        {
            journal.RequirePreparationReview();
            if (stage is not null)
            {
                try { stage.StopWrites(); }
                finally { stage.Dispose(); }
            }
            throw;
        }
    }

    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.NeedsReview,
        "The private archive stage is not the reserved object; retain its transaction artifacts for review.");
}
