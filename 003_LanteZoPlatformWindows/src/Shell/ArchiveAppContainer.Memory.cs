namespace LanteZo.Platform.Windows.Shell;

public sealed partial class ArchiveAppContainer
{
    /// <summary>True once the worker's Job reported its memory bound; the restricted process keeps
    /// the answer after it is released.</summary>
    public bool MemoryLimitExceeded => _process.MemoryLimitExceeded;
}
