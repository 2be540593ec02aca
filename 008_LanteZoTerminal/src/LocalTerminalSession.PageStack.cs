/*
 * Draws the Pack review screen and its per-root path inspector, and manages the page stack held in
 * _entries. The last entry is the visible page. The topmost non-overlay entry is the working page,
 * which _page and _detailOffset read and write. Pages are pushed, renamed in place or removed;
 * when the top entry goes, ReturnedTo drops revealed pages whose backing model has vanished and
 * then hands the new top to OverlayClosedOnto. LeaveForPanels unwinds the whole stack to a single
 * Panels entry, but only when no entry still holds work. The helpers at the end name per-device
 * check lanes and build the messages shown when a path check does not answer.
 */
using System.IO;
using System.Linq;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable {
    /// <summary>
    /// Draws nothing when there is no pack review, and hands over to DrawPackPaths in Details mode.
    /// Otherwise rows 0–8 hold the header and name field, the selected roots are listed from row
    /// 10, and the last six rows carry the note, up to four status lines and the key bar.
    /// </summary>
    private void DrawPackReview(TerminalFrame frame) {
        PackReview? review = _pack;
        if (review == null) {
            return;
        }
        if (review.Details) {
            DrawPackPaths(frame, review);
            return;
        }
        frame.Put(0, 0, "=^.^=  PACK / NEW ARCHIVE", true, null, FrameTone.Accent);
        // The width minus 9 leaves room for the eight-character label, and the floor of 10 keeps
        // part of the path visible on very narrow terminals; at width 80 the path tail gets 71
        // cells.
        frame.Put(2, 0, "From    " + TerminalText.TailCell(TerminalText.PathEvidence(review.Source.Path), Math.Max(10, _width - 9)), false, null, FrameTone.Default);
        frame.Put(3, 0, "Into    " + TerminalText.TailCell(TerminalText.PathEvidence(review.Destination.Path), Math.Max(10, _width - 9)), false, null, FrameTone.Target);
        string roots = $"Roots   {UiCount(review.Sources.Length)} selected; {Many(review.Sources.Count(item => item.Kind == EntryKind.Directory), "folder")}.";
        MarkStats marks = review.Origin.GetMarkStats();
        // The suffix appears only when marks are hidden by the filter, so the user learns those
        // marks are not among the packed roots.
        frame.Put(4, 0, roots + (marks.HiddenByFilter > 0 ? " Hidden marks stay out." : ""), false, null, FrameTone.Mark);
        frame.Put(6, 0, FitKeys(_width, new[] {
            "Format  " + review.Format.Name + "   F2 cycles formats; availability is checked below",
            "Format  " + review.Format.Name + "   F2 next format"
        }), false, null, FrameTone.Accent);
        PutField(frame, 8, "Name > ", FrameTone.Target, null);

        // The list gets _height - 17 rows, at least one. At height 30 that is 13 names on rows
        // 10–22, with the overflow line on row 23, just above the note on row 24.
        int shown = Math.Max(1, _height - 17);
        for (int i = 0; i < Math.Min(shown, review.Sources.Length); i++) {
            ItemRef source = review.Sources[i];
            frame.Put(10 + i, 2, TerminalText.Evidence(source.Name) + (source.IsContainer ? "/" : ""), false, null,
                source.IsContainer ? FrameTone.Directory : FrameTone.Default);
        }
        if (review.Sources.Length > shown) {
            frame.Put(10 + shown, 2, "… and " + UiCount(review.Sources.Length - shown) + " more", false, null, FrameTone.Muted);
        }
        frame.Put(_height - 6, 0, _width < 80
            ? "New name only. Sources stay; worker stages and verifies."
            : "New name only. Sources stay; the worker stages and verifies before publication.", false, null, FrameTone.Muted);

        // Status precedence: a stale panel or selection wins, then review.Problem, and only when
        // both are absent does the probe state below choose the text.
        bool current = PackReviewCurrent(review);
        string? status = current ? review.Problem : "A panel or selection changed; press Esc and review again.";
        // A null probe means the target and worker check has not finished yet, so that state reads
        // as pending rather than as a failure.
        status ??= review.Probe switch {
            null => "Checking target and worker" + TerminalGlyphs.Ellipsis,
            { Available: false } probe => probe.Reason ?? "This archive writer is unavailable here.",
            _ => "Ready to pack this exact selection."
        };
        string[] lines = TerminalText.WordWrap(TerminalText.Evidence(status), Math.Max(1, _width)).ToArray();
        review.StatusOffset = Math.Min(review.StatusOffset, Math.Max(0, lines.Length - 4));
        bool usable = current && review.Problem == null;
        // Uses Warning when the review is stale, has a problem or the probe reports unavailable;
        // otherwise Muted while the probe is pending and Success once it is available.
        FrameTone tone = usable && review.Probe?.Available != false
            ? (review.Probe != null ? FrameTone.Success : FrameTone.Muted)
            : FrameTone.Warning;
        for (int row = 0; row < 4 && review.StatusOffset + row < lines.Length; row++) {
            frame.Put(_height - 5 + row, 0, lines[review.StatusOffset + row], false, null, tone);
        }
        // With more than four status lines, this range indicator overwrites the note on the same
        // row; offset 3 of 7 lines reads "Writer detail 4-7/7".
        if (lines.Length > 4) {
            frame.Put(_height - 6, 0, $"Writer detail {review.StatusOffset + 1}-{Math.Min(lines.Length, review.StatusOffset + 4)}/{lines.Length}  PgUp/PgDn scroll", false, null, FrameTone.Warning);
        }
        // Readiness needs a finished probe that reports Available, so a pending probe still shows
        // the "Pack unavailable" key bar.
        bool ready = usable && review.Probe is { Available: true };
        frame.Put(_height - 1, 0, ready
            ? FitKeys(_width, new[] {
                "Enter Pack  F2 Format  F3 Paths  PgUp/PgDn Detail  Ctrl+U Clear  Esc Cancel",
                "Enter Pack  F2 Format  F3 Paths  Esc Cancel"
            })
            : FitKeys(_width, new[] {
                "Pack unavailable  F2 Format  F3 Paths  PgUp/PgDn Detail  Ctrl+U Clear  Esc Cancel",
                "Pack unavailable  F2 Format  F3 Paths  Esc Cancel"
            }), false, null, FrameTone.Accent);
    }

    /// <summary>
    /// Shows one selected root at a time, indexed by InspectIndex, beside the archive path the
    /// typed name would produce. The whole text is built as wrapped lines first, so the scrolling
    /// counts wrapped lines and not logical fields.
    /// </summary>
    private void DrawPackPaths(TerminalFrame frame, PackReview review) {
        // Sources must be non-empty: with zero sources the upper bound would be -1, below the
        // lower bound, and Math.Clamp throws.
        review.InspectIndex = Math.Clamp(review.InspectIndex, 0, review.Sources.Length - 1);
        ItemRef source = review.Sources[review.InspectIndex];
        frame.Put(0, 0, "=^.^=  PACK / ROOT " + UiCount(review.InspectIndex + 1) + "/" + UiCount(review.Sources.Length), true, null, FrameTone.Accent);
        frame.Put(1, 0, FitKeys(_width, new[] {
            "Exact selected source and proposed archive target; Enter/Esc returns to Pack.",
            "Exact source and archive target. Enter/F3/Esc returns."
        }), false, null, FrameTone.Muted);
        var lines = new List<(string Text, FrameTone Tone)> {
            ($"{(source.IsContainer ? "Folder" : "File")} {UiCount(review.InspectIndex + 1)}/{UiCount(review.Sources.Length)}", FrameTone.Mark),
            ("SOURCE · selected original", FrameTone.Muted),
        };
        lines.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(source.FileSystemPath), _width - 2).Select(line => (line, FrameTone.Default)));
        lines.Add(("DESTINATION · proposed archive in TARGET", FrameTone.Muted));
        // The destination shown is the target folder joined with the name currently in the field,
        // so it follows each keystroke of the name.
        lines.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(Path.Join(review.Destination.Path, FieldText)), _width - 2).Select(line => (line, FrameTone.Target)));
        lines.Add(("Format " + review.Format.Name + "; the original remains after Pack.", FrameTone.Muted));
        // Text starts on row 2 and the last two rows are the footer, hence _height - 4 rows.
        int visible = Math.Max(1, _height - 4);
        // Clamping keeps the last window full: with 12 lines and 6 visible rows the offset stays
        // within 0–6.
        review.DetailOffset = Math.Clamp(review.DetailOffset, 0, Math.Max(0, lines.Count - visible));
        for (int i = 0; i < visible && i + review.DetailOffset < lines.Count; i++) {
            var (text, tone) = lines[i + review.DetailOffset];
            frame.Put(2 + i, 2, text, false, _width - 2, tone);
        }
        // Both counters are shown 1-based, and the line range ends at the last line actually
        // drawn.
        frame.Put(_height - 2, 0, $"Root {UiCount(review.InspectIndex + 1)}/{UiCount(review.Sources.Length)}   Lines {UiCount(review.DetailOffset + 1)}-{UiCount(Math.Min(lines.Count, review.DetailOffset + visible))}/{UiCount(lines.Count)}", false, null, FrameTone.Muted);
        frame.Put(_height - 1, 0, FitKeys(_width, new[] {
            "Left/Right Root  Up/Down/PgUp/PgDn Scroll  Enter/F3/Esc Review",
            "Arrows Root/Scroll  F3/Esc Review"
        }), false, null, FrameTone.Accent);
    }

    /// <summary>
    /// Overlays stack above a working page and are never chosen as the working page; every other
    /// page counts as a working page.
    /// </summary>
    private static bool IsOverlay(Page page) => page switch {
        Page.Actions or Page.Operations or Page.Help or Page.Quit or Page.KeyCapture
            or Page.RemotePrompt or Page.FullNames or Page.ThemePicker or Page.Hotlist => true,
        _ => false
    };

    /// <summary>
    /// Valid only because the stack never becomes empty: every removal path resets index 0 to a new
    /// entry instead of removing it.
    /// </summary>
    private Page VisiblePage => _entries[^1].Page;

    /// <summary>
    /// True while at least one overlay sits above the working page.
    /// </summary>
    private bool Covered => WorkingIndex != _entries.Count - 1;

    /// <summary>
    /// Scans down from the top but stops before index 0, so the base entry is the working page even
    /// if it is an overlay. For [Panels, Viewer, Help] the result is 1.
    /// </summary>
    private int WorkingIndex {
        get {
            for (int i = _entries.Count - 1; i > 0; i--) {
                if (!IsOverlay(_entries[i].Page)) {
                    return i;
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// Changing the working page clears AskFirst, SubmitDuringWait and GuardUntil, so a
    /// confirmation or guard set on one page never carries over to the next; assigning the same
    /// page keeps them.
    /// </summary>
    private Page _page {
        get => _entries[WorkingIndex].Page;
        set {
            PageEntry entry = _entries[WorkingIndex];
            if (entry.Page != value) {
                entry.AskFirst = false;
                entry.SubmitDuringWait = false;
                entry.GuardUntil = 0L;
            }
            entry.Page = value;
        }
    }

    /// <summary>
    /// Text input goes to the override when one is set, otherwise to the top entry's field, which
    /// can be an overlay rather than the working page.
    /// </summary>
    private TerminalTextField _field => _fieldOverride ?? _entries[^1].Field;

    private int _detailOffset {
        get => _entries[WorkingIndex].DetailOffset;
        set => _entries[WorkingIndex].DetailOffset = value;
    }

    /// <summary>
    /// Checks every entry, covered ones included, not just the visible page.
    /// </summary>
    private bool IsLive(Page page) {
        foreach (PageEntry entry in _entries) {
            if (entry.Page == page) {
                return true;
            }
        }
        return false;
    }

    private bool IsLive(Func<Page, bool> pages) {
        foreach (PageEntry entry in _entries) {
            if (pages(entry.Page)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the topmost entry for the page when the same page appears more than once.
    /// </summary>
    private PageEntry? EntryOf(Page page) {
        for (int i = _entries.Count - 1; i >= 0; i--) {
            if (_entries[i].Page == page) {
                return _entries[i];
            }
        }
        return null;
    }

    private TerminalTextField? FieldOf(Page page) => EntryOf(page)?.Field;

    /// <summary>
    /// Renames the topmost matching entry in place, keeping its field, offsets and flags. It
    /// removes nothing, so ReturnedTo does not run.
    /// </summary>
    private bool Become(Page from, Page to) {
        for (int i = _entries.Count - 1; i >= 0; i--) {
            if (_entries[i].Page == from) {
                _entries[i].Page = to;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes the topmost entry showing the page. The base entry is replaced by a fresh entry for
    /// next instead, which is the only use of next. ReturnedTo runs only when the removed entry was
    /// on top, because otherwise the visible page did not change.
    /// </summary>
    private void ClosePage(Page page, Page next = Page.Panels) {
        for (int i = _entries.Count - 1; i >= 0; i--) {
            if (_entries[i].Page != page) {
                continue;
            }
            if (i == 0) {
                _entries[0] = new PageEntry(next);
                return;
            }
            bool wasTop = i == _entries.Count - 1;
            _entries.RemoveAt(i);
            if (wasTop) {
                ReturnedTo(false);
            }
            return;
        }
    }

    /// <summary>
    /// Finds the topmost entry that matches and closes it by its page value; the overload searches
    /// from the top again and reaches that same entry.
    /// </summary>
    private void ClosePage(Func<Page, bool> pages, Page next = Page.Panels) {
        for (int i = _entries.Count - 1; i >= 0; i--) {
            if (pages(_entries[i].Page)) {
                ClosePage(_entries[i].Page, next);
                return;
            }
        }
    }

    private void PushOverlay(Page overlay) => _entries.Add(new PageEntry(overlay));

    private void PushPage(Page page) => _entries.Add(new PageEntry(page));

    /// <summary>
    /// Over a visible overlay the page is pushed so it appears above it. Otherwise the top entry is
    /// the working page, and the setter replaces it in place and resets its flags.
    /// </summary>
    private void ShowPage(Page page) {
        if (IsOverlay(VisiblePage)) {
            PushPage(page);
            return;
        }
        _page = page;
    }

    private bool Become(Func<Page, bool> family, Page to) {
        for (int i = _entries.Count - 1; i >= 0; i--) {
            if (family(_entries[i].Page)) {
                _entries[i].Page = to;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The base entry is never removed; popping the last entry resets it to Panels.
    /// </summary>
    private void PopEntry(bool chosen = false) {
        if (_entries.Count == 1) {
            _entries[0] = new PageEntry(Page.Panels);
            return;
        }
        _entries.RemoveAt(_entries.Count - 1);
        ReturnedTo(chosen);
    }

    /// <summary>
    /// Runs after the top entry is removed. While a non-overlay page is visible and ModelGone
    /// reports its model missing, that entry is dropped too; a non-empty reason becomes the status
    /// line.
    /// </summary>
    private void ReturnedTo(bool chosen = false) {
        bool dropped = false;
        // The guard of 64 bounds the loop. It also stops when the revealed page is the same page
        // as the one just dropped, or when only the reset base entry remains.
        for (int guard = 0; guard < 64 && !IsOverlay(VisiblePage); guard++) {
            string? gone = ModelGone(VisiblePage);
            if (gone == null) {
                break;
            }
            dropped = true;
            Page closed = VisiblePage;
            if (gone.Length > 0) {
                _status = gone;
            }
            if (_entries.Count == 1) {
                _entries[0] = new PageEntry(Page.Panels);
                break;
            }
            _entries.RemoveAt(_entries.Count - 1);
            if (VisiblePage == closed) {
                break;
            }
        }
        HotlistShownAgain();
        // A chosen result that dropped nothing clears the pending question and skips
        // OverlayClosedOnto; every other return passes the new top entry to it.
        if (chosen && !dropped) {
            _question = null;
            return;
        }
        OverlayClosedOnto(_entries[^1]);
    }

    /// <summary>
    /// Null means the page's model is still present. An empty string means the page is dropped
    /// silently. A Decision whose task already completed is dropped with a message.
    /// </summary>
    private string? ModelGone(Page page) => page switch {
        Page.RemoteEdit when _remoteEdit == null => "",
        Page.ArchiveEdit when _archiveEdit == null => "",
        Page.Review when _draft is null => "",
        Page.SyncReview when _sync == null => "",
        Page.Decision when _decision is null || _decision.Task.IsCompleted => "That decision was already answered.",
        Page.OperationDetail when _operationDetailJob is null => "",
        Page.RetainedEdits when _retainedEditList == null => "",
        _ => null
    };

    /// <summary>
    /// The first pass checks every entry before anything is removed, so a refusal leaves the stack
    /// untouched and names the topmost entry holding work. The second pass releases each
    /// non-overlay page's state as it pops, then does the same for the base entry unless it is
    /// already Panels.
    /// </summary>
    private bool LeaveForPanels() {
        for (int i = _entries.Count - 1; i >= 0; i--) {
            string? holder = HoldsWork(_entries[i]);
            if (holder != null) {
                _status = holder + " is still open. Finish it or press Esc there before leaving for the panels.";
                return false;
            }
        }
        while (_entries.Count > 1) {
            PageEntry top = _entries[^1];
            _entries.RemoveAt(_entries.Count - 1);
            if (!IsOverlay(top.Page)) {
                CloseOwnPage(top.Page);
            }
        }
        if (_entries[0].Page != Page.Panels) {
            CloseOwnPage(_entries[0].Page);
        }
        _entries[0] = new PageEntry(Page.Panels);
        return true;
    }

    /// <summary>
    /// The checks run in order: a typed confirmation word, then pages busy with cleanup, hex,
    /// working sets, rename, export or scan. The fallback treats any page that is neither an
    /// overlay nor in ClosesUnseen as holding work, so Properties is reported as "A review".
    /// </summary>
    private string? HoldsWork(PageEntry entry) {
        if (entry.Field.Text.Length > 0 && HoldsWord(entry.Page)) {
            return entry.Page != Page.Decision
                ? "A review with a typed confirmation"
                : "A decision with a typed confirmation";
        }
        switch (entry.Page) {
        case Page.CleanupConfirm when _cleanupAdmission is not null || _cleanupBusy:
            return "The cleanup confirmation";
        case Page.HexRecoveryApplying:
            return "Hex recovery";
        }
        if (IsHexPage(entry.Page) && _hex is { } hex
            && (hex.Busy || hex.Editor.DirtyBytes > 0 || hex.Interrupted is not null || hex.JournalPath != null)) {
            return "The hex editor";
        }
        switch (entry.Page) {
        case Page.WorkingSets when _workingSetMode == WorkingSetMode.Delete && entry.Field.Text.Length > 0:
            return "Working sets";
        case Page.BulkRename when _rename is { Submitting: true }:
            return "Bulk rename";
        case Page.DiskUsageExporting:
            return "Disk usage";
        case Page.DeviceScanReview when _deviceScanView is { Opening: true }:
            return "The live-disk scan";
        }
        return IsOverlay(entry.Page) || ClosesUnseen(entry.Page) ? null : PageName(entry.Page);
    }

    /// <summary>
    /// Pages that may be discarded without asking when leaving for the panels, as long as HoldsWork
    /// found none of their busy states first.
    /// </summary>
    private static bool ClosesUnseen(Page page) => page is Page.Panels or Page.Actions or Page.Operations
        or Page.Filter or Page.MarkMask or Page.PanelFind or Page.Location or Page.Sort or Page.CreateItem
        or Page.Capturing or Page.Review or Page.OperationDetail or Page.Decision or Page.Interrupted
        or Page.CleanupConfirm or Page.Viewer or Page.ViewerSearch or Page.ViewerGoTo or Page.RecoveryEvidence
        or Page.RecoverySearch or Page.DeviceScanReview or Page.HexRecoveryList or Page.HexRecoveryDetail
        or Page.DeleteReview or Page.UndoReview or Page.SearchForm or Page.SearchResults or Page.WorkingSets
        or Page.Checksums or Page.CompareForm or Page.Comparing or Page.FileDiff or Page.BulkRename
        or Page.ExtractReview or Page.PackReview or Page.SyncReview or Page.DiskUsage or Page.DiskUsageExportPath
        or Page.DiskUsageExportReview or Page.RetainedEdits or Page.LinkReview
        || IsHexPage(page);

    /// <summary>
    /// Unlisted pages fall back to "The hex editor" for hex pages and to "A review" for the rest.
    /// </summary>
    private static string PageName(Page page) => page switch {
        Page.DiskUsage or Page.DiskUsageExportPath or Page.DiskUsageExportReview or Page.DiskUsageExporting => "Disk usage",
        Page.ArchiveEdit or Page.ArchiveFolder or Page.ArchiveDelete or Page.ArchiveAdd => "An archive review",
        Page.RemoteEdit => "A server file's edit",
        Page.RemoteMutationReview or Page.RemoteTransferReview => "A server review",
        Page.SearchForm or Page.SearchResults => "Find",
        Page.Checksums => "Checksums",
        Page.WorkingSets => "Working sets",
        Page.BulkRename => "Bulk rename",
        Page.LinkReview => "The link review",
        Page.ExtractReview => "The extract review",
        Page.ArchiveRecovery => "The archive recovery review",
        Page.PosixAclInspect or Page.DarwinAclInspect => "The ACL page",
        Page.PermissionInspect => "The permissions page",
        Page.RegistryEvidence => "The Registry evidence page",
        _ => IsHexPage(page) ? "The hex editor" : "A review"
    };

    /// <summary>
    /// Enum.Parse throws for a name that is not a Page member.
    /// </summary>
    internal static string PageNameForTests(string page) => PageName(Enum.Parse<Page>(page));

    /// <summary>
    /// Releases the model or background work owned by a page as it leaves the stack. Unlisted pages
    /// that are not hex pages own nothing and are left as they are.
    /// </summary>
    private void CloseOwnPage(Page page) {
        switch (page) {
        case Page.Review:
            CloseReview();
            return;
        case Page.Capturing:
            CancelCapture();
            return;
        case Page.DeleteReview:
            CloseDeleteReview();
            return;
        case Page.Viewer:
        case Page.ViewerSearch:
        case Page.ViewerGoTo:
            CloseViewer();
            return;
        case Page.SyncReview:
            _sync = null;
            return;
        case Page.FileDiff:
            CloseFileDiff();
            return;
        case Page.PackReview:
            ClosePackReview();
            return;
        case Page.Properties:
            _propertiesRevision++;
            return;
        case Page.CreateItem:
            CloseCreateItem();
            return;
        case Page.OperationDetail:
            _operationDetailJob = null;
            _operationDetailMessage = null;
            return;
        case Page.Decision:
            _decision = null;
            return;
        case Page.Interrupted:
        case Page.CleanupConfirm:
            // Interrupted and CleanupConfirm share one teardown, and the cleanup admission is
            // disposed before its reference is cleared.
            CancelPermissionCurrent();
            _cleanupAdmission?.Dispose();
            _cleanupAdmission = null;
            _cleanupReview = null;
            _pendingCleanupReview = null;
            _cleanupJob = null;
            return;
        case Page.HexRecoveryList:
        case Page.HexRecoveryDetail:
            CloseHexRecovery();
            return;
        case Page.SearchForm:
        case Page.SearchResults:
            // Stops the search only while it is still running; a finished search needs nothing
            // stopped.
            if (_search is { Done: false }) {
                StopSearch();
            }
            return;
        case Page.Checksums:
            StopHashing();
            return;
        case Page.WorkingSets:
            _workingSetPending = null;
            _workingSetMode = WorkingSetMode.List;
            _workingSetProblem = null;
            return;
        case Page.BulkRename:
            _rename = null;
            return;
        case Page.LinkReview:
            DropLinkReview();
            return;
        case Page.DiskUsageExportPath:
        case Page.DiskUsageExportReview:
            DropDiskUsageExport();
            return;
        case Page.ExtractReview:
            _extract = null;
            _recoveryEvidence = null;
            return;
        case Page.HiddenData:
            CancelHiddenData();
            return;
        case Page.RecoveryEvidence:
            _recoveryEvidence = null;
            return;
        case Page.RecoverySearch:
            _recoverySearchView = null;
            return;
        case Page.DeviceScanReview:
            CloseDeviceScanReview();
            return;
        case Page.UndoReview:
            CloseUndoModel();
            return;
        case Page.CompareForm:
        case Page.Comparing:
            // Cancels both the compare token and the tree-compare work, since either form or the
            // running compare may own live work.
            _compare?.Stop.Cancel();
            CancelWork(_treeCompareStop);
            return;
        case Page.RetainedEdits:
            CloseRetainedEditsModel();
            return;
        default:
            if (IsHexPage(page)) {
                CloseHexEditor();
            }
            return;
        }
    }

    /// <summary>How long a path check may take, queue wait included, before its folder counts as not answering; tests shorten it.</summary>
    internal TimeSpan PathCheckDeadline { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Paths that share a device key map to the same lane name, so checks are grouped per disk
    /// rather than per folder.
    /// </summary>
    internal static string CheckLane(string path) => "check:" + LaneMount(path);

    private static string LaneMount(string path) => PathUtil.GetDeviceKey(path);

    /// <summary>How long the first check on an idle lane is awaited within the keypress before it answers through a post.</summary>
    internal TimeSpan InlineCheckWait { get; set; } = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Each problem carries two texts: one that names the path and a general one that does not.
    /// </summary>
    private static LaneProblem DidNotAnswer(string path) => new(TerminalText.PathEvidence(path) + " did not answer; nothing was done.",
        "The folder did not answer in time; nothing was done.");

    /// <summary>
    /// Names the path whose earlier check is still hanging, which may differ from the path being
    /// acted on now.
    /// </summary>
    private static LaneProblem StillNotAnswering(string hungPath) => new("A check of " +
            TerminalText.PathEvidence(hungPath) + " is still not answering; nothing was done.",
        "A check on this disk is still not answering; nothing was done.");
}
