/*
 * Routes mouse and keyboard input for the file panels and the side pages of the terminal session.
 * Mouse events enter through OnMouseCore: pages other than Panels and Viewer use the rows stored
 * by ClickRow, with wheel turns replayed as three Up or Down keys; the viewer scrolls three lines
 * per turn; on the panels, x picks a panel and y an entry row. PanelKey checks fixed keys and
 * keymap commands in a fixed order, so an earlier match shadows any later one, and plain
 * navigation keys come last; Enter goes to EnterFocused. The methods share _active, _top, _page,
 * _status and _clickRows, and Ctrl+Q counts only when pressed twice within three seconds.
 */
using System;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Stores, for screen row y, the action that selects the row and an optional action that opens
    /// it. A later call for the same y replaces the earlier pair. On Open, PageMouse runs choose
    /// and then open.
    /// </summary>
    private void ClickRow(int y, Action choose, Action? open = null)
        => _clickRows[y] = (choose, open);

    /// <summary>
    /// Decides which pages turn the wheel into Up and Down keys. Help does so only while not
    /// searching, and WorkingSets does not while a name is being entered or renamed. Any page not
    /// listed here returns false, so the wheel is left unhandled there.
    /// </summary>
    private bool WheelScrolls(LocalTerminalSession.Page page) => page switch
    {
        LocalTerminalSession.Page.Help => !_helpSearching,
        LocalTerminalSession.Page.Actions or LocalTerminalSession.Page.Operations
            or LocalTerminalSession.Page.OperationDetail or LocalTerminalSession.Page.SearchResults
            or LocalTerminalSession.Page.FileDiff or LocalTerminalSession.Page.DiskUsage
            or LocalTerminalSession.Page.RetainedEdits or LocalTerminalSession.Page.FullNames
            or LocalTerminalSession.Page.Hotlist => true,
        LocalTerminalSession.Page.WorkingSets => _workingSetMode is not
            (LocalTerminalSession.WorkingSetMode.NameEntry
                or LocalTerminalSession.WorkingSetMode.RenameEntry),
        _ => false,
    };

    /// <summary>
    /// Handles mouse input on pages other than Panels and Viewer, and returns whether the event was
    /// used.
    /// </summary>
    private bool PageMouse(int y, TerminalMouseAction action)
    {
        var page = VisiblePage;
        if (action is TerminalMouseAction.WheelUp or TerminalMouseAction.WheelDown)
        {
            if (!WheelScrolls(page)) return false;
            var step = new KeyChord(action == TerminalMouseAction.WheelUp ? "Up" : "Down", KeyMods.None);
            // Each wheel turn sends three steps. The loop stops early once a step leaves the page,
            // so no later step reaches the page that replaced it.
            for (var i = 0; i < 3 && VisiblePage == page; i++)
                DispatchPageKey(step, null);
            Changed?.Invoke();
            return true;
        }
        // Only Click and Open reach the stored rows. The rows count only when _clickPage matches
        // the page now visible, so rows kept from another page are ignored.
        if (action is not (TerminalMouseAction.Click or TerminalMouseAction.Open)
            || _clickPage != page || !_clickRows.TryGetValue(y, out var row))
            return false;
        var (choose, open) = row;
        choose();
        // Open first runs choose, so the row is selected before its open action runs.
        if (action == TerminalMouseAction.Open) open?.Invoke();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Sends a mouse event to the page, the viewer or a panel, and returns false when nothing used
    /// it.
    /// </summary>
    private bool OnMouseCore(int x, int y, TerminalMouseAction action)
    {
        var wheel = action is TerminalMouseAction.WheelUp or TerminalMouseAction.WheelDown;
        // Pages other than Panels and Viewer take the mouse only while CanAccept holds.
        if (!_disposed && CanAccept
            && VisiblePage is not (LocalTerminalSession.Page.Panels or LocalTerminalSession.Page.Viewer))
            return PageMouse(y, action);
        // The viewer also scrolls in Compact mode when CanAccept is false, but only for the wheel.
        // Clicks there fall through and are refused below.
        if (!_disposed && VisiblePage == LocalTerminalSession.Page.Viewer
            && (CanAccept || Compact) && _viewer is { } viewer && wheel)
        {
            for (var i = 0; i < 3; i++)
            {
                if (action == TerminalMouseAction.WheelUp) viewer.LineUp(_width);
                else viewer.LineDown(_width);
            }
            // Keeps the viewer's line state valid after three LineUp or LineDown calls made with
            // the current width.
            EnsureViewerLine();
            Changed?.Invoke();
            return true;
        }
        // Panel entries start at screen row 3 and span PanelHeight rows. Any y outside that band,
        // or input while the session can neither accept input nor show Compact, is refused.
        if (_disposed || VisiblePage != LocalTerminalSession.Page.Panels
            || (!CanAccept && !Compact) || y < 3 || y >= 3 + PanelHeight)
            return false;
        int panel;
        // At 80 columns and 24 rows or more, both panels sit side by side. For a width of 80, half
        // is 39: x from 0 to 38 is panel 0, x 39 is the divider (-1), x 40 to 78 is panel 1, and x
        // 79 gives -1.
        if (_width >= 80 && _height >= 24)
        {
            var half = (_width - 2) / 2;
            panel = x < half ? 0 : x > half && x < 2 * half + 1 ? 1 : -1;
        }
        else panel = x >= 0 && x < _width ? _active : -1;
        if (panel < 0 || x < 0) return false;
        // While quick view is on in the side-by-side layout, clicks on the panel that is not
        // active are ignored.
        if (_quickView && panel != _active && _width >= 80 && _height >= 24) return false;
        _status = "";
        var listing = _panels[panel];
        if (wheel)
        {
            // Clamps the stored top to the range 0 through VisibleCount minus rows before moving
            // it. With 50 entries, 20 rows and top 28, the maximum is 30, so a wheel-down gives 30
            // rather than 31.
            var rows = EntryRows(listing);
            var top = Math.Clamp(_top[panel], 0, Math.Max(0, listing.VisibleCount - rows));
            var next = Math.Clamp(top + (action == TerminalMouseAction.WheelDown ? 3 : -3),
                0, Math.Max(0, listing.VisibleCount - rows));
            if (next != top)
            {
                // Focus is pulled into the new window. With next 30 and rows 20, focus 25 moves to
                // 30, and focus 55 moves to 49.
                _top[panel] = next;
                if (listing.FocusedIndex < next) listing.SetFocus(next);
                else if (listing.FocusedIndex >= next + rows) listing.SetFocus(next + rows - 1);
                Changed?.Invoke();
            }
            // Returns true even when the list cannot move, so a wheel turn at either end is still
            // used up.
            return true;
        }
        // Maps a screen row to an entry index. With top 10, y 5 gives entry 12.
        var index = _top[panel] + y - 3;
        // Rows below the entry rows and indexes past the visible list are refused.
        if (y - 3 >= EntryRows(listing) || index >= listing.VisibleCount) return false;
        // The clicked panel is activated first, because the focus change and the Enter sent
        // through PanelKey act on Active.
        ActivatePanel(panel);
        listing.SetFocus(index);
        if (action == TerminalMouseAction.ToggleMark) listing.ToggleMark(index);
        else if (action == TerminalMouseAction.Open) PanelKey(new KeyChord("Enter", KeyMods.None), null);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// True for 3000 ms after a first Ctrl+Q; 0 in _ctrlQAt means no press is pending.
    /// </summary>
    private bool QuitPending
        => _ctrlQAt != 0L && Environment.TickCount64 - _ctrlQAt <= 3000L;

    /// <summary>
    /// The first press, or a press more than 3000 ms after the last one, records the time and
    /// returns false. A second press within 3000 ms clears the record and returns true. A press at
    /// 10000 followed by one at 12500 gives 2500, so it is confirmed.
    /// </summary>
    private bool CtrlQConfirmed()
    {
        var now = Environment.TickCount64;
        if (now - _ctrlQAt > 3000L)
        {
            _ctrlQAt = now;
            return false;
        }
        _ctrlQAt = 0L;
        return true;
    }

    /// <summary>
    /// Dispatches one key on the file panels. Each branch returns after it acts, so the order of
    /// checks sets which meaning a key takes when a fixed key and a keymap command both match.
    /// </summary>
    private void PanelKey(KeyChord key, string? text)
    {
        // The status line is cleared when its serial differs from the current input's serial, and
        // on plain movement keys and Tab.
        if (_statusSerial != _inputSerial
            || (key.Mods == KeyMods.None
                && key.Key is "Up" or "Down" or "Home" or "PageUp" or "PageDown" or "End" or "Tab"))
            _status = "";
        // While a panel find is running, Escape or Ctrl+C only cancels the find and reports it,
        // ahead of every other meaning of those keys.
        if (_panelFindStop is not null
            && (key == new KeyChord("Escape", KeyMods.None) || key == new KeyChord("C", KeyMods.Control)))
        {
            CancelPanelFind();
            _status = "Find canceled.";
            return;
        }
        // S starts the panel-find page with an empty field. It remembers the listing and the
        // origin: the focused name, or null for the upward entry, together with the focused index.
        if (key.Mods == KeyMods.None && key.Key == "S")
        {
            CancelPanelFind();
            _field.Set("", 256, 0, 0);
            _page = LocalTerminalSession.Page.PanelFind;
            _panelFindListing = Active;
            EntryData origin = default;
            _panelFindOrigin = (Active.TryGetFocused(out origin) && origin.Kind != EntryKind.Upward
                ? origin.Name : null, Active.FocusedIndex);
            _panelFindProblem = null;
            return;
        }
        // Ctrl+L or nav.goto opens the Location page. The field is prefilled with "reg:" plus the
        // path for the Registry, "mtp:" for a device, and the displayed path otherwise.
        if (key == new KeyChord("L", KeyMods.Control) || _keymap.Resolve(key, [CommandContext.FilePanels]) == "nav.goto")
        {
            CancelPanelFind();
            var shown = Active.Location;
            _field.Set(shown is not null && shown.Scheme == "reg" ? "reg:" + shown.Path
                : Active.Location?.Scheme == "mtp" ? "mtp:" : DisplayPath(Active), 4096, 0, 0);
            _page = LocalTerminalSession.Page.Location;
            return;
        }
        // A home command, or any key that produces "~", goes to the home location.
        if (_keymap.Resolve(key, [CommandContext.FilePanels]) == "nav.home"
            || TerminalInput.Produces(key, text, "~"))
        {
            GoHome();
            return;
        }
        // Registry and device panels may refuse the key here. The find, location and home keys
        // above still work in those panels because they run first.
        if (Active.Location?.Scheme == "reg" && RefuseRegistryPanelCommand(key, text)) return;
        if (Active.Location?.Scheme == "mtp" && RefuseMtpPanelCommand(key, text)) return;
        if (key == new KeyChord("O", KeyMods.None))
        {
            _page = LocalTerminalSession.Page.Sort;
            return;
        }
        if (key == new KeyChord("T", KeyMods.None))
        {
            if (IsRemote(Active))
            {
                _status = "This server does not create an empty file directly; make it locally, then copy it.";
                return;
            }
            OpenCreateItem(JobKind.CreateFile);
            return;
        }
        // Typed "." steps to the next tab and "," to the previous one; "]" moves forward in
        // history and "[" back.
        if (TerminalInput.IsTypedText(key, text) && text is "," or ".")
        {
            StepTab(text == "." ? 1 : -1);
            return;
        }
        if (TerminalInput.IsTypedText(key, text) && text is "[" or "]")
        {
            StepHistory(text == "]");
            return;
        }
        if (key.Mods == KeyMods.None && key.Key is "N" or "P")
        {
            // N starts a find with true and P with false.
            StartPanelFind(key.Key == "N");
            return;
        }
        if (key == new KeyChord("O", KeyMods.Control)) { OpenShell(); return; }
        if (key == new KeyChord("X", KeyMods.None)) { OpenHexEditor(); return; }
        if (key == new KeyChord("Y", KeyMods.None)) { OpenHexRecovery(); return; }
        if (key == new KeyChord("R", KeyMods.None)) { OpenRecoveryImage(); return; }
        if (Active.Location?.Scheme == "recovery" && key == new KeyChord("G", KeyMods.None))
        {
            OpenRecoverySearch();
            return;
        }
        // Escape has layered meanings, and only the first that applies acts: it stops a running
        // recovery search on this listing, then folder-size counting, then quick view.
        if (key == new KeyChord("Escape", KeyMods.None) && ReferenceEquals(_recoverySearchListing, Active)
            && (Active.State == ListingState.Loading || Active.IsRefreshing))
        {
            _recoverySearchListing = null;
            _recoverySearchRun = null;
            Active.CancelLoading();
            _status = "Search stopped; what the scan found before stays listed.";
            return;
        }
        if (key == new KeyChord("Escape", KeyMods.None) && _sizing is not null)
        {
            StopFolderSizes("Counting stopped; the sizes counted so far stay.");
            return;
        }
        if (key == new KeyChord("Escape", KeyMods.None) && _quickView)
        {
            ToggleQuickView();
            return;
        }
        // The command is resolved once here, and each later check accepts either that command or a
        // fixed key.
        var command = _keymap.Resolve(key, [CommandContext.FilePanels]);
        if (command == "panel.quickView" || key == new KeyChord("Q", KeyMods.None)) { ToggleQuickView(); return; }
        if (command == "file.createLink" || key == new KeyChord("F6", KeyMods.Alt)) { OpenLinkReview(); return; }
        if (command == "mark.countFolderSizes" || key == new KeyChord("Space", KeyMods.Control)) { CountFolderSizes(); return; }
        if (key == new KeyChord("T", KeyMods.Alt)) { CycleListingMode(); return; }
        if (command == "nav.bookmarks" || TerminalInput.Produces(key, text, "'")) { OpenHotlist(); return; }
        if (command == "nav.toggleHidden" || key == new KeyChord(".", KeyMods.Alt)) { ToggleHidden(); return; }
        // These checks look at the Target panel. They must run before the generic copy and move
        // branches below, or transfers would reach a Registry or device target.
        if (Target.Location?.Scheme == "reg" && command is "file.copy" or "file.move")
        {
            _status = "The Registry panel cannot receive file transfers; use a Registry command in that panel.";
            return;
        }
        if (Target.Location?.Scheme == "mtp" && command == "file.copy")
        {
            OpenMtpUploadReview();
            return;
        }
        if (Target.Location?.Scheme == "mtp" && command == "file.move")
        {
            _status = "TARGET device unchanged: F6 move needs a separate reviewed device route; use F5 to copy files.";
            return;
        }
        // A recovery panel refuses every command that would change the image. Copy, view and the
        // other read commands pass on.
        if (Active.Location?.Scheme == "recovery"
            && command is "file.edit" or "file.move" or "file.pack" or "file.delete" or "file.rename"
                or "file.deletePermanent" or "file.duplicate" or "file.mkdir" or "file.bulkRename")
        {
            _status = "Deleted-item recovery reads the image only. F3 views; F5 reviews a copy to TARGET.";
            return;
        }
        if (command == "file.edit") { OpenEditor(); return; }
        if (command == "clipboard.copy") { CaptureClipboard(JobKind.Copy); return; }
        if (command == "clipboard.cut") { CaptureClipboard(JobKind.Move); return; }
        if (command == "clipboard.copyPaths") { CopyFocused(true); return; }
        if (command == "clipboard.copyNames") { CopyFocused(false); return; }
        if (command == "clipboard.paste" || key == new KeyChord("B", KeyMods.None)) { OpenClipboardPaste(); return; }
        // OpenActions gets true only when the typed text is ":".
        if (command == "file.contextMenu" || key == new KeyChord("C", KeyMods.None)) { OpenActions(text == ":"); return; }
        if (command == "file.properties" || key == new KeyChord("A", KeyMods.None)) { OpenProperties(); return; }
        if (key == new KeyChord("E", KeyMods.None) || command == "file.editsessions") { OpenRetainedEdits(); return; }
        if (command == "file.undo") { OpenUndo(null); return; }
        if (command == "terminal.open") { OpenShell(); return; }
        if (command == "search.find" || key == new KeyChord("F", KeyMods.None)) { OpenSearchForm(); return; }
        if (command == "navigate.workingSets" || key == new KeyChord("W", KeyMods.None)) { OpenWorkingSets(false, null); return; }
        if (command == "file.addToWorkingSet" || key == new KeyChord("W", KeyMods.Alt)) { OpenWorkingSets(true, null); return; }
        if (command == "compare.dirs" || TerminalInput.Produces(key, text, "=")) { OpenCompareForm(); return; }
        if (command == "compare.files" || key == new KeyChord("I", KeyMods.None)) { OpenFileDiff(); return; }
        if (command == "file.bulkRename" || key == new KeyChord("M", KeyMods.None)) { OpenBulkRename(); return; }
        if (command == "file.checksum" || key == new KeyChord("H", KeyMods.None)) { OpenChecksums(null); return; }
        if (command == "file.verifyChecksums" || key == new KeyChord("V", KeyMods.None)) { VerifyFocusedManifest(); return; }
        if (command == "tools.diskSpace" || key == new KeyChord("D", KeyMods.None)) { OpenDiskUsage(); return; }
        if (command == "file.copy") { OpenReview(false, null, JobKind.Copy, false, null); return; }
        if (command == "file.move") { OpenReview(false, null, JobKind.Move, false, null); return; }
        if (command == "file.pack") { OpenPackReview(); return; }
        // Delete acts in one of four ways: a result set only drops its references, a remote panel
        // opens the remote delete, an archive opens the archive delete, and anything else opens
        // the review. Only the permanent variant below passes true as its first argument.
        if (command == "file.delete")
        {
            if (LanteZo.Core.Search.ResultSetProvider.IsResultSet(Active.Location)) RemoveResultPanelReferences();
            else if (IsRemote(Active)) OpenRemoteMutation(LocalTerminalSession.RemoteMutationKind.Delete);
            else if (InArchive(Active)) OpenArchiveDelete();
            else OpenDeleteReview(false, false, false);
            return;
        }
        if (command == "file.deletePermanent")
        {
            if (LanteZo.Core.Search.ResultSetProvider.IsResultSet(Active.Location))
                _status = "Shift+F8 does not delete originals from a result set. F8 removes references only.";
            else if (IsRemote(Active)) OpenRemoteMutation(LocalTerminalSession.RemoteMutationKind.Delete);
            else if (InArchive(Active)) OpenArchiveDelete();
            else OpenDeleteReview(true, false, false);
            return;
        }
        if (command == "file.rename")
        {
            if (IsRemote(Active)) OpenRemoteMutation(LocalTerminalSession.RemoteMutationKind.Rename);
            else OpenRenameReview();
            return;
        }
        if (command == "file.duplicate") { OpenDuplicateReview(); return; }
        if (command == "tab.new") { OpenNewTab((LanteZo.Core.Resources.Location?)null); return; }
        if (command == "tab.close") { CloseActiveTab(); return; }
        if (command == "tab.next") { StepTab(1); return; }
        if (command == "tab.prev") { StepTab(-1); return; }
        if (command == "tab.openFolderInNewTab") { OpenFocusedInNewTab(); return; }
        if (command == "file.mkdir")
        {
            if (IsRemote(Active)) OpenRemoteMutation(LocalTerminalSession.RemoteMutationKind.CreateDirectory);
            else OpenCreateItem(JobKind.CreateDirectory);
            return;
        }
        if (command is "file.view" or "file.viewAlternate")
        {
            OpenViewer(command == "file.viewAlternate");
            return;
        }
        // Maps the sort commands to a field; any other command leaves null and falls through.
        SortField? sortField = command switch
        {
            "sort.name" => SortField.Name,
            "sort.ext" => SortField.Ext,
            "sort.time" => SortField.Time,
            "sort.size" => SortField.Size,
            "sort.none" => SortField.None,
            _ => null,
        };
        if (sortField is { } field)
        {
            ApplySort(field);
            return;
        }
        if (command == "mark.all")
        {
            Active.MarkAll(true, true);
            return;
        }
        // Unmarking covers both panels, not just the active one. The total is read before
        // unmarking, so marks of 3 and 2 are reported as 5.
        if (command == "mark.none" || key == new KeyChord("U", KeyMods.None))
        {
            var count = _panels[0].MarkedCount + _panels[1].MarkedCount;
            _panels[0].UnmarkEverything();
            _panels[1].UnmarkEverything();
            _status = count == 0 ? "Nothing was marked." : "Unmarked " + Many(count, "item") + " in both panels.";
            return;
        }
        if (command == "nav.back") { StepHistory(false); return; }
        if (command == "nav.forward") { StepHistory(true); return; }
        if (command == "nav.parent")
        {
            var location = Active.Location;
            var parent = location is null ? null : Active.Provider?.GetParent(location);
            if (location is null || parent is null)
            {
                _status = "Already at the top of this location.";
                return;
            }
            // Going up out of a recovery image onto the file system closes the image's tab, as
            // Enter on its upward entry does.
            if (location.Scheme == "recovery" && parent.IsFileSystem && CloseImageTab(NameInParent(location)))
                return;
            // File system, archive and image parents go through the path check. Other parents need
            // LocationRefusal to return null. Every refusal reports the top of the location.
            // The name of the folder being left is passed along for focus in the parent.
            WhenLocationAllowed(parent, PanelAsNow(), () => NavigateActive(parent, NameInParent(location)),
                "Already at the top of this location.");
            return;
        }
        if (key == new KeyChord("J", KeyMods.Control) || key == new KeyChord("F12", KeyMods.None))
        {
            OpenOperations();
            return;
        }
        // Typed "+" or "-" opens the mask page with "*" prefilled, and _markMaskSelect records
        // whether the mask marks (+) or unmarks (-).
        if (TerminalInput.IsTypedText(key, text) && text is "+" or "-")
        {
            _markMaskSelect = text == "+";
            _field.Set("*", 1024, 0, 1);
            _page = LocalTerminalSession.Page.MarkMask;
            return;
        }
        if (TerminalInput.Produces(key, text, "*"))
        {
            Active.InvertMarks(false);
            _status = "Inverted the marks of the files: " + UiCount(Active.MarkedCount) + " marked.";
            return;
        }
        // Shift+Up or Shift+Down toggles the focused mark, when there is a focus, and then moves
        // one row.
        if (key.Mods == KeyMods.Shift && key.Key is "Up" or "Down")
        {
            var marking = Active.FocusedIndex;
            if (marking >= 0) Active.ToggleMark(marking);
            Active.SetFocus(marking + (key.Key == "Down" ? 1 : -1));
            return;
        }
        // Any key with modifiers that reached this point is ignored, except one that produces "/",
        // which still opens the filter.
        if (key.Mods != KeyMods.None && !TerminalInput.Produces(key, text, "/")) return;
        if (text == "/")
        {
            OpenPanelFilter();
            return;
        }
        // Plain movement keys. PageUp and PageDown move by the number of entry rows the panel
        // shows.
        var focusedIndex = Active.FocusedIndex;
        switch (key.Key)
        {
            case "Tab":
                ActivatePanel(1 - _active);
                return;
            case "Up":
                Active.SetFocus(focusedIndex - 1);
                return;
            case "Down":
                Active.SetFocus(focusedIndex + 1);
                return;
            case "PageUp":
                Active.SetFocus(focusedIndex - EntryRows(Active));
                return;
            case "PageDown":
                Active.SetFocus(focusedIndex + EntryRows(Active));
                return;
            case "Home":
                Active.SetFocus(0);
                return;
            case "End":
                Active.SetFocus(Active.VisibleCount - 1);
                return;
            // Insert and Space toggle the focused mark and step down one row, which lets repeated
            // presses mark a run of entries.
            case "Insert":
            case "Space":
                if (focusedIndex < 0) return;
                Active.ToggleMark(focusedIndex);
                Active.SetFocus(focusedIndex + 1);
                return;
            case "Enter":
                EnterFocused();
                return;
        }
    }

    /// <summary>
    /// Acts on Enter for the focused row. It tries each case in turn: follow a link, enter a
    /// container or go up, jump to a result's origin, open recovery or Registry evidence, explain
    /// device files, open an archive, and finally explain why a file is not opened.
    /// </summary>
    private void EnterFocused()
    {
        EntryData link = default;
        // A link to a file or folder is followed only on a local file-system panel that is not
        // inside an archive.
        if (Active.TryGetFocused(out link) && link.Has(EntryFlags.Link)
            && link.Kind is EntryKind.File or EntryKind.Directory
            && Active.Location is { IsFileSystem: true } linkFolder && !InArchive(Active))
        {
            FollowLink(linkFolder, link);
            return;
        }
        EntryData focused = default;
        // Containers, the upward entry and archive-flagged rows that are not links navigate. The
        // upward entry goes to the parent; any other row asks the provider for its child location.
        if (Active.TryGetFocused(out focused)
            && (focused.IsContainer || focused.Kind == EntryKind.Upward || focused.Has(EntryFlags.Archive))
            && !focused.Has(EntryFlags.Link)
            && Active.Provider is { } provider && Active.Location is { } current)
        {
            var child = focused.Kind == EntryKind.Upward
                ? provider.GetParent(current) : provider.GetChildLocation(current, ref focused);
            if (child is not null)
            {
                // Going up out of a recovery image onto the file system closes the image tab when
                // CloseImageTab succeeds, as nav.parent does.
                if (focused.Kind == EntryKind.Upward && current.Scheme == "recovery"
                    && child.IsFileSystem && CloseImageTab(NameInParent(current)))
                    return;
                // Only the upward entry passes a name to focus, namely the folder being left.
                var focusName = focused.Kind == EntryKind.Upward ? NameInParent(current) : null;
                WhenLocationAllowed(child, PanelAsNow(), () => NavigateActive(child, focusName),
                    null, null, null);
                return;
            }
        }
        EntryData row = default;
        // A result panel's file row opens the folder where its original lives, focused there.
        if (Active.Provider is ResultSetProvider && Active.TryGetFocused(out row) && row.Tag is ResultTag result)
        {
            // ProblemLine gets read and write access to _status, and a null line is stored as
            // empty.
            GoToResultChecked(result.Item, PanelAsNow(), new ProblemLine(() => _status, line => _status = line ?? ""));
            return;
        }
        if (Active.Location?.Scheme == "recovery" && Active.TryGetFocused(out row)
            && row.Kind == EntryKind.File)
        {
            OpenRecoveryEvidence(row);
            return;
        }
        if (Active.Location?.Scheme == "reg" && Active.TryGetFocused(out row)
            && row.Tag is LanteZo.Platform.Windows.RegistryRowInfo)
        {
            OpenRegistryEvidence(row);
            return;
        }
        if (Active.Location?.Scheme == "mtp" && Active.TryGetFocused(out row)
            && row.Kind == EntryKind.File)
        {
            _status = "F3 views this device file; F5 reviews a copy to a local TARGET folder.";
            return;
        }
        // A local file that reads as an archive opens as its folder: a ZIP through the ZIP provider,
        // which can change it, any other archive through the read-only archive reader (a ZIP too,
        // once its listing finds an encrypted member: see PanelChanged).
        if (Active.TryGetFocused(out row) && row.Kind == EntryKind.File && Active.Location is { IsFileSystem: true } here
            && !InArchive(Active) && Archives.ArchiveRegistry.IsArchive(Path.Join(here.Path, row.Name)))
        {
            var archive = Path.Join(here.Path, row.Name);
            // A file beginning with a ZIP signature opens under the "zip" scheme, and any other
            // archive under "arc". Either way it opens at its empty inner path, inside a
            // file-system location for the archive.
            var root = new Location(StartsAsZip(archive) ? "zip" : "arc", "", Location.FileSystem(archive));
            WhenLocationAllowed(root, PanelAsNow(), () => NavigateActive(root, null), null, null, null);
            return;
        }
        // Files that none of the cases above handle only get a status message. It depends on an
        // sftp link, or on the type letter FactsFor reports: pipe, socket or device.
        if (Active.TryGetFocused(out row) && row.Kind == EntryKind.File)
        {
            _status = Active.Location?.Scheme == "sftp" && row.Has(EntryFlags.Link)
                ? "This server link is not followed automatically; inspect it on the server before opening."
                : FactsFor(Active, in row)?.Type switch
                {
                    'p' => "This is a FIFO (named pipe): LanteZo does not open or read it.",
                    's' => "This is a socket: LanteZo does not open or read it.",
                    'b' or 'c' => "This is a device: LanteZo does not open or read it here.",
                    _ => "Enter opens folders, links and archives. F3 views this file and F4 edits it.",
                };
        }
    }

    /// <summary>
    /// Reads the first four bytes and returns true only for the ZIP local file header signature or
    /// the end-of-central-directory signature, which begins an empty ZIP. A file shorter than four
    /// bytes gives false. IO and access errors give false; other exceptions pass to the caller.
    /// </summary>
    internal static bool StartsAsZip(string path)
    {
        Span<byte> head = stackalloc byte[4];
        try
        {
            // The file is opened with ReadWrite and Delete sharing, and with a one-byte buffer for
            // this single small read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
            return stream.ReadAtLeast(head, 4, throwOnEndOfStream: false) == 4 && (head.SequenceEqual("PK\x03\x04"u8) || head.SequenceEqual("PK\x05\x06"u8));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Switching panels cancels any panel find, clears the status and watches the new panel.
    /// Choosing the panel that is already active does nothing.
    /// </summary>
    private void ActivatePanel(int panel)
    {
        if (panel == _active) return;
        CancelPanelFind();
        _status = "";
        _active = panel;
        WatchActivePanel();
        // A stale listing is refreshed instead of being flagged with _folderDirty.
        if (Active.State == ListingState.Stale)
        {
            Active.Refresh();
            return;
        }
        _folderDirty = true;
    }

    /// <summary>
    /// Handles the Sort page. Keys with modifiers, and keys with no meaning here, leave the page
    /// open.
    /// </summary>
    private void SortKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None) return;
        if (key.Key == "Escape")
        {
            _page = LocalTerminalSession.Page.Panels;
            return;
        }
        SortField? chosen = key.Key switch
        {
            "N" => SortField.Name,
            "E" => SortField.Ext,
            "T" => SortField.Time,
            "S" => SortField.Size,
            "U" => SortField.None,
            _ => null,
        };
        // R applies the current field again, but only when the panel is sorted. With
        // SortField.None, R does nothing and the page stays open.
        if (key.Key == "R" && Active.Sort.Field != SortField.None)
        {
            ApplySort(Active.Sort.Field);
            _page = LocalTerminalSession.Page.Panels;
            return;
        }
        if (chosen is { } field)
        {
            ApplySort(field);
            _page = LocalTerminalSession.Page.Panels;
        }
    }
}
