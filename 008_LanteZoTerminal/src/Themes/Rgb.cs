using System.Globalization;

namespace LanteZo.Themes;

/// <summary>One opaque 24-bit colour.</summary>
internal readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>The colour as 0xRRGGBB.</summary>
    internal int Packed => R << 16 | G << 8 | B;

    /// <summary>The colour as "#RRGGBB".</summary>
    internal string Hex => "#" + Packed.ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>The colour a 0xRRGGBB value holds; bits above the 24 are ignored.</summary>
    internal static Rgb FromPacked(int packed) => new((byte)(packed >> 16 & 0xFF), (byte)(packed >> 8 & 0xFF), (byte)(packed & 0xFF));

    public override string ToString() => Hex;
}
