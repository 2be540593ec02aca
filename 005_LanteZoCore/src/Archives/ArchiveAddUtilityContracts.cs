/*
 * Pairs a reviewed directory observation with a callback that can observe the directory again,
 * under one owning set of captured inputs. Borrowing copies the same id, callback and reviewed
 * observation under another owner, and review hands both the callback and the reviewed observation
 * back to the current owner. A static helper flattens file and directory observations into origin
 * sources, all files first, then directories.
 */
namespace LanteZo.Core.Archives;

internal sealed class ArchiveCapturedDirectory
{
    private readonly Func<CancellationToken, ArchiveDirectoryObservation> observe;
    public ArchiveCapturedDirectory(
        ArchiveCapturedInputs owner,
        int id,
        Func<CancellationToken, ArchiveDirectoryObservation> observe,
        ArchiveDirectoryObservation captured)
    {
        this.observe = observe;
        Owner = owner;
        Id = id;
        Reviewed = captured;
    }

    internal ArchiveCapturedInputs Owner { get; }
    internal int Id { get; }
    internal ArchiveDirectoryObservation Reviewed { get; }

    internal ArchiveCapturedDirectory BorrowFor(ArchiveCapturedInputs target)
    {
        // The target checks against the current owner before the copy is built, so a borrowed
        // directory keeps the original id and review state.
        target.RequireBorrowedFrom(Owner);
        return new(target, Id, observe, Reviewed);
    }

    internal void Review(CancellationToken ct) => Owner.ReviewDirectory(observe, Reviewed, ct);
}

internal readonly record struct ArchiveCapturedOriginSource(
    ArchiveOriginSourceKind Kind,
    ArchiveObjectVersion Version,
    ArchiveOriginSnapshot Origin);

internal static class ArchiveCapturedOriginSources
{
    internal static IEnumerable<ArchiveCapturedOriginSource> Enumerate(
        IEnumerable<ArchiveFileObservation> files,
        IEnumerable<ArchiveDirectoryObservation>? directories)
    {
        foreach (var file in files)
            yield return new(ArchiveOriginSourceKind.File, file.Version, file.Origin);
        // A null directory sequence counts as empty, so only file sources are yielded.
        foreach (var directory in directories ?? Array.Empty<ArchiveDirectoryObservation>())
            yield return new(ArchiveOriginSourceKind.Directory, directory.Version, directory.Origin);
    }
}
