namespace LanteZo.App.Views;

/// <summary>How the search dialog was left, and so which part of its result holds the answer.</summary>
public enum SearchDialogOutcome
{
    /// <summary>Closed without a result.</summary>
    Cancelled,
    /// <summary>The found items are shown as a result set in a panel (Set).</summary>
    ShowResults,
    /// <summary>One found item is opened in the panel, focused (Item).</summary>
    GoToItem,
    /// <summary>The search goes on after the dialog closed (Running stops it).</summary>
    Continue,
}
