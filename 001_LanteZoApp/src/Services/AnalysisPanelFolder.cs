using System.Collections.Immutable;
using LanteZo.Core.Analysis;
using LanteZo.Core.Resources;

namespace LanteZo.App.Services;

/// <summary>
/// An immutable, read-only Disk Usage result opened in the workspace without mutable pinning.
/// </summary>
internal sealed record AnalysisPanelFolder(
    string DisplayPath,
    ImmutableArray<EntryData> Entries,
    AnalysisTaint Taint = AnalysisTaint.None)
{
    /// <summary>
    /// Same entry limit that Publish enforces.
    /// </summary>
    internal const int MaximumEntries = 4096;
    /// <summary>
    /// 2 MiB, which is 2,097,152 bytes.
    /// </summary>
    internal const int MaximumNameBytes = 2 * 1024 * 1024;
}
