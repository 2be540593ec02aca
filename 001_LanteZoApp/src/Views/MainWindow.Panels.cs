/*
 * Drives the window's panel, tab, quick-view and sort commands over the workspace. The flat Panels
 * list sets panel order and cycling, and the LayoutTree of splits sets where each panel is drawn.
 * Most commands change one or both, then call ShowPanels and FocusActive, so the layout is rebuilt
 * before focus is posted to the active list. Target resolves the panel that copy, move and quick
 * view aim at. Quick view follows the active listing's Changed event and reads files on a worker
 * thread, cancelling the previous read whenever the focus moves; closed tabs pile up on a stack
 * for reopening.
 */
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Content;
using LanteZo.Core.Listing;
using LanteZo.Core.State;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// The panel, tab and sort commands: which panel is active and which one is its target, adding,
// closing, moving and maximizing panels, the tabs of a panel, and the order of a listing.
public sealed partial class MainWindow
{
    /// <summary>The panel shown alone while maximized; null shows the whole layout.</summary>
    private string? _maximized;

    /// <summary>The locations of closed tabs with their panel, the last closed last.</summary>
    private readonly List<(string PanelId, Location Location)> _closedTabs = [];

    /// <summary>
    /// The local refusals chain with ??, so the first message that applies wins. With one panel
    /// TargetShown gives "There is only one panel." With two panels and no folder in the active tab
    /// it gives NoFolder; only then is the target's folder checked.
    /// </summary>
    private void RegisterPanelCommands()
    {
        var vm = Model;
        var workspace = vm.Workspace;
        string? TwoPanels() => workspace.Panels.Count > 1 ? null : "There is only one panel.";
        string? Shown() => vm.ActiveTab?.Location is null ? NoFolder : null;
        string? TargetShown() => TwoPanels() ?? Shown() ?? (Target()?.ActiveTab?.Location is null ? "The other panel shows no folder." : null);
        // Wraps synchronous actions as already completed tasks, so they register like the async
        // commands.
        void Do(string id, Action action, Func<string?>? refusal = null) =>
            vm.Register(id, () => { action(); return Task.CompletedTask; }, refusal);

        // Step wraps around the Panels list: with three panels, switching back from the first one
        // lands on the third.
        Do("panel.switch", () => Activate(Step(workspace.ActivePanel, 1)), TwoPanels);
        Do("panel.switchBack", () => Activate(Step(workspace.ActivePanel, -1)), TwoPanels);
        Do("panel.swap", SwapTabs, TwoPanels);
        // Target() is non-null whenever a panel is active and the TwoPanels refusal has passed.
        Do("panel.swapPlaces", () => SwapPlaces(workspace.ActivePanel!.Id, Target()!.Id), TwoPanels);
        // The focused child folder opens in the target; when nothing suitable is focused, the
        // active folder itself does.
        Do("panel.openInTarget", () => Go(Target()!.ActiveTab!, FocusedChild() ?? vm.ActiveTab!.Location!), TargetShown);
        Do("panel.targetToSource", () => Go(vm.ActiveTab!, Target()!.ActiveTab!.Location!), TargetShown);
        Do("panel.equalize", () => Go(Target()!.ActiveTab!, vm.ActiveTab!.Location!), TargetShown);
        Do("panel.add", () => AddPanel(stacked: false), Shown);
        Do("panel.addBelow", () => AddPanel(stacked: true), Shown);
        Do("panel.close", ClosePanel, TwoPanels);
        // The refusal lapses while maximized, so leaving the maximized view always works; entering
        // it still needs two panels.
        Do("panel.maximize", () =>
        {
            _maximized = _maximized is null ? workspace.ActivePanel?.Id : null;
            ShowPanels();
            FocusActive();
        }, () => _maximized is null ? TwoPanels() : null);
        Do("panel.rotate", Rotate, TwoPanels);
        // Turning quick view off is always allowed; turning it on needs a second panel to show it
        // in.
        Do("panel.quickView", ToggleQuickView, () => _quickView is null ? TwoPanels() : null);
        // FollowQuickView stops the quick view itself when its own panel becomes the active one.
        workspace.ActivePanelChanged += () => { if (_quickView is not null) FollowQuickView(); };
        Do("panel.resize", () =>
        {
            var view = ActiveView();
            // The splitter beside the active panel takes the keyboard: the arrow keys resize.
            var splitter = _splitters.FirstOrDefault(s => s.Parent is Avalonia.Controls.Grid grid && grid.Children.Contains(view!)) ?? _splitters.FirstOrDefault();
            splitter?.Focus();
            vm.Notify("The arrow keys move the panel border; Tab returns to the panels.");
        }, () => _splitters.Count > 0 ? null : "There is only one panel shown.");
        // Each entry gives the split orientation that counts (stacked for up and down) and the
        // direction, with -1 for left and up.
        foreach (var (id, stacked, delta) in new[] { ("panel.moveLeft", false, -1), ("panel.moveRight", false, 1), ("panel.moveUp", true, -1), ("panel.moveDown", true, 1) })
            Do(id, () => MovePanel(stacked, delta), () => MoveTarget(stacked, delta) is null ? "The panel cannot move that way." : null);
        vm.Register("panel.focusPicker", async () =>
        {
            if (await PickAsync("Focus panel", workspace.Panels.Select((p, i) => (PanelLabel(p, i), p)).ToList()) is { } chosen) Activate(chosen);
        }, TwoPanels);
        vm.Register("panel.chooseTarget", async () =>
        {
            var active = workspace.ActivePanel!;
            // Each label uses the panel's index in the full list, so the names match those in the
            // focus picker.
            var others = workspace.Panels.Where(p => p != active).Select(p => (PanelLabel(p, workspace.Panels.IndexOf(p)), p)).ToList();
            if (await PickAsync("Choose target panel", others, "Copy and move from the active panel go to:") is not { } chosen) return;
            // Target() prefers this id as long as that panel still exists and is not the active
            // one.
            active.TargetPanelId = chosen.Id;
            vm.Notify("Copy and move now go to " + PanelLabel(chosen, workspace.Panels.IndexOf(chosen)) + ".");
        }, TwoPanels);

        string? TabShown() => vm.ActiveTab is null ? NoFolder : null;
        Do("tab.new", () => NewTab(workspace.ActivePanel!, vm.ActiveTab!.Location!), Shown);
        // NewTab already copies the sort of the shown tab; the name and column profile are copied
        // here as well.
        Do("tab.duplicate", () =>
        {
            var tab = vm.ActiveTab!;
            var copy = NewTab(workspace.ActivePanel!, tab.Location!);
            copy.CustomName = tab.CustomName;
            copy.ColumnProfile = tab.ColumnProfile;
        }, Shown);
        // CloseTab picks a neighbouring tab, so this refusal keeps at least two tabs in the panel.
        Do("tab.close", () => CloseTab(workspace.ActivePanel!, vm.ActiveTab!), () => workspace.ActivePanel?.Tabs.Count > 1 ? null : "The last tab of a panel stays open.");
        Do("tab.reopen", () =>
        {
            // Pops the most recently closed tab.
            var (panelId, location) = _closedTabs[^1];
            _closedTabs.RemoveAt(_closedTabs.Count - 1);
            // If the stored panel has since closed, the tab reopens in the active panel.
            var panel = workspace.Panels.FirstOrDefault(p => p.Id == panelId) ?? workspace.ActivePanel!;
            Activate(panel);
            NewTab(panel, location);
        }, () => _closedTabs.Count > 0 ? null : "No tab was closed.");
        Do("tab.next", () => StepTab(1), () => workspace.ActivePanel?.Tabs.Count > 1 ? null : "This panel has one tab.");
        Do("tab.prev", () => StepTab(-1), () => workspace.ActivePanel?.Tabs.Count > 1 ? null : "This panel has one tab.");
        Do("tab.moveLeft", () => MoveTab(-1), () => TabIndex() > 0 ? null : "The tab is the first one.");
        Do("tab.moveRight", () => MoveTab(1), () => TabIndex() is var i && i >= 0 && i < workspace.ActivePanel!.Tabs.Count - 1 ? null : "The tab is the last one.");
        vm.Register("tab.list", async () =>
        {
            var panel = workspace.ActivePanel!;
            // A chosen tab is activated only if it is still in the panel when the picker returns.
            if (await PickAsync("Tabs", panel.Tabs.Select(t => (Formatters.SafeName(t.Title) + (t.Location is { } l ? " — " + Display(l) : ""), t)).ToList()) is { } chosen
                && panel.Tabs.Contains(chosen)) panel.ActiveTab = chosen;
        }, TabShown);
        vm.Register("tab.rename", async () =>
        {
            var tab = vm.ActiveTab!;
            if (await vm.Dialogs.ShowInputAsync("Rename tab", "Name of the tab (empty: the folder's name):", tab.CustomName ?? tab.Title) is not { } name) return;
            // An empty or whitespace-only name clears CustomName.
            tab.CustomName = name.Trim().Length == 0 ? null : name.Trim();
            ActiveView()?.ShowTabs();
        }, TabShown);
        Do("tab.lock", () =>
        {
            var tab = vm.ActiveTab!;
            tab.Locked = !tab.Locked;
            ActiveView()?.ShowTabs();
            vm.Notify(tab.Locked ? "The tab is locked: other folders open in a new tab." : "The tab is unlocked.");
        }, TabShown);
        Do("tab.copyToTarget", () => NewTab(Target()!, vm.ActiveTab!.Location!), () => TwoPanels() ?? Shown());
        Do("tab.openFolderInNewTab", () => NewTab(workspace.ActivePanel!, FocusedChild()!), () => FocusedChild() is null ? "Focus a folder first." : null);
        Do("tab.openFolderInNewTargetTab", () => NewTab(Target()!, FocusedChild()!),
            () => TwoPanels() ?? (FocusedChild() is null ? "Focus a folder first." : null));

        // One command per sort field; ApplySort decides the direction from the listing's current
        // sort.
        foreach (var (id, field) in new[] { ("sort.name", SortField.Name), ("sort.ext", SortField.Extension), ("sort.time", SortField.Modified), ("sort.size", SortField.Size), ("sort.none", SortField.Unsorted) })
            Do(id, () => ApplySort(vm.ActiveTab!.Listing, field), TabShown);
    }

    /// <summary>The panel showing the quick view, while one does.</summary>
    private PanelViewModel? _quickView;
    /// <summary>
    /// The listing whose Changed event quick view is subscribed to; it is swapped each time the
    /// active panel changes.
    /// </summary>
    private ListingModel? _quickSource;
    /// <summary>
    /// Each update replaces this source after cancelling the previous one, so only the newest read
    /// may show its text.
    /// </summary>
    private CancellationTokenSource? _quickRead;

    /// <summary>Shows what the focused item holds in the other panel, following the focus; again, the panel's list comes back.</summary>
    private void ToggleQuickView()
    {
        // A second toggle while quick view is shown turns it off.
        if (_quickView is not null)
        {
            StopQuickView();
            return;
        }
        // The target is fixed when quick view starts and stays fixed until quick view stops.
        _quickView = Target();
        FollowQuickView();
    }

    private void StopQuickView()
    {
        // The listing is unsubscribed and the pending read cancelled before the preview is
        // cleared, so a late result cannot bring it back.
        if (_quickSource is not null) _quickSource.Changed -= OnQuickSourceChanged;
        _quickSource = null;
        _quickRead?.Cancel();
        _panelViews.FirstOrDefault(v => ReferenceEquals(v.Panel, _quickView))?.ShowPreview(null);
        _quickView = null;
    }

    /// <summary>Follows the active panel's listing; making the quick view panel active ends the quick view.</summary>
    private void FollowQuickView()
    {
        // Quick view ends when its panel becomes active or when that panel is no longer in the
        // workspace.
        if (ReferenceEquals(Model.Workspace.ActivePanel, _quickView) || !Model.Workspace.Panels.Contains(_quickView!))
        {
            StopQuickView();
            return;
        }
        // The subscription moves from the old listing to the new active one, so only one listing
        // drives the preview.
        if (_quickSource is not null) _quickSource.Changed -= OnQuickSourceChanged;
        _quickSource = Model.ActiveTab?.Listing;
        if (_quickSource is not null) _quickSource.Changed += OnQuickSourceChanged;
        UpdateQuickView();
    }

    private void OnQuickSourceChanged(object? sender, ListingChange change)
    {
        // Only focus, contents and state changes refresh the preview; other change flags are
        // ignored.
        if ((change & (ListingChange.Focus | ListingChange.Contents | ListingChange.State)) != 0) UpdateQuickView();
    }

    /// <summary>
    /// Each call cancels the previous read and starts a new token. If the focus moves from A to B,
    /// A's read was cancelled when B's began, so A's late result is dropped and only B's text
    /// shows.
    /// </summary>
    private async void UpdateQuickView()
    {
        if (_panelViews.FirstOrDefault(v => ReferenceEquals(v.Panel, _quickView)) is not { } view) return;
        _quickRead?.Cancel();
        var read = _quickRead = new CancellationTokenSource();
        var item = Focused();
        // Items without a local path get a message instead of a read.
        string text = item is null ? "Quick view shows the focused item of the other panel."
            : item.FileSystemPath is not { } path ? "Quick view shows local files and folders; " + Formatters.SafeName(item.Name) + " is not one."
            : await Task.Run(() => QuickViewText(path, item.IsContainer, read.Token));
        if (!read.IsCancellationRequested) view.ShowPreview(text);
    }

    /// <summary>The start of a text file, a hex dump of the start of another file, or what a folder holds.</summary>
    private static string QuickViewText(string path, bool folder, CancellationToken ct)
    {
        try
        {
            if (folder)
            {
                // AttributesToSkip = 0 lists hidden and system entries too, and unreadable entries
                // are skipped rather than thrown.
                var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
                // Taking 10,001 names is enough to tell "more than 10,000" without walking a huge
                // folder; only the first 200 names are shown.
                var names = Directory.EnumerateFileSystemEntries(path, "*", options).Take(10_001).Select(Path.GetFileName).ToList();
                return $"Folder {path}\n{(names.Count > 10_000 ? "more than 10,000" : names.Count.ToString("N0"))} item(s)\n\n" + string.Join("\n", names.Take(200));
            }
            var buffer = new byte[64 * 1024];
            int length;
            long size;
            // The sharing flags let the file stay open for writing or deletion by others while it
            // is read.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                size = stream.Length;
                // Reads up to 64 KiB without throwing at the end of the file, so length can be
                // shorter than the buffer.
                length = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            }
            // Cancellation is checked after the blocking read, before the text is built.
            ct.ThrowIfCancellationRequested();
            var head = $"{path}\n{Formatters.SizeWithUnit(size)}\n\n";
            // A zero byte anywhere in what was read sends the file to the hex dump; otherwise it
            // is shown as text.
            if (Array.IndexOf(buffer, (byte)0, 0, length) < 0)
            {
                // Decoded as the viewer decodes: with the encoding TextDecoding finds in the first 4 KiB.
                var guess = TextDecoding.Detect(buffer.AsSpan(0, Math.Min(length, 4096)), size <= 4096);
                // The byte-order mark is skipped, capped at length for files shorter than their
                // preamble; the ellipsis marks a file longer than what was read.
                int skip = Math.Min(guess.PreambleLength, length);
                return head + guess.Encoding.GetString(buffer, skip, length - skip) + (size > length ? "\n…" : "");
            }
            var hex = new System.Text.StringBuilder(head);
            // Dumps at most the first 1024 bytes, 16 per row. A 20-byte file gives rows at
            // 00000000 and 00000010, and the second row's 8 hex digits are padded to 32 so the
            // character column lines up.
            for (int offset = 0; offset < Math.Min(length, 1024); offset += 16)
            {
                var row = buffer.AsSpan(offset, Math.Min(16, length - offset));
                hex.Append(offset.ToString("X8")).Append("  ").Append(Convert.ToHexString(row).PadRight(32)).Append("  ")
                    .Append(string.Concat(row.ToArray().Select(b => b is >= 32 and < 127 ? (char)b : '.'))).Append('\n');
            }
            return hex.ToString();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return "Quick view could not read " + path + ": " + error.Message;
        }
    }

    /// <summary>The panel copy and move of the active panel go to: its chosen target, else the next panel.</summary>
    private PanelViewModel? Target()
    {
        var workspace = Model.Workspace;
        // With fewer than two panels, or no active panel, there is no target.
        if (workspace.ActivePanel is not { } active || workspace.Panels.Count < 2) return null;
        // The chosen target counts only if it still exists and is not the active panel; otherwise
        // the next panel in list order is used.
        return workspace.Panels.FirstOrDefault(p => p.Id == active.TargetPanelId && p != active) ?? Step(active, 1);
    }

    private PanelViewModel Step(PanelViewModel? panel, int delta)
    {
        var panels = Model.Workspace.Panels;
        int index = panel is null ? 0 : panels.IndexOf(panel);
        // The double modulo keeps negative steps in range: from index 0 with delta -1 and three
        // panels, (-1 % 3 + 3) % 3 = 2. A null panel starts from index 0.
        return panels[((index + delta) % panels.Count + panels.Count) % panels.Count];
    }

    /// <summary>
    /// Index 0 is "Left panel", 1 is "Right panel", and index 2 becomes "Panel 3"; the active
    /// folder's path is appended when there is one.
    /// </summary>
    private static string PanelLabel(PanelViewModel panel, int index) =>
        (index switch { 0 => "Left panel", 1 => "Right panel", _ => $"Panel {index + 1}" })
        + (panel.ActiveTab?.Location is { } location ? " — " + Formatters.SafeName(location.Path) : "");

    private void Activate(PanelViewModel panel)
    {
        // While maximized, activating another panel maximizes that one instead, so the active
        // panel is always the one shown.
        if (_maximized is not null && _maximized != panel.Id)
        {
            _maximized = panel.Id;
            ShowPanels();
        }
        Model.Workspace.ActivePanel = panel;
        FocusActive();
    }

    /// <summary>
    /// Focus is posted to the UI dispatcher, so it runs after the current command returns.
    /// </summary>
    private void FocusActive() => Avalonia.Threading.Dispatcher.UIThread.Post(() => ActiveView()?.List.Focus());

    /// <summary>Exchanges the tabs of the active panel and its target, so each side shows what the other did.</summary>
    private void SwapTabs()
    {
        var active = Model.Workspace.ActivePanel!;
        var target = Target()!;
        // Both tab lists are copied before either panel is cleared; clearing first would lose
        // them.
        var (mine, theirs) = (active.Tabs.ToList(), target.Tabs.ToList());
        var (myActive, theirActive) = (active.ActiveTab, target.ActiveTab);
        active.Tabs.Clear();
        target.Tabs.Clear();
        foreach (var tab in theirs) active.Tabs.Add(tab);
        foreach (var tab in mine) target.Tabs.Add(tab);
        // Each panel also takes the other's active tab, so both show what the other showed before.
        active.ActiveTab = theirActive;
        target.ActiveTab = myActive;
        FocusActive();
    }

    /// <summary>The split holding a panel and the panel's index in it; null for the root.</summary>
    private static (PanelLayoutNode Split, int Index)? Find(PanelLayoutNode node, string id)
    {
        // Depth-first search over the children only. The root is never matched, so a tree that is
        // a single panel leaf yields null.
        for (int i = 0; i < node.Children.Count; i++)
        {
            if (node.Children[i].PanelId == id) return (node, i);
            if (Find(node.Children[i], id) is { } found) return found;
        }
        return null;
    }

    private void SwapPlaces(string first, string second)
    {
        var tree = Model.Workspace.LayoutTree;
        if (Find(tree, first) is not { } a || Find(tree, second) is not { } b) return;
        (a.Split.Children[a.Index].PanelId, b.Split.Children[b.Index].PanelId) = (second, first);
        ShowPanels();
        FocusActive();
    }

    /// <summary>The panel the active one changes places with when it moves that way: its neighbour in the nearest split of that direction.</summary>
    private string? MoveTarget(bool stacked, int delta)
    {
        // Moving is off while a panel is maximized.
        if (Model.Workspace.ActivePanel is not { } active || _maximized is not null) return null;
        var path = new List<(PanelLayoutNode Split, int Index)>();
        if (!PathTo(Model.Workspace.LayoutTree, active.Id, path)) return null;
        // Walks from the innermost split outward and takes the nearest split of the requested
        // orientation that has a neighbour in that direction.
        for (int level = path.Count - 1; level >= 0; level--)
        {
            var (split, index) = path[level];
            if (split.Stacked != stacked || index + delta < 0 || index + delta >= split.Children.Count) continue;
            var node = split.Children[index + delta];
            while (node is { PanelId: null, Children.Count: > 0 }) node = node.Children[delta > 0 ? 0 : ^1];
            return node.PanelId;
        }
        return null;
    }

    /// <summary>Fills in the splits from the root down to a panel, with the child taken in each.</summary>
    private static bool PathTo(PanelLayoutNode node, string id, List<(PanelLayoutNode Split, int Index)> path)
    {
        // Backtracking: each step is pushed before recursing and popped again when that branch
        // holds no match, so on success path lists the splits from the root down.
        for (int i = 0; i < node.Children.Count; i++)
        {
            path.Add((node, i));
            if (node.Children[i].PanelId == id || PathTo(node.Children[i], id, path)) return true;
            path.RemoveAt(path.Count - 1);
        }
        return false;
    }

    /// <summary>The split that holds a node (by reference) and its index there; null for the root.</summary>
    private static (PanelLayoutNode Split, int Index)? FindSplit(PanelLayoutNode node, PanelLayoutNode child)
    {
        // Matches by reference, so ClosePanel can find the parent of a split node rather than of a
        // panel id.
        for (int i = 0; i < node.Children.Count; i++)
        {
            if (ReferenceEquals(node.Children[i], child)) return (node, i);
            if (FindSplit(node.Children[i], child) is { } found) return found;
        }
        return null;
    }

    private void MovePanel(bool stacked, int delta)
    {
        if (MoveTarget(stacked, delta) is { } other) SwapPlaces(Model.Workspace.ActivePanel!.Id, other);
    }

    /// <summary>Turns the split that holds the active panel: side by side becomes one above the other, and back.</summary>
    private void Rotate()
    {
        var tree = Model.Workspace.LayoutTree;
        if (Find(tree, Model.Workspace.ActivePanel!.Id) is not { } place) return;
        // Only the split's orientation flips; its children and their sizes stay as they are.
        place.Split.Stacked = !place.Split.Stacked;
        ShowPanels();
        FocusActive();
    }

    /// <summary>Adds a panel beside (or below) the active one, showing the active folder.</summary>
    private void AddPanel(bool stacked)
    {
        var workspace = Model.Workspace;
        var active = workspace.ActivePanel!;
        // The number starts at the panel count and rises until no id uses it: with two panels, one
        // of them "panel2", the new one becomes "panel3".
        int number = workspace.Panels.Count;
        while (workspace.Panels.Any(p => p.Id == "panel" + number)) number++;
        var tree = workspace.LayoutTree;
        var panel = new PanelViewModel(Model.Services, "panel" + number);
        var leaf = PanelLayoutNode.Panel(panel.Id);
        if (Find(tree, active.Id) is { } place)
        {
            var node = place.Split.Children[place.Index];
            // A split of the same orientation takes the new leaf right after the active one.
            // Otherwise the active leaf is replaced by a new split of it and the new leaf, which
            // keeps the old node's size.
            if (place.Split.Stacked == stacked) place.Split.Children.Insert(place.Index + 1, leaf);
            else place.Split.Children[place.Index] = PanelLayoutNode.Split(stacked, [node, leaf], node.Size);
        }
        else tree = PanelLayoutNode.Split(stacked, [tree, leaf]);
        workspace.Panels.Add(panel);
        workspace.LayoutTree = tree;
        // The new panel opens the active folder, and the maximized view is cleared so that the
        // panel can be seen.
        Model.OpenTab(panel, Model.ActiveTab!.Location!);
        _maximized = null;
        ShowPanels();
        Activate(panel);
    }

    /// <summary>Closes the active panel and its tabs; the split it leaves closes up.</summary>
    private void ClosePanel()
    {
        var workspace = Model.Workspace;
        var panel = workspace.ActivePanel!;
        var tree = workspace.LayoutTree;
        if (Find(tree, panel.Id) is { } place)
        {
            place.Split.Children.RemoveAt(place.Index);
            // A split left with a single child collapses: that child takes the split's place, in
            // its parent or as the root, along with the split's size.
            if (place.Split.Children.Count == 1)
            {
                var only = place.Split.Children[0];
                if (FindSplit(tree, place.Split) is { } parent) parent.Split.Children[parent.Index] = only;
                else tree = only;
                only.Size = place.Split.Size;
            }
        }
        // The previous panel in list order, wrapping around, is found before the closed panel
        // leaves the list.
        var next = Step(panel, -1);
        workspace.ActivePanel = next;
        workspace.Panels.Remove(panel);
        workspace.LayoutTree = tree;
        // Panels that aimed at the closed panel fall back to the default target.
        foreach (var other in workspace.Panels.Where(p => p.TargetPanelId == panel.Id)) other.TargetPanelId = null;
        foreach (var tab in panel.Tabs.ToList())
        {
            // Closed tabs are recorded under the panel that becomes active, because the closed
            // panel's id will no longer be found.
            _closedTabs.Add((next.Id, tab.Location!));
            tab.Dispose();
        }
        if (_maximized == panel.Id) _maximized = null;
        ShowPanels();
        FocusActive();
    }

    /// <summary>A new tab of a panel showing a location; it becomes the shown one.</summary>
    private TabViewModel NewTab(PanelViewModel panel, Location location)
    {
        var tab = Model.OpenTab(panel, location);
        // The new tab takes the sort of the tab the panel was showing.
        if (panel.ActiveTab is { } from) tab.Listing.Sort = from.Listing.Sort;
        // The new tab goes right after the shown tab. With tabs A, B, C, B shown and D appended at
        // index 3, at becomes 2, giving A, B, D, C.
        int at = panel.ActiveTab is { } shown ? panel.Tabs.IndexOf(shown) + 1 : panel.Tabs.Count - 1;
        panel.Tabs.Move(panel.Tabs.IndexOf(tab), Math.Min(at, panel.Tabs.Count - 1));
        panel.ActiveTab = tab;
        return tab;
    }

    private void CloseTab(PanelViewModel panel, TabViewModel tab)
    {
        // A tab without a location is not recorded for reopening.
        if (tab.Location is { } location) _closedTabs.Add((panel.Id, location));
        int index = panel.Tabs.IndexOf(tab);
        // The left neighbour is shown next, or the right one when the closed tab was first; this
        // needs a second tab, which the command's refusal ensures.
        panel.ActiveTab = panel.Tabs[index == 0 ? 1 : index - 1];
        panel.Tabs.Remove(tab);
        tab.Dispose();
    }

    private int TabIndex() => Model.Workspace.ActivePanel is { ActiveTab: { } tab } panel ? panel.Tabs.IndexOf(tab) : -1;

    private void StepTab(int delta)
    {
        var panel = Model.Workspace.ActivePanel!;
        int count = panel.Tabs.Count;
        // Steps with wraparound: from the last tab, next returns to the first.
        panel.ActiveTab = panel.Tabs[((TabIndex() + delta) % count + count) % count];
        FocusActive();
    }

    private void MoveTab(int delta)
    {
        var panel = Model.Workspace.ActivePanel!;
        int index = TabIndex();
        // The move's bounds come from the refusals of tab.moveLeft and tab.moveRight.
        panel.Tabs.Move(index, index + delta);
    }

    /// <summary>
    /// Sorts a listing by a field, as the terminal does: the same field again flips the direction;
    /// time and size start with the newest and largest.
    /// </summary>
    private void ApplySort(ListingModel listing, SortField field)
    {
        var old = listing.Sort;
        // Choosing the sorted field again flips the direction. A new field starts descending for
        // time and size and ascending otherwise, and Unsorted always starts ascending. Name
        // ascending, then name again, gives descending; switching to size then gives largest
        // first.
        bool descending = field != SortField.Unsorted && old.Field == field ? !old.Descending : field is SortField.Modified or SortField.Size;
        // The with expression keeps every other sort setting of the listing.
        listing.Sort = old with { Field = field, Descending = descending };
        string direction = field switch
        {
            SortField.Modified => descending ? "newest first" : "oldest first",
            SortField.Size => descending ? "largest first" : "smallest first",
            _ => descending ? "Z to A" : "A to Z",
        };
        Model.Notify(field switch
        {
            SortField.Unsorted => "Listed in the location's own order.",
            SortField.Extension => "Sorted by extension, " + direction + ".",
            SortField.Modified => "Sorted by time, " + direction + ".",
            SortField.Size => "Sorted by size, " + direction + ".",
            _ => "Sorted by name, " + direction + ".",
        });
    }
}
