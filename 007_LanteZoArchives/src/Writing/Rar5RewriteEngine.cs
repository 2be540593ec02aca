/*
 * Builds a RAR5 archive into an empty stage stream, either fresh or as a rewrite of a source
 * archive whose SHA-256 the caller supplies. For a rewrite the source is read into a strict
 * catalog, matched against that digest and assessed. A transform plan then decides each output
 * member: taken from the source's packed bytes, from a captured input, or with no payload. The
 * assembler writes the stage and its manifest digest must equal the plan's; finally the whole
 * source is hashed again, so a change during the rewrite is caught.
 */
using LanteZo.Archives.Rar;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static class Rar5RewriteEngine {
    /// <summary>
    /// source and sourceSha256 are both null for a new archive or both set for a rewrite;
    /// readPassword goes to the catalog reader and encryption to the assembler.
    /// </summary>
    internal static Rar5AssemblyResult Rebuild(Stream source, string sourceSha256, ArchiveWriteProfile profile, Stream stage, IReadOnlyList<ArchiveTransformEdit> edits, IReadOnlyList<ArchiveTransformAddition> additions, IReadOnlyList<ArchiveTransformInput> inputs, Func<int, Stream> openCaptured, CancellationToken ct, Rar5ReadPasswordSession? readPassword = null, Rar5EncryptionSession? encryption = null) {
        ArgumentNullException.ThrowIfNull(stage); ArgumentNullException.ThrowIfNull(openCaptured);
        ct.ThrowIfCancellationRequested(); _ = ArchiveWriterProfileAdapter.Rar5(profile);
        // The stage must be a distinct, writable, seekable and empty stream at position 0.
        if (ReferenceEquals(source, stage) || !stage.CanWrite || !stage.CanSeek || stage.Length != 0 || stage.Position != 0 || source is null != (sourceSha256 is null)) throw Invalid();
        Rar5LogicalCatalog? catalog = null;
        ArchiveAssessment? assessment = null;
        if (source is not null) {
            ArchiveWritePolicy.ValidateDigest(sourceSha256!);
            catalog = StrictRar5Catalog.Read(source, ct, readPassword);
            // The catalog's revision must equal the supplied digest, so the archive read is the
            // one expected.
            if (catalog.Physical.Revision != sourceSha256) throw Changed();
            assessment = Rar5SemanticCatalog.Assessment(catalog, profile, ct);
        }
        // Estimate of retained source state: the catalog's heap bytes plus a fixed amount per
        // member and a fixed base, with overflow raising an exception; zero for a new archive.
        long retained = catalog is null ? 0 : checked(catalog.Physical.RetainedHeapBytes + catalog.Members.Count * 1088L + 128 * 1024);
        var plan = ArchiveRar5TransformPlan.CreateObserved(profile, assessment, inputs, edits, additions, retained, ct);
        var material = new Rar5AssemblyEntry[plan.Members.Count];
        for (int i = 0; i < material.Length; i++) {
            ct.ThrowIfCancellationRequested(); var member = plan.Members[i]; var expected = member.Expected;
            var metadata = ArchiveRar5Metadata.Decode(expected.Metadata);
            // A member with a source index reuses that source member's verified payload; one with
            // an input id gets a captured payload described by the plan's length and SHA-256 for
            // that input; any other member gets neither.
            material[i] = member switch {
                { SourceIndex: { } sourceIndex } => new(expected.Name, metadata, null, Rar5RetainedPayload.FromVerified(catalog!.Members[sourceIndex], sourceIndex)),
                { InputId: { } inputId } => new(expected.Name, metadata, new Rar5CapturedPayload(new Rar5InputDescriptor(inputId, plan.Inputs[inputId].Length, plan.Inputs[inputId].Sha256), ArchiveWriterProfileAdapter.Rar5(profile)), null),
                _ => new(expected.Name, metadata, null, null)
            };
        }
        // The callback gives the assembler a view of one retained member's packed bytes, bounded
        // by its data offset and packed length.
        var result = Rar5ArchiveAssembler.Create(stage, material, openCaptured, index => {
            // An index outside the catalog, or a call without a source, is rejected.
            if (source is null || catalog is null || index < 0 || index >= catalog.Members.Count) throw Invalid();
            var member = catalog.Members[index].Physical;
            return new PackedView(source, member.DataOffset, member.PackedLength, ct);
        }, profile, ArchiveRar5Features.Decode(plan.Expected.Features), ct, encryption);
        // The assembled manifest must match the digest the plan computed independently.
        if (result.Manifest.Digest != plan.Expected.Digest) throw new ArchiveWriteException(ArchiveWriteReason.PostWriteVerificationFailed, "RAR assembly disagrees with the independently planned semantic output.");
        if (source is not null) {
            // After writing, the source must keep the length and hash it had when read, or the
            // call fails with a source-changed error.
            if (source.Length != catalog!.Physical.Length) throw Changed();
            source.Position = 0; if (SourceDigest(source, catalog.Physical.Length, ct) != sourceSha256) throw Changed();
        }
        return result;
    }
    private static string SourceDigest(Stream source, long length, CancellationToken ct) {
        // The scratch buffer is cleared after use, whether hashing succeeds or not.
        var scratch = new byte[65536 - 12];
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        try {
            long left = length;
            while (left > 0) { ct.ThrowIfCancellationRequested(); int take = (int)Math.Min((long)scratch.Length, left); int read = source.Read(scratch.AsSpan(0, take)); if (read <= 0 || read > take) throw Changed(); hash.AppendData(scratch, 0, read); left -= read; }
            // Hashes exactly length bytes, then demands end of stream and an unchanged length;
            // returns uppercase hex.
            ct.ThrowIfCancellationRequested(); if (source.ReadByte() != -1 || source.Length != length) throw Changed(); return Convert.ToHexString(hash.GetHashAndReset());
        } finally { Array.Clear(scratch); }
    }
    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidRequest, "The RAR rewrite's source, stage or numeric grants are invalid.");
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged, "The complete reviewed RAR source changed during the rewrite.");
    /// <summary>Read-only, seekable view over one retained member's packed bytes in the source; it does not copy them.</summary>
    private sealed class PackedView(Stream source, long offset, long length, CancellationToken ct) : Stream {
        /// <summary>
        /// Position is relative to the member's first packed byte.
        /// </summary>
        private long position;
        private bool disposed;
        /// <summary>
        /// Caps each read at 65524 bytes and at what remains of the member, and sets the source
        /// position to offset + position first, so the view never depends on where the source was
        /// left. A zero or oversized read counts as a source change.
        /// </summary>
        public override int Read(Span<byte> bytes) { ObjectDisposedException.ThrowIf(disposed, this); ct.ThrowIfCancellationRequested(); int take = (int)Math.Min((long)Math.Min(bytes.Length, 65524), length - position); if (take == 0) return 0; source.Position = checked(offset + position); int read = source.Read(bytes[..take]); if (read <= 0 || read > take) throw Changed(); position += read; return read; }
        public override int Read(byte[] bytes, int start, int count) => Read(bytes.AsSpan(start, count));
        /// <summary>
        /// Disposing marks only the view; the source stream is left open.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) disposed = true; base.Dispose(disposing); }
        public override bool CanRead => !disposed;
        public override bool CanSeek => !disposed;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => position; set => Seek(value, SeekOrigin.Begin); }
        public override long Seek(long value, SeekOrigin origin) {
            // Offsets are relative to the view; the result must lie in 0 to Length, and an unknown
            // origin is rejected.
            ObjectDisposedException.ThrowIf(disposed, this); long absolute = origin switch { SeekOrigin.Begin => value, SeekOrigin.Current => checked(position + value), SeekOrigin.End => checked(length + value), _ => throw Invalid() };
            if (absolute is < 0 || absolute > length) throw Invalid(); return position = absolute;
        }
        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] bytes, int start, int count) => throw new NotSupportedException();
    }
}
