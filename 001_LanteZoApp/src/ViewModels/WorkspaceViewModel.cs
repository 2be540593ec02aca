using System.Collections.ObjectModel;
using LanteZo.Core.State;

namespace LanteZo.App.ViewModels;

/// <summary>The file panels of the main window, how they are laid out, and which one is active.</summary>
public sealed partial class WorkspaceViewModel
{
    private PanelViewModel? _activePanel;

    public ObservableCollection<PanelViewModel> Panels { get; } = [];

    public PanelViewModel? ActivePanel
    {
        get => _activePanel;
        set
        {
            if (value is not null && !Panels.Contains(value))
                throw new ArgumentException("The panel is not one of this workspace's panels.", nameof(value));
            if (ReferenceEquals(_activePanel, value)) return;
            _activePanel = value;
            ActivePanelChanged?.Invoke();
        }
    }

    /// <summary>The split tree of the panels; side by side until set otherwise.</summary>
    public PanelLayoutNode LayoutTree { get; set; } = PanelLayout.Default([]);

    public event Action? ActivePanelChanged;

    /// <summary>Adds a panel; the first one becomes active and the layout takes the new panel in.</summary>
    public PanelViewModel Add(PanelViewModel panel)
    {
        Panels.Add(panel);
        ActivePanel ??= panel;
        if (!PanelLayout.Matches(LayoutTree, Panels.Select(p => p.Id)))
            LayoutTree = PanelLayout.Default(Panels.Select(p => p.Id).ToArray());
        return panel;
    }
}

/// <summary>Checks and builds the split trees of panels.</summary>
internal static class PanelLayout
{
    /// <summary>Whether the tree holds exactly these panels, each once.</summary>
    internal static bool Matches(PanelLayoutNode tree, IEnumerable<string> ids)
    {
        var expected = ids.ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        bool Walk(PanelLayoutNode node) => node.PanelId is { } id
            ? expected.Contains(id) && seen.Add(id)
            : node.Children.Count > 0 && node.Children.All(Walk);
        return Walk(tree) && seen.Count == expected.Count;
    }

    /// <summary>The panels side by side with equal weight; a single panel stands alone.</summary>
    internal static PanelLayoutNode Default(string[] ids) =>
        ids.Length == 1 ? PanelLayoutNode.Panel(ids[0]) : PanelLayoutNode.Split(false, ids.Select(id => PanelLayoutNode.Panel(id)));
}
