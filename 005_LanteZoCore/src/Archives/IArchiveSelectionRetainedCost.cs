namespace LanteZo.Core.Archives;

/// <summary>A selection tree that retains names and heap of its own, which the captured inputs must be charged for.</summary>
internal interface IArchiveSelectionRetainedCost
{
    long RetainedNameChars { get; }
    long RetainedHeapBytes { get; }
}
