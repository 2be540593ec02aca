using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.State;

namespace LanteZo.App.Views;

// The settings screen: one page per editor (saved filters, user commands, file associations,
// disk-usage history) and the import of other file managers' settings. Save applies every page
// that parses; the first page that does not is shown with its problem.
internal static partial class SettingsDialog
{
    internal const string UserCommandsPage = "User commands";

    internal static async Task ShowAsync(MainViewModel vm, string? page = null)
    {
        var services = vm.Services;
        string sample = vm.ActiveTab?.Path ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        bool readOnly = services.SettingsReadOnly;
        var tools = services.Tools;
        var filters = new SavedFiltersEditor(services.Settings.Filters, readOnly, services.Jobs);
        var commands = new UserCommandsEditor(tools.State.UserCommands, sample, readOnly || tools.IsReadOnly, services.Jobs, services.Keymap.GetGestureText("app.userMenu"));
        var associations = new AssociationsEditor(tools.State.Associations, () => services.Settings.Filters, sample, readOnly || tools.IsReadOnly, services.Jobs);
        var history = new AnalysisHistorySettingsEditor(services.AnalysisHistory.Policy, services.Paths.AnalysisHistoryDirectory);
        var status = new TextBlock { Classes = { "error" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var import = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = "Import settings, workspaces and bookmarks from another file manager.", TextWrapping = Avalonia.Media.TextWrapping.Wrap } } };
        foreach (var source in Enum.GetValues<ImportSource>())
        {
            var button = new Button { Content = "Import from " + source switch
            {
                ImportSource.TotalCommander => "Total Commander…",
                ImportSource.DoubleCommander => "Double Commander…",
                ImportSource.FarManager => "Far Manager…",
                _ => "Altap Salamander…",
            } };
            button.IsEnabled = !vm.ImportReadOnly;
            button.Click += async (_, _) =>
            {
                if (await SettingsImportDialog.ShowAsync(vm, source, button, () => false) is { } result)
                    await SettingsImportDialog.ShowResultAsync(vm, result);
            };
            import.Children.Add(button);
        }
        // On Windows the appearance and workspace go between the normal and the administrator window here too. No page
        // here edits the appearance, so their draft never holds back a replaced one.
        if (OperatingSystem.IsWindows())
        {
            var transfer = new Button { Content = AppearanceTransferDialog.ActionLabel };
            transfer.Click += async (_, _) => { if (OperatingSystem.IsWindows()) await AppearanceTransferDialog.ShowAsync(vm, false); };
            import.Children.Add(transfer);
        }
        // Each page header is a tab stop: in the theme's strip (taken once) Shift+Tab stuck on a page's first control
        // and a round from the dialog's last button skipped the headers and that control.
        var tabs = new TabControl { ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { [KeyboardNavigation.TabNavigationProperty] = KeyboardNavigationMode.Continue }) };
        foreach (var (header, content) in new (string, Control)[]
                 {
                     ("Saved filters", filters.View), (UserCommandsPage, commands.View), ("File associations", associations.View),
                     ("Disk usage history", history.View), ("Import", import),
                 })
            tabs.Items.Add(new TabItem { Header = header, Content = new ScrollViewer { Content = content } });
        if (page is not null)
            tabs.SelectedItem = tabs.Items.OfType<TabItem>().FirstOrDefault(t => Equals(t.Header, page));
        var body = new DockPanel { Children = { status, tabs } };
        DockPanel.SetDock(status, Dock.Bottom);
        var closer = new DialogCloser();
        // The pages are read when Save is pressed, not while the user types: reading one moves the
        // focus to its first problem and rebuilds the user-command list.
        var buttons = new DialogButtonList(new DialogButton("Save", true, IsDefault: true) { InvokeAsync = () => { if (Validate()) closer.Close(true); return Task.CompletedTask; } },
            new DialogButton("Cancel", false, IsCancel: true));

        bool Fail(string? error, Control field, int index)
        {
            status.Text = error ?? "A setting is not valid.";
            tabs.SelectedIndex = index;
            field.Focus();
            return false;
        }
        // Every page is read before anything is written, so a page that does not parse changes nothing.
        bool Validate()
        {
            if (readOnly) return true;
            if (!filters.TryGet(out _, out var error, out var field)) return Fail(error, field, 0);
            if (!commands.TryGet(out _, out error, out field)) return Fail(error, field, 1);
            if (!associations.TryGet(out _, out error, out var associationField)) return Fail(error, associationField ?? (Control)tabs, 2);
            if (!history.TryGet(out _, out error, out var invalid)) return Fail(error, invalid, 3);
            return true;
        }
        // The tab control itself takes no focus: its shown page's header does, so the keys (Escape) reach the dialog.
        var shown = tabs.SelectedItem as TabItem ?? tabs.Items.OfType<TabItem>().First();
        if (await vm.Dialogs.ShowCustomAsync("Settings", body, buttons, initialFocus: shown, closer: closer, resizable: true,
                behavior: new() { DismissOnBackdrop = false, PreferredSize = new(820, 620), SizeKey = "settings" }) is not true || readOnly)
            return;
        filters.TryGet(out var savedFilters, out _, out _);
        commands.TryGet(out var userCommands, out _, out _);
        associations.TryGet(out var savedAssociations, out _, out _);
        history.TryGet(out var policy, out _, out _);
        // The reviewed history policy goes into the settings before they are written.
        if (!Equals(policy, services.AnalysisHistory.Policy))
            await services.AnalysisHistory.ReviewAndApplyAsync(vm.Dialogs, policy);
        try
        {
            services.Settings.Filters = savedFilters;
            services.SaveSettings();
            if (!tools.IsReadOnly) tools.Save(userCommands, savedAssociations);
            vm.Notify("Settings saved.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            vm.Notify("The settings were not saved: " + Formatters.SafeName(error.Message), true);
            return;
        }
    }
}
