using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using System.Collections.Immutable;

namespace LanteZo.App.Views;

/// <summary>
/// One disk-space window holding a tab per analysis. Analysing again opens another tab, never
/// this window; closing asks before discarding a tab, and figures survive switching tabs.
/// </summary>
public sealed partial class DiskSpaceWindow : Window
{
    private async Task ConfirmCloseAsync()
    {
        // Marks the close question as open for the duration of the dialog. The finally block
        // clears it even if the dialog throws.
        _askingClose = true;
        try
        {
            if (await _dialogs.ConfirmAsync(
                    "Close Disk usage?",
                    "Stop active scans and discard temporary analyses, comparisons and unsaved review references?",
                    "Stop and close", destructive: true, cancelLabel: "Keep open"))
            {
                // Set before Close(), so CloseTabAsync stops removing tabs once the whole window
                // is going.
                _forceClose = true;
                Close();
            }
        }
        finally { _askingClose = false; }
    }

    private Control TabHeader(string label)
    {
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        var close = new Button
        {
            Content = "\u2715",
            Padding = new Thickness(0),
            MinHeight = 24, MinWidth = 24,
            Margin = new Thickness(6, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new(0)
        };
        // The label is part of the name, so screen readers can tell one tab's close button from
        // another's.
        AutomationProperties.SetName(close, "Close " + label);
        ToolTip.SetTip(close, new Controls.RichTip("Close " + label, null,
            "Close this tab. Active work and results ask first; other tabs stay open. Esc closes the tab shown."));
        close.Click += (_, _) =>
        {
            // Each tab's own button, read here rather than at build time: a tab's index
            // changes as other tabs close.
            var tab = close.FindAncestorOfType<TabItem>();
            // _items and _sessions run in parallel, so the tab's position in one indexes the
            // other.
            int index = tab is null ? -1 : _items.IndexOf(tab);
            if (index >= 0 && index < _sessions.Count) _ = CloseTabAsync(_sessions[index]);
        };
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { text, close } };
    }
    private static Button StripButton(string content, string name, string help, Action action)
    {
        var b = ActionButton(content, action, help);
        b.MinHeight = 32; b.Padding = new(8, 2);
        b.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetName(b, name);
        return b;
    }
    private async Task CloseTabAsync(IAnalysisSessionView? target = null, bool byKey = false)
    {
        // Without a target, the shown tab closes.
        int index = target is null ? _tabs.SelectedIndex : _sessions.IndexOf(target);
        if (index < 0 || index >= _sessions.Count) return;
        var view = _sessions[index];
        // A header that is not text falls back to a generic name.
        string name = _items[index].Header as string ?? (view.IsComparison ? "comparison" : "analysis");
        string others = _sessions.Count > 1 ? " Other tabs stay open." : "";
        string title = "Close " + name + "?";
        if (view.HasTemporaryWork)
        {
            if (!await _dialogs.ConfirmAsync(title,
                (!view.IsComparison
                ? "Stop this metadata scan and discard its temporary results and unsaved review references?"
                : "Discard these temporary comparison observations and display settings? Any independently saved files are unchanged.") + others,
                view.IsComparison ? "Discard comparison" : "Stop and close", destructive: true, cancelLabel: "Keep open")) return;
        }
        // With nothing temporary at stake, a tab closed by key asks only when it shows
        // results; a form with typed locations or exclusions always asks.
        else if (byKey && view.HoldsResults && !await _dialogs.ConfirmAsync(title,
            (view.IsComparison ? "This comparison and its display settings are saved, so closing the tab discards nothing." : "This tab holds no temporary results or unsaved review references, so closing it discards nothing.") + others,
            "Close tab", destructive: false, cancelLabel: "Keep open")) return;
        else if (view.HasTypedSetup && !await _dialogs.ConfirmAsync(title,
            TypedSetupQuestion + others, "Discard and close", destructive: true,
            cancelLabel: "Keep open")) return;
        // Look the tab up again after the dialogs: other tabs may have closed while one was open,
        // which shifts indexes. Once a close of the whole window was forced meanwhile, nothing is
        // removed here.
        if (_forceClose || (index = _sessions.IndexOf(view)) < 0) return;
        // Captured before removal, so the shown tab can be kept when another tab closes.
        var previous = _tabs.SelectedItem as TabItem;
        // The view is disposed before it leaves the lists, while its index still pairs _sessions
        // with _items.
        view.Dispose();
        _sessions.RemoveAt(index);
        _items.RemoveAt(index);
        // A fresh array is assigned, so the switcher rebinds to the new list.
        _tabs.ItemsSource = _items.ToArray();
        RefreshIndexedCloseNotice();
        if (_items.Count > 0)
        {
            // Keep the shown tab when another one closed; otherwise show the neighbour.
            if (previous is not null && _items.Contains(previous)) _tabs.SelectedItem = previous;
            else _tabs.SelectedIndex = Math.Min(index, _items.Count - 1);
            if (byKey) FocusShownTab();
        }
        else if (!_closed)
        {
            // With a preparation still running, the window stays open. CloseIfLeftEmpty closes it
            // later, once the count reaches 0.
            if (_pendingIndexed == 0) Close();
            else _closeWhenEmpty = true;
        }
    }
    private void CloseIfLeftEmpty()
    {
        if (!_closeWhenEmpty || _closed || _pendingIndexed != 0) return;
        _closeWhenEmpty = false;
        // The posted callback checks again, since a tab may be added or a preparation started
        // before it runs.
        if (_sessions.Count == 0) Dispatcher.UIThread.Post(() =>
        {
            if (!_closed && _sessions.Count == 0 && _pendingIndexed == 0) Close();
        });
    }
    public void ForceClose() { _forceClose = true; Close(); }
    public void ExplainSessionLimit()
    {
        // The admission message names the limit of whichever resource is full.
        _notice.Text = _admissionPool.Refusal;
        // The notice stays visible until something else hides it.
        _notice.IsVisible = true;
    }

    /// <summary>A Button with a help tip that shows also while the button is disabled.</summary>
    private static Button ActionButton(string text, Action action, string help)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => action();
        ToolTip.SetTip(button, new Controls.RichTip(text, null, help));
        AutomationProperties.SetHelpText(button, help);
        // The tip also explains why the button is disabled.
        ToolTip.SetShowOnDisabled(button, true);
        return button;
    }

    /// <summary>A tab's name: its scope, followed by its role in parentheses when it has one.</summary>
    private static string TabName(IAnalysisSessionView view, string? role)
    {
        // A role passed by the caller replaces the one the view reports.
        var (scope, ownerRole) = view.TabScope;
        role ??= ownerRole;
        return role is null ? scope : scope + " (" + role + ")";
    }

    /// <summary>
    /// Other origins give a tab no role.
    /// </summary>
    private static string? OriginRole(AnalysisOrigin origin) => origin switch
    {
        AnalysisOrigin.Saved => "saved",
        AnalysisOrigin.Imported => "imported",
        _ => null
    };

    /// <summary>The name a tab wears: its first location, shortened, and how many more
    /// locations it covers.</summary>
    internal static string TabScopeName(IReadOnlyList<RootBinding> roots)
    {
        // With no locations yet, the tab is "New analysis".
        if (roots.Count == 0) return "New analysis";
        string first = AnalysisNames.Display(ViewModels.DiskSpaceViewModel.WithoutLongPathPrefix(roots[0].Label), 40, false);
        // Example: three roots show as "C:\Data + 2 more", the first label cut to 40 characters.
        return roots.Count == 1 ? first : first + " + " + (roots.Count - 1).ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " more";
    }

    /// <summary>Numbers a name another tab already wears, continuing from the last number
    /// given to that name.</summary>
    private string UniqueTabName(string name, TabItem? self)
    {
        // The tab being renamed is skipped, so its own header never counts as taken.
        bool taken(string candidate) => _items.Any(t => !ReferenceEquals(t, self) && (t.Header as string) == candidate);
        if (!taken(name)) return name;
        // Numbering continues from the last number handed out for this name and starts at 2.
        // Example: "Docs" and "Docs (2)" are open and the record says 2, so the next tab gets
        // "Docs (3)". If "Docs (2)" closes, a later tab still gets "Docs (4)" rather than reusing
        // 2.
        int n = Math.Max(2, (_tabNumbers.TryGetValue(name, out int seen) ? seen : 1) + 1);
        while (taken(name + " (" + n + ")")) n++;
        _tabNumbers[name] = n;
        return name + " (" + n + ")";
    }

    /// <summary>Shows the last tab that covers these locations instead of creating a
    /// duplicate; false when none does.</summary>
    internal bool SelectSessionOf(IReadOnlyList<string> roots)
    {
        // The last match is the most recently added tab for these locations.
        int match = _sessions.FindLastIndex(view => view.ShowsLocations(roots));
        if (match < 0) return false;
        _tabs.SelectedIndex = match;
        return true;
    }

    // The tab wears the comparison's own names once the views are back.
    private void RefreshTabName(IAnalysisSessionView view)
    {
        int index = _sessions.IndexOf(view);
        if (index < 0 || index >= _items.Count || _items[index] is not AnalysisTabItem tab) return;
        string name = TabName(view, tab.Role);
        // A header that already starts with this name keeps its suffix, and one that wears this
        // name with the number UniqueTabName gave it keeps that number.
        if (tab.Header is string current && (current == name || current.StartsWith(name + " · ", StringComparison.Ordinal)
            || current.Length > name.Length + 3 && current.StartsWith(name + " (", StringComparison.Ordinal) && current[^1] == ')'
                && int.TryParse(current.AsSpan(name.Length + 2, current.Length - name.Length - 3), out _)))
            return;
        string unique = UniqueTabName(name, tab);
        tab.Header = unique;
        AutomationProperties.SetName(tab, unique);
    }
    /// <summary>One announcement line for the marked entries and the review basket.</summary>
    internal static string SelectionCounts(int marked, int basket) =>
        $"{marked:N0} marked · {basket:N0} in review basket.";
    /// <summary>One announcement for any copy, so every button words it the same way.</summary>
    internal static string CopiedMessage(string what) => "Copied " + what + " to the clipboard.";
    /// <summary>Notes for the row that sums entries too small to draw on their own.</summary>
    internal static string OtherBucketNotes(int count)
        => count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " " + (count == 1 ? "entry" : "entries")
           + " of this folder, each too small to draw on its own, summed in the chart. This is no file or folder: Enter or a double-click shows the entries in the chart and the table, and Mark current members marks these entries only.";

    private async Task BindCurrentSourceAsync(
        AppServices services, RecordedSourceChoice recorded, Action<string> status, CancellationToken lifetime)
    {
        // _choosingCurrentSource keeps a second pick from starting while one is in progress.
        if (_closed || _choosingCurrentSource || _dialogs.IsOpen || lifetime.IsCancellationRequested) return;
        if (!CanAddSession) { ExplainSessionLimit(); return; }
        // Cancels when either the caller's lifetime or the window's indexed lifetime ends.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime, _indexedLifetime.Token);
        AnalysisSessionAdmission.Slot? admission = null;
        DiskSpaceViewModel? pendingModel = null;
        bool preparing = false;
        _choosingCurrentSource = true;
        try
        {
            // Admission is checked again here and after the pick: the pick can take long
            // enough for another analysis to take the last session slot.
            string? full = AnalysisAdmission.Refusal();
            if (full is not null) throw new InvalidOperationException(full);
            IReadOnlyList<IStorageItem> picked = recorded.Kind == AnalysisKind.Folder
                ? await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose the current folder", AllowMultiple = false })
                : await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Choose the current file", AllowMultiple = false });
            using var _ = new PickedStorageItems(picked);
            // A cancelled picker returns no items and ends quietly.
            if (picked.Count != 1) return;
            cancel.Token.ThrowIfCancellationRequested();
            // Items without a local path, such as those of a remote provider, are refused.
            string path = picked[0].TryGetLocalPath() ?? throw new NotSupportedException("Choose a directly accessible local file or folder.");
            ValidateCurrentSourceChoice(path);
            // Network locations are refused: only local disks are read here.
            if (await AnalysisIo.Run(services.Io, (AnalysisIoDevices)PathUtil.GetDeviceKey(path), token => PathUtil.IsOnNetwork(path), cancel.Token))
                throw new NotSupportedException("Choose a file or folder on a local disk.");
            cancel.Token.ThrowIfCancellationRequested();
            // Check again after the picker and the network probe, since both await. Past this
            // check, _pendingIndexed counts preparations in flight. The first one creates a fresh
            // _indexedIdle, and the finally block completes it when the count returns to 0.
            if (!CanAddSession) { ExplainSessionLimit(); return; }
            // Hold one session slot for preparation and close it as soon as it fails or
            // the resulting model is disposed; once the tab exists, the tab owns it.
            admission = _admissionPool.Acquire(); preparing = true; _pendingIndexed++; if (_pendingIndexed == 1) _indexedIdle = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The model has no tab yet to show its status in, so the caller's status line says it.
            status("Checking the current item for review…");
            var model = pendingModel = DiskSpaceViewModel.ForCurrentSource(services, recorded.Kind);
            await model.StartReviewedCurrentSourceAsync(path, async (resolved, token) =>
            {
                // When the user declines, the model stays pending and is disposed in the finally
                // block.
                if (!await ReviewCurrentSourceAsync(_dialogs, recorded.Name, path, token, resolved)) return false;
                token.ThrowIfCancellationRequested();
                // From here the new tab owns the slot and the model.
                var slot = admission;
                admission = null;
                AddReservedSession(model, [resolved], slot);
                pendingModel = null;
                return true;
            }, cancel.Token);
            // The status line is used only when no tab was made, since the tab then shows its own
            // status.
            if (pendingModel is not null && !_closed && !cancel.IsCancellationRequested)
                status(model.Status);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            // Messages are shortened to 400 characters for the status line.
            if (!_closed && !cancel.IsCancellationRequested)
                status(AnalysisNames.Display(exception.Message, 400, false));
        }
        finally
        {
            // A model that never became a tab is disposed here, and the slot closes after it.
            try
            {
                pendingModel?.Dispose();
                var closing = pendingModel?.CloseCompletion ?? Task.CompletedTask;
                // The slot closes only after the model's own close has finished, so a new session
                // cannot start while this one is still shutting down.
                if (admission is not null) await admission.CloseAfterAsync(closing);
                else await closing;
            }
            catch (Exception failure)
            {
                RecordIndexedCloseFailure(failure);
            }
            finally
            {
                _choosingCurrentSource = false;
                // preparing turns true only once _pendingIndexed was raised, so the count is
                // lowered exactly once per raise. An early return before acquisition leaves it
                // untouched.
                if (preparing)
                {
                    _pendingIndexed--;
                    if (_pendingIndexed == 0)
                    {
                        _indexedIdle.TrySetResult();
                        // When the window closed while this preparation ran, the last preparation
                        // to finish disposes the indexed lifetime that its linked token still
                        // used.
                        if (_closed) _indexedLifetime.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>Refuses relative paths, NULs, replacement characters, malformed text, paths
    /// over 256 KiB of UTF-8 and '.' or '..' components; on Windows, any root but a drive
    /// letter.</summary>
    private static void ValidateCurrentSourceChoice(string path)
    {
        // 0x40000 is 262,144 bytes, or 256 KiB of UTF-8. Both separators are split on, so "a/../b"
        // is refused on Windows as well.
        if (!Path.IsPathFullyQualified(path) || path.Contains('\0') || path.Contains('\uFFFD') ||
            !AnalysisPrivateInventoryStore.WellFormedText(path) || System.Text.Encoding.UTF8.GetByteCount(path) > 0x40000 ||
            path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(component => component is "." or ".."))
            throw new NotSupportedException("Choose an absolute local path from the file chooser.");
        if (OperatingSystem.IsWindows())
        {
            // A drive path such as "C:\Data" has the root "C:\". A UNC root such as
            // "\\server\share" fails the three-character pattern below.
            string root = Path.GetPathRoot(path) ?? "";
            // ASCII only, or a lookalike letter slips past while the root stays 'X:'.
            if (root is not [(>= 'A' and <= 'Z') or (>= 'a' and <= 'z'), ':', '/' or '\\'])
                throw new NotSupportedException("Choose a file or folder on a local drive.");
        }
    }

    internal static async Task<bool> ReviewCurrentSourceAsync(IDialogService dialogs, string recorded, string current,
        CancellationToken cancellation, string? resolved = null)
    {
        // The resolved target is named only when the check found one.
        string retargeted = resolved is null ? "" : " Its target is " + resolved + ".";
        return await dialogs.ConfirmAsync("Use the current item for this comparison?",
            AnalysisNames.Display("\"" + recorded + "\" is recorded, and \"" + current + "\" is what this comparison will read now." + retargeted +
            " Confirm only if that is still the item to compare; cancelling keeps the analysis and leaves its files unread.", 800, true),
            "Use current item", true, "Cancel", cancellation);
    }

    /// <summary>
    /// Short labels cap the path at 800 characters and the root at 120. The exact form below allows
    /// 8,192.
    /// </summary>
    private static string ShortDuplicatePath(AnalysisPrimaryReadItem item) =>
        AnalysisNames.Display(item.RelativePath, 800, true) + " · " + AnalysisNames.Display(item.Root.Label, 120, false);

    private static string ExactDuplicatePath(AnalysisPrimaryReadItem item) =>
        AnalysisRecipeDialog.LocationLabel(item.Root) + "\n" + AnalysisNames.Display(item.RelativePath, 8192, true);

    /// <summary>
    /// Horizontal scrolling is off, so long labels wrap inside the list.
    /// </summary>
    private static ListBox DuplicateList(string name) => new()
    {
        MinHeight = 100, MaxHeight = 260,
        ItemTemplate = new FuncDataTemplate<DuplicateReadDisplay>((row, _) => DuplicateText(row?.Label ?? ""), false),
        [ScrollViewer.HorizontalScrollBarVisibilityProperty] = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        [AutomationProperties.NameProperty] = name
    };
    private static TextBox DuplicateDetails(string name) => new()
    {
        IsReadOnly = true, AcceptsReturn = true, MaxHeight = 106,
        TextWrapping = TextWrapping.Wrap, [AutomationProperties.NameProperty] = name,
        [ScrollViewer.VerticalScrollBarVisibilityProperty] = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
    };
    private static Button DuplicateReviewButton()
    {
        var button = new Button { Content = "Review duplicate candidates…" };
        AutomationProperties.SetHelpText(button, "Estimate primary-content read cost for the marked entries, including marks hidden by filters.");
        ToolTip.SetTip(button, new Controls.RichTip("Review duplicate candidates", null,
            "Estimate primary-content read cost for the marked entries, including marks hidden by filters."));
        return button;
    }
    /// <summary>The marks as a selection of the captured session; more than 4,096 marks
    /// are refused.</summary>
    private static AnalysisSelection CaptureDuplicateMarks(SessionIdentity identity, ImmutableHashSet<ulong> marks)
    {
        // Example: 4,096 marks pass; 4,097 are refused with the message below.
        if (marks.Count > 4096)
        {
            throw new InvalidOperationException($"Narrow the marked selection to at most {4096:N0} entries for duplicate review.");
        }
        // The session id, epoch and revision travel with the marks, so a later stage can tell the
        // selection belongs to this state of the session.
        return new(identity.SessionId, identity.Epoch, identity.Revision, [.. marks]) { Kind = AnalysisSelectionKind.Marked };
    }

    private bool HandleTabKeys(IAnalysisSessionView view, KeyEventArgs e)
    {
        if (e.Handled || _dialogs.IsOpen) return false;
        var focused = FocusManager?.GetFocusedElement() as TextBox;
        // In a text box, the first Esc clears a non-empty query and the next moves to the tab's
        // controls.
        if (focused is not null && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            if (view.IsQuery(focused) && !focused.IsReadOnly && !string.IsNullOrEmpty(focused.Text)) focused.Text = "";
            else FocusTab(view);
            e.Handled = true;
            return true;
        }
        // Inside a text box only function keys reach the window's bindings.
        if (focused is not null && KeyMapper.ToChord(e.Key, e.KeyModifiers) is not { IsFunctionKey: true })
            return false;
        // Only the close command is handled here. Other keys are left to the rest of the window.
        if (ResolveAnalysisKey(e, CommandContext.DiskSpace) != "diskSpace.close") return false;
        e.Handled = true;
        _ = CloseTabAsync(byKey: true);
        return true;
    }

    private void HandleEmptyWindowKeys(KeyEventArgs e)
    {
        // An empty window closes by key only while no preparation is pending and no text box has
        // focus.
        if (e.Handled || _dialogs.IsOpen || _closed || _sessions.Count != 0 || _pendingIndexed != 0
            || FocusManager?.GetFocusedElement() is TextBox
            || ResolveAnalysisKey(e, CommandContext.DiskSpace) != "diskSpace.close") return;
        e.Handled = true;
        Close();
    }

    /// <summary>Puts the keyboard on a session's first usable control, or else on its tab.</summary>
    private bool FocusTab(IAnalysisSessionView view)
    {
        foreach (var control in view.EscapeTargets)
        {
            // A hidden control still reports focusable and enabled.
            if (control is not null && control.IsEffectivelyVisible && control.IsEffectivelyEnabled
                && control.Focusable && ListKeys.Focus(control, NavigationMethod.Tab)) return true;
        }
        int index = _sessions.IndexOf(view);
        // When no escape target can take focus, the tab header gets it.
        return index >= 0 && index < _items.Count && _items[index].Focus(NavigationMethod.Tab);
    }

    /// <summary>Moves the keyboard into the tab shown after a tab closed by key, once the
    /// switcher has laid it out.</summary>
    private void FocusShownTab()
    {
        // Posted at Loaded priority, so the new tab's controls exist before focus moves.
        Dispatcher.UIThread.Post(() =>
        {
            int index = _tabs.SelectedIndex;
            // The tab shown may have changed, or the window closed, before this runs.
            if (_closed || _dialogs.IsOpen || index < 0 || index >= _sessions.Count) return;
            var view = _sessions[index];
            // Focus already inside the shown tab stays where it is.
            if (view is Visual v && FocusManager?.GetFocusedElement() is Visual f && v.IsVisualAncestorOf(f)) return;
            FocusTab(view);
        }, DispatcherPriority.Loaded);
    }
}
