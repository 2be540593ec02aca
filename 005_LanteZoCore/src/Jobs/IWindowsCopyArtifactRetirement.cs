namespace LanteZo.Core.Jobs;

/// <summary>Retires on Windows an incomplete direct-copy output that a journal recorded: the exact object, held
/// while its recorded identity, birth time and copied bytes are checked, and deleted only after the cleanup
/// intent reached the journal.</summary>
public interface IWindowsCopyArtifactRetirement
{
    DirectCopyCleanupResult RetireIncomplete(CopyArtifactReceipt receipt, long observedLength, Action recordDurableIntent,
        CancellationToken ct);
}
