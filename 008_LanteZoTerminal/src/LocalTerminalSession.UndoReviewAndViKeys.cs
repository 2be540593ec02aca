/*
 * Draws the undo review screen for a pending undo reservation, and rewrites vi-style keys into the
 * program's own keys before the program handles them. DrawUndoReview lists the plan's steps newest
 * first in a scrollable window, using StepItem and RegistryStepText for each row and UndoTwins
 * (cached per plan) for the path set passed to ReviewRows. TakeViKey runs on each key: ViActsOn
 * gives the visible page's allowed groups, a one- or two-key move found through _moves is turned
 * into a plain key and repeat count by MoveKey and HalfPageRows, and command keys go to ViOwnKey
 * only while _viKeys is on. _movePending carries the first key of a possible two-key move from one
 * call to the next, for the same page only.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    private void DrawUndoReview(TerminalFrame frame)
    {
        // Reads the reservation once into a local; with no reservation the screen draws nothing.
        var reservation = _undoReservation;
        if (reservation is null) return;
        var plan = reservation.Plan;
        frame.Put(0, 0, "=^.^=  UNDO  " + TerminalText.Evidence(plan.OriginalTitle), emphasis: true, limit: _width, tone: FrameTone.Accent);
        // Joins two optional sentences, so the row is blank when neither flag is set; the tone
        // turns to Hint only when newer operations exist.
        frame.Put(1, 0, (_undoMostRecent ? "Most recent undoable operation. " : "") +
            (_undoNewer ? "Newer finished operations are not covered." : ""), tone: _undoNewer ? FrameTone.Hint : FrameTone.Muted, limit: _width);
        // For example, 1 step reads "1 step to apply, newest first:" and 3 read "3 steps to apply,
        // newest first:".
        frame.Put(2, 0, UiCount(plan.Steps.Count) + " step" + (plan.Steps.Count == 1 ? "" : "s") +
            " to apply, newest first:", tone: FrameTone.Target, limit: _width);
        // Reversed so the rows read newest first, as the header row above says.
        var steps = plan.Steps.Reverse().ToArray();
        // The list takes rows start through start + rows - 1, below the three header rows.
        var rows = UndoListHeight;
        var start = 3;
        // Filled only inside the scroll callback; if the callback never runs, no list rows are
        // drawn.
        string[] visibled = [];
        string? note = null;
        // Computed before the callback so every window rendered while scrolling uses the same set.
        var twins = UndoTwins(plan);
        (_undoOffset, _undoPage) = ScrollReviewList(steps.Length, rows, _undoOffset,
            (from, height) =>
            {
                // Renders only the window from..from+height, and reports back through the return
                // value whether that window needed a clipping or shortening note.
                visibled = ReviewRows(steps.Skip(from).Take(height).Select(StepItem).ToArray(), _width, twins, out var clipped, out var shortened);
                note = ListNote(clipped, shortened);
                return note != null;
            });
        // Draws the rows the callback produced at their on-screen positions, starting at row 3.
        for (var i = 0; i < visibled.Length; i++)
            frame.Put(start + i, 0, visibled[i], limit: _width);
        // The note takes the last list row, and is skipped when the list is only one row high.
        if (note != null && rows > 1)
            frame.Put(start + rows - 1, 0, note, tone: FrameTone.Muted, limit: _width);
        // The first free row under the list window, advanced as warning lines are written.
        var above = start + rows;
        if (plan.RemainderCount > 0)
        {
            // Remainder may hold fewer entries than RemainderCount, so the first reason is shown
            // only when at least one entry exists.
            var first = plan.Remainder.Count > 0 ? " First: " + TerminalText.Evidence(plan.Remainder[0].Reason) : "";
            // The wrap width is one less than the screen but never under 20: a width of 80 wraps
            // at 79, a width of 15 at 20.
            foreach (var line in TerminalText.WordWrap(
                UiCount(plan.RemainderCount) + " effect" + (plan.RemainderCount == 1 ? "" : "s") + " cannot be undone." + first,
                Math.Max(20, _width - 1)))
            {
                // Stops before row _height - 3 so the warning never overwrites the three footer
                // rows.
                if (above >= _height - 3) break;
                frame.Put(above++, 0, line, tone: FrameTone.Warning);
            }
        }
        // FitKeys is given three wordings of the same rule, longest first, to fit the width.
        frame.Put(_height - 3, 0, FitKeys(_width,
            "Each step runs only while the item is still what the operation left; anything changed stays.",
            "A step runs only on items as the operation left them; changed ones stay.",
            "A step runs only on an unchanged item; changed ones stay."),
            tone: FrameTone.Muted, limit: _width);
        // While CanAccept is false the screen says approval is paused instead of Ready.
        frame.Put(_height - 2, 0, CanAccept ? "Ready." : "Approval paused until the terminal is at least 60 x 18.",
            tone: CanAccept ? FrameTone.Muted : FrameTone.Hint, limit: _width);
        // The last row lists the keys the review answers to.
        frame.Put(_height - 1, 0, "Enter Undo   Up/Down PgUp/PgDn Scroll   Esc Cancel", tone: FrameTone.Accent, limit: _width);
    }

    /// <summary>
    /// Maps each step kind to a review row: path-based kinds carry their path and are marked Safe,
    /// while Registry and unknown kinds have no path and are not Safe; move and rename rows also
    /// carry the destination as Target.
    /// </summary>
    private static ReviewItem StepItem(UndoStep step) => step.Kind switch
    {
        UndoKind.RestoreRecycled => new("  restore from " + RecycleText.FromDestination + "  ", step.To, "", Safe: true),
        UndoKind.MoveBack => new("  move back  ", step.From, "", Safe: true, Target: step.To),
        UndoKind.RemoveFolder => new("  remove empty folder  ", step.From, "", Safe: true),
        UndoKind.RemoveFile => new("  remove created file  ", step.From, "", Safe: true),
        UndoKind.RenameBack or UndoKind.RenameBatchBack => new("  rename back  ", step.From, "", Safe: true, Target: step.To),
        UndoKind.UndoRegistry => step.Registry is { } change
            ? new("  " + RegistryStepText(change), null, "", Safe: false)
            : new("  undo a Registry change", null, "", Safe: false),
        UndoKind.RemoveLink or UndoKind.RemoveSymbolicLink => new("  remove created link  ", step.From, "", Safe: true),
        _ => new("  undo a step", null, "", Safe: false),
    };

    /// <summary>The line one Registry step reads as: what it creates, sets,
    /// deletes, renames or copies, and where, with the view's bitness.</summary>
    internal static string RegistryStepText(RegistryChange c)
    {
        // The bitness suffix comes from the key's Session text: "32" or "64" add a note, any other
        // value adds nothing.
        var bits = c.Key.Session switch { "32" => " (32-bit)", "64" => " (64-bit)", _ => "" };
        string In(Location key) => " in " + TerminalText.PathEvidence(key.Path, TerminalText.PathStyle.Windows, false);
        // An empty value name stands for the key's default value.
        string Value(string name) => name.Length == 0 ? "the default value" : "value " + TerminalText.NameEvidence(name, false, false);
        var target = c.TargetName;
        // A key step always names a registry key: no step creates or renames a link.
        var kind = "registry key";
        // Key names are quoted with a different NameEvidence flag than value names.
        string KeyName(string name) => kind + " " + TerminalText.NameEvidence(name, true, false);
        // Set reads "Create" when no Expected value exists and "Set" otherwise; a Set of "" thus
        // reads "Create the default value in <key>".
        var text = c.Action switch
        {
            RegistryAction.Set => (c.Expected is null ? "Create " : "Set ") + Value(c.Name) + In(c.Key),
            RegistryAction.Delete => "Delete " + Value(c.Name) + In(c.Key),
            RegistryAction.CreateKey => "Create " + KeyName(c.Name) + In(c.Key),
            RegistryAction.RenameKey => "Rename " + KeyName(c.Name) + In(c.Key) + " to " + TerminalText.NameEvidence(c.TargetName ?? "", false, false),
            RegistryAction.CopyValue => "Copy " + Value(c.Name) + In(c.Key) + " to " + Value(c.TargetName ?? c.Name) + (c.TargetKey is { } d ? In(d) : ""),
            RegistryAction.MoveValue => "Rename " + Value(c.Name) + In(c.Key) + " to " + (target is { Length: > 0 } ? TerminalText.NameEvidence(target, false, false) : "the default value"),
            RegistryAction.CopyKey => "Copy " + KeyName(c.Name) + In(c.Key) + " to " + KeyName(c.TargetName) + (c.TargetKey is { } k ? In(k) : ""),
            RegistryAction.DeleteKey => "Delete " + KeyName(c.Name) + In(c.Key) + " and its subtree",
            _ => "a Registry change",
        };
        // The bitness suffix ends every line, including the fallback "a Registry change".
        return text + bits;
    }

    /// <summary>The folded paths an undo plan touches, found once per plan.</summary>
    private IReadOnlySet<string> UndoTwins(UndoPlan plan)
    {
        // The cache is keyed by reference, so a new plan object recomputes even when its steps are
        // equal.
        if (ReferenceEquals(_undoTwinsPlan, plan)) return _undoTwins!;
        _undoTwinsPlan = plan;
        // Takes both From and To of every step, dropping null and empty paths, and stores the
        // result with the plan it belongs to.
        return _undoTwins = TerminalText.NormalizationTwins(
            plan.Steps.SelectMany(step => new[] { step.From, step.To }).Where(path => !string.IsNullOrEmpty(path)));
    }

    /// <summary>
    /// Returns the vi groups each page accepts; several pages depend on a mode flag, and None turns
    /// vi handling off for that page.
    /// </summary>
    private LocalTerminalSession.ViActs ViActsOn(LocalTerminalSession.Page page) => page switch
    {
        Page.Panels => ViActs.Lines | ViActs.Folders | ViActs.Ends | ViActs.HalfPages | ViActs.Find | ViActs.Palette,
        Page.Viewer when _viewerInspectMode => ViActs.Lines | ViActs.Sides | ViActs.Ends | ViActs.Close,
        Page.Viewer => ViActs.Lines | ViActs.Sides | ViActs.Ends | ViActs.HalfPages | ViActs.Palette,
        Page.DiskUsage => ViActs.Lines | ViActs.Folders | ViActs.Ends | ViActs.HalfPages | ViActs.Close | ViActs.Palette,
        Page.Help when !_helpSearching => ViActs.Lines | ViActs.Sides | ViActs.Ends | ViActs.HalfPages | ViActs.Close,
        Page.Operations => ViActs.Lines | ViActs.Ends | ViActs.Close,
        Page.OperationDetail => ViActs.Lines | ViActs.Sides | ViActs.Ends | ViActs.HalfPages | ViActs.Close | ViActs.Palette,
        Page.Interrupted => ViActs.Lines | ViActs.Sides | ViActs.Close,
        Page.HexRecoveryList or Page.SearchResults or Page.RetainedEdits
            => ViActs.Lines | ViActs.Ends | ViActs.HalfPages | ViActs.Close,
        Page.WorkingSets when _workingSetMode is WorkingSetMode.Quarantined or WorkingSetMode.Kept
            => ViActs.Lines | ViActs.Ends | ViActs.HalfPages | ViActs.Close,
        Page.FileDiff => ViActs.Sides | ViActs.Ends | ViActs.Close,
        Page.HexRecoveryDetail when _hexRecovery is { Word: null } => ViActs.Lines | ViActs.Close,
        Page.Properties or Page.HiddenData or Page.PermissionInspect or Page.PosixAclInspect or Page.DarwinAclInspect
            or Page.RegistryEvidence or Page.RecoveryEvidence or Page.RecoverySearch or Page.FullNames
            => ViActs.Lines | ViActs.Close,
        Page.Sort or Page.Quit => ViActs.Close,
        Page.Hotlist => ViActs.Lines | ViActs.Ends | ViActs.HalfPages | ViActs.Close,
        Page.Decision when !_decisionAsking => ViActs.Close | ViActs.Answers,
        _ => ViActs.None,
    };

    /// <summary>Checks a key against the page's vi meanings before the program
    /// sees it. Movement keys take their meanings even with the toggle off;
    /// the keys standing for commands only with it on.</summary>
    private bool TakeViKey(ref KeyChord key, ref string? text, out int repeat)
    {
        // Every path that rewrites no move leaves the repeat at 1.
        repeat = 1;
        var page = VisiblePage;
        // The pending first key is taken and cleared at once, so it lasts for exactly one more
        // key.
        var pending = _movePending;
        _movePending = null;
        // The decision note is cleared on each key so it only describes the latest key.
        _decisionViNote = null;
        var acts = ViActsOn(page);
        // Returning false without changes lets the program handle the key as pressed.
        if (acts == ViActs.None) return false;
        var normalized = TerminalMoves.Normalize(key, text);
        TerminalMove? move = null;
        // A second key completes a pair only when the first came from the same page and the pair
        // is allowed there.
        if (pending is { } previous && previous.Page == page
            && _moves.Pair(previous.Chord, normalized) is { } pair
            && Allows(pair))
            move = pair;
        else if (page != Page.Viewer && _moves.Starts(normalized, Allows))
        {
            // A key that can begin an allowed pair is held and swallowed; the viewer is excluded
            // so its keys act at once.
            _movePending = (normalized, page);
            return true;
        }
        else if (_moves.Single(normalized) is { } single && Allows(single))
            move = single;
        // The found move replaces the key, and text is cleared so it is not also typed; false
        // sends the rewritten key on.
        if (move is { } found)
        {
            (key, repeat) = MoveKey(page, acts, found);
            text = null;
            return false;
        }
        // Every owned key also stands for a command, so it stops at the toggle:
        // a user of another panel keeps that panel's meanings, and meets
        // LanteZo's once this one is off.
        return _viKeys && ViOwnKey(page, acts, ref key, ref text);

        // A move is allowed only when the page's acts include its group; Left and Right also where it lists folders.
        bool Allows(TerminalMove candidate) => new ViMoveFilter { acts = acts }.Allows(candidate);
    }

    /// <summary>The key a vi move stands for, and how many times: the
    /// half-page moves repeat a row move by half the rows the page shows,
    /// except in the viewer, which has half-page keys of its own. Where the
    /// page lists folders, Left and Right stand for Back and Enter.</summary>
    private (KeyChord Key, int Repeat) MoveKey(Page page, ViActs acts, TerminalMove move)
    {
        // Builds a key with no modifiers.
        static KeyChord Plain(string name) => new(name, KeyMods.None);
        // Pages that list folders turn Left and Right into Back and Enter.
        var folders = (acts & ViActs.Folders) != 0;
        switch (move)
        {
            case TerminalMove.Up: return (Plain("Up"), 1);
            case TerminalMove.Down: return (Plain("Down"), 1);
            case TerminalMove.Left: return (Plain(folders ? "Back" : "Left"), 1);
            case TerminalMove.Right: return (Plain(folders ? "Enter" : "Right"), 1);
            case TerminalMove.Top: return (Plain("Home"), 1);
            case TerminalMove.Bottom: return (Plain("End"), 1);
            case TerminalMove.PageUp: return (Plain("PageUp"), 1);
            case TerminalMove.PageDown: return (Plain("PageDown"), 1);
            case TerminalMove.HalfPageUp:
                // On a Help page 30 rows high, HalfPageRows gives (30 - 7) / 2 = 11, so Up is
                // repeated 11 times.
                return page == Page.Viewer ? (Plain("U"), 1) : (Plain("Up"), HalfPageRows(page));
            default: // TerminalMove.HalfPageDown
                return page == Page.Viewer ? (Plain("D"), 1) : (Plain("Down"), HalfPageRows(page));
        }
    }

    /// <summary>
    /// Halves the page's visible rows with integer division and never returns less than 1; the
    /// default 2 becomes 1.
    /// </summary>
    private int HalfPageRows(Page page) => Math.Max(1, page switch
    {
        Page.Panels => EntryRows(Active),
        Page.DiskUsage => _usage is { ShowProblems: true }
            ? Math.Max(1, _height - 5)
            : UsagePageRows,
        Page.Help => Math.Max(1, _height - 7),
        Page.OperationDetail => Math.Max(1, _height - 12),
        Page.SearchResults => Math.Max(1, _height - 6),
        Page.HexRecoveryList or Page.WorkingSets => Math.Max(1, _height - 7),
        Page.RetainedEdits => Math.Max(1, _height - FullTime),
        Page.Hotlist => Math.Max(1, _height - 7),
        _ => 2,
    } / 2);

    /// <summary>Vi keys standing for commands, each behind --no-vi-keys: q
    /// closes, / n N search, and : opens the page's command palette.</summary>
    private bool ViOwnKey(Page page, ViActs acts, ref KeyChord key, ref string? text)
    {
        // q closes by standing in for Escape on any page that accepts Close.
        if ((acts & ViActs.Close) != 0 && TerminalInput.TypesLetter(key, text, 'q'))
        {
            key = new KeyChord("Escape", KeyMods.None);
            text = null;
            return false;
        }
        if ((acts & ViActs.Find) != 0)
        {
            // / maps to S, n to N and N to P on pages that allow Find.
            KeyChord? outcome = TerminalInput.Produces(key, text, "/") ? new KeyChord("S", KeyMods.None)
                : TerminalInput.TypesLetter(key, text, 'n') ? new KeyChord("N", KeyMods.None)
                : TerminalInput.TypesLetter(key, text, 'N') ? new KeyChord("P", KeyMods.None)
                : null;
            if (outcome is { } stands)
            {
                key = stands;
                text = null;
                return false;
            }
            // Shift+H has no vi meaning here; a note says what does instead.
            if (TerminalInput.TypesLetter(key, text, 'H'))
            {
                // Shift+H is swallowed and only sets a status note.
                _status = "Vi keys: h goes up a folder; : then checksum opens Checksums.";
                return true;
            }
        }
        // The colon counts only while CanAccept holds; otherwise it falls through and may return
        // false.
        if ((acts & ViActs.Palette) != 0
            && TerminalInput.Produces(key, text, ":")
            && CanAccept)
        {
            // On the panels : opens the command line with the colon typed.
            if (page == Page.Panels)
            {
                // The rewritten C key carries ":" as its text so the command line opens with the
                // colon already typed.
                key = new KeyChord("C", KeyMods.None);
                text = ":";
                return false;
            }
            // Returns false for pages without a palette, so the colon then reaches the program
            // unchanged.
            return OpenPalette(page);
        }
        if ((acts & ViActs.Answers) != 0)
        {
            // j and k answer nothing on a decision; a note says which keys do.
            if (TerminalInput.TypesLetter(key, text, 'j') || TerminalInput.TypesLetter(key, text, 'k'))
            {
                // The j or k key is swallowed and the note is kept until the next key clears it.
                _decisionViNote = "Vi keys: j and k answer nothing here; Shift+K and Shift+J do.";
                return true;
            }
        }
        // Any key not claimed above passes on unchanged.
        return false;
    }

    /// <summary>Opens the command palette of a page that has one; false on a
    /// page without one.</summary>
    private bool OpenPalette(Page page)
    {
        // Each case requires the page's state object to exist; otherwise the page counts as having
        // no palette.
        switch (page)
        {
            case Page.Viewer when _viewer is { } viewer:
                OpenViewerPalette(viewer);
                return true;
            case Page.DiskUsage when _usage is { } usage:
                var usageActions = new List<PanelAction>
                {
                    new PanelAction("l", "Open the focused folder", Plain("Enter"), null),
                    new PanelAction("h", "Go up a folder", Plain("Back"), null),
                    new PanelAction("", "Go to this item in the panel (G without vi keys)", Plain("G"), null),
                    new PanelAction("M", "Switch the measure", Plain("M"), null),
                    new PanelAction("N", "Order by name; again reverses", Plain("N"), null),
                    new PanelAction("S", "Order by size; again reverses", Plain("S"), null),
                    new PanelAction("F", "Order by file count; again reverses", Plain("F"), null),
                    new PanelAction("T", "Order by modification time; again reverses", Plain("T"), null),
                    new PanelAction("P", "Group the files by extension, type or age", Plain("P"), null),
                };
                // The bin action is offered only while the analysis is not grouped.
                if (usage.Group == default)
                    usageActions.Add(new PanelAction("D", "Review moving the focused item to the bin", Plain("D"), null));
                // Kept-analysis navigation appears only when at least one kept analysis exists.
                if (_keptUsages.Count > 0)
                {
                    usageActions.Add(new PanelAction("]", "The next kept analysis", Plain("]"), null));
                    usageActions.Add(new PanelAction("[", "The previous kept analysis", Plain("["), null));
                }
                // A finished scan offers re-reading; an unfinished one offers stopping instead.
                if (usage.Finished)
                    usageActions.Add(new PanelAction("R", "Read the folder shown again", Plain("R"), null));
                else
                    usageActions.Add(new PanelAction("C", "Stop the scan, keeping what it read", Plain("C"), null));
                usageActions.Add(new PanelAction("I", "Unread and boundary items", Plain("I"), null));
                usageActions.Add(new PanelAction("E", "Export a report", Plain("E"), null));
                usageActions.Add(new PanelAction("X", "Discard the analysis", Plain("X"), null));
                usageActions.Add(new PanelAction("q", "Back to the panels, keeping the analysis", Plain("Escape"), null));
                // Every entry is wrapped so choosing it sends its key to the page.
                OpenCommandPalette("DISK USAGE / COMMANDS", [.. usageActions.Select(SentToPage)], null, true);
                return true;
            case Page.OperationDetail when _operationDetailJob is not null:
                var jobActions = new List<PanelAction>();
                // The go-to entry is offered only while the issues are shown.
                if (_operationIssues)
                    jobActions.Add(new PanelAction("", "Go to this issue's item in the panel (G without vi keys)", Plain("G"), null));
                jobActions.Add(new PanelAction("R", "Show the roots", Plain("R"), null));
                jobActions.Add(new PanelAction("I", "Show the issues", Plain("I"), null));
                jobActions.Add(new PanelAction("q", "Back to Operations", Plain("Escape"), null));
                OpenCommandPalette("JOB DETAILS / COMMANDS", [.. jobActions.Select(SentToPage)], null, true);
                return true;
        }
        // Panels, and a viewer or page whose state is missing, fall through here.
        return false;
    }

    /// <summary>
    /// Builds a key with no modifiers, used for palette entries.
    /// </summary>
    private static KeyChord Plain(string name) => new(name, KeyMods.None);

    /// <summary>A palette entry that, when chosen, sends its key to the page.</summary>
    private PanelAction SentToPage(PanelAction entry)
        => entry with { Run = () => SendPageKey(entry.Key) };
}
