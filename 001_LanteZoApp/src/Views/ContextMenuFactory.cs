/*
 * Builds the Avalonia context menus for file panels: one for a folder's empty background and one
 * for the focused or selected items. The item menu comes from fixed, ordered lists of command ids.
 * BuildItems expands them into menu items, separators and a nested "more" submenu, and skips
 * commands that are unknown or unavailable. Build then inserts extra entries (disk-usage analysis,
 * a recovery offer, checksum verification) just before the Properties entry, found by its title,
 * or appends them when Properties is absent. Clicks route back to MainViewModel.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Commands;
using LanteZo.Core.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

public static class ContextMenuFactory
{
    /// <summary>
    /// Unlike the item menu, unavailable background commands stay visible but disabled, with a
    /// tooltip reason. A write block on the tab takes precedence over any provider explanation.
    /// </summary>
    public static ContextMenu BuildBackground(MainViewModel vm,
        PanelViewModel panel, TabViewModel tab, Location location)
    {
        var providers = vm.Services.Providers.For(location);
        var capabilities = providers.GetCapabilities(location);
        var writeBlock = MainViewModel.LocationWriteBlockReason(tab, location);
        // Paste needs a file-system location that is not write-blocked and whose providers report
        // CreateEntry.
        var canPaste = writeBlock is null && location.IsFileSystem
            && capabilities.HasFlag(LocationCapabilities.CreateEntry);
        // Folder creation is limited to these schemes even when a provider reports CreateFolder
        // for another one.
        var canCreateFolder = writeBlock is null
            && (location.Scheme is "fs" or "zip" or "arc" or "sftp" or "mtp")
            && capabilities.HasFlag(LocationCapabilities.CreateFolder);

        var items = new List<Control>();
        // The reason is only shown when paste is disabled. For file-system and "results" locations
        // the providers explain the missing capability; elsewhere a generic hint is used.
        AddItem("clipboard.paste", canPaste,
            writeBlock ?? (location.IsFileSystem || location.Scheme == "results"
                ? providers.ExplainUnavailable(location, LocationCapabilities.CreateEntry)
                : "Paste items into a file-system folder."));
        // If the capability exists but the item is still disabled (an unlisted scheme), the
        // generic text names the supported location kinds.
        AddItem("file.mkdir", canCreateFolder,
            writeBlock ?? (capabilities.HasFlag(LocationCapabilities.CreateFolder)
                ? "Create a folder in a file-system, archive, SFTP, or device location."
                : providers.ExplainUnavailable(location, LocationCapabilities.CreateFolder)));
        items.Add(new Separator());
        AddItem("nav.refresh", true);
        // Both generations are captured when the menu is built, so a later click can tell whether
        // the tab has moved on since the menu opened.
        var generation = tab.Listing.Generation;
        var navigation = tab.NavigationGeneration;
        // One home for reading and changing permissions plus ownership.
        // As a background menu it describes this folder itself.
        AddItem("file.permissionsOwnership", true,
            action: () => InspectPermissions());
        if (location.IsFileSystem)
            AddItem("terminal.open", true);
        // Built by hand because its header depends on the location kind, while it still runs the
        // shared "location.copyPath" command.
        var copyPath = new MenuItem
        {
            Header = location.IsFileSystem ? "Copy location path" : "Copy location name",
            Icon = MenuIconFactory.Create("clipboard.copyPaths")
        };
        copyPath.Click += async (_, _) => await vm.ExecuteLocationContextAsync(
            "location.copyPath", panel, tab, location);
        items.Add(copyPath);

        return new ContextMenu { ItemsSource = items };

        // Adds one command item, whose title comes from the command registry. A supplied action
        // replaces the default ExecuteLocationContextAsync call.
        void AddItem(string id, bool enabled, string? reason = null,
            Func<Task>? action = null)
        {
            var command = vm.Services.Commands.Get(id);
            var item = new MenuItem
            {
                Header = command.Title,
                Icon = MenuIconFactory.Create(id),
                IsEnabled = enabled
            };
            var chord = ShownChord(vm, id);
            if (chord.Key is not null && KeyMapper.ToGesture(chord) is { } gesture)
                item.InputGesture = gesture;
            // The tooltip is forced to show on the disabled item, and the same reason is exposed
            // as accessibility help text.
            if (!enabled)
            {
                ToolTip.SetTip(item, reason);
                ToolTip.SetShowOnDisabled(item, true);
                AutomationProperties.SetHelpText(item, reason);
            }
            item.Click += async (_, _) => await (action?.Invoke()
                ?? vm.ExecuteLocationContextAsync(id, panel, tab, location));
            items.Add(item);
        }

        // Refuses with a notice if the tab was closed or navigated after the menu was built.
        // Otherwise it inspects the folder using the captured listing generation.
        async Task InspectPermissions()
        {
            if (!panel.Tabs.Contains(tab) || tab.NavigationGeneration != navigation)
            {
                vm.Notify("The location changed. Open its permissions again.", false);
                return;
            }
            await vm.InspectFolderPermissionsAsync(tab, location, generation);
        }
    }

    /// <summary>
    /// "-" marks a separator and "more" marks where the MoreItems submenu goes. Both are handled by
    /// BuildItems.
    /// </summary>
    private static readonly string[] Items =
    [
        "file.open", "file.openWithSystem", "file.openWith", "file.view", "file.edit",
        "-",
        "file.copy", "file.move", "file.rename", "file.delete", "-",
        "clipboard.cut", "clipboard.copy", "clipboard.paste", "-",
        "panel.openInTarget", "file.reveal", "clipboard.copyPaths", "-",
        "file.properties", "file.permissionsOwnership", "file.hiddenData",
        "file.fileRecord", "more"
    ];

    private static readonly string[] MoreItems =
    [
        "file.duplicate", "file.deletePermanent", "-", "clipboard.copyNames",
        "tab.openFolderInNewTab", "terminal.open", "file.checksum",
        "file.verifyChecksums", "file.storageAttributes"
    ];

    /// <summary>
    /// A permissions selection is captured only when the active tab has a location. The open-with
    /// target is also taken now, not when clicked.
    /// </summary>
    public static ContextMenu Build(MainViewModel vm, string? invokedAnalysisRoot = null,
        IReadOnlyList<string>? markedAnalysisRoots = null) =>
        Build(vm, invokedAnalysisRoot, markedAnalysisRoots,
            vm.ActiveTab?.Location is null ? null
                : MainViewModel.CapturePermissionsSelection(vm.ActiveTab),
            MainViewModel.OpenWithTarget(vm.ActiveTab));

    internal static ContextMenu Build(MainViewModel vm,
        string? invokedAnalysisRoot, IReadOnlyList<string>? markedAnalysisRoots,
        MainViewModel.PermissionSelection? permissions, ItemRef? openWithTarget)
    {
        var items = BuildItems(vm, Items, permissions, openWithTarget);
        // Analysis entries appear for the invoked root, the marked roots, or both, followed by a
        // separator.
        if (invokedAnalysisRoot is not null || (markedAnalysisRoots?.Count ?? 0) > 0)
        {
            var analysis = new List<Control>();
            if (invokedAnalysisRoot is not null)
                analysis.Add(Analyze(vm, "Analyze disk usage…",
                    [invokedAnalysisRoot]));
            if ((markedAnalysisRoots?.Count ?? 0) > 0)
                analysis.Add(Analyze(vm,
                    "Analyze selected folders…", markedAnalysisRoots!));
            analysis.Add(new Separator());

            // Keep analysis at the end of the ordinary object menu.
            // Properties remains the final ordinary command when available.
            var properties = vm.Services.Commands.Get("file.properties")?.Title;
            var propertiesIndex = items.FindIndex(c => c is MenuItem menuItem
                && menuItem.Header is string header && header == properties);
            // Without Properties, the trailing separator is dropped and the entries go after a new
            // separator. Example: [Open, Copy] plus [Analyze, Sep] becomes [Open, Copy, Sep,
            // Analyze].
            if (propertiesIndex < 0)
            {
                analysis.RemoveAt(analysis.Count - 1);
                if (items.Count > 0) items.Add(new Separator());
                items.AddRange(analysis);
            }
            else items.InsertRange(propertiesIndex, analysis);
        }
        // The recovery item is placed before Properties with a separator after it, or appended
        // after a separator.
        var recovery = vm.RecoveryOfferForFocus();
        if (recovery is not null)
        {
            var item = new MenuItem
            {
                Header = recovery,
                Icon = MenuIconFactory.Create("tools.findDeleted")
            };
            item.Click += (_, _) => vm.RecoverFromFocus();
            var properties = vm.Services.Commands.Get("file.properties")?.Title;
            var index = items.FindIndex(c => c is MenuItem menuItem
                && menuItem.Header is string header && header == properties);
            if (index < 0)
                items.AddRange([new Separator(), item]);
            else items.InsertRange(index, [item, new Separator()]);
        }

        // Only for a focused file in a tab that has sidecars. BuildItems still applies
        // availability, so the item is added only if exactly one menu item comes back.
        if (vm.ActiveTab is { HasSidecars: true } tab
            && tab.Listing.TryGetFocused(out var focused)
            && focused.Kind == EntryKind.File)
        {
            var verifyItems = BuildItems(vm, ["file.verifyChecksums"]);
            if (verifyItems.Count == 1 && verifyItems[0] is MenuItem verify)
            {
                var properties = vm.Services.Commands.Get("file.properties")?.Title;
                var index = items.FindIndex(c => c is MenuItem menuItem
                    && menuItem.Header is string header && header == properties);
                if (index < 0)
                    items.AddRange([new Separator(), verify]);
                else items.Insert(index, verify);
            }
        }

        return new ContextMenu { ItemsSource = items };
    }

    /// <summary>
    /// The roots list is captured by the click handler and passed to OpenDiskSpace unchanged.
    /// </summary>
    internal static MenuItem Analyze(MainViewModel vm, string title,
        IReadOnlyList<string> roots)
    {
        var item = new MenuItem
        {
            Header = title,
            Icon = MenuIconFactory.Create("tools.diskSpace")
        };
        item.Click += (_, _) => vm.OpenDiskSpace(roots, false);
        return item;
    }

    /// <summary>The first chord that runs <paramref name="id"/>, as the main menu shows it: F2 runs the user menu, so Rename shows Shift+F6.</summary>
    private static KeyChord ShownChord(MainViewModel vm, string id)
    {
        var keymap = vm.Services.Keymap;
        // Resolving each chord in the Global and Panel contexts skips chords that another command
        // takes over. Callers check Key before turning the result into a gesture.
        return keymap.GetChords(id).FirstOrDefault(c => keymap.Resolve(c, [CommandContext.Global, CommandContext.Panel]) == id);
    }

    /// <summary>
    /// Returns null when there is no target or open-with is unavailable for it. A scope switches
    /// the click to OpenWithInAsync.
    /// </summary>
    internal static MenuItem? OpenWithItem(MainViewModel vm, ItemRef? target,
        CommandScope? scope = null)
    {
        if (target is null
            || !vm.OpenWithAvailability(target).Enabled) return null;
        const string id = "file.openWith";
        var item = new MenuItem
        {
            Header = vm.Services.Commands.Get(id).Title,
            Icon = MenuIconFactory.Create(id)
        };
        var chord = ShownChord(vm, id);
        if (chord.Key is not null && KeyMapper.ToGesture(chord) is { } gesture)
            item.InputGesture = gesture;
        item.Click += async (_, _) => await (scope is null
            ? vm.OpenWithAsync(target)
            : vm.OpenWithInAsync(scope, target));
        return item;
    }

    /// <summary>
    /// Separators are collapsed. A leading "-" is skipped, a "-" after another separator is
    /// skipped, and a trailing one is removed at the end. Example: ["-", "file.copy", "-", "-"]
    /// yields just the copy item.
    /// </summary>
    private static List<Control> BuildItems(MainViewModel vm,
        IReadOnlyList<string> items,
        MainViewModel.PermissionSelection? permissions = null,
        ItemRef? openWithTarget = null)
    {
        var controls = new List<Control>();
        foreach (var id in items)
        {
            if (id == "-")
            {
                if (controls.Count > 0 && controls[^1] is not Separator)
                    controls.Add(new Separator());
                continue;
            }

            if (id == "more")
            {
                // The submenu is built recursively without a permissions selection or open-with
                // target, and it is omitted when nothing in it is available.
                var more = BuildItems(vm, MoreItems);
                if (more.Count > 0)
                    controls.Add(new MenuItem
                    {
                        Header = "More LanteZo actions",
                        Icon = MenuIconFactory.Create("menu.more"),
                        ItemsSource = more
                    });
                continue;
            }

            // Ids with no registered command are skipped silently.
            if (vm.Services.Commands.Get(id) is not { } command)
                continue;
            // Open-with depends on the captured target rather than GetAvailability.
            if (id == "file.openWith")
            {
                if (OpenWithItem(vm, openWithTarget) is { } openWith)
                    controls.Add(openWith);
                continue;
            }
            // With a captured selection the permissions item is kept even when refused, disabled
            // with the refusal as its tooltip. Without a selection it falls through to the generic
            // availability check.
            if (id == "file.permissionsOwnership" && permissions is { } captured)
            {
                var refusal = captured.Refusal;
                var item = new MenuItem
                {
                    Header = command.Title,
                    Icon = MenuIconFactory.Create(id),
                    IsEnabled = refusal is null
                };
                if (refusal is not null)
                {
                    ToolTip.SetTip(item, refusal);
                    ToolTip.SetShowOnDisabled(item, true);
                    AutomationProperties.SetHelpText(item, refusal);
                }
                item.Click += async (_, _) =>
                    await vm.InspectPermissionsAsync(captured);
                controls.Add(item);
                continue;
            }

            // A command that reports itself unavailable is omitted entirely;
            // otherwise the menu would offer dead entries.
            var availability = vm.GetAvailability(id);
            if (!availability.Enabled) continue;

            var control = new MenuItem
            {
                Header = command.Title,
                Icon = MenuIconFactory.Create(id)
            };
            // Every listed command shows its bound gesture, when it has one.
            var chord = ShownChord(vm, id);
            if (chord.Key is not null && KeyMapper.ToGesture(chord) is { } gesture)
                control.InputGesture = gesture;
            // Generic items run through vm.Execute by id, so the command acts on whatever is
            // current when clicked.
            control.Click += (_, _) => vm.Execute(id);
            controls.Add(control);
        }
        // Drops a separator left last when the final ids were skipped or were separators.
        if (controls.Count > 0 && controls[^1] is Separator) controls.RemoveAt(controls.Count - 1);
        return controls;
    }
}
