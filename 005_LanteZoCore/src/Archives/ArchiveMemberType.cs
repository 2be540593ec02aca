namespace LanteZo.Core.Archives;

/// <summary>The kind of one archive member. Only files and directories are written.</summary>
public enum ArchiveMemberType
{
    File,
    Directory,
    Regular = File,
    RegularFile = File,
}
