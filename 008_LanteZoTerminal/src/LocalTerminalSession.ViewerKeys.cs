/*
 * Routes keystrokes while the content viewer is the current page, and builds the viewer's command
 * palette. ViewerKey checks cases in a fixed order, and each case returns before the later ones. A
 * missing viewer returns to the previous page. Any key ends following the file, and a running
 * search or go-to swallows keys except cancel. A pending dash takes the next key as its option
 * letter. The prompt, search, follow and display keys come next, and movement keys last. Session
 * fields such as _viewer, _viewerDash, _viewerMessage, _page and _field carry state between calls.
 * The palette lists the same actions and gives most of them the chord and text that ViewerKey
 * matches, so the two must change together.
 */
using LanteZo.Core.Commands;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// The viewer's own keys, as Help tells them: paging and lines, panning, the less-style dash
    /// options, search and go-to prompts, following a growing file, text and hex, encoding, reload
    /// and the static facts; q or Esc closes it.
    /// </summary>
    private void ViewerKey(KeyChord key, string? text)
    {
        // With no viewer open the key is dropped and the session goes back to the page the viewer
        // was opened from.
        if (_viewer is not { } viewer)
        {
            _page = _viewerReturn;
            return;
        }

        // Any key stops following the end of the file.
        if (_viewerFollow is not null)
        {
            // Returning here means the key that ends following does nothing else; the user presses
            // it again for its usual action.
            StopViewerFollow();
            _viewerMessage = "Stopped following the end of the file.";
            return;
        }

        // While a search or a line lookup runs, Esc and Ctrl+C cancel it and other keys wait.
        if (_viewerSearchStop is not null || _viewerGoStop is not null)
        {
            // Only Escape and Ctrl+C act during a lookup; every other key is swallowed so the view
            // cannot move under a running search or line lookup.
            if (key == new KeyChord("Escape") || key == new KeyChord("C", KeyMods.Ctrl))
            {
                if (_viewerSearchStop is not null) CancelViewerSearch();
                if (_viewerGoStop is not null) CancelViewerGoTo();
            }
            return;
        }

        var rows = ViewerRows;
        if (_viewerDash)
        {
            // The flag is cleared before the letter is tested, so any key ends dash mode; an
            // unknown letter only shows the reminder of the valid ones.
            _viewerDash = false;
            if (TerminalInput.TypesLetter(key, text, 'S'))
            {
                viewer.Wrap = !viewer.Wrap;
                _viewerMessage = viewer.Wrap ? "Long lines wrap." : "Long lines are cut; Left/Right pan.";
            }
            else if (TerminalInput.TypesLetter(key, text, 'N'))
            {
                viewer.ShowLineNumbers = !viewer.ShowLineNumbers;
                _viewerMessage = viewer.ShowLineNumbers ? "Line numbers shown." : "Line numbers hidden.";
            }
            else if (TerminalInput.TypesLetter(key, text, 'x'))
            {
                // Cycles 8 to 4 to 2 and back to 8; any other current value also becomes 8.
                viewer.TabStop = viewer.TabStop switch { 8 => 4, 4 => 2, _ => 8 };
                _viewerMessage = $"Tab stops every {viewer.TabStop} cells.";
            }
            else if (TerminalInput.TypesLetter(key, text, 'M'))
            {
                _viewerMinimal = !_viewerMinimal;
                // Leaving the minimal view restores the message that was shown when the file was
                // opened.
                _viewerMessage = _viewerMinimal ? "Minimal view: -M again brings the header back." : _viewerOpened;
            }
            else _viewerMessage = "After -, S wraps, N shows line numbers, x sets tab stops and M the minimal view.";
            return;
        }

        if (TerminalInput.Produces(key, text, "-"))
        {
            _viewerDash = true;
            _viewerMessage = "-S wrap  -N line numbers  -x tab stops  -M minimal view";
            return;
        }

        // Escape, F3 and q all close the viewer and return to the page it was opened from.
        if (key == new KeyChord("Escape") || key == new KeyChord("F3") || TerminalInput.TypesLetter(key, text, 'q'))
        {
            CloseViewer();
            _page = _viewerReturn;
            return;
        }

        if (TerminalInput.Produces(key, text, "/") || TerminalInput.Produces(key, text, "?"))
        {
            // Both "/" and "?" open the same prompt page; only the typed text decides whether the
            // search runs backward.
            _viewerPromptBackward = text == "?";
            _field.Set("", 256, 0, 0);
            _page = Page.ViewerSearch;
            return;
        }

        if (TerminalInput.Produces(key, text, ":"))
        {
            _field.Set("", 64, 0, 0);
            _page = Page.ViewerGoTo;
            return;
        }

        // n repeats the last search direction, N searches the other way, and p always searches
        // backward.
        if (TerminalInput.TypesLetter(key, text, 'n')) { StartViewerSearch(true, _viewerSearchBackward); return; }
        if (TerminalInput.TypesLetter(key, text, 'N')) { StartViewerSearch(true, !_viewerSearchBackward); return; }
        if (TerminalInput.TypesLetter(key, text, 'p')) { StartViewerSearch(true, true); return; }
        if (TerminalInput.TypesLetter(key, text, 'F')) { StartViewerFollow(viewer); return; }

        // Display and movement keys below fall through to EnsureViewerLine; Inspect and unmatched
        // keys return before it.
        if (key == new KeyChord("Tab"))
        {
            viewer.ToggleHex(_width);
            _viewerMessage = viewer.Hex ? "Hexadecimal bytes." : "Text in " + viewer.EncodingName + ".";
        }
        else if (TerminalInput.TypesLetter(key, text, 'C') && !viewer.Hex)
        {
            viewer.ShowControls = !viewer.ShowControls;
            _viewerMessage = viewer.ShowControls ? "Tabs and controls are marked." : "Tabs and controls are not marked.";
        }
        else if (key == new KeyChord("F8"))
        {
            viewer.CycleEncoding();
            _viewerMessage = "Text in " + viewer.EncodingName + ".";
        }
        else if (TerminalInput.TypesLetter(key, text, 'R'))
        {
            // Refresh returns true when the held file changed; I/O and access errors become a
            // status message instead of leaving the handler.
            try { _viewerMessage = viewer.Refresh() ? "Held file changed; showing its current bytes." : "The held file is unchanged."; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { _viewerMessage = "File check failed: " + TerminalText.Evidence(error.Message); }
        }
        else if (TerminalInput.TypesLetter(key, text, 'I')) { OpenViewerInspect(viewer); return; }
        else if (key == new KeyChord("Up") || TerminalInput.TypesLetter(key, text, 'k') || TerminalInput.TypesLetter(key, text, 'y'))
            viewer.LineUp(_width);
        else if (key == new KeyChord("Down") || key == new KeyChord("Enter")
                 || TerminalInput.TypesLetter(key, text, 'j') || TerminalInput.TypesLetter(key, text, 'e'))
            viewer.LineDown(_width);
        else if (key == new KeyChord("PageDown") || key == new KeyChord("Space") || TerminalInput.TypesLetter(key, text, 'f'))
            viewer.Forward(_viewerNextOffset);
        else if (key == new KeyChord("PageUp") || TerminalInput.TypesLetter(key, text, 'b'))
            viewer.PageUp(_width, rows);
        else if (TerminalInput.TypesLetter(key, text, 'd'))
            for (var i = 0; i < Math.Max(1, rows / 2); i++) viewer.LineDown(_width);
        else if (TerminalInput.TypesLetter(key, text, 'u'))
            for (var i = 0; i < Math.Max(1, rows / 2); i++) viewer.LineUp(_width);
        else if (key == new KeyChord("Home") || TerminalInput.TypesLetter(key, text, 'g'))
            viewer.Home();
        else if (key == new KeyChord("End") || TerminalInput.TypesLetter(key, text, 'G'))
            viewer.End(_width, rows);
        else if (key == new KeyChord("Left") && !viewer.Wrap)
            viewer.Pan(-Math.Max(1, _width / 4));
        else if (key == new KeyChord("Right") && !viewer.Wrap)
            viewer.Pan(Math.Max(1, _width / 4));
        else
            return;
        // Runs after every display or movement key. d and u move half the rows, at least one: 25
        // rows moves 12 lines. Left and Right pan a quarter of the width, at least one cell, and
        // only when lines are cut: at 80 columns that is 20 cells.
        EnsureViewerLine();
    }

    /// <summary>The viewer's command palette: every viewer key by name, and ":120" typed goes to line 120.</summary>
    private void OpenViewerPalette(TerminalContentViewer viewer)
    {
        // One ViewerPrompt holds the session and viewer so every palette action can reach them.
        var prompt = new ViewerPrompt { session = this, viewer = viewer };
        // Labels are chosen from the viewer's current state, so the palette offers the opposite of
        // what is shown. The C entry is inserted at index 7, just after Tab; inserting or removing
        // an entry above it means changing that index.
        var actions = new List<PanelAction>
        {
            new("/", "Find forward", Plain("S"), prompt.OpenSearchForward),
            new("?", "Find backward", Plain("S"), prompt.OpenSearchBackward),
            prompt.KeyAction("n", "The next hit", (Plain("N"), "n")),
            prompt.KeyAction("N", "The hit the other way", (new KeyChord("N", KeyMods.Shift), "N")),
            new(":", viewer.Hex ? "Go to a byte" : "Go to a line or byte", Plain("G"), prompt.OpenGoTo),
            prompt.KeyAction("F", "Follow the end of a growing file", (new KeyChord("F", KeyMods.Shift), "F")),
            prompt.KeyAction("Tab", viewer.Hex ? "Show as text" : "Show as hexadecimal bytes", (Plain("Tab"), null!)),
            prompt.KeyAction("-S", viewer.Wrap ? "Cut long lines" : "Wrap long lines", (Plain("-"), "-"), (new KeyChord("S", KeyMods.Shift), "S")),
            prompt.KeyAction("-N", viewer.ShowLineNumbers ? "Hide line numbers" : "Show line numbers", (Plain("-"), "-"), (new KeyChord("N", KeyMods.Shift), "N")),
            prompt.KeyAction("-x", "Tab stops of 8, 4 or 2 cells", (Plain("-"), "-"), (Plain("X"), "x")),
            prompt.KeyAction("-M", "The minimal view", (Plain("-"), "-"), (new KeyChord("M", KeyMods.Shift), "M")),
            prompt.KeyAction("F8", "The next text encoding", (Plain("F8"), null!)),
            prompt.KeyAction("R", "Recheck the held file", (new KeyChord("R", KeyMods.Shift), "R")),
            prompt.KeyAction("I", "Static facts", (new KeyChord("I", KeyMods.Shift), "I")),
            prompt.KeyAction("q", "Close the viewer", (Plain("Escape"), null!)),
        };
        if (!viewer.Hex)
            actions.Insert(7, prompt.KeyAction("C", viewer.ShowControls ? "Stop marking tabs" : "Mark tabs and controls", (new KeyChord("C", KeyMods.Shift), "C")));
        // The go-to action handles text such as ":120" typed into the palette's filter.
        OpenCommandPalette("VIEWER / COMMANDS", actions, prompt.GoToAction!, true);
    }
}
