/*
 * Rebuilds a 7z archive into an empty, seekable stage stream, either from scratch or from an
 * existing source whose SHA-256 the caller supplies. Arguments and the password mode are checked
 * against the profile first. The source is then read into a strict catalog, its revision is
 * matched to the digest, and it is assessed before a transform plan is built. The writer receives
 * a callback that exposes each retained packed stream as a bounded read-only view over the source.
 * After assembly, the source's length and whole hash are checked again, so a source modified
 * during the rewrite is rejected.
 */
using LanteZo.Core.Archives;
namespace LanteZo.Archives.Writing;
internal static class SevenZipRewriteEngine
{
    internal static SevenZipAssemblyResult Rebuild(
        Stream source, string? sourceSha256, ArchiveWriteProfile profile, Stream stage,
        IReadOnlyList<ArchiveTransformEdit> edits, IReadOnlyList<ArchiveTransformAddition> additions,
        IReadOnlyList<ArchiveTransformInput> inputs, Func<int, Stream> openCaptured,
        CancellationToken ct, ReadOnlySpan<char> password = default)
    {
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(openCaptured);
        ct.ThrowIfCancellationRequested();
        ArchiveWriterProfileAdapter.SevenZip(profile);
        // Rejects a shared or non-empty stage, a source without a digest or a digest without a
        // source, and a password that is present when the profile asks for no encryption or absent
        // when it asks for some.
        if (source == stage || !stage.CanWrite || !stage.CanSeek || stage.Length != 0 || stage.Position != 0
            || source is null != (sourceSha256 is null)
            || password.IsEmpty != (profile.Encryption.Mode == ArchiveEncryptionMode.None))
        {
            throw Invalid();
        }

        // The same budget instance is handed to both the read session and the encryption session.
        var budget = new ArchiveCryptoWorkBudget(64L << 20, 8L << 30);
        // A read session exists only when there is both a source and a password; otherwise it
        // stays null and using skips disposal.
        using var sourcePassword = source is null || password.IsEmpty
            ? null
            : new SevenZipReadPasswordSession(password, budget, ct);
        var catalog = (SevenZipLogicalCatalog?)null;
        var assessment = (ArchiveAssessment?)null;
        if (source is not null)
        {
            ArchiveWritePolicy.ValidateDigest(sourceSha256);
            catalog = StrictSevenZipCatalog.Read(source, ct, sourcePassword);
            // The catalog's recorded revision must equal the caller's digest, so a plan is never
            // built for a source other than the one reviewed.
            if (catalog.Physical.Revision != sourceSha256) throw Changed();
            assessment = SevenZipSemanticCatalog.Assessment(catalog, profile, ct);
        }

        var plan = ArchiveSevenZipTransformPlan.Create(
            profile, assessment, inputs, edits, additions, ct,
            catalog is null ? 0 : checked(catalog.RetainedHeapBytes + 131072));
        var features = ArchiveSevenZipFeatures.Decode(plan.Expected.Features);
        // SingleOrDefault throws if the header graph holds more than one coder with this method
        // id, and gives null when it holds none.
        var coder = features.HeaderGraph?.Coders.SingleOrDefault(c => c.Method == 0x06F10701UL);
        using var destinationPassword = password.IsEmpty ? null : new SevenZipEncryptionSession(
            password, features.HiddenNames, budget, ct, profile.Encryption.CountPower,
            (int?)coder?.Properties[0], coder is null ? 16 : coder.Properties[1]);
        var result = SevenZipArchiveWriter.Assemble(
            stage, plan, catalog, openCaptured, delegate(int member, int branch)
        {
            // Indexes come from the writer, so they are bounds-checked against the catalog; with
            // no source, any request for packed bytes is invalid.
            if (source is null || catalog is null || member < 0 || member >= catalog.Members.Count ||
                branch < 0 || branch >= catalog.Members[member].Packed.Count)
                throw Invalid();
            var raw = catalog.Members[member].Packed[branch].Physical;
            return new PackedView(source, raw.Offset, raw.Length, ct);
        }, ct, destinationPassword);
        // catalog is non-null here because it is always read when source is non-null; hashing the
        // whole file again catches changes made while the stage was written.
        if (source is not null && (source.Length != catalog!.Physical.Length
            || StrictSevenZipFraming.WholeHash(source, catalog.Physical.Length, ct) != sourceSha256))
            throw Changed();
        return result;
    }

    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidRecord,
        "The 7z rewrite's source, stage, password mode or numeric grants are invalid.");
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged,
        "The complete reviewed 7z source changed during the rewrite.");

    /// <summary>
    /// Read-only window over the byte range from offset to offset plus length in the shared source.
    /// Disposal only marks the view closed and leaves the source open.
    /// </summary>
    private sealed class PackedView(Stream source, long offset, long length, CancellationToken ct) : Stream
    {
        private const int ChunkBytes = 65524;
        private long _position;
        private bool _disposed;

        public override bool CanRead => !_disposed;
        public override bool CanSeek => !_disposed;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => _position; set => Seek(value, SeekOrigin.Begin); }
        public override int Read(Span<byte> bytes)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ct.ThrowIfCancellationRequested();
            // Each read is capped by the buffer, the chunk size and what is left; for example,
            // length 100 at position 90 with a 4096-byte buffer gives count 10.
            int count = (int)Math.Min(Math.Min(bytes.Length, ChunkBytes), length - _position);
            if (count == 0) return 0;
            // The source is repositioned on every read because other views or the final hash may
            // have moved its shared position.
            source.Position = checked(offset + _position);
            int read = source.Read(bytes[..count]);
            // Inside the window a short read of zero bytes, or an impossible overlong one, means
            // the source no longer holds the expected bytes.
            if (read <= 0 || read > count) throw Changed();
            _position += read;
            return read;
        }
        public override int Read(byte[] bytes, int start, int count) => Read(bytes.AsSpan(start, count));
        protected override void Dispose(bool disposing)
        {
            if (disposing) _disposed = true;
            base.Dispose(disposing);
        }
        public override long Seek(long value, SeekOrigin origin)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            long next = origin switch { SeekOrigin.Begin => value, SeekOrigin.Current => checked(_position + value), SeekOrigin.End => checked(length + value), _ => throw Invalid() };
            // The position may equal length, meaning end of data, but seeking outside the window
            // throws instead of clamping.
            if (next < 0 || next > length) throw Invalid();
            return _position = next;
        }
        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] bytes, int start, int count) => throw new NotSupportedException();
    }
}
