/*
 * Runs the review page that must come before a local delete or move to the bin, and the entry
 * point of the disk usage analysis. OpenDeleteReview captures a LocalDeleteDraft, either at once
 * or, for more than 64 marks, in the background behind a Capturing page. EnterDeleteReview and
 * PrepareDelete then ask the draft for a LocalDeleteReview. Each background result is posted back
 * through _owner and kept only while its generation number still matches, so a closed or restarted
 * review drops late results. SubmitDelete hands the prepared review to the job system under the
 * _admission lock, and CloseDeleteReview disposes the draft. OpenDiskUsage reuses a held or parked
 * analysis before starting a new one, and ParkUsage keeps at most four finished ones.
 */
using LanteZo.Core.Analysis;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Transfers;

namespace LanteZo.Terminal;

sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>ACE inheritance flags as text, followed by the raw value.</summary>
    static string DescribeDarwinFlags(uint flags)
    {
        // The 0x10 bit only chooses the first word, so the list is never empty. For example, 0x30
        // gives "inherited, files inherit  ·  ACE flags 0x00000030".
        List<string> names = [(flags & 0x10) != 0 ? "inherited" : "explicit"];
        if ((flags & 0x20) != 0) names.Add("files inherit");
        if ((flags & 0x40) != 0) names.Add("folders inherit");
        if ((flags & 0x80) != 0) names.Add("limit inheritance");
        if ((flags & 0x100) != 0) names.Add("inherit only");
        // Bits 0x1 to 0xF are inside this mask but have no name, so they show only in the raw
        // value. Any bit above 0x1FF is reported as a masked remainder: 0x1010 gives "inherited,
        // other 0x00001000".
        const uint known = 0x1FF;
        if ((flags & ~known) != 0) names.Add($"other 0x{flags & ~known:X8}");
        return $"{string.Join(", ", names)}  ·  ACE flags 0x{flags:X8}";
    }

    /// <summary>
    /// focusedOnly limits the draft to the focused item and never takes the background capture
    /// path. toUsage makes closing the review go back to the disk usage page.
    /// </summary>
    void OpenDeleteReview(bool permanent, bool focusedOnly = false, bool toUsage = false)
    {
        if (RefuseInArchive()) return;
        if (_foregroundLost || ExitPending()) return;
        if (SessionStateRefusal() is { } blocked) { _status = blocked; return; }
        // The lambda repeats this same call with the same arguments. A true result means the call
        // ends here for now.
        if (WaitForListing(() => OpenDeleteReview(permanent, focusedOnly, toUsage))) return;
        CancelPanelFind();
        // This is set before either capture path, so the Capturing page, PrepareDelete and the
        // drawing all read the same mode.
        _deletePermanent = permanent;
        var listing = Active;
        // Past 64 marks the origin is captured first, behind a page showing the count.
        if (listing.MarkedCount > 64 && !focusedOnly)
        {
            // The new generation makes any earlier capture that is still running fail the check in
            // ReceiveCapturedDeleteDraftAsync when it finishes.
            int generation = ++_captureGeneration;
            CancellationTokenSource stop = _captureStop = new();
            _captureCount = listing.MarkedCount;
            _deleteCapture = true;
            _usageDeleteReturn = toUsage;
            _page = Page.Capturing;
            // The task is discarded. ReceiveCapturedDeleteDraftAsync catches the capture's
            // failures itself and turns them into status text.
            _ = ReceiveCapturedDeleteDraftAsync(LocalDeleteDraft.CaptureAsync(
                listing,
                _owner,
                _io,
                _jobs.FileOperations,
                _paths.Refusal,
                stop.Token),
                generation,
                stop);
        }
        else
        {
            // A null draft means nothing was focused or marked, and the page stays as it was.
            _deleteDraft = LocalDeleteDraft.Capture(listing, _owner, _io, _jobs.FileOperations, _paths.Refusal, focusedOnly);
            if (_deleteDraft is null) { _status = "Focus or mark an item to delete."; return; }
            _usageDeleteReturn = toUsage;
            EnterDeleteReview();
        }
    }

    /// <summary>
    /// Brings a background capture back to the owner. In each path where the draft is not kept as
    /// _deleteDraft, it is disposed here, and stop is disposed in every path that reaches a catch
    /// or the posted action.
    /// </summary>
    async Task ReceiveCapturedDeleteDraftAsync(
        Task<LocalDeleteDraft> pending,
        int generation,
        CancellationTokenSource stop)
    {
        LocalDeleteDraft draft;
        string failure = null;
        // On cancellation only the token source is released; the page and status are left for
        // whoever cancelled.
        try { draft = await pending.ConfigureAwait(false); }
        catch (OperationCanceledException) { stop.Dispose(); return; }
        catch (Exception exception)
        {
            draft = null;
            string text = exception.Message;
            failure = "Selection capture failed: " + text;
        }
        try
        {
            var posted = _owner.TryPost(() =>
            {
                // A result from an older capture, or one that arrives after the Capturing page was
                // left, is dropped.
                if (_disposed || generation != _captureGeneration || _page != Page.Capturing) { stop.Dispose(); return; }
                // Bumping the generation again means no other copy of this result can pass the
                // check above.
                _captureGeneration++;
                _deleteCapture = false;
                stop.Dispose();
                _captureStop = null;
                // A null draft here means the capture threw, so failure holds its message and the
                // Blocked page shows it.
                if (draft is null)
                {
                    _status = failure;
                    _page = Page.Blocked;
                }
                else
                {
                    _deleteDraft = draft;
                    EnterDeleteReview();
                }
            },
            () =>
            {
                draft?.Dispose();
                stop.Dispose();
            });
            // If the post was refused, nothing else will own the draft or the token source.
            if (!posted)
            {
                draft?.Dispose();
                stop.Dispose();
            }
        }
        catch
        {
            draft?.Dispose();
            stop.Dispose();
        }
    }

    void EnterDeleteReview()
    {
        // Each progress step of preparation asks for a redraw, so the counters on the page move.
        _deleteDraft.PreparationChanged += () => Changed?.Invoke();
        _deleteHidden = false;
        _deleteOffset = 0;
        // The background path moves the page on from Capturing. The direct path was never on
        // Capturing, so it sets the page here.
        if (!Become(Page.Capturing, Page.DeleteReview)) _page = Page.DeleteReview;
        FieldOf(Page.DeleteReview).Set(string.Empty, 32, 0, 0);
        PrepareDelete();
    }

    void PrepareDelete()
    {
        var draft = _deleteDraft;
        // A new generation makes any preparation still in flight lose its post, for example after
        // an F4 toggle.
        int generation = ++_deleteGeneration;
        // A null review shows the progress view and keeps SubmitDelete from acting.
        _deleteReview = null;
        _ = ReceiveDeleteReviewAsync(draft.PrepareAsync(new LocalDeleteInput(_deletePermanent, _deleteHidden)), generation);
    }

    async Task ReceiveDeleteReviewAsync(Task<LocalDeleteReview> pending, int generation)
    {
        LocalDeleteReview review;
        try { review = await pending.ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        _owner.Post(() =>
        {
            // Generation first: a cancelled, restarted or closed review loses quietly.
            if (_disposed || generation != _deleteGeneration || !IsLive(Page.DeleteReview)) return;
            _deleteReview = review;
            _deleteTwins = TerminalText.NormalizationTwins(review.Roots.Select(root => LeafName(root.Path)));
            // The map starts empty, so rows draw without look-alike warnings until
            // FindLocalLookAlikes reports.
            _deleteLookAlikes = new Dictionary<string, string>(StringComparer.Ordinal);
            FindLocalLookAlikes([.. review.Roots.Select(root => root.Path)], flagged =>
            {
                // ReferenceEquals also drops a report meant for an earlier review of the same
                // generation.
                if (_disposed || generation != _deleteGeneration || !ReferenceEquals(_deleteReview, review)) return;
                _deleteLookAlikes = flagged;
                Changed?.Invoke();
            });
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Only keys with no modifiers are commands. Every other key, and F3 when there are no roots,
    /// falls through to the confirmation field.
    /// </summary>
    void DeleteReviewKey(KeyChord key, string text)
    {
        if (key.Mods == 0)
        {
            switch (key.Key)
            {
                case "Escape":
                    CloseDeleteReview();
                    _status = "Nothing was deleted.";
                    return;
                case "F4":
                    // Toggling hidden marks changes the item set, so the review is prepared again
                    // from scratch.
                    _deleteHidden = !_deleteHidden;
                    _deleteOffset = 0;
                    PrepareDelete();
                    return;
                case "Up":
                    _deleteOffset = Math.Max(0, _deleteOffset - 1);
                    return;
                case "Down":
                    // There is no upper bound here. DrawDeleteReview clamps the offset through
                    // ScrollReviewList on the next frame.
                    _deleteOffset++;
                    return;
                case "F3":
                    if (_deleteReview?.Roots is { Count: > 0 } reviewed)
                    {
                        OpenFullNames(_deletePermanent ? "DELETE PERMANENTLY" : "MOVE TO " + RecycleText.BareDestination.ToUpperInvariant(),
                            reviewed.Select(root => FullNameLine(
                                root.Path, true, _deleteTwins.Contains(LeafName(root.Path)),
                                _deleteLookAlikes.GetValueOrDefault(root.Path))));
                        return;
                    }
                    break;
                case "PageUp":
                    // _deletePage is the page size measured by the last draw.
                    _deleteOffset = Math.Max(0, _deleteOffset - _deletePage);
                    return;
                case "PageDown":
                    _deleteOffset += _deletePage;
                    return;
                case "Enter":
                    SubmitDelete();
                    return;
            }
        }
        // Only the permanent review has a confirmation field to type into.
        if (_deletePermanent) Edit(key, text);
    }

    bool PermanentConfirmed => Typed(FieldText, PermanentConfirmation);

    /// <summary>
    /// The checks run in order: terminal size, typed confirmation, then under the lock the session
    /// state, preparation and staleness.
    /// </summary>
    void SubmitDelete()
    {
        // The flag is cleared again by CloseDeleteReview.
        if (!CanAccept) { _sizeBlockedApproval = true; return; }
        if (_deletePermanent && !PermanentConfirmed)
        {
            _status = TypeWordRefusal(PermanentConfirmation, "delete permanently");
            return;
        }
        lock (_admission)
        {
            // Exit, lost foreground, no draft or an unprepared review all end here without a
            // message.
            if (_exitWhenIdle || _foregroundLost || _deleteDraft is not { } draft ||
                _deleteReview is not { IsPrepared: true } review) return;
            // A review that no longer matches the draft is refused, and the message tells the user
            // how to review again.
            if (!draft.IsCurrent(review))
            {
                _status = "The folder or selection changed since this review: Esc, then "
                    + (review.Input.Permanent ? "Shift+F8" : "F8") + " reviews it again.";
                return;
            }
            var origin = Active; // This pane still holds what was reviewed (nav/mark/delete are blocked).
            try
            {
                // For each accepted job the callback records the origin pane, source location and
                // mark revision, and tells the pane which sources it covers.
                var job = draft.Submit(review, _jobs, accepted =>
                {
                    _origins.TryAdd(accepted, (origin, draft.SourceLocation, draft.MarkRevision));
                    origin.RememberOperation(accepted.Request.Sources);
                });
                // For example, a trash review of one root reads "<id> accepted: moving to
                // <destination> 1 item - F12 opens Operations".
                _status = job.ShortId + " accepted: " +
                    (review.Input.Permanent ? "deleting" : "moving to " + RecycleText.Destination) +
                    " " + UiCount(review.RootCount) + " item" + (review.RootCount == 1 ? "" : "s") + " - F12 opens Operations";
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                _status = exception.Message;
            }
            finally
            {
                // Submit may still throw; the review closes then all the same.
                CloseDeleteReview();
            }
        }
    }

    void CloseDeleteReview()
    {
        // Nothing posted before this close may land afterwards.
        _deleteGeneration++;
        _deleteDraft?.Dispose();
        _deleteDraft = null;
        _deleteReview = null;
        _deleteCapture = false;
        _sizeBlockedApproval = false;
        // A review opened from the analysis returns to it.
        bool toUsage = _usageDeleteReturn && _usage is not null;
        _usageDeleteReturn = false;
        ClosePage(Page.DeleteReview, toUsage ? Page.DiskUsage : 0);
        if (toUsage) AppendStatus("The analysis was read before; R reads it again for new totals.");
    }

    /// <summary>Rows for the review's list itself, between its header block and
    /// its warning block.</summary>
    int DeleteListHeight => Math.Max(1, _height - (_deletePermanent ? FullTime : 10));

    /// <summary>
    /// Draws the header, the scrolled list or its progress, the warning lines, the mode-specific
    /// footer, the readiness bar and the key line.
    /// </summary>
    void DrawDeleteReview(TerminalFrame frame)
    {
        var draft = _deleteDraft;
        var review = _deleteReview;
        bool permanent = _deletePermanent;
        frame.Put(0, 0, permanent ? "=^.^=  DELETE PERMANENTLY" :
            "=^.^=  MOVE TO " + RecycleText.BareDestination.ToUpperInvariant(), true,
            tone: permanent ? FrameTone.Warning : FrameTone.Accent);
        // Without a draft, only the title is drawn.
        if (draft is null) return;
        frame.Put(1, 0, "From " + TerminalText.ReviewPath(draft.SourceLocation.Path,
            Math.Max(10, _width - 5)), limit: _width, tone: FrameTone.Target);
        // The count depends on the F4 toggle, so it changes as hidden marks are included or left
        // out.
        int selected = draft.EffectiveCount(_deleteHidden);
        string helper = draft.HiddenRootCount == 0 ? ""
            : _deleteHidden ? $"   {UiCount(draft.HiddenRootCount)} hidden mark{Plural(draft.HiddenRootCount)} included (F4 leaves them out)"
            : $"   {UiCount(draft.HiddenRootCount)} hidden mark{Plural(draft.HiddenRootCount)} left out (F4 includes them)";
        frame.Put(2, 0, $"{UiCount(selected)} item{Plural(selected)}" + helper, limit: _width, tone:
            draft.HiddenRootCount > 0 && _deleteHidden ? FrameTone.Warning : FrameTone.Muted);
        frame.PutRule(3, 0, Math.Max(1, _width - 1));
        int top = 4, listHeight = DeleteListHeight;
        // While the review is not ready, prepared and total counts show, plus the scan's current
        // path when there are enough rows.
        if (review is null)
        {
            frame.Put(top, 0, "Checking each item's identity… " + UiCount(draft.PreparedRootCount) + "/" + UiCount(selected), tone: FrameTone.Muted);
            if (draft.ScanProgress is var (counted, where) && where is not null && listHeight > 2)
            {
                frame.Put(top + 1, 0, "Counted " + Many(counted, "item") + " inside so far; reading", tone: FrameTone.Muted);
                frame.Put(top + 2, 2, TerminalText.ReviewPath(where, Math.Max(10, _width - 3)), tone: FrameTone.Muted, role: TerminalRole.Path, limit: _width - 2);
            }
        }
        else if (review.Roots.Count == 0)
        {
            frame.Put(top, 0, TerminalText.Evidence(review.Problem ?? "Nothing to review."), limit: _width, tone: FrameTone.Warning);
        }
        else
        {
            string[] rows = [];
            LocalDeleteRoot[] shown = [];
            string note = null;
            (_deleteOffset, _deletePage) = ScrollReviewList(review.Roots.Count, listHeight, _deleteOffset, (offset, count) =>
            {
                shown = [.. review.Roots.Skip(offset).Take(count)];
                rows = [.. shown.Select(root => RootItem(root, permanent).Render(_width))];
                // For example, with 50 roots, offset 10 and 20 rows shown, this gives "20 more
                // below".
                int more = review.Roots.Count - offset - shown.Length;
                note = more > 0 ? UiCount(more) + " more below" : null;
                return rows.Length + (note is null ? 0 : 1) <= count;
            });
            for (int row = 0; row < rows.Length; row++)
                frame.Put(top + row, 0, rows[row], limit: _width, tone: shown[row].TrashProblem is not null || _deleteLookAlikes.ContainsKey(shown[row].Path) ? FrameTone.Warning : FrameTone.Normal);
            // The note takes the list's last row.
            if (note is not null && listHeight > 1) frame.Put(top + listHeight - 1, 0, note, limit: _width, tone: FrameTone.Muted);
        }
        int warning = top + listHeight;
        int warningRows = 1;
        // A review problem with roots listed takes the place of the summary line.
        if (review is not null && review.Problem is { } shortOfReview && review.Roots.Count > 0)
            frame.Put(warning, 0, TerminalText.Evidence(shortOfReview), limit: _width, tone: FrameTone.Warning);
        else if (review is not null && permanent)
        {
            const string link = "Only the listed items; ";
            // A partial count prefixes every figure with "at least".
            string id = review.Partial ? "at least " : "";
            const string files = "In folders: ";
            string counts = id + $"{UiCount(review.Files)} file{Plural(review.Files)}, {UiCount(review.Folders)} folder{Plural(review.Folders)}, {UiCount(review.Links)} link{Plural(review.Links)}" + (review.Other > 0 ? ", " + UiCount(review.Other) + " other" : "");
            string size = id + TerminalText.Bytes(review.Bytes) + " in all files";
            const string move = "; ";
            const string tail = " (counting stopped early)";
            // Without any folder root only the byte total is shown. Otherwise the line reads, for
            // example, "In folders: 3 files, 1 folder, 0 links; 2 KB in all files." before
            // wrapping.
            var parts = TerminalText.WordWrap(!review.Roots.Any(root => root.Kind == LocalDeleteRootKind.Folder) ? link + TerminalText.Bytes(review.Bytes) + " in files." :
                files + counts + move + size + (review.Partial ? tail : "") + ".", Math.Max(20, _width - 1));
            for (int index = 0; index < parts.Length && index < 2; index++)
                frame.Put(warning + index, 0, parts[index], limit: _width, tone: FrameTone.Target);
            // At most two lines, as the affordances stay visible.
            warningRows = Math.Max(1, Math.Min(2, parts.Length));
        }
        else if (review is not null)
        {
            // For example, RootCount 5 and TrashableCount 3 give "3 go to … 2 cannot and will stay
            // where they are."
            int cannot = review.RootCount - review.TrashableCount;
            string verb = review.TrashableCount == 1 ? "goes" : "go";
            // Each alternative in these lists is shorter than the one before it.
            frame.Put(warning, 0, cannot == 0
                ? review.RootCount == 1
                    ? FitKeys(_width, [ $"It goes to {TerminalText.TheBin} on its own file system. Nothing is deleted.",
                        $"It goes to {TerminalText.TheBin}; nothing is deleted." ])
                    : FitKeys(_width, [ $"All {UiCount(review.RootCount)} go to {TerminalText.TheBin} on their own file system. Nothing is deleted.",
                        $"All {UiCount(review.RootCount)} go to {TerminalText.TheBin}; nothing is deleted." ])
                : FitKeys(_width, [ $"{UiCount(review.TrashableCount)} {verb} to {TerminalText.TheBin}; {UiCount(cannot)} cannot and will " + (cannot == 1 ? "stay where it is." : "stay where they are."),
                    $"{UiCount(review.TrashableCount)} {verb} to {TerminalText.TheBin}; {UiCount(cannot)} " + (cannot == 1 ? "stays where it is." : "stay where they are.") ]),
                limit: _width, tone: cannot == 0 ? FrameTone.Target : FrameTone.Warning);
        }
        const string warn = "cannot be deleted here: they and the folders that hold them stay.";
        // These notes go below however many warning rows were used above, at most two more lines.
        if (review is not null && (review.Mounts > 0 || review.Unreadable > 0 || review.Unaddressable > 0))
        {
            string m = review.Mounts > 0 ? UiCount(review.Mounts) + " mounted file system" + Plural(review.Mounts) + " inside will be kept. " : "";
            string u = review.Unreadable > 0 ? UiCount(review.Unreadable) + " unreadable folder" + Plural(review.Unreadable) + " may be kept. " : "";
            string n = review.Unaddressable > 0 ? UiCount(review.Unaddressable) + " name" + Plural(review.Unaddressable) + " not valid UTF-8 (not counted) " + warn : "";
            string[] parts = TerminalText.WordWrap((m + u + n).TrimEnd(), Math.Max(20, _width - 1));
            for (int index = 0; index < parts.Length && index < 2; index++)
                frame.Put(warning + warningRows + index, 0, parts[index], tone: FrameTone.Warning);
        }
        const string block = "No copy is kept. Links go as links, never followed.";
        // The permanent footer uses three rows from _height - 5; the bin footer uses only _height
        // - 3.
        if (permanent)
        {
            frame.Put(_height - 5, 0, FitKeys(_width, ["Deletes exactly what was reviewed; no copy is kept. Links go as links, never followed.", block]), limit: _width, tone: FrameTone.Warning);
            frame.Put(_height - 4, 0, TypeWordRule(PermanentConfirmation), limit: _width, tone: FrameTone.Muted);
            PutField(frame, _height - 3, TypeWordLabel(PermanentConfirmation), PermanentConfirmed ? FrameTone.Warning : FrameTone.Danger);
        }
        else
        {
            string cut = OperatingSystem.IsWindows() ? "The Recycle Bin" : "Trash";
            frame.Put(_height - 3, 0, FitKeys(_width, [$"{cut} keeps items restorable. Items changed since this review stay put.",
                $"{cut} keeps items restorable; items changed since stay put.", $"Restorable from {TerminalText.TheBin}; changed items stay put."]), limit: _width, tone: FrameTone.Muted);
        }
        // The first case that holds wins: the size gate, no review yet, prepared and current,
        // prepared but stale, then not preparable.
        string bar = !CanAccept ? "Approval paused until the terminal is at least 60 x 18."
            : review is null ? "Start unavailable until every item is checked."
            : review.IsPrepared
                ? (draft is null || draft.IsCurrent(review) ? (permanent && !PermanentConfirmed ? "Waiting for the typed confirmation." : "Ready.")
                    : "The folder or selection changed since this review: Esc, then " +
                      (permanent ? "Shift+F8" : "F8") + " reviews it again.")
            : "Nothing can be deleted from this review.";
        frame.Put(_height - 2, 0, bar, limit: _width, tone: review is not null && review.IsPrepared ? FrameTone.Finished : FrameTone.Warning);
        frame.Put(_height - 1, 0, permanent ? FitKeys(_width,
            [ $"Enter Delete permanently   F4 Hidden marks   Up/Down PgUp/PgDn Scroll   Esc Cancel",
              $"Enter Delete permanently  F4 Hidden marks  Up/Down PgUp/PgDn Scroll  Esc Cancel",
              $"Enter Delete permanently  F4 Hidden  Up/Down PgUp/PgDn Scroll  Esc Cancel",
              $"Enter Delete  F4 Hidden  Up/Down Scroll  Esc Cancel" ])
            : FitKeys(_width, [ $"Enter Move to {RecycleText.BareDestination}   F4 Hidden marks   Up/Down PgUp/PgDn Scroll   Esc Cancel",
                $"Enter Move to {RecycleText.BareDestination}  F4 Hidden  Up/Down PgUp/PgDn Scroll  Esc Cancel",
                $"Enter {RecycleText.BareDestination}  F4 Hidden  Up/Down PgUp/PgDn Scroll  Esc Cancel",
                $"Enter {RecycleText.BareDestination}  F4 Hidden  Up/Down Scroll  Esc Cancel" ]), limit: _width, tone: FrameTone.Accent);
    }

    /// <summary>
    /// Builds one list row. Folder totals appear only in the permanent review, where they describe
    /// what is deleted.
    /// </summary>
    ReviewItem RootItem(LocalDeleteRoot root, bool permanent)
    {
        string name = LeafName(root.Path);
        string lookAlike = _deleteLookAlikes.GetValueOrDefault(root.Path);
        // A root that cannot go to the bin says so before anything else.
        if (root.TrashProblem is { } stays) return new("  stays   ", name, "   " + stays, LooksLike: lookAlike);
        return root.Kind switch
        {
            LocalDeleteRootKind.Folder => new("  folder  ", name, "/" + (permanent ?
                $"   {(root.Partial ? "at least " : "")}{UiCount(root.Files)} file{Plural(root.Files)}, {UiCount(root.Folders)} folder{Plural(root.Folders)}" +
                (root.Links > 0 ? ", " + UiCount(root.Links) + " link" + Plural(root.Links) : "") +
                ", " + TerminalText.Bytes(root.Bytes) + (root.Mounts > 0 ? ", " + UiCount(root.Mounts) + " mount kept" : "") : ""), LooksLike: lookAlike),
            LocalDeleteRootKind.Link => new("  link    ", name, "   removed as a link; its target stays", LooksLike: lookAlike),
            LocalDeleteRootKind.Special => new("  special ", name, "", LooksLike: lookAlike),
            _ => new("  file    ", name, "   " + TerminalText.Bytes(root.Bytes), LooksLike: lookAlike)
        };
    }

    /// <summary><c>s</c> for every count but one.</summary>
    static string Plural(long count) => count == 1 ? "" : "s";

    /// <summary>
    /// Checks in this order: archive, pending exit, an ordinary file system folder, analysis
    /// admission, a held analysis, a parked one, then the path check before a new run.
    /// </summary>
    void OpenDiskUsage()
    {
        if (RefuseInArchive()) return;
        if (ExitPending()) return;
        if (Active.Location is not { IsFileSystem: true } location)
        {
            _status = "Open an ordinary local folder to analyze its disk usage.";
            return;
        }
        if (AnalysisAdmission.Refusal() is { } busy) { _status = busy; return; }
        // A page still held returns as it was read.
        if (_usage is { } held && PathUtil.IsSameOrUnder(location.Path, held.Root))
        {
            _page = Page.DiskUsage;
            _status = "The analysis as it was read; R reads it again.";
            return;
        }
        // LastOrDefault picks the most recently parked analysis that covers the folder.
        if (_keptUsages.LastOrDefault(earlier =>
                PathUtil.IsSameOrUnder(location.Path, earlier.Root)) is { } kept)
        {
            // The chosen analysis leaves the list before the current one is parked, so it cannot
            // be trimmed or parked twice.
            _keptUsages.Remove(kept);
            ParkUsage(atEnd: true);
            _usage = kept;
            _page = Page.DiskUsage;
            _status = "The analysis kept from before; R reads it again.";
            return;
        }
        // Start may run only after the path check, so it checks exit and admission again.
        WhenPanelPathAllowed(location.Path, Start, "Open an ordinary local folder to analyze its disk usage.", null);
        return;

        void Start()
        {
            if (_exitWhenIdle) { _status = "Open an ordinary local folder to analyze its disk usage."; return; }
            if (AnalysisAdmission.Refusal() is { } busy) { _status = busy; return; }
            StartUsage(location.Path);
        }
    }

    /// <summary>An analysis worth keeping: finished without a problem, with its
    /// final tree the one it holds.</summary>
    static bool Keepable(UsageRun run) => run.Finished && run.Problem is null &&
        run.Tree is { } settled && ReferenceEquals(run.FinalTree, settled);

    /// <summary>Park the current analysis for a later return. Keepable results
    /// stay with their session released, at most four; everything else is
    /// disposed.</summary>
    void ParkUsage(bool atEnd)
    {
        // Non-keepable runs are disposed. Keepable ones release their refresh and session once,
        // guarded by Released, and are listed.
        if (_usage is not { } run) return;
        if (!Keepable(run)) { DisposeDiskUsage(); return; }
        _usage = null;
        if (!run.Released)
        {
            run.Released = true;
            run.Refresh?.Dispose();
            run.Refresh = null;
            run.Session?.Dispose();
            run.Session = null;
        }
        // Trimming drops from the end opposite the insert. With four kept and one added at the
        // end, index 0, the oldest, goes.
        if (atEnd) _keptUsages.Add(run); else _keptUsages.Insert(0, run);
        while (_keptUsages.Count > 4) _keptUsages.RemoveAt(atEnd ? 0 : _keptUsages.Count - 1);
    }

    void StartUsage(string root)
    {
        // The current analysis is parked first, and any parked run of exactly the same root is
        // dropped, so the new run replaces it.
        ParkUsage(atEnd: true);
        _keptUsages.RemoveAll(earlier => string.Equals(earlier.Root, root, StringComparison.Ordinal));
        var run = _usage = new UsageRun(root);
        _page = Page.DiskUsage;
        _status = "";
        // The test hook wins, then the paths' backend, then a UnixAnalysisBackend for the root.
        var analysisFactory = AnalysisBackendForTests ?? _paths.AnalysisBackend ?? (path => new UnixAnalysisBackend(path));
        _ = StartDiskUsageAsync(run, analysisFactory);
    }

    /// <summary>
    /// When set, it supplies the analysis backend for every new run.
    /// </summary>
    internal Func<string, IAnalysisBackend> AnalysisBackendForTests { get; set; }
}
