/*
 * Publishes a reviewed private edit stage under a caller-chosen public filename, with a durable
 * receipt before and after the name claim, each written through a reserved manifest artifact.
 * Publish rechecks the stage, the destination space and the name review. It then writes the
 * "prepared" receipt, attempts the claim, reviews the resulting file and writes a "published" or
 * "needs-review" outcome receipt. Failures after the first receipt do not throw; they collect into
 * Issue, so the caller still gets the receipts and any observed file. The returned result owns
 * those receipts and releases them on Dispose, while a Publish that throws disposes whatever
 * receipts it already created.
 */
using System.Runtime.ExceptionServices;
using LanteZo.Core.Archives;

namespace LanteZo.Core.Edit;

/// <summary>
/// Completed or needs-review saved-copy publication with recovery receipts.
/// </summary>
internal sealed class EditSaveCopyPublicationResult : IDisposable
{
    public EditSaveCopyPublicationResult(
        ArchiveFileObservation? published,
        Exception? issue,
        IReadOnlyList<EditSaveCopyReceipt> receipts)
    {
        Published = published;
        Issue = issue;
        Receipts = receipts;
    }

    /// <summary>
    /// Non-null only when the post-claim review matched the stage's version, parent, origin,
    /// timestamp and mode under the target leaf; Issue may still be set by later receipt or final
    /// checks.
    /// </summary>
    internal ArchiveFileObservation? Published { get; }

    /// <summary>
    /// Null when every step succeeded; otherwise the first failure, or an AggregateException
    /// pairing earlier and later failures, which can nest.
    /// </summary>
    internal Exception? Issue { get; }

    /// <summary>
    /// Holds the prepared receipt first and, when it could be stored, the outcome receipt second;
    /// this result disposes them.
    /// </summary>
    internal IReadOnlyList<EditSaveCopyReceipt> Receipts { get; }

    // The new name is already durable, so destination ambiguity should not
    // also strand the stale private stage in this process.
    internal bool OutcomeRecorded => Receipts.Count == 2;

    /// <summary>
    /// Disposes every receipt even when an earlier one throws, then rethrows the first failure with
    /// its original stack trace; later failures are dropped.
    /// </summary>
    public void Dispose()
    {
        Exception? failure = null;
        foreach (EditSaveCopyReceipt receipt in Receipts)
        {
            try
            {
                receipt.Dispose();
            }
            catch (Exception error)
            {
                failure ??= error;
            }
        }

        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}

/// <summary>
/// Explicit no-replace user-chosen filename publication owned by Core writing.
/// </summary>
internal static class EditSaveCopyPublication
{
    /// <summary>
    /// Throws for validation, cancellation and review failures up to the point where the prepared
    /// receipt is durable, and returns a result from then on. A null operationNonce gets a fresh
    /// Guid, while an explicit Guid.Empty is rejected. The optional check runs at each cancellation
    /// checkpoint and may throw to stop the attempt.
    /// </summary>
    internal static EditSaveCopyPublicationResult Publish(
        EditPreparedSaveCopy prepared,
        string targetLeaf,
        IArchiveDestinationSpace destination,
        Func<Guid, int, ArchiveArtifactReservation> reserve,
        Func<ArchiveArtifactReservation, IArchiveRetainedStage> create,
        CancellationToken ct,
        Action? check = null,
        Guid? operationNonce = null)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(reserve);
        ArgumentNullException.ThrowIfNull(create);
        EditSaveCopyNames.Validate(targetLeaf);
        Cancel();
        // Recheck the exact private bytes before durable receipts; this
        // read-only scan also checkpoints against disk-full/offline.
        prepared.Review(ct);
        // The stage's file must offer the save-copy review and claim operations used below.
        if (prepared.Output.File is not IEditSaveCopyPublicationStage publication)
        {
            throw new IOException("Native saved-copy publication is unavailable.");
        }
        // Equal leaves would make the private stage the public file, and the record's Validate
        // rejects them as well.
        if (targetLeaf == prepared.Output.Reviewed.LeafName)
        {
            throw new IOException("Choose a public filename distinct from the private stage.");
        }

        prepared.ClaimPublication();
        var newName = new ArchiveSpaceEstimate(0, 131072, 0, 0, 0, 0);
        ArchiveSpaceReview space = destination.ReviewSpace(
            prepared.Output.Reviewed.ParentIdentity,
            newName,
            ct);
        // The space review must echo the same parent and estimate; any difference means the
        // destination changed between calls.
        if (space.ParentIdentity != prepared.Output.Reviewed.ParentIdentity ||
            space.Estimate != newName)
        {
            throw Changed();
        }
        space.RequireAvailable();
        EditSaveCopyNameReview review = publication.ReviewSaveCopy(
            prepared.Output.Reviewed,
            targetLeaf,
            ct);
        // Rejects a name review taken against a different stage observation or leaf.
        if (!review.Stage.Matches(prepared.Output.Reviewed) ||
            review.TargetLeaf != targetLeaf)
        {
            throw Changed();
        }

        if (operationNonce == Guid.Empty)
        {
            throw new IOException("The saved-copy attempt needs a nonempty operation nonce.");
        }
        EditSaveCopyRecord record = EditSaveCopyRecord.Prepared(
            operationNonce ?? Guid.NewGuid(),
            prepared,
            targetLeaf);
        // At most two receipts: sequence 1 for the prepared phase and sequence 2 for the outcome.
        var receipts = new List<EditSaveCopyReceipt>(2);
        var finished = false;
        try
        {
            // Attempt receipt before the name: a crash leaves only a
            // review nonce, never an untracked public file.
            receipts.Add(Store(record, ct));
            // With the attempt receipt stored, the stage and the receipt are re-reviewed between
            // checkpoints; this is the last place where cancellation aborts before the name is
            // claimed.
            Cancel();
            prepared.Review(ct);
            receipts[0].Review(ct);
            Cancel();

            ArchiveFileObservation? published = null;
            Exception? issue = null;
            try
            {
                // A claim failure is held, not thrown, because the name may exist anyway; the
                // review below decides what is recorded.
                publication.ClaimSaveCopy(review, ct);
            }
            catch (Exception error)
            {
                issue = error;
            }

            try
            {
                // Read-only postconditions, never a second receipt write:
                // no late name claim after disk-full/cancel.
                var observed =
                    publication.ReviewSavedCopy(review, CancellationToken.None);
                // Only a file carrying the stage's exact version, parent, origin digest, timestamp
                // and mode under the target leaf counts as published.
                if (observed.Version != review.Stage.Version ||
                    observed.ParentIdentity != review.Stage.ParentIdentity ||
                    observed.LeafName != targetLeaf ||
                    observed.Origin.Digest != review.Stage.Origin.Digest ||
                    observed.MemberModified != review.Stage.MemberModified ||
                    observed.MemberMode != review.Stage.MemberMode)
                {
                    throw Changed();
                }
                published = observed;
            }
            catch (Exception error)
            {
                // A second failure wraps the first in an AggregateException, so Issue can nest
                // several levels deep.
                issue = issue is null
                    ? error
                    : new AggregateException(issue, error);
            }

            // If this store fails, only one receipt remains and OutcomeRecorded is false.
            try
            {
                // A post-name cancel cannot outrank the exact outcome;
                // keep the name and leave recovery evidence.
                receipts.Add(Store(record.Outcome(published), CancellationToken.None));
            }
            catch (Exception error)
            {
                issue = issue is null
                    ? error
                    : new AggregateException(issue, error);
            }

            // Final checks run only for a matched publication; a needs-review outcome returns with
            // its Issue unchanged.
            if (published is not null)
            {
                try
                {
                    // Read-only: publication already has its durable outcome
                    // and must not be cancelled at its output.
                    foreach (EditSaveCopyReceipt receipt in receipts)
                    {
                        receipt.Review(CancellationToken.None);
                    }
                    // Exact both-receipt postcondition before the caller
                    // may drop the private stage.
                    var final = publication.ReviewSavedCopy(review, CancellationToken.None);
                    // Comparing the repeated review with the first observation catches a change
                    // between the outcome write and the return.
                    if (!final.Matches(published))
                    {
                        throw Changed();
                    }
                }
                catch (Exception error)
                {
                    issue = issue is null
                        ? error
                        : new AggregateException(issue, error);
                }
            }
            // Marking finished hands receipt ownership to the result, so the finally block leaves
            // them open.
            finished = true;
            // The spread copies the list, so the result holds its own receipt collection.
            return new EditSaveCopyPublicationResult(
                published,
                issue,
                [.. receipts]);
        }
        finally
        {
            // Reached only when an exception escapes before the return, such as a failed first
            // store or a cancellation before the claim; receipts made so far are disposed and the
            // exception propagates.
            if (!finished)
            {
                foreach (EditSaveCopyReceipt receipt in receipts)
                {
                    receipt.Dispose();
                }
            }
        }

        // Tests the token first, then the optional caller check.
        void Cancel()
        {
            ct.ThrowIfCancellationRequested();
            check?.Invoke();
        }

        // Reserves an artifact for the record's nonce and sequence, rejects a reservation that
        // does not fit this record, and writes the receipt through create, tied to the output
        // version identity.
        EditSaveCopyReceipt Store(
            EditSaveCopyRecord record,
            CancellationToken cancellation)
        {
            ArchiveArtifactReservation reservation = reserve(record.Nonce, record.Sequence);
            // The reservation must be a manifest for this nonce with the record's byte bound, in
            // the stage's parent. Its leaf must differ from the stage, the target and every
            // earlier receipt, so a receipt never lands on either file or on another receipt.
            if (reservation.Nonce != record.Nonce ||
                reservation.Kind != ArchiveArtifactKind.Manifest ||
                reservation.MaximumLength != EditSaveCopyRecord.MaximumBytes ||
                reservation.ParentIdentity != record.ParentIdentity ||
                reservation.LeafName == record.StageLeaf ||
                reservation.LeafName == record.TargetLeaf ||
                receipts.Any(receipt => receipt.Observation.LeafName == reservation.LeafName))
            {
                throw Changed();
            }
            return EditSaveCopyReceipt.Write(
                record,
                reservation,
                create,
                prepared.Output.Reviewed.Version.Identity,
                cancellation);
        }
    }

    /// <summary>
    /// Builds a new IOException on each call, so every mismatch site throws its own instance.
    /// </summary>
    private static IOException Changed() =>
        new("The saved-copy publication scope changed; keep the private edit and destination evidence for review.");
}
