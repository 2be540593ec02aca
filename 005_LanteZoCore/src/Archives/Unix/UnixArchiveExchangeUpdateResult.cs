/*
 * Holds the handles left open by a finished Unix exchange update and journals its cleanup. Cleanup
 * destroys each sidecar and then the retired original under the stage name, in recorded order,
 * writing CleanupIntent before and Cleaned after each destroy. It then removes the empty private
 * folder and records Completed. Any failure marks the journal as needing recovery and tries to
 * record NeedsReview. A single lock serializes RetainedArtifacts, Cleanup and Dispose.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

using System.Runtime.InteropServices;

namespace LanteZo.Core.Archives.Unix;

internal sealed class UnixArchiveExchangeUpdateResult<T>(
    ArchiveExchangeUpdateFacts facts,
    UnixArchiveDirectory privateDirectory,
    T stage,
    IReadOnlyList<T> sidecars,
    ArchiveFileObservation published,
    UnixArchiveFile? publishedFile
) : IDisposable
    where T : class, IUnixArchiveExchangeStage
{
    internal ArchiveExchangeUpdateFacts Facts { get; private set; } = facts;
    internal ArchiveFileObservation Published { get; } = published;
    internal UnixArchiveFile? PublishedFile { get; } = publishedFile;
    private readonly object gate = new();
    private bool disposed;

    /// <summary>
    /// Lists the cleanup paths not yet recorded as cleaned, followed by the private folder. The
    /// list is empty once the update is resolved.
    /// </summary>
    internal IReadOnlyList<string> RetainedArtifacts
    {
        get
        {
            lock (gate)
            {
                if (Facts.IsResolved)
                {
                    return [];
                }
                List<string> paths = [];
                for (int index = Facts.CleanedCount; index < Facts.CleanupCount; index++)
                {
                    paths.Add(Facts.CleanupTarget(index).Item1);
                }
                paths.Add(Facts.PrivateDirectoryPath);
                return paths.AsReadOnly();
            }
        }
    }

    internal ArchiveExchangeUpdateFacts Cleanup(
        JobJournal journal,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(journal);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The journal's current record for this exchange must be this Facts.
            journal.RequireCurrentArchiveExchangeUpdate(Facts);
            if (Facts.IsResolved)
            {
                return Facts;
            }
            ArchiveExchangeUpdatePhase phase = Facts.Phase;
            // Cleanup only continues from a reconciled state: Exchanged, CleanupIntent or Cleaned.
            if (phase is not (
                ArchiveExchangeUpdatePhase.Exchanged or
                ArchiveExchangeUpdatePhase.Cleaned or
                ArchiveExchangeUpdatePhase.CleanupIntent))
            {
                throw new InvalidOperationException(
                    "Only a reconciled exchange update can be cleaned.");
            }
            try
            {
                while (Facts.CleanedCount < Facts.CleanupCount)
                {
                    ct.ThrowIfCancellationRequested();
                    int index = Facts.CleanedCount;
                    (string _, ArchiveObjectVersion version, string? guard) = Facts.CleanupTarget(index);
                    // Indices within the sidecar list destroy through the sidecar's own handle.
                    // Any later index is the retired original under the stage name.
                    if (index < sidecars.Count)
                    {
                        Append(Facts.Advance(ArchiveExchangeUpdatePhase.CleanupIntent), journal);
                        sidecars[index].DestroyOwned(version, guard, CancellationToken.None);
                        sidecars[index].Dispose();
                    }
                    else
                    {
                        // The stage handle is released first. The stage name is then reopened for
                        // cleanup, checked against the recorded identity and length.
                        stage.Dispose();
                        using UnixArchiveFile oldFile = privateDirectory.OpenOwnedForCleanup(
                            Path.GetFileName(Facts.StagePath),
                            version.Identity,
                            version.Length);
                        Append(Facts.Advance(ArchiveExchangeUpdatePhase.CleanupIntent), journal);
                        oldFile.DestroyOwned(version, guard, CancellationToken.None);
                    }
                    Append(Facts.Advance(ArchiveExchangeUpdatePhase.Cleaned), journal);
                }
                privateDirectory.RemoveEmptyPrivateStageDirectory(CancellationToken.None);
                Append(Facts.Advance(ArchiveExchangeUpdatePhase.Completed), journal);
                return Facts;
            }
            catch
            {
                // The journal is flagged for recovery before any attempt to record NeedsReview.
                journal.RequireRecovery();
                try
                {
                    Append(Facts.Advance(ArchiveExchangeUpdatePhase.NeedsReview), journal);
                }
                catch
                {
                    // If this write also fails, the last durable phase remains
                    // the conservative recovery boundary.
                }
                throw;
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            // The finally disposes the stage even when disposing the published file throws.
            try { PublishedFile?.Dispose(); }
            finally { stage.Dispose(); }
        }
    }

    /// <summary>
    /// The journal write comes first, so Facts changes only after the record is written.
    /// </summary>
    private void Append(
        ArchiveExchangeUpdateFacts next,
        JobJournal journal
    )
    {
        journal.ArchiveExchangeUpdate(next);
        Facts = next;
    }
}
