namespace LanteZo.Core.Archives;

/// <summary>
/// Summary returned by the archive test operation.
/// </summary>
public sealed record ArchiveTestReport(
    int Files,
    int Checked,
    int DecodedOnly,
    int Damaged,
    int NotChecked,
    string CoveredBy,
    IReadOnlyList<ArchiveTestLine> Lines,
    bool ArchiveError = false)
{
    /// <summary>
    /// Defaults to empty, so a report built without volumes lists none.
    /// </summary>
    public IReadOnlyList<ArchiveTestVolume> Volumes { get; init; } =
        Array.Empty<ArchiveTestVolume>();
}
