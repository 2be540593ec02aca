namespace LanteZo.Core.Jobs;

/// <summary>
/// One destination already holds an item another is about to write. Carries both items,
/// their paths, whether a replace is offered, and the suggested names for a rename. The
/// compare figures ride along so the view binds them without re-reading the filesystem.
/// </summary>
public sealed record ConflictRequest(
    string Title,
    string Message,
    FileSystem.FileSystemItemInfo Incoming,
    FileSystem.FileSystemItemInfo Existing,
    string SourcePath,
    string DestinationPath,
    bool CanReplace,
    bool SameItem,
    bool TypeMismatch,
    bool IncomingIsNewer,
    string SuggestedIncomingName,
    string SuggestedExistingName) : DecisionRequest(Title, Message)
{
    /// <summary>
    /// The conflict kind. A type mismatch is a single bucket while the file/folder cases
    /// stay apart.
    /// </summary>
    public override string ClassKey => TypeMismatch ? "conflict-type" : Incoming.IsDirectory ? "conflict-dir" : "conflict-file";

    /// <summary>
    /// The name the displaced existing item is renamed to, when it differs from
    /// <see cref="SuggestedExistingName"/>. Null when not set.
    /// </summary>
    public string? RenameBackupName { get; init; }
}
