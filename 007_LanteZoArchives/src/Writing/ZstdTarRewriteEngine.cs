using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>A TAR catalog plus the Zstandard frame header it was read through.</summary>
internal sealed record ZstdTarCatalog(TarWriteCatalog Tar, ZstdFrameHeader Header);

/// <summary>Rewrites an exact TAR.ZST through the strict Zstandard and TAR owners.</summary>
internal static class ZstdTarRewriteEngine
{
    internal static ZstdTarCatalog Read(Stream source, CancellationToken ct)
    {
        // The catalog read starts at byte 0 whatever an earlier pass left.
        source.Position = 0;
        using var zstd = new StrictZstdReadStream(source, ct);
        return new ZstdTarCatalog(StrictTarCatalog.Read(zstd, ct), zstd.Header);
    }

    /// <summary>
    /// Writes a complete candidate from no source or from one exact reviewed source. Edits keyed
    /// by the physical revision are moved to the inner TAR revision after that revision is
    /// checked. The output frame uses the profile's compression level.
    /// </summary>
    internal static TarRewriteManifest Rebuild(Stream? original, string? expectedPhysicalRevision,
        ArchiveWriteProfile profile, Stream stage,
        IReadOnlyList<TarWriteEdit> edits, IReadOnlyList<TarWriteAddition> additions,
        IReadOnlyDictionary<int, TarInputDescriptor> inputs, Func<int, Stream> openInput, CancellationToken ct)
    {
        if (profile.Format != ArchiveWriteFormat.TarZstandard || !stage.CanWrite || (stage.CanSeek && stage.Length != 0) ||
            ReferenceEquals(stage, original) || edits.Count > 100000 || additions.Count > 100000 || inputs.Count > 100000)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "A TAR.ZST transform requires its own empty stage and explicit profile.");
        ZstdTarCatalog? source = null;
        IReadOnlyList<TarWriteEdit> remappedEdits = edits;
        if (original is not null)
        {
            if (!original.CanRead || !original.CanSeek || original.Length > 85899345920L || expectedPhysicalRevision is null)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "A TAR.ZST update requires its bounded retained source and revision.");
            original.Position = 0;
            if (ArchiveAssessmentWorker.PhysicalDigest(original, ct) != expectedPhysicalRevision)
                throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence,
                    "The retained TAR.ZST differs from its reviewed physical revision.");
            source = Read(original, ct);
            remappedEdits = [.. edits.Select(e =>
            {
                if (e.Key.CatalogRevision != expectedPhysicalRevision)
                    throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence,
                        "A TAR.ZST edit refers to a different physical revision.");
                return e with { Key = new ArchiveMemberKey(source.Tar.Revision, e.Key.RawPath, e.Key.Type, e.Key.Occurrence) };
            })];
        }
        else if (expectedPhysicalRevision is not null || edits.Count != 0)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "A new TAR.ZST cannot target existing members.");

        using SeekableZstdTarSource? reader = source is null ? null : new(original!, source.Tar.Length, source.Header, ct);
        using var output = new StrictZstdWriteStream(stage, profile.CompressionLevel, ct);
        try
        {
            TarRewriteManifest tar = TarRewriteEngine.Rebuild(reader, source?.Tar.Revision, output,
                remappedEdits, additions, inputs, openInput, ct, source?.Tar);
            reader?.Complete();
            return tar;
        }
        catch
        {
            output.Abort();
            throw;
        }
    }
}
