/*
 * Filters key presses while a panel shows the Registry, and runs the form-then-review flow for
 * creating one empty HKCU subkey. RefuseRegistryPanelCommand returns true when it has handled or
 * refused a key and false to let ordinary panel handling continue. It routes file commands to
 * Registry-specific editors according to the kind of the focused row. The create flow keeps its
 * state in _registryCreate and _registryCreateProblem. The form and review drawers read that
 * state, and RegistryCreateReviewKey submits a CreateKey job under _admission only after
 * re-checking the listing, the name and the target. CloseRegistryCreate clears that state and
 * leaves both create pages.
 */
using System;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Escape steps back to the name form and keeps the draft, clearing only the problem text so
    /// the form shows its normal hint.
    /// </summary>
    private void RegistryCreateReviewKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None)
        {
            return;
        }
        if (key.Key == "Escape")
        {
            _registryCreateProblem = null;
            _page = Page.RegistryCreateForm;
            return;
        }
        // Uses the same page size as the copy review: the height less seven rows, but at least 1.
        var page = Math.Max(1, _height - 7);
        switch (key.Key)
        {
            case "Up":
                _detailOffset = Math.Max(0, _detailOffset - 1);
                break;
            case "Down":
                _detailOffset++;
                break;
            case "PageUp":
                _detailOffset = Math.Max(0, _detailOffset - page);
                break;
            case "PageDown":
                _detailOffset += page;
                break;
            case "Home":
                _detailOffset = 0;
                break;
            case "End":
                _detailOffset = int.MaxValue;
                break;
            // When CanAccept is false, Y matches no case and does nothing at all. The copy review
            // instead records _sizeBlockedApproval.
            case "Y" when CanAccept:
                lock (_admission)
                {
                    // Without a draft there is nothing to submit, so Y is ignored.
                    if (_registryCreate is not { } draft)
                    {
                        break;
                    }
                    // A stale listing blocks submission. The message asks for Esc twice because
                    // the first Esc only returns to the form.
                    if (!RegistryCreateCurrent(draft))
                    {
                        _registryCreateProblem =
                            "The Registry listing changed. Esc twice, read it again and start a fresh review.";
                        break;
                    }
                    // The name is checked first and the target only if the name passes, so the
                    // first problem found is the one shown.
                    _registryCreateProblem = RegistryCreateNameProblem(draft.Name) ??
                        RegistryCreateTargetProblem(draft.Parent, draft.Name);
                    if (_registryCreateProblem is not null)
                    {
                        break;
                    }
                    // A CreateKey change names only the parent and the new name; its value fields
                    // stay null.
                    var change = new RegistryChange(
                        RegistryAction.CreateKey,
                        draft.Parent,
                        draft.Name,
                        null,
                        null);
                    try
                    {
                        var job = _jobs.Submit(new JobRequest
                        {
                            Kind = JobKind.RegistryChange,
                            Registry = change,
                            Destination = draft.Parent,
                            Description = RegistryChangeRunner.Describe(change)
                        });
                        // The create pages close only after the job was accepted. A refused submit
                        // keeps the review open with the reason.
                        CloseRegistryCreate();
                        _status = job.ShortId + " new Registry key accepted; F12 shows its journaled outcome.";
                    }
                    catch (Exception exception) when (exception is System.IO.IOException or
                        UnauthorizedAccessException or InvalidOperationException or ArgumentException)
                    {
                        _registryCreateProblem =
                            "Registry change was not admitted: " + exception.Message;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Leaves whichever create page is open, form or review, for Panels, and empties the input
    /// field for the next use.
    /// </summary>
    private void CloseRegistryCreate()
    {
        _registryCreate = null;
        _registryCreateProblem = null;
        ClosePage(page => page is Page.RegistryCreateForm or Page.RegistryCreateReview,
            Page.Panels);
        _field.Set("", 4096);
    }

    /// <summary>
    /// The order of checks matters. Direct keys and pass-through keys come first, then keymap
    /// commands that open Registry editors, then the pass-through list of panel commands. Anything
    /// left is refused with a status message and reported as handled.
    /// </summary>
    private bool RefuseRegistryPanelCommand(KeyChord key, string text)
    {
        // R re-reads the active listing and never writes.
        if (key == new KeyChord("R", KeyMods.None))
        {
            Active.Refresh();
            _status = "Reading this Registry key again; no values are changed.";
            return true;
        }
        // A opens the read-only preview, but only for rows that carry RegistryRowInfo; otherwise
        // the key continues through the later checks.
        if (key == new KeyChord("A", KeyMods.None) &&
            Active.TryGetFocused(out var inspected) &&
            inspected.Tag is RegistryRowInfo)
        {
            OpenRegistryEvidence(inspected);
            return true;
        }
        // Plain navigation keys and these letters go back to normal panel handling.
        if (key is { Mods: KeyMods.None, Key: "Escape" or "Up" or "Down" or "Home" or "End"
                     or "PageUp" or "PageDown" or "Enter" or "Space" or "Tab"
                     or "Insert" or "O" or "P" or "C" or "S" or "U" or "N" })
        {
            return false;
        }
        // Typed filter and selection characters also pass through when they arrive as text.
        if (TerminalInput.IsTypedText(key, text) && text is "+" or "-" or "*" or "/" or "[" or "]" or ".")
        {
            return false;
        }
        if (key.Mods == KeyMods.Control && key.Key is "Up" or "Down")
        {
            return false;
        }
        // F12 and Ctrl+J are not handled here and reach normal handling.
        if (key == new KeyChord("F12", KeyMods.None) || key == new KeyChord("J", KeyMods.Control))
        {
            return false;
        }
        // Commands are resolved in Panel context, so remapped keys still reach the Registry
        // editors below.
        var command = _keymap.Resolve(key, CommandContext.Panel);
        if (command == CommandIds.FileNewDirectory)
        {
            OpenRegistryCreateKey();
            return true;
        }
        // For the copy command, a focused value opens the value copy and a focused key opens the
        // key copy. A row of any other kind falls through to the later checks.
        if (command == CommandIds.FileCopy &&
            Active.TryGetFocused(out var copiedValue) &&
            copiedValue.Kind == EntryKind.RegistryValue)
        {
            OpenRegistryCopyValue();
            return true;
        }
        if (command == CommandIds.FileCopy &&
            Active.TryGetFocused(out var copiedKey) &&
            copiedKey.Kind == EntryKind.RegistryKey)
        {
            OpenRegistryCopyKey();
            return true;
        }
        // Plain T, or the command bound to a new evidence text file, opens the new-value editor
        // whatever row is focused.
        if (key == new KeyChord("T", KeyMods.None) || command == CommandIds.FileNewEvidenceTextFile)
        {
            OpenRegistryNewValue();
            return true;
        }
        if (command == CommandIds.FileEdit &&
            Active.TryGetFocused(out var edited) &&
            edited.Kind == EntryKind.RegistryValue)
        {
            OpenRegistryEditValue();
            return true;
        }
        if (command == CommandIds.FileRename &&
            Active.TryGetFocused(out var renamedValue) &&
            renamedValue.Kind == EntryKind.RegistryValue)
        {
            OpenRegistryRenameValue();
            return true;
        }
        if (command == CommandIds.FileRename &&
            Active.TryGetFocused(out var renamedKey) &&
            renamedKey.Kind == EntryKind.RegistryKey)
        {
            OpenRegistryRenameKey();
            return true;
        }
        // Both delete commands, ordinary and permanent, open the same Registry delete editor for
        // the focused kind.
        if ((command == CommandIds.FileDelete || command == CommandIds.FileDeletePermanent) &&
            Active.TryGetFocused(out var deletedValue) &&
            deletedValue.Kind == EntryKind.RegistryValue)
        {
            OpenRegistryDeleteValue();
            return true;
        }
        if ((command == CommandIds.FileDelete || command == CommandIds.FileDeletePermanent) &&
            Active.TryGetFocused(out var deletedKey) &&
            deletedKey.Kind == EntryKind.RegistryKey)
        {
            OpenRegistryDeleteKey();
            return true;
        }
        // These panel and tab commands keep their ordinary behaviour on Registry listings, so they
        // are passed through.
        if (command is CommandIds.PanelMark or CommandIds.PanelMarkAll or CommandIds.PanelMarkNone or
            CommandIds.PanelEqualize or CommandIds.PanelSwap or CommandIds.PanelToggleDetails or
            CommandIds.PanelSortName or CommandIds.PanelSortSize or CommandIds.PanelSortTime or
            CommandIds.PanelSortExtension or CommandIds.PanelSortUnsorted or
            CommandIds.FileUndo or CommandIds.TabNew or CommandIds.TabClose or
            CommandIds.TabNext or CommandIds.TabPrevious or CommandIds.TabOpenFolderInNewTab or
            CommandIds.PanelBack or CommandIds.PanelForward or
            CommandIds.PanelParent or CommandIds.CommandPalette or CommandIds.ContextMenu ||
            key == new KeyChord("C", KeyMods.None))
        {
            return false;
        }
        // Every other key is consumed. The message depends on whether the active location counts
        // as HKCU-writable.
        _status = RegistryHkcuWritable(Active.Location)
            ? "Registry file actions are unavailable. F5 copies one value to an HKCU TARGET key."
            : "Registry browsing is read-only here. Enter opens a key or value preview; Ctrl+L opens a Registry path.";
        return true;
    }

    /// <summary>
    /// Draws nothing without a draft. The TARGET preview appears only once a name has been typed,
    /// and the bottom three rows hold status, a job note and key hints.
    /// </summary>
    private void DrawRegistryCreateForm(TerminalFrame frame)
    {
        if (_registryCreate is not { } draft)
        {
            return;
        }
        frame.Put(0, 0, "=^.^=  REGISTRY / NEW HKCU KEY", emphasis: true,
            tone: FrameTone.Accent);
        frame.Put(1, 0, "VIEW  " + TerminalText.Evidence(
            WindowsRegistryProvider.ViewLabel(draft.Parent.Session)), tone: FrameTone.Target);
        // "PARENT  " takes 8 columns, so TailCell keeps the end of the path within the width less
        // 9.
        frame.Put(2, 0, "PARENT  " + TerminalText.TailCell(
            TerminalText.PathEvidence(draft.Parent.Path), _width - 9), tone: FrameTone.Target);
        frame.PutRule(3, 0, Math.Max(1, _width - 1));
        // FitKeys receives a long and a short wording of the same note, together with the width.
        frame.Put(5, 0, FitKeys(_width,
            "One empty subkey will be created. Existing keys and values stay as they are.",
            "Creates one empty subkey; existing keys and values stay."), limit: _width);
        PutField(frame, 7, "New key name > ", FrameTone.Target);
        if (FieldText.Length > 0)
        {
            // The preview uses the live field text, which may not yet be the draft's name.
            frame.Put(9, 0, "TARGET  " + TerminalText.TailCell(
                TerminalText.PathEvidence(draft.Parent.Path + "\\" + FieldText), _width - 9),
                limit: _width, tone: FrameTone.Target);
        }
        // The status row shows the stored problem first, then a stale listing warning, and only
        // otherwise the normal hint.
        if (_registryCreateProblem is { } problem)
        {
            frame.Put(_height - 3, 0, TerminalText.Evidence(problem),
                limit: _width, tone: FrameTone.Warning);
        }
        else if (!RegistryCreateCurrent(draft))
        {
            frame.Put(_height - 3, 0, "The listing changed; cancel and read the parent again.",
                tone: FrameTone.Warning);
        }
        else
        {
            frame.Put(_height - 3, 0, "Enter checks the target before the separate approval screen.",
                tone: FrameTone.Muted);
        }
        frame.Put(_height - 2, 0, "The job rechecks that the new key is absent before writing.",
            tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, "Enter Review   Esc Cancel", tone: FrameTone.Accent);
    }

    /// <summary>
    /// Shows the draft's name rather than the field text, because the review describes what Y will
    /// submit.
    /// </summary>
    private void DrawRegistryCreateReview(TerminalFrame frame)
    {
        if (_registryCreate is not { } draft)
        {
            return;
        }
        frame.Put(0, 0, "=^.^=  REGISTRY / REVIEW NEW KEY", emphasis: true,
            tone: FrameTone.Accent);
        frame.Put(1, 0, "VIEW  " + TerminalText.Evidence(
            WindowsRegistryProvider.ViewLabel(draft.Parent.Session)), tone: FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        var lines = new System.Collections.Generic.List<(string Text, FrameTone Tone)>
        {
            ("PARENT key  " + TerminalText.PathEvidence(draft.Parent.Path), FrameTone.Target),
            ("NEW KEY name  " + TerminalText.NameEvidence(draft.Name), FrameTone.Success),
            ("TARGET key  " + TerminalText.PathEvidence(draft.Parent.Path + "\\" + draft.Name),
                FrameTone.Target),
            ("", FrameTone.Default),
            ("SCOPE  One new empty HKCU key; no values or child keys.", FrameTone.Default),
            ("AUTHORITY  Current Windows account; no elevation or broker.", FrameTone.Muted),
            ("CONFLICT  Existing key refuses; it is never replaced.", FrameTone.Warning),
            ("OUTCOME  Job journal and guarded Undo if creation commits.", FrameTone.Muted)
        };
        // The scalar line is inserted right after the TARGET line, and only for names that
        // TerminalText flags as needing it.
        if (TerminalText.NeedsScalarEvidence(draft.Name))
        {
            lines.Insert(3, ("Name scalars  " + TerminalText.ScalarEvidence(draft.Name),
                FrameTone.Muted));
        }
        // The detail block spans from row 3 up to the status row at the height less 3.
        DrawDetails(frame, lines, 3, _height - 3);
        // Same status priority as the form: a stored problem, then staleness, then the approval
        // hint.
        if (_registryCreateProblem is { } problem)
        {
            frame.Put(_height - 3, 0, TerminalText.Evidence(problem), limit: _width,
                tone: FrameTone.Warning);
        }
        else if (!RegistryCreateCurrent(draft))
        {
            frame.Put(_height - 3, 0, "Listing changed; cancel and review again.",
                tone: FrameTone.Warning);
        }
        else
        {
            frame.Put(_height - 3, 0, "Y submits exactly this key; the job checks absence again.",
                tone: FrameTone.Success);
        }
        frame.Put(_height - 2, 0, "Up/Down PgUp/PgDn scroll; approval is a separate keypress.",
            tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, "Y Create key   Esc Edit name", tone: FrameTone.Accent);
    }
}
