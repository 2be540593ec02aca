/*
 * Drives two review pages that change an MTP device: renaming one focused item, and copying local
 * files and folders into a device folder. Opening a review checks the listings, stores a draft
 * snapshot of listing generations and revisions, and starts a background capture that can be
 * cancelled through its own token source. Each capture posts its result back with
 * `_owner.TryPost`, and the result is dropped if the page closed, the generation counter moved or
 * the draft was replaced. Key handlers edit, scroll or toggle details. Submit methods hold
 * `_admission`, check that the draft still matches the live panels, and pass the captured
 * identities to `_jobs` as expected values. Close methods bump the generation, cancel the capture
 * and return to the panels.
 */
using System.Collections.ObjectModel;
using System.Text;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Mtp;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Returns without a message when the foreground is lost or an exit is pending. Every other
    /// refusal sets `_status` and leaves the current page unchanged, so no draft or capture exists
    /// until all checks pass.
    /// </summary>
    private void OpenMtpRenameReview()
    {
        if (_foregroundLost || ExitPending()) return;
        if (!CanMtpRename
            || Active.Location is not { } folder
            || Active.Provider is not IMtpMutationDestination destination
            || Active.Provider as ISelectedSourceReview is not { } sourceReview
            || !Active.TryGetFocused(out var entry))
        {
            _status = "Choose one available file or folder inside writable device storage for F2 rename.";
            return;
        }
        // A settled listing with no issues is required because the draft records `Generation` and
        // `MarkRevision`. `MtpRenameCurrent` later compares those values against the live panel.
        if (Active.State != ListingState.Ready || Active.IsRefreshing || Active.Issues.Count != 0)
        {
            _status = "Finish the device listing before reviewing a rename. Press R to refresh.";
            return;
        }
        var item = Active.Provider.GetItemRef(folder, entry);
        // The counter is bumped before the capture starts, so a result posted by an earlier
        // capture fails the generation check and is ignored.
        var generation = ++_mtpRenameGeneration;
        var draft = _mtpRename = new MtpRenameDraft(
            Active, folder, Active.Generation, Active.MarkRevision, item);
        // Cancels any capture still running for a previous rename draft before its token source
        // field is replaced.
        CancelWork(_mtpRenameStop);
        var stop = _mtpRenameStop = new CancellationTokenSource();
        // Preloads the edit field with the current name and a limit of 255, matching the byte
        // limit that `MtpRenameNameProblem` checks.
        SetRenameField(_field, item.Name, item.IsContainer, 255);
        _page = Page.MtpRenameReview;
        // The task is not awaited; its outcome reaches the draft only through the callback posted
        // at the end of `CaptureMtpRenameAsync`.
        _ = CaptureMtpRenameAsync(draft, destination, sourceReview, generation, stop);
    }

    /// <summary>
    /// Runs on the thread pool: it captures the parent folder's identity for the Rename capability,
    /// then confirms that the selected item still matches what was listed. The identity or the
    /// error message is then posted to the owner's loop for the draft.
    /// </summary>
    private async Task CaptureMtpRenameAsync(
        MtpRenameDraft draft,
        IMtpMutationDestination destination,
        ISelectedSourceReview sourceReview,
        int generation,
        CancellationTokenSource stop)
    {
        string? identity = null;
        string? problem = null;
        var token = stop.Token;
        try
        {
            identity = await Task.Run(() =>
            {
                var observed = destination.CaptureDestinationIdentity(
                    draft.Folder, LocationCapabilities.Rename, token);
                // The match check runs after the identity capture, so the posted identity belongs
                // to a moment when the item was still confirmed. A mismatch becomes the draft's
                // problem text.
                if (!sourceReview.MatchesSelectedSources([draft.Item], token))
                    throw new IOException("The selected device item changed. Refresh and review it again.");
                return observed;
            }, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { problem = ex.Message; }
        // The post is discarded when the session is disposed, the rename page is not live, another
        // capture has started or the draft was replaced.
        _owner.TryPost(() =>
        {
            if (_disposed || !IsLive(Page.MtpRenameReview)
                || generation != _mtpRenameGeneration || !ReferenceEquals(_mtpRename, draft))
                return;
            draft.ParentIdentity = identity;
            draft.Problem = problem;
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Any refresh, navigation, mark change, listing issue or loss of rename capability since the
    /// draft was taken makes it stale, and submission is refused.
    /// </summary>
    private bool MtpRenameCurrent(MtpRenameDraft draft)
        => !_disposed && !_exitWhenIdle && !_foregroundLost
           && ReferenceEquals(Active, draft.Listing)
           && Active.Location == draft.Folder
           && Active.Generation == draft.Generation
           && Active.MarkRevision == draft.MarkRevision
           && Active.State == ListingState.Ready
           && !Active.IsRefreshing
           && Active.Issues.Count == 0
           && CanMtpRename;

    /// <summary>
    /// Returns the first rule the field text breaks, or null when the name is acceptable. For
    /// example, "a/b" gets the slash message. A name of 128 two-byte UTF-8 characters is 256 bytes
    /// and is refused, even though it has only 128 characters.
    /// </summary>
    private string? MtpRenameNameProblem(MtpRenameDraft draft)
    {
        var value = FieldText;
        if (value.Length == 0) return "Enter one new device name.";
        if (value == draft.Item.Name) return "Enter a different name, or Esc to keep the original.";
        if (value is "." or ".." || value.Contains('/') || value.Contains('\\'))
            return "Use one device name without a slash.";
        if (TerminalText.ControlNameProblem(value) is { } control) return control;
        if (Encoding.UTF8.GetByteCount(value) > 255)
            return "The name exceeds 255 UTF-8 bytes.";
        return null;
    }

    /// <summary>
    /// Escape first leaves the details view and closes the review only from the list view. F3
    /// toggles details and resets scrolling. Unmodified arrow and page keys scroll only while
    /// details are shown. Other keys submit on Enter or go to the field editor.
    /// </summary>
    private void MtpRenameReviewKey(KeyChord key, string text)
    {
        if (key == new KeyChord("Escape"))
        {
            if (_mtpRename is { Details: true } draft) { draft.Details = false; draft.DetailOffset = 0; }
            else CloseMtpRenameReview();
            return;
        }
        if (key == new KeyChord("F3"))
        {
            if (_mtpRename is { } draft) { draft.Details = !draft.Details; draft.DetailOffset = 0; }
            return;
        }
        if (_mtpRename is { Details: true } details && key.Mods == KeyMods.None)
        {
            if (key.Key == "Up") { details.DetailOffset = Math.Max(0, details.DetailOffset - 1); return; }
            // There is no upper bound here; `DrawMtpRenameReview` clamps `DetailOffset` to the
            // number of detail lines.
            if (key.Key == "Down") { details.DetailOffset++; return; }
            // One page is the screen height minus `FullTime`, but at least one line, so scrolling
            // still moves on very short screens.
            if (key.Key == "PageUp") { details.DetailOffset = Math.Max(0, details.DetailOffset - Math.Max(1, _height - FullTime)); return; }
            if (key.Key == "PageDown") { details.DetailOffset += Math.Max(1, _height - FullTime); return; }
        }
        if (key == new KeyChord("Enter"))
        {
            SubmitMtpRename();
            return;
        }
        // A successful edit clears the shown problem; the name rules are checked again on every
        // draw and on submit.
        if (Edit(key, text) && _mtpRename is { } edited) edited.Problem = null;
    }

    /// <summary>
    /// When `CanAccept` is false this only sets `_sizeBlockedApproval`. Otherwise, under
    /// `_admission`, it needs a captured parent identity, a current draft, a valid name and no
    /// pending problem before it submits a `RenameDeviceObject` job. That job carries the captured
    /// parent identity as the expected destination.
    /// </summary>
    private void SubmitMtpRename()
    {
        if (!CanAccept) { _sizeBlockedApproval = true; return; }
        lock (_admission)
        {
            if (_mtpRename is not { ParentIdentity: { } parentIdentity } draft) return;
            if (!MtpRenameCurrent(draft)) { draft.Problem = "Device listing or selection changed; Esc, refresh, review."; return; }
            if (MtpRenameNameProblem(draft) is { } problem) { draft.Problem = problem; return; }
            // A capture error left in `Problem` blocks submission until an edit clears it.
            if (draft.Problem is not null) return;
            try
            {
                var accepted = _jobs.Submit(new JobRequest
                {
                    Kind = JobKind.RenameDeviceObject,
                    Sources = [draft.Item],
                    NewName = FieldText,
                    ExpectedProviderDestinationIdentity = parentIdentity,
                    Description = "Rename one item on " + draft.Listing.Provider.GetDisplayPath(draft.Folder)
                });
                // The review closes only after `Submit` returns. When one of the caught exception
                // types is thrown, its message is shown and the page stays open with the typed
                // name.
                CloseMtpRenameReview();
                _status = accepted.ShortId + " accepted - F12 shows the device rename outcome.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException) { draft.Problem = ex.Message; }
        }
    }

    private void CloseMtpRenameReview()
    {
        // Bumping the generation makes any capture still in flight discard its posted result.
        _mtpRenameGeneration++;
        CancelWork(_mtpRenameStop);
        _mtpRenameStop?.Dispose();
        _mtpRenameStop = null;
        _mtpRename = null;
        // Resets the shared edit field to empty with a 4096 limit, replacing the 255 limit set for
        // the rename name.
        _field.Set("", 4096, 0);
        _sizeBlockedApproval = false;
        ClosePage(Page.MtpRenameReview, Page.Panels);
    }

    /// <summary>
    /// Draws the source and proposed paths, the name field and, in details mode, a scrollable list
    /// of wrapped paths and the object ID. The status line shows, in order of precedence: the
    /// stale-listing message, the draft's problem, the name problem, then "checking" or "ready".
    /// </summary>
    private void DrawMtpRenameReview(TerminalFrame frame)
    {
        if (_mtpRename is not { } draft) return;
        var source = ShownDevicePath(draft.Folder, draft.Listing.Provider, draft.Item.Name);
        var destination = ShownDevicePath(draft.Folder, draft.Listing.Provider, FieldText);
        frame.Put(0, 0, "=^.^=  DEVICE / RENAME ONE ITEM", true, null, FrameTone.Accent);
        frame.Put(2, 0, "From " + TerminalText.TailCell(source, Math.Max(12, _width - 6)));
        frame.Put(3, 0, "To   " + TerminalText.TailCell(destination, Math.Max(12, _width - 6)), false, null, FrameTone.Target);
        PutField(frame, 5, "Name > ", FrameTone.Target);
        frame.Put(7, 0, draft.Details
            ? "F3 List  Up/Down Scroll complete paths"
            : "F3 Complete paths and object ID", false, null, FrameTone.Muted);
        if (draft.Details)
        {
            var lines = new List<(string Text, FrameTone Tone)>
            {
                ("SOURCE · selected device object", FrameTone.Muted)
            };
            lines.AddRange(TerminalText.Wrap(source, _width - 2).Select(line => (line, FrameTone.Default)));
            lines.Add(("OBJECT ID · selected", FrameTone.Muted));
            lines.AddRange(TerminalText.Wrap(
                TerminalText.Evidence(draft.Item.ProviderSourceIdentity ?? "unavailable"),
                _width - 2).Select(line => (line, FrameTone.Mark)));
            lines.Add(("DESTINATION · proposed name", FrameTone.Muted));
            lines.AddRange(TerminalText.Wrap(destination, _width - 2).Select(line => (line, FrameTone.Target)));
            var visible = Math.Max(1, _height - FullTime);
            // Clamps the offset so the last page stays full. With 10 lines and 6 visible rows the
            // largest offset is 4, so a stored offset of 7 becomes 4.
            draft.DetailOffset = Math.Clamp(draft.DetailOffset, 0, Math.Max(0, lines.Count - visible));
            for (var row = 0; row < visible && row + draft.DetailOffset < lines.Count; row++)
            {
                var line = lines[row + draft.DetailOffset];
                frame.Put(8 + row, 2, line.Text, false, _width - 2, line.Tone);
            }
        }
        frame.Put(_height - 4, 0, FitKeys(_width,
            "Occupied names refuse. No device Trash or Undo; original bytes stay.",
            "Occupied names refuse. No device Undo; bytes stay."), false, null, FrameTone.Warning);
        // `review` is null only when the draft is current, has no problem and the typed name
        // passes every rule.
        var review = MtpRenameCurrent(draft)
            ? draft.Problem ?? MtpRenameNameProblem(draft)
            : "Device listing or selection changed; Esc, refresh, review.";
        frame.Put(_height - 2, 0, TerminalText.Evidence(review ?? (draft.ParentIdentity is null
            ? "Checking the item and its parent folder ID…"
            : FitKeys(_width,
                "Ready. Object and parent IDs are checked again before rename.",
                "Ready. Object and parent IDs are rechecked before rename."))),
            tone: review == null ? FrameTone.Ready : FrameTone.AttentionNeeded);
        // The Enter hint appears only when nothing blocks the rename, the parent identity has
        // arrived and `CanAccept` holds, which are the same conditions `SubmitMtpRename` needs.
        var renameKeys = review == null && draft.ParentIdentity is not null && CanAccept
            ? FitKeys(_width,
                "Enter Rename  F3 Complete paths  Ctrl+U Clear  Esc Cancel",
                "Enter Rename  F3 Paths  Esc Cancel")
            : "Rename unavailable   F3 Paths   Esc Cancel";
        frame.Put(_height - 1, 0, DetailsKeys(draft.Details, renameKeys), false, null, FrameTone.Accent);
    }
    /// <summary>
    /// A valid upload target is an MTP location with a session and a non-empty path, whose provider
    /// can mutate the device and reports the Write capability there.
    /// </summary>
    private bool CanMtpUploadTarget => Target.Location is { Scheme: "mtp", Session: not null } folder
        && Target.Location.Path.Length > 0
        && Target.Provider is IMtpMutationDestination
        && Target.Provider.GetCapabilities(folder).HasFlag(LocationCapabilities.Write);

    /// <summary>
    /// Each refusal sets `_status` and leaves the page unchanged. When every check passes, the
    /// marked or focused local roots are captured, the draft is built and the background review
    /// starts.
    /// </summary>
    private void OpenMtpUploadReview()
    {
        if (_foregroundLost || ExitPending()) return;
        if (Target.Location is not { Scheme: "mtp", Session: not null } folder
            || Target.Location.Path.Length == 0)
        {
            _status = "TARGET device unchanged: open a storage or folder there before F5.";
            return;
        }
        if (Target.Provider is not IMtpMutationDestination destination || !CanMtpUploadTarget)
        {
            _status = "TARGET device unchanged: " + (Target.Provider?.ExplainUnavailable(folder, LocationCapabilities.Write)
                ?? "this device cannot receive files.");
            return;
        }
        if (Active.Location is not { IsFileSystem: true } source)
        {
            _status = "Only ordinary local files and folders can be reviewed for device upload. Open them in ACTIVE.";
            return;
        }
        if (Active.State != ListingState.Ready || Active.IsRefreshing || Active.Issues.Count != 0
            || Target.State != ListingState.Ready || Target.IsRefreshing || Target.Issues.Count != 0)
        {
            _status = "Finish both folder listings before reviewing a device upload. Refresh a failed panel.";
            return;
        }
        if (Active.ViewSpecVersion != Active.AppliedViewSpecVersion)
        {
            _status = "Wait for the local filter or sort to settle before reviewing the upload.";
            return;
        }
        // The limit on marked roots is checked before `CaptureTransferRoots`, so a very large
        // selection is refused without being copied.
        if (Active.MarkedCount > 4096)
        {
            _status = "Review at most 4,096 marked local roots at once; narrow the marks and retry.";
            return;
        }
        var capture = Active.CaptureTransferRoots();
        if (capture is null)
        {
            _status = "Mark or focus a local file or folder to upload.";
            return;
        }
        // The roots are copied into an array, and the `finally` releases the captured collection
        // even if the copy throws.
        ItemRef[] roots;
        try
        {
            roots = capture.Value.Roots.ToArray();
        }
        finally
        {
            capture.Value.Roots.Release();
        }
        if (roots.Length == 0)
        {
            _status = "Mark or focus a local file or folder to upload.";
            return;
        }
        // `FocusedStore` is -1 when marks exist, so `MtpUploadCurrent` ignores focus moves. With
        // no marks, the focused index must stay where it was reviewed.
        var draft = _mtpUpload = new MtpUploadDraft(Active, source, Active.Generation, Active.MarkRevision,
            Active.AppliedViewSpecVersion, Active.HasMarks ? -1 : Active.FocusedStoreIndex,
            Target, folder, Target.Generation, roots, capture.Value.VisibleRoots);
        _page = Page.MtpUploadReview;
        BeginMtpUploadCapture(draft, destination);
    }

    /// <summary>
    /// Clears every earlier review result before any new capture starts, so results for an older
    /// root set never stay attached to the draft. This matters when F4 changes which roots are
    /// effective.
    /// </summary>
    private void BeginMtpUploadCapture(MtpUploadDraft draft, IMtpMutationDestination targetProvider)
    {
        var generation = ++_mtpUploadGeneration;
        CancelWork(_mtpUploadStop);
        _mtpUploadStop?.Dispose();
        _mtpUploadStop = null;
        draft.ReviewedSources = null;
        draft.ReviewedTrees = null;
        draft.Mappings = null;
        draft.TargetIdentity = null;
        draft.Problem = null;
        draft.Index = draft.Offset = draft.DetailOffset = 0;
        draft.Details = false;
        // With no effective roots or more than 256, the method sets `Problem` and starts no
        // capture; `_mtpUploadStop` is then null.
        if (draft.EffectiveCount == 0)
        {
            draft.Problem = "No visible source remains. F4 includes hidden marks.";
            return;
        }
        if (draft.EffectiveCount > 256)
        {
            draft.Problem = "This device review allows 256 effective roots. F4 can exclude hidden marks.";
            return;
        }
        var selected = draft.EffectiveRoots;
        var folders = draft.EffectiveFolders;
        var stop = _mtpUploadStop = new CancellationTokenSource();
        _ = CaptureMtpUploadAsync(draft, targetProvider, selected, folders, generation, stop);
    }

    /// <summary>
    /// Runs the capture on the thread pool with the effective roots and folder flag taken when it
    /// started. Its results are posted to the owner's loop and applied only if the page, generation
    /// and draft still match.
    /// </summary>
    private async Task CaptureMtpUploadAsync(
        MtpUploadDraft draft,
        IMtpMutationDestination targetProvider,
        ItemRef[] selected,
        bool folders,
        int generation,
        CancellationTokenSource stop)
    {
        Dictionary<ItemRef, SourcePathReview>? reviewed = null;
        Dictionary<ItemRef, ReviewedSourceTree>? trees = null;
        MtpUploadMapping[]? mappings = null;
        string? identity = null;
        string? problem = null;
        var token = stop.Token;
        try
        {
            // Every root is reviewed off the owner's loop against one budget for the whole
            // selection; the destination identity is captured last.
            var captured = await Task.Run(new MtpUploadCapture
            {
                session = this, draft = draft, selected = selected, token = token,
                targetProvider = targetProvider, folders = folders, generation = generation,
            }.Capture, token).ConfigureAwait(false);
            (reviewed, trees, mappings, identity) = captured;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { problem = ex.Message; }
        _owner.TryPost(() =>
        {
            if (_disposed || !IsLive(Page.MtpUploadReview)
                || generation != _mtpUploadGeneration || !ReferenceEquals(_mtpUpload, draft))
                return;
            if (problem is not null)
            {
                draft.Problem = problem;
                Changed?.Invoke();
                return;
            }
            // A null result with no problem means the capture was cancelled; the draft keeps its
            // cleared state and Enter stays refused.
            if (reviewed is null) return;
            // The reviewed keys must equal `EffectiveRoots` in the same order; otherwise the
            // results describe a different selection and a new review is requested.
            if (!MtpUploadCurrent(draft) || !reviewed.Keys.SequenceEqual(draft.EffectiveRoots))
            {
                draft.Problem = "Refresh and review this device upload again.";
                Changed?.Invoke();
                return;
            }
            draft.ReviewedSources = new ReadOnlyDictionary<ItemRef, SourcePathReview>(reviewed);
            // `trees` is assigned together with `reviewed` by the tuple deconstruction above,
            // which is what the null-forgiving operator relies on here.
            draft.ReviewedTrees = new ReadOnlyDictionary<ItemRef, ReviewedSourceTree>(trees!);
            draft.Mappings = mappings;
            draft.TargetIdentity = identity;
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Like `MtpRenameCurrent`, but it covers both panels. It also requires the reviewed view spec
    /// to be applied, the focused item unchanged when nothing is marked, and CreateFolder on the
    /// target when any effective root is a folder.
    /// </summary>
    private bool MtpUploadCurrent(MtpUploadDraft draft)
        => !_disposed && !_exitWhenIdle && !_foregroundLost
            && ReferenceEquals(Active, draft.Origin)
            && Active.Location == draft.Source
            && Active.Generation == draft.SourceGeneration
            && Active.MarkRevision == draft.MarkRevision
            && Active.ViewSpecVersion == draft.SourceViewRevision
            && Active.AppliedViewSpecVersion == draft.SourceViewRevision
            && (draft.FocusedStore < 0 || Active.FocusedStoreIndex == draft.FocusedStore)
            && Active.State == ListingState.Ready
            && !Active.IsRefreshing
            && Active.Issues.Count == 0
            && ReferenceEquals(Target, draft.TargetListing)
            && Target.Location == draft.Target
            && Target.Generation == draft.TargetGeneration
            && Target.State == ListingState.Ready
            && !Target.IsRefreshing
            && Target.Issues.Count == 0
            && CanMtpUploadTarget
            && (!draft.EffectiveFolders || Target.Provider.GetCapabilities(draft.Target).HasFlag(LocationCapabilities.CreateFolder));

    /// <summary>
    /// Gives the specific message only when the target listing, location and upload capability are
    /// unchanged, folder roots are present and CreateFolder is missing. Any other cause of
    /// staleness gets the generic refresh message.
    /// </summary>
    private string MtpUploadUnavailableReason(MtpUploadDraft draft)
        => !ReferenceEquals(Target, draft.TargetListing) || Target.Location != draft.Target
           || !CanMtpUploadTarget
           || !draft.EffectiveFolders
           || Target.Provider.GetCapabilities(draft.Target).HasFlag(LocationCapabilities.CreateFolder)
            ? "Folder, listing or selection changed; Esc, refresh, review."
            : FitKeys(_width,
                "TARGET device unchanged: this storage cannot create folders for the selected tree.",
                "This device storage cannot create folders; nothing changed.");

    private void MtpUploadReviewKey(KeyChord key)
    {
        // Keys with any modifier are ignored on this page. The page step is the screen height
        // minus 12, but at least one line.
        if (_mtpUpload is not { } draft || key.Mods != KeyMods.None) return;
        var page = Math.Max(1, _height - 12);
        // Navigation counts captured mappings when they exist, and otherwise the effective roots.
        var count = draft.Mappings?.Length ?? draft.EffectiveCount;
        switch (key.Key)
        {
            case "Escape":
                if (draft.Details && count > 0) { draft.Details = false; draft.DetailOffset = 0; return; }
                CloseMtpUploadReview();
                return;
            // F4 is handled only when some marked roots are hidden. Toggling `IncludeHidden`
            // changes the effective roots, so the capture restarts from a cleared state.
            case "F4" when draft.Roots.Length != draft.VisibleRoots:
                draft.IncludeHidden = !draft.IncludeHidden;
                // The cast relies on the target provider being the mutation destination that
                // `OpenMtpUploadReview` checked.
                BeginMtpUploadCapture(draft, (IMtpMutationDestination)draft.TargetListing.Provider);
                return;
            case "F3" when count > 0:
                draft.Details = !draft.Details;
                draft.DetailOffset = 0;
                return;
            // While details are shown, Up and Down scroll the detail text; otherwise they move
            // `Index` within 0 to count minus 1.
            case "Up" when draft.Details: draft.DetailOffset = Math.Max(0, draft.DetailOffset - 1); return;
            case "Down" when draft.Details: draft.DetailOffset++; return;
            case "Up": draft.Index = Math.Max(0, draft.Index - 1); return;
            case "Down": draft.Index = Math.Min(Math.Max(0, count - 1), draft.Index + 1); return;
            case "Left" when draft.Details: draft.Index = Math.Max(0, draft.Index - 1); draft.DetailOffset = 0; return;
            case "Right" when draft.Details: draft.Index = Math.Min(Math.Max(0, count - 1), draft.Index + 1); draft.DetailOffset = 0; return;
            case "PageUp" when draft.Details: draft.DetailOffset = Math.Max(0, draft.DetailOffset - page); return;
            case "PageDown" when draft.Details: draft.DetailOffset += page; return;
            case "PageUp": draft.Index = Math.Max(0, draft.Index - page); return;
            case "PageDown": draft.Index = Math.Min(Math.Max(0, count - 1), draft.Index + page); return;
            // Enter queues the upload normally, and F9 queues it with `QueueMode.RequireIdle`.
            case "Enter": SubmitMtpUpload(QueueMode.Default); return;
            case "F9": SubmitMtpUpload(QueueMode.RequireIdle); return;
        }
    }

    /// <summary>
    /// Needs every capture result, a non-zero effective count, a current draft and no pending
    /// problem. It then submits a `CopyToDevice` job that carries the reviewed sources, trees and
    /// target identity as expected values. Name conflicts are skipped, not overwritten.
    /// </summary>
    private void SubmitMtpUpload(QueueMode mode)
    {
        if (!CanAccept) { _sizeBlockedApproval = true; return; }
        lock (_admission)
        {
            if (_mtpUpload is not { ReviewedSources: { } reviewed, ReviewedTrees: { } trees,
                                    Mappings: not null, TargetIdentity: { } identity,
                                    EffectiveCount: not 0 } draft)
                return;
            if (!MtpUploadCurrent(draft))
            {
                // A stale draft gets a message explaining why the upload is unavailable; the
                // reviewed results stay until Esc or F4 restarts the review.
                draft.Problem = MtpUploadUnavailableReason(draft);
                return;
            }
            if (draft.Problem is not null) return;
            try
            {
                var selected = draft.EffectiveRoots;
                var accepted = _jobs.SubmitWithRegistration(new JobRequest
                {
                    Kind = JobKind.CopyToDevice, Sources = selected, Destination = draft.Target,
                    ExpectedSources = reviewed, ExpectedSourceTrees = trees,
                    ExpectedProviderDestinationIdentity = identity,
                    Options = new TransferOptions { Conflicts = ConflictPolicy.Skip },
                    Mode = mode,
                    Description = "Copy " + Many(draft.EffectiveCount, "local root") + " to " + draft.TargetListing.Provider.GetDisplayPath(draft.Target)
                }, accepted =>
                {
                    // The registration callback records the origin listing, location and mark
                    // revision for the accepted job, and gives the origin listing the submitted
                    // roots.
                    _origins.TryAdd(accepted, (draft.Origin, draft.Source, draft.MarkRevision));
                    draft.Origin.RememberOperation(selected);
                });
                // The review closes only after submission returns; a caught exception keeps the
                // page open with its message.
                CloseMtpUploadReview();
                _status = accepted.ShortId + " accepted - F12 shows device copy and skipped-name outcomes.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException) { draft.Problem = ex.Message; }
        }
    }

    private void CloseMtpUploadReview()
    {
        // Bumping the generation makes a posted capture result fail its check, and the token is
        // cancelled and disposed before the draft is dropped.
        _mtpUploadGeneration++;
        CancelWork(_mtpUploadStop);
        _mtpUploadStop?.Dispose();
        _mtpUploadStop = null;
        _mtpUpload = null;
        _sizeBlockedApproval = false;
        ClosePage(Page.MtpUploadReview, Page.Panels);
    }
}
