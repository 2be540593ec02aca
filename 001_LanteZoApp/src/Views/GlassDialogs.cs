using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.ViewModels;

namespace LanteZo.App.Views;

/// <summary>Builds the loading-style dialogs that the overlay shows with ResolveLoadingAsync.</summary>
internal static class GlassDialogs
{
    /// <summary>
    /// A dialog of a message and further parts shown in order: controls as they are, text as
    /// wrapped lines. Its footer is set by the caller.
    /// </summary>
    internal static GlassDialog CreateLoadingDialog(string title, string message, params object?[] parts) =>
        new(title, message, parts);

    /// <summary>A dialog that only tells something; its one button closes it.</summary>
    internal static GlassDialog CreateInfoDialog(string title, string message) =>
        new(title, message, []) { Footer = new DialogButtonPanel { ConfirmLabel = null, CancelLabel = "Close" } };
}

internal sealed class GlassDialog
{
    private readonly string _message;
    private readonly object?[] _parts;
    private DialogButtonPanel? _footer;
    private DialogCloser? _closer;

    internal GlassDialog(string title, string message, object?[] parts)
    {
        Title = title;
        _message = message;
        _parts = parts;
    }

    internal string Title { get; }

    internal DialogButtonPanel? Footer
    {
        get => _footer;
        set
        {
            _footer = value;
            if (value is not null) value.Dialog = this;
        }
    }

    internal void Attach(DialogCloser closer)
    {
        _closer = closer;
        // A footer with only a way out closes the dialog through it without further wiring.
        if (_footer is { ConfirmButton: null, CancelButton: { } cancel }) cancel.Click += (_, _) => CancelAndClose();
    }

    internal Control CreateContent()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = _message, TextWrapping = TextWrapping.Wrap });
        foreach (object? part in _parts)
        {
            if (part is Control control) panel.Children.Add(control);
            else if (part is string { Length: > 0 } text) panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        }
        if (_footer is not null) panel.Children.Add(_footer);
        // Enter confirms where nothing inside took the key, as a dialog's default button would.
        panel.KeyDown += (_, e) =>
        {
            if (e.Handled || e.Key != Avalonia.Input.Key.Enter || e.KeyModifiers != Avalonia.Input.KeyModifiers.None) return;
            if (_footer?.ConfirmButton is not { IsEnabled: true } confirm) return;
            e.Handled = true;
            confirm.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        };
        return panel;
    }

    internal void CancelAndClose() => _closer?.Close(false);

    internal void CloseWithResult(object? result) => _closer?.Close(result);
}
