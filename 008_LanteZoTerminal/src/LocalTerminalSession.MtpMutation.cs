/*
 * Handles the panels while the active listing shows an MTP device. It splits keys into ones that
 * pass through to ordinary panel handling and ones handled here, and it opens a read-only viewer.
 * It also runs three review pages: creating a folder, permanently deleting one file, and the
 * rename and copy entry points. Each review snapshots the listing when it opens. A background task
 * captures the provider's identity for the destination and posts it back, and a generation counter
 * discards stale results. Submission runs under the admission lock and only when the snapshot
 * still matches the live listing. It then hands the job queue the reviewed identity so the job can
 * check it again before changing the device.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Mtp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Returns true when the key has been consumed here, whether it started a device review,
    /// refreshed or was refused. Returns false so that navigation, selection, sorting, tabs,
    /// viewing and the operations page keep their normal handling.
    /// </summary>
    private bool RefuseMtpPanelCommand(KeyChord key, string text)
    {
        if (key == new KeyChord("R")) { Active.Refresh(); _status = "Reading the device listing again; no files are changed."; return true; }

        // Local navigation, selection, sort, panel, tab, marks and non-mutating copy choreography are not
        // device actions. F3 views the focused device file read-only.
        if (key.Mods == KeyMods.None && key.Key is "Up" or "Down" or "Home" or "End" or "PageUp" or "PageDown" or "Escape" or "Enter" or "Tab" or "P" or "N" or "O" or "S" or "C")
            return false;
        // A few typed punctuation characters also pass through unchanged, but only when the input
        // counts as typed text.
        if (TerminalInput.IsTypedText(key, text) && text is "/" or "," or "." or "[" or "]")
            return false;
        // F12 and Ctrl+J are let through before keymap resolution, so a rebinding cannot turn them
        // into a refused device action.
        if (key == new KeyChord("F12")
            || key == new KeyChord("J", KeyMods.Control)) return false;

        // Device actions are matched by resolved command name rather than by key, so they follow
        // whatever keys the keymap binds.
        var command = _keymap.Resolve(key, CommandContext.Panels);
        if (command == "file.copy") { OpenExtractReview(); return true; }
        if (command == "file.mkdir") { OpenMtpCreateFolder(); return true; }
        if (command == "file.rename") { OpenMtpRenameReview(); return true; }
        if (command is "file.delete" or "file.deletePermanent") { OpenMtpDeleteReview(); return true; }
        // These resolved commands are let through to normal panel handling.
        if (command is "file.view" or "file.viewAlternate"
            or "tab.new" or "tab.close" or "tab.next" or "tab.prev" or "tab.openFolderInNewTab"
            or "nav.back" or "nav.forward" or "nav.parent"
            or "sort.none" or "sort.name" or "sort.ext" or "sort.time" or "sort.size"
            or "file.contextMenu" or "file.undo") return false;
        // Any key not matched above is swallowed with this explanation, so no other command can
        // act on a device listing.
        _status = "Device changes need a reviewed MTP route and a live-device test. Enter browses; F3 views read-only.";
        return true;
    }

    /// <summary>
    /// Needs a focused plain file in an MTP folder; flagged entries are refused. The content
    /// factory runs later through OpenViewerWith, and a null stream from the provider becomes an
    /// IOException with a readable message.
    /// </summary>
    private void OpenMtpViewer(bool hex)
    {
        var folder = Active.Location;
        if (folder is null || folder.Scheme != "mtp" || Active.Provider is not { } provider
            || !Active.TryGetFocused(out var focused) || focused.Kind != EntryKind.File
            || focused.Has(EntryFlags.Alternate | EntryFlags.ReparsePoint | EntryFlags.Offline))
        { _status = "Choose an available device file for the read-only viewer."; return; }
        var item = provider.GetItemRef(folder, focused);
        OpenViewerWith(
            () => new ArchiveMemberContent(provider.OpenContent(item) ?? throw new IOException("The device did not open this file.")),
            hex, Page.Panels, "Opening this device file read-only…", "Read-only device file");
    }

    /// <summary>
    /// An empty path means the device root rather than a storage, so folder creation is offered
    /// only inside a storage. It also needs a mutation-capable provider that reports WriteChild for
    /// the current folder. The footer and MtpCreateCurrent reuse this test.
    /// </summary>
    private bool CanMtpCreateFolder {
        get {
            var folder = Active.Location;
            return folder is not null && folder.Scheme == "mtp" && folder.Session is not null && folder.Path.Length > 0
                && Active.Provider is IMtpMutationDestination
                && (Active.Provider.GetCapabilities(folder) & LocationCapabilities.WriteChild) != 0;
        }
    }

    private void OpenMtpCreateFolder()
    {
        // Does nothing at all, not even a status message, once the foreground is lost or an exit
        // is pending.
        if (_foregroundLost || ExitPending()) return;
        var folder = Active.Location;
        if (folder is null || folder.Scheme != "mtp" || folder.Session is null || folder.Path.Length == 0)
        { _status = "Device changes need a reviewed MTP route and a live-device test. Open a storage before F7."; return; }
        // A listing that is still loading, refreshing or carrying issues would give an unreliable
        // snapshot, so the review is refused until a clean read.
        if (Active.State != ListingState.Ready || Active.IsRefreshing || Active.Issues.Count != 0)
        { _status = "Read the device folder completely before reviewing a new folder. Press R to refresh."; return; }
        if (Active.Provider is not IMtpMutationDestination destination || !CanMtpCreateFolder)
        { _status = Active.Provider?.ExplainUnavailable(folder, LocationCapabilities.WriteChild) ?? "This device folder cannot create subfolders."; return; }
        // Raising the generation makes any capture still running from an earlier review drop its
        // result when it posts back.
        int generation = ++_mtpCreateGeneration;
        // Snapshots the listing object, folder, generation and mark revision; MtpCreateCurrent
        // compares these later to detect any change.
        var review = _mtpCreate = new MtpCreateDraft(Active, folder, Active.Generation, Active.MarkRevision);
        _mtpCreateIdentity = _mtpCreateProblem = null;
        // The previous review's capture is cancelled before a new token source replaces it, so
        // only one capture is live.
        CancelWork(_mtpCreateStop); var stop = _mtpCreateStop = new CancellationTokenSource();
        _field.Set("", 255); _page = Page.MtpCreateReview;
        // Started without awaiting; the result comes back through _owner.TryPost.
        _ = CaptureMtpCreateAsync(destination, review, generation, stop);
    }

    /// <summary>
    /// Runs the identity capture on the thread pool. A cancellation leaves both identity and
    /// problem null. Any other exception except OutOfMemoryException becomes problem text instead
    /// of escaping the fire-and-forget task.
    /// </summary>
    private async Task CaptureMtpCreateAsync(IMtpMutationDestination destination, MtpCreateDraft review, int generation, CancellationTokenSource stop)
    {
        string? identity = null; string? problem = null; var token = stop.Token;
        try
        {
            identity = await Task.Run(
                () => destination.CaptureDestinationIdentity(review.Folder, LocationCapabilities.WriteChild, token),
                token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { problem = exception.Message; }
        // The result is applied inside the posted callback rather than on the thread-pool thread.
        _owner.TryPost(() =>
        {
            // Drops the result if the session is disposed, the page is no longer live, a newer
            // review bumped the generation, or the draft was replaced.
            if (_disposed || !IsLive(Page.MtpCreateReview) || generation != _mtpCreateGeneration
                || !ReferenceEquals(_mtpCreate, review)) return;
            _mtpCreateIdentity = identity;
            _mtpCreateProblem = problem;
            Changed?.Invoke();
        }, null);
    }

    /// <summary>
    /// True only while the reviewed snapshot still describes the live panel. For example, marking
    /// any file bumps MarkRevision, and a refresh changes Generation or IsRefreshing; either one
    /// makes this false and blocks submission.
    /// </summary>
    private bool MtpCreateCurrent(MtpCreateDraft review)
        => !_disposed && !_exitWhenIdle && !_foregroundLost
        && ReferenceEquals(Active, review.Listing)
        && Active.Location == review.Folder
        && Active.Generation == review.Generation
        && Active.MarkRevision == review.MarkRevision
        && Active.State == ListingState.Ready && !Active.IsRefreshing && Active.Issues.Count == 0
        && CanMtpCreateFolder;

    /// <summary>
    /// Checks run in order: empty, dot names or slashes, control characters, then size. The limit
    /// is in UTF-8 bytes, not characters, so 128 copies of "é" (2 bytes each, 256 bytes) is
    /// refused.
    /// </summary>
    private string? MtpCreateNameProblem()
    {
        string name = FieldText;
        if (name.Length == 0) return "Enter one folder name.";
        if (name is "." or ".." || name.Contains('/') || name.Contains('\\')) return "Use one device folder name without a slash.";
        var control = TerminalText.ControlNameProblem(name); if (control is not null) return control;
        if (System.Text.Encoding.UTF8.GetByteCount(name) > 255) return "The folder name exceeds 255 UTF-8 bytes.";
        return null;
    }

    private void MtpCreateReviewKey(KeyChord key, string text)
    {
        // Escape closes and Enter submits. Any edit clears the stored problem so the live name
        // check is shown instead; submission still waits for a captured identity.
        if (key == new KeyChord("Escape")) CloseMtpCreateReview();
        else if (key == new KeyChord("Enter")) SubmitMtpCreateFolder();
        else if (Edit(key, text)) _mtpCreateProblem = null;
    }

    private void SubmitMtpCreateFolder()
    {
        // While CanAccept is false nothing is submitted; the flag only records that an approval
        // was blocked.
        if (!CanAccept) { _sizeBlockedApproval = true; return; }
        // The admission lock keeps the currency check, validation and job submission together as
        // one step.
        lock (_admission)
        {
            // Enter is ignored silently until the background capture has produced an identity.
            if (_mtpCreate is not { } review || _mtpCreateIdentity is not { } identity) return;
            if (!MtpCreateCurrent(review)) { _mtpCreateProblem = "The device listing changed. Esc, refresh and review it again."; return; }
            if (MtpCreateNameProblem() is { } problem) { _mtpCreateProblem = problem; return; }
            try
            {
                // The identity captured during review travels with the request, so the job can
                // refuse if the folder's identity no longer matches.
                var job = _jobs.Submit(new JobRequest
                {
                    Kind = JobKind.CreateFolder,
                    Destination = review.Folder,
                    NewName = FieldText,
                    ExpectedProviderDestinationIdentity = identity,
                    Description = "Create one folder on " + review.Listing.Provider.GetDisplayPath(review.Folder)
                });
                // The review closes only after Submit returns; a listed exception keeps it open
                // with the message shown as the problem.
                CloseMtpCreateReview();
                _status = job.ShortId + " accepted - F12 shows the device folder outcome.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            { _mtpCreateProblem = exception.Message; }
        }
    }

    private void CloseMtpCreateReview()
    {
        // Bumping the generation before clearing state makes any in-flight capture discard its
        // result. The token source is cancelled and disposed here, so CancelWork must accept null.
        _mtpCreateGeneration++; CancelWork(_mtpCreateStop); _mtpCreateStop?.Dispose(); _mtpCreateStop = null;
        _mtpCreate = null; _mtpCreateIdentity = _mtpCreateProblem = null; _field.Set(""); _sizeBlockedApproval = false;
        ClosePage(Page.MtpCreateReview);
    }

    private void DrawMtpCreateReview(TerminalFrame frame)
    {
        if (_mtpCreate is not { } review) return;
        frame.Put(0, 0, "=^.^=  DEVICE / CREATE FOLDER", true, tone: FrameTone.Accent);
        // Long paths keep their tail, and the width never drops below 12 cells even on very narrow
        // terminals.
        frame.Put(2, 0, "Parent " + TerminalText.TailCell(ShownDevicePath(review.Folder, review.Listing.Provider), Math.Max(12, _width - 7)), tone: FrameTone.Target);
        frame.Put(3, 0, FitKeys(_width, "One literal folder name. Existing device items stay where they are.", "One literal folder name; existing device items stay."), tone: FrameTone.Muted);
        PutField(frame, 5, "Name > ");
        var problem = MtpCreateNameProblem();
        // The full target path is previewed only for a non-empty name that passes validation.
        if (FieldText.Length > 0 && problem is null) frame.Put(7, 0, "Create " + TerminalText.TailCell(ShownDevicePath(review.Folder, review.Listing.Provider, FieldText), Math.Max(12, _width - 7)), tone: FrameTone.Target);
        frame.Put(_height - 4, 0, FitKeys(_width, "No device Trash or Undo. The job checks the reviewed folder ID before creating.", "No device Trash or Undo; the folder ID is rechecked first."), tone: FrameTone.Warning);
        // Priority: a stale snapshot beats a stored capture or submit problem, which beats the
        // live name problem.
        string? state = !MtpCreateCurrent(review) ? "The device listing changed. Esc, refresh and review it again."
            : _mtpCreateProblem ?? problem;
        // With no problem, the line shows progress until the identity arrives and readiness after
        // it.
        frame.Put(_height - 2, 0, TerminalText.Evidence(state ?? (_mtpCreateIdentity is null ? "Checking the device folder identity and write access…" : "Ready. One new folder; occupied names are refused.")), tone: state is null ? FrameTone.Ready : FrameTone.Warning);
        // The Enter hint appears only when the identity is captured, no problem is shown and
        // CanAccept allows approval.
        frame.Put(_height - 1, 0, _mtpCreateIdentity is not null && state is null && CanAccept ? FitKeys(_width, "Enter Create on device   Ctrl+U Clear   Esc Cancel", "Enter Create   Esc Cancel") : "Create unavailable   Ctrl+U Clear   Esc Cancel", tone: FrameTone.Accent);
    }

    /// <summary>
    /// Delete is offered for exactly one focused plain file with nothing marked. The provider must
    /// support both mutation and selected-source review, report Delete, and give the item a source
    /// identity.
    /// </summary>
    private bool CanMtpDelete {
        get {
            var folder = Active.Location;
            return folder is not null && folder.Scheme == "mtp" && folder.Session is not null && folder.Path.Length > 0
                && Active.MarkedCount == 0 && Active.Provider is IMtpMutationDestination && Active.Provider is ISelectedSourceReview
                && (Active.Provider.GetCapabilities(folder) & LocationCapabilities.Delete) != 0
                && Active.TryGetFocused(out var focused) && focused.Kind == EntryKind.File
                && !focused.Has(EntryFlags.Alternate | EntryFlags.ReparsePoint | EntryFlags.Offline)
                && Active.Provider.GetItemRef(folder, focused).ProviderSourceIdentity is not null;
        }
    }

    private void OpenMtpDeleteReview()
    {
        if (_foregroundLost || ExitPending()) return;
        // A device root or missing session gets its own message before the general checks.
        if (Active.Location is { Scheme: "mtp" } folder && (folder.Session is null || folder.Path.Length == 0))
        { _status = "Open a storage and focus one device file before F8; the device list cannot be changed."; return; }
        if (!CanMtpDelete || Active.Location is not { } source || Active.Provider is not IMtpMutationDestination destination
            || Active.Provider is not ISelectedSourceReview sourceReview || !Active.TryGetFocused(out var focused))
        {
            // When the provider reports no Delete capability, its own explanation is shown; every
            // other refusal gets the generic one-file message.
            _status = (Active.Location is { Scheme: "mtp", Path.Length: > 0 } and var mtp && Active.Provider is { } provider && (provider.GetCapabilities(mtp) & LocationCapabilities.Delete) == 0
                ? provider.ExplainUnavailable(mtp, LocationCapabilities.Delete) : "Choose one available device file for F8. Device folder deletion needs a separate review.");
            return;
        }
        if (Active.State != ListingState.Ready || Active.IsRefreshing || Active.Issues.Count != 0)
        { _status = "Finish the device listing before reviewing deletion. Press R to refresh."; return; }
        // The item reference is fixed at review time; the job deletes this reference, not whatever
        // has focus later.
        var item = Active.Provider.GetItemRef(source, focused);
        int generation = ++_mtpDeleteGeneration;
        var review = _mtpDelete = new MtpDeleteDraft(Active, source, Active.Generation, Active.MarkRevision, item);
        CancelWork(_mtpDeleteStop); var stop = _mtpDeleteStop = new CancellationTokenSource();
        // The field holds only the typed confirmation word.
        _field.Set("", 16); _page = Page.MtpDeleteReview;
        _ = CaptureMtpDeleteAsync(review, destination, sourceReview, generation, stop);
    }

    /// <summary>
    /// Captures the parent folder identity, then confirms the selected item still matches the
    /// device. A mismatch is thrown as an IOException, so its message becomes the draft's problem
    /// and ParentIdentity stays null.
    /// </summary>
    private async Task CaptureMtpDeleteAsync(MtpDeleteDraft draft, IMtpMutationDestination destination, ISelectedSourceReview sourceReview, int generation, CancellationTokenSource stop)
    {
        string? identity = null; string? problem = null; var token = stop.Token;
        try
        {
            identity = await Task.Run(() =>
            {
                string value = destination.CaptureDestinationIdentity(draft.Folder, LocationCapabilities.Delete, token);
                if (!sourceReview.MatchesSelectedSources([draft.Item], token))
                    throw new IOException("The selected device file changed. Refresh and review it again.");
                return value;
            }, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { problem = exception.Message; }
        _owner.TryPost(() =>
        {
            if (_disposed || !IsLive(Page.MtpDeleteReview) || generation != _mtpDeleteGeneration
                || !ReferenceEquals(_mtpDelete, draft)) return;
            // Unlike creation, results are stored on the draft itself, so closing or replacing the
            // draft discards them along with it.
            draft.ParentIdentity = identity;
            draft.Problem = problem;
            Changed?.Invoke();
        }, null);
    }

    /// <summary>
    /// Same snapshot test as creation, plus CanMtpDelete, so focus moving to a folder or any new
    /// mark also makes the review stale.
    /// </summary>
    private bool MtpDeleteCurrent(MtpDeleteDraft draft)
        => !_disposed && !_exitWhenIdle && !_foregroundLost
        && ReferenceEquals(Active, draft.Listing)
        && Active.Location == draft.Folder
        && Active.Generation == draft.Generation
        && Active.MarkRevision == draft.MarkRevision
        && Active.State == ListingState.Ready
        && !Active.IsRefreshing
        && Active.Issues.Count == 0
        && CanMtpDelete;

    private void MtpDeleteReviewKey(KeyChord key, string text)
    {
        // Escape first leaves the details view; only a second Escape closes the review.
        if (key == new KeyChord("Escape"))
        {
            if (_mtpDelete is { Details: true } open) { open.Details = false; open.DetailOffset = 0; }
            else CloseMtpDeleteReview();
            return;
        }
        if (key == new KeyChord("F3"))
        {
            // F3 toggles details and always restarts the scroll at the top.
            if (_mtpDelete is { } open) { open.Details = !open.Details; open.DetailOffset = 0; }
            return;
        }
        // While details are open, unmodified arrow and page keys scroll instead of editing. Down
        // and PageDown have no upper bound here; DrawMtpDeleteReview clamps the offset.
        if (_mtpDelete is { Details: true } detailsReview && key.Mods == KeyMods.None)
        {
            if (key.Key == "Up") { detailsReview.DetailOffset = Math.Max(0, detailsReview.DetailOffset - 1); return; }
            if (key.Key == "Down") { detailsReview.DetailOffset++; return; }
            if (key.Key == "PageUp") { detailsReview.DetailOffset = Math.Max(0, detailsReview.DetailOffset - Math.Max(1, _height - FullTime)); return; }
            if (key.Key == "PageDown") { detailsReview.DetailOffset += Math.Max(1, _height - FullTime); return; }
        }
        // Editing the field clears the draft problem, but a failed capture still blocks Enter
        // because ParentIdentity remains null.
        if (key == new KeyChord("Enter")) SubmitMtpDelete();
        else if (Edit(key, text) && _mtpDelete is { } review) review.Problem = null;
    }

    private void SubmitMtpDelete()
    {
        if (!CanAccept) { _sizeBlockedApproval = true; return; }
        lock (_admission)
        {
            // Nothing happens until the background check has stored a parent identity.
            if (_mtpDelete is not { } draft || draft.ParentIdentity is not { } identity) return;
            if (!MtpDeleteCurrent(draft)) { draft.Problem = "Device listing or selection changed; Esc, refresh, review."; return; }
            if (!Typed(FieldText, PermanentConfirmation)) { draft.Problem = TypeWordRefusal(PermanentConfirmation, "delete this file from the device permanently"); return; }
            // Any outstanding problem on the draft still blocks the job.
            if (draft.Problem is not null) return;
            try
            {
                // The registration callback receives the accepted job. It records the listing,
                // folder and mark revision under that job and tells the listing which item is
                // being operated on.
                var job = _jobs.SubmitWithRegistration(new JobRequest
                {
                    Kind = JobKind.DeletePermanent,
                    Sources = [draft.Item],
                    ExpectedProviderDestinationIdentity = identity,
                    Description = "Delete one device file permanently"
                }, accepted => {
                    _origins.TryAdd(accepted, (draft.Listing, draft.Folder, draft.MarkRevision));
                    draft.Listing.RememberOperation([draft.Item]);
                });
                CloseMtpDeleteReview();
                _status = job.ShortId + " accepted - F12 shows the permanent device deletion outcome.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            { draft.Problem = exception.Message; }
        }
    }

    private void CloseMtpDeleteReview()
    {
        // Same teardown order as the create review: bump the generation, cancel and dispose, then
        // clear the draft and field.
        _mtpDeleteGeneration++; CancelWork(_mtpDeleteStop); _mtpDeleteStop?.Dispose(); _mtpDeleteStop = null;
        _mtpDelete = null; _field.Set(""); _sizeBlockedApproval = false;
        ClosePage(Page.MtpDeleteReview);
    }

    private void DrawMtpDeleteReview(TerminalFrame frame)
    {
        if (_mtpDelete is not { } draft) return;
        string shown = ShownDevicePath(draft.Folder, draft.Listing.Provider, draft.Item.Name);
        frame.Put(0, 0, "=^.^=  DEVICE / DELETE ONE FILE PERMANENTLY", true, tone: FrameTone.Warning);
        frame.Put(2, 0, "File " + TerminalText.TailCell(shown, Math.Max(12, _width - 6)), tone: FrameTone.Target);
        // Shows the size as listed in the panel, not a fresh reading from the device.
        frame.Put(3, 0, Many(draft.Item.Size, "listed byte") + ". No device Trash or Undo.", tone: FrameTone.Warning);
        PutField(frame, 5, TypeWordLabel(PermanentConfirmation), FrameTone.Target);
        frame.Put(7, 0, draft.Details ? "F3 List  Up/Down Scroll complete evidence" : "F3 Complete path and object IDs", tone: FrameTone.Muted);
        if (draft.Details)
        {
            // Builds the evidence list as muted labels each followed by wrapped values: the full
            // path, then the file object ID, then the parent ID or a checking note.
            var lines = new List<(string Text, FrameTone Tone)> { ("SOURCE · exact device file", FrameTone.Muted) };
            lines.AddRange(TerminalText.Wrap(shown, _width - 2).Select(line => (line, FrameTone.Target)));
            lines.Add(("FILE OBJECT ID · selected", FrameTone.Muted));
            lines.AddRange(TerminalText.Wrap(TerminalText.Evidence(draft.Item.ProviderSourceIdentity ?? "unavailable"), _width - 2).Select(line => (line, FrameTone.Mark)));
            lines.Add(("PARENT OBJECT ID · reviewed", FrameTone.Muted));
            lines.AddRange(TerminalText.Wrap(TerminalText.Evidence(draft.ParentIdentity ?? "checking…"), _width - 2).Select(line => (line, FrameTone.Mark)));
            int rows = Math.Max(1, _height - FullTime);
            // Clamps the offset and writes it back, so extra Down presses cannot scroll past the
            // end. For example, with 10 lines and 6 rows the offset stays at 4 or below, and the
            // next Up moves at once.
            draft.DetailOffset = Math.Clamp(draft.DetailOffset, 0, Math.Max(0, lines.Count - rows));
            for (int row = 0; row < rows && row + draft.DetailOffset < lines.Count; row++)
            {
                var (text, tone) = lines[row + draft.DetailOffset];
                // Evidence starts on row 8, below the hint line, indented two cells and limited to
                // the width.
                frame.Put(8 + row, 2, text, limit: _width - 2, tone: tone);
            }
        }
        frame.Put(_height - 4, 0, FitKeys(_width, "Typing delete removes this exact file from the device. Esc keeps it.", "Typing delete removes this exact file. Esc keeps it."), tone: FrameTone.Warning);
        // A stale snapshot wins, then a stored problem, then the rule for the still-untyped
        // confirmation word.
        string? state = !MtpDeleteCurrent(draft) ? "Device listing or selection changed; Esc, refresh, review."
            : draft.Problem ?? (Typed(FieldText, PermanentConfirmation) ? null : TypeWordRule(PermanentConfirmation));
        frame.Put(_height - 2, 0, TerminalText.Evidence(state ?? (draft.ParentIdentity is null ? "Checking the selected file and parent folder ID…" : FitKeys(_width, "Ready. Object and parent IDs are checked again before deletion.", "Ready. Object and parent IDs are rechecked before deletion."))), tone: state is null ? FrameTone.Ready : FrameTone.Warning);
        // The delete hint needs no problem, a captured parent identity and CanAccept; otherwise
        // the footer says delete is unavailable.
        frame.Put(_height - 1, 0, DetailsKeys(draft.Details, state is null && draft.ParentIdentity is not null && CanAccept ? FitKeys(_width, "Enter Delete permanently  F3 Complete path  Esc Cancel", "Enter Delete  F3 Path  Esc Cancel") : "Delete unavailable   F3 Path   Esc Cancel"), tone: FrameTone.Accent);
    }

    /// <summary>
    /// Same rules as delete, except that a focused directory can also be renamed.
    /// </summary>
    private bool CanMtpRename {
        get {
            var folder = Active.Location;
            return folder is not null && folder.Scheme == "mtp" && folder.Session is not null && folder.Path.Length > 0
                && Active.MarkedCount == 0 && Active.Provider is IMtpMutationDestination && Active.Provider is ISelectedSourceReview
                && (Active.Provider.GetCapabilities(folder) & LocationCapabilities.Rename) != 0
                && Active.TryGetFocused(out var focused) && (focused.Kind == EntryKind.File || focused.Kind == EntryKind.Directory)
                && !focused.Has(EntryFlags.Alternate | EntryFlags.ReparsePoint | EntryFlags.Offline)
                && Active.Provider.GetItemRef(folder, focused).ProviderSourceIdentity is not null;
        }
    }

    private string MtpPanelFooter()
    {
        // Copy to local is offered when the active location has a session and the other panel
        // shows the file system.
        bool extract = Active.Location?.Session is not null && Target.Location?.IsFileSystem == true;
        string full = "F1 Help Enter Browse F3 View" + (CanMtpRename ? " F2 Rename" : "") + (extract ? " F5 Copy to local" : "") + (CanMtpCreateFolder ? " F7 New folder" : "") + (CanMtpDelete ? " F8 Delete file" : "") + " R Refresh C Menu F12 Ops F10 Quit";
        // When every mutation and copy is off, the compact footer says the device is read-only;
        // otherwise it lists only the actions that are available.
        string compact = !extract && !CanMtpRename && !CanMtpCreateFolder && !CanMtpDelete ? "MTP READ ONLY Enter Browse F3 View R Refresh F10 Quit" : "MTP " + (CanMtpRename ? "F2 Rename " : "") + (extract ? "F5 Copy " : "") + (CanMtpCreateFolder ? "F7 Folder " : "") + (CanMtpDelete ? "F8 Delete " : "") + "R Refresh F10 Quit";
        return FitKeys(_width, full, compact);
    }
}
