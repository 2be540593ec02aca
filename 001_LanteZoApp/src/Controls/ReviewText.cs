/*
 * Registers an attached brush property, PathForeground, that can be set on TextBlock elements,
 * with typed get and set helpers; the class only owns it and cannot be instantiated.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LanteZo.App.Controls;

public sealed class ReviewText
{
    private ReviewText()
    {
    }

    public static readonly AttachedProperty<IBrush?> PathForegroundProperty =
        AvaloniaProperty.RegisterAttached<ReviewText, TextBlock, IBrush?>("PathForeground");

    public static IBrush? GetPathForeground(TextBlock element)
    {
        return element.GetValue(PathForegroundProperty);
    }

    public static void SetPathForeground(TextBlock element, IBrush? value)
    {
        element.SetValue(PathForegroundProperty, value);
    }
}
