/*
 * Chooses how each terminal role is drawn with ANSI colors. TerminalPalette holds known terminals'
 * palettes as 16 nullable slots, and AnsiTheme gates a slot by its contrast against a palette's
 * background and its separation from that palette's foreground. Styles starts from fixed slot
 * defaults for the light or dark era. Given a measured palette, it replaces them with the first
 * candidate slot that passes on that palette, resolving roles in an order that keeps later roles
 * apart from earlier ones. Every role is seeded plain and then overridden, with bold, reverse or
 * plain as fallbacks; Monochrome builds the same map from attributes alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanteZo.Themes;

namespace LanteZo.Terminal;

/// <summary>
/// A terminal palette used to judge the ANSI slots: its name, background, foreground and the 16 ANSI colors.
/// </summary>
internal sealed record TerminalPalette(string Name, Rgb Background, Rgb Foreground, Rgb?[] Colors)
{
    /// <summary>
    /// A palette counts as light when its background's luminance exceeds 0.5 as computed by
    /// ThemeColor.Luminance; exactly 0.5 counts as dark.
    /// </summary>
    internal bool IsLight => ThemeColor.Luminance(Background) > 0.5;

    /// <summary>The color in ANSI slot <paramref name="index"/>, or null outside 0–15.</summary>
    internal Rgb? this[int index] => index < 0 || index >= 16 ? null : Colors[index];

    /// <summary>
    /// Builds a palette from `#rrggbb` strings: the name, background, foreground and the ANSI colors by slot.
    /// </summary>
    static TerminalPalette Make(string name, string background, string foreground,
        params (int index, string color)[] colors)
    {
        // Slots not named in the arguments stay null, so the indexer returns null for them and
        // PassesClass fails such a slot on this palette. An index outside 0–15 throws on this
        // array, and a repeated index keeps its last color.
        var table = new Rgb?[16];
        foreach (var (index, color) in colors)
            table[index] = ThemeColor.ParseArgb(color).Item2;
        return new TerminalPalette(name, ThemeColor.ParseArgb(background).Item2, ThemeColor.ParseArgb(foreground).Item2, table);
    }

    // xterm's default ANSI colors.
    static readonly (int index, string color)[] Xterm = new[]
    {
        (0, "#000000"), (1, "#CD0000"),
        (2, "#00CD00"), (3, "#CDCD00"),
        (4, "#0000EE"), (5, "#CD00CD"),
        (6, "#00CDCD"), (7, "#E5E5E5"),
        (8, "#7F7F7F"), (9, "#FF0000"),
        (10, "#00FF00"), (11, "#FFFF00"),
        (12, "#5C5CFF"), (13, "#FF00FF"),
        (14, "#00FFFF"), (15, "#FFFFFF")
    };

    // Solarized, shared by the dark and light variants.
    static readonly (int index, string color)[] Solarized = new[]
    {
        (0, "#073642"), (1, "#DC322F"), (2, "#859900"), (3, "#B58900"),
        (4, "#268BD2"), (5, "#D33682"), (6, "#2AA198"), (7, "#EEE8D5"),
        (8, "#002B36"), (9, "#CB4B16"), (10, "#586E75"), (11, "#657B83"),
        (12, "#839496"), (13, "#6C71C4"), (14, "#93A1A1"), (15, "#FDF6E3")
    };

    /// <summary>
    /// These are the palettes PassesClass checks when light is false; a slot must pass on all five
    /// to pass the dark class.
    /// </summary>
    internal static readonly IReadOnlyList<TerminalPalette> DarkReferences =
    [
        Make("Campbell", "#0C0C0C", "#CCCCCC",
            (0, "#0C0C0C"), (1, "#C50F1F"), (2, "#13A10E"), (3, "#C19C00"), (4, "#0037DA"), (5, "#881798"), (6, "#3A96DD"), (7, "#CCCCCC"),
            (8, "#767676"), (9, "#E74856"), (10, "#16C60C"), (11, "#F9F1A5"), (12, "#3B78FF"), (13, "#B4009E"), (14, "#61D6D6"), (15, "#F2F2F2")),
        Make("legacy conhost", "#000000", "#C0C0C0",
            (0, "#000000"), (1, "#800000"), (2, "#008000"), (3, "#808000"), (4, "#000080"), (5, "#800080"), (6, "#008080"), (7, "#C0C0C0"),
            (8, "#808080"), (9, "#FF0000"), (10, "#00FF00"), (11, "#FFFF00"), (12, "#0000FF"), (13, "#FF00FF"), (14, "#00FFFF"), (15, "#FFFFFF")),
        Make("Solarized Dark", "#002B36", "#839496", Solarized),
        Make("Nord", "#2E3440", "#D8DEE9",
            (0, "#3B4252"), (1, "#BF616A"), (2, "#A3BE8C"), (3, "#EBCB8B"), (4, "#81A1C1"), (5, "#B48EAD"), (6, "#88C0D0"), (7, "#E5E9F0"),
            (8, "#4C566A"), (9, "#BF616A"), (10, "#A3BE8C"), (11, "#EBCB8B"), (12, "#81A1C1"), (13, "#B48EAD"), (14, "#8FBCBB"), (15, "#ECEFF4")),
        Make("xterm reverse video", "#000000", "#FFFFFF", Xterm)
    ];

    /// <summary>
    /// These are the palettes PassesClass checks when light is true.
    /// </summary>
    internal static readonly IReadOnlyList<TerminalPalette> LightReferences =
    [
        Make("xterm default", "#FFFFFF", "#000000", Xterm),
        Make("Solarized Light", "#FDF6E3", "#657B83", Solarized)
    ];
}

/// <summary>
/// Picks the ANSI slots for the roles: a slot is used when it passes the contrast and separation gates on the reference
/// palettes, or on the measured palette when there is one.
/// </summary>
internal static class AnsiTheme
{
    /// <summary>
    /// Both gates must hold: a contrast of at least 3.0 against the background, so the color is
    /// readable, and a separation of at least 0.105 from the foreground, so it is not mistaken for
    /// plain text.
    /// </summary>
    internal static bool Passes(Rgb color, TerminalPalette palette) =>
        ThemeColor.Contrast(color, palette.Background) >= 3.0
        && ThemeColor.DeltaE(color, palette.Foreground) >= 0.105; // `ThemeColor.DeltaE` is the perceptual separation

    /// <summary>Whether the slot passes on every reference palette of the given era.</summary>
    internal static bool PassesClass(int index, bool light) => (light ? TerminalPalette.LightReferences : TerminalPalette.DarkReferences)
        .All(palette => palette[index] is { } color && Passes(color, palette));

    /// <summary>
    /// The base slot is listed before its bright twin, and Resolve takes the first that passes, so
    /// the base slot wins when both pass. Any other role gets an empty list, and Resolve returns
    /// null for it.
    /// </summary>
    static int[] Candidates(TerminalRole role, bool light) => role switch
    {
        TerminalRole.Folder => new[] { 4, 12 },
        TerminalRole.Marked => light ? new[] { 5, 13 } : new[] { 3, 11 },
        TerminalRole.Warning => new[] { 3, 11 },
        TerminalRole.Error => new[] { 1, 9 },
        TerminalRole.Success => new[] { 2, 10 },
        _ => Array.Empty<int>()
    };

    /// <param name="windowsTerminal">Whether the program runs in Windows Terminal.</param>
    /// <param name="notes">Receives a line for each choice made.</param>
    internal static Dictionary<TerminalRole, RoleStyle> Styles(bool light, TerminalPalette? measured, bool windowsTerminal, List<string> notes)
    {
        // Defaults used when nothing is measured. For example, dark outside Windows Terminal gives
        // marked 3, warning 3, error 9, success 2 and no folder slot, so folders fall back to
        // bold. Light leaves warning and success without a slot.
        int? marked = light ? 5 : 3, warning = light ? null : 3, error = light ? 1 : 9, success = light ? null : 2,
            folder = light ? 4 : windowsTerminal ? 12 : null;
        var secondaryClassPasses = false;
        var separatorClassPasses = false;
        if (measured is not null)
        {
            notes.Add($"Palette measured: {measured.Name}.");
            // The order matters: error must be apart from the already resolved marked and warning
            // slots, and folder from warning and error. Resolving error before marked would
            // compare it against the unmeasured defaults instead.
            marked = Resolve(TerminalRole.Marked);
            warning = Resolve(TerminalRole.Warning);
            error = Resolve(TerminalRole.Error, marked, warning);
            success = Resolve(TerminalRole.Success);
            folder = Resolve(TerminalRole.Folder, warning, error);
            // Slot 8 is judged only on the measured palette; without one, or with slot 8 null,
            // both flags stay false and those roles stay plain.
            if (measured[8] is { } secondary)
            {
                // The measured gates: separator = 3.0; secondary = 4.5 plus apartness from the foreground.
                separatorClassPasses = ThemeColor.Contrast(secondary, measured.Background) >= 3.0;
                secondaryClassPasses = ThemeColor.Contrast(secondary, measured.Background) >= 4.5
                    && Gates.Apart(secondary, measured.Foreground);
            }
        }

        var styles = new Dictionary<TerminalRole, RoleStyle>();

        // Seeding every role with default colors means any role not assigned below is drawn plain
        // rather than missing from the map.
        foreach (var role in Enum.GetValues<TerminalRole>())
            styles[role] = Write();
        styles[TerminalRole.Accent] = Write(bold: true);
        styles[TerminalRole.ColumnHeader] = Write(underline: true);
        styles[TerminalRole.TitleActive] = Write(bold: true);
        // With a measured palette, attention follows the resolved error slot even when that is
        // null, and the destructive title then falls back to bold while the attention state falls
        // back to plain.
        var attention = error is not null || measured is not null ? error : light ? 1 : 9;
        styles[TerminalRole.TitleDestructive] = attention.HasValue ? Styled(attention.Value) : Write(bold: true);
        styles[TerminalRole.StateAttention] = attention.HasValue ? Styled(attention.Value) : Write();
        styles[TerminalRole.CursorBar] = Write(bold: true, reverse: true);
        styles[TerminalRole.CursorMarked] = Write(bold: true, reverse: true);
        styles[TerminalRole.Marked] = marked.HasValue ? Styled(marked.Value) : Write(bold: true);
        styles[TerminalRole.Folder] = folder.HasValue ? Styled(folder.Value) : Write(bold: true);
        styles[TerminalRole.Warning] = warning.HasValue ? Styled(warning.Value) : Write(bold: true);
        // Without an error slot, errors are still set apart by reverse video; ErrorDetail and
        // DiffRemoved fall back to plain.
        styles[TerminalRole.Error] = error.HasValue ? Styled(error.Value) : Write(reverse: true);
        styles[TerminalRole.ErrorDetail] = error.HasValue ? Styled(error.Value) : Write();
        styles[TerminalRole.ErrorChip] = Write(reverse: true);
        styles[TerminalRole.Success] = success.HasValue ? Styled(success.Value) : Write();
        styles[TerminalRole.DiffRemoved] = error.HasValue ? Styled(error.Value) : Write();
        styles[TerminalRole.DiffAdded] = success.HasValue ? Styled(success.Value) : Write();
        // In the dark era a cursor on a warning becomes reverse video in the warning slot's color
        // rather than bold reverse.
        styles[TerminalRole.WarningCursor] =
            !light && warning.HasValue
                ? new RoleStyle(TermColor.Index(warning.Value), TermColor.Default, false, false, true, false)
                : Write(bold: true, reverse: true);
        // The light era mirrors this for errors, using the error slot in reverse.
        styles[TerminalRole.ErrorCursor] =
            light && error.HasValue
                ? new RoleStyle(TermColor.Index(error.Value), TermColor.Default, false, false, true, false)
                : Write(bold: true, reverse: true);
        styles[TerminalRole.ChipKey] = Write(reverse: true);
        styles[TerminalRole.PromptLabel] = Write(bold: true);
        styles[TerminalRole.PromptSelection] = Write(reverse: true);
        styles[TerminalRole.FormLabelFocused] = Write(bold: true);
        styles[TerminalRole.SearchHit] = Write(reverse: true);
        styles[TerminalRole.ChangedByte] = Write(bold: true);
        styles[TerminalRole.Escape] = Write(underline: true);

        // Secondary and Separator use slot 8 only when it passes the measured gates, else plain.
        styles[TerminalRole.Secondary] = secondaryClassPasses ? Styled(8) : Write();
        styles[TerminalRole.Separator] = separatorClassPasses ? Styled(8) : Write();
        // The Windows Terminal remark is added only in the case where the dark defaults chose slot
        // 12 for folders without measuring.
        notes.Add($"ANSI {(light ? "light" : "dark")} table" + (windowsTerminal && !light && measured is null
            ? "; folders in bright blue (Windows Terminal without a measured palette)." : "."));
        return styles;

        // Returns the first candidate slot whose measured color exists, passes both gates and lies
        // at least 0.105 from the color of every non-null slot in apart. For example, with marked
        // and warning both resolved to 3, error tries slot 1 and skips it if it is within 0.105 of
        // slot 3's color, then tries slot 9.
        int? Resolve(TerminalRole role, params int?[] apart)
        {
            foreach (var index in Candidates(role, light))
            {
                if (measured[index] is not { } color)
                    continue;
                if (!Passes(color, measured))
                    continue;
                // Entries in apart that are null, or whose measured slot is null, are ignored.
                var clash = apart.FirstOrDefault(other => other is { } o && measured[o] is { } oc && ThemeColor.DeltaE(color, oc) < 0.105);
                if (clash is null)
                    return index;
            }
            // When no candidate qualifies, the caller's fallback attribute style is used for that
            // role.
            return null;
        }
    }

    /// <summary>
    /// Builds the same role map as Styles with default colors only, so emphasis comes from
    /// attributes alone.
    /// </summary>
    internal static Dictionary<TerminalRole, RoleStyle> Monochrome()
    {
        // The no-color regime: plain everywhere except bold, reverse and underline.
        var styles = new Dictionary<TerminalRole, RoleStyle>();
        foreach (var role in Enum.GetValues<TerminalRole>())
            styles[role] = RoleStyle.Plain;
        var bold = new RoleStyle(TermColor.Default, TermColor.Default, true, false, false, false);
        // Cursors are bold plus reverse, so the cursor row stays visible without color.
        var cursor = new RoleStyle(TermColor.Default, TermColor.Default, true, false, true, false);
        foreach (var role in new[]
        {
            TerminalRole.Accent, TerminalRole.TitleActive, TerminalRole.TitleDestructive, TerminalRole.Marked, TerminalRole.Folder,
            TerminalRole.Warning, TerminalRole.PromptLabel, TerminalRole.FormLabelFocused, TerminalRole.ChangedByte
        })
            styles[role] = bold;
        foreach (var role in new[] { TerminalRole.CursorBar, TerminalRole.CursorMarked, TerminalRole.WarningCursor, TerminalRole.ErrorCursor })
            styles[role] = cursor;
        // Chips, errors, prompt selections and search hits use reverse video alone.
        var reverse = new RoleStyle(TermColor.Default, TermColor.Default, false, false, true, false);
        foreach (var role in new[] { TerminalRole.ChipKey, TerminalRole.ErrorChip, TerminalRole.Error, TerminalRole.PromptSelection, TerminalRole.SearchHit })
            styles[role] = reverse;
        // Column headers and escapes are underlined, as in the colored table.
        styles[TerminalRole.ColumnHeader] = new RoleStyle(TermColor.Default, TermColor.Default, false, true, false, false);
        styles[TerminalRole.Escape] = new RoleStyle(TermColor.Default, TermColor.Default, false, true, false, false);
        return styles;
    }

    /// <summary>The ANSI slot as foreground on the default background.</summary>
    static RoleStyle Styled(int index, bool bold = false)
        => new(TermColor.Index(index), TermColor.Default, bold, false, false, false);

    /// <summary>Default colors with bold/underline/reverse straight.</summary>
    static RoleStyle Write(bool bold = false, bool underline = false, bool reverse = false)
        => new(TermColor.Default, TermColor.Default, bold, underline, reverse, false);
}
