/*
 * Wraps one held Windows archive directory as the save-copy destination and forwards each
 * operation to it. Every operation first checks the cancellation token, so a cancelled call does
 * no work. The destination owns the directory: disposing the destination disposes the directory.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using System.Threading;

namespace LanteZo.Platform.Windows.Archives;

// A saved-copy destination backed by one held WindowsArchiveDirectory: every
// reservation, stage, read and namespace review goes through that handle.
internal sealed class WindowsEditSaveCopyDestination : EditSaveCopyDestination
{
    private readonly WindowsArchiveDirectory directory;

    private WindowsEditSaveCopyDestination(WindowsArchiveDirectory directory)
    {
        this.directory = directory;
    }

    /// <summary>
    /// Cancellation is checked before the directory is opened, so a cancelled request never
    /// acquires a handle.
    /// </summary>
    internal static EditSaveCopyDestination Open(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return new WindowsEditSaveCopyDestination(WindowsArchiveDirectory.Open(path));
    }

    internal override string Path => directory.DisplayPath;
    internal override string Identity => directory.Identity.ToString();
    internal override IArchiveDestinationSpace Space => directory;

    internal override ArchiveArtifactReservation Reserve(
        Guid nonce, ArchiveArtifactKind kind, long maximum, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The core artifact kind is cast to the Windows kind, and the reservation is made by the
        // directory itself.
        return directory.ReserveArtifact(nonce, (WindowsArchiveArtifactKind)kind, maximum);
    }

    internal override IArchiveRetainedStage Create(ArchiveArtifactReservation reservation,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The artifact is created first and then bound for edit save-copy use, so a successful
        // return always hands back a stage that is both created and bound.
        var stage = directory.CreateArtifact(reservation);
        try
        {
            stage.BindEditSaveCopyArtifact();
            return stage;
        }
        catch
        {
            // A stage that cannot be bound is disposed before the failure
            // propagates.
            stage.Dispose();
            throw;
        }
    }

    internal override IArchiveRetainedArtifact OpenReadOrAbsent(string leaf, long maximum,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return directory.OpenSavedCopyOrAbsent(leaf, maximum);
    }

    internal override void Review(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        directory.VerifyNamespace();
    }

    /// <summary>
    /// This disposes the one held directory that every other member reads through.
    /// </summary>
    public override void Dispose() => directory.Dispose();
}
