namespace LanteZo.App.Views;

/// <summary>Where a created file list goes, in the order the dialog offers them.</summary>
internal enum FileListDestination
{
    Viewer,
    Clipboard,
    TextFile,
}
