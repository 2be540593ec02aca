/*
 * Drives the extra-data page and the Help overlay, and turns keys from the window host into
 * command keys. HiddenDataKey and DrawHiddenData share _hiddenView, _hiddenFocus and
 * _detailOffset: the key handler moves that state and the drawing reads it with _hiddenInventory
 * to show the list, one item's detail or the scope of the read. ShowHelpOverlay resets the Help
 * state (_helpOffset, _helpSearching, _helpFoundLine, _helpMessage), and FindInHelp then moves
 * through that state. ReviewPageActions and RemoteTransferPageActions build key lists whose
 * entries depend on the current review's kind and flags.
 */
using System.Globalization;
using LanteZo.Archives;
using LanteZo.Core;
using LanteZo.Core.Commands;
using LanteZo.Core.HiddenData;
using LanteZo.Core.Jobs;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Platform.Windows;
using LanteZo.Transfers;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>The extra-data page's keys: the list moves its focus, the detail views
    /// scroll, I switches between the scope and the list, R reads again.</summary>
    private void HiddenDataKey(KeyChord key)
    {
        // Any modifier makes the key do nothing here, so Ctrl+R or Shift+Down are ignored rather
        // than taken as R or Down.
        if (key.Mods != KeyMods.None) return;

        if (key.Key == "Escape")
        {
            // Escape steps back one level: from the item or scope view it returns to the list, and
            // only from the list does it leave the page.
            if (_hiddenView != HiddenView.List)
            {
                _hiddenView = HiddenView.List;
                _detailOffset = 0;
                return;
            }
            // CancelHiddenData runs before the page switches back to Properties.
            CancelHiddenData();
            _page = Page.Properties;
            return;
        }
        if (key.Key == "R")
        {
            RefreshHiddenData();
            return;
        }
        if (key.Key == "I" && _hiddenInventory is not null)
        {
            _hiddenView = _hiddenView == HiddenView.Scope ? HiddenView.List : HiddenView.Scope;
            _detailOffset = 0;
            return;
        }

        var inventory = _hiddenInventory;
        // Without an inventory there is nothing to scroll or focus, so the remaining keys are
        // ignored while the read is pending or has failed.
        if (inventory is null) return;

        if (_hiddenView != HiddenView.List)
        {
            // Six rows are left out of a detail page, with at least one line kept. For example, a
            // height of 30 scrolls 24 lines per page. Down and PageDown have no upper bound here,
            // and End uses int.MaxValue as the furthest offset.
            var detailPage = Math.Max(1, _height - 6);
            switch (key.Key)
            {
                case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); break;
                case "Down": _detailOffset++; break;
                case "PageUp": _detailOffset = Math.Max(0, _detailOffset - detailPage); break;
                case "PageDown": _detailOffset += detailPage; break;
                case "Home": _detailOffset = 0; break;
                case "End": _detailOffset = int.MaxValue; break;
            }
            return;
        }

        // Enter opens the item view only when there is an item to show.
        if (key.Key == "Enter" && inventory.Items.Length > 0)
        {
            _hiddenView = HiddenView.Item;
            _detailOffset = 0;
            return;
        }

        // With no items, last is 0, so every key leaves the focus at 0. The list page of height -
        // 8 equals the visible row count used when drawing the list.
        var last = Math.Max(0, inventory.Items.Length - 1);
        var listPage = Math.Max(1, _height - 8);
        // For example, with 10 items, height 12 and focus 3, listPage is 4, so PageDown gives
        // min(9, 7) = 7 and End gives 9. Keys not listed keep the focus.
        _hiddenFocus = key.Key switch
        {
            "Up" => Math.Max(0, _hiddenFocus - 1),
            "Down" => Math.Min(last, _hiddenFocus + 1),
            "PageUp" => Math.Max(0, _hiddenFocus - listPage),
            "PageDown" => Math.Min(last, _hiddenFocus + listPage),
            "Home" => 0,
            "End" => last,
            _ => _hiddenFocus,
        };
    }

    /// <summary>The extra data of one item: its names and sizes, the exact focused name, or
    /// the scope of what was read. No value is ever read.</summary>
    private void DrawHiddenData(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  EXTRA DATA / NAMES + SIZES", true, null, FrameTone.Accent);
        // The path is cut to its tail so it fits the width, and a null path shows as empty.
        frame.Put(1, 0, TerminalText.TailCell(TerminalText.PathEvidence(_hiddenPath ?? ""), _width), false, _width, FrameTone.Target);

        var inventory = _hiddenInventory;
        if (inventory is null)
        {
            // With no inventory, the screen shows either the recorded problem in the warning tone
            // or a muted "reading" line while no problem is set.
            frame.Put(3, 0,
                _hiddenProblem is { } problem ? TerminalText.Evidence(problem) : "Reading names and sizes from the local object…",
                false, _width, _hiddenProblem == null ? FrameTone.Muted : FrameTone.Warning);
            frame.Put(_height - 1, 0, "R Retry   Esc Properties", false, null, FrameTone.Accent);
            return;
        }

        // The summary tone is Success only when the inventory is complete, whatever the count
        // says.
        var summary = HiddenCount(inventory) + "  ·  " + (inventory.BoundToObject ? "held current item" : "path-only view");
        frame.Put(2, 0, summary, false, _width, inventory.IsComplete ? FrameTone.Success : FrameTone.Warning);

        if (_hiddenView == HiddenView.Scope)
        {
            var lines = new List<(string, FrameTone)>
            {
                ("Acquired  " + inventory.ObservedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture), FrameTone.Muted),
                ("Source  " + TerminalText.Evidence(inventory.Source), FrameTone.Muted),
                ("No supplementary values were read for this view.", FrameTone.Target),
            };
            lines.AddRange(inventory.DescriptionLines.Select(line => (TerminalText.Evidence(line), FrameTone.Default)));
            if (inventory.Notice is { } notice)
            {
                lines.Add((TerminalText.Evidence(notice), FrameTone.Warning));
            }
            DrawDetails(frame, lines, 4, _height - 2);
        }
        else if (_hiddenView == HiddenView.Item && inventory.Items.Length > 0)
        {
            // The focus is clamped again here, so a focus left over from an earlier, longer
            // inventory cannot index past the end.
            var item = inventory.Items[Math.Clamp(_hiddenFocus, 0, inventory.Items.Length - 1)];
            var lines = new List<(string, FrameTone)>
            {
                ("Exact name  " + TerminalText.NameEvidence(item.Name, false, false), FrameTone.Target),
                ("Kind  " + item.KindText, FrameTone.Default),
                ("Size  " + (item.Size < 0 ? "unknown" : UiCount(item.Size) + " bytes"), FrameTone.Default),
            };
            if (item.Namespace is { } itemNamespace)
            {
                lines.Add(("Namespace  " + TerminalText.Evidence(itemNamespace), FrameTone.Default));
            }
            if (item.Role != HiddenMetadataRole.None)
            {
                lines.Add(("Role  " + TerminalText.Evidence(item.Role.ToString()), FrameTone.Warning));
            }
            lines.Add(("Names and sizes only. No value was read, copied or changed.", FrameTone.Muted));
            DrawDetails(frame, lines, 4, _height - 2);
        }
        else
        {
            frame.Put(4, 0, "       Bytes  Kind  Name", false, null, FrameTone.Muted);
            var visible = Math.Max(1, _height - 8);
            if (inventory.Items.Length == 0)
            {
                frame.Put(6, 0,
                    inventory.IsComplete ? "No extra data visible to this account." : "No names in this view; I explains the scope.",
                    false, null, FrameTone.Muted);
            }
            // This keeps the focus near the middle of the window. With 50 items and 10 visible
            // rows, focus 30 gives first = 25 (rows 25–34), focus 2 clamps to 0, and focus 48
            // clamps to 40, the last full window.
            var first = Math.Clamp(_hiddenFocus - visible / 2, 0, Math.Max(0, inventory.Items.Length - visible));
            for (var i = first; i < Math.Min(inventory.Items.Length, first + visible); i++)
            {
                var item = inventory.Items[i];
                var size = item.Size < 0 ? "?" : TerminalText.Bytes(item.Size);
                // Any kind other than an alternate stream or a resource fork is shown as xattr.
                var kind = item.Kind switch
                {
                    HiddenKind.AlternateStream => "stream",
                    HiddenKind.ResourceFork => "fork",
                    _ => "xattr",
                };
                var focused = i == _hiddenFocus;
                frame.Put(5 + i - first, 0,
                    (focused ? "> " : "  ") + $"{size,10}  {kind,-6} " + TerminalText.Evidence(item.Name),
                    focused, _width,
                    item.Role is HiddenMetadataRole.Provenance or HiddenMetadataRole.Security ? FrameTone.Warning : FrameTone.Default);
            }
            frame.Put(_height - 2, 0, "No values read  ·  Enter shows the exact focused name", false, _width, FrameTone.Muted);
        }

        // Longer and shorter spellings of the key bar are passed to FitKeys with the width. The
        // list and the detail views each get their own set.
        var keys = _hiddenView == HiddenView.List
            ? FitKeys(_width, [
                "Up/Down PgUp/PgDn Focus  Enter Exact name  I Scope  R Read again  Esc Properties",
                "Up/Down Focus  Enter Name  I Scope  R Again  Esc Properties",
            ])
            : FitKeys(_width, [
                "Up/Down PgUp/PgDn Scroll  I Scope/List  R Read again  Esc List",
                "Up/Down PgUp/PgDn Scroll  I Scope/List  R Again  Esc List",
                "Up/Down Scroll  I Scope/List  R Again  Esc List",
            ]);
        frame.Put(_height - 1, 0, keys, false, null, FrameTone.Accent);
    }

    /// <summary>How many extra items the inventory holds, or why that is not known.</summary>
    private static string HiddenCount(HiddenInventory inventory)
    {
        // The order of precedence is: an exact count, then a lower bound, then denied, failed,
        // changed, and finally all-unavailable. For example, ExactCount 1 gives "1 extra item",
        // and no exact count with LowerBound 3 gives UiCount(3) followed by "+ extra items".
        if (inventory.ExactCount is { } exact)
        {
            return exact switch
            {
                0 => "No extra items",
                1 => "1 extra item",
                _ => UiCount(exact) + " extra items",
            };
        }
        if (inventory.LowerBound > 0)
        {
            return UiCount(inventory.LowerBound) + "+ extra items";
        }
        // An access-denied category wins over a failed or changed one, because it is checked
        // first.
        if (inventory.Categories.Any(category => category.State == HiddenInventoryState.AccessDenied))
        {
            return "No access to extra data";
        }
        if (inventory.Categories.Any(category => category.State == HiddenInventoryState.Failed))
        {
            return "Extra-data read failed";
        }
        if (inventory.Categories.Any(category => category.State == HiddenInventoryState.Changed))
        {
            return "Extra data changed during read";
        }
        // The Length check matters because All is true on an empty list. With no categories, the
        // result is "not fully inspected" instead of "unavailable".
        if (inventory.Categories.Length > 0
            && inventory.Categories.All(category => category.State is HiddenInventoryState.NotSupported or HiddenInventoryState.Unavailable))
        {
            return "Extra data unavailable";
        }
        return "Extra data not fully inspected";
    }

    /// <summary>The window host. Unless one was set, it is found on first use and found
    /// again whenever the terminal's kitty keyboard mode has changed.</summary>
    internal TerminalHost Host
    {
        get
        {
            // The host is looked up again when none has been set from outside and either none is
            // held yet or the kitty keyboard mode differs from the one it was found under. Once
            // the setter has run, it is never replaced here.
            if (!_hostSet && (_host == null || _hostKitty != TerminalInput.KittyKeyboard))
            {
                _hostKitty = TerminalInput.KittyKeyboard;
                _host = TerminalHost.Current(_hostKitty);
            }
            return _host;
        }
        set
        {
            _host = value;
            _hostSet = true;
        }
    }

    private void OpenHelpPage()
    {
        // When Help is already the visible page, nothing is pushed, so Help does not stack on top
        // of itself.
        if (VisiblePage == Page.Help) return;
        ShowHelpOverlay();
    }

    private void ShowHelpOverlay()
    {
        _helpOffset = 0;
        // The section is chosen from the page that is visible before the push, so it matches the
        // page Help was opened from.
        _helpOpenAt = HelpSectionFor(VisiblePage);
        _helpSearching = false;
        _helpMessage = null;
        _helpFoundLine = -1;
        PushOverlay(Page.Help);
    }

    /// <summary>The Help section that explains the page a reader opened Help from.</summary>
    private static string? HelpSectionFor(Page page) => page switch
    {
        Page.DiskUsage or Page.DiskUsageExportPath or Page.DiskUsageExportReview or Page.DiskUsageExporting
            => "DISK USAGE",
        Page.Viewer or Page.ViewerSearch or Page.ViewerGoTo => "VIEWER",
        Page.SearchForm or Page.SearchResults => "FIND FILES",
        Page.BulkRename => "BULK RENAME",
        Page.LinkReview => "QUICK VIEW AND LINKS",
        Page.CompareForm or Page.Comparing or Page.SyncReview => "COMPARE DIRECTORIES",
        Page.FileDiff => "COMPARE FILES",
        Page.Checksums => "CHECKSUMS",
        Page.Capturing or Page.Review or Page.ExtractReview or Page.PackReview
            or Page.RemoteTransferReview => "REVIEWED TRANSFERS",
        Page.DeleteReview => OperatingSystem.IsWindows() ? "RECYCLE BIN / DELETE" : "TRASH / DELETE",
        Page.CreateItem => "CREATE FOLDER / EMPTY FILE",
        Page.UndoReview => "UNDO",
        Page.Operations or Page.OperationDetail or Page.Decision or Page.Interrupted
            or Page.CleanupConfirm => "OPERATIONS & RECOVERY",
        Page.ArchiveRecovery or Page.ArchiveOpening or Page.ArchivePassword => "ARCHIVES",
        Page.ArchiveEdit or Page.ArchiveFolder or Page.ArchiveDelete or Page.ArchiveAdd => "ARCHIVES",
        Page.RecoveryEvidence or Page.RecoverySearch or Page.DeviceScanReview => "DISK-IMAGE RECOVERY",
        Page.WorkingSets or Page.RemotePrompt or Page.RemoteMutationReview or Page.RemoteEdit => "REMOTE FOLDERS",
        Page.RetainedEdits => "EDITOR & SHELL",
        Page.Filter or Page.MarkMask or Page.PanelFind or Page.Location => "PROMPTS",
        Page.Properties or Page.HiddenData or Page.PermissionInspect or Page.PosixAclInspect
            or Page.DarwinAclInspect or Page.Actions or Page.HexEdit or Page.HexRecoveryList => "INSPECT & ACT",
        _ => "PANELS",
    };

    private void FindInHelp(bool forward, bool inclusive = false)
    {
        var pattern = _helpPattern;
        if (pattern is not { Length: > 0 })
        {
            _helpMessage = "Press / to find text in this Help.";
            return;
        }

        // _helpParagraphs is expected to be filled before a search runs.
        var paragraphs = _helpParagraphs!;
        // The anchor is the first paragraph (searching backward, the last) at or past the current
        // offset. A non-inclusive search skips the paragraph on the current line unless
        // _helpSearching is set, so repeating a search moves past the current hit.
        var anchor = forward
            ? Array.FindIndex(paragraphs, p => inclusive
                ? p.Line >= _helpOffset
                : p.Line > _helpOffset || (p.Line == _helpOffset && _helpSearching))
            : Array.FindLastIndex(paragraphs, p => inclusive
                ? p.Line <= _helpOffset
                : p.Line < _helpOffset || (p.Line == _helpOffset && _helpSearching));
        if (anchor < 0)
        {
            // No hit that way: the search continues at the other end.
            anchor = forward ? 0 : paragraphs.Length - 1;
        }
        // Each paragraph is visited once, starting at the anchor and wrapping around. For example,
        // with 5 paragraphs and anchor 3, a forward search visits 3, 4, 0, 1, 2, and a hit at 1
        // counts as wrapped because 1 < 3. With no paragraphs the loop does not run and the
        // not-found message follows.
        for (var i = 0; i < paragraphs.Length; i++)
        {
            var index = forward
                ? (anchor + i) % paragraphs.Length
                : (anchor - i + paragraphs.Length) % paragraphs.Length;
            if (!HelpParagraphMatches(index))
            {
                continue;
            }
            var wrapped = forward ? index < anchor : index > anchor;
            // The offset and the found line are set together, so the view scrolls to the hit and
            // the hit can be marked.
            _helpOffset = _helpFoundLine = paragraphs[index].Line;
            // The n and N hints follow the direction of the original search, so n always repeats
            // that direction.
            _helpMessage =
                $"Found {TerminalText.Evidence(pattern)}{(wrapped ? ", from the other end" : "")}." +
                (_helpSearchBackward ? "  n previous  N next" : "  n next  N previous");
            return;
        }
        // A failed search clears the found line but leaves the offset where it was.
        _helpFoundLine = -1;
        _helpMessage = $"Not in this Help: {TerminalText.Evidence(pattern)}";
    }

    private string HostText(string text) => Host.Advertise(text);

    /// <summary>
    /// Brings a key the window host delivered into the vocabulary commands are bound by.
    /// An Alt that arrives with a digit or a letter is noted on the host. Alt+digit is the
    /// function key of that number (Alt+0 is F10), <paramref name="text"/> nulled so a field
    /// keeps no digit. Where the host has taken Home, Ctrl+Home, Ctrl+End, Ctrl+PageUp and
    /// Ctrl+PageDown are spelled as the plain keys.
    /// </summary>
    private KeyChord FromHost(KeyChord key, ref string? text)
    {
        // Both a bare digit ("5") and the D-prefixed form ("D5") are read as a digit.
        var digit = key.Key.Length == 1 && char.IsAsciiDigit(key.Key[0])
            ? key.Key[0]
            : key.Key.Length == 2 && key.Key[0] == 'D' && char.IsAsciiDigit(key.Key[1])
                ? key.Key[1]
                : (char?)null;
        if ((key.Mods & KeyMods.Alt) != 0 && (digit is not null || key.Key.Length == 1 && char.IsAsciiLetter(key.Key[0])))
        {
            // Alt is noted for any Alt chord with a digit or a letter, including chords with more
            // modifiers.
            Host.AltArrived = true;
        }
        // Only Alt on its own maps a digit to a function key, so Alt+3 becomes F3 and Alt+0
        // becomes F10, while Ctrl+Alt+3 passes through unchanged.
        if (key.Mods == KeyMods.Alt && digit is { } letter)
        {
            text = null;
            return new KeyChord(letter == '0' ? "F10" : "F" + letter, KeyMods.None);
        }
        // The Ctrl modifier is dropped only when the host has taken Home. Ctrl+Home then arrives
        // as Home, and Ctrl+End, Ctrl+PageUp and Ctrl+PageDown as their plain keys.
        var taken = Host.IsTaken("Home")
            && key.Mods == KeyMods.Ctrl
            && key.Key is "Home" or "End" or "PageUp" or "PageDown";
        if (taken)
        {
            return new KeyChord(key.Key, KeyMods.None);
        }
        return key;
    }

    /// <summary>The screens where <c>?</c> opens Help, as no text field there takes the
    /// character.</summary>
    private bool QuestionMarkOpensHelp(Page page)
        => page is Page.Panels or Page.Sort or Page.Operations or Page.OperationDetail
            or Page.Interrupted or Page.HexRecoveryList or Page.SearchResults or Page.Checksums
            or Page.FileDiff or Page.DiskUsage or Page.RetainedEdits
            || page == Page.WorkingSets && _workingSetMode is WorkingSetMode.List or WorkingSetMode.Detail;

    /// <summary>
    /// The page's own commands with the keys that stand for them, for the key bar and for
    /// Help's lookup.
    /// </summary>
    private IReadOnlyList<(string Name, string Label, KeyChord Key)>? PageActions(Page page) => page switch
    {
        Page.Review => ReviewPageActions(),
        Page.RemoteTransferReview => RemoteTransferPageActions(),
        Page.ArchiveEdit or Page.RemoteEdit => [
            ("Enter", "Edit, or review the commit", new KeyChord("Enter", KeyMods.None)),
            ("F4", "Open the editor", new KeyChord("F4", KeyMods.None)),
            ("F5", "Save a separate copy", new KeyChord("F5", KeyMods.None)),
            ("F8", "Review discarding the private copy", new KeyChord("F8", KeyMods.None)),
            ("Esc", "Keep the edit and leave", new KeyChord("Escape", KeyMods.None)),
        ],
        _ => null,
    };

    /// <summary>The copy review's own keys: the destination switches only outside the
    /// duplicate and rename reviews, verification and rate limit only for a copy.</summary>
    private List<(string Name, string Label, KeyChord Key)> ReviewPageActions()
    {
        // A local helper that builds a key with no modifiers.
        KeyChord Plain(string name) => new(name, KeyMods.None);

        // Destination, name, hidden-mark and root-mapping keys are left out during the duplicate
        // and rename reviews. Verification and rate limit depend only on the job being a copy.
        var visible = !_duplicateReview && !_renameReview;
        var copy = _transferKind == JobKind.Copy;
        var actions = new List<(string Name, string Label, KeyChord Key)>();
        if (visible)
        {
            actions.Add(("F2", "Destination mode: into folder or choose", Plain("F2")));
            actions.Add(("F3", "Use the exact name typed", Plain("F3")));
            actions.Add(("F4", "Include hidden marks or leave them out", Plain("F4")));
            // F5 is offered only for a copy whose draft source is a result set.
            if (copy && _draft is { SourceLocation: var source } && ResultSetProvider.IsResultSet(source))
            {
                actions.Add(("F5", "Result folders: flat names or relative paths", Plain("F5")));
            }
        }
        if (copy)
        {
            actions.Add(("F6", "Verification after copying", Plain("F6")));
            actions.Add(("F7", "Rate limit", Plain("F7")));
        }
        if (visible)
        {
            actions.Add(("Alt+Left", "The previous root's mapping", new KeyChord("Left", KeyMods.Alt)));
            actions.Add(("Alt+Right", "The next root's mapping", new KeyChord("Right", KeyMods.Alt)));
        }
        // Enter, F9 and Esc are always added, and always last, whatever the review state.
        actions.Add(("Enter", "Start", Plain("Enter")));
        actions.Add(("F9", "Queue", Plain("F9")));
        actions.Add(("Esc", "Cancel", Plain("Escape")));
        return actions;
    }

    /// <summary>The remote-transfer review's own keys: the conflict rule and verification
    /// only for a copy, the hidden-marks switch only where some roots are hidden.</summary>
    private List<(string Name, string Label, KeyChord Key)> RemoteTransferPageActions()
    {
        KeyChord Plain(string name) => new(name, KeyMods.None);

        // When no remote transfer is held, the review is treated as a copy, so the copy-only keys
        // appear.
        var copy = _remoteTransfer is not { Kind: var kind } || kind == JobKind.Copy;
        var actions = new List<(string Name, string Label, KeyChord Key)>();
        if (copy)
        {
            actions.Add(("F2", "Conflict rule", Plain("F2")));
        }
        actions.Add(("F3", "Every root's source and destination", Plain("F3")));
        // F4 is offered only when some roots are not visible, that is when there are more roots
        // than visible roots.
        if (_remoteTransfer is { Roots: var roots, VisibleRoots: var visible } && roots.Length > visible)
        {
            actions.Add(("F4", "Include hidden marks or leave them out", Plain("F4")));
        }
        if (copy)
        {
            actions.Add(("F6", "Verification after the transfer", Plain("F6")));
        }
        // Start, queue and cancel are always listed, after the conditional keys.
        actions.Add(("Enter", "Start", Plain("Enter")));
        actions.Add(("F9", "Queue", Plain("F9")));
        actions.Add(("Esc", "Cancel", Plain("Escape")));
        return actions;
    }
}
