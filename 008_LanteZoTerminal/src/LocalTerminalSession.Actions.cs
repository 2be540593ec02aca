/*
 * Builds the Actions palette and drives it, then starts the task pages that add local entries to
 * an archive. The palette is a list of PanelAction entries. Which entries it gets depends on the
 * ACTIVE panel's provider scheme and selection, plus entries common to every location. The list is
 * then fuzzy-filtered into a view that keys and mouse clicks move through. Enter either runs an
 * entry's delegate or replays its key chord through panel key handling. Archive addition checks
 * the listing, the path and the marks, then opens an ArchiveAddScreen. Its prepare and replan
 * tasks are tracked in a shared task set, and their results are posted back to the owner and used
 * only while that screen is still current.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Archives;
using LanteZo.Archives.Reading;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// The colon flag is stored on the pushed palette; DrawActionFilter later reads it to show ":"
    /// instead of "Filter &gt; " once text is typed.
    /// </summary>
    private void OpenActions(bool colon = false)
    {
        PushPalette(new Palette { Colon = colon });
        // Because && binds tighter than ||, subject is true when anything is marked, or when a
        // focused entry exists that is not the Up row.
        bool subject = Active.MarkedCount > 0
            || Active.TryGetFocused(out EntryData subjectCandidate) && subjectCandidate.Kind != EntryKind.Up;
        // activeEntry is filled only when focus exists; the MTP branch reads its flags only after
        // file is true.
        bool file = Active.TryGetFocused(out EntryData activeEntry) && activeEntry.Kind == EntryKind.File;
        bool recovery = Active.Location?.Scheme == "recovery";
        bool archive = InArchive(Active);
        bool remote = IsRemote(Active);
        bool result = ResultSetProvider.IsResultSet(Active.Location);
        // When TARGET is a registry or MTP panel, the generic copy, move and extract-to-TARGET
        // entries are suppressed; a device upload is offered separately through
        // CanMtpUploadTarget.
        bool nativeProvider = Target.Location?.Scheme is "reg" or "mtp";
        bool target = !nativeProvider;
        // Only the first matching branch in this chain adds entries: reg, mtp, recovery, archive,
        // remote, result set, then local file system. A location matching none of them gets only
        // the common entries that follow the chain.
        if (Active.Location?.Scheme == "reg")
        {
            if (Active.TryGetFocused(out EntryData registryEntry)
                && registryEntry.Tag is RegistryRowInfo)
                _actions.Add(new PanelAction("Enter", "Inspect this Registry entry's bounded preview",
                    new KeyChord("Enter")));
            if (RegistryHkcuWritable(Active.Location))
                _actions.Add(new PanelAction("F7", "Review one new empty HKCU key", new KeyChord("F7")));
            if (RegistryHkcuWritable(Active.Location))
                _actions.Add(new PanelAction("T", "Review a new typed HKCU value", new KeyChord("T")));
            // Folder rows flagged unavailable or read-only get no rename or delete. Key rows and
            // value rows are told apart by Kind, so F2 and F8 appear once with the matching title.
            if (RegistryHkcuWritable(Active.Location)
                && Active.MarkedCount == 0
                && Active.TryGetFocused(out EntryData registryKey)
                && registryKey.Kind == EntryKind.Folder
                && !registryKey.Has(EntryFlags.ProviderUnavailable | EntryFlags.ProviderReadOnly))
            {
                _actions.Add(new PanelAction("F2", "Review a guarded rename of this HKCU key", new KeyChord("F2")));
                _actions.Add(new PanelAction("F8", "Review permanent deletion of this HKCU key subtree", new KeyChord("F8")));
            }
            if (RegistryHkcuWritable(Active.Location)
                && Active.MarkedCount == 0
                && Active.TryGetFocused(out EntryData registryValue)
                && registryValue.Kind == EntryKind.RegistryValue)
            {
                _actions.Add(new PanelAction("F2", "Review a rename of this exact HKCU value", new KeyChord("F2")));
                _actions.Add(new PanelAction("F4", "Review an exact edit of this HKCU value", new KeyChord("F4")));
                _actions.Add(new PanelAction("F8", "Review permanent deletion of this exact HKCU value", new KeyChord("F8")));
            }
            // Copy eligibility checks TARGET's location for HKCU writability, not ACTIVE's,
            // because TARGET receives the copy.
            if (RegistryHkcuWritable(Target.Location)
                && Active.MarkedCount == 0
                && Active.TryGetFocused(out EntryData registryEntryToCopy)
                && registryEntryToCopy.Kind == EntryKind.RegistryValue)
                _actions.Add(new PanelAction("F5", "Review copying this value to the HKCU TARGET key", new KeyChord("F5")));
            if (RegistryHkcuWritable(Target.Location)
                && Active.MarkedCount == 0
                && Active.TryGetFocused(out EntryData registryKeyToCopy)
                && registryKeyToCopy.Kind == EntryKind.Folder
                && !registryKeyToCopy.Has(EntryFlags.ProviderUnavailable | EntryFlags.ProviderReadOnly))
                _actions.Add(new PanelAction("F5", "Review copying this key subtree to the HKCU TARGET key", new KeyChord("F5")));
            _actions.Add(new PanelAction("Ctrl+L", "Open a Registry key path", new KeyChord("L", KeyMods.Ctrl)));
        }
        else if (Active.Location?.Scheme == "mtp")
        {
            if (Active.TryGetFocused(out EntryData mtpEntry)
                && mtpEntry.IsContainer && !mtpEntry.Has(EntryFlags.ProviderUnavailable))
                _actions.Add(new PanelAction("Enter", "Open the focused device or folder", new KeyChord("Enter")));
            if (file && !activeEntry.Has(EntryFlags.ProviderUnavailable | EntryFlags.Offline))
                _actions.Add(new PanelAction("F3", "View this device file read-only", new KeyChord("F3")));
            // The copy needs a live device session on the active location and a local file-system
            // TARGET.
            if (subject && Active.Location.Session is not null && Target.Location?.IsFileSystem == true)
                _actions.Add(new PanelAction("F5", "Review copying storage, files or folders to local TARGET", new KeyChord("F5")));
            if (CanMtpCreateFolder)
                _actions.Add(new PanelAction("F7", "Review a new folder in this device storage", new KeyChord("F7")));
            if (CanMtpRename)
                _actions.Add(new PanelAction("F2", "Review rename of this exact device item", new KeyChord("F2")));
            if (CanMtpDelete)
                _actions.Add(new PanelAction("F8", "Review permanent deletion of this exact device file", new KeyChord("F8")));
            _actions.Add(new PanelAction("R", "Read this device listing again", new KeyChord("R")));
            _actions.Add(new PanelAction("Ctrl+L", "Enter mtp: or an absolute local path", new KeyChord("L", KeyMods.Ctrl)));
        }
        else if (recovery)
        {
            if (file) _actions.Add(new PanelAction("F3", "View surviving file bytes", new KeyChord("F3")));
            if (subject && target)
                _actions.Add(new PanelAction("F5", "Review recovery to TARGET", new KeyChord("F5")));
            // With vi keys the key label is left blank, but the chord sent on Enter is still G.
            _actions.Add(new PanelAction(_viKeys ? "" : "G", "Search deeper: free space, space in no partition", new KeyChord("G")));
        }
        else if (archive)
        {
            if (file)
            {
                _actions.Add(new PanelAction("F3", "View archive member", new KeyChord("F3")));
                _actions.Add(new PanelAction("F4", "Edit a private copy and review commit", new KeyChord("F4")));
            }
            if (subject)
            {
                if (target) _actions.Add(new PanelAction("F5", "Review extraction to TARGET", new KeyChord("F5")));
                // A `!= true` test treats a missing _archives as not standalone. Standalone
                // targets, which hold one compressed payload, get no member removal and no new
                // folder.
                if (_archives?.IsStandaloneTarget(Active.Location!) != true)
                    _actions.Add(new PanelAction("F8", "Review permanent member removal", new KeyChord("F8")));
            }
            if (_archives?.IsStandaloneTarget(Active.Location!) != true)
                _actions.Add(new PanelAction("F7", "Review a new archive folder", new KeyChord("F7")));
        }
        else if (remote)
        {
            if (file)
            {
                _actions.Add(new PanelAction("F3", "View server file", new KeyChord("F3")));
                _actions.Add(new PanelAction("F4", "Edit a private server copy", new KeyChord("F4")));
            }
            if (subject)
            {
                if (target)
                {
                    _actions.Add(new PanelAction("F5", "Review copy to TARGET", new KeyChord("F5")));
                    _actions.Add(new PanelAction("F6", "Review move to TARGET", new KeyChord("F6")));
                }
                _actions.Add(new PanelAction("F8", "Review server deletion", new KeyChord("F8")));
                _actions.Add(new PanelAction("F2", "Review rename", new KeyChord("F2")));
            }
            _actions.Add(new PanelAction("F7", "Create server folder", new KeyChord("F7")));
        }
        else if (result)
        {
            // In a result set, entries point at originals elsewhere; F8 here drops only the
            // references.
            if (file) _actions.Add(new PanelAction("F3", "View original", new KeyChord("F3")));
            if (subject)
            {
                if (target)
                {
                    _actions.Add(new PanelAction("F5", "Review copy of originals", new KeyChord("F5")));
                    _actions.Add(new PanelAction("F6", "Review move of originals", new KeyChord("F6")));
                }
                _actions.Add(new PanelAction("F8", "Remove references only", new KeyChord("F8")));
            }
            _actions.Add(new PanelAction("W", "Open working sets", new KeyChord("W")));
        }
        else if (Active.Location?.IsFileSystem == true)
        {
            if (file)
            {
                _actions.Add(new PanelAction("F3", "View file", new KeyChord("F3")));
                _actions.Add(new PanelAction("F4", "Open in terminal editor", new KeyChord("F4")));
                _actions.Add(new PanelAction("X", "Edit fixed-length bytes", new KeyChord("X")));
                _actions.Add(new PanelAction("H", "Calculate checksums", new KeyChord("H")));
                _actions.Add(new PanelAction("I", "Compare with TARGET or another mark", new KeyChord("I")));
            }
            else if (Active.MarkedCount > 0)
                _actions.Add(new PanelAction("H", "Calculate checksums of the marked files", new KeyChord("H")));
            if (subject)
            {
                // Properties are read for a single entry only, so they are offered with at most
                // one mark.
                if (Active.MarkedCount <= 1)
                    _actions.Add(new PanelAction("A", OperatingSystem.IsWindows()
                        ? "Read local entry properties / access rules"
                        : "Read local entry properties / mode and ACLs", new KeyChord("A")));
                _actions.Add(new PanelAction("Ctrl+C", "Copy selection to internal buffer", new KeyChord("C", KeyMods.Ctrl)));
                _actions.Add(new PanelAction("Ctrl+X", "Cut selection to internal buffer", new KeyChord("X", KeyMods.Ctrl)));
                if (target)
                {
                    // When TARGET is inside an archive, F5 is labelled as an archive addition
                    // instead of a copy.
                    _actions.Add(new PanelAction("F5", InArchive(Target)
                        ? "Review add to TARGET archive"
                        : "Review copy to TARGET", new KeyChord("F5")));
                    _actions.Add(new PanelAction("F6", "Review move to TARGET", new KeyChord("F6")));
                }
                else if (CanMtpUploadTarget)
                    _actions.Add(new PanelAction("F5", "Review copying local files or folders to TARGET device", new KeyChord("F5")));
                _actions.Add(new PanelAction("F2", "Review rename", new KeyChord("F2")));
                _actions.Add(new PanelAction("F8", "Review move to Trash", new KeyChord("F8")));
                _actions.Add(new PanelAction("Shift+F8", "Review permanent deletion", new KeyChord("F8", KeyMods.Shift)));
            }
            _actions.Add(new PanelAction("F7", "Review new folder", new KeyChord("F7")));
            // Reading _clipboardRoots into a local makes the null check and the Count use the same
            // reference.
            var buffered = _clipboardRoots;
            if (buffered is not null)
                _actions.Add(new PanelAction("B", $"Review paste of {Many(buffered.Count, "buffered item")}", new KeyChord("B")));
            _actions.Add(new PanelAction("D", "Analyze folder disk usage", new KeyChord("D")));
            _actions.Add(new PanelAction("Ctrl+Space", "Count the marked or focused folders' sizes", new KeyChord("Space", KeyMods.Ctrl)));
            _actions.Add(new PanelAction("Alt+T", "Change the listing: full, long (mode and owner), brief",
                new KeyChord("T", KeyMods.Alt)));
            _actions.Add(new PanelAction("F", "Find files", new KeyChord("F")));
            _actions.Add(new PanelAction("W", "Open working sets", new KeyChord("W")));
            _actions.Add(new PanelAction("Ctrl+O", "Open shell in this folder", new KeyChord("O", KeyMods.Ctrl)));
            _actions.Add(new PanelAction("Ctrl+T", "Open this folder in a new tab", new KeyChord("T", KeyMods.Ctrl)));
            if (Active.TryGetFocused(out EntryData tabTarget) && tabTarget.IsContainer
                && tabTarget.Kind != EntryKind.Up)
                _actions.Add(new PanelAction("Ctrl+Up", "Open the focused folder in a new tab",
                    new KeyChord("Up", KeyMods.Ctrl)));
            _actions.Add(new PanelAction("Ctrl+W", "Close this tab (one stays per panel)", new KeyChord("W", KeyMods.Ctrl)));
            if (file && !remote && !archive)
                _actions.Add(new PanelAction("Alt+F3", "View the focused file as hex", new KeyChord("F3", KeyMods.Alt)));
            if (subject && !remote && !archive && target)
                _actions.Add(new PanelAction("Alt+F5", "Review a new archive in TARGET", new KeyChord("F5", KeyMods.Alt)));
            if (subject && Target.Location?.IsFileSystem == true && !InArchive(Target))
                _actions.Add(new PanelAction("Alt+F6", "Review a symbolic or hard link in TARGET",
                    new KeyChord("F6", KeyMods.Alt), OpenLinkReview));
            _actions.Add(new PanelAction("Q", _quickView ? "Close the quick view" : "Quick view: the focused item in TARGET's place",
                new KeyChord("Q"), ToggleQuickView));
            if (subject)
                _actions.Add(new PanelAction("Alt+W", "Add the selection to a working set", new KeyChord("W", KeyMods.Alt)));
        }
        // These entries are added for every location, after the provider-specific ones.
        _actions.Add(new PanelAction("'", "Hotlist: bookmarked folders", new KeyChord("'"), OpenHotlist));
        _actions.Add(new PanelAction("~", "Go to the home folder", new KeyChord("~"), GoHome));
        _actions.Add(new PanelAction("Alt+.", _showHidden ? "Hide hidden files and folders" : "Show hidden files and folders", new KeyChord(".", KeyMods.Alt), ToggleHidden));
        if (Active.Location is not null)
        {
            // Filter and find both carry chord S. The filter entry runs OpenPanelFilter through
            // its delegate, while the find entry has no delegate and replays S.
            _actions.Add(new PanelAction(_viKeys ? "" : "/", "Filter the panel by a name mask", new KeyChord("S"), OpenPanelFilter));
            _actions.Add(new PanelAction(_viKeys ? "/ or S" : "S", "Find a name as you type it", new KeyChord("S")));
            // Next and previous find entries appear only while a non-empty find pattern exists;
            // the pattern is shown through NameEvidence.
            if (_panelFindPattern is { Length: > 0 } finding)
            {
                string shown = TerminalText.NameEvidence(finding, false, false);
                _actions.Add(new PanelAction(_viKeys ? "n" : "N",
                    "Find the next name with " + shown, new KeyChord("N")));
                _actions.Add(new PanelAction(_viKeys ? "N" : "P",
                    "Find the previous name with " + shown, new KeyChord("P")));
            }
        }
        if (Active.Location is not null)
        {
            // The key label comes from the keymap and is blank when no gesture is bound; the
            // delegate copies the path (true) or the name (false).
            _actions.Add(new PanelAction(_keymap.GetGestureText("clipboard.copyPaths") ?? "", "Copy the path to the system clipboard", new KeyChord("C", KeyMods.Ctrl | KeyMods.Shift), () => CopyFocused(true)));
            _actions.Add(new PanelAction(_keymap.GetGestureText("clipboard.copyNames") ?? "", "Copy the name to the system clipboard", new KeyChord("N", KeyMods.Ctrl | KeyMods.Shift), () => CopyFocused(false)));
        }
        _actions.Add(new PanelAction("F12", "Inspect Operations and recovery", new KeyChord("F12"), OpenOperations));
        _actions.Add(new PanelAction("?", "Help: the key atlas", new KeyChord("F1"), OpenHelpPage));
        _actions.Add(new PanelAction("", TerminalText.AsciiOnly ? "Theme..." : "Theme…", new KeyChord("T"), OpenThemePicker));
        _actions.Add(new PanelAction("", "Key capture: what each key sends here", new KeyChord("K"), OpenKeyCapture));
        _actions.Add(new PanelAction("Ctrl+Q", "Quit LanteZo", new KeyChord("Q", KeyMods.Ctrl), OpenQuit));
        // The view is rebuilt from the finished list and the selection returns to the first row.
        RefilterActions();
    }
    /// <summary>
    /// The field is seeded with the panel's current filter text, so opening the filter continues
    /// from it.
    /// </summary>
    private void OpenPanelFilter()
    {
        string seed = Active.Filter?.Text ?? "";
        _field.Set(seed, 1024, 0, seed.Length);
        _page = Page.Filter;
    }
    private void RefilterActions()
    {
        // Typed text counts only while the Actions page is visible; otherwise the filter is empty
        // and the whole list is shown.
        string typed = VisiblePage == Page.Actions ? _field.Text : "";
        // Matching runs against key text and title together, so typing "F5" or "copy" both find a
        // copy entry.
        _actionView = TerminalFuzzy.Filter(_actions, typed,
            action => action.KeyText + " " + action.Title);
        // A typed line number puts its action at the top of the ranked view.
        PanelAction? number = _actionsTyped?.Invoke(typed);
        if (number is not null) _actionView.Insert(0, number);
        _actionIndex = 0;
    }
    private void ActionsKey(KeyChord key, string? text)
    {
        // On an empty view, last is 0, so movement keys keep the index at 0.
        int last = Math.Max(0, _actionView.Count - 1);
        if (key.Mods == KeyMods.None)
        {
            switch (key.Key)
            {
                case Keys.Escape:
                    PopEntry(_actionsForPage);
                    return;
                case Keys.Up:
                    _actionIndex = Math.Max(0, _actionIndex - 1);
                    return;
                case Keys.Down:
                    _actionIndex = Math.Min(last, _actionIndex + 1);
                    return;
                case Keys.PageUp:
                    // A page step is the height minus 7, at least 1. At height 30 that is 23 rows,
                    // one fewer than the 24 rows DrawActionRows shows, so one row stays in view.
                    _actionIndex = Math.Max(0, _actionIndex - Math.Max(1, _height - 7));
                    return;
                case Keys.PageDown:
                    _actionIndex = Math.Min(last, _actionIndex + Math.Max(1, _height - 7));
                    return;
                case Keys.Home:
                    _actionIndex = 0;
                    return;
                case Keys.End:
                    _actionIndex = last;
                    return;
                case Keys.Enter:
                {
                    if (_actionView.Count == 0) return;
                    // The index is clamped again in case the view has shrunk since it was set.
                    PanelAction action = _actionView[Math.Min(_actionIndex, last)];
                    if (_actionsForPage)
                    {
                        // The action runs only if closing this sheet returned to the page that opened it.
                        PageEntry caller = _entries[^2];
                        Page page = caller.Page;
                        PopEntry(true);
                        if (ReferenceEquals(_entries[^1], caller) && caller.Page == page)
                            action.Run?.Invoke();
                    }
                    else
                    {
                        // The sheet is popped before the action runs, so the action acts on the
                        // panels rather than on the palette. A chord replay clears the status
                        // first and passes no text.
                        PopEntry(false);
                        if (action.Run is not null) action.Run();
                        else { _status = ""; PanelKey(action.Key, null); }
                    }
                    return;
                }
            }
        }
        // Every other key edits the filter text.
        string before = _field.Text;
        // Keys with modifiers also reach the field. The view is rebuilt only when the text
        // changed, so caret moves keep the current selection.
        _field.Edit(key, text);
        if (_field.Text != before) RefilterActions();
    }
    private void DrawActionRows(TerminalFrame frame)
    {
        // Rows 4 through height-3 hold the list. The first row shown is chosen to center the
        // selection and then clamped. With 50 actions, 20 visible and index 30, first is 20; with
        // index 45, first is 35, clamped to 30.
        int visible = Math.Max(1, _height - 6);
        int first = Math.Clamp(_actionIndex - visible / 2, 0, Math.Max(0, _actionView.Count - visible));
        if (_actionView.Count == 0)
            // An empty result still shows the typed text and how to widen it.
            frame.Put(4, 0, $"Nothing here matches {TerminalText.FieldEvidence(_field.Text)}. "
                + "Backspace widens it; Esc closes.", emphasis: false, limit: _width, tone: FrameTone.Muted);
        for (int offset = 0; offset < visible; offset++)
        {
            if (offset + first >= _actionView.Count) break;
            PanelAction action = _actionView[offset + first];
            bool focused = offset + first == _actionIndex;
            // The absolute row index is copied into a local so each row's click handler keeps its
            // own row instead of the loop variable.
            int clicked = offset + first;
            // A first click focuses the row; a second sends Enter through the page's key handling.
            ClickRow(4 + offset,
                () => _actionIndex = clicked,
                () => DispatchPageKey(new KeyChord(Keys.Enter), null));
            // A chord the host already takes is not shown.
            string shown = Host.TakenChordsIn(action.KeyText).Any() ? "" : action.KeyText;
            // The key column is padded to at least ModeCells and always leaves one space before
            // the title.
            string text = (focused ? "> " : "  ") + shown.PadRight(Math.Max(ModeCells, shown.Length + 1))
                + action.Title;
            // The focused row sets the cursor position and is padded to the full width, so its
            // emphasis spans the whole line.
            if (focused) frame.Focus = (0, 4 + offset);
            frame.Put(4 + offset, 0, focused ? TerminalText.PadCell(TerminalText.Cell(text, _width), _width) : text,
                emphasis: focused, limit: _width, tone: FrameTone.Default);
        }
    }
    private void DrawActionFilter(TerminalFrame frame)
    {
        // With text typed, row 3 shows the editable field; otherwise it shows a ruled hint, which
        // mentions line numbers only when a number callback exists.
        if (_field.Text.Length > 0)
            PutField(frame, 3, ShownPalette.Colon ? ":" : "Filter > ", FrameTone.Target);
        else
        {
            const string plain = " Type to filter ", numbered = " Type to filter, or a line number ";
            string prompt = _actionsTyped is null ? plain : numbered;
            // The rule is repeated width minus 2 minus the prompt width times, and at least once
            // on very narrow screens.
            frame.Put(3, 0, TerminalGlyphs.Rule + prompt + string.Concat(Enumerable.Repeat(TerminalGlyphs.Rule,
                Math.Max(1, _width - 2 - TerminalText.Width(prompt)))), emphasis: false, limit: _width,
                tone: FrameTone.Muted);
        }
    }
    private void DrawActions(TerminalFrame frame)
    {
        // In page mode the sheet lists another page's own keys, and Enter sends the chosen key to
        // that page rather than to the panels.
        if (_actionsForPage)
        {
            // The page's own keys, opened from the Actions panel: it acts, then reports.
            frame.Put(0, 0, "=^.^=  " + _actionsTitle, emphasis: true, tone: FrameTone.Accent);
            // Each FitKeys call gets alternative texts, longest first, together with the width.
            frame.Put(1, 0, FitKeys(_width, new[] {
                "This page's keys. Enter sends the chosen one to the page, with its usual checks.",
                "This page's keys; Enter sends one to it." }),
                limit: _width, tone: FrameTone.Muted);
            DrawActionFilter(frame);
            DrawActionRows(frame);
            frame.Put(_height - 1, 0, FitKeys(_width, new[] {
                "Type Filter   Enter Send to the page   Up/Down Choose   Esc Back",
                "Enter Send to the page   Up/Down Choose   Esc Back", "Enter Send  Up/Down Choose  Esc Back" }),
                tone: FrameTone.Accent);
            return;
        }
        frame.Put(0, 0, "=^.^=  LANTEZO / ACTIONS",
            emphasis: true, tone: FrameTone.Accent);
        frame.Put(1, 0, "ACTIVE  " + TerminalText.PathEvidence(DisplayPath(Active)), tone: FrameTone.Target);
        // The subject line shows the mark count plus any focused name, or else the focused name
        // alone, or else "folder actions" when only the Up row or nothing has focus.
        string subject = Active.MarkedCount > 0
            ? UiCount(Active.MarkedCount) + " marked" + (Active.TryGetFocused(out EntryData fileEntry) && fileEntry.Kind != EntryKind.Up ? "  ·  focus " + TerminalText.NameEvidence(fileEntry.Name, false, false) : "")
            : Active.TryGetFocused(out EntryData folderEntry) && folderEntry.Kind != EntryKind.Up ? TerminalText.NameEvidence(folderEntry.Name, false, false)
            : "folder actions";
        frame.Put(2, 0, FitKeys(_width, new[] {
            $"On  {subject}   ·   Actions use the usual review and safety checks.",
            $"On  {subject}  ·  Each action keeps its usual review.", $"On  {subject}" }),
            limit: _width, tone: FrameTone.Muted);
        DrawActionFilter(frame);
        DrawActionRows(frame);
        bool filtered = _field.Text.Length > 0;
        // Row height-2 counts matches. With 80 actions, 12 matches and index 2 it reads "3 of 12
        // matching · 80 in all".
        frame.Put(_height - 2, 0, _actionView.Count == 0
            ? $"None of {UiCount(_actions.Count)} matches"
            : $"{UiCount(_actionIndex + 1)} of {UiCount(_actionView.Count)}"
              + (filtered ? $" matching  ·  {UiCount(_actions.Count)} in all"
                         : "  ·  Current provider and selection"), tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, FitKeys(_width, new[] {
            "Type Filter   Enter Run selected   Up/Down Choose   PgUp/PgDn Scroll   Esc Panels",
            "Enter Run  Up/Down Choose  PgUp/PgDn Scroll  Esc Panels", "Enter Run  Up/Down Choose  Esc Panels" }),
            tone: FrameTone.Accent);
    }
    // ----- Adding entries to an archive, as a task page -----

    private bool ArchiveAddWorkActive => !_archiveAddTasks.IsEmpty;
    /// <summary>
    /// Each task is recorded on the screen and in the session-wide set. The continuation removes it
    /// whatever its outcome; if the session is waiting to exit when idle, it posts Update so the
    /// owner checks again.
    /// </summary>
    private void TrackArchiveAdd(ArchiveAddScreen screen, Task task)
    {
        screen.Tasks.Add(task);
        _archiveAddTasks.TryAdd(task, 0);
        task.ContinueWith(finished =>
        {
            _archiveAddTasks.TryRemove(finished, out _);
            if (Volatile.Read(ref _exitWhenIdle)) _owner.TryPost(Update);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
    /// <summary>
    /// Async results check this before touching the screen, so a disposed session, a closed screen
    /// or a replaced screen ignores late work.
    /// </summary>
    private bool ArchiveAddCurrent(ArchiveAddScreen screen) => !_disposed && !screen.Closed && ReferenceEquals(_archiveAdd, screen);
    private void OpenArchiveAdd(bool moveSources = false, bool pathChecked = false)
    {
        if (_foregroundLost || ExitPending()) return;
        // The deferred retry passes only moveSources, so pathChecked is false again and the path
        // check runs anew.
        if (WaitForListing(() => OpenArchiveAdd(moveSources))) return;
        // The source must be a local file-system listing that is complete, not refreshing and
        // without issues, and TARGET must be an archive location.
        if (Active.Location is not { } source
            || Target.Location is not { } archiveLocation || !source.IsFileSystem
            || !InArchiveLocation(archiveLocation) || Active.State != ListingState.Complete
            || Active.IsRefreshing || Active.Issues.Count > 0)
        { _status = "Wait for a complete local source listing before F5."; return; }
        // This is two-phase: the first call asks WhenLocationAllowed, which calls back with
        // pathChecked set to true.
        if (!pathChecked)
        {
            WhenLocationAllowed(archiveLocation, PanelAsNow(), () => OpenArchiveAdd(moveSources, true));
            return;
        }
        bool standaloneTarget = _archives?.IsStandaloneTarget(archiveLocation) ?? false;
        if (standaloneTarget && moveSources)
        { _status = "Moving into a compressed stream is unavailable. F5 reviews replacement of its one payload."; return; }
        // The captured roots must be released on every early return below; after that, the new
        // screen owns them.
        var captured = Active.CaptureTransferRoots();
        if (captured is null || captured.Value.Roots.Count == 0)
        { captured?.Roots.Release(); _status = "Focus or mark ordinary local files and folders for F5."; return; }
        // At most 4,096 roots are accepted; 4,097 marks are refused before any screen opens.
        if (captured.Value.Roots.Count > 4_096)
        {
            captured.Value.Roots.Release();
            _status = "Archive addition accepts up to 4,096 marked roots at once. Narrow the marks and retry.";
            return;
        }
        // The previous screen is closed first, so its pending tasks fail ArchiveAddCurrent and
        // their results are ignored.
        CloseArchiveAdd();
        ArchiveAddScreen screen = _archiveAdd = new(Active, source, captured.Value.Roots,
            captured.Value.VisibleRoots, Target, archiveLocation, moveSources, standaloneTarget);
        _field.Set("", 8);
        _page = Page.ArchiveAdd;
        // The first preparation runs without a password; a password is asked for only if the
        // archive turns out to need one.
        TrackArchiveAdd(screen, PrepareArchiveAddAsync(screen, null));
    }
    /// <summary>
    /// This runs off the owner thread and reports back only by posting. triedPassword records
    /// whether this attempt carried a password.
    /// </summary>
    private async Task PrepareArchiveAddAsync(ArchiveAddScreen screen, ArchiveJobPassword? password)
    {
        var request = new ArchiveAddReview { session = this, screen = screen, password = password, triedPassword = password is not null };
        try
        {
            // The complete destination archive is reviewed and the marked roots planned into it
            // on the archive's device lane; the screen takes the review only while it is current.
            var prepared = await _io.RunOwned(ArchiveLane(screen.Destination), IoPriority.Interactive, request.PrepareReview,
                screen.Stop.Token).ConfigureAwait(false);
            var ready = new ArchiveAddReady { prepared = prepared, request = request };
            // If the post is refused, nothing will ever take the prepared review, so its first
            // item is disposed here.
            if (!_owner.TryPost(ready.Publish)) prepared.Item1.Dispose();
        }
        catch (Exception error) when (NeedsArchivePassword(error)) { password?.Dispose(); _owner.TryPost(request.AskPassword); }
        catch (OperationCanceledException) when (screen.Stop.IsCancellationRequested) { password?.Dispose(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        { password?.Dispose(); _owner.TryPost(new ArchiveAddFailure { error = error, request = request }.Fail); }
    }
    /// <summary>
    /// Ignored for a stale screen. Any half-typed secret is wiped before the stage switches, and
    /// the message depends on whether this is a retry.
    /// </summary>
    private void ShowArchiveAddPassword(ArchiveAddScreen screen, bool retry)
    {
        if (!ArchiveAddCurrent(screen)) return;
        ClearArchiveAddSecret();
        screen.PasswordRetry = retry;
        screen.Stage = ArchiveAddStage.Password;
        screen.Problem = retry ? "That password did not unlock a verifiable archive. Try again or Esc to keep it." : "Enter this archive's existing password for a complete native review.";
        Changed?.Invoke();
    }
    /// <summary>
    /// An empty secret is refused. If the password constructor throws an ArgumentException, its
    /// message is shown and the typed secret is kept so it can be corrected.
    /// </summary>
    private void AcceptArchiveAddPassword(ArchiveAddScreen screen)
    {
        if (!ArchiveAddCurrent(screen) || screen.Stage != ArchiveAddStage.Password) return;
        if (_archiveAddSecret.Length == 0) { screen.Problem = "Enter the existing archive password or Esc to keep it."; return; }
        ArchiveJobPassword password;
        try { password = new(_archiveAddSecret.Span); }
        catch (ArgumentException error) { screen.Problem = error.Message; return; }
        // The typed characters are wiped as soon as the password object exists, before preparation
        // restarts with it.
        ClearArchiveAddSecret();
        screen.Stage = ArchiveAddStage.Preparing;
        screen.Problem = null;
        TrackArchiveAdd(screen, PrepareArchiveAddAsync(screen, password));
    }
    private void AppendArchiveAddSecret(ArchiveAddScreen screen, string value)
    {
        // Append refuses input that fails its one-line, 1,024-character limit; accepted input
        // clears any earlier problem.
        if (!_archiveAddSecret.Append(value)) { screen.Problem = "Password input must be one line of at most 1,024 characters."; return; }
        screen.Problem = null;
    }
    private void ClearArchiveAddSecret() => _archiveAddSecret.Clear();
    /// <summary>
    /// This needs a current screen and an existing review. It clears the old plan and captures the
    /// count and conflict policy now, so later edits to the screen do not change this run.
    /// </summary>
    private void ReplanArchiveAdd(ArchiveAddScreen screen)
    {
        if (!ArchiveAddCurrent(screen) || screen.Review is not { } review) return;
        screen.Stage = ArchiveAddStage.Preparing;
        screen.Plan = null;
        screen.Problem = null;
        _field.Set("", 8);
        int count = screen.EffectiveCount;
        ArchiveAddConflictPolicy policy = screen.Conflicts;
        TrackArchiveAdd(screen, ReplanArchiveAddAsync(screen, review, count, policy));
    }
}
