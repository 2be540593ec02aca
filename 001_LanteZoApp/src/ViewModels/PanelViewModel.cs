using System.Collections.ObjectModel;
using LanteZo.App.Services;

namespace LanteZo.App.ViewModels;

/// <summary>One file panel: its tabs, the tab shown, and the panel its commands target.</summary>
public sealed class PanelViewModel
{
    private TabViewModel? _activeTab;

    public PanelViewModel(AppServices services, string id)
    {
        Services = services;
        Id = id;
        Tabs.CollectionChanged += (_, _) =>
        {
            // Closing the shown tab shows its neighbour; the last tab leaves none.
            if (_activeTab is not null && !Tabs.Contains(_activeTab)) ActiveTab = Tabs.LastOrDefault();
        };
    }

    public string Id { get; }

    /// <summary>The services the panel's tabs list and act through.</summary>
    internal AppServices Services { get; }

    public ObservableCollection<TabViewModel> Tabs { get; } = [];

    public TabViewModel? ActiveTab
    {
        get => _activeTab;
        set
        {
            if (value is not null && !Tabs.Contains(value))
                throw new ArgumentException("The tab is not one of this panel's tabs.", nameof(value));
            if (ReferenceEquals(_activeTab, value)) return;
            _activeTab = value;
            ActiveTabChanged?.Invoke();
        }
    }

    /// <summary>The panel that copy and move target; null for the other panel of two.</summary>
    public string? TargetPanelId { get; set; }

    public event Action? ActiveTabChanged;

    public TabViewModel Add(TabViewModel tab)
    {
        Tabs.Add(tab);
        ActiveTab ??= tab;
        return tab;
    }
}
