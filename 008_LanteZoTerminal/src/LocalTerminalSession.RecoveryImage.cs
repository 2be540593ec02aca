/*
 * Draws and drives the terminal pages for recovery work: the review before a live block device is
 * scanned, the R key that opens or rescans a raw disk image, the read-only evidence page for a
 * recovered item, the viewer's warning line, and the choice page for the deeper G search. Each
 * page is a nullable view field (_deviceScanView, _recoveryEvidence, _recoverySearchView) paired
 * with a _page value; its Draw method reads that view, and its Key method changes it or closes the
 * page. Closing sets the field back to null and _page to Page.Panels. Scans and rescans run on
 * Task.Run with the panel and location captured at the key press, while searches go through
 * _recovery and then refresh or navigate the active panel.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    void DrawDeviceScanReview(TerminalFrame frame)
    {
        // Nothing is drawn until a device scan has been proposed; the view also carries the
        // Opening, Checking and Authorize states that change the text and the key line.
        var view = _deviceScanView;
        if (view is null) return;
        frame.Put(0, 0, "=^.^=  SCAN A LIVE DISK / HELD EXCLUSIVELY", emphasis: true, tone: FrameTone.Accent);
        var lines = new List<(string Text, FrameTone Tone)>();
        // Wraps each paragraph to two columns less than the terminal width, and at least one
        // column, so a very narrow terminal still gets one character per line.
        void add(string text, FrameTone tone) => TerminalText.Wrap(text, Math.Max(1, _width - 2))
            .ForEach(part => lines.Add((part, tone)));
        var disk = view.Device;
        // The bus name is appended only when the device reports a non-empty one.
        add($"Source: {TerminalText.Evidence(view.Name)}, {TerminalText.Bytes(disk.Length)}" +
            $"{(disk.Bus.Length > 0 ? ", " + TerminalText.Evidence(disk.Bus) : "")}.", FrameTone.Default);
        add("The scan lists the disk's partitions, and looks where partitions usually start for ones " +
            "that were deleted or whose table was lost.", FrameTone.Default);
        if (view.Authorize) add("Linux may ask you to approve read-only access to this device.", FrameTone.Default);
        lines.Add(("", FrameTone.Default));
        add("While LanteZo reads the disk it holds it exclusively: no file system on it can be " +
            "mounted, so no LanteZo, of this version or an older one, and no other program writes " +
            "files to it.", FrameTone.Target);
        add("No other LanteZo window or terminal session runs now, and none can start until this " +
            "session ends.", FrameTone.Default);
        add("Recover files to another disk: F5 refuses a TARGET folder on this one.", FrameTone.Warning);
        // Opening takes priority over Checking, so only one progress note is shown.
        if (view.Opening)
        {
            lines.Add(("", FrameTone.Default));
            add("Every check passed with the disk held: its scan's tab opens.", FrameTone.Muted);
        }
        else if (view.Checking)
        {
            lines.Add(("", FrameTone.Default));
            add("Checking again that nothing else uses the disk and no other LanteZo runs…", FrameTone.Muted);
        }
        // Text starts on row 2 and stops before the last row, which is kept for the key line;
        // lines past the screen are dropped, not scrolled.
        for (var i = 0; i < lines.Count && 2 + i < _height - 1; i++)
            frame.Put(2 + i, 0, lines[i].Text, tone: lines[i].Tone, limit: _width);
        // The key line follows the same order as the body: Opening, then Checking, then whether
        // Enter must also authorize.
        frame.Put(_height - 1, 0, view.Opening ? "Opening the scan..." :
                                     view.Checking ? "Checking..." :
                                     view.Authorize ? "Enter Authorize and scan  Esc Cancel" :
                                                        "Enter Scan  Esc Cancel", tone: FrameTone.Accent);
    }

    // R opens the focused raw disk image read-only in a recovery tab, or rescans what a
    // recovery tab already shows.
    void OpenRecoveryImage()
    {
        // Nothing happens while the window has lost the foreground or an exit is pending.
        if (_foregroundLost || ExitPending()) return;
        // A location with the "recovery" scheme means the panel already lists a scan, so R rescans
        // it instead of opening a new image.
        var scanned = Active.Location;
        // R rescans when the panel already shows a scan.
        if (scanned?.Scheme == "recovery")
        {
            // Rescanning drops the deeper search's finds, so a first press only warns.
            var searched = (_recovery.DescribeFreeSpaceSearch(scanned)?.Searched ?? false) ||
                (_recovery.DescribeDiskSearch(scanned)?.Searched ?? false);
            // Two-press guard: with a finished G search, the first press stores the time and
            // warns. A second press within 5,000 ms passes, e.g. armed at 10,000 and pressed at
            // 13,000 gives 3,000.
            var now = Environment.TickCount64;
            if (searched && now - _rescanArmedAt > 5_000)
            {
                _rescanArmedAt = now;
                _status = FitKeys(_width,
                    "Press R again within 5 s to rescan; G's search and its finds are dropped.",
                    "R again within 5 s rescans, dropping G's search.");
                return;
            }
            // Disarms the guard, so a later rescan needs its own second press.
            _rescanArmedAt = 0;
            // The panel index and its listing are captured now so the background work still
            // targets them if focus moves during the rescan.
            var rescanPanel = _active;
            var rescanned = Active;
            // The rescan runs off the UI loop; only the status text is set here.
            _ = Task.Run(new ImageForget { rescanPanel = rescanPanel, rescanned = rescanned, scan = new ImageScan { session = this, scanned = scanned } }.Run);
            _status = RecoveryProvider.IsDevice(scanned)
                ? "Scanning the disk again; LanteZo still holds it, read-only."
                : "Scanning the image again. Its source is read-only.";
            return;
        }
        // On Linux a focused block device is scanned for deleted partitions instead.
        EntryData disk = default;
        // Scanning a device needs Linux, a file-system listing, and a focused file row whose facts
        // report type 'b' (a block device) and that is not itself marked as a partition.
        if (OperatingSystem.IsLinux() && Active.Location is { IsFileSystem: true } disks &&
            Active.TryGetFocused(out disk) && disk.Kind == EntryKind.File &&
            !disk.Has(EntryFlags.Partition) &&
            FactsFor(Active, disk)?.Type is 'b')
        {
            BeginDeviceScan(Path.Join(disks.Path, disk.Name));
            return;
        }
        // Anything else must be a plain file with a raw image's extension.
        EntryData entry = default;
        // The pattern binds location only when the listing is a file system; a virtual,
        // unavailable or partition row is refused, and so is any extension missing from
        // ImageExtensions.
        if (Active.Location is not { IsFileSystem: true } location ||
            !Active.TryGetFocused(out entry) || entry.Kind != EntryKind.File ||
            entry.Has(EntryFlags.Partition | EntryFlags.Virtual | EntryFlags.Unavailable) ||
            !ImageExtensions.Contains(Path.GetExtension(entry.Name)))
        {
            // Three wordings, longest first, are offered to FitKeys for the current width.
            _status = FitKeys(_width,
                "Focus a raw .img/.dd/.bin/.raw/.ima/.001 or fixed .vhd image, then press R to scan deleted items.",
                "Focus a disk image (.img .dd .bin .raw .ima .001 .vhd), then press R.",
                "Focus a .img, .dd or fixed .vhd image, then press R.");
            return;
        }
        // Everything the background scan needs is copied into locals before Task.Run, so it does
        // not read session fields that may have changed.
        var path = Path.Join(location.Path, entry.Name);
        var panel = _active;
        var opener = Active.Location;
        var paths = _paths;
        var shown = TerminalText.NameEvidence(entry.Name);
        StatusEvidence(FitKeys(_width, $"Reading the volumes of {shown} read-only…", "Reading the image's volumes…"));
        // The volumes are counted off the loop; the image then opens read-only in a new tab.
        _ = Task.Run(new ImageScan { session = this, paths = paths, path = path, shown = shown, panel = panel, opener = opener }.Run);
    }

    // A folder row opens its evidence; a file row with surviving content opens in the viewer.
    void OpenRecoveryViewer(bool hex)
    {
        EntryData focused = default;
        // In a recovery listing a folder row shows its evidence page instead of the viewer,
        // whatever the hex argument is.
        if (Active.Location is { Scheme: "recovery" } && Active.TryGetFocused(out focused) &&
            focused.Kind == EntryKind.Folder)
        {
            OpenRecoveryEvidence(focused);
            return;
        }
        EntryData file = default;
        var location = Active.Location;
        // Only file rows in a recovery listing that are not flagged Unavailable reach the viewer;
        // name-only and overwritten rows carry that flag.
        if (location is not { Scheme: "recovery" } || !Active.TryGetFocused(out file) ||
            file.Kind != EntryKind.File || file.Has(EntryFlags.Unavailable))
        {
            _status = FitKeys(_width,
                "Choose a deleted file whose content remains available. Name-only and overwritten items cannot be viewed.",
                "Choose a file with surviving content; name-only and overwritten items have none.",
                "Choose a deleted file with surviving content to view.");
            return;
        }
        // The viewer returns to the panels when closed.
        OpenRecoveryContent(location, file, hex, Page.Panels);
    }

    void OpenRecoveryContent(Location location, EntryData entry, bool hex, Page returnPage, bool pathChecked = false)
    {
        // Two passes: the first asks WhenLocationAllowed about the location, using a snapshot of
        // the panel or of the current page. The callback reruns this method with pathChecked set,
        // and only that pass opens content.
        if (!pathChecked)
        {
            WhenLocationAllowed(location, VisiblePage == Page.Panels ? PanelAsNow() : PageAsNow(),
                () => OpenRecoveryContent(location, entry, hex, returnPage, true), null, null, null);
            return;
        }
        // entry is passed by ref, so GetItemRef may update the copy that the caution line reads
        // afterwards.
        var item = _recovery.GetItemRef(location, ref entry);
        var tag = entry.Tag as RecoveryEntryTag;
        // The content is opened inside a factory that OpenViewerWith calls. A null result from
        // OpenContent becomes an IOException carrying a readable reason instead of an empty view.
        OpenViewerWith(() => new ArchiveMemberContent(_recovery.OpenContent(item) ??
                throw new IOException("No recovered content is available for this item.")),
            hex, returnPage, "Opening this image's deleted content read-only…", "Read-only recovered content",
            RecoveryViewerCaution(tag, entry.Size));
    }

    // The viewer's warning line: a guessed start, zero-filled ranges, or a guessed name.
    string? RecoveryViewerCaution(RecoveryEntryTag? tag, long size)
    {
        // Rows with no recovery tag, such as volumes, get no warning line.
        if (tag is null) return null;
        // ZeroFilled holds (offset, length) pairs; the sum is the count of bytes replaced by
        // zeros.
        var zeroFilled = tag.ZeroFilled.Sum(range => range.Item2);
        // One range is shown as an inclusive hex span, e.g. (0x1000, 0x200) gives "bytes
        // 0x1000-0x11FF"; with several ranges it shows their total and how many there are.
        var where = tag.ZeroFilled.Count == 1
            ? $"bytes 0x{tag.ZeroFilled[0].Item1:X}-0x{tag.ZeroFilled[0].Item1 + tag.ZeroFilled[0].Item2 - 1:X}"
            : TerminalText.Bytes(zeroFilled) + " in " + Many(tag.ZeroFilled.Count, "range");
        // Precedence: an uncertain start is reported first, then incomplete content with zeros,
        // then zeros alone, then only a guessed name; with none of these the viewer gets no
        // warning line.
        if (tag.State == RecoveryState.Uncertain)
        {
            if (zeroFilled <= 0)
                return FitKeys(_width - 1,
                    "UNCERTAIN: where it starts is a guess, so these may not be its bytes",
                    "UNCERTAIN: its start is a guess");
            // Every wording passed to FitKeys here is measured against one column less than the
            // terminal width.
            return FitKeys(_width - 1,
                "UNCERTAIN start, and " + where + " are zero-filled: check these bytes",
                "UNCERTAIN; " + TerminalText.Bytes(zeroFilled) + " zero-filled");
        }
        // Incomplete content with no zero-filled bytes falls through to the checks below instead
        // of being reported as incomplete.
        if (zeroFilled > 0 && RecoveryIncomplete(tag))
        {
            // tag.Uncertain concerns the name, while State == Uncertain above concerns the start;
            // these two flags are separate.
            if (!tag.Uncertain)
                return FitKeys(_width - 1,
                    "INCOMPLETE: " + where + " not found; zero-filled, not the file's bytes",
                    "INCOMPLETE: " + where + " not found, zero-filled",
                    "INCOMPLETE: " + where + " zero-filled",
                    $"INCOMPLETE: {TerminalText.Bytes(zeroFilled)} of {TerminalText.Bytes(size)} zero-filled");
            return FitKeys(_width - 1,
                "INCOMPLETE, name uncertain: " + where + " not found, zero-filled",
                "INCOMPLETE, name?: " + where + " zero-filled",
                "INCOMPLETE: " + where + " zero-filled",
                $"INCOMPLETE: {TerminalText.Bytes(zeroFilled)} of {TerminalText.Bytes(size)} zero-filled");
        }
        if (zeroFilled > 0)
        {
            if (!tag.Uncertain)
                return FitKeys(_width - 1,
                    "PARTLY LOST: " + where + " are zero-filled, not the file's bytes",
                    "PARTLY LOST: " + where + " are zero-filled",
                    "PARTLY LOST: " + where + " zero-filled",
                    $"PARTLY LOST: {TerminalText.Bytes(zeroFilled)} of {TerminalText.Bytes(size)} zero-filled");
            return FitKeys(_width - 1,
                "PARTLY LOST, name uncertain: " + where + " are zero-filled",
                "PARTLY LOST, name?: " + where + " zero-filled",
                "PARTLY LOST: " + where + " zero-filled",
                $"PARTLY LOST: {TerminalText.Bytes(zeroFilled)} of {TerminalText.Bytes(size)} zero-filled");
        }
        if (!tag.Uncertain) return null;
        return FitKeys(_width - 1,
            "NAME UNCERTAIN: the name is LanteZo's best guess; check the content",
            "NAME UNCERTAIN: a guessed name");
    }

    void OpenRecoveryEvidence(EntryData entry)
    {
        var location = Active.Location;
        // Only rows whose tag implements IDisplayDetails have evidence to show; any other row
        // leaves the page unchanged.
        if (location is not { Scheme: "recovery" } || entry.Tag is not IDisplayDetails)
        {
            _status = "This deleted-item row has no source evidence to display.";
            return;
        }
        // The location is stored with the entry, so F3 and F5 later act on the listing the item
        // came from.
        _recoveryEvidence = new RecoveryEvidenceView(location, entry);
        _page = Page.RecoveryEvidence;
        _status = "";
    }

    void RecoveryEvidenceKey(KeyChord key)
    {
        var view = _recoveryEvidence;
        // Keys with any modifier are ignored here, and each handled key clears the status first.
        if (view is null || key.Mods != KeyMods.None) return;
        _status = "";
        switch (key.Key)
        {
            case "Escape":
                _recoveryEvidence = null;
                _page = Page.Panels;
                break;
            case "F3":
                // F3 opens the viewer with this page as its return page, so closing the viewer
                // comes back here.
                if (CanViewRecovered(view.Entry))
                    OpenRecoveryContent(view.Location, view.Entry, false, Page.RecoveryEvidence);
                break;
            case "F5":
                if (view.Entry.Has(EntryFlags.Unavailable)) break;
                // F5 needs the active panel to still show the item's listing, because the item
                // reference is taken from that location.
                if (!object.Equals(Active.Location, view.Location))
                {
                    _status = "The panel moved away from this item; review it from its folder.";
                    break;
                }
                var entry = view.Entry;
                var item = _recovery.GetItemRef(view.Location, ref entry);
                // The page is set to panels before the extract review opens; if the review does
                // open, its return page is pointed back here and the evidence view is kept for
                // that return.
                _page = Page.Panels;
                OpenExtractReview([item], null, false);
                if (_page == Page.ExtractReview && _extract is { } review)
                {
                    review.ReturnPage = Page.RecoveryEvidence;
                    break;
                }
                // When no review opened, the evidence page is left for the panels.
                _recoveryEvidence = null;
                break;
            case "Up": view.Scroll = Math.Max(0, view.Scroll - 1); break;
            case "Down": view.Scroll++; break;
            // Page Up only sets a flag, because the start of the previous page depends on line
            // wrapping and headings that exist only while drawing.
            case "PageUp": view.PageUp = true; break;
            // Page Down uses the page size from the last draw; Down and End may overshoot, and the
            // next draw clamps Scroll.
            case "PageDown": view.Scroll += Math.Max(1, view.Page); break;
            case "Home": view.Scroll = 0; break;
            case "End": view.Scroll = int.MaxValue; break;
        }
    }

    // The read-only evidence page for a recovered item or volume: where it came from and what
    // the scan knows about it.
    void DrawRecoveryEvidence(TerminalFrame frame)
    {
        // The page draws only while the open entry still has a tag implementing IDisplayDetails.
        if (_recoveryEvidence?.Entry.Tag is not IDisplayDetails evidence) return;
        var tag = _recoveryEvidence.Entry.Tag as RecoveryEntryTag;
        var unavailable = _recoveryEvidence.Entry.Has(EntryFlags.Unavailable);
        // The title picks, in order: volume, then deleted item (no file tag, not live, or a
        // deleted folder), then live folder, then live file.
        frame.Put(0, 0, _recoveryEvidence.Entry.Tag is RecoveryVolumeTag ?
                "=^.^=  VOLUME EVIDENCE / READ-ONLY IMAGE" :
                tag is null || !tag.Live || tag.DeletedFolder ? "=^.^=  DELETED-ITEM EVIDENCE / READ-ONLY IMAGE" :
                _recoveryEvidence.Entry.IsContainer ? "=^.^=  FOLDER EVIDENCE / READ-ONLY IMAGE" :
                "=^.^=  FILE EVIDENCE / READ-ONLY IMAGE", emphasis: true, tone: FrameTone.Accent);
        var state = TerminalText.Evidence(RecoveryStateName(evidence));
        // The state turns red when the tag's state warns or the row is unavailable, and yellow for
        // a Low state.
        frame.Put(1, 0, state, tone: RecoveryStateWarns(_recoveryEvidence.Entry.Tag) || unavailable ? FrameTone.Error :
            tag?.State == RecoveryState.Low ? FrameTone.Warning : FrameTone.Muted);
        frame.Put(1, TerminalText.Width(state) + 2,
            _recoveryEvidence.Entry.Tag is RecoveryVolumeTag ?
                TerminalText.Evidence(_recoveryEvidence.Entry.Name) :
                TerminalText.NameEvidence(_recoveryEvidence.Entry.Name),
            limit: Math.Max(1, _width - TerminalText.Width(state) - 2), tone: FrameTone.Default);

        var lines = new List<(string Text, FrameTone Tone)>();
        var headings = new HashSet<int>();
        // The heading that a page starting at scroll runs on under, once it has scrolled above the
        // top row; -1 when there is none.
        int RecoverySectionAt(int scroll, HashSet<int> marks)
        {
            // Walks back from scroll through non-blank lines and stops at a blank line. It returns
            // a heading only if it sits above scroll, e.g. a heading at 0 and scroll 5 over text
            // lines gives 0, while scroll 0 gives -1.
            for (var i = Math.Min(scroll, lines.Count - 1); scroll > 0 && i >= 0 && lines[i].Text.Length > 0; i--)
                if (marks.Contains(i)) return i < scroll ? i : -1;
            return -1;
        }
        // The lines a page starting at scroll shows: one fewer under a repeated heading, and never
        // a heading left as the last row.
        int LinesOf(int scroll, int visible)
        {
            // The "continued" row uses one of the visible rows: with 10 visible and a heading
            // above scroll 5, the page holds 9 lines, and fewer near the end of the list.
            var rows = Math.Min(RecoverySectionAt(scroll, headings) >= 0 ? visible - 1 : visible, lines.Count - scroll);
            // A heading that would end a page with more lines after it moves to the next page,
            // e.g. 9 rows with a heading at scroll + 8 become 8.
            if (rows > 1 && scroll + rows < lines.Count && headings.Contains(scroll + rows - 1)) rows--;
            return Math.Max(1, rows);
        }
        void add(string text, FrameTone tone = FrameTone.Default)
        {
            var wrapped = TerminalText.Wrap(text, Math.Max(1, _width - 2));
            // Lines after the first line of a wrapped paragraph are indented two spaces.
            for (var i = 0; i < wrapped.Count; i++) lines.Add((i == 0 ? wrapped[i] : "  " + wrapped[i], tone));
        }
        void heading(string title)
        {
            // Each heading's line index is recorded so paging can tell where sections begin.
            if (headings?.Add(lines.Count) != false) lines.Add((title, FrameTone.Accent));
        }
        heading("SOURCE");
        var location = _recoveryEvidence.Location;
        // The container's path names the source: an image file when it is on a file system,
        // otherwise a disk.
        if (location.Container is { } host)
            add((host.IsFileSystem ? "Image" : "Disk") + ": " +
                TerminalText.PathEvidence(host.Path));
        if (_recoveryEvidence.Entry.Tag is RecoveryVolumeTag volume)
        {
            volume.AndValues.ForEach(value => add(value.Label + ": " +
                TerminalText.Evidence(value.Value)));
        }
        else
        {
            // Each line of DetailsText becomes one entry with an empty label, so it is added as
            // its own text.
            foreach (var value in evidence.DetailsText.Split('\n').Select(line => (Label: "", Value: TerminalText.Evidence(line))))
            {
                if (lines.Count > 0 && value.Label.Length > 0 && !lines[^1].Text.StartsWith("          ", StringComparison.Ordinal))
                    lines.Add(("", FrameTone.Default));
                add(value.Label.Length == 0 ? value.Value : value.Label + ": " +
                    TerminalText.Evidence(value.Value));
            }
        }
        add("The source image is never changed by viewing or recovery.", FrameTone.Muted);

        // UiCount formats the total, which is used to test whether a "Lines" counter with its
        // widest numbers fits beside the status.
        var total = UiCount(lines.Count);
        var status = StatusShown;
        var joined = status.Length > 0 && TerminalText.Width(status) +
            TerminalText.Width($"  Lines {total}-{total}/{total}") <= _width;
        // Rows 3 to height-3 hold the text. Normally height-6 lines are listed, leaving a row for
        // a continued heading; when the list is exactly height-5 lines and the status is not
        // joined, all of it is shown in height-5 rows.
        var visible = Math.Max(1, lines.Count == _height - 5 && !joined ? _height - 5 : _height - 6);
        // Largest starting line, so the last page is full.
        var maximum = Math.Max(0, lines.Count - visible);
        if (maximum > 0)
        {
            // When the last page would start under a heading that scrolled above it, the extra
            // "continued" row costs a line, so the start moves down by one.
            var section = RecoverySectionAt(maximum, headings);
            if (section >= 0 && section < maximum) maximum = Math.Min(lines.Count - 1, maximum + 1);
        }
        // The last page does not begin on a blank line.
        for (; maximum > 0 && maximum < lines.Count - 1 && lines[maximum].Text.Length == 0; maximum++) { }
        // Page Up moves back one page, so that the old top line ends the new page.
        if (_recoveryEvidence.PageUp)
        {
            _recoveryEvidence.PageUp = false;
            // Goes back from the current top, at most to the largest start, by one page; the start
            // then moves down until that page reaches the old top line.
            var above = Math.Min(_recoveryEvidence.Scroll, maximum);
            var start = Math.Max(0, above - visible);
            while (start < above && start + LinesOf(start, visible) < above) start++;
            // A page never starts on a blank line or on a wrapped line's continuation.
            while (start + 1 < above && (lines[start].Text.Length == 0 ||
                lines[start].Text.StartsWith("          ", StringComparison.Ordinal))) start++;
            _recoveryEvidence.Scroll = start;
        }
        // Clamping here absorbs End's int.MaxValue and any overshoot from Down or Page Down.
        _recoveryEvidence.Scroll = Math.Clamp(_recoveryEvidence.Scroll, 0, maximum);
        var continued = RecoverySectionAt(_recoveryEvidence.Scroll, headings);
        var page = Math.Min(LinesOf(_recoveryEvidence.Scroll, visible), lines.Count - _recoveryEvidence.Scroll);
        // Stored for the next Page Down in the key handler.
        _recoveryEvidence.Page = page;
        var row = 3;
        if (continued >= 0) frame.Put(row++, 0, lines[continued].Text + ", continued", tone: FrameTone.Muted, limit: _width);
        for (var i = _recoveryEvidence.Scroll; i < _recoveryEvidence.Scroll + page; i++)
            frame.Put(row++, 0, lines[i].Text, tone: lines[i].Tone, limit: _width);
        // Counters are one-based for display, e.g. scroll 0 with a 12-line page of 40 lines shows
        // 1-12/40.
        var shown = $"{UiCount(_recoveryEvidence.Scroll + 1)}-{UiCount(_recoveryEvidence.Scroll + page)}/{UiCount(lines.Count)}";
        // Without a status the row shows the line counter; a status that fits is joined with the
        // counter, and a longer one replaces it.
        frame.Put(_height - 2, 0, status.Length == 0 ? "Evidence lines " + shown :
            joined ? status + "  Lines " + shown : status, tone: FrameTone.Muted);
        var act = (CanViewRecovered(_recoveryEvidence.Entry) ? "  F3 View" : "") +
            (unavailable ? "" : "  F5 Recover");
        // The scroll keys are fitted to the width minus the widest action set, so the actions and
        // Esc always keep their place.
        var keys = FitKeys(_width - TerminalText.Width("  F3 View  F5 Recover  Esc Back"),
            "Up/Down PgUp/PgDn Scroll  Home/End Jump",
            "Up/Down PgUp/PgDn Home/End",
            "Up/Down PgUp/PgDn");
        frame.Put(_height - 1, 0, keys + act + "  Esc Back", limit: _width, tone: FrameTone.Accent);
    }

    // Whether this recovery location still offers a deeper search: a volume's free space or a
    // disk's space in no partition that was not searched yet.
    bool RecoverySearchOpen(Location location)
    {
        // True when the volume's free space is still unsearched; otherwise the result depends on
        // an unsearched disk-gap search.
        var hint = _recovery.DescribeFreeSpaceSearch(location);
        if (hint is null || hint.Searched)
        {
            var disk = _recovery.DescribeDiskSearch(location);
            return disk is not null && !disk.Searched;
        }
        return true;
    }

    // G opens the deeper search for what the scan could not see: a volume's free space or a
    // disk's space in no partition. With several kinds available, a choice comes first.
    void OpenRecoverySearch()
    {
        var location = Active.Location;
        // Only recovery listings have a deeper search.
        if (location?.Scheme != "recovery") return;
        // The search adds its finds to this listing, so it waits until the listing is done.
        if (Active.State == ListingState.Loading || Active.IsRefreshing)
        {
            // _recoverySearchListing tells a running search in this panel apart from a listing
            // that is still being read.
            _status = _recoverySearchListing == Active
                ? "A search is running here; Esc stops it."
                : "The image is still being listed; press " + DeeperSearchKey + " when it is done.";
            return;
        }
        var kinds = new List<RecoverySearchKind>();
        // A choice is offered only for searches that exist here and have not run.
        if ((_recovery.DescribeFreeSpaceSearch(location) is { Searched: false })) kinds.Add(RecoverySearchKind.FreeSpace);
        if ((_recovery.DescribeDiskSearch(location) is { Searched: false })) kinds.Add(RecoverySearchKind.DiskGaps);
        if (kinds.Count == 0)
        {
            // With nothing to offer, the message says which search already ran; a location without
            // a session gets the disk wording.
            _status = _recovery.DescribeFreeSpaceSearch(location) is { Searched: true }
                ? "This volume's free space was searched already."
                : _recovery.DescribeDiskSearch(location) is { Searched: true }
                    ? "This disk's space in no partition was searched already."
                    : location.Session is not null
                        ? FitKeys(_width, $"{(_viKeys ? "The deeper search reads" : DeeperSearchKey + " searches")} a FAT volume's free space or a disk's space in no partition; neither is here.",
                            "Nothing to search here: no FAT free space, no gaps.")
                        : "This disk has no space outside its partitions to search.";
            return;
        }
        // The choice page opens even with a single kind, so Enter still confirms before anything
        // is read.
        _recoverySearchView = new RecoverySearchView(location, kinds);
        _page = Page.RecoverySearch;
    }

    void RecoverySearchKey(KeyChord key)
    {
        var view = _recoverySearchView;
        // Modified keys are ignored; Escape leaves without reading anything.
        if (view is null || key.Mods != KeyMods.None) return;
        switch (key.Key)
        {
            case "Escape":
                _recoverySearchView = null;
                _page = Page.Panels;
                _status = "Search not started; nothing more was read.";
                break;
            case "Up": view.Choice = Math.Max(0, view.Choice - 1); break;
            // The choice is kept within 0 and the last kind.
            case "Down": view.Choice = Math.Min(view.Kinds.Count - 1, view.Choice + 1); break;
            case "Enter": StartRecoverySearch(view); break;
        }
    }

    void StartRecoverySearch(RecoverySearchView view)
    {
        // The choice page closes first, so every path below, including the refusal, lands on the
        // panels.
        _recoverySearchView = null;
        _page = Page.Panels;
        // The search adds to the listing that was reviewed, so it is refused if the panel moved or
        // started listing again since the page opened.
        var moved = !object.Equals(Active.Location, view.Location) ||
            Active.State == ListingState.Loading || Active.IsRefreshing;
        if (moved)
        {
            _status = "The panel moved or is listing; press " + DeeperSearchKey + " there again.";
            return;
        }
        if (view.Kinds[view.Choice] == RecoverySearchKind.DiskGaps)
        {
            // Lost partitions are listed at the disk's root, so the search shows there.
            var searched = new Location("recovery", "", view.Location.Container);
            // The kind, the bytes to search and the item count before the search are stored in
            // _recoverySearchRun.
            _recoverySearchRun = (RecoverySearchKind.DiskGaps,
                _recovery.DescribeDiskSearch(view.Location)?.Unpartitioned ?? 0,
                _recovery.ItemCount(searched));
            _recovery.SearchDisk(view.Location);
            // The root is refreshed if it is already shown, otherwise the panel navigates there.
            if (object.Equals(Active.Location, searched)) Active.Refresh(); else NavigateActive(searched);
        }
        else
        {
            _recoverySearchRun = (RecoverySearchKind.FreeSpace,
                _recovery.DescribeFreeSpaceSearch(view.Location)?.FreeBytes ?? 0,
                _recovery.ItemCount(view.Location));
            _recovery.SearchFreeSpace(view.Location);
            Active.Refresh();
        }
        // Marks this listing as the one a search runs in.
        _recoverySearchListing = Active;
        _status = "";
    }

    void DrawRecoverySearch(TerminalFrame frame)
    {
        var view = _recoverySearchView;
        if (view is null) return;
        // The highlighted kind chooses the title and the description.
        var kind = view.Kinds[view.Choice];
        frame.Put(0, 0, kind == RecoverySearchKind.DiskGaps
            ? "=^.^=  SEARCH FOR LOST PARTITIONS / READ-ONLY IMAGE"
            : "=^.^=  SEARCH FREE SPACE / READ-ONLY IMAGE", emphasis: true, tone: FrameTone.Accent);
        var lines = new List<(string Text, FrameTone Tone)>();
        void add(string text, FrameTone tone = FrameTone.Default) =>
            TerminalText.Wrap(text, Math.Max(1, _width - 2))
                .ForEach(part => lines.Add((part, tone)));
        if (view.Kinds.Count > 1)
        {
            for (var i = 0; i < view.Kinds.Count; i++)
                lines.Add(((i == view.Choice ? "> " : "  ") +
                    (view.Kinds[i] == RecoverySearchKind.DiskGaps
                        ? "Search this disk for lost partitions"
                        : "Search this volume's free space"),
                    i == view.Choice ? FrameTone.Accent : FrameTone.Default));
            lines.Add(("", FrameTone.Default));
        }
        var bytes = 0L;
        // Disk gaps describe the unpartitioned bytes; any other kind falls back to the free-space
        // description when the volume has one.
        if (kind == RecoverySearchKind.DiskGaps && _recovery.DescribeDiskSearch(view.Location) is { } disk)
        {
            bytes = disk.Unpartitioned;
            add("The scan looked where partitions usually start. This search checks every megabyte boundary " +
                "and every old cylinder boundary in the " + TerminalText.Bytes(bytes) + " that no partition " +
                "holds, for FAT, exFAT and NTFS partitions that were deleted or whose table was lost; a damaged " +
                "first sector is read from a FAT32, exFAT or NTFS backup. Other file systems (ext4, XFS, Btrfs, " +
                "APFS, HFS+) are not recognized.");
        }
        else if (_recovery.DescribeFreeSpaceSearch(view.Location) is { } free)
        {
            bytes = free.FreeBytes;
            add($"The scan read what the file system records. This search also reads all {TerminalText.Bytes(bytes)} of " +
                $"free space on this {_recovery.FileSystemOf(view.Location) ?? "FAT"} volume, once and in order, " +
                "for deleted folders' lists of contents that FAT no longer points to.");
            // One pending listing gets a singular sentence; otherwise Many forms the count with
            // "deleted folder".
            if (free.OpenListings > 0)
                add(free.OpenListings == 1 ? "One deleted folder's list may go on there."
                                           : Many(free.OpenListings, "deleted folder") + "' lists may go on there.");
        }
        lines.Add(("", FrameTone.Default));
        add("Nothing is written to the image. " +
            (bytes < 256L << 20 ? "At this size it takes a moment. " :
             kind == RecoverySearchKind.DiskGaps ? "On a large disk it can take minutes or hours. " : "It can take minutes. ") +
            "Esc in the panel stops the search, and what the scan found before stays listed.", FrameTone.Muted);
        for (var i = 0; i < lines.Count && 2 + i < _height - 1; i++)
            frame.Put(2 + i, 0, lines[i].Text, tone: lines[i].Tone, limit: _width);
        // Up/Down are listed only when there is a choice to make.
        frame.Put(_height - 1, 0, view.Kinds.Count > 1 ? "Up/Down Choose  Enter Search  Esc Cancel" : "Enter Search  Esc Cancel", tone: FrameTone.Accent);
    }

    // The footer's label for a recovery location's search hint: which space it reads and
    // whether it has run. Each label is remembered as offered or as done.
    string RecoverySearchHintText(RecoverySearchHint hint)
    {
        var size = TerminalText.Bytes(hint.Bytes);
        var key = _viKeys ? ":search" : DeeperSearchKey + " searches";
        // Disk gaps always show the size. Free space drops it when deleted folders' lists may
        // continue there, and the searched form shows it again.
        var text = hint.Kind == RecoverySearchKind.DiskGaps
            ? hint.Searched ? size + " in no partition: searched" : size + " in no partition: " + key
            : hint.Searched ? "Free space (" + size + "): searched"
            : hint.OpenListings > 0 ? "Free space may hold more: " + key
                                    : "Free space (" + size + "): " + key;
        // Each label is recorded in one of two collections depending on whether the search has
        // run; TryAdd keeps the first entry of a repeated label.
        if (hint.Searched) SearchDoneNotices.TryAdd(text, 0);
        else SearchOfferNotices.TryAdd(text, 0);
        return text;
    }

    /// <summary>
    /// In vi-keys mode the search is reached through the command line, so the hint names that path
    /// instead of G.
    /// </summary>
    string DeeperSearchKey => _viKeys ? ": then Search deeper" : "G";
}
