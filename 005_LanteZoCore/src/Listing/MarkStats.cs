namespace LanteZo.Core.Listing;

/// <summary>
/// Roll-up statistics over the marked set.
/// </summary>
/// <param name="Count">Marked entries, every kind.</param>
/// <param name="Files">File marks.</param>
/// <param name="Directories">Directory marks.</param>
/// <param name="Bytes">The marked set's total size in bytes.</param>
/// <param name="HiddenByFilter">Marked entries the active filter hides.</param>
/// <param name="SizesIncomplete">
/// True when not every directory size is known yet, so
/// <see cref="Bytes"/> is a partial total.
/// </param>
/// <param name="UnsizedDirectories">
/// Directories included in <see cref="Bytes"/> whose size was not yet
/// known; they count zero.
/// </param>
/// <param name="LowerBoundDirectories">
/// Directories included in <see cref="Bytes"/> whose figure is a
/// lower bound rather than an exact sum.
/// </param>
public readonly record struct MarkStats(
    int Count, int Files, int Directories, long Bytes,
    int HiddenByFilter, bool SizesIncomplete,
    int UnsizedDirectories = 0, int LowerBoundDirectories = 0);
