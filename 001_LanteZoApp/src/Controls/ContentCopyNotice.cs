/*
 * A banner that stays hidden until Show, holding a read-only wrapping text box for the copy result
 * and, docked right, Stop and Dismiss buttons. Show sets the text and makes Stop visible only
 * while a copy is running. Stop raises StopRequested; Dismiss raises it too while Stop is visible,
 * then hides the banner, so dismissing a running copy also asks it to stop.
 */
using Avalonia;
using Avalonia.Automation; using Avalonia.Controls; using Avalonia.Layout; using Avalonia.Media; using Avalonia.Interactivity;

namespace LanteZo.App.Controls;

internal sealed class ContentCopyNotice : Border
{
    private readonly TextBox _result;
    private readonly Button _stop;
    internal string ResultText => _result.Text ?? "";
    internal event Action? StopRequested;
    internal ContentCopyNotice()
    {
        _result = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 112, MinHeight = 44 };
        _stop = new() { Content = "Stop copy", IsVisible = false };
        IsVisible = false; Padding = new(8, 4); Classes.Add("banner");
        AutomationProperties.SetName(_result, "Copy result and completeness");
        var close = new Button { Content = "Dismiss copy result", VerticalAlignment = VerticalAlignment.Top }; close.Click += (_, _) => { if (_stop.IsVisible) StopRequested?.Invoke(); IsVisible = false; };
        _stop.Click += (_, _) => StopRequested?.Invoke(); Child = new DockPanel { Children = { new StackPanel { Spacing = 4, Margin = new(8, 0, 0, 0), Children = { _stop, close }, [DockPanel.DockProperty] = Dock.Right }, _result } };
    }
    internal void Show(string message, bool running = false) { _result.Text = message; _stop.IsVisible = running; IsVisible = true; }
}
