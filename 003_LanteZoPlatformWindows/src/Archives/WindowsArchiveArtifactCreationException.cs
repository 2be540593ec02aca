
namespace LanteZo.Platform.Windows.Archives;

internal sealed class WindowsArchiveArtifactCreationException : IOException
{
    /// <summary>
    /// Path of the partly written archive file left on disk.
    /// </summary>
    public string RetainedPath { get; }

    /// <summary>The creation of a private artifact failed after its name was taken; the name is kept for review.</summary>
    internal WindowsArchiveArtifactCreationException(string retainedPath, Exception inner)
        : base("LanteZo could not finish creating a private archive file and kept it for review: " + retainedPath, inner)
    {
        RetainedPath = retainedPath;
        Data[LanteZo.Core.Archives.ArchiveWriteMessages.UserMessageKey] = Message;
    }
}
