namespace LanteZo.Archives.Rar;

/// <summary>The standard filters RAR 3 and RAR 5 data can name.</summary>
internal enum RarFilterType
{
    E8,
    E8E9,
    Arm,
    Itanium,
    Delta,
    Rgb,
    Audio,
}

/// <summary>
/// One queued filter: it rewrites Length decoded bytes that start at window position Start.
/// Channels serves Delta and Audio, Width and PosR serve Rgb, and Rar5 selects RAR 5's E8 rules.
/// </summary>
internal sealed class RarFilter
{
    public RarFilterType Type { get; init; }
    public long Start { get; init; }
    public int Length { get; init; }
    public int Channels { get; init; }
    public int Width { get; init; }
    public int PosR { get; init; }
    public bool Rar5 { get; init; }
}

/// <summary>The RAR 5 filters one member's data used; filter type n sets bit 1 &lt;&lt; n.</summary>
[Flags]
internal enum Rar5FilterFeatures
{
    None = 0,
    Delta = 1 << 0,
    E8 = 1 << 1,
    E8E9 = 1 << 2,
    Arm = 1 << 3,
}
