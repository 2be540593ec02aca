namespace LanteZo.Core.Archives;

/// <summary>Which verified object a content recovery found in place.</summary>
public enum ArchiveContentRecoveryTarget
{
    Prior,
    OriginalIntact,
    OriginalCopy,
    PublishedIntact,
    Updated,
    RestoredIntact,
}
