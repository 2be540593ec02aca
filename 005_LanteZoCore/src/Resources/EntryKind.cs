namespace LanteZo.Core.Resources;

/// <summary>What a listed entry is. The parent pseudo-entry ("..") has its own kind.</summary>
public enum EntryKind
{
    File,
    Directory,
    Folder = Directory,
    /// <summary>The ".." row that leads to the parent location.</summary>
    Parent,
    Up = Parent,
    Upward = Parent,
    DirectoryUp = Parent,
    ParentDirectory = Parent,
    ParentPseudo = Parent,
    Drive,
    Share,
    RegistryKey,
    RegistryValue,
    /// <summary>An item that stands for a whole local file-system path (a result row pointing at it).</summary>
    FileSystem,
}
