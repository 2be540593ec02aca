/*
 * Hands the whole terminal to an editor or shell and draws and drives the file diff page.
 * OpenEditor and OpenShell check CanHandOff, recheck the focused path through
 * WhenPanelPathAllowed, then store a TerminalHandoff in _handoff and raise HandoffRequested. The
 * host takes it with TakeHandoff, runs it and calls HandoffFinished, which disposes it, refreshes
 * listed panels and may move the active panel to the shell's last folder. On the diff page,
 * FileDiffKey only changes the FileDiffScreen's index, offsets and mode. DrawFileDiff reads them,
 * and DrawTextHunk and DrawHexHunk clamp them and record PageRows, which the paging keys then use.
 */
using System.Text;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Compare;
using LanteZo.Core.Resources;
namespace LanteZo.Terminal;

using LanteZo.Core.Listing;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>Raised when a program is ready to take over the terminal.</summary>
    internal event Action HandoffRequested;

    /// <summary>The active panel's folder, for the terminal to remember: the archive's own folder inside an archive, null where there is none.</summary>
    internal string ChosenDirectory
    {
        get
        {
            // A file-system location answers with its own path; other locations fall through to
            // the archive case.
            Location location = Active.Location;
            if (location is not null && location.IsFileSystem) return location.Path;
            Location outer; string path;
            // Inside an archive the answer is the folder that holds the outer path; for example,
            // /data/pack.zip gives /data.
            if (InArchive(Active) && (outer = Active.Location) is not null && (path = OuterPath(outer)) is not null) return Path.GetDirectoryName(path);
            return null;
        }
    }

    /// <summary>The terminal's window title for where the active panel is; null when titles are turned off.</summary>
    internal string WindowTitle
    {
        get
        {
            // Null tells the caller that titles are off, which differs from a title made for a
            // location that is not on the file system.
            if (!TerminalShellIntegration.TitleEnabled) return null;
            Location location = Active.Location;
            return TerminalShellIntegration.Title(location is not null && location.IsFileSystem ? location.Path : null);
        }
    }

    /// <summary>The program the host should run with the whole terminal; it can be taken only once.</summary>
    internal TerminalHandoff TakeHandoff() { var handoff = _handoff; _handoff = null; return handoff; }

    /// <summary>The one refusal every start shares; names what is in the way.</summary>
    private bool CanHandOff(out string refusal)
    {
        // The checks run in a fixed order, so the first matching reason is the one reported. The
        // empty string means nothing is in the way, and it is what makes the method return true.
        refusal = _exitWhenIdle ? "LanteZo is exiting when idle; no program can be started." : _foregroundLost ? "The terminal is gone." : _handoff is not null ? "A program is already starting." : "";
        return refusal.Length == 0;
    }

    private void OpenEditor()
    {
        // Archive and remote items have their own edit paths, so they leave before any of the
        // local checks run.
        if (InArchive(Active)) { OpenArchiveEdit(); return; }
        if (IsRemote(Active)) { OpenRemoteEdit(); return; }
        string refusal;
        // EditLocalFile checks again, so the refusal still holds whenever the allowed-path
        // callback runs.
        if (!CanHandOff(out refusal)) { _status = refusal; return; }
        EntryData cursor = default;
        Location location;
        // Only a focused plain file that is not flagged as an archive, in a file-system location,
        // passes. The location is assigned only when every earlier test has passed.
        if (!Active.TryGetFocused(out cursor) || cursor.Kind != EntryKind.File || cursor.Has(EntryFlags.Archive) || (location = Active.Location) is not { IsFileSystem: true }) { _status = "Focus an ordinary file to edit it."; return; }
        var path = Path.Join(location.Path, cursor.Name);
        // The last lambda rechecks the file: null means it is still an ordinary file, and
        // otherwise it returns the message to show.
        WhenPanelPathAllowed(path, () => EditLocalFile(path, location), null, () => TerminalLocalFacts.IsOrdinaryFile(path) ? null : "The focused item is no longer an ordinary file. Ctrl+R refreshes the panel.");
    }

    private void EditLocalFile(string path, Location location)
    {
        string refusal;
        if (!CanHandOff(out refusal)) { _status = refusal; return; }
        string prompt;
        // A null request means no editor could be chosen, and prompt then says why.
        var editor = TerminalHandoff.EditorCommand(out prompt);
        if (editor is not { } request) { _status = prompt; return; }
        // Mutation ownership is taken before the handoff is built; null means another session
        // holds it, so nothing starts. The acquired ownership goes into the handoff together with
        // the edited path.
        var ownership = _paths.MutationOwner.TryAcquire();
        if (ownership is null) { _status = "Another LanteZo session owns file changes now; the editor was not started."; return; }
        // The editor's own arguments come first and the file path last. The program starts in the
        // panel's folder, and the message names both the file and the editor.
        _handoff = new TerminalHandoff(request.Executable, [.. request.Arguments, path], location.Path, "lantezo-tui: editing " + TerminalText.PathEvidence(path) + " with " + request.Executable + ". LanteZo returns when the editor exits.", path, ownership);
        // The host learns through this event that _handoff is ready to be taken.
        HandoffRequested?.Invoke();
    }

    /// <summary>Starts a shell in the active panel's ordinary local folder.</summary>
    private void OpenShell()
    {
        // RefuseInArchive returns true when it has already refused and set its own status.
        if (RefuseInArchive()) return;
        string refusal;
        if (!CanHandOff(out refusal)) { _status = refusal; return; }
        var location = Active.Location;
        if (location is not { IsFileSystem: true }) { _status = "Open an ordinary local folder before starting a shell there."; return; }
        // The same message serves as the refusal for a disallowed path and as the recheck's answer
        // when the folder is no longer an ordinary directory.
        WhenPanelPathAllowed(location.Path, () => StartShell(location), "Open an ordinary local folder before starting a shell there.", () => TerminalLocalFacts.IsOrdinaryDirectory(location.Path) ? null : "Open an ordinary local folder before starting a shell there.");
    }

    private void StartShell(Location location)
    {
        string refusal;
        if (!CanHandOff(out refusal)) { _status = refusal; return; }
        string prompt;
        var shell = TerminalHandoff.ShellCommand(out prompt);
        if (shell is null) { _status = prompt; return; }
        // A shell gets no arguments, no edited path and no ownership. FollowsDirectory lets
        // HandoffFinished move the panel to the folder the shell ends in.
        _handoff = new TerminalHandoff(shell, [], location.Path, "lantezo-tui: shell in " + TerminalText.PathEvidence(location.Path) + ". LanteZo does not review what you change here. Type exit to return.") { FollowsDirectory = true };
        HandoffRequested?.Invoke();
    }

    /// <summary>The program is back and the host has handed the terminal over again, so the panels are revalidated, since the program may have written while it ran.</summary>
    internal void HandoffFinished(TerminalHandoff handoff, int exitCode, string failure = null)
    {
        // Disposal comes first, so the handoff's resources are released even when the session
        // itself is already disposed.
        handoff.Dispose();
        if (_disposed) return;
        var captured = handoff.Completed;
        // A handoff with a Completed callback gets its exit code, captured output and failure
        // passed back. It skips the status text, the panel refresh and the folder following below.
        if (captured is not null) { captured(exitCode, handoff.CapturedOutput, failure); Changed?.Invoke(); return; }
        var program = Path.GetFileName(handoff.Executable);
        // A failure wins over the exit code. Exit 0 with no edited path reads as back from the
        // shell, and exit 0 with one reads as back from the program. Any other code is reported;
        // for example, 2 from an editor gives "… exited with code 2; panels rechecked."
        StatusEvidence(failure is not null ? TerminalText.Evidence(program) + " could not run: " + TerminalText.Evidence(failure) : exitCode == 0 ? handoff.EditedPath is null ? "Back from the shell; panels rechecked." : "Back from " + TerminalText.Evidence(program) + "; panels rechecked." : $"{TerminalText.Evidence(program)} exited with code {exitCode}; panels rechecked.");
        // Only panels that finished listing, fully or partly, are refreshed, so failed or loading
        // panels are left alone.
        foreach (var panel in _panels) if (panel.State is ListingState.Listed or ListingState.Partial) panel.Refresh();
        AfterRemoteEditor(handoff);
        AfterArchiveEditor(handoff);
        // The panel follows only when the program ran, reported a last folder and the active panel
        // is local. The two paths must also differ after trailing separators are trimmed and
        // compared ordinally, so /home/a/ and /home/a count as the same folder.
        if (failure is null && handoff.LastDirectory is { } last && Active.Location is { IsFileSystem: true } location && !string.Equals(Path.TrimEndingDirectorySeparator(last), Path.TrimEndingDirectorySeparator(location.Path), StringComparison.Ordinal))
        {
            // The route and the panel's current state are captured now, so the background check
            // uses them rather than whatever the fields hold later.
            var route = _paths; Func<bool> keep = PanelAsNow();
            // The folder must still be an ordinary directory that the route does not refuse. If it
            // is not, the panel stays and no status is set.
            CheckOffLoop(last, () => TerminalLocalFacts.IsOrdinaryDirectory(last) && route.Refusal(last) is null, keep, ordinary =>
            {
                if (!ordinary) return;
                NavigateActive(Location.FileSystem(last), null);
                StatusEvidence("Back from the shell; the panel follows its last folder, " + TerminalText.PathEvidence(last) + ".");
            }, _ => StatusEvidence("Back from the shell; its last folder " + TerminalText.PathEvidence(last) + " did not answer, so the panel stays."), null);
        }
        // Changed fires on this path as well as on the captured-output path above, so the screen
        // redraws either way.
        Changed?.Invoke();
    }

    /// <summary>The file diff's keys: hunks or runs, pages, panning, the text/hex switch, control display and the paths view.</summary>
    private void FileDiffKey(KeyChord key)
    {
        // Shift+N is the only modified chord let through; it steps backward, the reverse of plain
        // N.
        var shiftN = key == new KeyChord("N", KeyMods.Shift);
        var screen = _fileDiff;
        if (screen is null || key.Mods != KeyMods.None && !shiftN) return;
        // Each accepted key clears the notice, so a warning lasts until the next key.
        screen.Notice = null;
        if (key.Key == "Escape")
        {
            // The first Escape leaves the paths view and only a second one closes the diff.
            if (screen.Paths) { screen.Paths = false; return; }
            CloseFileDiff();
            return;
        }
        // The paths toggle works before the comparison has produced any data.
        if (key.Key == "P") { screen.Paths = !screen.Paths; return; }
        var data = screen.Data;
        if (data is null) return;
        if (key.Key is "Tab" or "B" or "T")
        {
            // B always picks hex, T always picks text and Tab flips the current mode; for example,
            // Tab in hex gives text.
            var hex = key.Key == "B" || key.Key == "Tab" && !screen.Hex;
            // Text mode is refused when there are no text lines, and the mode stays as it was.
            if (!hex && data.LeftText is null) { screen.Notice = "This pair has no text view; the note below says why."; return; }
            screen.Hex = hex;
            // Hunk and run indexes mean different things in the two modes, so every position
            // resets on a switch.
            screen.HunkIndex = screen.LineOffset = screen.Column = screen.HexRow = 0;
            return;
        }
        // The count depends on the mode, so the navigation below moves through hex runs or text
        // hunks.
        var total = screen.Hex ? data.Binary.Ranges.Count : data.TextHunks.Count;
        switch (key.Key)
        {
            case "Up":
            case "K":
            case "N" when shiftN:
                // Moving back stops at the first hunk, and each move resets the line, pan and
                // hex-row offsets.
                screen.HunkIndex = Math.Max(0, screen.HunkIndex - 1);
                screen.LineOffset = screen.Column = screen.HexRow = 0;
                break;
            case "Down":
            case "F":
            case "J":
            case "N":
                // Moving forward stops at the last hunk; with no hunks, total - 1 is negative and
                // the floor keeps the index at 0.
                screen.HunkIndex = Math.Min(Math.Max(0, total - 1), screen.HunkIndex + 1);
                screen.LineOffset = screen.Column = screen.HexRow = 0;
                break;
            case "Home":
                screen.HunkIndex = screen.LineOffset = screen.Column = screen.HexRow = 0;
                break;
            case "End":
                screen.HunkIndex = Math.Max(0, total - 1);
                screen.LineOffset = screen.Column = screen.HexRow = 0;
                break;
            // PageRows comes from the last draw, and Math.Max keeps a page at least one row even
            // before anything has been drawn.
            case "PageUp":
                if (screen.Hex) screen.HexRow = Math.Max(0, screen.HexRow - Math.Max(1, screen.PageRows));
                else screen.LineOffset = Math.Max(0, screen.LineOffset - Math.Max(1, screen.PageRows));
                break;
            case "PageDown":
                // PageDown is not capped here; the next draw clamps the offset against the hunk's
                // real length.
                if (screen.Hex) screen.HexRow += Math.Max(1, screen.PageRows);
                else screen.LineOffset += Math.Max(1, screen.PageRows);
                break;
            case "Left":
                // Panning moves 16 cells at a time. Right is uncapped here, and DrawTextHunk
                // clamps it to the widest line.
                screen.Column = Math.Max(0, screen.Column - 16);
                break;
            case "Right":
                screen.Column += 16;
                break;
            case "C":
                // Showing controls changes line widths, which is why it is part of the WidestCells
                // cache key.
                screen.ShowControls = !screen.ShowControls;
                break;
        }
    }

    private void CloseFileDiff()
    {
        var screen = _fileDiff;
        if (screen is not null)
        {
            // Cancelling stops any comparison still running. The token source may already be
            // disposed, and that case is ignored.
            try { screen.Stop.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        _fileDiff = null;
        // ClosePage receives the page being closed and the panels page.
        ClosePage(Page.FileDiff, Page.Panels);
    }

    private void DrawFileDiff(TerminalFrame frame)
    {
        void Note(string text, FrameTone tone)
        {
            // A note takes at most two wrapped rows from row 6, wrapped to at least 20 cells even
            // on a very narrow terminal.
            foreach (var (line, i) in TerminalText.WordWrap(text, Math.Max(20, _width - 1)).Take(2).Select((l, i) => (l, i)))
                frame.Put(6 + i, 0, line, limit: _width, tone: tone);
        }

        var screen = _fileDiff;
        if (screen is null) return;
        var text = screen.Hex ? "HEX" : "TEXT";
        frame.Put(0, 0, "=^.^=  FILE DIFF / " + text, emphasis: true, tone: FrameTone.Accent);
        if (screen.Paths)
        {
            // The paths view shows both full paths wrapped, from row 2 up to three rows above the
            // bottom.
            var evidence = TerminalText.Wrap("LEFT  " + TerminalText.PathEvidence(screen.LeftPath) + "\nRIGHT " + TerminalText.PathEvidence(screen.RightPath), Math.Max(20, _width - 1)).ToArray();
            for (var i = 0; i < evidence.Length && i < _height - 4; i++) frame.Put(2 + i, 0, evidence[i], tone: FrameTone.Target);
            frame.Put(_height - 1, 0, "P or Esc Back to diff", tone: FrameTone.Accent);
            return;
        }
        frame.Put(2, 0, "LEFT  " + TerminalText.TailCell(TerminalText.PathEvidence(screen.LeftPath), Math.Max(10, _width - 6)), tone: FrameTone.Default);
        frame.Put(3, 0, "RIGHT " + TerminalText.TailCell(TerminalText.PathEvidence(screen.RightPath), Math.Max(10, _width - 6)), tone: FrameTone.Target);
        // A comparison problem is shown before anything else, then the loading stage while data is
        // null, and the diff itself last.
        if (screen.Problem is { } problem)
        {
            foreach (var (line, index) in TerminalText.WordWrap("Cannot compare: " + problem, Math.Max(20, _width - 1)).Take(Math.Max(1, _height - 8)).Select((l, i) => (l, i)))
                frame.Put(6 + index, 0, line, tone: FrameTone.Warning);
            frame.Put(_height - 1, 0, "Esc Back   Ctrl+R in the panels refreshes them", tone: FrameTone.Accent);
        }
        else if (screen.Data is null)
        {
            frame.Put(6, 0, screen.Stage, tone: FrameTone.Muted);
            // Volatile.Read gets the latest byte count from the comparison while it is still
            // running.
            if (Volatile.Read(in screen.Scanned) > 0) frame.Put(7, 0, TerminalText.Bytes(Volatile.Read(in screen.Scanned)) + " read so far", tone: FrameTone.Muted);
            frame.Put(_height - 1, 0, "Comparing held files…   Esc Cancel", tone: FrameTone.Accent);
        }
        else
        {
            var data = screen.Data;
            int total = screen.Hex ? data.Binary.Ranges.Count : data.TextHunks.Count;
            // Text pans only once the hunk's widest line overflows its column.
            var paged = !screen.Hex && total > 0 && WidestCells(screen, data, Math.Clamp(screen.HunkIndex, 0, total - 1)) > TextRoom - (data.TextHunks[Math.Clamp(screen.HunkIndex, 0, total - 1)].TerminatorOnly ? 8 : 0);
            var hasText = data.LeftText is not null && data.RightText is not null;
            // The full one-row key help is used only when the terminal is at least as wide as its
            // longest version.
            var wideKeys = _width >= TerminalText.Width("Up/Down/J/K/n/N Hunk   PgUp/PgDn Lines   Left/Right Pan   Tab Text/Hex   C Tabs   P Paths   Esc Back");
            // Help is one row in every case except paged text on a narrow terminal, which needs
            // two. help.Length sets both the bottom rows and where hex rows must stop.
            var help = screen.Hex
                ? hasText
                    ? new[]
                    {
                        wideKeys ? "Up/Down/J/K/n/N Run   PgUp/PgDn Lines   Tab Text/Hex   P Paths   Esc Back"
                            : FitKeys(_width, "Up/Down/n/N Run  PgUp/PgDn Lines  Tab Text/Hex  P Paths  Esc Back", "Up/Down Run  PgUp/PgDn Lines  Tab Text/Hex  P Paths  Esc Back", "Up/Down Run  PgUp/PgDn Lines  Tab Mode  P Paths  Esc Back", "Up/Down Run  Tab Mode  P Paths  Esc")
                    }
                    : new[]
                    {
                        wideKeys ? "Up/Down/J/K/n/N Run   PgUp/PgDn Lines   P Paths   Esc Back"
                            : FitKeys(_width, "Up/Down/n/N Run  PgUp/PgDn Lines  P Paths  Esc Back", "Up/Down Run  PgUp/PgDn Lines  P Paths  Esc Back", "Up/Down Run  P Paths  Esc")
                    }
                : !paged
                    ? wideKeys
                        ? new[]
                        {
                            "Up/Down/J/K/n/N Hunk   PgUp/PgDn Lines   Tab Text/Hex   C Tabs   P Paths   Esc Back"
                        }
                        : new[]
                        {
                            FitKeys(_width, "Up/Down/n/N Hunk  PgUp/PgDn Lines  Tab Text/Hex  C Tabs  P Paths  Esc Back", "Up/Down Hunk  PgUp/PgDn Lines  Tab Mode  C Tabs  P Paths  Esc Back", "Up/Down Hunk  PgUp/PgDn Lines  Tab Mode  P Paths  Esc Back", "Up/Down Hunk  Tab Mode  P Paths  Esc")
                        }
                    : TerminalText.Width("Up/Down Hunk  PgUp/PgDn Lines  Left/Right Pan  Tab Text/Hex  P Paths  Esc Back") <= _width
                        ? new[]
                        {
                            FitKeys(_width, "Up/Down/J/K/n/N Hunk   PgUp/PgDn Lines   Left/Right Pan   Tab Text/Hex   C Tabs   P Paths   Esc Back", "Up/Down/n/N Hunk  PgUp/PgDn Lines  Left/Right Pan  Tab Text/Hex  C Tabs  P Paths  Esc Back", "Up/Down Hunk  PgUp/PgDn Lines  Left/Right Pan  Tab Text/Hex  C Tabs  P Paths  Esc Back", "Up/Down Hunk  PgUp/PgDn Lines  Left/Right Pan  Tab Text/Hex  P Paths  Esc Back")
                        }
                        : new[]
                        {
                            FitKeys(_width, "Up/Down/n/N Hunk  PgUp/PgDn Lines  Left/Right Pan", "Up/Down Hunk  PgUp/PgDn Lines  Left/Right Pan", "Up/Down Hunk  PgUp/PgDn  Left/Right"),
                            FitKeys(_width, "Tab Mode  C Tabs  P Paths  Esc Back", "Tab Mode  P Paths  Esc Back", "Tab Mode  P Paths  Esc")
                        };
            if (screen.Notice is { } notice) frame.Put(1, 0, notice, limit: _width, tone: FrameTone.Warning);
            // Truncated runs get a longer note when it fits and a "more than" count otherwise.
            var note = data.Binary.Equal ? "Byte-identical"
                : !data.Binary.RangesTruncated ? "Bytes differ; " + Many(data.Binary.Ranges.Count, "hex run")
                : FitKeys(_width, "Bytes differ; " + Many(data.Binary.Ranges.Count, "hex run") + " (more runs beyond the 10,000 shown)", "Bytes differ; more than " + UiCount(data.Binary.Ranges.Count) + " hex runs");
            frame.Put(5, 0, note, limit: _width, tone: data.Binary.Equal ? FrameTone.Success : FrameTone.Warning);
            if (!screen.Hex)
            {
                // In text mode an incomplete alignment is reported first, then a heuristic one,
                // and only otherwise the hunk count. Only the incomplete case is drawn as a
                // warning.
                Note(data.Approximate ? "Text alignment incomplete; unaligned regions differ." : data.Heuristic ? "Text alignment is heuristic; exact bytes are in Hex." : Many(data.TextHunks.Count, "text hunk") + "; exact byte comparison is in Hex.", data.Approximate ? FrameTone.Warning : FrameTone.Muted);
            }
            else if (data.TextProblem is { } textProblem) Note(textProblem, FrameTone.Muted);
            // With nothing to list, the message depends on the mode and on whether the bytes are
            // equal.
            if (total == 0) frame.Put(8, 0, screen.Hex ? "No differing byte runs." : data.Binary.Equal ? "No differing text lines." : "Text lines match; byte differences are visible in Hex.", tone: FrameTone.Success);
            else
            {
                // The stored index can lie past the end, for example after the data changes, so it
                // is clamped before drawing.
                var index = Math.Clamp(screen.HunkIndex, 0, total - 1);
                // Hex rows get the screen down to the first help row. Each draw method returns its
                // own line range, which is appended to the header on row 8.
                var page = "   " + (screen.Hex ? DrawHexHunk(frame, screen, data, index, _height - help.Length) : DrawTextHunk(frame, screen, data, index));
                frame.Put(8, 0, $"{(screen.Hex ? "RUN" : "HUNK")} {UiCount(index + 1)} / {UiCount(total)}{page}", tone: FrameTone.Mark);
            }
            // Help rows are padded to the full width so any earlier text on those rows is covered.
            for (var i = 0; i < help.Length; i++) frame.Put(_height - help.Length + i, 0, TerminalText.PadCell(help[i], _width), tone: FrameTone.Accent);
        }
    }

    /// <summary>One text hunk's head and its lines, a page at a time, with control escapes painted over the content.</summary>
    private string DrawTextHunk(TerminalFrame frame, FileDiffScreen screen, FileDiffData data, int index)
    {
        var hunk = data.TextHunks[index];
        // A line-ending-only hunk is named as such first, an unaligned one next, and otherwise the
        // diff kind's name is used.
        var kind = hunk.TerminatorOnly ? "Line-ending change" : hunk.Kind == DiffKind.Unaligned ? "Unaligned; differs, pairing unknown" : hunk.Kind.ToString();
        // Starts are zero-based in the data and shown one-based, so LeftStart 0 with LeftCount 3
        // shows "L 1+3".
        frame.Put(9, 0, TerminalText.Cell($"{kind}  L {UiCount(hunk.LeftStart + 1)}+{UiCount(hunk.LeftCount)}  " + $"R {UiCount(hunk.RightStart + 1)}+{UiCount(hunk.RightCount)}", _width), tone: FrameTone.Warning);
        // The hunk lists all its left lines first and then all its right lines, so its row count
        // is the sum of both.
        var total = hunk.LeftCount + hunk.RightCount;
        // Rows 10 and up hold lines and twelve rows are kept for the rest; a 30-row terminal gives
        // 18 lines per page. Storing the size lets PageUp and PageDown move by it.
        var size = Math.Max(1, _height - 12);
        screen.PageRows = size;
        // The offset is clamped so the last page is full; with 25 lines and 18 per page it cannot
        // pass 7.
        screen.LineOffset = Math.Clamp(screen.LineOffset, 0, Math.Max(0, total - size));
        var first = screen.LineOffset;
        var room = TextRoom - (hunk.TerminatorOnly ? 8 : 0);
        // Panning stops once the widest line's end is in view.
        screen.Column = Math.Clamp(screen.Column, 0, Math.Max(0, WidestCells(screen, data, index) - room));
        for (var row = 0; row < size && first + row < total; row++)
        {
            var at = first + row;
            var left = at < hunk.LeftCount;
            // Rows below LeftCount map to left lines and the rest to right lines. For example,
            // with LeftCount 3, row 4 is right line RightStart + 1.
            var lineIndex = left ? hunk.LeftStart + at : hunk.RightStart + at - hunk.LeftCount;
            var side = left ? data.LeftText : data.RightText;
            var prefix = $"{(left ? '<' : '>')} {UiCount(lineIndex + 1),7}  ";
            // Any terminator other than CRLF, LF or CR is labelled EOF.
            var terminator = side.Terminators[lineIndex] switch
            {
                "\r\n" => "CRLF",
                "\n" => "LF",
                "\r" => "CR",
                _ => "EOF",
            };
            var escapes = new List<(int, int)>();
            // ContentEvidence fills escapes with each escape's start in content and its width in
            // cells, which the loop below repaints.
            var content = TerminalText.ContentEvidence(side.Lines[lineIndex], escapes, _tabStop, 0, screen.ShowControls);
            var shown = TerminalText.Cell(prefix + TerminalText.PanCells(content, screen.Column, room) + (hunk.TerminatorOnly ? "  [" + terminator + "]" : ""), _width);
            frame.Put(10 + row, 0, shown, tone: left ? FrameTone.Warning : FrameTone.Success);
            var prefixCells = TerminalText.Width(prefix);
            var contentCells = TerminalText.Width(content);
            // When the pan hides non-blank text, escape painting starts at column 1, and it stops
            // one cell short when the line runs past the right edge.
            var cutLeft = screen.Column > 0 && TerminalText.SliceCells(content, 0, Math.Min(screen.Column, contentCells)).Trim().Length > 0;
            var visible = contentCells > screen.Column + room ? room - 1 : room;
            foreach (var (start, cells) in escapes)
            {
                // An escape's screen column is the width of the content before it minus the pan.
                var column = TerminalText.Width(content.Substring(0, start)) - screen.Column;
                var span = cells;
                var floor = cutLeft ? 1 : 0;
                // The span is cut on the left and then on the right. For example, column -2 with 4
                // cells and a floor of 1 becomes 1 cell at column 1.
                if (column < floor) { span -= floor - column; column = floor; }
                span = Math.Min(span, visible - column);
                // The cells are re-sliced from the drawn row, so the escape tone covers exactly
                // what was printed there.
                if (span > 0) frame.Put(10 + row, prefixCells + column, TerminalText.SliceCells(shown, prefixCells + column, span), tone: FrameTone.Escape);
            }
        }
        // Both ends are capped by total, so an empty hunk cannot show a range past its length.
        return $"Lines {UiCount(Math.Min(total, first + 1))}-{UiCount(Math.Min(total, first + size))}/{UiCount(total)}" + (screen.Column > 0 ? "   pan +" + UiCount(screen.Column) : "");
    }

    /// <summary>The cells a text line gets beside its side mark and line number.</summary>
    private int TextRoom => Math.Max(1, TerminalText.RowRoom(_width) - ModeCells);

    /// <summary>The widest line in the hunk, cached against every input it reads — hunk, tab stop and control display.</summary>
    private int WidestCells(FileDiffScreen screen, FileDiffData data, int index)
    {
        // The cache key holds the hunk index, the tab stop and the control display; if any of them
        // changed, the width is worked out again.
        var cached = screen.Widest;
        if (cached.Hunk == index && cached.Stop == _tabStop && cached.Controls == screen.ShowControls) return cached.Cells;
        var hunk = data.TextHunks[index];
        var widest = 0;
        // Both sides are scanned, because a left or right line can set the widest width.
        for (var i = 0; i < hunk.LeftCount; i++) widest = Math.Max(widest, ContentCells(data.LeftText.Lines[hunk.LeftStart + i], screen.ShowControls));
        for (var i = 0; i < hunk.RightCount; i++) widest = Math.Max(widest, ContentCells(data.RightText.Lines[hunk.RightStart + i], screen.ShowControls));
        screen.Widest = (index, widest, _tabStop, screen.ShowControls);
        return widest;
    }

    /// <summary>A line's width in cells as the diff draws it, tabs and controls included.</summary>
    private int ContentCells(string line, bool showControls) => TerminalText.Width(TerminalText.ContentEvidence(line, null, _tabStop, 0, showControls));

    /// <summary>One hex run's header and its sample rows, a page at a time.</summary>
    private string DrawHexHunk(TerminalFrame frame, FileDiffScreen screen, FileDiffData data, int index, int end)
    {
        // Runs and samples are read at the same index, so each run is paired with the sample at
        // that position.
        var range = data.Binary.Ranges[index];
        var sample = data.Samples[index];
        var length = Math.Max(sample.Left.Length, sample.Right.Length);
        // A sample that ends before its run does is marked as truncated. For example, a 64-byte
        // run at 0x100 with a 32-byte sample starting at 0x100 shows "first 32 bytes shown".
        var truncated = sample.Offset + length < range.Offset + range.Length;
        var count = Many(range.Length, "differing byte");
        // The shown amount is counted from the run's start to the sample's end.
        var details = TerminalText.Bytes(sample.Offset + length - range.Offset);
        frame.Put(9, 0, truncated ? FitKeys(_width, $"Offset 0x{range.Offset:X}  ·  {count}  ·  first {details} shown", $"Offset 0x{range.Offset:X}  ·  {count}  ·  {details} shown", $"0x{range.Offset:X}  ·  {count}  ·  {details} shown", $"0x{range.Offset:X} · {count} · {details} shown")
            : FitKeys(_width, $"Offset 0x{range.Offset:X}  ·  {count}", $"0x{range.Offset:X}  ·  {count}"), limit: _width, tone: FrameTone.Warning);

        // Address digits come from the largest offset, last byte = length - 1, with a minimum of
        // 8. A length of 0x100000000 gives offset 0xFFFFFFFF and 8 digits, while 0x100000001 gives
        // 9; an empty file gives offset 0.
        var digits = Math.Max(8, (Math.Max(1, Math.Max(data.Binary.LeftLength, data.Binary.RightLength)) - 1L).ToString("X").Length);
        // Twelve bytes per row need width 8 + digits + 48; with 8 digits that means 64 cells or
        // more, and otherwise 8 bytes are used.
        var perRow = _width >= 8 + digits + 48 ? 12 : 8;
        // Ceiling division, so 20 bytes at 8 per row give 3 rows; a minimum of one row keeps an
        // empty sample drawable.
        var rows = Math.Max(1, (length + perRow - 1) / perRow);
        // One sample row is two terminal rows, left and right.
        var size = Math.Max(1, (end - ModeCells) / 2);
        screen.PageRows = size;
        // The row offset is clamped so the last page is full, just like the text line offset.
        screen.HexRow = Math.Clamp(screen.HexRow, 0, Math.Max(0, rows - size));
        for (var line = 0; line < size && screen.HexRow + line < rows; line++)
            DrawHexPair(frame, ModeCells + 2 * line, sample, (screen.HexRow + line) * perRow, perRow, digits);
        return $"Lines {UiCount(screen.HexRow + 1)}-{UiCount(Math.Min(rows, screen.HexRow + size))}/{UiCount(rows)}";
    }

    /// <summary>One sample row's left and right lines; differing bytes are painted.</summary>
    private static void DrawHexPair(TerminalFrame frame, int row, ByteSample sample, int offset, int perRow, int digits)
    {
        // The address is the sample's offset plus the row's offset, padded to the shared digit
        // count and formatted with the invariant culture.
        var address = "0x" + (sample.Offset + offset).ToString("X" + digits, System.Globalization.CultureInfo.InvariantCulture);
        frame.Put(row, 0, HexSampleLine("L", address, sample.Left, offset, perRow), tone: FrameTone.Default);
        frame.Put(row + 1, 0, HexSampleLine("R", address, sample.Right, offset, perRow), tone: FrameTone.Target);
        // The walk ends when both sides are exhausted; a byte present on only one side counts as
        // differing.
        for (var i = 0; i < perRow; i++) {
            var index = offset + i;
            var hasLeft = index < sample.Left.Length;
            var hasRight = index < sample.Right.Length;
            if (!hasLeft && !hasRight) break;
            if (hasLeft && hasRight && sample.Left[index] == sample.Right[index]) continue;
            // Columns follow HexSampleLine's layout, where the prefix is 6 + digits cells. With 8
            // digits, 8 bytes per row and byte 2, the hex pair is at column 20 and the ASCII cell
            // at column 39.
            var (hexColumn, asciiColumn) = HexColumns(digits, perRow, i);
            // Bytes 32 to 126 show as themselves and all others as a dot, matching HexSampleLine.
            void mark(int y, byte value) { frame.Put(y, hexColumn, value.ToString("X2"), emphasis: true, tone: FrameTone.Warning); frame.Put(y, asciiColumn, value is >= 32 and <= 126 ? ((char)value).ToString() : ".", emphasis: true, tone: FrameTone.Warning); }
            if (hasLeft) mark(row, sample.Left[index]);
            if (hasRight) mark(row + 1, sample.Right[index]);
        }
    }

    /// <summary>Where a byte's hex pair and its ASCII cell sit in a row written by HexSampleLine.</summary>
    internal static (int Hex, int Ascii) HexColumns(int digits, int perRow, int index) => (6 + digits + 3 * index, 6 + digits + 3 * perRow + 1 + index);

    /// <summary>One side's row of a hex sample: address, hex pairs and ASCII, or EOF once that side runs out.</summary>
    internal static string HexSampleLine(string side, string address, byte[] bytes, int offset, int perRow)
    {
        // A side that ends before this row shows EOF instead of bytes.
        if (offset >= bytes.Length) return side + " " + address + "  EOF";
        // The final row may hold fewer than perRow bytes.
        var part = bytes.AsSpan(offset, Math.Min(perRow, bytes.Length - offset));
        var hex = string.Join(' ', part.ToArray().Select(value => value.ToString("X2")));
        var text = new string([.. part.ToArray().Select(value => value is >= 32 and <= 126 ? (char)value : '.')]);
        // Short rows are padded, so the ASCII part lines up; for example, 3 bytes at 8 per row
        // give "AA BB CC" padded to 23 cells.
        return $"{side} {address}  {hex.PadRight(perRow * 3 - 1)} |{text}|";
    }
}
