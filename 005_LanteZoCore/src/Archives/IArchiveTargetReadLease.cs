namespace LanteZo.Core.Archives;

/// <summary>A held, read-only view of the archive a target review is bound to.</summary>
internal interface IArchiveTargetReadLease : IDisposable
{
    IArchiveRetainedFile File { get; }
}
