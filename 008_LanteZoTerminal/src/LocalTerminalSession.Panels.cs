/*
 * Renders the session's screens into a TerminalFrame: the two-panel view with its status lines,
 * marks row and key footer, the create-item prompt, the sort chooser and the scrollable help
 * atlas. DrawPanels picks one status message by priority, wraps it and sizes the panel area from
 * the status rows left over, then draws the panels, the marks row and a footer chosen from the
 * active and target locations. DrawHelp lays out text from ComposeHelp and keeps the section list,
 * the paragraph rows and the scroll offset in session fields that persist between draws. All
 * layout is computed from _width and _height on every call.
 */
namespace LanteZo.Terminal;
internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Draws the main two-panel screen. The rows used are the panel rows, then one marks row at
    /// panelRows, then one to three status rows, then the footer on the last row.
    /// </summary>
    private void DrawPanels(TerminalFrame frame)
    {
        Core.Resources.EntryData focused = default;
        // An explicit _status wins. Otherwise a note about waiting questions may fill the row; an
        // empty result lets the checks below choose a message.
        var explicitStatus = _status.Length > 0 ? StatusShown : TerminalText.Evidence(WaitingQuestionsNote() ?? "");
        var warning = false;
        var wrap = explicitStatus.Length > 0;

        // This case replaces one specific status, and only when the panel is an idle MTP listing
        // that reported issues. It shows that the refresh failed and the old rows stayed.
        if (Active.Location?.Scheme == "mtp" && !Active.IsRefreshing && Active.Issues.Count > 0
            && _status == "Reading the device listing again; no files are changed.")
        {
            warning = wrap = true;
            explicitStatus = "Refresh failed; prior device rows remain. R retries after reconnect.";
        }
        // From here on, each check runs only while no message has been chosen, so the earlier
        // checks take priority.
        if (explicitStatus.Length == 0 && Active.State == Core.Listing.ListingState.Failed)
        {
            warning = wrap = true;
            explicitStatus = "Cannot list this folder: " + TerminalText.Evidence(ShortListingError(Active.Error));
        }
        // A recovery search listing shows progress only while it is loading or refreshing. When it
        // is idle, it falls through to the later checks.
        if (explicitStatus.Length == 0 && _recoverySearchListing == Active)
        {
            if (Active.State == Core.Listing.ListingState.Loading || Active.IsRefreshing)
                explicitStatus = TerminalText.Evidence(Active.LoadingProgress
                    ?? "Searching the image read-only" + TerminalGlyphs.Ellipsis) + "  Esc stops";
        }
        if (explicitStatus.Length == 0 && Active.IsRefreshing)
            explicitStatus = "Refreshing this folder… F5 waits for the listing to settle.";
        // A search-result entry shows the path of the item it refers to, and marks it as changed
        // when the reference no longer matches. A parent row at a prototype fixture root says so.
        // Any other entry gets FocusedSummary.
        if (explicitStatus.Length == 0 && Active.TryGetFocused(out focused))
            explicitStatus = focused.Tag is Core.Search.ResultTag reference
                ? (ResultReferenceChanged(focused, reference) ? "Changed reference: " : "Original: ")
                  + TerminalText.PathEvidence(Path.Join(_providers.For(reference.Parent).GetDisplayPath(reference.Parent), focused.Name))
                : focused.Kind == Core.Resources.EntryKind.ParentDirectory
                  && _paths is PrototypePaths
                  && (Active.Location?.Path == _paths.Left || Active.Location?.Path == _paths.Right)
                ? "Top of the fixture"
                : FocusedSummary(focused);
        // Only warnings and explicit statuses wrap; any other message stays on a single row.
        // Wrapping uses room minus one cell.
        var room = TerminalText.RowRoom(_width);
        var status = wrap && TerminalText.Width(explicitStatus) > room
            ? TerminalText.WordWrap(explicitStatus, Math.Max(1, room - 1)).ToList()
            : new List<string> { explicitStatus };
        if (status.Count > 3)
            status = new List<string>
                { status[0], status[1], string.Join(" ", status.Skip(2)) };
        // The three reserved rows are the marks row, the first status row and the footer. For
        // example, height 24 with two status rows gives _panelMessageRows 1 and panelRows 20:
        // marks on row 20, status on rows 21–22, footer on row 23.
        _panelMessageRows = status.Count - 1;
        var panelRows = _height - 3 - _panelMessageRows;
        // Side-by-side panels need at least 80×24. At width 80, each is 39: the left panel covers
        // columns 0–38, the divider sits at column 39 and the right panel starts at column 40.
        if (_width >= 80 && _height >= 24)
        {
            var each = (_width - 2) / 2;
            if (_quickView)
            {
                // F3 keeps the current panel on its side; asking F3 from the
                // target panel must not move the listing to the other side.
                DrawPanel(frame, _active, _active == 0 ? 0 : each + 1, each);
                DrawQuickView(frame, _active == 0 ? each + 1 : 0, each, panelRows);
            }
            else
            {
                DrawPanel(frame, 0, 0, each);
                DrawPanel(frame, 1, each + 1, each);
            }
            // The divider is drawn after both panels, so it sits on top of whatever they put in
            // that column.
            for (var row = 0; row < panelRows; row++) frame.PutStructure(row, each, "│");
            // Commands apply to the panel that is NOT active. Remember its
            // region so a mouse-wheel event over that panel scrolls IT, the way
            // holding a key on it would - see TryMouse.
            frame.TargetRegion = (_active == 0 ? each + 1 : 0, each, 0, panelRows);
        }
        else DrawPanel(frame, _active, 0, _width);
        // Counts jobs paused for a user decision; the marks row points these to F12.
        var decisions = _jobs.Jobs.Count(job => job.State == Core.Jobs.JobState.WaitingForUser);
        // The registry flags hold only when nothing is marked in the active panel. They pick the
        // footer for a focused registry key or a named value, further down.
        var regContainer = Active.Location?.Scheme == "reg" && Active.MarkedCount == 0
            && Active.TryGetFocused(out var markEntry) && markEntry.Kind == Core.Resources.EntryKind.RegistryKey;
        var regValue = Active.Location?.Scheme == "reg" && Active.MarkedCount == 0
            && Active.TryGetFocused(out var valueEntry) && valueEntry.Kind == Core.Resources.EntryKind.RegistryValue
            && valueEntry.Name.Length != 0;
        // Marks hidden by the panel's glob are still marked; saying only
        // "N marked" is a lie the next operation's count would expose.
        var leftHidden = HiddenMarks(0);
        var rightHidden = HiddenMarks(1);
        // Hidden marks are counted only when the panel has a filter and at least one mark;
        // otherwise the count is zero and GetMarkStats is not called.
        int HiddenMarks(int side) => _panels[side] is { Filter: not null, MarkedCount: > 0 } panel
            ? panel.GetMarkStats().HiddenByFilter : 0;
        string Marks(int side)
        {
            var panel = _panels[side];
            var hidden = side == 0 ? leftHidden : rightHidden;
            return (side == 0 ? "Left" : "Right") + " " + UiCount(panel.MarkedCount) + " marked"
                + MarkedTotal(panel, false)
                + (hidden > 0 ? " (" + UiCount(hidden) + " hidden by filter)" : "");
        }
        // One brief row has room for both panels' marks, not their full
        // footers: <count><freed>(<h>)  — e.g. L:2847/1.59MB(234h).
        string ShortMarks(int side)
        {
            var panel = _panels[side];
            var hidden = side == 0 ? leftHidden : rightHidden;
            return (side == 0 ? "L" : "R") + ":" + UiCount(panel.MarkedCount) + MarkedTotal(panel, true)
                + (hidden > 0 ? "(" + UiCount(hidden) + "h)" : "");
        }
        // Announces the idle-exit mode in the marks row when _exitWhenIdle is set.
        var relax = _exitWhenIdle ? "   [quits when idle: F10]" : "";
        // Narrow layout shows one panel and a TARGET line. The marks text falls back in steps:
        // full marks with free space, full marks, the short form, then bare counts.
        if (_width < 80 || _height < 24)
        {
            var targetPrefix = "TARGET " + (_active == 0 ? "R" : "L") + " ";
            // Reserves the prefix, a three-cell separator and eight cells for the target path.
            var available = _width - TerminalText.Width(targetPrefix) - 3 - 8;
            var marks = Marks(0) + "   " + Marks(1)
                + (decisions > 0 ? "   " + UiCount(decisions) + " decision pending F12" : "") + relax;
            var shortMarks = ShortMarks(0) + "  " + ShortMarks(1)
                + (decisions > 0 ? "  " + UiCount(decisions) + " pending F12" : "")
                + (_exitWhenIdle ? "  [quits when idle: F10]" : "");
            // The smallest form, such as "L3 R0 !2F12" for three left marks and two pending
            // decisions.
            var countMarks = $"L{_panels[0].MarkedCount:D} R{_panels[1].MarkedCount:D}" + (decisions > 0 ? $" !{decisions:D}F12" : "") + (_exitWhenIdle ? " [quit:F10]" : "");
            var space = PanelSpace(_active);
            var spaceText = space is null ? "" : "   Free " + ShortBytes(space.AvailableBytes);
            var command = TerminalText.Width(marks + spaceText) <= available ? marks + spaceText
                : TerminalText.Width(marks) <= available ? marks
                : TerminalText.Width(shortMarks) <= available ? shortMarks
                : countMarks;
            // TARGET is what the next command acts on, so it survives even when
            // space cannot carry that panel's free space or mark totals.
            var target = TerminalText.TailCell(ShownPath(Target),
                Math.Max(8, _width - TerminalText.Width(targetPrefix) - 3 - TerminalText.Width(command)));
            frame.Put(panelRows, 0, targetPrefix + target + "   " + command, false, _width, FrameTone.Mark);
            // Writes the path a second time over the same cells, in the default tone and with the
            // Path role, so it is set apart from the mark-toned row around it.
            frame.Put(panelRows, TerminalText.Width(targetPrefix), target, false, _width, FrameTone.Default, TerminalRole.Path);
        }
        else
        {
            // Wide layout drops parts in order until the row fits: first the Back/Forward history,
            // then the long free-space text, then free space altogether. Marks and notices always
            // stay.
            var panelMarks = Marks(0) + "   " + Marks(1);
            var review = _back[_active].Count;
            var forward = _forward[_active].Count;
            var historyMarks = (review > 0 ? "   Back " + UiCount(review) : "")
                + (forward > 0 ? (review > 0 ? "  " : "   ") + "Forward " + UiCount(forward) : "");
            var notices = (decisions > 0 ? "   " + UiCount(decisions) + " decision pending F12" : "") + relax;
            var modeMarks = panelMarks + PanelSpaceText(true) + historyMarks + notices;
            if (TerminalText.Width(modeMarks) > _width)
                modeMarks = panelMarks + PanelSpaceText(true) + notices;
            if (TerminalText.Width(modeMarks) > _width)
                modeMarks = panelMarks + PanelSpaceText(false) + notices;
            if (TerminalText.Width(modeMarks) > _width)
                modeMarks = panelMarks + notices;
            frame.Put(panelRows, 0, modeMarks, tone: FrameTone.Mark);
        }
        // A single status row is written as is; several rows are padded to room so no earlier text
        // shows through. A warning's first row gets the CandidateRefused role and its continuation
        // rows get LiveClassStatus.
        for (var index = 0; index < status.Count; index++)
            frame.Put(panelRows + 1 + index, 0, status.Count == 1 ? status[index] : TerminalText.PadCell(status[index], room),
                false, room,
                warning ? FrameTone.Error : FrameTone.Default,
                !warning ? (TerminalRole?)null : index == 0 ? TerminalRole.CandidateRefused : TerminalRole.LiveClassStatus);
        // The first matching condition picks the footer, so order matters. Compact comes first,
        // then the MTP and registry cases, then archives and result sets, and finally the ordinary
        // copy/move keys. Each FitKeys call lists variants from widest to narrowest.
        frame.Put(_height - 1, 0, Compact
            ? FitKeys(_width, "Enter Open  Bksp Up  F3 View  Tab Panel  F1 Help  F10 Quit",
                "Enter Open  Bksp Up  F3 View  Tab Panel  F10 Quit",
                "Enter Open  Bksp Up  F3 View  F10 Quit",
                "Enter Open  Bksp Up  F10 Quit")
            : CanMtpUploadTarget && Active.Location is { IsFileSystem: true } ? FitKeys(_width,
                "F1 Help F3 View F5 Copy to device F6 No move Tab Switch F12 Ops F10 Quit",
                "F5 Copy to device  F6 No move  Tab Switch F10 Quit")
            : Target.Location?.Scheme == "mtp" && Active.Location?.Scheme is not "mtp" and not "reg" ? FitKeys(_width,
                "F1 Help F3 View  TARGET device rejects writes  Tab Switch  F10 Quit",
                "TARGET device rejects writes  Tab Switch  F10 Quit")
            : Active.Location?.Scheme == "recovery" ? RecoveryPanelFooter()
            : Active.Location?.Scheme == "mtp" ? MtpPanelFooter()
            : Active.Location?.Scheme == "reg" ? (RegistryHkcuWritable(Active.Location) ? regContainer
                    ? RegistryHkcuWritable(Target.Location) ? FitKeys(_width,
                        "F1 Help F2 Rename F4 Edit F5 Copy F8 Delete C Menu F12 Ops F10 Quit",
                        "HKCU F2 Rename F4 Edit F5 Copy F8 Delete F10")
                    : FitKeys(_width,
                        "F1 Help F2 Rename F4 Edit F8 Delete C Menu F12 Ops F10 Quit",
                        "HKCU F2 Rename F4 Edit F8 Delete F10")
                    : regValue ? RegistryHkcuWritable(Target.Location) ? FitKeys(_width,
                        "F1 Help Enter Open F2 Rename F5 Copy F8 Delete C Menu F10 Quit",
                        "HKCU Enter Open F2 Rename F5 Copy F8 Delete F10")
                    : FitKeys(_width,
                        "F1 Help Enter Open F2 Rename F8 Delete F7 New key C Menu F10 Quit",
                        "HKCU Enter Open F2 Rename F8 Delete F10")
                    : FitKeys(_width,
                        "F1 Help Enter Preview F7 New HKCU key T New value C Menu F12 Ops F10 Quit",
                        "Registry HKCU F7 New key T Value F10")
                : (regContainer || regValue) && RegistryHkcuWritable(Target.Location)
                    ? FitKeys(_width, "F1 Help F5 Copy to HKCU TARGET C Menu F12 Ops F10 Quit",
                        "Registry F5 Copy to HKCU TARGET F10")
                : FitKeys(_width, "F1 Help Enter Key/Value  Ctrl+L Registry path  C Menu  F12 Ops  F10 Quit",
                    "Registry READ ONLY  Enter Key/Value  Ctrl+L Path  F10"))
            : Active.Location is { } activeLocation && (_archives?.IsStandaloneTarget(activeLocation) ?? false) ? FitKeys(_width,
                "F1 Help F3 View F4 Edit F5 Extract E Edits F12 Ops F10 Quit",
                "F1 Help F3 View F5 Extract F12 Ops F10 Quit")
            : InArchive(Active) ? FitKeys(_width,
                "F1 Help F2 Name F3 View F4 Edit F5 Extract F7 Dir F8 Remove E Edits F12 Ops F10 Quit",
                "F1 Help F2 Name F3 View F5 Extract F7 Dir F8 Remove F12 Ops F10 Quit",
                "F1 Help F2 Name F5 Extract F8 Remove F10 Quit")
            : Target.Location?.Scheme == "reg" ? FitKeys(_width,
                "F1 Help C Menu F3 View F4 Edit  TARGET Registry rejects files  Tab Switch  F10 Quit",
                "F1 Help  TARGET Registry rejects files  Tab Switch  F10 Quit")
            : Target.Location is { } targetLocation && (_archives?.IsStandaloneTarget(targetLocation) ?? false) ? FitKeys(_width,
                "F1 Help F3 View F4 Edit F5 Replace F8 " + TerminalText.BinKey + " F12 Ops F10 Quit",
                "F1 Help F5 Replace F12 Ops F10 Quit")
            : Core.Search.ResultSetProvider.IsResultSet(Active.Location) ? FitKeys(_width,
                "F1 Help F3 View F5 Copy F6 Move F8 Remove refs W Sets F12 Ops F10 Quit",
                "F1 Help F5 Copy F6 Move F8 Remove refs F12 Ops F10 Quit")
            : InArchive(Target) ? FitKeys(_width,
                "F1 Help F3 View F4 Edit F5 Add F6 Move F7 Dir F8 " + TerminalText.BinKey + " F12 Ops F10 Quit",
                "F1 Help F5 Add F6 Move F8 " + TerminalText.BinKey + " F12 Ops F10 Quit",
                "F1 Help F5 Add F8 " + TerminalText.BinKey + " F10 Quit")
            : FitKeys(_width,
                "F1 Help C Menu F3 View X Hex F4 Edit F5 Copy F6 Move F7 Dir F8 " + TerminalText.BinKey + " W Sets F12 Ops F10 Quit",
                "F1 Help F3 View C Menu F4 Edit F5 Copy F6 Move F8 " + TerminalText.BinKey + " F12 Ops F10 Quit",
                "F1 Help Tab Switch F5 Copy F6 Move F8 " + TerminalText.BinKey + " E Edits F10 Quit",
                "F1 Help Tab Switch F5 Copy F6 Move F8 " + TerminalText.BinKey + " F10 Quit"), tone: FrameTone.Accent);
    }


    /// <summary>
    /// Draws the prompt that creates one folder or empty file under _createParent. It shows the
    /// field, its validation, a preview of the path and whether Enter may create it.
    /// </summary>
    private void DrawCreateItem(TerminalFrame frame)
    {
        var typeName = _createKind == Core.Jobs.JobKind.CreateDirectory ? "FOLDER" : "EMPTY FILE";
        frame.Put(0, 0, "=^.^=  CREATE / EXACT " + typeName, true, tone: FrameTone.Accent);
        frame.Put(2, 0, "Parent " + TerminalText.PathEvidence(_createParent?.Path ?? ""), tone: FrameTone.Target);
        frame.Put(3, 0, FitKeys(_width,
            "Name is one literal Unix path component. Spaces and backslashes are kept.",
            "One literal Unix name; spaces and backslashes are kept."), tone: FrameTone.Muted);
        PutField(frame, 5, "> ", FrameTone.Target);
        // Validation checks the name rules first and control characters second; the byte limit
        // applies only when both pass.
        var validation = Core.FileSystem.PathUtil.ValidateNewName(FieldText)
            ?? TerminalText.ControlNameProblem(FieldText);
        // The limit is on UTF-8 bytes, not characters. For example, 100 three-byte characters have
        // Length 100 but 300 bytes, so they are refused.
        if (validation is null && System.Text.Encoding.UTF8.GetByteCount(FieldText) > 255)
            validation = "This reviewed name is limited to 255 UTF-8 bytes.";
        // The preview line appears only for a non-empty, valid name with a known parent. The
        // scalar line is added when the name needs it.
        if (FieldText.Length > 0 && _createParent is { } parent && validation is null)
        {
            frame.Put(7, 0, "Create " + TerminalText.PathEvidence(Path.Join(parent.Path, FieldText)), tone: FrameTone.Success);
            if (TerminalText.NeedsScalarEvidence(FieldText))
                frame.Put(8, 0, "Name scalars " + TerminalText.ScalarEvidence(FieldText), tone: FrameTone.Muted);
        }
        // Message priority: a recorded create problem, then validation, then waiting for the
        // parent check (_createEvidence still null), then the ready text.
        var problem = _createProblem ?? validation
            ?? (_createEvidence is null ? "Checking the parent directory's identity and mount…"
                : FitKeys(_width,
                    "Ready. The job rechecks this parent and creates without replacing an item.",
                    "Ready. The job rechecks the parent; nothing is replaced."));
        frame.Put(_height - 3, 0, TerminalText.Evidence(problem), false, default, _createProblem is null && validation is null ? FrameTone.Success : FrameTone.Error);
        frame.Put(_height - 2, 0, FitKeys(_width,
            "An interrupted create is evidence for review; no automatic cleanup runs.",
            "Interrupted creates stay as evidence; no automatic cleanup."), tone: FrameTone.Warning);
        // Enter is offered only after the parent's evidence has arrived, the name is valid and
        // CanAccept holds.
        frame.Put(_height - 1, 0, _createEvidence is not null && validation is null && CanAccept
            ? FitKeys(_width, "Enter Create " + typeName.ToLowerInvariant() + "   Ctrl+U Clear   Esc Cancel",
                "Enter Create " + typeName.ToLowerInvariant() + "  Esc Cancel")
            : "Create unavailable   Ctrl+U Clear   Esc Cancel", tone: FrameTone.Accent);
    }


    /// <summary>
    /// Draws the order chooser for the active panel and shows its current field and direction.
    /// </summary>
    private void DrawSort(TerminalFrame frame)
    {
        var side = _active == 0 ? "Left" : "Right";
        var current = Active.Sort;
        // Any field without a name of its own, including Default, is shown as provider order.
        var field = current.Field switch
        {
            Core.Listing.SortField.Name => "Name",
            Core.Listing.SortField.Extension => "Extension",
            Core.Listing.SortField.Time => "Time",
            Core.Listing.SortField.Size => "Size",
            _ => "Provider order"
        };
        // Provider order has no direction, so nothing is added for Default.
        var direction = current.Field == Core.Listing.SortField.Default
            ? "" : current.Descending ? " / descending" : " / ascending";
        frame.Put(0, 0, "=^.^=  ORDER / ACTIVE PANEL", true, tone: FrameTone.Accent);
        frame.Put(2, 0, side + " panel: " + field + direction, tone: FrameTone.Target);
        frame.Put(4, 0, "N  Name              E  Extension");
        frame.Put(5, 0, "T  Modified time     S  Size");
        frame.Put(6, 0, "U  Provider order    R  Reverse current order");
        // One row if the terminal is wide enough.
        if (TerminalText.Width("Repeated field reverses its direction. Time and size start newest/largest first.") <= _width)
            frame.Put(8, 0, "Repeated field reverses its direction. Time and size start newest/largest first.", tone: FrameTone.Muted);
        else
        {
            frame.Put(8, 0, "Repeated field reverses its direction.", tone: FrameTone.Muted);
            frame.Put(9, 0, "Time and size start newest/largest first.", tone: FrameTone.Muted);
        }
        frame.Put(10, 0, FitKeys(_width,
            "Order changes this panel only. Marks and files stay where they are.",
            "Order changes this panel only; marks and files stay."), tone: FrameTone.Mark);
        frame.Put(_height - 1, 0, "N/E/T/S/U Select   R Reverse   Esc Keep", tone: FrameTone.Accent);
    }
    /// <summary>
    /// Returns the platform-specific sentence on how Replace treats the file it overwrites. The
    /// Windows text differs because no copy of the old bytes is kept.
    /// </summary>
    internal static string ReplaceHelpText(bool windows) => windows
        ? "On Windows, Replace deletes the previous file once the incoming one is in place: nothing goes to the Recycle Bin, and Undo cannot restore its bytes. The Sync review, a server download's review and the Decision page say so, and ask for replace typed where every later conflict would be replaced too."
        : "Replace keeps the previous file in the Trash, or beside it as a hidden .lantezo-replaced-….bak where none can take it.";

    /// <summary>
    /// Draws the help atlas. Four header rows are followed by a scrolled window of composed rows,
    /// then a position line and a key or search row at the bottom.
    /// </summary>
    private void DrawHelp(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  LANTEZO / KEY ATLAS", true, tone: FrameTone.Accent);
        frame.Put(1, 0, "  /\\_/\\    Two panels. One reviewed action at a time.", tone: FrameTone.Target);
        frame.Put(2, 0, " ( o.o )   ACTIVE reads here; TARGET receives the copy.", tone: FrameTone.Muted);
        frame.Put(3, 0, "  > ^ <    Text labels still work without color.", tone: FrameTone.Mark);
        var (textualRows, textualSections, paragraphRows) = ComposeHelp(_width);
        // Six rows go to the four header rows plus the position and key rows; at least one text
        // row is always shown.
        var viewRows = Math.Max(1, _height - 6);
        // lastTop is the highest offset that still fills the view; for example, 40 rows in an
        // 18-row view give 22.
        var lastTop = Math.Max(0, textualRows.Count - viewRows);
        // A section that starts past lastTop is moved onto lastTop, since the view cannot scroll
        // there. When several sections land on the same line, only the last heading is kept.
        _helpSections = textualSections
            .Select(section => (Math.Min(section.Line, lastTop), section.Heading))
            .GroupBy(section => section.Item1)
            .Select(group => group.Last()).ToArray();
        _helpParagraphs = paragraphRows.ToArray();
        // A requested heading is used once, cleared before the lookup. An unknown heading leaves
        // the offset unchanged.
        if (_helpOpenAt is { } initialName)
        {
            _helpOpenAt = null;
            var target = textualSections.FirstOrDefault(section => section.Heading == initialName);
            if (target.Heading is not null) _helpOffset = target.Line;
        }
        // Clamped after any jump, so a heading near the end still fills the view.
        _helpOffset = Math.Clamp(_helpOffset, 0, lastTop);
        frame.Focus = (0, 4);
        for (var row = 0; row < viewRows && row + _helpOffset < textualRows.Count; row++)
        {
            var (text, role) = textualRows[row + _helpOffset];
            // Highlights the row that the last search found, when it is visible.
            frame.Put(4 + row, 0, text, row + _helpOffset == _helpFoundLine, tone: role);
        }
        // The heading shown is the last section starting at or before the offset, with PANELS as
        // the default.
        var currentSection = _helpSections.LastOrDefault(section => section.Line <= _helpOffset).Heading ?? "PANELS";
        // The range is 1-based. Offset 0 in an 18-row view of 40 rows shows "1-18 / 40";
        // _helpMessage replaces this when set.
        frame.Put(_height - 2, 0, _helpMessage ?? $"Key atlas {UiCount(Math.Min(textualRows.Count, _helpOffset + 1))}-{UiCount(Math.Min(textualRows.Count, _helpOffset + viewRows))} / {UiCount(textualRows.Count)}  [{currentSection}]", false, _width, FrameTone.Muted);
        if (_helpSearching)
            PutField(frame, _height - 1, _helpPromptBackward ? "Find backward in Help > " : "Find in Help > ", FrameTone.Target, _helpField);
        else frame.Put(_height - 1, 0, FitKeys(_width,
            "Left/Right Sections  Up/Down Rows  PgUp/Dn Pages  / Find  ? Backward  n/N Matches  K Keys  T Theme  Esc Back",
            "Left/Right Sections  PgUp/Dn Pages  /? Find  n/N  K Keys  T Theme  Esc Back",
            "Left/Right Sections  /? Find  K Keys  T Theme  Esc Back",
            "Left/Right Sections  /? Find  K Keys  Esc Back"), tone: FrameTone.Accent);
    }
    /// <summary>
    /// Builds tab-separated key rows in the Target tone; HelpKeyRow later splits them at the tab.
    /// </summary>
    private static IEnumerable<(string, FrameTone)> HelpTable(params (string Key, string Result)[] rows)
        => rows.Select(row => ("  " + row.Key + "\t" + row.Result, FrameTone.Target));

    /// <summary>
    /// Formats one key row as a key column and a wrapped result. Continuation lines are indented to
    /// the same column.
    /// </summary>
    private static List<string> HelpKeyRow(string row, int width)
    {
        var tab = row.IndexOf('\t');
        var key = row[..tab];
        var result = row[(tab + 1)..];
        // The key column is at least 17 cells wide, or the key's width plus one. The result wraps
        // to the remaining width but never to fewer than 10 cells. For example, key "  F5" at
        // width 80 gets indent 17 and results wrapped to 63 cells.
        var indent = Math.Max(17, TerminalText.Width(key) + 1);
        var wrapped = TerminalText.WordWrap(result, Math.Max(10, width - indent)).ToList();
        var lines = new List<string> { key + new string(' ', indent - TerminalText.Width(key)) + (wrapped.Count > 0 ? wrapped[0] : "") };
        lines.AddRange(wrapped.Skip(1).Select(line => new string(' ', indent) + line));
        return lines;
    }
}
