/*
 * Builds a dialog footer as a vertical stack: a wrapping status line, an optional info control and
 * a right-aligned row of Confirm and Cancel buttons. The button row is filled only when the panel
 * attaches to the visual tree, so a later label change updates a button's text but does not add or
 * remove that button.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace LanteZo.App.Views;

/// <summary>
/// The footer of a loading-style dialog: an optional status and note, then Confirm and Cancel.
/// Buttons named in WrapButtons come first in the row.
/// </summary>
internal sealed class DialogButtonPanel : StackPanel
{
    private readonly Button _confirm = new();
    /// <summary>
    /// IsCancel makes Escape click this button.
    /// </summary>
    private readonly Button _cancel = new() { IsCancel = true };
    private readonly TextBlock _status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
    private readonly ContentControl _info = new() { IsVisible = false };
    private readonly WrapPanel _row = new() { HorizontalAlignment = HorizontalAlignment.Right, ItemSpacing = 8 };
    /// <summary>
    /// The buttons get their Content only through ConfirmLabel and CancelLabel, so until those are
    /// assigned the buttons show no text even though these defaults keep them in the row.
    /// </summary>
    private string? _confirmLabel = "OK";
    private string? _cancelLabel = "Cancel";

    internal DialogButtonPanel()
    {
        Spacing = 8;
        _confirm.Classes.Add("primary");
        Children.Add(_status);
        Children.Add(_info);
        Children.Add(_row);
        // Runs on every attach, so re-attaching rebuilds the row from the current labels and
        // WrapButtons.
        AttachedToVisualTree += (_, _) => Arrange();
    }

    internal GlassDialog? Dialog { get; set; }

    internal List<string> WrapButtons { get; } = [];

    internal string? ConfirmLabel { get => _confirmLabel; set { _confirmLabel = value; _confirm.Content = value; } }

    internal string? CancelLabel { get => _cancelLabel; set { _cancelLabel = value; _cancel.Content = value; } }

    internal bool ConfirmEnabled { get => _confirm.IsEnabled; set => _confirm.IsEnabled = value; }

    internal string? Status
    {
        get => _status.Text;
        // A null or empty status hides the line, so it takes no space in the stack.
        set { _status.Text = value; _status.IsVisible = !string.IsNullOrEmpty(value); }
    }

    /// <summary>
    /// A null label means the button is left out of the row, so callers get null rather than a
    /// detached button.
    /// </summary>
    internal Button? ConfirmButton => _confirmLabel is null ? null : _confirm;

    internal Button? CancelButton => _cancelLabel is null ? null : _cancel;

    internal void SetInfoText(Control info)
    {
        _info.Content = info;
        _info.IsVisible = true;
    }

    private void Arrange()
    {
        _row.Children.Clear();
        var buttons = new List<(string Label, Button Button)>();
        if (_confirmLabel is not null) buttons.Add((_confirmLabel, _confirm));
        if (_cancelLabel is not null) buttons.Add((_cancelLabel, _cancel));
        // WrapButtons is matched against label text, not the button. OrderBy is stable, so with
        // WrapButtons = ["Cancel"] the row becomes Cancel, OK. Without a match, Confirm stays
        // before Cancel.
        foreach (var (_, button) in buttons.OrderBy(b => WrapButtons.Contains(b.Label) ? 0 : 1)) _row.Children.Add(button);
    }
}
