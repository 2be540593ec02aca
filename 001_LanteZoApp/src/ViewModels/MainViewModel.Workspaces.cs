using LanteZo.App.Services;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.State;

namespace LanteZo.App.ViewModels;

/// <summary>The panels of one command's reach: a context menu's commands act on the tab it was opened on.</summary>
internal sealed record CommandScope(PanelViewModel Panel, TabViewModel Tab);

// The workspace as a whole: open a saved or transferred arrangement of panels and tabs, and save
// what an import selected.
public sealed partial class MainViewModel
{
    /// <summary>Makes the listing of a new tab; the app sets it up with the shared services.</summary>
    internal Func<ListingModel>? NewListing { get; set; }

    /// <summary>The workspace shown before the last one replaced it, which can be restored.</summary>
    internal WorkspaceState? PreviousWorkspace { get; private set; }

    /// <summary>Raised after the panels were replaced, so the window shows the new ones.</summary>
    internal event Action? WorkspaceReplaced;

    /// <summary>A new tab of a panel showing a location.</summary>
    internal TabViewModel OpenTab(PanelViewModel panel, Location location, string? focus = null)
    {
        var listing = (NewListing ?? throw new InvalidOperationException("No listing can be made before the window opens."))();
        var tab = new TabViewModel(listing);
        try { tab.Navigate(location, focus); }
        catch { tab.Dispose(); throw; }
        return panel.Add(tab);
    }

    /// <summary>The panels and tabs as a workspace file keeps them.</summary>
    internal WorkspaceState CaptureWorkspace(string name = "")
    {
        var state = new WorkspaceState { Name = name, ActivePanelId = Workspace.ActivePanel?.Id, Tree = Workspace.LayoutTree };
        foreach (var panel in Workspace.Panels)
        {
            var saved = new PanelState { Id = panel.Id, TargetPanelId = panel.TargetPanelId, ActiveTab = Math.Max(0, panel.ActiveTab is { } a ? panel.Tabs.IndexOf(a) : 0) };
            foreach (var tab in panel.Tabs)
                if (tab.Location is { } location)
                    saved.Tabs.Add(new TabState { Location = location, CustomName = tab.CustomName, Locked = tab.Locked, ReturnToRoot = tab.ReturnToRoot, ColumnProfile = tab.ColumnProfile,
                        SortField = tab.Listing.Sort.Field, SortDescending = tab.Listing.Sort.Descending, Filter = tab.Listing.Filter?.Text,
                        FocusName = tab.Listing.TryGetFocused(out var focused) ? focused.Name : null, BackHistory = [.. tab.BackHistory], ForwardHistory = [.. tab.ForwardHistory] });
            state.Panels.Add(saved);
        }
        return state;
    }

    /// <summary>
    /// Replaces the panels and tabs with those of a workspace; the present ones are kept as the
    /// previous workspace. A tab whose location cannot be listed is left out.
    /// </summary>
    internal void ApplyWorkspace(WorkspaceState state)
    {
        if (state.Panels.Count == 0) throw new InvalidOperationException("The workspace has no panels.");
        PreviousWorkspace = CaptureWorkspace();
        foreach (var panel in Workspace.Panels.ToList())
            foreach (var tab in panel.Tabs.ToList()) tab.Dispose();
        Workspace.ActivePanel = null;
        Workspace.Panels.Clear();
        foreach (var saved in state.Panels)
        {
            var panel = new PanelViewModel(Services, saved.Id) { TargetPanelId = saved.TargetPanelId };
            Workspace.Add(panel);
            foreach (var tabState in saved.Tabs)
            {
                var tab = OpenTab(panel, tabState.Location, tabState.FocusName);
                tab.CustomName = tabState.CustomName;
                tab.Locked = tabState.Locked;
                tab.ReturnToRoot = tabState.ReturnToRoot;
                tab.ColumnProfile = Math.Clamp(tabState.ColumnProfile, 0, Services.Columns.Profiles.Count - 1);
                tab.Listing.Sort = tab.Listing.Sort with { Field = tabState.SortField, Descending = tabState.SortDescending };
                tab.Listing.Filter = Views.MainWindow.ParseFilter(Services, tabState.Filter ?? "", out _);
                tab.BackHistory.AddRange(tabState.BackHistory);
                tab.ForwardHistory.AddRange(tabState.ForwardHistory);
            }
            if (panel.Tabs.Count > 0) panel.ActiveTab = panel.Tabs[Math.Clamp(saved.ActiveTab, 0, panel.Tabs.Count - 1)];
        }
        if (state.Tree is { } tree && PanelLayout.Matches(tree, Workspace.Panels.Select(p => p.Id))) Workspace.LayoutTree = tree;
        Workspace.ActivePanel = Workspace.Panels.FirstOrDefault(p => p.Id == state.ActivePanelId) ?? Workspace.Panels[0];
        WorkspaceReplaced?.Invoke();
    }

    private string WorkspacePath(string name) => Path.Join(Services.Paths.WorkspacesDirectory, name + ".json");

    /// <summary>Opens a saved workspace by name in place of the present panels.</summary>
    internal async Task OpenNamedWorkspaceAsync(string name)
    {
        if (WorkspaceNameProblem(name) is { } problem)
        {
            Notify(problem, true);
            return;
        }
        var state = await Task.Run(() => JsonFileStore.Load(WorkspacePath(name), AppWorkspaceJsonContext.Default.WorkspaceState, 0,
            () => new WorkspaceState(), out var status) is { Panels.Count: > 0 } loaded && status is StateLoadStatus.Loaded or StateLoadStatus.RecoveredFromBackup ? loaded : null);
        if (state is null)
        {
            Notify($"The workspace “{Formatters.SafeName(name)}” could not be read.", true);
            return;
        }
        ApplyWorkspace(state);
        Notify($"Opened the workspace “{Formatters.SafeName(name)}”.");
    }

    /// <summary>
    /// Saves what an import selected: each workspace as a named workspace file, the bookmarks into
    /// the bookmark store, and the preferences into the settings. A part that fails is reported in
    /// the result and does not stop the others.
    /// </summary>
    internal async Task<ImportSaveResult> SaveSettingsImportAsync(ImportSelection selection)
    {
        var result = new ImportSaveResult();
        if (ImportReadOnly)
        {
            result.Errors.Add("The settings of this profile are read-only; nothing was imported.");
            return result;
        }
        var used = NamedWorkspaces().ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var workspace in selection.Workspaces)
        {
            string name = workspace.Name;
            if (WorkspaceNameProblem(name) is { } problem || used.Contains(name))
            {
                result.Errors.Add($"“{Formatters.SafeName(name)}”: " + (WorkspaceNameProblem(name) ?? "a workspace of that name exists."));
                continue;
            }
            try
            {
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(Services.Paths.WorkspacesDirectory);
                    JsonFileStore.Save(WorkspacePath(name), workspace, AppWorkspaceJsonContext.Default.WorkspaceState);
                });
                used.Add(name);
                result.Workspaces.Add(name);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                result.Errors.Add($"“{Formatters.SafeName(name)}” was not saved: " + Formatters.SafeName(error.Message));
            }
        }
        if (selection.Bookmarks.Count > 0)
        {
            if (Services.HistoryReadOnly) result.Errors.Add("The bookmark store is read-only; no bookmark was added.");
            else
            {
                var merge = MergeImportedBookmarks(Services.History.Bookmarks, selection.Bookmarks);
                Services.History.Bookmarks.AddRange(merge.Additions);
                try
                {
                    Services.History.Save();
                    result.Bookmarks = merge.Additions.Count;
                    result.DuplicateBookmarks = merge.Duplicates;
                    result.UnnumberedBookmarks = merge.Unnumbered;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    result.Errors.Add("The bookmarks were not saved: " + Formatters.SafeName(error.Message));
                }
            }
        }
        if (selection.Preferences.Count > 0)
        {
            foreach (var (key, value) in selection.Preferences) SettingsImport.SetPreference(Services.Settings, key, value);
            try
            {
                Services.SaveSettings();
                result.Preferences = selection.Preferences.Count;
                RefreshAppearance();
                foreach (var panel in Workspace.Panels)
                    foreach (var tab in panel.Tabs) tab.Listing.ShowHidden = Services.Settings.ShowHidden;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                result.Errors.Add("The preferences were not saved: " + Formatters.SafeName(error.Message));
            }
        }
        return result;
    }

    /// <summary>
    /// Uses a workspace copied from the other session (with its appearance, when one came), after
    /// the user confirmed the changes; remembers it for later administrator launches when asked.
    /// False when the workspace could not be used.
    /// </summary>
    internal Task<bool> UseTransferredWorkspaceAsync(WorkspaceTransfer transfer, bool remember, AppearanceTransferV1? appearance)
    {
        var home = Location.FileSystem(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        using var prepared = transfer.Prepare(home);
        try { ApplyWorkspace(prepared.State); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Notify("The workspace could not be used: " + Formatters.SafeName(error.Message), true);
            return Task.FromResult(false);
        }
        if (transfer.ColumnProfiles is { } profiles) Services.Columns = Controls.ColumnProfileSet.ForElevatedSession(profiles);
        if (appearance is not null)
        {
            appearance.ApplyTo(Services.Settings);
            RefreshAppearance();
        }
        string message = prepared.Skipped > 0
            ? $"Workspace applied; {prepared.Skipped:N0} folder(s) that are not available here were left out."
            : "Workspace applied to this session.";
        bool warning = false;
        if (remember && Services.AdministratorTransfers is { } store && Services.Paths.DataRoot is null)
        {
            try
            {
                if (appearance is null) store.RememberWorkspace(transfer);
                else store.RememberBoth(appearance, transfer);
                message += " It is remembered for future administrator launches.";
            }
            catch (Exception error) when (AdministratorTransferPreferences.IsStoreFailure(error))
            {
                warning = true;
                message += " Could not remember it. " + Formatters.SafeName(error.Message);
            }
        }
        Notify(message, warning);
        return Task.FromResult(true);
    }

    /// <summary>Open With from a context menu: only while its tab still shows the item's folder.</summary>
    internal Task OpenWithInAsync(CommandScope scope, ItemRef target)
    {
        if (!scope.Panel.Tabs.Contains(scope.Tab) || !Equals(scope.Tab.Location, target.Parent))
        {
            Notify("The location changed. Open its menu again.", false);
            return Task.CompletedTask;
        }
        Workspace.ActivePanel = scope.Panel;
        scope.Panel.ActiveTab = scope.Tab;
        return OpenWithAsync(target);
    }
}

[System.Text.Json.Serialization.JsonSerializable(typeof(WorkspaceState))]
internal sealed partial class AppWorkspaceJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
