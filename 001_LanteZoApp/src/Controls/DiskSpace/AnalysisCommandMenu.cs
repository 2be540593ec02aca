using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace LanteZo.App.Controls.DiskSpace;

/// <summary>
/// A button that opens a flyout of further commands. The commands are ordinary controls in
/// Commands; Mirror copies one into a context menu item.
/// </summary>
internal class AnalysisCommandMenu : Button
{
    private readonly Flyout _flyout;

    internal AnalysisCommandMenu(string label, string help)
    {
        Content = label;
        AutomationProperties.SetName(this, label);
        AutomationProperties.SetHelpText(this, help);
        ToolTip.SetTip(this, new RichTip(label, null, help));
        Commands = new WrapPanel { Orientation = Orientation.Vertical, ItemSpacing = 4, MaxWidth = 360 };
        _flyout = new Flyout { Content = Commands, Placement = PlacementMode.BottomEdgeAlignedLeft };
        Flyout = _flyout;
        // A command that runs from the flyout closes it.
        Commands.AddHandler(ClickEvent, (_, _) => _flyout.Hide(), RoutingStrategies.Bubble);
    }

    protected override Type StyleKeyOverride => typeof(Button);

    internal Panel Commands { get; }

    /// <summary>Closes the flyout, so that its controls can move to another parent.</summary>
    internal void Collapse() => _flyout.Hide();

    /// <summary>
    /// A menu item doing what the command does: a hidden command has none, a check box becomes a
    /// checkable item, a button an item that clicks it. The menu closes first.
    /// </summary>
    internal static MenuItem? Mirror(Control command, Action close)
    {
        if (!command.IsVisible) return null;
        string header = AutomationProperties.GetName(command) is { Length: > 0 } name
            ? name
            : (command as ContentControl)?.Content as string ?? (command as ContentControl)?.Content?.ToString() ?? "";
        var item = new MenuItem { Header = header, IsEnabled = command.IsEnabled };
        if (ToolTip.GetTip(command) is { } tip and not Control) ToolTip.SetTip(item, tip);
        if (command is ToggleButton toggle)
        {
            item.ToggleType = MenuItemToggleType.CheckBox;
            item.IsChecked = toggle.IsChecked == true;
            item.Click += (_, _) => { close(); toggle.IsChecked = toggle.IsChecked != true; };
        }
        else if (command is Button button)
        {
            item.Click += (_, _) =>
            {
                close();
                if (button.IsEnabled) button.RaiseEvent(new RoutedEventArgs(ClickEvent));
            };
        }
        else return null;
        return item;
    }
}

/// <summary>The actions menu of an analysis: saving, opening, exporting and the like.</summary>
internal sealed class AnalysisActions : AnalysisCommandMenu
{
    internal AnalysisActions()
        : base("Analysis actions", "Save, open, compare, import and export this analysis, and the other actions of its results.")
    {
        Content = "Actions ▾";
    }
}

/// <summary>Chooses one of a few views of the same analysis.</summary>
internal sealed class AnalysisViewSwitch : ComboBox
{
    internal AnalysisViewSwitch(string name, IReadOnlyList<string> views)
    {
        ItemsSource = views;
        SelectedIndex = 0;
        MinWidth = 110;
        AutomationProperties.SetName(this, name);
    }

    protected override Type StyleKeyOverride => typeof(ComboBox);
}
