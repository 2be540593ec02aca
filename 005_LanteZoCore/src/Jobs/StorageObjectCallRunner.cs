/*
 * Runs one native storage mutation on an object lease that is already held, and journals the
 * intent, the outcome or the fact that no call was made. Run first checks that the job's storage
 * request, the kind of lease and the journal header all agree. It then loops: observe the object,
 * refuse identity drift or states that need no call, prepare the mutation, check again, flush the
 * intent and ask the job for admission. A pause journals a not-attempted record and starts over
 * from a fresh observation. Once admitted, the action is applied, any throw or invalid identity
 * becomes Uncertain, and the result is flushed after the call. Of the three flags on each returned
 * result, the first carries cancellation, the second a journal persistence failure and the third
 * the record limit.
 */
using System.IO;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

internal static class StorageObjectCallRunner
{
    internal static StorageObjectCallResult Run(Job job,
                                                StorageTransformJournalWriter writer,
                                                int sourceIndex,
                                                IStorageObjectLease held)
    {
        // A job without a storage transform request is a programming error, so it throws instead
        // of returning a result.
        var request = job.Request.StorageTransform
                      ?? throw new InvalidOperationException("Missing storage request.");
        var efs = StorageJournalPolicy.IsEfs(request.Action);
        // Every header field must match the request, and the lease kind must match the action. For
        // example, an EFS action needs an IStorageEfsObjectLease, and EncryptEfs alone needs
        // RequiresEfsRecoveryEvidence set. sourceIndex must index the header's Roots.
        if (!Enum.IsDefined(request.Action) ||
            efs != held is IStorageEfsObjectLease ||
            writer.Header.JobId != job.Id ||
            writer.Header.Action != request.Action ||
            writer.Header.Scope != request.Scope ||
            writer.Header.ReviewRevision != request.ReviewRevision ||
            writer.Header.EfsConsent != request.EfsConsent ||
            writer.Header.RequiresEfsRecoveryEvidence !=
            (request.Action == StorageAction.EncryptEfs) ||
            sourceIndex < 0 || sourceIndex >= writer.Header.Roots.Length)
        {
            throw new InvalidOperationException("The held call does not belong to this storage approval.");
        }

        // The identity is captured once, and every later observation, prepared state and call
        // result is compared against it.
        var identity = held.Identity;
        StorageObservation before;
        StorageJournalCall call;
        StorageCallAdmission admission;
        // The loop repeats only when admission came back Paused, so each retry re-observes the
        // object and flushes a fresh intent.
        do
        {
            job.Checkpoint();
            before = held.Observe(job.Token);
            if (before.Identity != identity)
            {
                return Refused(before,
                               "held-identity-changed",
                               "The held object identity changed; this observation is not mutated.");
            }

            // NoCall settles Skipped, NotProcessed or AlreadySatisfied states without writing any
            // journal record, because no native call will follow.
            if (NoCall(before, request.Action) is { } noCall)
            {
                return new(noCall, false, false, false, null);
            }


            try
            {
                // Preparation runs under StorageExecutionRetry and returns a new observation,
                // which replaces the earlier one for every later check.
                before = StorageExecutionRetry.Run(job,
                    held.Path,
                    () => held.PrepareMutation(request.Action,
                        job.Token));
            }
            catch (StorageInspectionException skipped)
            {
                // Only the codes sharing-skipped and efs-key-skipped count as Skipped; any other
                // inspection problem is Failed. No after-observation is recorded.
                return new(new(before,
                        null,
                        skipped.Problem.Code is "sharing-skipped" or "efs-key-skipped"
                            ? StorageEffect.Skipped
                            : StorageEffect.Failed,
                        skipped.Problem),
                    false,
                    false,
                    false,
                    null);
            }
            catch (IOException error)
            {
                return new(new(before,
                        null,
                        StorageEffect.Failed,
                        Problem("preparation-failed",
                            "The held mutation handle could not be prepared: " +
                            error.Message)),
                    false,
                    false,
                    false,
                    null);
            }

            // Preparation may reopen the object, so the identity is checked again before any
            // intent is journaled.
            if (before.Identity != identity)
            {
                return Refused(before,
                               "prepared-identity-changed",
                               "Preparation returned a different physical object; no call was attempted.");
            }

            // The prepared observation may already be in the desired or an unknown state, so
            // NoCall is re-applied to it.
            if (NoCall(before, request.Action) is { } afterPreparation)
            {
                return new(afterPreparation, false, false, false, null);
            }

            try
            {
                // The intent must be durable before admission is requested. The returned call
                // links the later not-attempted or result record to this intent.
                call = writer.FlushIntent(sourceIndex,
                    held.Path,
                    before,

                    (held as IStorageEfsObjectLease)?.RecoveryApproval);
            }
            catch (StorageJournalLimitException)
            {
                // Hitting the journal record limit sets the third flag. The item counts as
                // NotProcessed and is left unchanged.
                return new(new(before,
                        before,
                        StorageEffect.NotProcessed,
                        Problem("record-limit",
                            "The storage recovery-record limit was reached; select smaller scopes.")),
                    false,
                    false,
                    true,
                    null);
            }
            catch (IOException error)
            {
                // If the intent cannot be written, no call is attempted, and the result is
                // reported as a persistence failure.
                return Persistence(new(before,
                        before,
                        StorageEffect.NotProcessed,
                        null),
                    error);
            }


            admission = job.TryAdmitStorageCall(call);
            if (admission == StorageCallAdmission.Admitted)
            {
                break;
            }

            try
            {
                // A pass that is not admitted closes its intent. Paused maps to Paused, Canceled
                // to Canceled, and anything else to AdmissionClosed.
                writer.FlushNotAttempted(call,
                    admission == StorageCallAdmission.Paused
                        ? StorageNoCallReason.Paused
                        : admission == StorageCallAdmission.Canceled
                            ? StorageNoCallReason.Canceled
                            : StorageNoCallReason.AdmissionClosed);
            }
            catch (IOException error)
            {
                return Persistence(new(before,
                        before,
                        StorageEffect.NotProcessed,
                        null),
                    error);
            }
        } while (admission == StorageCallAdmission.Paused);

        // Only Canceled or another non-admitted state reaches this point. Canceled sets the first
        // flag and uses the stopped-before-call code.
        if (admission != StorageCallAdmission.Admitted)
        {
            return new(new(before,
                    before,
                    StorageEffect.NotProcessed,
                    Problem(admission == StorageCallAdmission.Canceled
                            ? "stopped-before-call"
                            : "call-not-admitted",
                        admission == StorageCallAdmission.Canceled
                            ? "Stopped before the native call; this item was not changed."
                            : "This native call was not admitted."
                    )),
                admission == StorageCallAdmission.Canceled,
                false,
                false,
                null);
        }

        StorageMutationResult result;
        try
        {
            result = held.ApplyAdmitted(request.Action);
        }
        catch (Exception error)
        {
            // After admission the call may have run partly, so any exception is recorded as
            // Uncertain with NativeCallAttempted set rather than Failed.
            result = new(before,
                null,
                StorageEffect.Uncertain,
                Problem("admitted-call-threw",
                    "An admitted call did not return a trustworthy postcondition: " +
                    error.Message)) { NativeCallAttempted = true };
        }

        // A null result, a missing Before, or a Before or non-null After with a different identity
        // is replaced by an Uncertain result. A null After alone is accepted.
        if (result?.Before is not { } returnedBefore ||
            returnedBefore.Identity != identity ||
            result.After is { } returnedAfter && returnedAfter.Identity != identity)
        {
            result = new(before,
                null,
                StorageEffect.Uncertain,
                Problem("admitted-identity-invalid",
                    "The admitted call returned an invalid object identity; its effect remains uncertain.")) { NativeCallAttempted = true };
        }

        try
        {
            // The result record is written after the call. If it fails, the result is still
            // returned, along with the persistence flag.
            writer.FlushResult(call, result);
        }
        catch (IOException error)
        {
            return Persistence(result, error);
        }


        // The first flag reports any cancellation requested while the call ran, even though the
        // call itself completed.
        return new(result, job.IsCancellationRequested, false, false, null);
    }

    private static StorageObjectCallResult Refused(StorageObservation before,
                                                   string code,
                                                   string message)
    {
        // Identity refusals are NotProcessed with the IdentityChanged reason kind and no
        // after-observation.
        return new(new(before, null, StorageEffect.NotProcessed,
                new(StorageReasonKind.IdentityChanged, code, message, true)),
            false,
            false,
            false,
            null);
    }

    private static StorageObjectCallResult Persistence(StorageMutationResult result,
                                                       IOException error)
    {
        return new(result, false, true, false,
            Problem("storage-evidence-failed",
                "The storage result could not be saved durably: " + error.Message));
    }

    private static StorageProblem Problem(string code, string message)
    {
        // Messages longer than 2000 characters are cut. A 2500-character message keeps its first
        // 2000 characters. Every problem built here is marked TransientFailure.
        return new(StorageReasonKind.TransientFailure,
            code,
            message.Length <= 2000 ? message : message[..2000],
            true);
    }

    private static StorageMutationResult? NoCall(StorageObservation before,
                                                 StorageAction action)
    {
        // An ineligibility already on the observation wins over any state check and yields
        // Skipped.
        if (before.Ineligible is { } skipped)
        {
            return new(before, before, StorageEffect.Skipped, skipped);
        }

        var state = StorageJournalPolicy.State(action, before);
        // Any state other than None or EfsAes256 means the current state is unknown. The item is
        // then NotProcessed with an EFS or compression problem code, chosen by the action.
        if (state is not StorageObservationState.None and not StorageObservationState.EfsAes256)
        {
            return new(before,
                before,
                StorageEffect.NotProcessed,
                StorageJournalPolicy.IsEfs(action)
                    ? Problem("efs-unknown",
                        "The held EFS state could not be established.")
                    : Problem("compression-unknown",
                        "The held compression state could not be established."));
        }

        // Null means the state differs from the one the action wants, so a native call is needed.
        // A match is AlreadySatisfied.
        return state != StorageJournalPolicy.Desired(action)
            ? null
            : new(before, before, StorageEffect.AlreadySatisfied, null);
    }
}
