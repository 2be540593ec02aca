using System.Globalization;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Lists a page's F-key actions; each row sends the key it names, and a last row opens Operations.
    /// </summary>
    private void OpenPageActions(IReadOnlyList<(string Scope, string Title, KeyChord Key)> actions)
    {
        const string title = "PAGE / ACTIONS";
        var rows = new List<PanelAction>();
        rows.AddRange(actions.Select(action => new PanelAction(action.Scope, action.Title, action.Key, () => SendPageKey(action.Key))));
        // The Operations row always comes last, after the page's own actions.
        rows.Add(new PanelAction("F12", "Operations", new KeyChord("F12", KeyMods.None), OperationsFromPage));
        OpenCommandPalette(title, rows, null);
    }

    /// <summary>
    /// F12 on a page: Operations opens where the overlay is allowed; elsewhere the key is sent to the page
    /// rather than swallowed.
    /// </summary>
    private void OperationsFromPage()
    {
        if (OperationsOverlayAllowed()) OpenOperations();
        else SendPageKey(new KeyChord("F12", KeyMods.None));
    }

    /// <summary>
    /// The one path between a page's actions and their keys: a fresh gesture, carried through
    /// <c>GuardSubmittingKey</c> and then <c>DispatchPageKey</c>.
    /// </summary>
    private void SendPageKey(KeyChord key)
    {
        NoteReadiness();
        // Zeroing the top entry's guard makes a palette pick count as a fresh gesture, so it
        // passes through GuardSubmittingKey like a typed key rather than being held by an earlier
        // guard.
        _entries[^1].GuardUntil = 0;
        if (!GuardSubmittingKey(key)) DispatchPageKey(key, text: null);
    }
    private IEnumerable<(string Text, FrameTone Tone)> HostHelpParagraphs()
    {
        yield return ("THIS TERMINAL", FrameTone.Accent);
        // The Ctrl+G row and sentence appear only when the host does not keep Ctrl+G for itself.
        var pageActions = !Host.IsTaken("Ctrl+G");
        List<(string Key, string Action)> rows =
        [
            ("?", "opens this Help on the panels and on lists"),
            ("C", "opens the Actions menu"),
            ("Ctrl+J", "opens Operations"),
            ("Ctrl+Q twice", "quits")
        ];
        rows.AddRange(pageActions ? [("Ctrl+G", "lists a review's F-key actions")] : []);
        foreach (var line in HelpTable([.. rows])) yield return line;
        yield return ("Without F-keys: ? opens this Help on the panels and on lists; C opens the Actions menu, " +
            "which also holds Help, Key capture, Operations and Quit; Ctrl+J opens Operations; Ctrl+Q twice quits." +
            (pageActions ? " Review pages whose actions sit on F-keys list them on Ctrl+G." : ""), FrameTone.Default);
        if (!Host.IsTaken("Alt+1"))
            yield return ("Alt+1…Alt+0 act as F1…F10 where your terminal sends Alt.", FrameTone.Default);
        yield return (Host.Known
            ? $"Detected: {Host.Name}. Keys it keeps for itself show here as their plain routes; K in Help (Key capture) lists them."
            : "No terminal was identified (as over SSH): if a key named here does not arrive, its plain route works everywhere: ? Help, Ctrl+Q twice Quit, Ctrl+J Operations, C the Actions menu, . and , tabs, [ and ] Back/Forward, O sort, F Find, Backspace Parent.", FrameTone.Muted);
        if (Host.OptionTypesCharacters && !Host.AltArrived)
            yield return ("This terminal sends characters for Option, so Alt chords do not arrive: set \"Use Option as Meta key\" (Terminal) or Option as \"Esc+\" (iTerm2), or use the plain routes shown.", FrameTone.Warning);
        if (Host.IsTaken("Home"))
            yield return ("Shift+Home, Shift+End, Shift+PgUp and Shift+PgDn reach LanteZo where macOS Terminal keeps those keys for its scrollback: press them with Shift.", FrameTone.Default);
    }

    /// <summary>
    /// The bookmarked folders, read from the settings folder when the host has one (<see cref="TerminalBookmarks" />).
    /// </summary>
    private TerminalBookmarks Bookmarks => _bookmarks ??= new(
        _paths.PromptHistoryPath is { } path && Path.GetDirectoryName(path) is { Length: > 0 } directory
            ? Path.Join(directory, "terminal-bookmarks.json")
            : null);

    /// <summary>
    /// Shows or hides hidden files and folders in every panel, including other Tabs.
    /// </summary>
    private void ToggleHidden()
    {
        _showHidden = !_showHidden;
        // Distinct sets a listing that is both a panel and a tab once. Other tabs follow the
        // toggle too.
        foreach (var listing in _panels.Concat(AllTabs.Select(tab => tab.Listing)).Distinct())
            listing.ShowHidden = _showHidden;
        _status = _showHidden
            ? "Hidden files and folders are shown; Alt+. hides them." : "Hidden files and folders are not shown; Alt+. shows them.";
    }

    /// <summary>
    /// Opens the hotlist: the bookmarked folders, pushed over the panels.
    /// </summary>
    private void OpenHotlist()
    {
        _hotlistIndex = 0;
        // Bumping the counter discards any check still running from an earlier visit.
        _hotlistCheck++;
        _hotlistChecking = null;
        _hotlistAnswer = null;
        // Without a bookmark file (no settings folder), additions last only for this session.
        _hotlistMessage = Bookmarks.Persists ? null : "This hotlist is kept for this session only.";
        PushOverlay(Page.Hotlist);
    }

    /// <summary>
    /// The hotlist's keys: Enter or a number goes to a bookmark, A adds the ACTIVE panel's folder, D or Delete removes one, Esc leaves.
    /// </summary>
    private void HotlistKey(KeyChord key)
    {
        _hotlistMessage = null;
        // This is the PageUp/PageDown step. It is kept at least 1 so paging always moves, even on
        // a tiny terminal.
        var height = Math.Max(1, _height - 7);
        if (key.Mods == KeyMods.None)
            switch (key.Key)
            {
                // Only digit keys named D1 to D9 with no modifier match. For example, "D3" gives
                // index 2, the third bookmark.
                case ['D', >= '1' and <= '9'] numbered:
                    GoToBookmark(numbered[1] - '1');
                    return;
            }
        if (key.Mods != KeyMods.None) return;
        switch (key.Key)
        {
            case "Escape":
                // Leaving bumps the counter too, so a check that finishes after Esc changes
                // nothing.
                _hotlistCheck++;
                _hotlistChecking = null;
                _hotlistAnswer = null;
                PopEntry();
                return;
            case "Up":
                _hotlistIndex = Math.Max(0, _hotlistIndex - 1);
                return;
            case "Down":
                // Max(0, Count - 1) keeps the index at 0 when there are no bookmarks.
                _hotlistIndex = Math.Min(Math.Max(0, Bookmarks.Folders.Count - 1), _hotlistIndex + 1);
                return;
            case "PageUp":
                _hotlistIndex = Math.Max(0, _hotlistIndex - height);
                return;
            case "PageDown":
                _hotlistIndex = Math.Min(Math.Max(0, Bookmarks.Folders.Count - 1), _hotlistIndex + height);
                return;
            case "Home":
                _hotlistIndex = 0;
                return;
            case "End":
                _hotlistIndex = Math.Max(0, Bookmarks.Folders.Count - 1);
                return;
            case "Enter":
                GoToBookmark(_hotlistIndex);
                return;
            case "A":
                if (Active.Location is not { IsFileSystem: true } here)
                {
                    _hotlistMessage = "Only an ordinary local folder can be bookmarked.";
                    return;
                }

                var added = here.Path;
                CheckHotlistFolder(added, (refusal, ordinary) =>
                {
                    if (!ordinary)
                    {
                        _hotlistMessage = "Only an ordinary local folder can be bookmarked.";
                        return;
                    }

                    _hotlistMessage = Bookmarks.Add(added) ?? $"Added {TerminalText.PathEvidence(added)}.";
                    // After an add, the selection moves to the last row.
                    _hotlistIndex = Math.Max(0, Bookmarks.Folders.Count - 1);
                }, false);
                return;
            case "Delete" or "D" when Bookmarks.Folders.Count > 0:
                // The index is clamped because the list may have shrunk since it was last drawn.
                var removed = Bookmarks.Folders[Math.Clamp(_hotlistIndex, 0, Bookmarks.Folders.Count - 1)];
                _hotlistMessage = Bookmarks.Remove(removed) ?? $"Removed {TerminalText.PathEvidence(removed)}.";
                // After a removal the selection stays in range, and at 0 if the list is now empty.
                _hotlistIndex = Math.Clamp(_hotlistIndex, 0, Math.Max(0, Bookmarks.Folders.Count - 1));
                return;
        }
    }

    /// <summary>
    /// Reaches a bookmark and confirms it is still an ordinary folder before the hotlist leaves: one that no longer is stays
    /// with a line saying so (<see cref="CheckHotlistFolder" />).
    /// </summary>
    private void GoToBookmark(int index)
    {
        var folders = Bookmarks.Folders;
        if (index < 0 || index >= folders.Count)
        {
            _hotlistMessage = $"The hotlist has no folder {index + 1}.";
            return;
        }

        var folder = folders[index];
        CheckHotlistFolder(folder, (refusal, ordinary) =>
        {
            if (refusal is not null)
            {
                _hotlistMessage = refusal;
                return;
            }

            if (!ordinary)
            {
                // The row is highlighted, so the D the line offers removes this bookmark; one D already removed
                // while it was checked leaves its line, and no other row is offered.
                if (Bookmarks.Folders.ToList().IndexOf(folder) is not (>= 0 and var at)) return;
                _hotlistIndex = at;
                _hotlistMessage = $"Not an ordinary local folder now: {TerminalText.PathEvidence(folder)}. D removes it.";
                return;
            }

            // The hotlist is popped before navigating, so the ACTIVE panel it moves is the one
            // underneath.
            PopEntry();
            NavigateActive(Location.FileSystem(folder));
            StatusEvidence($"Hotlist: {TerminalText.PathEvidence(folder)}");
        }, true);
    }

    /// <summary>
    /// Checks a hotlist folder on a lane: its reach first, and only a reachable one checked for being an ordinary folder. A later
    /// check makes an earlier answer moot.
    /// </summary>
    private void CheckHotlistFolder(string folder, Action<string?, bool> then, bool refuse)
    {
        // Each check takes a new number. An answer is applied only while its number is still the
        // latest, so a slower earlier check never overwrites a later one.
        var check = ++_hotlistCheck;
        // Capturing the paths here means the lane works with the values from when the check
        // started.
        var paths = _paths;
        _hotlistChecking = folder;
        RunLaneCheck(folder, () =>
        {
            var refusal = GuardReach(folder);
            // With refuse false (Add), a reach refusal only shows as ordinary being false. With
            // refuse true (Go), its own text is passed on. Ordinary needs reach, an entry that
            // exists and is not Missing, and a path that is not an archive.
            return (refuse ? refusal : null,
                refusal is null && TerminalLocalFacts.IsOrdinaryDirectory(folder)
                && !ArchiveRegistry.IsArchive(folder));
        }, (answer, _) =>
        {
            // A stale answer is dropped whole: the "Checking…" line and the callback stay with the
            // newer check.
            if (check != _hotlistCheck) return;
            _hotlistChecking = null;
            then(answer.Item1, answer.Item2);
            HotlistShownAgain();
        });
    }

    /// <summary>
    /// Once the hotlist shows again, gives the answer that was left waiting for it.
    /// </summary>
    private void HotlistShownAgain()
    {
        // An answer that arrives while another page covers the hotlist waits in _hotlistAnswer and
        // runs here, once.
        if (VisiblePage != Page.Hotlist || _hotlistAnswer is not { } answer) return;
        _hotlistAnswer = null;
        answer();
    }

    private void DrawHotlist(TerminalFrame frame)
    {
        var folders = Bookmarks.Folders;
        frame.Put(0, 0, "=^.^=  HOTLIST  " + Many(folders.Count, "folder"), emphasis: true, tone: FrameTone.Accent);
        frame.Put(1, 0, FitKeys(_width,
                "Bookmarked local folders. Enter or 1-9 goes there in the ACTIVE panel.",
                "Enter or 1-9 goes there in the ACTIVE panel."),
            tone: FrameTone.Muted, limit: _width);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        var rows = Math.Max(1, _height - 6);
        // Clamped at draw time too, since the bookmark count can change between keys.
        _hotlistIndex = Math.Clamp(_hotlistIndex, 0, Math.Max(0, folders.Count - 1));
        if (folders.Count == 0) frame.Put(3, 0, "No bookmarks yet. A adds the ACTIVE panel's folder.", limit: _width, tone: FrameTone.Muted);
        // Centres the selection and stops at the end so the last page fills. With 10 rows and 40
        // folders, index 25 starts at 20, and index 38 starts at 30, not 33.
        var first = Math.Clamp(_hotlistIndex - rows / 2, 0, Math.Max(0, folders.Count - rows));
        for (var row = 0; row < rows && first + row < folders.Count; row++)
        {
            var index = first + row;
            var selected = index == _hotlistIndex;
            ClickRow(3 + row, () => _hotlistIndex = index, open: () => DispatchPageKey(new KeyChord("Enter", KeyMods.None)));
            // Only the first nine rows get a number, matching the 1-9 keys.
            var number = index < 9 ? (index + 1).ToString(CultureInfo.InvariantCulture) : " ";
            var prefix = (selected ? "> " : "  ") + number + "  ";
            var text = prefix + TerminalText.TailCell(TerminalText.BarePathEvidence(folders[index]), Math.Max(4, _width - prefix.Length));
            if (selected) frame.Focus = (0, 3 + row);
            frame.Put(3 + row, 0, selected ? TerminalText.PadCell(text, _width) : text, emphasis: selected, limit: _width, role: selected ? null : TerminalRole.Path);
        }
        if (_hotlistMessage is not null) frame.Put(_height - 2, 0, _hotlistMessage, limit: _width, tone: FrameTone.Muted);
        else if (_hotlistChecking is { } checking)
            frame.Put(_height - 2, 0, $"Checking {TerminalText.PathEvidence(checking)}…", limit: _width, tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, FitKeys(_width,
            "Enter Go  1-9 Go  A Add this folder  D Remove  Esc Back",
            "Enter Go  A Add  D Remove  Esc Back"), tone: FrameTone.Accent);
    }

    /// <summary>
    /// Opens key capture: to learn what this terminal's keys are called before assigning anything to them.
    /// </summary>
    private void OpenKeyCapture()
    {
        _capturedKeys.Clear();
        _captureEscape = false;
        PushOverlay(Page.KeyCapture);
    }

    /// <summary>
    /// What key capture does with a key: it records how the key arrived and what it resolves to, and runs nothing. Esc twice leaves.
    /// </summary>
    private void KeyCaptureKey(KeyChord key, string? text)
    {
        // The first Esc is recorded like any key and arms leaving. Any other key disarms it, so
        // only two Escs in a row leave.
        var leaving = key == new KeyChord("Escape", KeyMods.None);
        if (leaving && _captureEscape)
        {
            PopEntry();
            return;
        }

        _captureEscape = leaving;
        var panel = _keymap.Resolve(key, CommandContext.Panel) ?? FixedPanelKey(key, text) ?? "none";
        var global = _keymap.Resolve(key, CommandContext.Global) ?? "none";
        var chars = text is { Length: > 0 } ? "  text " + TerminalText.Evidence(text) : "";
        // Two-key sequences are named too, on the key normalised the way a move reads it.
        var normalized = TerminalMoves.Normalize(key, text);
        // A full sequence names its move. A key that only starts a sequence shows as the first of
        // two.
        var move = _moves.Single(normalized) is { } single ? "  move: " + TerminalMoves.IdOf(single)
            : _moves.Starts(normalized, _ => true) ? "  move: first of two keys" : "";
        Record($"{key.ToDisplayString(), -18}{chars}  panel: {panel}  global: {global}{move}");
    }

    /// <summary>
    /// What a fixed panel key runs (PanelKey and OnKeyCore check these whatever the keymap binds):
    /// its command id where it has one. Typed characters count by their text, and a capital letter
    /// as its letter, as the panels read them.
    /// </summary>
    private static string? FixedPanelKey(KeyChord key, string? text)
    {
        if (TerminalInput.IsTypedText(key, text) && text is { Length: 1 } && !char.IsAsciiLetter(text[0]))
            return text switch
            {
                "'" => "nav.bookmarks", "~" => "nav.home", "=" => "compare.dirs", "/" => "panel filter",
                "." or "," => "tab.next / tab.prev", "[" or "]" => "nav.back / nav.forward",
                "+" or "-" => "mark by mask", "*" => "invert marks", ":" => "file.contextMenu", _ => null,
            };
        if (key.Mods == KeyMods.Shift && key.Key.Length == 1 && char.IsAsciiLetterUpper(key.Key[0])) key = key with { Mods = KeyMods.None };
        return (key.Mods, key.Key) switch
        {
            (KeyMods.Alt, "F6") => "file.createLink",
            (KeyMods.Ctrl, "Space") => "mark.countFolderSizes",
            (KeyMods.Alt, "T") => "listing mode",
            (KeyMods.Alt, ".") => "nav.toggleHidden",
            (KeyMods.Alt, "W") => "file.addToWorkingSet",
            (KeyMods.Ctrl, "O") => "terminal.open",
            (KeyMods.Ctrl, "L") => "nav.goto",
            (KeyMods.Ctrl, "J") => "operations",
            (KeyMods.None, var letter) => letter switch
            {
                "A" => "file.properties", "B" => "clipboard.paste", "C" => "file.contextMenu", "D" => "tools.diskSpace",
                "E" => "file.editsessions", "F" => "search.find", "H" => "file.checksum", "I" => "compare.files",
                "M" => "file.bulkRename", "N" or "P" => "next / previous name", "O" => "sort menu", "Q" => "panel.quickView",
                "R" => "deleted-item scan", "S" => "find as you type", "T" => "new empty file", "U" => "mark.none",
                "V" => "file.verifyChecksums", "W" => "working sets", "X" => "hex editor", "Y" => "hex journals",
                "Z" => "suspend", "F12" => "operations", _ => null,
            },
            _ => null,
        };
    }

    /// <summary>
    /// The keymap's conflicts, then the sequences'.
    /// </summary>
    private IReadOnlyList<string> KeyConflicts => [.. _keymap.Conflicts, .. _moves.Conflicts];

    /// <summary>
    /// Stores a pasted value as seen, for key capture: bounded so a huge paste leaves no copy, and framed.
    /// </summary>
    private void RecordCapturedPaste(string value) => Record("paste " + UiCount(value.Length) + " characters, framed and inert");

    /// <summary>
    /// Adds a line to the list key capture shows (newest first, capped).
    /// </summary>
    private void Record(string line)
    {
        _capturedKeys.Insert(0, line);
        // Newest first; only 12 lines are kept, and the oldest drops off.
        if (_capturedKeys.Count > 12) _capturedKeys.RemoveAt(_capturedKeys.Count - 1);
    }

    /// <summary>
    /// Draws key capture: where the keys come from, what was pressed, newest first, the first key conflict, and at the bottom the
    /// terminal's identity and the keys it keeps.
    /// </summary>
    private void DrawKeyCapture(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  KEY CAPTURE", emphasis: true, tone: FrameTone.Accent);
        frame.Put(1, 0, FitKeys(_width,
                "Press keys to see what arrives. Nothing runs here. Esc twice returns.",
                "Press keys to see what arrives; nothing runs here."),
            tone: FrameTone.Muted, limit: _width);
        var keyProblem = _keyProblem ?? (_keyOverridesLoaded
            ? "Key overrides loaded from terminal-keys.json." + (_viKeys ? " Vi keys are on." : "")
            : FitKeys(_width, "Default keys (terminal-keys.json in the settings folder overrides them).",
                "Default keys; terminal-keys.json in settings overrides them."));
        frame.Put(2, 0, keyProblem, limit: _width, tone: _keyProblem is null ? FrameTone.Muted : FrameTone.Warning);
        frame.PutRule(3, 0, Math.Max(1, _width - 1));
        var claims = "Host: " + Host.Name + (Host.Takes.Count == 0 ? "."
            : ". It keeps " + string.Join(", ", Host.Takes.Order(StringComparer.Ordinal)) + ".");
        var gaze = LookLines().SelectMany(line => TerminalText.WordWrap(TerminalText.Evidence(line), Math.Max(20, _width - 1)))
            .Take(_height >= 24 ? 4 : 2).ToArray();
        var lines = TerminalText.WordWrap(claims, Math.Max(20, _width - 1));
        string[] bottom =
        [
            .. gaze,
            .. lines.Take(3),
            .. (TerminalText.Width("Tab and Ctrl+I send the same key, as do Esc and Ctrl+[. SSH and tmux may drop modifiers.") <= _width
                ? new[] { "Tab and Ctrl+I send the same key, as do Esc and Ctrl+[. SSH and tmux may drop modifiers." }
                : new[] { "Tab and Ctrl+I send the same key, as do Esc and Ctrl+[.", "SSH and tmux may drop modifiers." })
        ];
        // The bottom block ends just above the last row, which holds the key line.
        var bottomFirst = _height - 1 - bottom.Length;
        // Captured keys stop two rows above the bottom block, leaving the row just above it for
        // the first conflict.
        for (var row = 0; row < _capturedKeys.Count && 4 + row < bottomFirst - 1; row++)
            frame.Put(4 + row, 0, TerminalText.Evidence(_capturedKeys[row]),
                tone: row == 0 ? FrameTone.Default : FrameTone.Faint, limit: _width);
        if (KeyConflicts is { Count: > 0 } conflicts)
            frame.Put(bottomFirst - 1, 0, TerminalText.Evidence(conflicts[0]) + (conflicts.Count > 1 ? " (+" + UiCount(conflicts.Count - 1) + " more)" : ""),
                limit: _width, tone: FrameTone.Warning);
        for (var row = 0; row < bottom.Length; row++)
            frame.Put(bottomFirst + row, 0, bottom[row], limit: _width, tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, "Any key Inspect   Esc Esc Back to the key atlas", limit: _width, tone: FrameTone.Accent);
    }

    /// <summary>
    /// Opens the link review for the ACTIVE panel's marked or focused items and the TARGET folder, so a selection
    /// that cannot become a link says so here rather than failing late (links are made between local folders).
    /// </summary>
    private void OpenLinkReview() => OpenLinkReview(pathChecked: false);

    /// <summary>
    /// Opens the link review once the TARGET folder's reach has been checked.
    /// </summary>
    private void OpenLinkReview(bool pathChecked)
    {
        if (ExitPending()) return;
        if (Active.Location is not { IsFileSystem: true } source || InArchive(Active) || Target.Location is not { IsFileSystem: true } destination || InArchive(Target))
        {
            _status = LinkRefused;
            return;
        }

        // A retry goes through the parameterless overload, so every check, including the reach
        // check, runs again on the listing as it is then.
        if (WaitForListing(OpenLinkReview)) return;
        var items = Active.GetSelection().Where(item => item.Kind is EntryKind.File or EntryKind.Directory).ToArray();
        if (items.Length == 0)
        {
            _status = "Mark or focus the files and folders to link to.";
            return;
        }

        // Selections above 10000 items are refused before any planning starts.
        if (items.Length > 10000)
        {
            _status = "Link at most " + UiCount(10000) + " items at a time.";
            return;
        }

        // The reach check calls back with pathChecked true, which reruns all the earlier checks
        // against the current panels before the review opens.
        if (!pathChecked)
        {
            WhenPanelPathAllowed(destination.Path, () => OpenLinkReview(pathChecked: true), LinkRefused);
            return;
        }

        var review = _link = new LinkReview(items, Active, source, Target, destination);
        // Only a single-item review has an editable name, prefilled with the item's name and
        // capped at 255. With several items the field is emptied, and keys never edit it (see
        // LinkReviewKey).
        if (items.Length == 1)
            SetRenameField(_field, items[0].Name, whole: true, 255);
        else
            _field.Set("", 255);
        _page = Page.LinkReview;
        RecomputeLinkPreview(review, typed: false);
    }

    /// <summary>
    /// Plans the links off the foreground: the plan lands only while the same review, at the same generation, is still open.
    /// </summary>
    private void RecomputeLinkPreview(LinkReview review, bool typed = true)
    {
        // The generation goes up before the old plan is cancelled. A plan that finishes despite
        // cancellation still fails the generation test when it lands.
        var generation = ++review.Generation;
        CancelWork(review.Stop);
        var stop = review.Stop = new CancellationTokenSource();
        // Clearing Rows makes LinksReady and SubmitLinks refuse until the new plan lands.
        review.Rows = null;
        review.Problem = null;
        review.Computing = true;
        var name = review.Items.Length == 1 ? FieldText : null;
        // Relative applies only to symbolic links. For other kinds it is passed as false whatever
        // the toggle says.
        var options = new LinkOptions(review.Kind, review.Relative && review.Kind == LinkKind.Symbolic);
        var files = _jobs.FileOperations;
        var paths = _paths;
        var token = stop.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // LongRunning asks for a dedicated thread, so a plan over many items does not hold
                // a pool thread.
                var result = await Task.Factory.StartNew(() =>
                    LinkPlanner.Plan(review.Items, review.Destination, files, name, options, token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                // The result is applied through PostWork, and only if this review is still the
                // open one at the same generation. Otherwise it is discarded.
                PostWork(() => { if (ReferenceEquals(_link, review) && _page == Page.LinkReview && generation == review.Generation) { review.Computing = false; review.Rows = result.Previews; review.Problem = result.Problem; Changed?.Invoke(); } });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A planning failure shows as the review's problem, under the same test as a
                // result.
                PostWork(() => { if (ReferenceEquals(_link, review) && _page == Page.LinkReview && generation == review.Generation) { review.Computing = false; review.Problem = ex.Message; } });
            }
        });
    }

    /// <summary>
    /// The link review still refers to the panels, the selection and the destination it was opened from, so a confirmation never
    /// creates links from an obsolete view.
    /// </summary>
    private bool LinkReviewCurrent(LinkReview review) => ReferenceEquals(_link, review) && IsLive(Page.LinkReview) && ReferenceEquals(Active, review.Origin) && Active.Location == review.Source && Active.Generation == review.SourceGeneration && Active.MarkRevision == review.MarkRevision && ReferenceEquals(Target, review.Target) && Target.Location == review.Destination && Target.Generation == review.TargetGeneration;

    /// <summary>
    /// The link review's keys: F2 cycles the kind, F3 toggles relative on a symbolic link, a single-item review edits its name,
    /// PageUp and PageDown page the plan, Enter creates the links and Esc closes without creating any.
    /// </summary>
    private void LinkReviewKey(KeyChord key, string? text)
    {
        if (_link is not { } review) { ClosePage(Page.LinkReview, Page.Panels); return; }
        // Esc is handled before the modifier test, so it always closes without creating links.
        if (key == new KeyChord("Escape", KeyMods.None)) { CloseLinkReview(); _status = "No link was created."; return; }
        if (key.Mods == KeyMods.None)
            switch (key.Key)
            {
                case "F2":
                    // Cycles through LinkKinds and wraps at the end. A kind not in the array gives
                    // index -1, so the cycle restarts at the first kind.
                    review.Kind = LinkKinds[(Array.IndexOf(LinkKinds, review.Kind) + 1) % LinkKinds.Length];
                    RecomputeLinkPreview(review, typed: false);
                    return;
                case "F3" when review.Kind == LinkKind.Symbolic:
                    review.Relative = !review.Relative;
                    RecomputeLinkPreview(review, typed: false);
                    return;
                case "PageUp":
                    review.Offset = Math.Max(0, review.Offset - review.PageRows);
                    return;
                case "PageDown":
                    review.Offset = review.Offset + review.PageRows;
                    return;
                case "Enter":
                    SubmitLinks(review);
                    return;
            }

        // Edits recompute with typed left true. Only a single-item review takes typed text.
        if (review.Items.Length == 1 && Edit(key, text)) RecomputeLinkPreview(review);
    }

    /// <summary>
    /// Whether the link review's plan is complete and error-free.
    /// </summary>
    private bool LinksReady => _link is { Computing: false, Problem: null, Rows: { Count: > 0 } rows } && rows.All(row => row.Problem is null);

    /// <summary>
    /// Submits a planned link batch through the job manager. The confirm is refused while the plan is still computing or any row
    /// names a problem, and when the panels or selection changed since the review opened.
    /// </summary>
    private void SubmitLinks(LinkReview review)
    {
        if (!CanAccept) { _sizeBlockedApproval = true; return; }
        // The same conditions as LinksReady, checked on the review passed in.
        if (review.Computing || review.Problem is not null || review.Rows is not { Count: > 0 } rows || rows.Any(row => row.Problem is not null)) return;
        // The exit and foreground checks, the currency check and the submission run under one lock
        // on _admission, so no state that lock guards changes between them.
        lock (_admission)
        {
            if (_exitWhenIdle || _foregroundLost) return;
            // The review stays open with this message instead of submitting against a changed
            // panel or selection.
            if (!LinkReviewCurrent(review)) { review.Problem = "A panel or selection changed; press Esc and review again."; return; }
            try
            {
                // New names come from the planned link paths in row order. The link options are
                // rebuilt the same way the plan built them.
                var accepted = _jobs.SubmitWithRegistration(new JobRequest { Kind = JobKind.Link, Sources = review.Items, Destination = review.Destination, NewNames = rows.Select(row => Path.GetFileName(row.LinkPath)).ToList(), Link = new LinkOptions(review.Kind, review.Relative && review.Kind == LinkKind.Symbolic) },
                    job => _origins.TryAdd(job, (review.Origin, review.Source, review.MarkRevision)));
                StatusEvidence($"{accepted.ShortId} creates {Many(rows.Count, LinkPlanner.KindName(review.Kind))} in {TerminalText.PathEvidence(review.Destination.Path)}. F12 shows it; Ctrl+Z reviews an Undo.");
                // The review closes only once the job is accepted. A listed exception leaves it
                // open with the message.
                CloseLinkReview();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { review.Problem = ex.Message; }
        }
    }

    /// <summary>
    /// Closes the link review page, cancelling its pending plan.
    /// </summary>
    private void CloseLinkReview()
    {
        DropLinkReview();
        ClosePage(Page.LinkReview, Page.Panels);
    }

    /// <summary>
    /// Cancels and discards the link review's pending plan.
    /// </summary>
    private void DropLinkReview()
    {
        if (_link is { Stop: var stop }) CancelWork(stop);
        _link = null;
        _field.Set("", 4096); // whatever item name was typed into the shared field
    }
}
