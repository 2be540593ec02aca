namespace LanteZo.Themes;

/// <summary>
/// One theme's colour tokens, each "#RRGGBB" or "#AARRGGBB" (a translucent token lies over the window).
/// The long constructor takes the name, whether the theme is dark and every colour a user theme must
/// resolve; display name, description, flat chrome and the newer tokens are set after it.
/// </summary>
internal sealed record ThemeTokens(
    string Name,
    bool IsDark,
    string Window,
    string Panel,
    string PanelInactive,
    string StatusBackground,
    string KeyBarBackground,
    string KeyBarKey,
    string KeyBarLabel,
    string Text,
    string TextMuted,
    string TextDim,
    string TextMarked,
    string MarkedBackground,
    string TextDirectory,
    string FolderIcon,
    string TextLink,
    string TextArchive,
    string TextExecutable,
    string HeaderText,
    string FocusBackground,
    string FocusText,
    string FocusBorder,
    string FocusInactiveBorder,
    string ActiveAccent,
    string TargetAccent,
    string Warning,
    string Error,
    string Success,
    string Progress,
    string SearchHit,
    string ChangedByte,
    string GridLine)
{
    /// <summary>The picker's name; the theme's name unless set.</summary>
    public string DisplayName { get; init; } = Name;

    public string Description { get; init; } = "";

    /// <summary>Flat chrome: the cursor bar is the accent carrying the window colour.</summary>
    public bool UseFlatChrome { get; init; }

    public string TextCompressed { get; init; } = TextArchive;

    public string TextEncrypted { get; init; } = Error;

    public string MenuBackground { get; init; } = Panel;

    /// <summary>The name the desktop's settings call this theme by, where it differs (Light, Dark).</summary>
    public string? OldName { get; init; }

    /// <summary>Dark ink on white panels.</summary>
    internal static readonly ThemeTokens Classic = new(
        "Classic", false,
        Window: "#F3F3F3", Panel: "#FFFFFF", PanelInactive: "#F7F7F7", StatusBackground: "#E6E9EF", KeyBarBackground: "#DCE1EA",
        KeyBarKey: "#0B3D75", KeyBarLabel: "#1B1B1B",
        Text: "#1B1B1B", TextMuted: "#595959", TextDim: "#6B6B6B", TextMarked: "#6A3B00", MarkedBackground: "#FFEFB8",
        TextDirectory: "#0B4F8A", FolderIcon: "#0B5CAD", TextLink: "#006B6B", TextArchive: "#7B2A8C", TextExecutable: "#1B6B2A",
        HeaderText: "#0B4F8A", FocusBackground: "#0B5CAD", FocusText: "#FFFFFF", FocusBorder: "#0B5CAD", FocusInactiveBorder: "#767676",
        ActiveAccent: "#0B5CAD", TargetAccent: "#5A5A5A", Warning: "#8A4F00", Error: "#B3261E", Success: "#1B6B2A",
        Progress: "#0B5CAD", SearchHit: "#FFD54A", ChangedByte: "#C2410C", GridLine: "#C8CCD4")
    {
        DisplayName = "Classic",
        OldName = "Light",
        Description = "Dark text on white panels.",
        TextCompressed = "#7A4A00",
        TextEncrypted = "#A0173C",
        MenuBackground = "#FFFFFF",
    };

    /// <summary>Light ink on dark blue-grey panels.</summary>
    internal static readonly ThemeTokens ClassicDark = new(
        "ClassicDark", true,
        Window: "#14171F", Panel: "#1B1F2A", PanelInactive: "#181C25", StatusBackground: "#2A3356", KeyBarBackground: "#11141B",
        KeyBarKey: "#8CC4FF", KeyBarLabel: "#C8CDD6",
        Text: "#E4E7EC", TextMuted: "#A7AEBB", TextDim: "#9199A6", TextMarked: "#FFD866", MarkedBackground: "#4A3D12",
        TextDirectory: "#7AB8FF", FolderIcon: "#7AB8FF", TextLink: "#5ED3D3", TextArchive: "#E08BF0", TextExecutable: "#7BD88F",
        HeaderText: "#8CC4FF", FocusBackground: "#2A5DB0", FocusText: "#FFFFFF", FocusBorder: "#5FA8FF", FocusInactiveBorder: "#6B7280",
        ActiveAccent: "#5FA8FF", TargetAccent: "#9AA3B5", Warning: "#FFC857", Error: "#FF6B6B", Success: "#7BD88F",
        Progress: "#5FA8FF", SearchHit: "#FFD866", ChangedByte: "#FF9E64", GridLine: "#3A4150")
    {
        DisplayName = "Classic dark",
        OldName = "Dark",
        Description = "Light text on dark blue-grey panels.",
        TextCompressed = "#E6B450",
        TextEncrypted = "#FF8FA3",
        MenuBackground = "#232836",
    };

    /// <summary>White, yellow and cyan on black, flat chrome.</summary>
    internal static readonly ThemeTokens HighContrast = new(
        "HighContrast", true,
        Window: "#000000", Panel: "#000000", PanelInactive: "#000000", StatusBackground: "#000000", KeyBarBackground: "#000000",
        KeyBarKey: "#FFFF00", KeyBarLabel: "#FFFFFF",
        Text: "#FFFFFF", TextMuted: "#C0C0C0", TextDim: "#C0C0C0", TextMarked: "#FFFF00", MarkedBackground: "#000000",
        TextDirectory: "#00FFFF", FolderIcon: "#00FFFF", TextLink: "#3FF23F", TextArchive: "#FF80FF", TextExecutable: "#3FF23F",
        HeaderText: "#00FFFF", FocusBackground: "#1AEBFF", FocusText: "#000000", FocusBorder: "#1AEBFF", FocusInactiveBorder: "#C0C0C0",
        ActiveAccent: "#1AEBFF", TargetAccent: "#FFFFFF", Warning: "#FFFF00", Error: "#FF6E6E", Success: "#3FF23F",
        Progress: "#1AEBFF", SearchHit: "#FFFF00", ChangedByte: "#FF80FF", GridLine: "#FFFFFF")
    {
        DisplayName = "High contrast",
        Description = "White, yellow and cyan on black.",
        UseFlatChrome = true,
        TextCompressed = "#FFFF00",
        TextEncrypted = "#FF6E6E",
        MenuBackground = "#000000",
    };

    /// <summary>The desktop's psychedelic theme, painted still: pink and violet on deep purple.</summary>
    internal static readonly ThemeTokens Psychedelic = new(
        "Psychedelic", true,
        Window: "#140A24", Panel: "#1E1033", PanelInactive: "#1A0E2C", StatusBackground: "#2B1748", KeyBarBackground: "#100820",
        KeyBarKey: "#FF7AD9", KeyBarLabel: "#D9CCF0",
        Text: "#F5EFFF", TextMuted: "#B9A8D6", TextDim: "#A08CC4", TextMarked: "#FF7AD9", MarkedBackground: "#4A1640",
        TextDirectory: "#C9A0FF", FolderIcon: "#FFC857", TextLink: "#5EE6E6", TextArchive: "#FF9CF0", TextExecutable: "#8CF5A0",
        HeaderText: "#C9A0FF", FocusBackground: "#6A2FB8", FocusText: "#FFFFFF", FocusBorder: "#FF7AD9", FocusInactiveBorder: "#7A6A99",
        ActiveAccent: "#B06CFF", TargetAccent: "#B9A8D6", Warning: "#FFC857", Error: "#FF6B8B", Success: "#8CF5A0",
        Progress: "#B06CFF", SearchHit: "#FFC857", ChangedByte: "#FF9E64", GridLine: "#3E2A5C")
    {
        DisplayName = "Psychedelic",
        Description = "Pink and violet on deep purple, as the desktop's, without its animation.",
        MenuBackground = "#241340",
    };

    /// <summary>The built-in themes in picker order.</summary>
    internal static IReadOnlyList<ThemeTokens> All { get; } = [Classic, ClassicDark, HighContrast, Psychedelic];

    /// <summary>The built-in theme a name, display name or old name calls, in any case, or null.</summary>
    internal static ThemeTokens? Find(string name)
    {
        var key = name.Trim();
        return All.FirstOrDefault(t => t.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(t => t.DisplayName.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(t => string.Equals(t.OldName, key, StringComparison.OrdinalIgnoreCase));
    }
}
