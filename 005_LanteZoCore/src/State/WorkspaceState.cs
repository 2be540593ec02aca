namespace LanteZo.Core.State;

/// <summary>A saved arrangement of panels and their tabs.</summary>
public sealed class WorkspaceState
{
    public string Name { get; set; } = string.Empty;

    public List<PanelState> Panels { get; set; } = new();

    /// <summary>The <see cref="PanelState.Id"/> of the panel that has the focus.</summary>
    public string? ActivePanelId { get; set; }

    /// <summary>How two panels sit: "Columns" (side by side) or "Rows" (one above the other).</summary>
    public string Layout { get; set; } = "Columns";

    /// <summary>The split tree of more than two panels; null for the plain two-panel layout.</summary>
    public PanelLayoutNode? Tree { get; set; }
}

/// <summary>A bookmarked folder, optionally on a numbered shortcut slot (Ctrl+1 to Ctrl+9).</summary>
public sealed class BookmarkEntry
{
    public string Name { get; set; } = string.Empty;

    public required Resources.Location Location { get; set; }

    public int? Slot { get; set; }
}
