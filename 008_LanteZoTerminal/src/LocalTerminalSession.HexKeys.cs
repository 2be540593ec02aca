/*
 * Handles the hex patch editor's keys. Each sub-page consumes the key and returns; only the editor
 * page itself falls through to cursor moves and commands. Parsed bytes go to ReviewHexValue, and
 * Enter on HexValueReview stages run.Before and run.After at the cursor. Saves and recovery run
 * through BeginHexWork, which takes the work and a step that moves the page on afterwards;
 * HexSaving ignores every key meanwhile. The shared text field _field is reset before each page
 * that types into it.
 */
using System.Globalization;
using LanteZo.Core.Commands;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// The hex patch editor's keys, page by page as its key rows tell them: moving the byte cursor,
    /// E to type replacement bytes and review them before staging, G to go to an offset, U and Y to
    /// undo and redo, S to review the in-place save, A to save a new copy, and the interrupted-save
    /// and leave questions.
    /// </summary>
    private void HexKey(KeyChord key, string? text)
    {
        // With no editor run, any key sends the user back to the panels.
        if (_hex is not { } run)
        {
            _page = Page.Panels;
            return;
        }
        var editor = run.Editor;
        var escape = key == new KeyChord("Escape");
        var enter = key == new KeyChord("Enter");
        switch (_page)
        {
            case Page.HexSaving:
                // The journaled write cannot be stopped midway; its result moves the page on.
                return;
            case Page.HexValue:
                if (escape) _page = Page.HexEdit;
                else if (enter)
                {
                    // A parse failure stays on HexValue with the reason as the message, so the
                    // typed text can be corrected.
                    if (TryParseHexBytes(FieldText, out var bytes, out var problem)) ReviewHexValue(run, bytes!);
                    else run.Message = problem!;
                }
                else Edit(key, text);
                return;
            case Page.HexValueReview:
                if (escape) _page = Page.HexValue;
                else if (enter && run.Before is { } before && run.After is { } after)
                {
                    try
                    {
                        // Either way, Before and After are cleared and the page returns to
                        // HexEdit, so a rejected change must be typed again.
                        editor.Stage(run.Cursor, before, after);
                        run.Message = $"Staged {Many(after.Length, "byte")} at 0x{run.Cursor:X} in memory; S reviews writing them.";
                    }
                    catch (Exception error) when (error is InvalidOperationException or ArgumentException)
                    {
                        run.Message = error.Message;
                    }
                    run.Before = run.After = null;
                    _page = Page.HexEdit;
                }
                return;
            case Page.HexGoTo:
                if (escape) _page = Page.HexEdit;
                else if (enter)
                {
                    var typed = FieldText.Trim();
                    // AllowHexSpecifier does not accept a 0x prefix, so it is stripped first.
                    // "0x1F" becomes "1F", which is 31, and is refused on a 16-byte file because
                    // offsets must be below Length.
                    if (typed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) typed = typed[2..];
                    if (long.TryParse(typed, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var offset)
                        && offset >= 0 && offset < editor.Length)
                    {
                        run.Cursor = offset;
                        run.Message = $"Byte 0x{offset:X}.";
                    }
                    else run.Message = $"Enter a hex offset below 0x{editor.Length:X}.";
                    // Both a valid and an invalid offset return to the editor; only the message
                    // differs.
                    _page = Page.HexEdit;
                }
                else Edit(key, text);
                return;
            case Page.HexSaveReview:
                // ScrollHexReview gets the first claim on the key; when it returns true, Escape
                // and Enter are not checked.
                if (ScrollHexReview(run, key)) return;
                if (escape) _page = Page.HexEdit;
                else if (enter)
                    BeginHexWork(run, () => editor.SaveInPlace(_paths.HexRecoveryDirectory), () => _page = Page.HexEdit);
                return;
            case Page.HexSaveAs:
                if (escape) _page = Page.HexEdit;
                else if (enter)
                {
                    var destination = FieldText.Trim();
                    // An empty name keeps the page on HexSaveAs.
                    if (destination.Length == 0) { run.Message = "Name the new file."; return; }
                    // A relative name is resolved against the process's current directory, and a
                    // path that cannot be resolved becomes the message.
                    try { ReviewHexSaveAsDestination(run, Path.GetFullPath(destination)); }
                    catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
                    { run.Message = "That is not a usable path: " + error.Message; }
                }
                else Edit(key, text);
                return;
            case Page.HexSaveAsReview:
                if (ScrollHexReview(run, key)) return;
                if (escape) _page = Page.HexSaveAs;
                else if (enter && run.DestinationReview is { } reviewed && run.Destination is { } target)
                    BeginHexWork(run, () =>
                    {
                        // SaveNew's result is discarded; the message is built here.
                        _ = editor.SaveNew(target, reviewed);
                        return "Saved the edited copy as " + TerminalText.PathEvidence(target) + "; the original is unchanged.";
                    }, () => _page = Page.HexEdit);
                return;
            case Page.HexInterrupted:
                // With a recovery word set, this page works as a typed confirmation.
                if (run.RecoveryWord is { } word)
                {
                    if (escape) { run.RecoveryWord = null; run.Message = "Nothing was applied; the journal is kept."; }
                    else if (enter)
                    {
                        // On a mismatch the word is kept, so it can be typed again.
                        if (!Typed(FieldText, word)) { run.Message = TypeWordRefusal(word, word == RollbackWord ? "roll the file back" : "finish the save"); return; }
                        // The word is cleared before the record and blocker are checked. If either
                        // check fails, nothing runs and F or B must be pressed again.
                        run.RecoveryWord = null;
                        if (run.Interrupted is { } record && run.Inspection?.Blocker is null)
                        {
                            var rollback = word == RollbackWord;
                            BeginHexWork(run, () =>
                            {
                                editor.Recover(record, rollback);
                                return rollback ? "The journaled original bytes are back." : "The interrupted save is finished.";
                            }, () =>
                            {
                                // Clearing the record, inspection and journal path means Escape on
                                // the editor no longer asks for the exit review because of the
                                // journal.
                                run.Interrupted = null;
                                run.Inspection = null;
                                run.JournalPath = null;
                                _page = Page.HexEdit;
                            });
                        }
                    }
                    else Edit(key, text);
                    return;
                }
                if (escape) { LeaveHexEditor(); return; }
                // F or B counts only without modifiers, and only while an interrupted record
                // exists whose inspection found no blocker. B asks for the rollback word and F for
                // the finish word.
                if (run.Interrupted is not null && run.Inspection?.Blocker is null && key.Mods == KeyMods.None && key.Key is "F" or "B")
                {
                    run.RecoveryWord = key.Key == "B" ? RollbackWord : FinishWord;
                    _field.Set("", 16, 0, 0);
                    run.Message = TypeWordRule(run.RecoveryWord);
                }
                return;
            case Page.HexExitReview:
                // D leaves the editor; K or Escape goes back to editing. Any other key is ignored.
                if (TerminalInput.TypesLetter(key, text, 'd') || TerminalInput.TypesLetter(key, text, 'D')) LeaveHexEditor();
                else if (escape || TerminalInput.TypesLetter(key, text, 'k') || TerminalInput.TypesLetter(key, text, 'K')) _page = Page.HexEdit;
                return;
        }

        // The editor itself.
        var per = HexEditorPerRow(editor.Length);
        // A page moves per bytes times the visible rows, with at least one row. With 16 per row
        // and a height of 30, that is 320 bytes.
        var page = (long)per * Math.Max(1, _height - 10);
        // For an empty file last is 0, so every move keeps the cursor at 0.
        var last = Math.Max(0, editor.Length - 1);
        if (escape)
        {
            // Escape asks first when bytes are staged or a journal is on record.
            if (editor.DirtyBytes > 0 || run.JournalPath is not null) _page = Page.HexExitReview;
            else LeaveHexEditor();
        }
        else if (key == new KeyChord("Left") || TerminalInput.TypesLetter(key, text, 'h')) run.Cursor = Math.Max(0, run.Cursor - 1);
        else if (key == new KeyChord("Right") || TerminalInput.TypesLetter(key, text, 'l')) run.Cursor = Math.Min(last, run.Cursor + 1);
        else if (key == new KeyChord("Up") || TerminalInput.TypesLetter(key, text, 'k')) run.Cursor = Math.Max(0, run.Cursor - per);
        else if (key == new KeyChord("Down") || TerminalInput.TypesLetter(key, text, 'j')) run.Cursor = Math.Min(last, run.Cursor + per);
        else if (key == new KeyChord("PageUp")) run.Cursor = Math.Max(0, run.Cursor - page);
        else if (key == new KeyChord("PageDown")) run.Cursor = Math.Min(last, run.Cursor + page);
        else if (key == new KeyChord("Home")) run.Cursor = 0;
        else if (key == new KeyChord("End")) run.Cursor = last;
        else if (TerminalInput.TypesLetter(key, text, 'g') || TerminalInput.TypesLetter(key, text, 'G'))
        {
            _field.Set("", 16, 0, 0);
            _page = Page.HexGoTo;
        }
        else if (TerminalInput.TypesLetter(key, text, 'e') || TerminalInput.TypesLetter(key, text, 'E'))
        {
            // This check comes before the field is set, so an empty file never reaches HexValue.
            if (editor.Length == 0) { run.Message = "An empty file has no byte to change; this editor never changes file length."; return; }
            _field.Set("", 32, 0, 0);
            _page = Page.HexValue;
        }
        else if (TerminalInput.TypesLetter(key, text, 'u') || TerminalInput.TypesLetter(key, text, 'U'))
            run.Message = editor.Undo() ? "Undid the last staged change." : "Nothing to undo.";
        else if (TerminalInput.TypesLetter(key, text, 'y') || TerminalInput.TypesLetter(key, text, 'Y'))
            run.Message = editor.Redo() ? "Redid the staged change." : "Nothing to redo.";
        else if (TerminalInput.TypesLetter(key, text, 's') || TerminalInput.TypesLetter(key, text, 'S'))
        {
            // S opens the review only when something is staged, and the review starts scrolled to
            // its top.
            if (editor.DirtyBytes == 0) { run.Message = "Nothing is staged; E stages a change first."; return; }
            run.ReviewOffset = 0;
            _page = Page.HexSaveReview;
            AskFirst(_entries[^1]);
        }
        else if (TerminalInput.TypesLetter(key, text, 'a') || TerminalInput.TypesLetter(key, text, 'A'))
        {
            // The field starts out holding a suggested copy name.
            var suggested = SuggestHexCopyName(editor.Path);
            _field.Set(suggested, 4096, 0, suggested.Length);
            _page = Page.HexSaveAs;
        }
    }

    /// <summary>Closes the hex editor and goes back to the panels; a journal stays for a later review.</summary>
    private void LeaveHexEditor()
    {
        // The editor is closed before its pages, and _page is then set to Panels explicitly.
        CloseHexEditor();
        ClosePage(IsHexPage, Page.Panels);
        _page = Page.Panels;
    }
}
