/*
 * Rebuilds a gzip-compressed TAR into an empty stage, either from nothing or from one source whose
 * raw digest matches the reviewed revision, and rewrites the PAX extended headers that the runtime
 * TAR writer emits. Rebuild reads the source through Read, moves edit keys from the physical
 * revision onto the decompressed TAR catalog's revision, then streams TAR output through a strict
 * gzip writer and aborts that writer on any failure. PaxTimestampWriteStream is a state machine.
 * BeginMember, CompleteMember, BeginEndMarkers and CompleteArchive drive it around Write calls. It
 * buffers each 512-byte PAX header and its records, replaces mtime, recomputes size and checksum,
 * and passes the following member bytes through unchanged.
 */
using System.Collections.Generic;

using System.Formats.Tar;

using System.IO;

using System.Linq;

using System.Text;

using System.Threading;

using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>Rewrites an exact standards-ful TAR.GZ through the strict gzip/TAR owners.</summary>
internal static class GzipTarRewriteEngine
{
    internal static GzipTarCatalog Read(Stream source, CancellationToken ct)
    {
        // Rewinds so the gzip header and TAR catalog are read from the start, whatever position
        // earlier reads left behind; the gzip OS byte and extra flags are kept so a rebuild can
        // reproduce them.
        source.Position = 0;
        using StrictGzipReadStream gzip = new(source, ct);
        return new GzipTarCatalog(StrictTarCatalog.Read(gzip, ct), gzip.OperatingSystem, gzip.ExtraFlags);
    }

    /// <summary>
    /// Writes a complete candidate from either no source or one exact verified source. The caller owns the empty hidden stage and private normalised output.
    /// </summary>
    internal static GzipTarRewriteManifest Rebuild(Stream? original, string? expectedPhysicalRevision,
        ArchiveWriteProfile profile, Stream stage,
        IReadOnlyList<TarWriteEdit> edits, IReadOnlyList<TarWriteAddition> additions,
        IReadOnlyDictionary<int, TarInputDescriptor> inputs, Func<int, Stream> openInput, CancellationToken ct)
    {
        // Rejects these cases up front: a non-TAR.GZ profile, a stage that cannot be written, a
        // seekable stage that already holds bytes, a stage that is the source itself, and more
        // than 100000 edits, additions or inputs.
        if (profile.Format != ArchiveWriteFormat.TarGzip || !stage.CanWrite || (stage.CanSeek && stage.Length != 0) ||
            ReferenceEquals(stage, original) || edits.Count > 100000 ||
            additions.Count > 100000 || inputs.Count > 100000)
            throw new ArchiveWriteException(ArchiveWriteReason.OutputNotEmpty, "A TAR.GZ transform requires its own empty stage and explicit profile.");
        GzipTarCatalog? source = null;
        IReadOnlyList<TarWriteEdit> remappedEdits = edits;
        if (original is not null)
        {
            // An update needs a readable, seekable source within the size bound and the revision
            // it was reviewed at; if the digest of its raw bytes differs, the target has changed
            // since review and the write is stale.
            if (!original.CanRead || !original.CanSeek || original.Length > 85899345920L || expectedPhysicalRevision is null)
                throw new ArchiveWriteException(ArchiveWriteReason.OutputNotEmpty, "A TAR.GZ update requires its bounded retained source and revision.");
            original.Position = 0;
            if (ArchiveAssessmentWorker.PhysicalDigest(original, ct) != expectedPhysicalRevision)
                throw new ArchiveWriteException(ArchiveWriteReason.StaleTarget, "The retained TAR.GZ differs from its reviewed physical revision.");
            source = Read(original, ct);
            // Edits arrive keyed by the physical revision of the compressed file; each one is
            // checked against it and rekeyed onto the TAR catalog's own revision, keeping path,
            // type and occurrence, so the TAR rebuild can match it to a source member.
            remappedEdits = [.. edits.Select(e =>
            {
                if (e.Key.CatalogRevision != expectedPhysicalRevision)
                    throw new ArchiveWriteException(ArchiveWriteReason.StaleTarget, "A TAR.GZ edit refers to a different physical revision.");
                return e with { Key = new ArchiveMemberKey(source.Tar.Revision, e.Key.RawPath, e.Key.Type, e.Key.Occurrence) };
            })];
        }
        else if (expectedPhysicalRevision is not null || edits.Count != 0)
            throw new ArchiveWriteException(ArchiveWriteReason.OutputNotEmpty, "A new TAR.GZ cannot target existing members.");
        // Reaching here without a source means no revision and no edits were given; a new archive
        // then gets OS byte 255 and extra flags derived from the compression level, while an
        // update keeps both from the source's gzip header.
        byte operatingSystem = source?.OperatingSystem ?? 255;
        byte extraFlags = source?.ExtraFlags ?? ArchiveTarFeatures.Flags(profile.CompressionLevel);
        // The format argument is 1 when the source TAR is ustar and 2 otherwise, which includes
        // every new archive.
        ArchiveTarFeatures.Create(profile, source?.Tar.Format == TarEntryFormat.Ustar ? (byte)1 : (byte)2, operatingSystem, extraFlags, 9, 1);
        using SeekableGzipTarSource? reader = source is null ? null : new(original!, source.Tar.Length, operatingSystem, extraFlags, ct);
        using StrictGzipWriteStream output = new(stage, ArchiveTarFeatures.Level(extraFlags), operatingSystem);
        try
        {
            // For a new archive the reader, source revision and catalog are all null, so the TAR
            // rebuild has only additions to write.
            TarRewriteManifest tar = TarRewriteEngine.Rebuild(reader!, source?.Tar.Revision, output, remappedEdits, additions, inputs, openInput, ct, source?.Tar);
            reader?.Complete();
            return new GzipTarRewriteManifest(tar, operatingSystem, extraFlags);
        }
        catch
        {
            // Any failure inside the rebuild aborts the gzip writer before the using declarations
            // dispose it, then rethrows the original exception.
            output.Abort();
            throw;
        }
    }
}

/// <summary>Replaces the modification time in each PAX extended header emitted by the runtime TAR writer.</summary>
internal sealed class PaxTimestampWriteStream(Stream destination, CancellationToken ct) : Stream
{
    /// <summary>
    /// Holds the whole 512-byte PAX header until it is complete, because its size and checksum
    /// fields are rewritten before anything reaches the target.
    /// </summary>
    private readonly byte[] header = new byte[512];
    private enum Phase { Idle, Header, Extended, Member, EndMarkers, Complete, Failed }
    private Stream target = destination;
    private CancellationToken cancellation = ct;
    private Phase phase;
    private byte[]? extended;
    private int used, extendedLength;
    /// <summary>
    /// remaining counts the bytes still allowed in the current member or end-marker phase;
    /// memberBytes is the ustar header plus padded data expected after each PAX header.
    /// </summary>
    private long remaining, memberBytes;
    private string modified = "";
    internal void BeginMember(decimal time, long length)
    {
        // Members may only start between members, with a length from 0 up to 8 GiB.
        Require(phase == Phase.Idle && length is >= 0 and <= 8589934592L);
        // Called only to validate the time; the result is discarded.
        _ = ArchiveTimestamp.FromUnixSeconds(time);
        // The invariant culture keeps '.' as the separator, and up to nine fractional digits
        // survive: 1700000000.25 gives "1700000000.25" and 12.0 gives "12".
        modified = time.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture);
        // For a length of 1000, Align gives 1024, so 1536 bytes are expected after the PAX header;
        // an empty member expects just its 512-byte header.
        memberBytes = checked(512 + Align(length));
        used = 0;
        phase = Phase.Header;
    }
    /// <summary>
    /// Only confirms that the previous member's bytes have all passed through.
    /// </summary>
    internal void CompleteMember() => Require(phase is Phase.Idle);
    /// <summary>
    /// Allows two 512-byte zero blocks when any member was written, and none otherwise.
    /// </summary>
    internal void BeginEndMarkers(bool wroteMembers) { Require(phase is Phase.Idle); remaining = wroteMembers ? 1024 : 0; phase = Phase.EndMarkers; }
    internal void CompleteArchive() { Require(phase is Phase.EndMarkers && remaining == 0); phase = Phase.Complete; }
    internal void Abort() { phase = Phase.Failed; extended = null; }
    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // Loops because one Write call may span the header, the records and the member data;
            // each phase consumes only what it still needs.
            while (!buffer.IsEmpty)
            {
                if (phase == Phase.Header)
                {
                    int take = Math.Min(buffer.Length, 512 - used);
                    buffer[..take].CopyTo(header.AsSpan(used)); used += take; buffer = buffer[take..];
                    if (used == 512) ReadHeader();
                }
                else if (phase == Phase.Extended)
                {
                    int take = Math.Min(buffer.Length, extended!.Length - used);
                    buffer[..take].CopyTo(extended.AsSpan(used)); used += take; buffer = buffer[take..];
                    if (used == extended.Length) WriteExtended();
                }
                else if (phase is Phase.Member or Phase.EndMarkers)
                {
                    // Any byte beyond the expected member or end-marker length fails the stream.
                    Require(remaining > 0);
                    int take = (int)Math.Min(buffer.Length, remaining);
                    // End-marker bytes must all be zero.
                    if (phase == Phase.EndMarkers) Require(buffer[..take].IndexOfAnyExcept((byte)0) < 0);
                    target.Write(buffer[..take]); remaining -= take; buffer = buffer[take..];
                    if (remaining == 0 && phase == Phase.Member) phase = Phase.Idle;
                }
                else throw Invalid();
            }
        }
        catch { phase = Phase.Failed; extended = null; throw; }
    }
    private void ReadHeader()
    {
        // Accepts only a PAX extended header (typeflag 'x') with ustar magic and version "00".
        Require(header[156] == (byte)'x' && header.AsSpan(257, 6).SequenceEqual("ustar\0"u8) && header.AsSpan(263, 2).SequenceEqual("00"u8));
        // The checksum counts the checksum field itself as eight spaces, 8 × 32 = 256.
        long sum = 256;
        for (int i = 0; i < 512; i++) if (i is < 148 or >= 156) sum += header[i];
        Require(Octal(header.AsSpan(148, 8)) == sum);
        long length = Octal(header.AsSpan(124, 12));
        // The record block must hold between 1 byte and 1 MiB.
        Require(length is > 0 and <= 1048576);
        extendedLength = (int)length; extended = new byte[checked((int)Align(length))]; used = 0; phase = Phase.Extended;
    }
    private void WriteExtended()
    {
        // The padding after the records up to the block boundary must be zero.
        Require(extended!.AsSpan(extendedLength).IndexOfAnyExcept((byte)0) < 0);
        var values = StrictTarCatalog.ParsePax(extended.AsSpan(0, extendedLength), new ArchiveWriteBudget());
        // Every header must carry mtime; only its value is replaced, and all other keys are kept.
        Require(values.ContainsKey("mtime"));
        values["mtime"] = modified;
        int total = 0;
        // The first pass sums the record lengths and caps the total at 1 MiB before allocating.
        foreach (var e in values) { int length = RecordLength(e.Key, e.Value); Require(length <= 1048576 - total); total += length; }
        byte[] payload = new byte[checked((int)Align(total))]; int offset = 0;
        foreach (var e in values)
        {
            int length = RecordLength(e.Key, e.Value);
            // Each record is "length key=value\n", for example "12 mtime=12\n".
            offset += Encoding.ASCII.GetBytes(length.ToString(System.Globalization.CultureInfo.InvariantCulture), payload.AsSpan(offset));
            payload[offset++] = (byte)' ';
            offset += Utf8.GetBytes(e.Key, payload.AsSpan(offset));
            payload[offset++] = (byte)'=';
            offset += Utf8.GetBytes(e.Value, payload.AsSpan(offset));
            payload[offset++] = 10;
        }
        // Confirms the encoded bytes match the lengths RecordLength predicted.
        Require(offset == total);
        PutOctal(header.AsSpan(124, 12), total);
        // The checksum is computed with its own field filled with spaces.
        header.AsSpan(148, 8).Fill((byte)' ');
        long sum = 0; foreach (byte b in header) sum += b;
        // PutOctal on seven bytes gives six zero-padded digits and a NUL, then a space fills the
        // eighth byte.
        PutOctal(header.AsSpan(148, 7), sum); header[155] = (byte)' ';
        // Once the header and records are out, the ustar member follows and passes through
        // unchanged until memberBytes are used.
        target.Write(header); target.Write(payload); extended = null; used = 0; remaining = memberBytes; phase = Phase.Member;
    }
    private static int RecordLength(string key, string value)
    {
        // A record's length includes its own decimal digits, so it is found by iteration: for key
        // "mtime" and value "12", smallest is 10; a guess of 11 gives 10 + 2 = 12, and 12 gives 12
        // again, so 12 is returned.
        int smallest = checked(Utf8.GetByteCount(key) + Utf8.GetByteCount(value) + 3), length = smallest + 1;
        while (checked(smallest + length.ToString(System.Globalization.CultureInfo.InvariantCulture).Length) != length)
            length = checked(smallest + length.ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
        return length;
    }
    /// <summary>
    /// Rounds up to a whole 512-byte block: 1000 gives 1024, 512 stays 512, and 0 stays 0.
    /// </summary>
    private static long Align(long value) => checked((value + 511) / 512 * 512);
    private static long Octal(ReadOnlySpan<byte> bytes)
    {
        // Trims NUL and space padding; any digit outside 0 to 7, or a value near overflow, throws.
        bytes = bytes.Trim("\0 "u8);
        long value = 0;
        foreach (byte b in bytes) { if (b is < (byte)'0' or > (byte)'7' || value > 1152921504606846975L) throw Invalid(); value = checked(value * 8 + (b - (byte)'0')); }
        return value;
    }
    private static void PutOctal(Span<byte> field, long value)
    {
        string text = Convert.ToString(value, 8); if (text.Length >= field.Length) throw Invalid();
        // Writes the digits right-aligned and zero-filled, with a NUL in the last byte; size 300
        // in the 12-byte field becomes "00000000454" followed by NUL.
        field.Fill((byte)'0'); Encoding.ASCII.GetBytes(text, field[(field.Length - 1 - text.Length)..]); field[^1] = 0;
    }
    /// <summary>
    /// A broken rule leaves the stream Failed, after which CanWrite is false and every later Write
    /// throws.
    /// </summary>
    private void Require(bool condition) { if (!condition) { phase = Phase.Failed; throw Invalid(); } }
    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.StructureMismatch, "The runtime PAX encoder returned unexpected or excessive framing.");
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => phase is not Phase.Complete and not Phase.Failed;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { Require(phase != Phase.Failed); target.Flush(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    /// <summary>
    /// Disposal marks the stream Complete without checking that the end markers were written.
    /// </summary>
    protected override void Dispose(bool disposing) { phase = Phase.Complete; extended = null; base.Dispose(disposing); }
    /// <summary>
    /// Throws on invalid UTF-16 instead of substituting, and emits no byte-order mark.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
}
