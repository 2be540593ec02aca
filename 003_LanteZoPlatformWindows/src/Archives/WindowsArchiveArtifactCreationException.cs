
namespace LanteZo.Platform.Windows.Archives;

internal sealed class WindowsArchiveArtifactCreationException : IOException
{
    /// <summary>
    /// Path of the partly written archive file left on disk.
    /// </summary>
    public string RetainedPath { get; }
}
