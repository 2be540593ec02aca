namespace LanteZo.Core.Archives;

/// <summary>A creation stage that lives in its own private stage folder beside the archive.</summary>
internal interface IArchivePrivateCreationStage
{
    /// <summary>Removes the emptied private stage folder once the archive is published.</summary>
    void RemovePrivateStageFolder(CancellationToken ct);
}
