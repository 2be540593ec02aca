namespace LanteZo.App.Services;

/// <summary>How a theme moves: not at all, or with the animated psychedelic colours.</summary>
public enum ThemeEffect
{
    None,
    Psychedelic,
}

/// <summary>The colours of one theme, each a "#RRGGBB" or "#AARRGGBB" text.</summary>
public sealed record ThemePalette(
    string Name,
    bool IsDark,
    string Window,
    string Panel,
    string Text,
    string TextMuted,
    string TextMarked,
    string ActiveAccent,
    string FocusBorder,
    string FolderIcon,
    string FileIcon,
    ThemeEffect Effect = ThemeEffect.None);
