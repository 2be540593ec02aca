/*
 * Holds the chosen file list rule, the selected-only flag and the destination.
 */
using LanteZo.Core.Operations;

namespace LanteZo.App.Views;

internal sealed record FileListDialogResult(
    FileListRule Rule,
    bool SelectedOnly,
    FileListDestination Destination);
