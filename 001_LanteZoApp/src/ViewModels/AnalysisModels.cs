/*
 * Immutable shapes for analysis data: a volume's sizes, with used bytes derived, and one table
 * row's layout.
 */
namespace LanteZo.App.ViewModels;

public sealed record AnalysisStartVolume(string Root, string Name, long TotalBytes, long FreeBytes)
{
    public long UsedBytes => TotalBytes - FreeBytes;
}

public readonly record struct AnalysisTableRow(int Depth, bool Expandable, bool Expanded, int? Share, int Position, int Siblings);
