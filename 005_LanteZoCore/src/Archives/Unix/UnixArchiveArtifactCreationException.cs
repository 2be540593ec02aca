namespace LanteZo.Core.Archives.Unix;

internal sealed partial class UnixArchiveArtifactCreationException
{
    /// <summary>The creation of a private artifact failed after its name may have been taken; the name is kept for review.</summary>
    internal UnixArchiveArtifactCreationException(string retainedPath, Exception inner)
        : base("LanteZo could not finish creating a private archive file and kept it for review: " + retainedPath, inner)
    {
        RetainedPath = retainedPath;
        Data[ArchiveWriteMessages.UserMessageKey] = Message;
    }
}
