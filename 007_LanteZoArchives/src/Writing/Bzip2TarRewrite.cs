/*
 * Rebuilds a bzip2-compressed TAR into a fresh stage stream, either from a retained original or as
 * a new archive. For an update, Rebuild checks the original's physical digest against the expected
 * revision and reads its catalog through Read. It then moves every edit key from that physical
 * revision to the inner TAR revision. Finally it streams the decompressed TAR through
 * TarRewriteEngine.Rebuild into a bzip2 writer on the stage, reusing the source block size, or 9
 * for a new archive. Any failure aborts the bzip2 writer before the exception propagates.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

// Physical origin: retained TAR.BZ2 -> expected same-origin source -> TAR rewrite. Requested -> new stage -> source records + additions.
internal sealed record Bzip2TarRewriteManifest(
    TarRewriteManifest Tar,
    byte BlockSize);

internal static class Bzip2TarRewriteEngine
{
    /// <summary>
    /// Rewinds the source first, so a catalog read after the digest pass still starts at the first
    /// compressed byte. Returns the inner TAR catalog together with the block size the bzip2 reader
    /// reports.
    /// </summary>
    internal static Bzip2TarCatalog Read(Stream source, CancellationToken ct)
    {
        source.Position = 0;
        using var bzip = new StrictBzip2ReadStream(source, ct);
        return new Bzip2TarCatalog(StrictTarCatalog.Read(bzip, ct), bzip.BlockSize);
    }

    internal static Bzip2TarRewriteManifest Rebuild(
        Stream original, string? expectedPhysicalRevision, ArchiveWriteProfile profile,
        Stream stage,
        IReadOnlyList<TarWriteEdit> edits, IReadOnlyList<TarWriteAddition> additions,
        IReadOnlyDictionary<int, TarInputDescriptor> inputs,
        Func<int, Stream> openInput, CancellationToken ct)
    {
        // The stage must be writable, distinct from the original and, when seekable, empty. Edits,
        // additions and inputs are each capped at 100000 entries.
        if (profile.Format != ArchiveWriteFormat.TarBzip2 || !stage.CanWrite ||
            (stage.CanSeek && stage.Length != 0) || ReferenceEquals(stage, original) ||
            edits.Count > 100000 || additions.Count > 100000 ||
            inputs.Count > 100000)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.InvalidRequest,
                "A TAR.BZ2 transform requires its own empty stage and explicit profile.");
        }

        Bzip2TarCatalog? source = null;
        IReadOnlyList<TarWriteEdit> sourceEdits = edits;
        if (original is not null)
        {
            // An update needs a readable, seekable original within the fixed byte cap and a
            // revision to compare against.
            if (!original.CanRead || !original.CanSeek ||
                original.Length > 85899345920L || expectedPhysicalRevision is null)
                throw new ArchiveWriteException(
                    ArchiveWriteReason.InvalidRequest,
                    "A TAR.BZ2 update requires its bounded retained source and revision.");
            original.Position = 0;
            // The digest is taken over the whole retained file from position 0; any difference
            // means the reviewed evidence is stale.
            if (ArchiveAssessmentWorker.PhysicalDigest(original, ct) != expectedPhysicalRevision)
                throw new ArchiveWriteException(
                    ArchiveWriteReason.StaleEvidence,
                    "The retained TAR.BZ2 differs from its reviewed physical revision.");
            source = Read(original, ct);
            // Edits arrive keyed by the compressed file's revision, while TarRewriteEngine matches
            // members by the inner TAR revision, so each key is rebuilt with source.Tar.Revision.
            // ToArray forces the per-edit revision check to run before any output is written.
            sourceEdits = edits.Select(e =>
            {
                if (e.Key.CatalogRevision != expectedPhysicalRevision)
                    throw new ArchiveWriteException(
                        ArchiveWriteReason.StaleEvidence,
                        "A TAR.BZ2 edit refers to another physical revision.");
                return e with
                {
                    Key = new ArchiveMemberKey(
                        source.Tar.Revision, e.Key.RawPath, e.Key.Type, e.Key.Occurrence),
                };
            }).ToArray();
        }
        else if (expectedPhysicalRevision is not null || edits.Count != 0)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "A new TAR.BZ2 cannot target existing members.");

        // For an update, the decompressed view below is built over the original using the inner
        // TAR length and this same level.
        byte level = source?.BlockSize ?? 9;
        using SeekableBzip2TarSource? decompressed = source == null ? null :
            new SeekableBzip2TarSource(original!, source.Tar.Length, level, ct);
        using var bzipOut = new StrictBzip2WriteStream(stage, level, ct);
        try
        {
            // For a new archive, decompressed, the source revision and the source catalog are all
            // null.
            TarRewriteManifest tar = TarRewriteEngine.Rebuild(
                decompressed!, source?.Tar.Revision, bzipOut, sourceEdits, additions, inputs, openInput, ct,
                source?.Tar);
            // Complete on the decompressed source runs only after the TAR rebuild has returned.
            decompressed?.Complete();
            return new Bzip2TarRewriteManifest(tar, level);
        }
        catch
        {
            // Aborting marks the compressed output as failed before the using declaration disposes
            // it; the original exception is rethrown unchanged.
            bzipOut.Abort();
            throw;
        }
    }
}
