namespace LanteZo.Core.Jobs;

/// <summary>The inverse of one change a job made.</summary>
public enum UndoKind
{
    MoveBack,
    RenameBack,
    RenameBatchBack,
    RestoreRecycled,
    RemoveFile,
    RemoveEmptyDirectory,
    RemoveCreatedLink,
    RemoveCreatedHardLink,
    KeepCreated,
    UndoRegistry,

    RemoveFolder = RemoveEmptyDirectory,
    RemoveSymbolicLink = RemoveCreatedLink,
    RemoveLink = RemoveCreatedHardLink,
}
