using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

/// <summary>
/// One file panel of the main window: its address box over the list of its shown tab. Enter in
/// the address box opens the typed folder; opening a folder row (or "..") navigates the tab.
/// </summary>
internal sealed class PanelView : DockPanel
{
    private readonly MainViewModel _main;
    private readonly TextBlock _state = new() { Margin = new Avalonia.Thickness(6, 2), Classes = { "muted" } };

    internal PanelView(MainViewModel main, PanelViewModel panel, string name)
    {
        _main = main;
        Panel = panel;
        AutomationProperties.SetName(Address, name + " address");
        AutomationProperties.SetName(List, name);
        SetDock(_tabs, Dock.Top);
        SetDock(Address, Dock.Top);
        SetDock(_filter, Dock.Top);
        SetDock(_state, Dock.Bottom);
        Children.Add(_tabs);
        Children.Add(Address);
        Children.Add(_filter);
        AutomationProperties.SetName(_filter, name + " filter");
        _filter.TextChanged += (_, _) => ApplyFilter();
        _filter.KeyDown += OnFilterKey;
        Children.Add(_state);
        Children.Add(new Grid { Children = { List, _preview } });
        Address.KeyDown += OnAddressKey;
        List.RowInvoked += Open;
        List.MenuRequested += OpenMenu;
        List.GotFocus += (_, _) => _main.Workspace.ActivePanel = Panel;
        Address.GotFocus += (_, _) => _main.Workspace.ActivePanel = Panel;
        // A view replaced by a new layout stops following its panel.
        AttachedToVisualTree += (_, _) => { panel.ActiveTabChanged += ShowTab; panel.Tabs.CollectionChanged += OnTabsChanged; ShowTab(); };
        DetachedFromVisualTree += (_, _) =>
        {
            panel.ActiveTabChanged -= ShowTab; panel.Tabs.CollectionChanged -= OnTabsChanged;
            if (_shown is not null) _shown.Listing.Changed -= OnListingChanged;
        };
        ShowTab();
        ApplyAppearance();
    }

    /// <summary>
    /// Shows the list in the list font size and row density of the settings, and quick view in
    /// the content font size.
    /// </summary>
    internal void ApplyAppearance()
    {
        var settings = _main.Services.Settings;
        List.SetValue(Avalonia.Controls.Documents.TextElement.FontSizeProperty, Math.Min(24, ReadabilityPolicy.ContentSize(settings.FontSize)));
        List.Compact = !ReadabilityPolicy.Comfortable(settings.RowDensity);
        _preview.FontSize = ReadabilityPolicy.ContentSize(settings.ContentFontSize);
        List.InvalidateMeasure();
        List.InvalidateVisual();
    }

    /// <summary>Quick view: what the other panel's focused item holds, in place of this panel's list.</summary>
    private readonly TextBox _preview = new()
    {
        IsReadOnly = true, IsVisible = false, AcceptsReturn = true, FontFamily = new Avalonia.Media.FontFamily("monospace"),
        TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
    };

    /// <summary>Shows a quick view text in place of the list; null shows the list again.</summary>
    internal void ShowPreview(string? text)
    {
        _preview.IsVisible = text is not null;
        List.IsVisible = text is null;
        _preview.Text = text ?? "";
    }

    internal bool ShowsPreview => _preview.IsVisible;

    /// <summary>The filter of the shown tab, as typed; hidden while the tab shows everything.</summary>
    private readonly TextBox _filter = new() { Margin = new Avalonia.Thickness(2, 0, 2, 2), IsVisible = false, Watermark = "Filter: *.txt;*.md, a part of the name, or >saved filter" };

    /// <summary>Shows the filter box with the focus in it, with a new text when one is given.</summary>
    internal void ShowFilter(string? text)
    {
        if (text is not null) _filter.Text = text;
        _filter.IsVisible = true;
        _filter.Focus();
        _filter.CaretIndex = _filter.Text?.Length ?? 0;
        if (text is not null && text.Trim().Length == 0) HideFilter();
    }

    private void HideFilter()
    {
        _filter.Text = "";
        _filter.IsVisible = false;
        List.Focus();
    }

    /// <summary>Filters the tab's listing by the typed mask; a mask that cannot be read leaves the listing as it was.</summary>
    private void ApplyFilter()
    {
        if (_shown is not { Listing: { IsDisposed: false } listing }) return;
        string text = _filter.Text ?? "";
        if (text == (listing.Filter?.Text ?? "")) return;
        var mask = MainWindow.ParseFilter(_main.Services, text, out var problem);
        if (problem is null) listing.Filter = mask;
        else _main.Notify(problem, true);
    }

    private void OnFilterKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) HideFilter();
        else if (e.Key == Key.Enter) List.Focus();
        else return;
        e.Handled = true;
    }

    /// <summary>The tabs of the panel, shown once it has more than one; a click shows a tab.</summary>
    private readonly WrapPanel _tabs = new() { Margin = new Avalonia.Thickness(2, 2, 2, 0) };

    private void OnTabsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => ShowTabs();

    internal void ShowTabs()
    {
        _tabs.Children.Clear();
        _tabs.IsVisible = Panel.Tabs.Count > 1;
        foreach (var tab in Panel.Tabs)
        {
            var button = new Avalonia.Controls.Primitives.ToggleButton
            {
                Content = (tab.Locked ? "🔒 " : "") + Services.Formatters.SafeName(tab.Title),
                IsChecked = ReferenceEquals(tab, Panel.ActiveTab), Padding = new Avalonia.Thickness(8, 2), Focusable = false,
            };
            button.Click += (_, _) =>
            {
                if (Panel.Tabs.Contains(tab)) Panel.ActiveTab = tab;
                _main.Workspace.ActivePanel = Panel;
                List.Focus();
            };
            _tabs.Children.Add(button);
        }
    }

    internal PanelViewModel Panel { get; }

    internal PanelAddressTextBox Address { get; } = new() { Margin = new Avalonia.Thickness(2), VerticalContentAlignment = VerticalAlignment.Center };

    internal FileListControl List { get; } = new();

    private TabViewModel? _shown;

    private void ShowTab()
    {
        if (_shown is not null) _shown.Listing.Changed -= OnListingChanged;
        _shown = Panel.ActiveTab;
        List.Tab = _shown;
        if (_shown is not null) _shown.Listing.Changed += OnListingChanged;
        UpdateAddress();
        ShowTabs();
        _filter.Text = _shown?.Listing.Filter?.Text ?? "";
        _filter.IsVisible = _filter.Text.Length > 0;
        FollowArchive();
    }

    /// <summary>However the shown tab got into an archive, it goes on the way Open goes in, asking for a password that is needed.</summary>
    private void FollowArchive()
    {
        if (_shown is not null && TopLevel.GetTopLevel(this) is MainWindow window) window.FollowArchive(_shown);
    }

    private void OnListingChanged(object? sender, ListingChange change)
    {
        UpdateAddress();
        FollowArchive();
        if (Panel.Tabs.Count > 1 && (change & ListingChange.State) != 0) ShowTabs();
    }

    private void UpdateAddress()
    {
        var listing = _shown?.Listing;
        string display = listing?.Location is { } location ? _main.Services.Providers.Display(location) : "";
        if (!Address.IsKeyboardFocusWithin) Address.Text = display;
        _state.Text = listing is null ? "" : listing.State switch
        {
            ListingState.Loading or ListingState.Idle => "Reading…",
            ListingState.Failed => "Not readable: " + Services.Formatters.SafeName(listing.Error ?? "unknown error"),
            _ => Services.Formatters.Plural(listing.VisibleCount - (listing.HasParentRow ? 1 : 0), "item", "items") + (listing.HasMarks ? $", {listing.MarkedCount:N0} marked" : ""),
        };
        if (listing?.Location is { } shown && listing.State is ListingState.Complete) _main.Services.History.Visit(shown);
    }

    private void OnAddressKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            UpdateAddress();
            List.Focus();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter || _shown is not { } tab) return;
        e.Handled = true;
        string text = (Address.Text ?? "").Trim();
        if (text.Length == 0) return;
        // A folder path opens here; any other text is refused with its reason.
        string path;
        try { path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(text), tab.Path ?? Environment.CurrentDirectory); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            _main.Notify("That is not a folder path: " + Services.Formatters.SafeName(error.Message), true);
            return;
        }
        if (!Directory.Exists(path))
        {
            _main.Notify($"There is no folder “{Services.Formatters.SafeName(path)}”.", true);
            return;
        }
        tab.Navigate(Location.FileSystem(path));
        List.Focus();
    }

    /// <summary>
    /// Opens the context menu of a row (its item's commands) or, for the parent row or empty
    /// space, of the folder the panel shows.
    /// </summary>
    private void OpenMenu(int row)
    {
        _main.Workspace.ActivePanel = Panel;
        if (_shown is not { Listing: { IsDisposed: false } listing } tab || listing.Location is not { } location) return;
        if (row < 0 || listing.GetVisible(row).Kind == EntryKind.Parent)
        {
            ContextMenuFactory.BuildBackground(_main, Panel, tab, location).Open(List);
            return;
        }
        // A row's menu is the focused item's, as the context-menu command opens it at this list.
        listing.SetFocus(row);
        _main.Execute("file.contextMenu");
    }

    /// <summary>Opens a row: a folder (or the parent row) is shown in this tab; a file is opened as Open opens it (an archive as a folder, else viewed).</summary>
    private void Open(int row)
    {
        if (_shown is not { Listing: { IsDisposed: false } listing } tab || listing.Location is not { } location) return;
        if (row < 0 || row >= listing.VisibleCount) return;
        var entry = listing.GetVisible(row);
        var provider = _main.Services.Providers.For(location);
        // A locked tab keeps its folder: the commands open the other one in a new tab.
        if (tab.Locked && row == listing.FocusedIndex && (entry.Kind == EntryKind.Parent || provider.GetChildLocation(location, entry) is not null))
        {
            _main.Execute(entry.Kind == EntryKind.Parent ? "nav.parent" : "nav.enter");
            return;
        }
        if (entry.Kind == EntryKind.Parent)
        {
            if (provider.GetParent(location) is { } parent) tab.Navigate(parent, provider.GetNameInParent(location));
            return;
        }
        if (provider.GetChildLocation(location, entry) is { } child)
        {
            tab.Navigate(child);
            return;
        }
        if (entry.Kind == EntryKind.File) _main.Execute("file.open");
    }
}
