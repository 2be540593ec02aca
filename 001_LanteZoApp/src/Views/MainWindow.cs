using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Platform;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

/// <summary>
/// The main window: the main menu and toolbar rendered from <see cref="MainMenuModel"/>, the two
/// file panels side by side with a splitter between them, a status line, and the layer its
/// dialogs show on. Each menu entry and toolbar button runs its command through the model.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly Grid _panels = new();
    private readonly List<PanelView> _panelViews = [];
    private readonly List<(Control Control, string Id)> _commandControls = [];
    private readonly TextBlock _status = new() { Margin = new Thickness(8, 3), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly List<PanelSplitter> _splitters = [];

    internal MainWindow(AppServices services, IPlatform platform, Func<ListingModel> newListing, string left, string right)
    {
        Title = "LanteZo";
        Width = 1200;
        Height = 760;
        var dialogLayer = new Panel();
        Model = new MainViewModel(services, new OverlayDialogService(dialogLayer, new DialogSizeStore(services.Settings, services.SaveSettings)), platform) { NewListing = newListing };
        Model.View.TopLevel = this;
        services.ActivePanelFolder = () => Model.ActiveTab?.Path;
        RegisterCommands();

        var menu = BuildMenu();
        var toolbar = _toolbar = new Border { Child = BuildToolbar() };
        DockPanel.SetDock(menu, Dock.Top);
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        var shell = new DockPanel { Children = { menu, toolbar, _places, _status, _commandRow, _panels } };
        Content = new Grid { Children = { shell, dialogLayer } };

        foreach (var (id, folder) in new[] { ("left", left), ("right", right) })
        {
            var panel = Model.Workspace.Add(new PanelViewModel(services, id));
            Model.OpenTab(panel, Location.FileSystem(folder));
        }
        ShowPanels();
        // The new panels' active list takes the keyboard: the one that held it is gone.
        Model.WorkspaceReplaced += () => { ShowPanels(); FocusActive(); };
        Model.AppearanceRefreshed += ApplyAppearance;
        Model.Workspace.ActivePanelChanged += RefreshCommands;
        Model.Notified += () => _status.Text = Model.LastNotification is { } last
            ? (last.IsError ? "⚠ " : "") + last.Message + (last.Occurrences > 1 ? $" (×{last.Occurrences})" : "")
            : "";
        // A finished operation is told in the status line, and the panels show its effect.
        services.Jobs.JobFinished += job => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            foreach (var view in _panelViews) view.Panel.ActiveTab?.Listing.Refresh();
            Model.Notify(job.Title + ": " + job.State.Describe() + (job.ItemsSkipped > 0 ? $", {job.ItemsSkipped:N0} skipped" : "") + (job.Issues.Count > 0 ? " — " + job.Issues[0].Message : "."),
                job.State is not JobState.Completed);
        });
        Opened += (_, _) => ActiveView()?.List.Focus();
        // The theme's window and text colours; the psychedelic one turns its hue with the theme clock,
        // which runs while the window is active.
        void Paint()
        {
            var palette = ThemeManager.Current;
            var window = Color.Parse(palette.Window).ToHsv();
            double hue = palette.Effect == ThemeEffect.Psychedelic ? (window.H + ThemeAnimation.Seconds * 20) % 360 : window.H;
            Background = new SolidColorBrush(HsvColor.ToRgb(hue, window.S, window.V));
            Foreground = new SolidColorBrush(Color.Parse(palette.Text));
        }
        Paint();
        ThemeManager.ThemeChanged += Paint;
        ThemeAnimation.Frame += Paint;
        Activated += (_, _) => ThemeAnimation.SetWindowActive(this, true);
        Deactivated += (_, _) => ThemeAnimation.SetWindowActive(this, false);
        Closed += (_, _) =>
        {
            ThemeManager.ThemeChanged -= Paint;
            ThemeAnimation.Frame -= Paint;
            foreach (var panel in Model.Workspace.Panels)
                foreach (var tab in panel.Tabs) tab.Dispose();
            try { services.History.Save(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        };
    }

    internal MainViewModel Model { get; }

    /// <summary>The window's peer reports the focused row of a file list, not the list, as the focus.</summary>
    protected override Avalonia.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new DescendantFocusWindowAutomationPeer(this);

    internal IReadOnlyList<PanelView> PanelViews => _panelViews;

    /// <summary>
    /// An automation focus request for an address box of a panel that is gone (replaced by a
    /// workspace change, say) or hidden would put the keyboard nowhere visible: it is dropped.
    /// </summary>
    internal bool ShouldRejectStalePanelAccessibilityFocus(PanelAddressTextBox box) =>
        !_panelViews.Any(view => ReferenceEquals(view.Address, box) && Model.Workspace.Panels.Contains(view.Panel))
        || !box.IsEffectivelyVisible;

    /// <summary>The splitter of an earlier layout no longer resizes anything: its focus request is dropped.</summary>
    internal bool ShouldRejectRetiredResizeAccessibilityFocus(PanelSplitter splitter) =>
        !_splitters.Contains(splitter) || !splitter.IsEffectivelyVisible;

    /// <summary>
    /// Shows the workspace's panels as its layout tree arranges them (only the maximized one while
    /// a panel is maximized), with a splitter between neighbours.
    /// </summary>
    private void ShowPanels()
    {
        _panels.Children.Clear();
        _panels.ColumnDefinitions.Clear();
        _panelViews.Clear();
        _splitters.Clear();
        var panels = Model.Workspace.Panels;
        var byId = panels.ToDictionary(p => p.Id);
        var tree = Model.Workspace.LayoutTree;
        if (_maximized is { } maximized && byId.ContainsKey(maximized)) tree = PanelLayoutNode.Panel(maximized);
        else _maximized = null;
        if (Build(tree) is { } root) _panels.Children.Add(root);
        RefreshCommands();

        Control? Build(PanelLayoutNode node)
        {
            if (node.PanelId is { } id)
            {
                if (!byId.TryGetValue(id, out var panel)) return null;
                int index = panels.IndexOf(panel);
                var view = new PanelView(Model, panel, index switch { 0 => "Left panel", 1 => "Right panel", _ => $"Panel {index + 1}" });
                _panelViews.Add(view);
                return view;
            }
            var grid = new Grid();
            var shown = new List<(PanelLayoutNode Node, int Slot)>();
            foreach (var child in node.Children)
            {
                if (Build(child) is not { } control) continue;
                if (shown.Count > 0)
                {
                    var splitter = new PanelSplitter
                    {
                        ResizeDirection = node.Stacked ? GridResizeDirection.Rows : GridResizeDirection.Columns,
                        Background = Brushes.Gray, Focusable = true,
                    };
                    Place(splitter, new GridLength(4));
                    _splitters.Add(splitter);
                    splitter.DragCompleted += (_, _) =>
                    {
                        // The new sizes are kept as the weights of the split's children.
                        foreach (var (shownNode, slot) in shown)
                            shownNode.Size = Math.Max(1, node.Stacked ? grid.RowDefinitions[slot].ActualHeight : grid.ColumnDefinitions[slot].ActualWidth);
                        double first = shown[0].Node.Size, total = shown.Sum(s => s.Node.Size);
                        splitter.Share = (int)Math.Round(100 * first / total);
                    };
                }
                shown.Add((child, Place(control, new GridLength(Math.Max(0.01, child.Size), GridUnitType.Star))));
            }
            return grid;

            int Place(Control control, GridLength length)
            {
                int slot;
                if (node.Stacked) { slot = grid.RowDefinitions.Count; grid.RowDefinitions.Add(new RowDefinition(length)); Grid.SetRow(control, slot); }
                else { slot = grid.ColumnDefinitions.Count; grid.ColumnDefinitions.Add(new ColumnDefinition(length)); Grid.SetColumn(control, slot); }
                grid.Children.Add(control);
                return slot;
            }
        }
    }

    private Menu BuildMenu()
    {
        var menu = new Menu();
        foreach (var (header, items) in MainMenuModel.Layout)
        {
            var top = new MenuItem { Header = header };
            AddItems(top, items);
            top.SubmenuOpened += (_, _) => RefreshCommands();
            menu.Items.Add(top);
        }
        return menu;
    }

    private void AddItems(MenuItem parent, IEnumerable<object> items)
    {
        foreach (var item in items)
        {
            switch (item)
            {
                case "-":
                    parent.Items.Add(new Separator());
                    break;
                case MainMenuModel.Submenu submenu:
                    var child = new MenuItem { Header = submenu.Header };
                    AddItems(child, submenu.Items);
                    parent.Items.Add(child);
                    break;
                case string id when MainMenuModel.IsPlatformApplicable(id):
                    var entry = new MenuItem { Header = CommandTitle(id), Icon = MenuIconFactory.Create(id) };
                    // The menu shows the first key that runs this entry (F2 runs the user menu, so Rename shows Shift+F6).
                    if (MenuChord(id) is { } chord && KeyMapper.ToGesture(chord) is { } gesture)
                        entry.InputGesture = gesture;
                    // The keyboard goes back to the file list first, so a dialog the entry opens hands it back there, not to the menu bar.
                    entry.Click += (_, _) => { ActiveView()?.List.Focus(); Model.Execute(id); };
                    _commandControls.Add((entry, id));
                    parent.Items.Add(entry);
                    break;
            }
        }
    }

    /// <summary>The toolbar: the default buttons, or the classic one row (with its separators) when the settings ask for it.</summary>
    private Control BuildToolbar()
    {
        _commandControls.RemoveAll(control => control.Control is Button);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(4, 2) };
        _classicToolbar = Model.Services.Settings.ClassicToolbar;
        foreach (var id in _classicToolbar ? MainMenuModel.Toolbar : MainMenuModel.PrimaryToolbar)
        {
            if (id == "-") bar.Children.Add(new Border { Width = 1, Margin = new Thickness(4, 2), Background = Brushes.Gray });
            if (id == "-" || !MainMenuModel.IsPlatformApplicable(id)) continue;
            var button = new Button { Content = MenuIconFactory.Create(id), Padding = new Thickness(6, 4) };
            ToolTip.SetTip(button, CommandTitle(id));
            Avalonia.Automation.AutomationProperties.SetName(button, CommandTitle(id));
            // As a menu entry does: the keyboard goes back to the file list first, so a dialog the button opens hands it back there.
            button.Click += (_, _) => { ActiveView()?.List.Focus(); Model.Execute(id); };
            _commandControls.Add((button, id));
            bar.Children.Add(button);
        }
        return bar;
    }

    /// <summary>Shows the appearance settings of the panels' lists and of the toolbar.</summary>
    private void ApplyAppearance()
    {
        foreach (var view in _panelViews) view.ApplyAppearance();
        if (_classicToolbar == Model.Services.Settings.ClassicToolbar) return;
        _toolbar.Child = BuildToolbar();
        RefreshCommands();
    }

    private string CommandTitle(string id) => Model.Services.Commands.Get(id)?.Title ?? id;

    /// <summary>Enables the entries and buttons (or only the buttons) of the commands that can run now.</summary>
    /// <summary>
    /// Takes <paramref name="message"/> off the status line once <paramref name="ended"/> holds after a change of the
    /// tab's listing, unless another message came since.
    /// </summary>
    private void ClearStatusWhen(TabViewModel tab, string message, Func<bool> ended)
    {
        void Check(object? sender, ListingChange change)
        {
            if (!ended()) return;
            tab.Listing.Changed -= Check;
            if (Model.LastNotification?.Message == message) _status.Text = "";
        }
        tab.Listing.Changed += Check;
    }

    private void RefreshCommands() => RefreshCommands(toolbarOnly: false);

    private void RefreshCommands(bool toolbarOnly)
    {
        foreach (var (control, id) in _commandControls)
        {
            if (toolbarOnly && control is not Button) continue;
            var availability = Model.GetAvailability(id);
            control.IsEnabled = availability.Enabled;
            // A disabled entry or button tells why when pointed at, and to a screen reader.
            string? reason = availability.Enabled ? null : availability.Reason;
            if (control is Button) ToolTip.SetTip(control, reason is null ? CommandTitle(id) : CommandTitle(id) + " — " + reason);
            else ToolTip.SetTip(control, reason);
            ToolTip.SetShowOnDisabled(control, true);
            Avalonia.Automation.AutomationProperties.SetHelpText(control, reason);
        }
    }

    private string? RunsOnKey(LanteZo.Core.Commands.KeyChord chord) =>
        Model.Services.Keymap.Resolve(chord, [LanteZo.Core.Commands.CommandContext.Global, LanteZo.Core.Commands.CommandContext.Panel]);

    /// <summary>The first key of a command that runs it here (a global binding of the same key runs first).</summary>
    private LanteZo.Core.Commands.KeyChord? MenuChord(string id) => Model.Services.Keymap.GetChords(id)
        .Where(c => RunsOnKey(c) == id).Select(c => (LanteZo.Core.Commands.KeyChord?)c).FirstOrDefault();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Model.Dialogs.IsOpen) return;
        // A saved shortcut of a user command or an association runs it; a key chord of the key
        // map runs its command, as the menu entry would: a key the window's global commands bind
        // (F2, the user menu) before the panels' own.
        if (KeyMapper.ToChord(e.Key, e.KeyModifiers) is not { } pressed) return;
        if (RunSavedShortcut(pressed)) e.Handled = true;
        else if (RunsOnKey(pressed) is { } id && _commandControls.Any(control => control.Id == id))
        {
            e.Handled = true;
            Model.Execute(id);
        }
    }
}
