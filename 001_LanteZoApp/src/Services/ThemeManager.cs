using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;

namespace LanteZo.App.Services;

/// <summary>
/// The themes the settings can name, the one in force, and the colour arithmetic that keeps text
/// readable on it. "System" follows the platform's light or dark choice.
/// </summary>
public static class ThemeManager
{
    private static readonly ThemePalette Light = new("Light", false,
        Window: "#F3F4F6", Panel: "#FFFFFF", Text: "#1F2328", TextMuted: "#5F6B76", TextMarked: "#B3261E",
        ActiveAccent: "#0A64C2", FocusBorder: "#0A64C2", FolderIcon: "#C88A12", FileIcon: "#5F6B76");

    private static readonly ThemePalette Dark = new("Dark", true,
        Window: "#1B1E23", Panel: "#23272E", Text: "#E6E8EB", TextMuted: "#9EA7AF", TextMarked: "#FF8A80",
        ActiveAccent: "#4EA1FF", FocusBorder: "#4EA1FF", FolderIcon: "#E8B04A", FileIcon: "#9EA7AF");

    private static readonly ThemePalette HighContrast = new("High contrast", true,
        Window: "#000000", Panel: "#000000", Text: "#FFFFFF", TextMuted: "#FFFFFF", TextMarked: "#FFFF00",
        ActiveAccent: "#00FFFF", FocusBorder: "#FFFF00", FolderIcon: "#FFFF00", FileIcon: "#FFFFFF");

    private static readonly ThemePalette Psychedelic = new("Psychedelic", true,
        Window: "#140A24", Panel: "#1E1033", Text: "#F5EFFF", TextMuted: "#B9A8D6", TextMarked: "#FF7AD9",
        ActiveAccent: "#B06CFF", FocusBorder: "#FF7AD9", FolderIcon: "#FFC857", FileIcon: "#B9A8D6",
        Effect: ThemeEffect.Psychedelic);

    private static readonly ThemePalette[] Palettes = [Light, Dark, HighContrast, Psychedelic];

    /// <summary>Every name a setting may hold: System first, then each theme.</summary>
    public static IReadOnlyList<string> Names { get; } = ["System", .. Palettes.Select(p => p.Name)];

    /// <summary>The theme in force; System resolves to Light or Dark.</summary>
    public static ThemePalette Current { get; private set; } = Light;

    /// <summary>The name last applied, System included.</summary>
    public static string Selected { get; private set; } = "System";

    public static event Action? ThemeChanged;

    /// <summary>
    /// Applies a theme by name to the application and tells every listener. An unknown name is
    /// taken as System.
    /// </summary>
    public static void Apply(string name)
    {
        Selected = Names.Contains(name) ? name : "System";
        ThemePalette palette = Palettes.FirstOrDefault(p => p.Name == Selected)
            ?? (SystemIsDark() ? Dark : Light);
        Current = palette;
        if (Application.Current is { } app)
        {
            app.RequestedThemeVariant = Selected == "System" ? ThemeVariant.Default
                : palette.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;
        }
        ThemeChanged?.Invoke();
    }

    /// <summary>The WCAG contrast ratio of two colours, from 1 (none) to 21.</summary>
    public static double Contrast(Color first, Color second)
    {
        double a = Luminance(first), b = Luminance(second);
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>A colour as it shows over an opaque background, its transparency blended in.</summary>
    public static Color Opaque(Color color, Color background)
    {
        double alpha = color.A / 255d;
        byte Mix(byte over, byte under) => (byte)Math.Round(over * alpha + under * (1 - alpha));
        return Color.FromRgb(Mix(color.R, background.R), Mix(color.G, background.G), Mix(color.B, background.B));
    }

    private static double Luminance(Color color)
    {
        static double Channel(byte value)
        {
            double c = value / 255d;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    private static bool SystemIsDark() =>
        Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark;
}
