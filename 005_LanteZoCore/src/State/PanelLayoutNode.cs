namespace LanteZo.Core.State;

// The panel area's split tree: a node is either a panel (id set, Children
// empty) or a split (Stacked decides the stacking direction, Children the
// top-to-bottom / left-to-right order, Size the weight among the parent's
// children).
public sealed class PanelLayoutNode
{
    public string? PanelId { get; set; }          // panels only, e.g. "panel0"
    public bool Stacked { get; set; }             // splits only
    /// <summary>
    /// A default of 1 gives siblings created without a size equal weight.
    /// </summary>
    public double Size { get; set; } = 1;         // weight among siblings
    public List<PanelLayoutNode> Children { get; set; } = [];   // splits only

    /// <summary>
    /// Only PanelId decides, so a node with an id counts as a panel even if Children is non-empty.
    /// </summary>
    public bool IsPanel => PanelId is not null;

    public static PanelLayoutNode Panel(string id, double size = 1) =>
        new() { PanelId = id, Size = size };

    public static PanelLayoutNode Split(bool stacked, IEnumerable<PanelLayoutNode> children,
                                        double size = 1) =>
        new() { Stacked = stacked, Children = [.. children], Size = size };

    /// <summary>
    /// Children are cloned recursively, so editing the copy never changes this tree.
    /// </summary>
    public PanelLayoutNode Clone() => new()
    {
        PanelId = PanelId,
        Stacked = Stacked,
        Size = Size,
        Children = [.. Children.Select(c => c.Clone())],
    };

    /// <summary>
    /// A panel in a row beside two stacked panels reads "cols(panel0,rows(panel1,panel2))".
    /// </summary>
    public override string ToString() => IsPanel
        ? PanelId!
        : (Stacked ? "rows(" : "cols(") + string.Join(",", Children.Select(c => c.ToString())) + ")";
}
