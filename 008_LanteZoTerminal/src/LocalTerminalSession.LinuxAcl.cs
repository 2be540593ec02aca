/*
 * Draws the review screen for creating links, and runs a Linux POSIX ACL flow: capture an entry's
 * ACL, choose a grant or removal in a form, prepare that change in background I/O, then submit it
 * as a job. Each background step runs through _io.RunOwned, keyed by the path's device, and
 * reports back via _owner.TryPost. A posted result is applied only while the session is
 * undisposed, the expected page is live, and _linuxAclGeneration still equals the value the step
 * started with. Otherwise the review and its cancellation source are disposed. CloseLinuxAcl bumps
 * that generation, cancels pending work, disposes the held review and closes every ACL page.
 */
using LanteZo.Core;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Permissions;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Layout: the title is on row 0, the source and destination on rows 1 and 2, and the kind on
    /// row 3. The plan list starts at row 5, or at row 7 when a single item puts the link-name
    /// field on row 5. The list ends at _height - 4, the message sits at _height - 3, and the key
    /// hints use the last row.
    /// </summary>
    private void DrawLinkReview(TerminalFrame frame)
    {
        var review = _link; if (review == null) return;
        var kind = LinkPlanner.KindName(review.Kind);
        frame.Put(0, 0, "=^.^=  CREATE " + (review.Items.Length == 1 ? kind : kind + "s").ToUpperInvariant(), true, tone: FrameTone.Accent);
        // Column budget for a path, one column short of the width after the label, floored at 1.
        // For example, _width 80 gives 80 - 1 - 9 = 70. "LINKS IN " is also nine characters, so
        // row 2 reuses the same width.
        const string from = "ITEMS IN "; int width = Math.Max(1, _width - 1 - from.Length);
        frame.Put(1, 0, from + TerminalText.ReviewCell(TerminalText.PathEvidence(review.Source.Path), width), limit: _width, tone: FrameTone.Default);
        frame.Put(2, 0, "LINKS IN " + TerminalText.ReviewCell(TerminalText.PathEvidence(review.Destination.Path), width), limit: _width, tone: FrameTone.Target);
        // Only symbolic links offer the relative or absolute target choice, so other kinds get no
        // suffix.
        var relative = review.Kind == LinkKind.Symbolic ? review.Relative ? "; targets stored relative to the link (F3: absolute)" : "; targets stored absolute (F3: relative)" : "";
        frame.Put(3, 0, "KIND  " + kind + " (F2 changes it)" + relative, limit: _width, tone: FrameTone.Accent);
        int rows = 5;
        if (review.Items.Length == 1) { PutField(frame, 5, "Link name > ", FrameTone.Target); rows = 7; }
        int last = _height - 4;
        // Before rows exist, the list area stays blank unless planning is still computing.
        // PutRootList receives Offset by reference, and its return value is kept as PageRows.
        if (review.Rows is not { } seen) { if (review.Computing) frame.Put(rows, 0, "Planning the links" + TerminalGlyphs.Ellipsis, limit: _width, tone: FrameTone.Muted); }
        else review.PageRows = PutRootList(frame, rows, last, seen.Count, ref review.Offset, index => {
            var row = seen[index];
            var text = TerminalText.NameEvidence(Path.GetFileName(row.LinkPath), false, false) + " " + TerminalText.Arrow + " " + TerminalText.PathEvidence(row.TargetText);
            // Rows with a problem get a "!" prefix and warning tone. The others are padded with
            // two spaces so the names stay aligned.
            return row.Problem is { } issue ? ("! " + text + "  " + TerminalText.Evidence(issue), FrameTone.Warning) : ("  " + text, FrameTone.Default);
        });
        var blocked = review.Rows?.Count(row => row.Problem != null) ?? 0;
        // Message priority is the review problem first, then nothing while computing, then the
        // count of blocked rows, then the count to be created. For example, with 3 rows and one
        // blocked, the blocked-count sentence is shown in warning tone.
        var message = review.Problem is { } problem ? TerminalText.Evidence(problem) : review.Computing ? "" : blocked > 0 ? Many(blocked, "link") + " cannot be created as planned; nothing is created until every one can." : Many(review.Rows?.Count ?? 0, kind) + " will be created. Enter creates; Undo removes each while it is unchanged.";
        if (message.Length > 0) PutMessage(frame, _height - 3, 2, message, blocked > 0 || review.Problem != null ? FrameTone.Warning : FrameTone.Completed);
        // The hints run from longest to shortest, so FitKeys can pick one that suits the terminal
        // width.
        frame.Put(_height - 1, 0, FitKeys(_width, [
            "Enter Create  F2 Kind  F3 Relative  PgUp/PgDn List  Esc Cancel", "Enter Create  F2 Kind  F3 Relative  Esc Cancel",
            "Enter Create  F2 Kind  Esc Cancel"]), tone: FrameTone.Accent);
    }
    /// <summary>
    /// Accepts only Linux and a properties entry that has been read and is a plain file or
    /// directory, not a link. The fields are copied into locals so the deferred callback uses the
    /// entry that was current when the key was pressed.
    /// </summary>
    private void OpenLinuxAcl()
    {
        if (!OperatingSystem.IsLinux()) { _status = "POSIX ACL inspection is qualified on Linux only."; return; }
        if (_properties is null || _propertiesSource is null || _propertiesPath is null) { _status = "Read the entry first, then press L to inspect its ACLs."; return; }
        if (_properties.Stat.IsLink || _propertiesSource.Kind is not (EntryKind.File or EntryKind.Directory)) { _status = "A link or special entry is not an admitted ACL target."; return; }
        var source = _propertiesSource; var identity = _properties.Stat.Identity; var path = _propertiesPath;
        WhenPathAllowed(path, PageAsNow(), () => OpenLinuxAclAllowed(source, identity, path));
    }

    /// <summary>
    /// CloseLinuxAcl first discards any earlier ACL state. The generation is then bumped again for
    /// this capture, and the token is stored so a later close can cancel it. The task is discarded
    /// because its result arrives through the posted callback.
    /// </summary>
    private void OpenLinuxAclAllowed(ItemRef source, FileIdentity identity, string path)
    {
        CloseLinuxAcl(Page.Properties); _page = Page.PosixAclInspect; _detailOffset = 0; _linuxAclBusy = true;
        var generation = ++_linuxAclGeneration; var stop = _linuxAclStop = new CancellationTokenSource(); _ = CaptureLinuxAclAsync(source, identity, path, generation, stop);
    }

    /// <summary>
    /// Cancellation is swallowed only when this capture's own token fired. Any other exception
    /// except OutOfMemoryException becomes problem text. On every path where the review is not
    /// stored, the review and the token are disposed: a stale result, a post that is refused, or a
    /// post whose callback is dropped.
    /// </summary>
    private async Task CaptureLinuxAclAsync(ItemRef source, FileIdentity identity, string path, int generation, CancellationTokenSource stop)
    {
        LinuxAclGrantReview? captured = null; string? problem = null;
        try { captured = await _io.RunOwned(PathUtil.GetDeviceKey(path), IoPriority.UserForeground, ct => LinuxAclGrantReview.Capture(source, identity, ct), stop.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { problem = ex.Message; }
        var review = captured; // Lambda captures a variable, not the CA1508 definite-null flow narrowing.
        if (!_owner.TryPost(() =>
        {
            if (_disposed || !IsLive(page => page is Page.PosixAclInspect or Page.PosixAclGrantForm) || generation != _linuxAclGeneration) { review?.Dispose(); stop.Dispose(); return; }
            // A missing review with no error text still yields a generic problem, so the page
            // never shows an empty result silently.
            _linuxAcl = review; _linuxAclProblem = problem ?? (review is null ? "The original POSIX ACL could not be read." : null); _linuxAclBusy = false;
            // _linuxAclStop is cleared only if it still refers to this token, so a newer
            // operation's token is left intact.
            if (ReferenceEquals(_linuxAclStop, stop)) _linuxAclStop = null; stop.Dispose(); Changed?.Invoke();
        }, () => { review?.Dispose(); stop.Dispose(); })) { review?.Dispose(); stop.Dispose(); }
    }
    /// <summary>
    /// Only unmodified keys act. N opens an access grant, U removes a named rule, D opens a default
    /// grant, X removes the default ACL, and R re-reads the properties. A page step is _height - 6
    /// rows, at least 1. Up and PageUp clamp at 0, while Down and PageDown have no bound here.
    /// </summary>
    private void LinuxAclInspectKey(KeyChord key)
    {
        if (key.Mods != 0) return;
        switch (key.Key) {
         case "Escape": CloseLinuxAcl(Page.Properties); break;
         case "N": OpenLinuxAclGrantForm(false); break;
         case "U": OpenLinuxAclGrantForm(false, true); break;
         case "D": OpenLinuxAclGrantForm(true); break;
         case "X": OpenLinuxAclRemove(); break;
         case "R": CloseLinuxAcl(Page.Properties); RefreshProperties(); break;
         case "PageDown": _detailOffset += Math.Max(1, _height - 6); break;
         case "PageUp": _detailOffset = Math.Max(0, _detailOffset - Math.Max(1, _height - 6)); break;
         case "Down": _detailOffset++; break;
         case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); break;
        }
    }

    /// <summary>
    /// Preconditions: the review is captured and not refused. A default rule needs a bound
    /// directory whose default ACL is either not applicable or read with rows. Removing a named
    /// rule needs an existing named user or group row. The form then resets to a user target,
    /// rights 4, and an empty field capped at 10 characters.
    /// </summary>
    private void OpenLinuxAclGrantForm(bool isDefault, bool removeNamed = false)
    {
        var review = _linuxAcl;
        if (review is not { IsCaptured: true, Refusal: null }) { _linuxAclProblem = review?.Refusal ?? "Read the ACL again before adding a rule."; return; }
        if (isDefault && review.Snapshot.Binding?.Identity.Kind != PermissionObjectKind.Directory) { _linuxAclProblem = "Default ACL rules require a bound directory."; return; }
        if (isDefault && (review.DefaultStatus is not PermissionReadStatus.NotApplicable and not PermissionReadStatus.Read ||
            (review.DefaultStatus is PermissionReadStatus.Read && review.DefaultRows.IsEmpty))) { _linuxAclProblem = "The original directory default ACL could not be established."; return; }
        if (removeNamed && !review.BeforeRows.Any(row => row.Tag is PosixAclTag.User or PosixAclTag.Group)) { _linuxAclProblem = "No named access rule exists on this bound object."; return; }
        _page = Page.PosixAclGrantForm; _detailOffset = 0; _linuxAclProblem = null; _linuxAclGroup = false; _linuxAclDefault = isDefault; _linuxAclRemoveNamed = removeNamed; _linuxAclRights = 4; _field.Set("", 10);
    }

    private void OpenLinuxAclRemove()
    {
        // Removing the default ACL needs a bound directory whose default ACL was read and is
        // non-empty.
        if (_linuxAcl is not { IsCaptured: true, Refusal: null } review || review.Snapshot.Binding?.Identity.Kind != PermissionObjectKind.Directory || review.DefaultStatus is not PermissionReadStatus.Read || review.DefaultRows.IsEmpty) { _linuxAclProblem = "Select a bound directory with a readable default ACL to remove."; return; }
        if (_propertiesPath is not { } path) return;
        // _linuxAcl is cleared while preparing so no key handler acts on the review.
        // _linuxAclFromForm is false so Escape from the review does not reopen the form.
        _linuxAcl = null; _linuxAclBusy = true; _linuxAclProblem = null; _linuxAclFromForm = false;
        // The generation is not bumped here, so any CloseLinuxAcl called during preparation makes
        // this result stale.
        var generation = _linuxAclGeneration; var stop = _linuxAclStop = new CancellationTokenSource(); _ = PrepareLinuxAclRemoveAsync(review, path, generation, stop);
    }

    /// <summary>
    /// The review prepares the default-ACL removal in place. IsPrepared is read before posting, and
    /// on success the inspect page becomes the grant review page.
    /// </summary>
    private async Task PrepareLinuxAclRemoveAsync(LinuxAclGrantReview review, string path, int generation, CancellationTokenSource stop)
    {
        string? problem = null;
        try { await _io.RunOwned(PathUtil.GetDeviceKey(path), IoPriority.UserForeground, ct => { review.PrepareRemoveDefault(ct); return true; }, stop.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { problem = ex.Message; }
        var prepared = review.IsPrepared;
        if (!_owner.TryPost(() => {
            if (_disposed || !IsLive(Page.PosixAclInspect) || generation != _linuxAclGeneration) { review.Dispose(); stop.Dispose(); return; }
            _linuxAcl = review; _linuxAclBusy = false; _linuxAclProblem = problem;
            if (prepared) { EntryOf(Page.PosixAclInspect).DetailOffset = 0; Become(Page.PosixAclInspect, Page.PosixAclGrantReview); }
            if (ReferenceEquals(_linuxAclStop, stop)) _linuxAclStop = null; stop.Dispose(); Changed?.Invoke();
         }, () => { review.Dispose(); stop.Dispose(); })) { review.Dispose(); stop.Dispose(); }
    }

    /// <summary>
    /// Escape with no usable review re-reads the ACL from the properties, then closes to properties
    /// if the form is still showing. Otherwise it returns to the inspect page. Tab toggles between
    /// user and group.
    /// </summary>
    private void LinuxAclGrantFormKey(KeyChord key, string text)
    {
        switch (key) {
         case ("Escape", KeyMods.None): if (_linuxAclBusy || _linuxAcl is not { IsCaptured: true }) { OpenLinuxAcl(); if (VisiblePage == Page.PosixAclGrantForm) CloseLinuxAcl(Page.Properties); } else { _page = Page.PosixAclInspect; _linuxAclProblem = null; } break;
         case ("Tab", KeyMods.None) or ("Tab", KeyMods.Shift): if (!_linuxAclBusy && _linuxAcl is { IsCaptured: true, Refusal: null }) { _linuxAclGroup = !_linuxAclGroup; _linuxAclProblem = null; } break;
         // Rights cycle through 0–7 with wraparound: 7 up gives (8 & 7) = 0, and 0 down gives (7 &
         // 7) = 7. The rights keys are disabled when removing a named rule.
         case ("Up", KeyMods.None) when !_linuxAclBusy && _linuxAcl is { IsCaptured: true, Refusal: null } && !_linuxAclRemoveNamed: _linuxAclRights = (byte)((_linuxAclRights + 1) & 7); _linuxAclProblem = null; break;
         case ("Down", KeyMods.None) when !_linuxAclBusy && _linuxAcl is { IsCaptured: true, Refusal: null } && !_linuxAclRemoveNamed: _linuxAclRights = (byte)((_linuxAclRights + 7) & 7); _linuxAclProblem = null; break;
         case ("Enter", KeyMods.None) when !_linuxAclBusy && _linuxAcl is { IsCaptured: true, Refusal: null }: PrepareLinuxAclGrant(); break;
         default: if (!_linuxAclBusy && _linuxAcl is { IsCaptured: true, Refusal: null } && Edit(key, text)) _linuxAclProblem = null; break;
        }
    }

    private void PrepareLinuxAclGrant()
    {
        if (_linuxAcl is not { } review || _propertiesPath is not { } path) return;
        // Accepts 1 to 10 ASCII digits that parse as a uint, excluding uint.MaxValue. For example,
        // "4294967296" passes the length and digit checks but fails TryParse.
        var id = FieldText; if (id.Length is < 1 or > 10 || !id.All(char.IsAsciiDigit) || !uint.TryParse(id, out var numeric) || numeric == uint.MaxValue) { _linuxAclProblem = "Enter a numeric UID or GID from 0 to 4294967294."; return; }
        // _linuxAclFromForm is set so Escape from the review can restore this form.
        _linuxAcl = null; _linuxAclBusy = true; _linuxAclProblem = null; _linuxAclFromForm = true;
        var generation = _linuxAclGeneration; var stop = _linuxAclStop = new CancellationTokenSource(); _ = PrepareLinuxAclGrantAsync(review, id, _linuxAclGroup, _linuxAclRights, _linuxAclDefault, _linuxAclRemoveNamed, path, generation, stop);
    }

    /// <summary>
    /// Runs either the named-rule removal or the rule preparation against the review. The result is
    /// applied only while the grant form is still live.
    /// </summary>
    private async Task PrepareLinuxAclGrantAsync(LinuxAclGrantReview review, string id, bool group, byte rights, bool isDefault, bool removeNamed, string path, int generation, CancellationTokenSource stop)
    {
        string? problem = null;
        try { await _io.RunOwned(PathUtil.GetDeviceKey(path), IoPriority.UserForeground, ct => {
            if (removeNamed) review.PrepareRemoveAccess(id, group, ct); else review.Prepare(id, group, rights, ct, isDefault); return true; }, stop.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { problem = ex.Message; }
        var prepared = review.IsPrepared;
        if (!_owner.TryPost(() => {
            if (_disposed || !IsLive(Page.PosixAclGrantForm) || generation != _linuxAclGeneration) { review.Dispose(); stop.Dispose(); return; }
            _linuxAcl = review; _linuxAclBusy = false; _linuxAclProblem = problem;
            if (prepared) { EntryOf(Page.PosixAclGrantForm).DetailOffset = 0; Become(Page.PosixAclGrantForm, Page.PosixAclGrantReview); }
            if (ReferenceEquals(_linuxAclStop, stop)) _linuxAclStop = null; stop.Dispose(); Changed?.Invoke();
        }, () => { review.Dispose(); stop.Dispose(); })) { review.Dispose(); stop.Dispose(); }
    }

    /// <summary>
    /// Y submits only when CanAccept holds and the review is prepared. Every other key is a scroll
    /// step or Escape.
    /// </summary>
    private void LinuxAclGrantReviewKey(KeyChord key)
    {
        if (key.Mods != 0) return;
        if (key.Key == "Escape") { ReturnFromLinuxAclReview(); return; }
        switch (key.Key) {
         case "PageDown": _detailOffset += Math.Max(1, _height - 6); break;
         case "PageUp": _detailOffset = Math.Max(0, _detailOffset - Math.Max(1, _height - 6)); break;
         case "Down": _detailOffset++; break;
         case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); break;
         // Under _admission, a closing session is checked before submitting, so no change is
         // queued during shutdown.
         case "Y" when CanAccept && _linuxAcl is { IsPrepared: true } review: lock (_admission) {
            if (_exitWhenIdle || _foregroundLost) { _linuxAclProblem = "The session is closing; no ACL change was submitted."; break; }
            // The status text names the change by testing removal first, then default rule, then
            // named removal, with access rule as the fallback.
            try { var job = review.Submit(_jobs); CloseLinuxAcl(Page.Panels); _status = job.ShortId + " " + (review.IsRemoval ? "default ACL removal" : review.IsDefaultRule ? "default ACL rule" : review.IsNamedRemoval ? "access ACL removal" : "access ACL rule") + " accepted; F12 shows its journaled outcome."; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { CloseLinuxAcl(Page.Panels); _status = "ACL change was not admitted: " + ex.Message; }
         } break;
        }
    }

    /// <summary>
    /// The form values are saved first because OpenLinuxAcl goes through CloseLinuxAcl, which
    /// resets the default and remove-named flags. If the page is still the review afterwards,
    /// reopening did not proceed, so the flow closes to properties. If the flow reached the inspect
    /// page and came from the form, the saved form is restored.
    /// </summary>
    private void ReturnFromLinuxAclReview()
    {
        var id = FieldText; var from = _linuxAclFromForm; var group = _linuxAclGroup; var isDefault = _linuxAclDefault; var removeNamed = _linuxAclRemoveNamed; var rights = _linuxAclRights;
        OpenLinuxAcl();
        if (VisiblePage == Page.PosixAclGrantReview) { CloseLinuxAcl(Page.Properties); return; }
        if (VisiblePage != Page.PosixAclInspect || !from) return;
        _page = Page.PosixAclGrantForm; _linuxAclGroup = group; _linuxAclDefault = isDefault; _linuxAclRemoveNamed = removeNamed; _linuxAclRights = rights; _field.Set(id, 10);
    }

    /// <summary>
    /// Bumping the generation makes every pending posted result stale before the work is cancelled
    /// and the review is disposed.
    /// </summary>
    private void CloseLinuxAcl(Page returnPage = Page.Properties)
    { _linuxAclGeneration++; CancelWork(_linuxAclStop); _linuxAclStop = null; _linuxAcl?.Dispose(); _linuxAcl = null; _linuxAclBusy = false; _linuxAclProblem = null; _linuxAclDefault = _linuxAclRemoveNamed = false; ClosePage(page => page is Page.PosixAclInspect or Page.PosixAclGrantForm or Page.PosixAclGrantReview, returnPage); }
}
