namespace LanteZo.Core.Archives;

/// <summary>The qualified native file-system backend a creation publishes through.</summary>
public enum ArchiveCreationBackend
{
    WindowsNtfs,
    LinuxExt4,
    MacApfs,
}
