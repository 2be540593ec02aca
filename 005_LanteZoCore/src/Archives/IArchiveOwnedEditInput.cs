namespace LanteZo.Core.Archives;

/// <summary>An edit copy a plan owns as its only input; its selection trees come from it, not from the disk path.</summary>
internal interface IArchiveOwnedEditInput
{
    IArchiveSelectionTree OpenTree(string parent, CancellationToken ct);
}
