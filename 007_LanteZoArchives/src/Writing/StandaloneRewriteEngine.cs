/*
 * Assesses and rebuilds standalone gzip, bzip2 and Zstandard files, treating the decompressed
 * stream as their only member. Assess, and the source check in Rebuild, both go through Read,
 * which rewinds the source, decodes all of it through the matching strict read stream, hashes the
 * content and gathers the wrapper's feature bytes. Rebuild first validates the request and
 * confirms the source still has its reviewed whole-file digest. It then streams the one captured
 * input through a strict write stream into the stage, checking the input's length and SHA-256
 * again as it goes. On any failure the writer is aborted before it is disposed, and the exception
 * is rethrown.
 */
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Reads and writes the standalone compressed files (gzip, bzip2, Zstandard) whose one member,
/// "content", is the decompressed stream. A rewrite compresses one captured input as the new
/// content, keeping the source's wrapper features (gzip system and extra flags, bzip2 block size)
/// when there is a source.
/// </summary>
internal static class StandaloneRewriteEngine
{
    /// <summary>Decodes the whole source strictly and describes its content and wrapper.</summary>
    internal static ArchiveWriteManifest Assess(Stream source, ArchiveWriteProfile profile, CancellationToken ct)
    {
        // Read decodes to the very end, so damaged data or a wrapper that the strict readers
        // refuse throws here instead of producing a manifest.
        var (length, sha256, features) = Read(source, profile, ct);
        return ArchiveStandalone.Manifest(profile, length, sha256, features);
    }

    /// <summary>
    /// Writes a new standalone file into stage from the single input named by the edits or
    /// additions, and returns the manifest of what was written; source and sourceSha256 must both
    /// be given or both be null.
    /// </summary>
    internal static ArchiveWriteManifest Rebuild(Stream? source, string? sourceSha256, ArchiveWriteProfile profile,
        Stream stage, IReadOnlyList<ArchiveTransformEdit> edits, IReadOnlyList<ArchiveTransformAddition> additions,
        IReadOnlyList<ArchiveTransformInput> inputs, Func<int, Stream> openInput, CancellationToken ct)
    {
        // The request is refused for an encrypted profile, for a stage that cannot be written or
        // already holds bytes, and for a stage that is the source itself. The last clause compares
        // two booleans, so it fails when the source is given without its digest or the digest
        // without its source.
        if (!ArchiveStandalone.IsStandalone(profile.Format) || profile.Encryption.Mode != ArchiveEncryptionMode.None ||
            !stage.CanWrite || (stage.CanSeek && stage.Length != 0) || ReferenceEquals(source, stage) ||
            source is null != (sourceSha256 is null))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "A compressed-file transform needs its own empty stage, its profile and a reviewed source or none.");
        ct.ThrowIfCancellationRequested();
        // Exactly one new payload: a replacement of "content" when there is a source, one added
        // file when there is none.
        int? inputId = source is null
            ? additions.Count == 1 && edits.Count == 0 && additions[0].Type == ArchiveMemberType.File ? additions[0].InputId : null
            : edits.Count == 1 && additions.Count == 0 && edits[0].Kind == ArchiveChangeKind.Replace &&
              edits[0].Key.RawPath == ArchiveStandalone.MemberName ? edits[0].InputId : null;
        // An id that matches no captured input leaves input null, and that is refused in the same
        // way as a request that is not exactly one new file.
        var input = inputId is { } id ? inputs.FirstOrDefault(candidate => candidate.Id == id) : null;
        if (input is null) throw ArchiveStandalone.OneFileOnly();

        byte[] features;
        if (source is not null)
        {
            // The source must be seekable because both the whole-file digest and the later Read
            // start again from position 0.
            if (!source.CanSeek) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The compressed source must be seekable.");
            source.Position = 0;
            // The raw compressed bytes must still hash to the reviewed digest before anything is
            // decoded, so a source that was replaced after review is refused as stale.
            if (ArchiveAssessmentWorker.PhysicalDigest(source, ct) != sourceSha256)
                throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence,
                    "The compressed file differs from its reviewed revision.");
            // Decoding again validates the source a second time and recovers its feature bytes, so
            // the new wrapper follows the source's wrapper.
            features = Read(source, profile, ct).Features;
            // The replacement's key must carry the same revision digest as the source, which ties
            // the edit to the revision that was reviewed.
            if (edits[0].Key.CatalogRevision != sourceSha256)
                throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence,
                    "The replacement refers to another revision of the compressed file.");
        }
        else features = ArchiveStandalone.Features(profile);

        // If openInput returns null, the result is an invalid request. The opened stream is
        // disposed whenever Rebuild exits, whether it succeeds or fails.
        using var content = openInput(input.Id) ?? throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The input did not open.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = 0;
        byte[] buffer = new byte[ArchiveFormats.ByteCopyBuffer];
        // For gzip, features[2] becomes the deflate level through ArchiveTarFeatures.Level and
        // features[1] becomes the system byte. Bzip2 takes features[1] as its block size, and
        // Zstandard uses the profile's compression level.
        Stream writer = profile.Format switch
        {
            ArchiveWriteFormat.Gzip => new StrictGzipWriteStream(stage, ArchiveTarFeatures.Level(features[2]), features[1]),
            ArchiveWriteFormat.Bzip2 => new StrictBzip2WriteStream(stage, features[1], ct),
            _ => new StrictZstdWriteStream(stage, profile.CompressionLevel, ct),
        };
        try
        {
            int read;
            while ((read = content.Read(buffer)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                // This check runs before any write, so an input that grows past its captured
                // length stops at the first extra chunk. For example, with Length 100 and 96 bytes
                // already written, a read of 8 fails because 8 is more than the 4 bytes left.
                if (read > input.Length - length) throw Changed();
                hash.AppendData(buffer, 0, read);
                writer.Write(buffer, 0, read);
                length += read;
            }
            // An input that comes up shorter fails here, and one whose bytes differ at the same
            // length fails the digest check. Both throw through the catch below, which aborts the
            // writer.
            if (length != input.Length) throw Changed();
            string sha256 = Convert.ToHexString(hash.GetHashAndReset());
            if (sha256 != input.Sha256) throw Changed();
            // The writer is disposed inside the try so it writes its closing data before the stage
            // is flushed and the manifest is built.
            writer.Dispose();
            stage.Flush();
            return ArchiveStandalone.Manifest(profile, length, sha256, features);
        }
        catch
        {
            // Each strict writer is told to abandon its output before it is disposed, so disposal
            // does not finish the output normally. The original exception is then rethrown
            // unchanged.
            switch (writer)
            {
                case StrictGzipWriteStream gzip: gzip.Abort(); break;
                case StrictBzip2WriteStream bzip2: bzip2.Abort(); break;
                case StrictZstdWriteStream zstd: zstd.Abort(); break;
            }
            writer.Dispose();
            throw;
        }
    }

    /// <summary>Decodes the whole source; returns its content's length and digest and the wrapper's feature bytes.</summary>
    private static (long Length, string Sha256, byte[] Features) Read(Stream source, ArchiveWriteProfile profile, CancellationToken ct)
    {
        // The source is rewound first, because Rebuild has just read all of it to compute its
        // digest.
        source.Position = 0;
        byte[] features;
        Stream decoder;
        switch (profile.Format)
        {
            case ArchiveWriteFormat.Gzip:
                var gzip = new StrictGzipReadStream(source, ct);
                // The gzip header's system byte and extra-flags byte go into the features.
                // Zstandard records whether its header asks for a checksum, as 1 or 0.
                features = ArchiveStandalone.Features(profile, gzip.OperatingSystem, gzip.ExtraFlags);
                decoder = gzip;
                break;
            case ArchiveWriteFormat.Bzip2:
                var bzip2 = new StrictBzip2ReadStream(source, ct);
                features = ArchiveStandalone.Features(profile, bzip2BlockSize: bzip2.BlockSize);
                decoder = bzip2;
                break;
            case ArchiveWriteFormat.Zstd:
                var zstd = new StrictZstdReadStream(source, ct);
                features = ArchiveStandalone.Features(profile, zstdChecksum: (byte)(zstd.Header.Checksum ? 1 : 0));
                decoder = zstd;
                break;
            default:
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "Not a standalone compressed-file profile.");
        }
        // The decoder is disposed however the loop ends, including when a limit exception or a
        // damage exception escapes.
        using (decoder)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[ArchiveFormats.ByteCopyBuffer];
            long length = 0;
            int read;
            while ((read = decoder.Read(buffer)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, read);
                length += read;
                // The limit is checked after each chunk, so decoding stops at most one buffer past
                // ArchiveFormats.MaximumTransactionBytes instead of expanding without bound.
                if (length > ArchiveFormats.MaximumTransactionBytes)
                    throw new ArchiveWriteException(ArchiveWriteReason.LimitExceeded, "The compressed file expands past the supported size.");
            }
            return (length, Convert.ToHexString(hash.GetHashAndReset()), features);
        }
    }

    /// <summary>
    /// SourceChanged marks an input that no longer matches the length and digest that were captured
    /// for it.
    /// </summary>
    private static ArchiveWriteException Changed() =>
        new(ArchiveWriteReason.SourceChanged, "The captured input changed while it was compressed.");
}
