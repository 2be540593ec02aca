namespace LanteZo.Core.Archives;

/// <summary>What adding a member does when the archive already holds that name.</summary>
public enum ArchiveAddConflictPolicy
{
    Ask,
    Skip,
    Replace,
    Keep,
}
