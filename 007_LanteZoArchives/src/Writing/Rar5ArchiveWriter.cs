/*
 * Builds a RAR5 archive on an empty, seekable stage stream from member entries and numbered input
 * grants. Create first checks the stage, the counts, every input and member, the timestamps,
 * duplicate names and file/folder collisions, charging a write budget as it goes. Only then does
 * it write the signature, an optional encryption header, a main record, a file record plus payload
 * per member, and an end record. Each payload is encoded twice: once into Stream.Null to learn the
 * header values, then into the sink, and both results must match. One shared body buffer holds
 * each record in turn and is zeroed on exit.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static class Rar5ArchiveWriter
{
    /// <summary>
    /// The FILETIME origin expressed in Unix seconds; subtracting it moves a Unix time onto that
    /// origin before scaling to 100 ns ticks.
    /// </summary>
    private const long FileTimeEpochSeconds = -11644473600L;
    /// <summary>
    /// No BOM, and invalid UTF-16 throws instead of being replaced, so counted and written name
    /// bytes agree.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static Rar5WriteManifest Create(
        Stream stage,
        IReadOnlyList<Rar5WriteEntry> entries,
        IReadOnlyDictionary<int, Rar5InputDescriptor> inputs,
        Func<int, Stream> openInput,
        Rar5Compression compression,
        CancellationToken ct,
        Rar5EncryptionSession? encryption = null)
    {
        // The stage must be writable, seekable, empty and at position 0, and entries and inputs
        // are each capped at 100,000.
        if (stage is not { CanWrite: true, CanSeek: true, Position: 0, Length: 0 } ||
            !Enum.IsDefined(compression) || entries.Count > 100_000 || inputs.Count > 100_000) throw Invalid("The RAR creation request or stage is invalid.");
        // Up-front metadata charge: 10 entries and 2 inputs cost 10×256 + 2×128 = 2,816 bytes.
        ct.ThrowIfCancellationRequested(); var budget = new ArchiveWriteBudget(); budget.AddMetadata(0, checked((entries.Count * 256L) + (inputs.Count * 128L)));
        // Snapshots of the caller's collections, so validation and writing see the same members
        // and grants.
        var copy = entries.ToArray(); var declared = inputs.ToDictionary(pair => pair.Key, pair => pair.Value);
        // A grant's key must equal its descriptor Id and be non-negative, and its length must fit
        // one member.
        foreach (var (id, input) in declared) { if (input is null || id < 0 || id != input.Id || input.Length is < 0 or > ArchiveFormats.MaximumMemberBytes) throw Invalid("A RAR input grant has an invalid identity or length."); ArchiveWritePolicy.ValidateDigest(input.Sha256); }
        var names = new string[copy.Length]; var regularNames = new List<string>();
        for (var index = 0; index < copy.Length; index++)
        {
            // Only the nine permission bits (octal 777) are allowed, so a mode such as octal 1755
            // is rejected.
            ct.ThrowIfCancellationRequested(); var member = copy[index]; if (member is null || !Enum.IsDefined(member.Type) || (member.Mode & ~Convert.ToInt32("777", 8)) != 0) throw Invalid("A RAR member has an unsupported kind or mode.");
            ArchiveWritePolicy.ValidateName(member.Name, member.Type); var bytes = Utf8.GetByteCount(member.Name); if (bytes > ArchiveFormats.MaximumRarNameUtf8Bytes) throw new ArchiveWriteException(ArchiveWriteReason.LimitExceeded, "The RAR member name exceeds LanteZo's 64 KiB UTF-8 read/write profile. Use a shorter name."); ValidateTime(member.Modified);
            // Encrypted archives charge 64 more header bytes per member for the encryption extra
            // record.
            budget.AddMember(); budget.AddNameChars(member.Name.Length); budget.AddMetadata(bytes + (encryption is null ? 128 : 192), (member.Name.Length * 6L) + 128);
            // A trailing slash is dropped from directory names so that "a/" and a file "a" collide
            // in the duplicate check.
            names[index] = member.Type == ArchiveMemberType.Directory && member.Name.EndsWith('/') ? member.Name[..^1] : member.Name;
            if (member.Type == ArchiveMemberType.File) { if (member.InputId is not { } inputId || !declared.TryGetValue(inputId, out var input)) throw Invalid("A RAR regular member needs a captured numeric input grant."); budget.AddLogicalBytes(input.Length); regularNames.Add(member.Name); }
            else if (member.InputId is not null) throw Invalid("A RAR directory cannot carry a payload grant.");
        }
        // Ordinal sorting puts equal names next to each other and keeps "x/..." names where the
        // prefix search below can find them.
        Array.Sort(names, StringComparer.Ordinal);
        for (var index = 1; index < names.Length; index++) if (names[index] == names[index - 1]) throw Invalid("The RAR creation contains duplicate member names or file/folder collisions.");
        // Binary search for "file/" gives the first name at or after that prefix; if it starts
        // with the prefix, another member sits beneath the file, as with "a" and "a/b".
        foreach (var file in regularNames) { ct.ThrowIfCancellationRequested(); var prefix = file + "/"; var position = Array.BinarySearch(names, prefix, StringComparer.Ordinal); if (position < 0) position = ~position; if (position < names.Length && names[position].StartsWith(prefix, StringComparison.Ordinal)) throw Invalid("A regular RAR file would also be used as a folder."); }
        // With visible names and no regular files, nothing in the archive would be encrypted.
        if (encryption is not null && !encryption.HideNames && !copy.Any(member => member.Type == ArchiveMemberType.File)) throw Invalid("Use encrypted file names to password-protect an archive with no regular members.");
        // Opens a grant for one pass, rejecting a null stream, the stage itself, or a stream that
        // is unreadable, unseekable, not at 0, or of a length other than declared; a rejected
        // stream is disposed.
        Stream Open(Rar5InputDescriptor input) { ct.ThrowIfCancellationRequested(); var source = openInput(input.Id) ?? throw Invalid("A captured RAR input grant did not open."); if (ReferenceEquals(source, stage)) throw Invalid("The RAR stage cannot also be a source grant."); try { if (!source.CanRead || !source.CanSeek || source.Position != 0 || source.Length != input.Length) throw Changed(); return source; } catch { source.Dispose(); throw; } }
        // The session is claimed before any byte reaches the stage.
        encryption?.ClaimArchive();
        // One buffer, sized for the largest record body plus slack, is reused by every
        // RecordBuilder below.
        var body = new byte[ArchiveFormats.Rar5MaximumBodyBytes + 64]; try {
        var sink = new StageSink(stage, ct); sink.Write(ArchiveFormats.Rar5Signature);
        if (encryption?.HideNames == true)
        {
            // The encryption header goes through WriteHeader, which takes no session, so it stays
            // readable and carries the salt and check needed to decrypt the later headers.
            var encryptionHeader = new RecordBuilder(body); encryptionHeader.VarInt(0); encryptionHeader.VarInt(ArchiveFormats.Rar5EncryptionVersion); encryptionHeader.Byte((byte)encryption.CountPower); encryptionHeader.Bytes(encryption.HeaderSalt); encryptionHeader.Bytes(encryption.HeaderCheck);
            WriteHeader(sink, body, 4, encryptionHeader.Length, null, 0);
        }
        var main = new RecordBuilder(body); main.VarInt(0); WriteRecord(sink, body, 1, main.Length, null, 0, encryption, ct);
        var written = new List<Rar5WrittenMember>(copy.Length);
        foreach (var member in copy)
        {
            // First pass: encoding into Stream.Null yields sizes, CRC and method before the header
            // is written; the digest must match the grant. Directories get an empty record whose
            // digest is SHA-256 of no bytes.
            ct.ThrowIfCancellationRequested(); Rar5EncodedContent encoded; if (member.InputId is { } inputId) { var input = declared[inputId]; using var probe = Open(input); encoded = Rar5Encoder.Encode(probe, input.Length, Stream.Null, compression, ct); if (encoded.Sha256 != input.Sha256) throw Changed(); } else encoded = new Rar5EncodedContent(0, 0, Convert.ToHexString(SHA256.HashData([])), 0, 0, 0, 0);
            // Only regular files get a cipher; it wraps the sink and is sized to the packed length
            // from the first pass.
            var encrypt = encryption is not null && member.Type == ArchiveMemberType.File; (ArchiveAesCbcWriteStream cipher, byte[] iv)? aes = encrypt ? encryption!.CreateCipher(sink, false, encoded.PackedLength, ct) : null; var cipher = aes?.cipher;
            try
            {
            // Flag 1 is added for directories, the mode is combined with the type's Unix bits, and
            // the method sits above bit 7.
            var record = new RecordBuilder(body); record.VarInt(4 | (member.Type == ArchiveMemberType.Directory ? 1UL : 0UL)); record.VarInt((ulong)encoded.Length); record.VarInt((uint)(member.Mode | (member.Type == ArchiveMemberType.Directory ? ArchiveFormats.UnixDirectoryMode : ArchiveFormats.UnixRegularMode))); record.UInt32(encrypt ? encryption!.ProtectCrc32(encoded.Crc32) : encoded.Crc32); record.VarInt((ulong)encoded.Method << 7); record.VarInt(ArchiveFormats.Rar5VersionOperatingSystem);
            // extraStart marks where the extra area begins, so its length can be passed to
            // WriteRecord.
            var nameBytes = Utf8.GetByteCount(member.Name); record.VarInt((uint)nameBytes); record.Name(member.Name, nameBytes); var extraStart = record.Length;
            // Both time forms total 10 bytes after the size: type, flags and two UInt32s, or type,
            // flags and one UInt64. Outside the unsigned 32-bit range, seconds -1 with 500 ns
            // becomes (-1 + 11644473600) × 10^7 + 5 = 116444735990000005 ticks.
            var unixRange = member.Modified.Seconds is >= 0 and <= uint.MaxValue; record.VarInt(10); record.VarInt(3); record.VarInt(unixRange ? 19UL : 2UL); if (unixRange) { record.UInt32((uint)member.Modified.Seconds); record.UInt32((uint)member.Modified.Nanoseconds); } else record.UInt64(checked((ulong)(((member.Modified.Seconds - FileTimeEpochSeconds) * 10_000_000L) + (member.Modified.Nanoseconds / 100))));
            // The declared size 48 must equal the bytes written after it.
            if (aes is { } encryptionParameters) { record.VarInt(48); record.VarInt(1); record.VarInt(0); record.VarInt(3); record.Byte((byte)encryption!.CountPower); record.Bytes(encryption.DataSalt); record.Bytes(encryptionParameters.iv); record.Bytes(encryption.DataCheck); }
            // CBC output is padded to whole 16-byte blocks: 100 packed bytes become 112, and 0
            // stays 0.
            var physicalLength = encrypt ? (checked(encoded.PackedLength + 15) & ~15) : encoded.PackedLength; WriteRecord(sink, body, 2, record.Length, physicalLength, record.Length - extraStart, encryption, ct);
            // Second pass reopens the grant and writes through the cipher or straight to the sink;
            // any difference from the first pass means the input changed.
            if (member.InputId is { } copyId) { var input = declared[copyId]; using var source = Open(input); var check = Rar5Encoder.Encode(source, input.Length, (Stream?)cipher ?? sink, compression, ct); if (check != encoded || check.Sha256 != input.Sha256) throw Changed(); }
            // Finish emits the final padded block, after which both extents must match what the
            // header declared.
            cipher?.Finish(); if (cipher is not null && (cipher.PlaintextBytes != encoded.PackedLength || cipher.CiphertextBytes != physicalLength)) throw new ArchiveWriteException(ArchiveWriteReason.StateChanged, "The RAR5 cipher changed its declared extent.");
            written.Add(new Rar5WrittenMember(member, encoded));
            }
            finally { cipher?.Dispose(); }
        }
        // The end-of-archive record closes the stream, encrypted like the other records when a
        // session exists.
        var terminator = new RecordBuilder(body); terminator.VarInt(0); WriteRecord(sink, body, 5, terminator.Length, null, 0, encryption, ct);
        return new Rar5WriteManifest(written.AsReadOnly(), sink.Bytes, encryption is not null, encryption?.HideNames == true);
        } finally { CryptographicOperations.ZeroMemory(body); }
    }
    private static void ValidateTime(ArchiveTimestamp time)
    {
        var seconds = time.Seconds;
        // A time is accepted if it fits unsigned 32-bit Unix seconds, or if it is not before the
        // FILETIME origin and fits in ticks.
        if (seconds is >= 0 and <= uint.MaxValue || time.Seconds >= FileTimeEpochSeconds && time.FitsTicks) return;
        throw new ArchiveWriteException(ArchiveWriteReason.LimitExceeded, "This RAR5 timestamp is not exactly representable as Unix nanoseconds or FILETIME.");
    }
    /// <summary>
    /// A forward-only stream that counts written bytes and checks cancellation and the total byte
    /// cap.
    /// </summary>
    private sealed class StageSink(Stream output, CancellationToken ct) : Stream
    {
        internal long Bytes { get; private set; }
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true; public override long Length => throw new NotSupportedException(); public override long Position { get => Bytes; set => throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            // The check runs before any byte of this call is written, and the subtracted form
            // cannot overflow.
            if (buffer.Length > ArchiveFormats.MaximumTransactionBytes - Bytes) throw new ArchiveWriteException(ArchiveWriteReason.LimitExceeded, "The RAR stage exceeds its physical-byte budget.");
            while (!buffer.IsEmpty)
            {
                // Writing in chunks lets cancellation stop a large write between chunks.
                ct.ThrowIfCancellationRequested(); var chunk = Math.Min(buffer.Length, ArchiveFormats.ByteCopyBuffer); output.Write(buffer[..chunk]); Bytes += chunk; buffer = buffer[chunk..];
            }
        }
        public override void Flush() => output.Flush(); public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException(); public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException(); public override void SetLength(long value) => throw new NotSupportedException();
    }
    /// <summary>
    /// Appends fields to the body buffer; Length is both the write position and the final body
    /// size.
    /// </summary>
    private ref struct RecordBuilder(byte[] buffer)
    {
        private readonly Span<byte> _buffer = buffer; internal int Length { get; private set; }
        internal void Byte(byte value) => _buffer[Length++] = value;
        internal void Bytes(ReadOnlySpan<byte> value) { value.CopyTo(_buffer[Length..]); Length += value.Length; }
        internal void VarInt(ulong value) => Length += Rar5ArchiveWriter.VarInt(_buffer[Length..], value);
        internal void UInt32(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(_buffer[Length..], value); Length += 4; }
        internal void UInt64(ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(_buffer[Length..], value); Length += 8; }
        /// <summary>
        /// The name must encode to exactly the counted bytes, or the record would disagree with its
        /// declared name length.
        /// </summary>
        internal void Name(string value, int count) { if (Rar5ArchiveWriter.Utf8.GetBytes(value.AsSpan(), _buffer.Slice(Length, count)) != count) throw Rar5ArchiveWriter.Invalid("The RAR name length changed."); Length += count; }
    }
    /// <summary>
    /// Record is given the session and so can encrypt the header, while Header below writes it
    /// plainly.
    /// </summary>
    private static void WriteRecord(StageSink sink, byte[] body, int kind, int bodyLength, long? packedLength, int extraLength, Rar5EncryptionSession? encryption, CancellationToken ct)
        => Rar5WireHeaderWriter.Record(sink, body.AsSpan(0, bodyLength), kind, packedLength, extraLength, encryption, ct);
    private static void WriteHeader(Stream sink, byte[] body, int kind, int bodyLength, long? packedLength, int extraLength)
        => Rar5WireHeaderWriter.Header(sink, body.AsSpan(0, bodyLength), kind, packedLength, extraLength);
    private static int VarInt(Span<byte> target, ulong value) => Rar5WireHeaderWriter.VarInt(target, value);
    private static ArchiveWriteException Invalid(string message) => new(ArchiveWriteReason.PolicyRejected, message);
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.StateChanged, "The captured RAR input changed between review, counting and encoding.");
}
