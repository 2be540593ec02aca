namespace LanteZo.Core.Archives;

/// <summary>One requested change to an archive member. The number travels in transform edit records.</summary>
public enum ArchiveChangeKind
{
    Keep,
    Replace,
    Rename,
    Delete,
    AddFile,
    AddDirectory,
    AddInput,
    CreateDirectory,
    Remove = Delete,
    Move = Rename,
    ReplaceFile = Replace,
    AddFolder = AddDirectory,
    Folder = AddDirectory,
    File = AddFile,
}
