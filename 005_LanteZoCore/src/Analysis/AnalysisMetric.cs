namespace LanteZo.Core.Analysis;

/// <summary>
/// What a disk-usage analysis counts, in the order the front ends offer them: file size (each
/// path), unique file size (hard links once), on disk (reported allocation), and files.
/// </summary>
public enum AnalysisMetric
{
    FileSize,
    UniqueFileSize,
    OnDisk,
    Files
}
