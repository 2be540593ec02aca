using Avalonia.Controls;
using Avalonia.Media;

namespace LanteZo.App.Controls;

/// <summary>
/// A tooltip of a title, an optional shortcut, a body and further notes, each on its own line.
/// The notes list explanations; the footer ends the tip in a quieter face.
/// </summary>
public sealed class RichTip : StackPanel
{
    public RichTip(string? title, string? shortcut = null, string? body = null,
        IReadOnlyList<string>? notes = null, string? footer = null, string? help = null)
    {
        body ??= help;
        Title = title;
        Body = body;
        Spacing = 4;
        MaxWidth = 420;
        if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(shortcut))
        {
            var heading = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
            if (!string.IsNullOrEmpty(title))
                heading.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(shortcut))
                heading.Children.Add(new TextBlock { Text = shortcut, Opacity = 0.75 });
            Children.Add(heading);
        }
        if (!string.IsNullOrEmpty(body)) Children.Add(Line(body));
        foreach (string note in notes ?? []) Children.Add(Line(note));
        if (!string.IsNullOrEmpty(footer))
        {
            var quiet = Line(footer);
            quiet.Opacity = 0.75;
            Children.Add(quiet);
        }
    }

    public string? Title { get; }

    public string? Body { get; }

    public override string ToString() => string.IsNullOrEmpty(Body) ? Title ?? "" : $"{Title}: {Body}";

    private static TextBlock Line(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };
}
