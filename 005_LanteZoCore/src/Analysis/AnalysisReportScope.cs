/*
 * Chooses which rows an export covers, with several aliases for the three row sets.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Which rows an export covers.</summary>
public enum AnalysisReportScope
{
    EntireResult,
    CurrentFilteredView,
    SelectedRows,
    Scope,
    FullResult = EntireResult,
    CurrentView = CurrentFilteredView,
    Visible = CurrentFilteredView,
    FilteredView = CurrentFilteredView,
    ActiveFilter = CurrentFilteredView,
    FilteredResult = CurrentFilteredView,
    Selection = SelectedRows,
    Manifest = SelectedRows,
    /// <summary>
    /// Scope + 1 keeps this member apart from Scope; after Manifest (2) it would otherwise also be
    /// 3. Namespace through Folder follow as 5 to 8.
    /// </summary>
    InventoryAndAnalysis = Scope + 1,
    Namespace,
    DiskTotal,
    Differences,
    Folder
}
