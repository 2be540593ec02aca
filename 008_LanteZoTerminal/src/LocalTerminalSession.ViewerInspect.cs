/*
 * Backs the content viewer's go-to prompt, its command palette, the vi key help and the
 * static-facts inspect page. ViewerTarget parses typed go-to text, and GoToViewerTarget then
 * either jumps to a byte offset or starts a line go-to. Opening inspect hands a scan to a worker
 * tagged with the inspect and viewer generations. Closing bumps the inspect generation and cancels
 * that worker. The key handler only moves _detailOffset and _viewerInspectPan, and DrawStaticFacts
 * clamps both to what the current rows allow.
 */
namespace LanteZo.Terminal;
using System.Globalization;
using System.Linq;
using LanteZo.Core.Commands;
using LanteZo.Core.Inspect;
using LanteZo.Core.Listing;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;

internal sealed partial class LocalTerminalSession
{
    private static (long Value, bool Bytes)? ViewerTarget(string typed, bool hex)
    {
        var text = typed.Trim();
        var prefixed = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        var bytes = prefixed || text.StartsWith('@') || hex;
        var digits = prefixed ? text[2..] : text.StartsWith('@') ? text[1..] : text;
        if (digits.Length == 0 ||
            !long.TryParse(digits, prefixed ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out var value) ||
            value < (bytes ? 0 : 1))
        {
            return null;
        }
        return (value, bytes);
    }

    private void GoToViewerTarget(TerminalContentViewer viewer, (long Value, bool Bytes) target)
    {
        // The target may arrive after the viewer was closed or replaced; acting then would move a
        // different viewer.
        if (!ReferenceEquals(_viewer, viewer)) return;
        if (target.Bytes)
        {
            // An offset equal to Length is accepted, so the very end of the content can be
            // reached; only offsets beyond it are refused with a message.
            if (target.Value > viewer.Length)
            {
                _viewerMessage = "Byte offset is past the end of this " + _viewerSubject + ".";
                return;
            }
            viewer.Jump(target.Value, null);
            EnsureViewerLine();
            _viewerMessage = $"Byte offset 0x{target.Value:X}";
            return;
        }
        StartViewerLineGoTo(viewer, target.Value);
    }

    /// <summary>
    /// Entries are added to the pushed palette before RefilterActions runs, so the visible list is
    /// computed from them; typed, when given, turns filter text into an action of its own.
    /// </summary>
    private void OpenCommandPalette(string title, IReadOnlyList<PanelAction> entries, Func<string, PanelAction>? typed = null, bool colon = false)
    {
        PushPalette(new Palette { Title = title, Typed = typed, ForPage = true, Colon = colon }).Actions.AddRange(entries);
        RefilterActions();
    }

    /// <summary>
    /// Remapped moves are listed when vi keys are on or any move is remapped; otherwise the default
    /// vi bindings are listed.
    /// </summary>
    private (string Keys, string Text)[] ViHelpRows()
    {
        var moves = _viKeys || _moves.Any ? _moves : ViDefaultMoves;
        var rows = new List<(string Keys, string Text)>();
        // Two opposite moves share one row: when both are bound, their keys are joined with /
        // under the joint text; when one is bound, it gets its own text; a pair with no keys adds
        // no row.
        void Pair(TerminalMove one, TerminalMove other, string both, string first, string second)
        {
            var oneKeys = moves.Keys(one);
            var otherKeys = moves.Keys(other);
            if (oneKeys is not null && otherKeys is not null) rows.Add((oneKeys + "/" + otherKeys, both));
            else if (oneKeys is not null) rows.Add((oneKeys, first));
            else if (otherKeys is not null) rows.Add((otherKeys, second));
        }

        if (!_viKeys) rows.Add(("\"navigation\"", "\"vi\" in terminal-keys.json turns vi keys on"));
        Pair(TerminalMove.Down, TerminalMove.Up, "a row down / up", "a row down", "a row up");
        Pair(TerminalMove.Left, TerminalMove.Right, "up a folder / open it; left / right elsewhere", "up a folder; left elsewhere", "open a folder; right elsewhere");
        Pair(TerminalMove.Top, TerminalMove.Bottom, "the top / the end", "the top", "the end");
        Pair(TerminalMove.HalfPageDown, TerminalMove.HalfPageUp, "half a page down / up", "half a page down", "half a page up");
        Pair(TerminalMove.PageDown, TerminalMove.PageUp, "a page down / up", "a page down", "a page up");
        rows.Add(("/", "finds a name on the panels as you type it"));
        rows.Add(("n/N", "the next / the previous name found"));
        rows.Add(("q", "closes a viewer, a list, Help or a dialog"));
        rows.Add((":", "the command palette; :120 in the viewer is line 120"));
        rows.Add(("?", "opens Help; searches backward in the viewer, Help"));
        return rows.ToArray();
    }

    /// <summary>
    /// Only the first paragraph changes with _viKeys; the rest read the same either way.
    /// </summary>
    private IEnumerable<(string Text, FrameTone Tone)> ViHelpParagraphs()
    {
        yield return (_viKeys
            ? "Vi keys are on: terminal-keys.json in the settings folder sets \"navigation\": \"vi\"."
            : "Vi keys are off: { \"navigation\": \"vi\" } in terminal-keys.json in the settings folder turns them on. Without them the panels gain only ?, which opens Help, as on every list.",
            FrameTone.Target);
        yield return ("Letters match the character typed: g then g goes to the top and G to the end, n finds the next match and N the previous. Where a page takes typed text (a prompt, a field, the palette's filter) every letter is text. h and l go up a folder and open one on the panels and in disk usage, and move left and right in the viewer, Help, a job's details, the Interrupted page and file diff. q closes the viewer, Help, a list or a dialog; a review keeps Esc.", FrameTone.Default);
        yield return (": opens the command palette: the Actions menu on the panels, and their own commands in the viewer, disk usage and a job's details. Type to filter it, Up/Down choose, Enter runs, Esc closes. It holds what vi's keys take: Checksums (H), the panel filter (/), a disk image's deeper search and Go to in disk usage and a job's details (G). Ctrl+D and Ctrl+U are half pages here: the hotlist, which the shared Bookmarks command opens on Ctrl+D, opens with ' or from the palette, and Swap panels, on Ctrl+U, is not in the terminal.", FrameTone.Default);
        yield return ("Help's K (Key capture) takes a capital, as k moves up. On a decision j and k answer nothing; Shift+K and Shift+J answer.", FrameTone.Default);
        yield return ("The movements can be remapped in terminal-keys.json, with or without vi keys: move.up, move.down, move.left, move.right, move.top, move.bottom, move.pageUp, move.pageDown, move.halfPageUp and move.halfPageDown, each with its whole list of chords, as the shared commands are: { \"move.down\": [\"J\", \"Ctrl+N\"], \"move.top\": [\"g g\", \"Home\"] }. A letter names its key (J is j, Shift+G is G); two keys pressed in turn are written with a space. A movement acts only where a page takes no typed text.", FrameTone.Muted);
    }

    /// <summary>
    /// The find-again and find hints follow the vi setting.
    /// </summary>
    private string FindAgainKeys => _viKeys ? "n next   N previous" : "N next   P previous";

    private string FindKey => _viKeys ? "/" : "S";

    /// <summary>
    /// Closing first bumps _viewerInspectGeneration and cancels any earlier scan, and the
    /// generations are read after that, so the new worker carries the fresh values. While busy,
    /// DrawViewerInspect shows the reading message instead of facts.
    /// </summary>
    private void OpenViewerInspect(TerminalContentViewer viewer)
    {
        CloseViewerInspect();
        _viewerInspectMode = true;
        _viewerInspectBusy = true;
        _detailOffset = 0;
        var inspectGeneration = _viewerInspectGeneration;
        var viewerGeneration = _viewerGeneration;
        var stop = _viewerInspectStop = new CancellationTokenSource();
        // The scan runs on a worker; ViewerInspection publishes its lines only while this
        // inspection and this viewer are still the current ones.
        var inspection = new ViewerInspection { viewer = viewer, stop = stop, session = this,
            inspectGeneration = inspectGeneration, viewerGeneration = viewerGeneration };
        // CancellationToken.None lets the task start regardless; stopping goes through the stop
        // source the inspection holds.
        _ = Task.Run(inspection.Inspect, CancellationToken.None);
    }

    private void CloseViewerInspect()
    {
        // The generation is bumped before cancelling, so a worker that has already finished
        // scanning still fails the currency check and cannot publish into a closed page.
        _viewerInspectGeneration++;
        var stop = _viewerInspectStop;
        _viewerInspectStop = null;
        // The source may already be disposed, and then Cancel throws ObjectDisposedException; that
        // is ignored because the scan is being dropped anyway.
        try { stop?.Cancel(); }
        catch (ObjectDisposedException) { }
        _viewerInspectMode = false;
        _viewerInspectBusy = false;
        _viewerInspectLines = null;
        _viewerInspectProblem = null;
        _detailOffset = 0;
        _viewerInspectPan = 0;
        _viewerInspectCanPan = false;
    }

    /// <summary>
    /// Chords with any modifier are ignored. Down, PageDown and End can push _detailOffset past the
    /// rows, and Right can overshoot the pan; DrawStaticFacts clamps both on the next draw. A page
    /// is _height - 7 rows, the same count DrawStaticFacts shows.
    /// </summary>
    private void ViewerInspectKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None) return;
        switch (key.Key)
        {
            case "Escape" or "I": CloseViewerInspect(); break;
            // R refreshes by reopening, which closes and cancels the current scan first.
            case "R" when _viewer is { } viewer: OpenViewerInspect(viewer); break;
            case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); break;
            case "Down": _detailOffset++; break;
            case "PageUp": _detailOffset = Math.Max(0, _detailOffset - Math.Max(1, _height - 7)); break;
            case "PageDown": _detailOffset += Math.Max(1, _height - 7); break;
            case "Home": _detailOffset = 0; break;
            case "End": _detailOffset = int.MaxValue; break;
            // Panning moves 16 cells and works only when the last draw found a pre-formatted row
            // wider than the screen.
            case "Left" when _viewerInspectCanPan:
                _viewerInspectPan = Math.Max(0, _viewerInspectPan - 16); break;
            case "Right" when _viewerInspectCanPan:
                _viewerInspectPan += 16; break;
        }
    }

    private void DrawViewerInspect(TerminalFrame frame)
    {
        // Rows 0-3 hold the title, the path, a note and either the caution or a rule. Content
        // starts at row 5, the line status sits at _height - 2 and the key hints at _height - 1.
        frame.Put(0, 0, "=^.^=  HELD FILE / STATIC FACTS", emphasis: true, tone: FrameTone.Accent);
        frame.Put(1, 0, TerminalText.TailCell(TerminalText.BarePathEvidence(_viewer?.Path ?? ""), _width), false, _width, FrameTone.Target);
        frame.Put(2, 0, "Bounded file facts · no execution or pixel decode", tone: FrameTone.Muted);
        if (_viewerCaution is not { } caution) frame.PutRule(3, 0, Math.Max(1, _width - 1));
        else frame.Put(3, 0, caution, false, _width, FrameTone.Warning);

        var canPan = false;
        // Busy wins over any problem or lines; a problem equal to NoStaticFacts is drawn muted and
        // any other problem as an error.
        if (_viewerInspectBusy)
            frame.Put(5, 0, "Reading bounded facts from the held file…", tone: FrameTone.Muted);
        else if (_viewerInspectProblem is { } problem)
            DrawDetails(frame, [(TerminalText.Evidence(problem), problem == NoStaticFacts ? FrameTone.Muted : FrameTone.Error)], 5, _height - 2);
        else if (_viewerInspectLines is { } lines)
            canPan = DrawStaticFacts(frame, lines);
        // The pan hint appears only when this draw found something to pan; FitKeys gets the hints
        // from longest to shortest, dropping R Refresh and then Home/End.
        var panKeys = canPan ? "  Left/Right Pan" : "";
        frame.Put(_height - 1, 0, FitKeys(_width,
            $"Up/Down PgUp/PgDn Home/End{panKeys}  R Refresh  I/Esc Back",
            $"Up/Down PgUp/PgDn Home/End{panKeys}  I/Esc Back",
            $"Up/Down PgUp/PgDn{panKeys}  I/Esc Back"), tone: FrameTone.Accent);
    }

    private bool DrawStaticFacts(TerminalFrame frame, InspectionLine[] lines)
    {
        // Rows are rebuilt on every draw and wrapped to _width - 1 cells.
        var available = Math.Max(1, _width - 1);
        var rows = StaticFactsRows(lines, available).ToList();

        var extents = new int[rows.Count];
        // Each run of consecutive pre-formatted rows shares one extent, the widest row's overflow,
        // so a table or hex block pans as a unit. With 79 cells and a widest row of 95, every row
        // of that run gets 16; runs that fit get 0.
        for (var i = 0; i < rows.Count; i++)
        {
            if (!rows[i].PreFormatted) continue;
            var end = i;
            while (end + 1 < rows.Count && rows[end + 1].PreFormatted) end++;
            var widest = rows.Skip(i).Take(end - i + 1).Max(row => TerminalText.Width(row.Text));
            var extent = widest - available;
            if (extent > 0) for (var k = i; k <= end; k++) extents[k] = extent;
            // This skips to the end of the run so it is measured once.
            i = end;
        }

        var rowsPerPage = Math.Max(1, _height - 7);
        // The offset is clamped so the last page is full when possible: 50 rows at 17 per page
        // allow offsets 0 to 33, so End's int.MaxValue lands on 33.
        _detailOffset = Math.Clamp(_detailOffset, 0, Math.Max(0, rows.Count - rowsPerPage));

        // The pan limit comes only from the visible rows, so scrolling to narrower content pulls
        // the pan back.
        var greatest = 0;
        for (var row = 0; row < rowsPerPage && _detailOffset + row < rows.Count; row++)
            greatest = Math.Max(greatest, extents[_detailOffset + row]);
        _viewerInspectPan = Math.Clamp(_viewerInspectPan, 0, greatest);
        _viewerInspectCanPan = greatest > 0;
        for (var row = 0; row < rowsPerPage && _detailOffset + row < rows.Count; row++)
        {
            var (text, tone, preFormatted) = rows[_detailOffset + row];
            // Each row pans no further than its own run's extent, so a narrower block stops at its
            // right edge while a wider one keeps moving.
            var pan = Math.Min(_viewerInspectPan, extents[_detailOffset + row]);
            frame.Put(5 + row, 0, preFormatted ? TerminalText.PanCells(text, pan, available) : text, false, _width, tone);
        }
        frame.Put(_height - 2, 0,
            $"Lines {UiCount(Math.Min(rows.Count, _detailOffset + 1))}-" +
            $"{UiCount(Math.Min(rows.Count, _detailOffset + rowsPerPage))}/{UiCount(rows.Count)}" +
            (_viewerInspectPan > 0 ? $"   pan +{UiCount(_viewerInspectPan)}" : ""), tone: FrameTone.Muted);
        return _viewerInspectCanPan;
    }

    /// <summary>
    /// Tables, hex and generated previews stay unwrapped and pannable. Aligned facts keep their
    /// label column or move the value below the label. All other lines word-wrap.
    /// </summary>
    private static IEnumerable<(string Text, FrameTone Tone, bool PreFormatted)> StaticFactsRows(InspectionLine[] lines, int available)
    {
        foreach (var line in lines)
        {
            var text = StaticFactsText(line);
            // lead counts the line's own leading spaces; the first wrapped fragment keeps this
            // indent.
            var lead = text.Length - text.TrimStart(' ').Length;
            if (line.Kind is InspectionLineKind.Table or InspectionLineKind.Hex or InspectionLineKind.GeneratedPreview)
            {
                yield return (TerminalText.Evidence(text), line.Kind == InspectionLineKind.Hex ? FrameTone.Muted : FrameTone.Default, true);
                continue;
            }
            // The split is made only when ValueColumn falls inside the text; otherwise the line is
            // handled like plain text.
            if (line.Kind == InspectionLineKind.FactAligned &&
                line.ValueColumn > 0 && line.ValueColumn <= text.Length)
            {
                var label = TerminalText.Evidence(text[..line.ValueColumn]);
                var value = TerminalText.Evidence(text[line.ValueColumn..]);
                if (TerminalText.Width(label) + TerminalText.Width(value) <= available)
                {
                    yield return (label + value, FrameTone.Default, false);
                    continue;
                }
                // The hang indent is lead + 2 but never leaves fewer than 8 cells. With 40 cells
                // and lead 2, the label gets its own row and the value follows at indent 4,
                // wrapped to 36 cells only if it is longer.
                var hang = Math.Min(lead + 2, Math.Max(0, available - 8));
                yield return (label.TrimEnd(), FrameTone.Default, false);
                var wrapped = TerminalText.Width(value) > available - hang
                    ? TerminalText.WordWrap(value, Math.Max(8, available - hang))
                    : [value];
                foreach (var fragment in wrapped) yield return (new string(' ', hang) + fragment, FrameTone.Default, false);
                continue;
            }

            var tone = line.Kind switch
            {
                InspectionLineKind.Section => FrameTone.Accent,
                InspectionLineKind.Caution => FrameTone.Warning,
                InspectionLineKind.Identity => FrameTone.Target,
                InspectionLineKind.ProcessRefused => FrameTone.Muted,
                _ => FrameTone.Default,
            };
            var evidence = TerminalText.Evidence(text);
            if (TerminalText.Width(evidence) <= available)
            {
                yield return (evidence, tone, false);
                continue;
            }
            // Later fragments indent by lead + 2 within the same 8-cell floor, while the first
            // fragment keeps the original lead.
            var indent = Math.Min(lead + 2, Math.Max(0, available - 8));
            var first = true;
            foreach (var fragment in TerminalText.WordWrap(evidence.TrimStart(' '), Math.Max(8, available - indent)))
            {
                yield return (new string(' ', first ? lead : indent) + fragment, tone, false);
                first = false;
            }
        }
    }

    /// <summary>
    /// Only in ASCII-only mode or on the Linux console does this swap non-ASCII glyphs in specific
    /// fact lines for ASCII spellings; otherwise the text comes back unchanged.
    /// </summary>
    private static string StaticFactsText(InspectionLine report)
    {
        var text = report.Text;
        if (TerminalText.AsciiOnly || TerminalGlyphs.LinuxConsole)
        {
            if (report.Kind == InspectionLineKind.Section)
                text = text.Replace(" · ", " - ", StringComparison.Ordinal);
            if (text.StartsWith("⚠ ", StringComparison.Ordinal)) text = "! " + text[2..];
            var trimmed = text.TrimStart();
            if (trimmed.StartsWith("Dimensions  ", StringComparison.Ordinal) ||
                trimmed.StartsWith("Resolution  ", StringComparison.Ordinal))
                text = text.Replace(" × ", " x ", StringComparison.Ordinal);
            if (trimmed.StartsWith("Video  ", StringComparison.Ordinal))
            {
                // Only the last × is replaced, and only with a digit before it and nothing but
                // digits after it, so "1920 × 1080" becomes "1920 x 1080" but "1920 × 1080p" is
                // left alone.
                var marker = text.LastIndexOf(" × ", StringComparison.Ordinal);
                if (marker > 0 && char.IsAsciiDigit(text[marker - 1]) && text[(marker + 3)..].Length > 0 &&
                    text[(marker + 3)..].All(char.IsAsciiDigit))
                {
                    text = text[..marker] + " x " + text[(marker + 3)..];
                }
            }
            if (trimmed.StartsWith("Orientation  ", StringComparison.Ordinal))
                text = text.Replace("°", " degrees", StringComparison.Ordinal);
            if (trimmed.StartsWith("Encoding  ", StringComparison.Ordinal) && text.EndsWith("µ-law", StringComparison.Ordinal))
                text = text[..^"µ-law".Length] + "mu-law";
            if ((trimmed.StartsWith("Minimum SDK  ", StringComparison.Ordinal) ||
                 trimmed.StartsWith("Target SDK  ", StringComparison.Ordinal)) &&
                text.EndsWith("Android 1–3", StringComparison.Ordinal))
                text = text[..^"Android 1–3".Length] + "Android 1-3";
            // A line made only of spaces and box-drawing dashes becomes a line of hyphens.
            if (text.Length > 0 && text.All(character => character is ' ' or '─')) text = text.Replace('─', '-');
        }
        return text;
    }
}
