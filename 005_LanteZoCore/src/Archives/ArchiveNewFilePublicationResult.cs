namespace LanteZo.Core.Archives;

/// <summary>Reports the published cabinet and the real cleanup outcome for its new staged inputs.</summary>
internal sealed record ArchiveNewFilePublicationResult(ArchiveFileObservation Published, ArchiveTransactionFacts Facts,
    ArchiveCreationCleanupFacts Cleanup);
