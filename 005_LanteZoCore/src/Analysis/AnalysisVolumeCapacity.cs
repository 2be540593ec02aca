namespace LanteZo.Core.Analysis;

/// <summary>Capacity for exactly one resolved local physical volume identity.</summary>
public sealed record AnalysisVolumeCapacity(
    string VolumeIdentity,
    DateTimeOffset ObservedUtc,
    System.UInt128 TotalBytes,
    System.UInt128 UsedBytes,
    System.UInt128 FreeBytes,
    System.UInt128 AvailableBytes,
    bool WholeVolumeVerified,
    bool MayShareCapacity);
