namespace LanteZo.Core.Archives;

/// <summary>What one confined worker conversation does with its archive.</summary>
public enum ArchiveWorkerOperation
{
    Assess,
    Transform,
    Verify,
}
