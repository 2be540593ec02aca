using LanteZo.Themes;

namespace LanteZo.Terminal;

/// <summary>The declared readability and separation floors, each named once here.</summary>
internal static class Gates
{
    /// <summary>
    /// Text, NonText, Cursor and ApartRatio are contrast ratios. FileType and State are on the
    /// ThemeColor.DeltaE scale and are not comparable with them.
    /// </summary>
    internal const double Text = 4.5;      // readable text contrast ratio (WCAG AA)
    internal const double NonText = 3.0;   // glyphs and indicators against the body
    internal const double Cursor = 3.0;    // cursor contrast ratio
    internal const double Row = 1.365;     // row separation floor
    internal const double FileType = 0.084;// distinctness floor for file-type icon classes
    internal const double State = 0.105;   // colour-difference floor between state colours
    internal const double ApartRatio = 1.5;// contrast-ratio floor for telling two colours apart

    /// <summary>Two colours count as apart when their colour difference reaches
    /// <see cref="State"/> or their contrast ratio reaches <see cref="ApartRatio"/>.</summary>
    internal static bool Apart(Rgb a, Rgb b) =>
        ThemeColor.DeltaE(a, b) >= State || ThemeColor.Contrast(a, b) >= ApartRatio;
}
