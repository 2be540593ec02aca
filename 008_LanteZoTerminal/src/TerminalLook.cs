using Terminal.Gui.App;
using Terminal.Gui.Configuration;
using Terminal.Gui.Drawing;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace LanteZo.Terminal;

/// <summary>
/// The system-facing appearance facts: whether high contrast is on, and
/// whether the system prefers dark, when that is known.
/// </summary>
internal sealed record SystemAppearance(bool HighContrast, bool? Dark);

/// <summary>
/// The recorded snapshot of what the terminal's look is decided from.
/// </summary>
internal sealed record LookInputs
{
    /// <summary>
    /// As a record, the snapshot compares by value, so two snapshots with the same inputs are
    /// equal. The defaults describe an ANSI theme on a 16-color terminal.
    /// </summary>
    internal ThemeChoice Theme { get; init; } = ThemeChoice.Ansi;
    internal ColorDepthDetection Depth { get; init; } =
        new(TerminalColorDepth.Colors16, 11, "no signal");
    /// <summary>
    /// Light and WindowsTerminal start false.
    /// </summary>
    internal bool Light { get; init; }
    /// <summary>
    /// Background, Measured and LsColors have no initializer, so each starts at its type's default
    /// until it is set.
    /// </summary>
    internal BackgroundSource Background { get; init; }
    internal TerminalPalette Measured { get; init; }
    internal bool WindowsTerminal { get; init; }
    internal LsColors LsColors { get; init; }

    /// <summary>How much of the glyph-width repertoire this terminal is trusted to draw.</summary>
    internal GlyphTier Tier { get; init; } = GlyphTier.Full;

    /// <summary>
    /// Why Tier is what it is. "default" unless the evidence said otherwise.
    /// </summary>
    internal string TierReason { get; init; } = "default";

    /// <summary>
    /// The right-to-left setting the decision saw, as text.
    /// </summary>
    internal string RightToLeft { get; init; } = "unset";

    /// <summary>
    /// Whether ambiguous-width glyphs are drawn wide.
    /// </summary>
    internal bool AmbiguousWide { get; init; }

    /// <summary>The system's appearance preferences.</summary>
    internal SystemAppearance System { get; init; } = new(false, null);

    /// <summary>
    /// The local provider's fact, recorded here so it is visible with the
    /// rest.
    /// </summary>
    internal bool LocalSession { get; init; } = true;
}
