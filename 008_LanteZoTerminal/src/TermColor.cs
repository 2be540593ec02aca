using LanteZo.Themes;

namespace LanteZo.Terminal;

/// <summary>
/// One resolved terminal colour. <see cref="TermColorKind.Default"/> carries no value;
/// <see cref="TermColorKind.Indexed"/> is one of the 16 ANSI slots; <see cref="TermColorKind.Rgb"/>
/// is a 24-bit colour.
/// </summary>
internal readonly record struct TermColor(TermColorKind Kind, int Value)
{
    /// <summary>The terminal's default colour.</summary>
    internal static readonly TermColor Default = new(TermColorKind.Default, 0);

    /// <summary>An indexed colour in the ANSI range 0–15 (0–7 standard, 8–15 bright).</summary>
    internal static TermColor Index(int index) => new(TermColorKind.Indexed, index);

    /// <summary>The terminal colour for an <see cref="Rgb"/> colour.</summary>
    internal static TermColor From(Rgb color) => new(TermColorKind.Rgb, color.Packed);

    /// <summary>The packed colour a <see cref="TermColorKind.Rgb"/> value holds.</summary>
    internal Rgb Rgb => Rgb.FromPacked(Value);

    /// <summary>Reads as its meaning, not its guts: "default", "index 196", "#2A3356".</summary>
    public override string ToString() => Kind switch
    {
        TermColorKind.Default => "default",
        TermColorKind.Indexed => $"index {Value}",
        _ => Rgb.Hex,
    };
}
