/*
 * Applies a reviewed list of permission targets in order, each made of components that are checked
 * and applied one after another. For each component the current object is compared against its
 * reviewed before state; a changing component is journaled as intent, rechecked until the job
 * admits the call, applied, and classified by reading the object back. Once the components stop, a
 * final read-back may decide the row verdict, which is journaled and counted on the job. The
 * results array starts as Unattempted placeholders and is published in the finally block, whether
 * the loop finishes, stops on cancellation, or rethrows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using LanteZo.Core.Permissions;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Executes the reviewed permission targets in order. Each component's intent is journaled before
/// its native call, and every result row is determined by reading the object back.
/// </summary>
internal sealed class PermissionExecutor : IJobExecutor
{
    /// <summary>
    /// The job supplies cancellation, progress counters, issues and the gate that admits each
    /// native call; the journal takes intents before calls and outcomes after them.
    /// </summary>
    private readonly Job _job;
    private readonly JobJournal _journal;
    private readonly ReviewedPermissionOperation _review;

    public PermissionExecutor(Job job, JobJournal journal, ReviewedPermissionOperation review)
    {
        _job = job; _journal = journal; _review = review;
    }

    public void Execute()
    {
        // A refusal throws before totals are added or any result is published, because this line
        // sits outside the try/finally.
        var reason = ReviewedPermissionOperation.ProcessRefusal();
        if (reason is not null) throw new InvalidOperationException(reason);
        // Every target is counted up front.
        var results = _review.Targets.Select((target, index) => new PermissionResult(
            index, target.Binding?.Identity, PermissionVerdict.Unattempted,
            ImmutableArray<PermissionComponentResult>.Empty, null)).ToArray();
        // Totals count every target once, so rows left behind by cancellation keep their
        // Unattempted placeholder in the published results.
        _job.AddTotals(results.Length, 0);

        try
        {
            // Cancellation is checked only between targets here; inside a target it surfaces as
            // OperationCanceledException from Checkpoint.
            for (int index = 0; index < _review.Targets.Length && !_job.IsCancellationRequested; index++)
            {
                var target = _review.Targets[index];
                _job.SetCurrent(target.Subject.DisplayPath);
                var components = ImmutableArray.CreateBuilder<PermissionComponentResult>(target.Components.Length);
                PermissionReadBack? items = null;
                PermissionRevision? final = null;
                try
                {
                    foreach (var component in target.Components)
                    {
                        _job.Checkpoint();
                        // A component that did not end Verified, AlreadyMatching or
                        // AppliedWithFolderDrift stops the remaining components, so the builder
                        // can hold fewer entries than target.Components.
                        if (!RunComponent(index, target, component, components)) break;
                    }
                    // NativeCall is set only on results that reached the post-call read-back in
                    // Apply, so a final read-back runs only after such a call or when every
                    // component already matched. Otherwise items and final stay null and Verdict
                    // works from the components alone.
                    if (components.Any(result => result.NativeCall is not null)
                        || (components.Count == target.Components.Length && components.All(result => result.Verdict == PermissionVerdict.AlreadyMatching)))
                    {
                        items = Observe(target, target.Final.Sections);
                        final = Revision(items, target.Final.Sections);
                    }
                    var verdict = Verdict(target, components, items, final);
                    // Read-back detail is cut to 512 characters before it is stored in the row.
                    results[index] = new PermissionResult(index, target.Binding?.Identity, verdict, components.ToImmutable(),
                        items is null ? null : LimitDetail(items.Detail));
                    // The row is journaled with both the reviewed final revision and the observed
                    // one, which is null when no read-back ran or it could not be verified.
                    _journal.PermissionObject(index, verdict, target.Final, final);
                    Count(index, verdict, target.Subject.DisplayPath);
                }
                catch (OperationCanceledException) when (_job.IsCancellationRequested)
                {
                    // With no component result yet, the placeholder row stays Unattempted and
                    // nothing is journaled or counted.
                    if (components.Count == 0) break;
                    // Only a real native call justifies a read-back; a row with only pre-call
                    // results takes its verdict from those results.
                    if (components.Any(result => result.NativeCall is not null))
                    {
                        items = Observe(target, target.Final.Sections);
                        final = Revision(items, target.Final.Sections);
                    }
                    var verdict = Verdict(target, components, items, final);
                    results[index] = new PermissionResult(index, target.Binding?.Identity, verdict, components.ToImmutable(), null);
                    _journal.PermissionObject(index, verdict, target.Final, final);
                    Count(index, verdict, target.Subject.DisplayPath);
                    // Cancellation ends the whole run, so later targets keep their placeholders.
                    break;
                }
                catch
                {
                    // Any other exception leaves the row unjournaled and uncounted but still
                    // recorded, and is rethrown; the finally block still publishes all results.
                    if (components.Any(result => result.NativeCall is not null))
                    {
                        // An exception after a native call is not a pre-dispatch failure.
                        // Preserve the observed call as uncertain.
                        results[index] = new PermissionResult(index, target.Binding?.Identity,
                            PermissionVerdict.Uncertain, components.ToImmutable(),
                            "A permissions result could not be recorded durably. Inspect the current object before reviewing another change.");
                    }
                    else
                    {
                        results[index] = new PermissionResult(index, target.Binding?.Identity,
                            PermissionVerdict.FailedBeforeChange, components.ToImmutable(), null);
                    }
                    throw;
                }
            }
        }
        finally
        {
            // Clearing the current path and publishing results happen on every exit from the loop,
            // including a rethrow.
            _job.SetCurrent(null);
            _job.RecordPermissionResults(results.ToImmutableArray());
        }
    }

    /// <summary>
    /// Returns true only when the component ended in an applied verdict, which lets Execute
    /// continue to the next component.
    /// </summary>
    private bool RunComponent(
        int index,
        ReviewedPermissionTarget target,
        ReviewedPermissionComponent component,
        ImmutableArray<PermissionComponentResult>.Builder components)
    {
        string? detail;
        var read = CheckBefore(target, component, out detail);
        if (read != PermissionReadStatus.Present)
        {
            // Nothing is journaled for this first check because no intent exists yet. Stale maps
            // to StaleBeforeChange, while Failed and Denied both map to Uncertain.
            components.Add(Result(component,
                read == PermissionReadStatus.Stale ? PermissionVerdict.StaleBeforeChange : PermissionVerdict.Uncertain,
                detail: detail ?? "The original object, authority or reviewed values could not be verified."));
            return false;
        }
        if (component.Before == component.Expected)
        {
            // This component needs no ACL operation.
            components.Add(Result(component, PermissionVerdict.AlreadyMatching, observed: component.Before.Digest));
            return true;
        }
        // The intent is durable before the last independent freshness assertion, so an app stop
        // between the assertion and the bound write is resolved by the current object, not inferred.
        var journaled = _journal.PermissionIntent(index, target, component);
        PermissionComponentResult result;
        try
        {
            PermissionComponentResult? refused = null;
            // Each pass hits the cancellation checkpoint and rereads the object, so an admitted
            // call always follows a Present read taken on that same pass.
            do
            {
                _job.Checkpoint();
                read = CheckBefore(target, component, out detail);
                if (read != PermissionReadStatus.Present)
                {
                    refused = Result(component,
                        read == PermissionReadStatus.Stale ? PermissionVerdict.StaleBeforeChange : PermissionVerdict.Uncertain,
                        detail: detail ?? "The original object, authority or reviewed values could not be verified.");
                    break;
                }
            }
            // The freshness check is repeated until the single permission call is admitted.
            while (!_job.AdmitPermissionCall());
            // A refused recheck replaces the call entirely and becomes the journaled outcome.
            result = refused ?? Apply(target, component);
        }
        catch (OperationCanceledException) when (_job.IsCancellationRequested)
        {
            // Cancellation from the checkpoint or the recheck still yields a result, so the
            // journaled intent is always paired with an outcome.
            result = Result(component, PermissionVerdict.Unattempted);
        }
        components.Add(result);
        _journal.PermissionOutcome(journaled, result);
        return Applied(result.Verdict);
    }

    /// <summary>
    /// Present is returned only when the binding or server path, the before revision and any tree
    /// source all still match the review. Other exceptions propagate to the caller.
    /// </summary>
    private PermissionReadStatus CheckBefore(
        ReviewedPermissionTarget target, ReviewedPermissionComponent component, out string? detail)
    {
        detail = null;
        try
        {
            var current = target.Mutation.CheckCurrent(component.Before.Sections, _job.Token);
            // Server-path targets are matched on the server state's target; other targets on
            // binding equality, where a missing current binding counts as Failed rather than
            // Stale.
            if (target.ServerPath is { } serverPath)
            {
                if (current.ServerState?.Target != serverPath) return PermissionReadStatus.Stale;
            }
            else
            {
                if (current.Binding is null) return PermissionReadStatus.Failed;
                if (target.Binding != current.Binding) return PermissionReadStatus.Stale;
            }
            // An unreadable revision is Failed, while a readable but different revision is Stale.
            var revision = PermissionRevision.Read(current, component.Before.Sections);
            if (revision is null) return PermissionReadStatus.Failed;
            if (revision != component.Before) return PermissionReadStatus.Stale;
            // The tree source must keep its identity, report ReadOnly exactly false (null counts
            // as stale) and still read back its reviewed revision.
            if (_review.TreeSource is { } treeSource)
            {
                var source = treeSource.Mutation.CheckCurrent(treeSource.Revision.Sections, _job.Token);
                if (source.Binding?.Identity != treeSource.Binding.Identity
                    || source.Binding.ReadOnly != false
                    || PermissionRevision.Read(source, treeSource.Revision.Sections) != treeSource.Revision)
                    return PermissionReadStatus.Stale;
            }
            return PermissionReadStatus.Present;
        }
        catch (PermissionBindingConflictException conflict)
        {
            // Only a binding conflict carries detail text; Failed and Denied let the caller fall
            // back to its default message.
            detail = LimitDetail(conflict.Message);
            return PermissionReadStatus.Stale;
        }
        catch (IOException)
        {
            return PermissionReadStatus.Failed;
        }
        catch (UnauthorizedAccessException)
        {
            return PermissionReadStatus.Denied;
        }
    }

    private PermissionComponentResult Apply(ReviewedPermissionTarget target, ReviewedPermissionComponent component)
    {
        PermissionMutationReturn? returned;
        // Any exception other than OutOfMemoryException is treated as an unknown outcome, so the
        // object is still read back rather than assumed unchanged.
        try { returned = target.Mutation.Apply(component.Change, _job.Token); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { returned = null; }
        // These three early returns carry no NativeCall, so Execute does not do a final read-back
        // for them.
        if (returned?.BindingConflict == true)
            return Result(component, PermissionVerdict.Conflict, error: returned.NativeError,
                detail: LimitDetail(returned.Detail) ?? "The original binding changed before the native write was dispatched.");
        if (returned?.CanceledBeforeChange == true)
            return Result(component, PermissionVerdict.Unattempted, detail: LimitDetail(returned.Detail));
        if (returned?.FailedWithoutDispatch == true)
            return Result(component, PermissionVerdict.FailedBeforeChange, error: returned.NativeError, detail: LimitDetail(returned.Detail));

        // Reading the union of before and expected sections lets both revisions be rebuilt from
        // one read-back.
        var items = Observe(target, component.Before.Sections | component.Expected.Sections);
        PermissionRevision? observedRevision = null;
        var verdict = PermissionVerdict.Uncertain;
        if (items is not null)
        {
            observedRevision = Revision(items, component.Expected.Sections);
            if (observedRevision == component.Expected)
            {
                verdict = items.FolderChanged ? PermissionVerdict.AppliedWithFolderDrift : PermissionVerdict.Verified;
            }
            else if (_review.Scope != PermissionScope.NativePropagation
                     && !items.Reconnected
                     && returned?.RejectedBeforeChange == true)
            {
                // Only a call that the system explicitly refused before dispatch may become the
                // concrete unchanged result. A different post-call object remains Uncertain.
                if (Revision(items, component.Before.Sections) == component.Before) verdict = PermissionVerdict.FailedBeforeChange;
            }
        }
        // This path always records component.NativeCall, even when the call threw. Read-back
        // detail is preferred over the call's own detail, and default text is added only for
        // Uncertain.
        return Result(component, verdict, component.NativeCall,
            items?.Verification ?? PermissionVerification.Unavailable,
            observed: observedRevision?.Digest,
            error: returned?.NativeError,
            detail: LimitDetail(items?.Detail ?? returned?.Detail) ??
                    (verdict == PermissionVerdict.Uncertain ? "The requested state could not be verified on the original object." : null));
    }

    /// <summary>
    /// A null read-back, or any verification other than SameObject or ServerPath, yields null. An
    /// attested revision is used only when its sections match exactly; otherwise the revision is
    /// rebuilt from the snapshot, and unreadable data yields null.
    /// </summary>
    private static PermissionRevision? Revision(PermissionReadBack? readback, PermissionSections sections)
    {
        if (readback?.Verification is not (PermissionVerification.SameObject or PermissionVerification.ServerPath))
            return null;
        if (readback.AttestedRevision is { } attested)
            return attested.Sections == sections ? attested : null;
        // Otherwise rebuild the revision from the observed snapshot for the requested sections.
        try { return PermissionRevision.Read(readback.Snapshot, sections); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// A read-back whose verification kind or identity does not match the target is kept but marked
    /// Unavailable, with FolderChanged cleared, so drift is never reported for an unproven object.
    /// A failed observation returns null.
    /// </summary>
    private static PermissionReadBack? Observe(ReviewedPermissionTarget target, PermissionSections sections)
    {
        try
        {
            var observed = target.Mutation.Observe(sections);
            if (target.ServerPath is { } serverPath
                ? observed.Verification == PermissionVerification.ServerPath
                  && observed.Snapshot.ServerState?.Target == serverPath
                : observed.Verification == PermissionVerification.SameObject
                  && observed.Snapshot.Binding?.Identity == target.Binding.Identity)
                return observed;
            return observed with { Verification = PermissionVerification.Unavailable, FolderChanged = false };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: two components, Verified then Conflict, give Partial because one applied.
    /// AlreadyMatching then Uncertain gives Uncertain, the last verdict. All applied but final
    /// differing gives Partial only when some change applied and final was read; otherwise it gives
    /// Uncertain.
    /// </summary>
    private static PermissionVerdict Verdict(
        ReviewedPermissionTarget target,
        IReadOnlyList<PermissionComponentResult> components,
        PermissionReadBack? readback,
        PermissionRevision? final)
    {
        if (components.Count == 0) return PermissionVerdict.Unattempted;
        var applied = components.Any(component =>
            component.Verdict is PermissionVerdict.Verified or PermissionVerdict.AppliedWithFolderDrift);
        // A target row is complete only when its bound final read-back proves every reviewed
        // component. A matching earlier component must not mask a native uncertainty or failure.
        if (components.Count == target.Components.Length)
        {
            if (components.All(component => Applied(component.Verdict)))
            {
                if (final != target.Final)
                    return applied && final is not null ? PermissionVerdict.Partial : PermissionVerdict.Uncertain;
                // A row whose every component already matched is a no-op.
                if (!applied) return PermissionVerdict.AlreadyMatching;
                // Folder drift seen on the final read-back or on any component is reported as such.
                return readback?.FolderChanged is true
                       || components.Any(component => component.Verdict == PermissionVerdict.AppliedWithFolderDrift)
                    ? PermissionVerdict.AppliedWithFolderDrift
                    : PermissionVerdict.Verified;
            }
        }
        if (applied)
            return PermissionVerdict.Partial;
        return components[components.Count - 1].Verdict;
    }

    /// <summary>
    /// Applied verdicts complete the root, Skipped and Unattempted are skipped, and every other
    /// verdict fails the root with an error issue. For example, StaleBeforeChange gets outcome
    /// Failed and the generic message.
    /// </summary>
    private void Count(int index, PermissionVerdict verdict, string path)
    {
        if (Applied(verdict))
        {
            _job.ItemDone();
            _job.RootCompleted(index);
            return;
        }

        if (verdict is PermissionVerdict.Skipped or PermissionVerdict.Unattempted)
        {
            _job.ItemSkipped();
            return;
        }

        _job.ItemFailed();
        _job.RootFailed(index);
        var outcome = verdict switch
        {
            PermissionVerdict.Partial => StepOutcome.PartiallyApplied,
            PermissionVerdict.Uncertain => StepOutcome.Uncertain,
            _ => StepOutcome.Failed,
        };
        _job.AddIssue(new JobIssue(IssueSeverity.Error, path,
            verdict switch
            {
                PermissionVerdict.Conflict => "The original permissions or binding changed. Review the current state before trying again.",
                PermissionVerdict.Partial => "Some components changed. Inspect the current state before reviewing a correction.",
                PermissionVerdict.Uncertain => "The final permissions could not be verified. Inspect the current state.",
                _ => "The reviewed component could not be applied.",
            },
            outcome));
    }

    /// <summary>
    /// The same set decides whether the next component runs and whether a row counts as done.
    /// </summary>
    private static bool Applied(PermissionVerdict verdict)
        => verdict is PermissionVerdict.Verified or PermissionVerdict.AlreadyMatching
           or PermissionVerdict.AppliedWithFolderDrift;

    /// <summary>
    /// Longer text is truncated to its first 512 characters.
    /// </summary>
    private static string? LimitDetail(string? detail)
        => detail is null || detail.Length <= 512 ? detail : detail[..512];

    /// <summary>
    /// The section and both reviewed digests always come from the component; the call, observed
    /// digest and error are filled in only when supplied.
    /// </summary>
    private static PermissionComponentResult Result(
        ReviewedPermissionComponent component,
        PermissionVerdict verdict,
        string? call = null,
        PermissionVerification verification = PermissionVerification.NotAttempted,
        string? observed = null,
        int? error = null,
        string? detail = null)
        => new(component.Change.Section, verdict, call, verification, component.Before.Digest, component.Expected.Digest,
            observed, error, detail);
}
