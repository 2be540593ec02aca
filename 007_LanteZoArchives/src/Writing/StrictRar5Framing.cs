/*
 * Parses a RAR5 container in one forward pass and returns a catalog of its physical members, with
 * offsets, raw metadata and a SHA-256 digest of every source byte, for later rewriting. Read
 * checks the signature, then walks the records in order. Plain headers come through PlainHeader
 * with a CRC check. Once an encryption header has been seen, later headers come through the
 * password session instead. File records go to Member, which uses Times, Owner and NativeName for
 * the extra records. Forward wraps the input so every byte, payload included, is hashed and reads
 * stay forward-only. One ArchiveWriteBudget is charged across all calls. Any feature without a
 * preservation rule is rejected instead of being dropped.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Archives.Rar;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static class StrictRar5Framing
{
    /// <summary>
    /// Strict UTF-8 without a BOM: because invalid bytes throw DecoderFallbackException, Member can
    /// reject names that are not exact UTF-8.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Offset in seconds from the FILETIME epoch to the Unix epoch; Time adds it to turn FILETIME
    /// seconds into Unix seconds.
    /// </summary>
    private const long FileTimeEpochSeconds = -11_644_473_600;
    /// <summary>
    /// Read-only view of the source that limits reads to the length captured at construction and
    /// feeds every byte it returns into SHA-256, so the final digest covers exactly what the parser
    /// consumed.
    /// </summary>
    internal sealed class Forward : Stream
    {
        private readonly Stream input;
        private readonly CancellationToken ct;
        private readonly long length;
        private readonly IncrementalHash hash;
        private long position;
        private readonly byte[] buffer = new byte[65_524];
        internal Forward(Stream input, CancellationToken ct)
        { this.input = input; this.ct = ct; length = input.Length; hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); }
        public override int Read(Span<byte> bytes)
        {
            ct.ThrowIfCancellationRequested();
            // Each read is capped at the smallest of the caller's span, 65_524 bytes and the bytes
            // left in the grant; with 100 bytes left and a 1 MiB span, count is 100.
            var count = (int)Math.Min(Math.Min(bytes.Length, 65_524), length - position);
            if (count == 0) return 0;
            var read = input.Read(bytes[..count]);
            // A source claiming more bytes than were requested would desynchronize position and
            // hash, so it is treated as malformed.
            if (read < 0 || read > count) throw Invalid("The RAR source violated its read grant.");
            hash.AppendData(bytes[..read]); position += read; return read;
        }
        public override int Read(byte[] bytes, int offset, int count) => Read(bytes.AsSpan(offset, count));
        public override int ReadByte() { Span<byte> one = stackalloc byte[1]; return Read(one) == 0 ? -1 : one[0]; }
        /// <summary>
        /// Skips a payload by reading it through the scratch buffer, so skipped bytes are still
        /// hashed and counted; a source that ends before count bytes throws.
        /// </summary>
        internal void Drain(long count)
        { while (count != 0) { var n = Read(buffer.AsSpan(0, (int)Math.Min(count, buffer.Length))); if (n == 0) throw Invalid("The RAR payload ends early."); count -= n; } }
        /// <summary>
        /// Call only after parsing finishes: the whole granted length must have been consumed, and
        /// the underlying stream must yield no further byte and keep its length.
        /// </summary>
        internal void End()
        {
            ct.ThrowIfCancellationRequested();
            if (position != length) throw Unsupported("Trailing RAR data cannot be preserved by this profile.");
            // A one-byte probe detects data appended after Length was captured; the probe byte is
            // zeroed afterwards.
            Span<byte> extra = stackalloc byte[1]; try { if (input.Read(extra) != 0 || input.Length != length) throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "The RAR source changed during its framing pass."); }
            finally { CryptographicOperations.ZeroMemory(extra); }
        }
        /// <summary>
        /// GetHashAndReset clears the running hash, so this yields the digest of the consumed bytes
        /// only once, after End.
        /// </summary>
        internal string Digest() => Convert.ToHexString(hash.GetHashAndReset());
        protected override void Dispose(bool disposing) { if (disposing) { hash.Dispose(); CryptographicOperations.ZeroMemory(buffer); } base.Dispose(disposing); }
        public override long Length => length;
        /// <summary>
        /// Position may only be set to its current value; any other value throws, which keeps the
        /// pass forward-only.
        /// </summary>
        public override long Position { get => position; set { if (value != position) throw Invalid("The RAR framing reader cannot seek outside its forward grant."); } }
        public override bool CanRead => true; public override bool CanSeek => true; public override bool CanWrite => false;
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] bytes, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Requires a readable, seekable stream at position 0 with between 8 bytes and 80 GiB
    /// (85_899_345_920 = 80 × 2^30). A password session is needed only when an encryption header is
    /// present. Exceptions are normalized to ArchiveWriteException: wrapped ones are unwrapped, and
    /// InvalidDataException or EndOfStreamException become UnsupportedFeature or MalformedArchive.
    /// </summary>
    internal static Rar5PhysicalCatalog Read(Stream input, CancellationToken ct, Rar5ReadPasswordSession? password = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!input.CanRead || !input.CanSeek || input.Position != 0 || input.Length < 8)
            throw Invalid("The RAR framing source grant is invalid.");
        if (input.Length > 85_899_345_920)
            throw Limit();
        ct.ThrowIfCancellationRequested();
        using var source = new Forward(input, ct);
        var budget = new ArchiveWriteBudget();
        budget.AddMetadata(0, 3_276_800, 0);
        var members = new List<Rar5PhysicalMember>();
        // Counts members per (name, kind), so repeated names get occurrence indexes 0, 1, 2 in
        // archive order.
        var occurrences = new Dictionary<(string, ArchiveMemberType), int>();
        Rar5CryptoParameters? crypto = null;
        // mainSeen and headers enforce record order: encryption first, then main, then members,
        // then end.
        var mainSeen = false; var headers = 0; ulong mainFlags = 0, cryptoFlags = 0;
        try
        {
            Span<byte> signature = stackalloc byte[8];
            source.ReadExactly(signature);
            // The first 8 bytes must equal the RAR5 marker exactly, so prefixed or older
            // containers are rejected.
            if (!signature.SequenceEqual(new byte[] { 0x52,0x61,0x72,0x21,0x1a,0x07,1,0 })) throw Unsupported("This source is not an unprefixed RAR5 container.");
            while (source.Position < source.Length)
            {
                ct.ThrowIfCancellationRequested();
                // Counted before parsing, so at most 100_003 records are processed.
                if (++headers > 100_003) throw Limit();
                // The record's start offset becomes the member's header offset and is passed to
                // the password session for encrypted headers.
                var offset = source.Position;
                byte[]? decrypted = null;
                try
                {
                    int sizeBytes, size;
                    if (crypto is null) decrypted = PlainHeader(source, budget, out sizeBytes, out size);
                    else
                    {
                        // After an encryption header, every record is decrypted by the password
                        // session. It reports where the record ended, and that must equal the
                        // stream position, so no bytes are skipped unhashed.
                        decrypted = password!.ReadHeader(source, offset, crypto, out sizeBytes, out size, out var end, ct, 1_048_576, bytes => budget.AddMetadata(bytes, 0, 0));
                        if (end != source.Position) throw Invalid("The encrypted RAR header changed its physical extent.");
                    }
                    // Buffer layout is a 4-byte CRC, the size vint of sizeBytes bytes, then size
                    // header bytes. For example, size 30 in a one-byte vint makes the reader span
                    // bytes 5..34.
                    var reader = new RarHeaderReader(decrypted!.AsSpan(4 + sizeBytes, size));
                    var type = reader.Int(int.MaxValue);
                    var recordFlags = reader.VarInt();
                    // Only bit 0 (extra area present) and bit 1 (data area present) are admitted.
                    if ((recordFlags & ~3UL) != 0) throw Unsupported("RAR volume, dependent or unknown header flags cannot be preserved.");
                    var extraSize = (recordFlags & 1) == 0 ? 0 : reader.Size();
                    var dataSize = (recordFlags & 2) == 0 ? 0 : reader.Size();
                    // The extra area must fit inside the header, and the data area must fit in the
                    // unread source.
                    if (extraSize > reader.Remaining || dataSize > source.Length - source.Position) throw Invalid("The RAR header or payload extends beyond its source grant.");
                    // The extra area is the tail of the header, so the body is everything before
                    // it.
                    var body = new RarHeaderReader(reader.Bytes(reader.Remaining - extraSize));
                    var extra = reader.Rest();
                    if (type == 4)
                    {
                        // The encryption record must be the very first record, with no extra or
                        // data area.
                        if (mainSeen || crypto is not null || headers != 1 || dataSize != 0 || extraSize != 0 || (recordFlags & 3) != 0)
                            throw Invalid("The RAR encryption header is misplaced or has unsupported extents.");
                        crypto = Rar5CryptoParameters.Parse(body.Rest(), true);
                        cryptoFlags = recordFlags;
                        // A password is required as soon as encryption is declared, before any
                        // encrypted header is read.
                        if (password is null) throw ArchiveWriteException.PasswordRequired();
                        password.Keys(crypto);
                    }
                    else if (type == 1)
                    {
                        // The main header must precede all members, carry no extra or data area,
                        // and have zero archive flags, which excludes volumes, solid, recovery and
                        // locked archives.
                        if (mainSeen || members.Count != 0 || dataSize != 0 || extraSize != 0 || (recordFlags & 3) != 0)
                            throw Unsupported("Repeated RAR main headers or archive metadata cannot be preserved by this profile.");
                        if (body.VarInt() != 0) throw Unsupported("RAR volume, solid, recovery or locked archive features cannot be preserved.");
                        End(body); mainSeen = true; mainFlags = recordFlags;
                    }
                    else if (type == 2)
                    {
                        if (!mainSeen) throw Invalid("A RAR member precedes the main header.");
                        budget.AddMember();
                        // The payload starts at the current position, right after the header.
                        // Draining it afterwards keeps it in the digest and positions the stream
                        // at the next record.
                        var member = Member(ref body, extra, offset, source.Position, dataSize, budget, occurrences) with { HeaderFlags = recordFlags };
                        members.Add(member); source.Drain(dataSize);
                    }
                    else if (type == 5)
                    {
                        // The end header must follow the main header and carry no extra data. Its
                        // flags must be zero, which excludes continuing volumes, and nothing may
                        // follow it.
                        if (!mainSeen || dataSize != 0 || extraSize != 0 || (recordFlags & 3) != 0) throw Invalid("The RAR end header is misplaced or has unexpected data.");
                        if (body.VarInt() != 0) throw Unsupported("A continuing RAR volume cannot be rewritten by this profile.");
                        End(body); source.End();
                        // HeaderPasswordCheckPresent is null for unencrypted headers; otherwise it
                        // records whether check bytes were present.
                        return new(members.AsReadOnly(), source.Digest(), source.Length, crypto is not null, crypto?.CountPower)
                        { RetainedHeapBytes = budget.RetainedHeapBytes, MainHeaderFlags = mainFlags, EndHeaderFlags = recordFlags, HeaderPasswordCheckPresent = crypto is null ? null : crypto.Check.Length != 0, EncryptionHeaderFlags = cryptoFlags };
                    }
                    else throw Unsupported("RAR service, recovery or unknown records require a preservation implementation.");
                }
                finally { if (decrypted is not null) CryptographicOperations.ZeroMemory(decrypted); }
            }
            // Reached only when the data runs out before an end header.
            throw Invalid("The RAR container is missing its end header.");
        }
        catch (ArchiveWriteException) { throw; }
        catch (InvalidDataException e) when (e.InnerException is ArchiveWriteException raw) { throw raw; }
        catch (InvalidDataException e) when (RarData.IsUnsupported(e)) { throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, "The RAR framing uses an unsupported feature.", e); }
        catch (InvalidDataException e) { throw new ArchiveWriteException(ArchiveWriteReason.MalformedArchive, "The RAR framing or password check is invalid.", e); }
        catch (EndOfStreamException e) { throw new ArchiveWriteException(ArchiveWriteReason.MalformedArchive, "The RAR framing ends unexpectedly.", e); }
    }
    /// <summary>
    /// Reads one unencrypted record: the 4-byte CRC, a size vint of at most 3 bytes, then the body.
    /// The CRC32 over everything after the CRC field must match the stored little-endian value. The
    /// caller owns the returned buffer and zeroes it.
    /// </summary>
    private static byte[] PlainHeader(Forward source, ArchiveWriteBudget budget, out int sizeBytes, out int size)
    {
        Span<byte> start = stackalloc byte[7]; source.ReadExactly(start[..4]); size = 0; sizeBytes = 0;
        int raw;
        // Decodes 7 bits per byte, little-endian: the bytes 0x85 0x01 give 5 | 1 << 7 = 133, with
        // sizeBytes = 2. A fourth continuation byte is rejected.
        do { if (sizeBytes == 3) throw Invalid("The RAR header size exceeds its encoded field bound."); raw = source.ReadByte(); if (raw < 0) throw Invalid("The RAR header ends inside its size field."); start[4 + sizeBytes] = (byte)raw; size |= (raw & 0x7f) << 7 * sizeBytes++; } while ((raw & 0x80) != 0);
        if (size < 2) throw Invalid("The RAR header size is invalid.");
        if (size > 1_048_576) throw Limit();
        // The body must fit in the unread source before any buffer is allocated.
        var total = checked(4 + sizeBytes + size); if (size > source.Length - source.Position) throw Invalid("The RAR header extends beyond its source grant.");
        // The whole record is charged to the budget before allocation.
        budget.AddMetadata(total, 0, 0); var bytes = new byte[total];
        // On any failure the partly filled buffer is zeroed before rethrowing.
        try { start[..(4 + sizeBytes)].CopyTo(bytes); source.ReadExactly(bytes.AsSpan(4 + sizeBytes)); if (ArchiveCrc32.Compute(bytes.AsSpan(4)) != BinaryPrimitives.ReadUInt32LittleEndian(bytes)) throw Invalid("The RAR header checksum does not match."); return bytes; }
        catch { CryptographicOperations.ZeroMemory(bytes); throw; }
    }
    /// <summary>
    /// Decodes file-record fields in a fixed order: flags, unpacked size, attributes, optional
    /// mtime, optional CRC, compression, host and name. Then it checks that the body is fully
    /// consumed, parses the extra records, and returns the member with its occurrence index.
    /// </summary>
    private static Rar5PhysicalMember Member(ref RarHeaderReader body, ReadOnlySpan<byte> extra, long headerOffset, long dataOffset, long packed, ArchiveWriteBudget budget, Dictionary<(string, ArchiveMemberType), int> occurrences)
    {
        // Flag bit 0 marks a directory, bit 1 an mtime and bit 2 a CRC; bit 3 (unknown unpacked
        // size) and higher bits are rejected.
        var flags = body.VarInt(); if ((flags & ~0xfUL) != 0 || (flags & 8) != 0) throw Unsupported("Unknown RAR member flags or unknown unpacked sizes are not admitted.");
        // The unpacked size is capped at 8 GiB (8_589_934_592).
        var size = body.Size(); if (size > 8_589_934_592) throw Limit();
        var kind = (flags & 1) != 0 ? ArchiveMemberType.Directory : ArchiveMemberType.File;
        if (kind == ArchiveMemberType.Directory && (size != 0 || packed != 0)) throw Invalid("A RAR directory carries unexpected payload bytes.");
        budget.AddLogicalBytes(size);
        var attributes = body.VarInt(); if (attributes > 0xffff_ffffUL) throw Unsupported("The RAR attributes exceed the understood field width.");
        ArchiveTimestamp? modified = (flags & 2) == 0 ? null : new ArchiveTimestamp(body.UInt32(), 0);
        uint? crc = (flags & 4) == 0 ? null : body.UInt32();
        var compression = body.VarInt();
        // method is bits 0-5, bit 6 is tested separately, version is bits 7-9 and dictionary is
        // bits 10-14; 0x0080 gives method 0, version 1, dictionary 0.
        var method = (int)(compression & 0x3f); var version = (int)((compression >> 7) & 7); var dictionary = (int)((compression >> 10) & 0x1f);
        // Admits method 0 with only bits below 15 set and dictionary ≤ 15, or method 1 with bits
        // below 21 and dictionary ≤ 23; version must be ≤ 5 and bit 6 clear.
        if (method > 1 || version > 5 || (compression & 0x40) != 0 || method == 0 && ((compression & ~0x7fffUL) != 0 || dictionary > 15) || method == 1 && ((compression & ~0x1f_ffffUL) != 0 || dictionary > 23)) throw Unsupported("The RAR algorithm, solid state or compression properties are not understood by this profile.");
        var host = body.Int(int.MaxValue); if (host is not (0 or 1)) throw Unsupported("The RAR host attribute layout is unknown.");
        // For host 1, the type nibble (bits 12-15) must be 0, 4 or 8. When nonzero it must match
        // the kind, so 0x81A4 is a file and 0x41ED a directory.
        if (host == 1 && ((attributes >> 12) & 15) is not (0 or 4 or 8)) throw Unsupported("RAR special-file attributes are not admitted.");
        if (host == 1 && (attributes & 0xf000) != 0 && (long)(attributes & 0xf000) != (kind == ArchiveMemberType.Directory ? 0x4000 : 0x8000)) throw Invalid("The RAR member kind and Unix attributes disagree.");
        // Caps the name at Math.Min(65_536, 128_000) = 65_536 bytes.
        var nameSize = body.Int(Math.Min(65_536, 128_000));
        var nameBytes = body.Bytes(nameSize);
        // Counting characters first both validates the UTF-8 and lets the budget be charged before
        // the string is built.
        int chars; try { chars = Utf8.GetCharCount(nameBytes); } catch (DecoderFallbackException) { throw Invalid("The RAR member name is not exact UTF-8."); }
        budget.AddNameChars(chars); budget.AddMetadata(0, checked(2L * nameSize + 768), 0);
        if (chars > 32_000) throw Limit();
        var name = Utf8.GetString(nameBytes);
        // A name the write policy refuses comes from a valid archive, so it is reported as
        // unsupported rather than as invalid input.
        try { ArchiveWritePolicy.ValidateName(name, kind); }
        catch (ArchiveWriteException e) when (e.Reason == ArchiveWriteReason.InvalidInput) { throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, "The RAR member name cannot be preserved by the portable write profile.", e); }
        if (name.Contains('\uFFFE')) throw Unsupported("Mapped native RAR names are not portable across the supported write platforms.");
        End(body);
        Rar5CryptoParameters? cryptoData = null; Rar5RawTimes? rawTimes = null; Rar5RawOwner? rawOwner = null; byte[]? hash = null;
        // seen is a bitmask keyed by record type, so each of types 1, 2, 3 and 6 may appear once;
        // after a type 3 record, seen is 8.
        var fields = new RarHeaderReader(extra); var seen = 0;
        while (fields.Remaining != 0)
        {
            var length = fields.Size(); if (length is < 1 or > 1_048_576) throw Invalid("The RAR extra-record extent is invalid.");
            var record = new RarHeaderReader(fields.Bytes(length));
            var recordType = record.Int(int.MaxValue); if (recordType is not (1 or 2 or 3 or 6)) throw Unsupported("A RAR extra record needs additional preservation support.");
            if ((seen & (1 << recordType)) != 0) throw Invalid("A RAR extra record is repeated ambiguously."); seen |= 1 << recordType;
            if (recordType == 1)
            {
                if (kind != ArchiveMemberType.File) throw Unsupported("Encrypted RAR directory records are not admitted.");
                budget.AddMetadata(0, 256, 0); cryptoData = Rar5CryptoParameters.Parse(record.Rest(), false);
                // Encrypted payloads must be a whole number of 16-byte blocks.
                if ((packed & 15) != 0) throw Invalid("Encrypted RAR member data is not block aligned.");
            }
            else if (recordType == 2)
            {
                if (record.VarInt() != 0) throw Unsupported("The RAR extra hash type is unknown.");
                // Only hash type 0 with exactly 32 bytes is admitted.
                budget.AddMetadata(0, 64, 0); hash = record.Bytes(32).ToArray(); End(record);
            }
            else if (recordType == 3) rawTimes = Times(ref record);
            else rawOwner = Owner(ref record, budget);
        }
        // When version is 0, an unencrypted packed size must equal size. An encrypted one may
        // exceed size by at most 15 bytes of padding: size 100 with packed 112 passes.
        if (version == 0 && (cryptoData is null ? packed != size : packed < size || packed - size > 15)) throw Invalid("Stored RAR member extents disagree.");
        // Each (name, kind) keeps its own counter, so a duplicate gets the next index.
        var index = occurrences.GetValueOrDefault((name, kind)); occurrences[(name, kind)] = index + 1;
        return new(name, kind, index, headerOffset, dataOffset, packed, size, (uint)attributes, host, compression, modified, crc, rawTimes, hash, rawOwner, cryptoData);
    }
    /// <summary>
    /// Flag bit 0 selects 32-bit Unix seconds over 64-bit FILETIME values. Bits 1-3 mark mtime,
    /// ctime and atime. Bit 4 adds nanoseconds and is admitted only with bit 0.
    /// </summary>
    private static Rar5RawTimes Times(ref RarHeaderReader record)
    {
        var flags = record.VarInt();
        if ((flags & ~0x1fUL) != 0 || (flags & 0x10) != 0 && (flags & 1) == 0) throw Unsupported("The RAR time flags are not understood.");
        var unix = (flags & 1) != 0;
        ArchiveTimestamp? m = (flags & 2) == 0 ? null : Time(ref record, unix);
        ArchiveTimestamp? c = (flags & 4) == 0 ? null : Time(ref record, unix);
        ArchiveTimestamp? a = (flags & 8) == 0 ? null : Time(ref record, unix);
        // The nanosecond fields follow all the seconds fields, in the same m, c, a order.
        if ((flags & 0x10) != 0) { if (m is not null) m = new ArchiveTimestamp(m.Value.Seconds, Nanos(ref record)); if (c is not null) c = new ArchiveTimestamp(c.Value.Seconds, Nanos(ref record)); if (a is not null) a = new ArchiveTimestamp(a.Value.Seconds, Nanos(ref record)); }
        End(record); return new(flags, m, c, a);
    }
    /// <summary>
    /// FILETIME counts 100 ns ticks: 116_444_736_000_000_005 gives 0 seconds and 500 ns.
    /// </summary>
    private static ArchiveTimestamp Time(ref RarHeaderReader reader, bool unix)
    {
        if (unix) return new(reader.UInt32(), 0);
        var high = reader.UInt64();
        return new(checked((long)(high / 10_000_000) + FileTimeEpochSeconds), (int)(high % 10_000_000) * 100);
    }
    private static int Nanos(ref RarHeaderReader reader) { var value = reader.UInt32(); if (value >= 1_000_000_000) throw Invalid("The RAR nanosecond field is invalid."); return (int)value; }
    /// <summary>
    /// Flag bits 1, 2, 4 and 8 mark owner name, group name, uid and gid, which are read in that
    /// order.
    /// </summary>
    private static Rar5RawOwner Owner(ref RarHeaderReader record, ArchiveWriteBudget budget)
    {
        var flags = record.VarInt(); if ((flags & ~0xfUL) != 0) throw Unsupported("The RAR owner flags are unknown.");
        byte[]? owner = (flags & 1) == 0 ? null : NativeName(ref record, budget);
        byte[]? group = (flags & 2) == 0 ? null : NativeName(ref record, budget);
        var uid = (flags & 4) == 0 ? (ulong?)null : record.VarInt();
        var gid = (flags & 8) == 0 ? (ulong?)null : record.VarInt();
        End(record); return new(flags, owner, group, uid, gid);
    }
    /// <summary>
    /// A length-prefixed name of at most 1 MiB, kept as raw bytes; the budget is charged count +
    /// 32.
    /// </summary>
    private static byte[] NativeName(ref RarHeaderReader record, ArchiveWriteBudget budget)
    { var count = record.Int(1_048_576); budget.AddMetadata(0, checked(count + 32L), 0); return record.Bytes(count).ToArray(); }
    /// <summary>
    /// Every record must be consumed exactly; leftover fields have no preservation rule and are
    /// rejected.
    /// </summary>
    private static void End(RarHeaderReader reader) { if (reader.Remaining != 0) throw Unsupported("The RAR record has trailing fields without a preservation contract."); }
    private static ArchiveWriteException Invalid(string message) => new(ArchiveWriteReason.MalformedArchive, message);
    private static ArchiveWriteException Unsupported(string message) => new(ArchiveWriteReason.UnsupportedFeature, message);
    private static ArchiveWriteException Limit() => new(ArchiveWriteReason.LimitExceeded, "The RAR framing metadata exceeds the write profile budget.");
}
