/*
 * Bundles a dataset explorer and a disk space view model into one immutable view value.
 */
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

internal sealed record AcquiredAnalysisView(
    AnalysisDatasetExplorer Indexed,
    DiskSpaceViewModel Memory);
