using LanteZo.Core.BatchOperations;
using LanteZo.Core.Files;
using LanteZo.Core.Files.ArchivePackaging;
using LanteZo.Core.Files.Preview;
using LanteZo.Core.Files.Toast;

namespace LanteZo.Platform.Windows.Archives;

internal sealed class WindowsArchiveArtifactCreationException : IOException
{
    /// <summary>
    /// Path of the partly written archive file left on disk.
    /// </summary>
    public string RetainedPath { get; }
}
