/*
 * Prepares an F5 copy of one Registry key subtree into an HKCU target key and submits it as a job
 * only after a separate approval. OpenRegistryCopyKey checks both panels and records a draft. It
 * then opens the review page and starts CaptureRegistryCopyKeyAsync, which scans the subtree off
 * the UI thread. The scan produces evidence, a digest plus key, value and byte counts, and posts
 * it back through _owner. A posted result is dropped unless its generation and draft still match,
 * and CloseRegistryCopyKey increments the generation for exactly this reason. On Y,
 * RegistryCopyKeyReviewKey re-checks both listings and the target under _admission, then submits a
 * RegistryChange carrying the captured digest.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Approval is allowed only if nothing has moved since the draft was taken. Both listings must
    /// be the same objects, at the same locations and generations, ready, not refreshing and free
    /// of issues. The source must have no marks, and its focused row must still be the same
    /// ordinary key, matched by store index and name.
    /// </summary>
    private bool RegistryKeyCopyCurrent(RegistryKeyCopyDraft draft)
    {
        return !_disposed && !_exitWhenIdle && !_foregroundLost &&
               RegistryHkcuWritable(draft.TargetParent) &&
               ReferenceEquals(Active, draft.SourceListing) &&
               Active.Location == draft.SourceParent &&
               Active.Generation == draft.SourceGeneration &&
               Active.State == ListingState.Ready && !Active.IsRefreshing &&
               Active.Issues.Count == 0 && Active.MarkedCount == 0 &&
               Active.FocusedStoreIndex == draft.FocusedStore &&
               Active.TryGetFocused(out var source) &&
               source.Kind == EntryKind.RegistryKey &&
               source.Name == draft.Name &&
               !source.Has(EntryFlags.ReparsePoint) &&
               ReferenceEquals(Target, draft.TargetListing) &&
               Target.Location == draft.TargetParent &&
               Target.Generation == draft.TargetGeneration &&
               Target.State == ListingState.Ready && !Target.IsRefreshing &&
               Target.Issues.Count == 0;
    }

    /// <summary>
    /// Delegates to RegistryChangeRunner.CopyTargetWithinSource, so opening the review and
    /// approving it both use that one containment test.
    /// </summary>
    private static bool RegistryTargetWithinSource(
        Location sourceParent,
        string name,
        Location targetParent)
    {
        return RegistryChangeRunner.CopyTargetWithinSource(sourceParent, name, targetParent);
    }

    /// <summary>
    /// Each guard sets _status and returns, so F5 opens the review page only when every check
    /// passes.
    /// </summary>
    private void OpenRegistryCopyKey()
    {
        var sourceParent = Active.Location;
        if (sourceParent is null || sourceParent.Scheme != "reg" ||
            !RegistryHkcuWritable(Target.Location))
        {
            _status = "F5 Registry copy needs a Registry source and an ordinary HKCU TARGET key.";
            return;
        }
        // Merged alias paths are refused because the copy needs the underlying key.
        if (RegistryAliases.IsAliasPath(sourceParent.Path))
        {
            _status = "Merged Registry alias sources need an explicit underlying key before subtree copy.";
            return;
        }
        if (Active.State != ListingState.Ready || Active.IsRefreshing ||
            Active.Issues.Count != 0 || Target.State != ListingState.Ready ||
            Target.IsRefreshing || Target.Issues.Count != 0)
        {
            _status = "Wait for complete SOURCE and TARGET Registry listings, then review F5 again.";
            return;
        }
        // Exactly one focused ordinary key is required, and any mark blocks the copy.
        // Reparse-point rows are refused here and again on approval.
        if (Active.MarkedCount != 0 || !Active.TryGetFocused(out var entry) ||
            entry.Kind != EntryKind.RegistryKey || entry.Has(EntryFlags.ReparsePoint))
        {
            _status = "Clear marks and focus exactly one ordinary Registry key before pressing F5.";
            return;
        }
        // Refuses a target that lies inside the source subtree, since copying a key into its own
        // descendant has no fixed end.
        if (RegistryTargetWithinSource(sourceParent, entry.Name, Target.Location))
        {
            _status = "TARGET is inside the SOURCE subtree. Choose a separate Registry key before copying.";
            return;
        }
        // Closing first increments the generation and cancels any earlier capture, so that
        // capture's late result is ignored.
        CloseRegistryCopyKey();
        // The draft holds exactly the values that RegistryKeyCopyCurrent compares later: both
        // listing objects, their locations and generations, the focused store index and the key
        // name.
        var draft = _registryCopyKey = new RegistryKeyCopyDraft(
            Active,
            Target,
            sourceParent,
            Target.Location,
            Active.Generation,
            Target.Generation,
            Active.FocusedStoreIndex,
            entry.Name);
        _detailOffset = 0;
        // Busy stays true until the capture posts back, and Y does nothing while it is set.
        _registryCopyKeyBusy = true;
        _page = Page.RegistryCopyKeyReview;
        // The capture carries this generation number, and the posted result is applied only while
        // it still equals _registryCopyKeyGeneration.
        var generation = ++_registryCopyKeyGeneration;
        var stop = _registryCopyKeyStop = new CancellationTokenSource();
        // The task is not awaited; its exceptions are caught inside and turned into a problem
        // text.
        _ = CaptureRegistryCopyKeyAsync(draft, generation, stop);
    }

    private async Task CaptureRegistryCopyKeyAsync(
        RegistryKeyCopyDraft draft,
        int generation,
        CancellationTokenSource stop)
    {
        RegistryKeyCopyEvidence? captured = null;
        string? problem = null;
        try
        {
            // The scan runs through _io.RunOwned under a key built from the source session, at
            // UserBulk priority, with the review's cancellation token.
            captured = await _io.RunOwned(
                "registry:" + draft.SourceParent.Session,
                IoPriority.UserBulk,
                ct =>
                {
                    ct.ThrowIfCancellationRequested();
                    // The subtree root is the parent path plus a backslash and the name; for
                    // example, parent "Software\A" and name "B" give "Software\A\B".
                    var source = draft.SourceParent.WithPath(
                        draft.SourceParent.Path + "\\" + draft.Name);
                    var tree = RegistryTree.Scan(source, ct);
                    // Any link found anywhere in the subtree fails the capture with a message,
                    // rather than producing evidence.
                    if (tree.LinkCount != 0)
                    {
                        throw new NotSupportedException(
                            "This subtree contains Registry links; F5 never follows or copies them.");
                    }
                    // Only the digest travels on into the RegistryChange; the counts serve as
                    // review evidence.
                    return new RegistryKeyCopyEvidence(
                        RegistryTree.Digest(tree),
                        tree.KeyCount,
                        tree.ValueCount,
                        tree.DataBytes);
                },
                stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Failures other than cancellation become the review problem, while
            // OutOfMemoryException propagates. A cancellation requested through stop leaves both
            // captured and problem null.
            problem = exception.Message;
        }
        var result = captured;
        // Results are applied on the owner's side. If TryPost refuses the callback, the token
        // source is disposed here instead.
        if (!_owner.TryPost(() =>
        {
            // A stale callback only disposes its token source. It is stale if the session was
            // disposed, the review page is no longer live, the generation moved on, or the draft
            // was replaced.
            if (_disposed || !IsLive(Page.RegistryCopyKeyReview) ||
                generation != _registryCopyKeyGeneration ||
                !ReferenceEquals(_registryCopyKey, draft))
            {
                stop.Dispose();
                return;
            }
            _registryCopyKeyEvidence = result;
            // Precedence: a capture error message comes first; otherwise a null result reads as
            // "could not be captured"; otherwise the target check decides, and null there means
            // ready to approve.
            _registryCopyKeyProblem = problem ??
                (result is null
                    ? "The source subtree could not be captured."
                    : RegistryCopyKeyTargetProblem(draft));
            _registryCopyKeyBusy = false;
            // The field is cleared only if it still points at this capture's token source.
            if (ReferenceEquals(_registryCopyKeyStop, stop))
            {
                _registryCopyKeyStop = null;
            }
            stop.Dispose();
            Changed?.Invoke();
        }, stop.Dispose))
        {
            stop.Dispose();
        }
    }

    /// <summary>
    /// Returns null when the target is usable. Otherwise it returns the first problem found: the
    /// target lies inside the source, a subkey of that name already exists, or the target could not
    /// be opened. Exception types outside the caught list propagate to the caller.
    /// </summary>
    private static string? RegistryCopyKeyTargetProblem(RegistryKeyCopyDraft draft)
    {
        if (RegistryTargetWithinSource(draft.SourceParent, draft.Name, draft.TargetParent))
        {
            return "TARGET is inside the SOURCE subtree; choose another target key.";
        }
        try
        {
            using var target = WindowsRegistryProvider.Open(draft.TargetParent, false);
            return RegistryRaw.SubKeyExists(target, draft.Name)
                ? "A key with this name exists in TARGET. F5 never overwrites it."
                : null;
        }
        catch (Exception exception) when (exception is System.IO.IOException or
            UnauthorizedAccessException or System.ComponentModel.Win32Exception or
            InvalidOperationException or ArgumentException or System.Security.SecurityException)
        {
            return "The TARGET key could not be checked: " + exception.Message;
        }
    }

    /// <summary>
    /// Modified keys are ignored. Escape discards the whole draft, while the navigation keys only
    /// move _detailOffset.
    /// </summary>
    private void RegistryCopyKeyReviewKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None)
        {
            return;
        }
        if (key.Key == "Escape")
        {
            CloseRegistryCopyKey();
            return;
        }
        // Page size is the height less seven rows, but at least 1; for example, a height of 30
        // gives 23 and a height of 5 gives 1.
        var page = Math.Max(1, _height - 7);
        switch (key.Key)
        {
            case "Up":
                _detailOffset = Math.Max(0, _detailOffset - 1);
                break;
            case "Down":
                _detailOffset++;
                break;
            case "PageUp":
                _detailOffset = Math.Max(0, _detailOffset - page);
                break;
            case "PageDown":
                _detailOffset += page;
                break;
            case "Home":
                _detailOffset = 0;
                break;
            case "End":
                // End stores int.MaxValue instead of a computed last line, and Down and PageDown
                // raise the offset with no upper limit here.
                _detailOffset = int.MaxValue;
                break;
            case "Y":
                // When CanAccept is false, Y only sets _sizeBlockedApproval and submits nothing.
                if (!CanAccept)
                {
                    _sizeBlockedApproval = true;
                    break;
                }
                // The lock keeps the final re-checks and the submit together as one admission
                // step.
                lock (_admission)
                {
                    // Y does nothing before the evidence has arrived or while the capture is still
                    // running.
                    if (_registryCopyKey is not { } draft ||
                        _registryCopyKeyEvidence is not { } evidence ||
                        _registryCopyKeyBusy)
                    {
                        break;
                    }
                    if (!RegistryKeyCopyCurrent(draft))
                    {
                        _registryCopyKeyProblem =
                            "SOURCE or TARGET listing changed. Esc, read both again and review anew.";
                        break;
                    }
                    // The target is checked again because it can differ from its state when the
                    // capture finished.
                    _registryCopyKeyProblem = RegistryCopyKeyTargetProblem(draft);
                    if (_registryCopyKeyProblem is not null)
                    {
                        break;
                    }
                    // The copy keeps the source name under the target parent, and the digest ties
                    // the job to the subtree that was reviewed.
                    var change = new RegistryChange(
                        RegistryAction.CopyKey,
                        draft.SourceParent,
                        draft.Name,
                        null,
                        null,
                        draft.TargetParent,
                        draft.Name,
                        evidence.Digest);
                    try
                    {
                        // Only a successful submit closes the review. The listed exceptions leave
                        // the review open and show the reason instead.
                        var job = _jobs.Submit(new JobRequest
                        {
                            Kind = JobKind.RegistryChange,
                            Registry = change,
                            Destination = draft.TargetParent,
                            Description = RegistryChangeRunner.Describe(change)
                        });
                        CloseRegistryCopyKey();
                        _status = job.ShortId + " Registry subtree copy accepted; F12 shows its journaled outcome.";
                    }
                    catch (Exception exception) when (exception is System.IO.IOException or
                        UnauthorizedAccessException or InvalidOperationException or ArgumentException)
                    {
                        _registryCopyKeyProblem =
                            "Registry copy was not admitted: " + exception.Message;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Incrementing the generation first makes any in-flight capture callback stale. The rest
    /// resets every copy field and returns to Panels.
    /// </summary>
    private void CloseRegistryCopyKey()
    {
        _registryCopyKeyGeneration++;
        CancelWork(_registryCopyKeyStop);
        _registryCopyKeyStop = null;
        _registryCopyKey = null;
        _registryCopyKeyEvidence = null;
        _registryCopyKeyProblem = null;
        _registryCopyKeyBusy = false;
        ClosePage(Page.RegistryCopyKeyReview, Page.Panels);
    }
}
