/*
 * Writes a RAR5 archive to a stage stream in a single forward pass: the signature, an optional
 * encryption header, the main header, one file header plus data per entry, then the end header.
 * CountingSink counts and caps every byte. Rar5AssemblyRecord builds each header body or extra
 * record in a reused buffer before Rar5WireHeaderWriter frames it. A captured input is encoded
 * twice, first into Stream.Null to learn the sizes, CRC and digest the header needs ahead of the
 * data, then into the sink or cipher, and the two results must match. Retained data is copied byte
 * for byte and checked against its packed SHA-256.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>Builds one RAR5 header body or extra record in a caller's buffer.</summary>
internal ref struct Rar5AssemblyRecord(Span<byte> buffer)
{
    private readonly Span<byte> _buffer = buffer;
    /// <summary>
    /// Length is both the count of bytes written and the offset of the next write, and every writer
    /// advances it. A write past the end of the span fails in the slice.
    /// </summary>
    internal int Length { get; private set; }
    internal readonly ReadOnlySpan<byte> Written => _buffer[..Length];
    internal void Byte(byte value) => _buffer[Length++] = value;
    internal void Bytes(scoped ReadOnlySpan<byte> value) { value.CopyTo(_buffer[Length..]); Length += value.Length; }
    /// <summary>
    /// The shared writer encodes into the rest of the span and returns how many bytes it used.
    /// </summary>
    internal void VarInt(ulong value) => Length += Rar5WireHeaderWriter.VarInt(_buffer[Length..], value);
    internal void UInt32(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(_buffer[Length..], value); Length += 4; }
    internal void UInt64(ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(_buffer[Length..], value); Length += 8; }
}

/// <summary>
/// Writes a complete RAR5 archive from planned entries: a retained member's packed bytes are
/// copied as they were (with their own encryption record), a captured input is encoded anew (and
/// encrypted with the output's session when its metadata asks for it), a directory has no data.
/// Every header follows the entry's metadata; the manifest of what was written is returned.
/// </summary>
internal static class Rar5ArchiveAssembler
{
    /// <summary>
    /// Unix seconds minus this value give seconds since the FILETIME epoch.
    /// </summary>
    private const long FileTimeEpochSeconds = -11644473600L;
    /// <summary>
    /// Throwing on invalid input makes a name with an unpaired surrogate fail rather than be
    /// written with replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// The digest reported for members without data, such as new directories.
    /// </summary>
    private static readonly string EmptySha256 = Convert.ToHexString(SHA256.HashData([]));

    internal static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidRequest,
        "The RAR assembly request, payload grant or metadata is invalid.");

    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged,
        "A RAR payload changed while the archive was assembled.");

    internal static Rar5AssemblyResult Create(Stream stage, IReadOnlyList<Rar5AssemblyEntry> entries,
        Func<int, Stream> openCaptured, Func<int, Stream> openRetained, ArchiveWriteProfile profile,
        ArchiveRar5Features features, CancellationToken ct, Rar5EncryptionSession? encryption = null)
    {
        // The stage must be writable, and there may be at most 100,000 entries. The hidden-names
        // feature must agree with whether the session hides names.
        if (stage is not { CanWrite: true } || entries.Count > 100_000 || features.HiddenNames != (encryption?.HideNames == true))
            throw Invalid();
        ct.ThrowIfCancellationRequested();
        encryption?.ClaimArchive();
        var sink = new CountingSink(stage, ct);
        // One buffer serves every header body. It is sized to the largest allowed body plus
        // headroom, and zeroed at the end because salts and check values pass through it.
        byte[] body = new byte[ArchiveFormats.Rar5MaximumBodyBytes + 64];
        try
        {
            sink.Write(ArchiveFormats.Rar5Signature);
            if (encryption?.HideNames == true)
            {
                var header = new Rar5AssemblyRecord(body);
                header.VarInt(ArchiveFormats.Rar5EncryptionVersion);
                header.VarInt(features.HeaderPasswordCheckPresent == true ? 1UL : 0UL);
                header.Byte((byte)encryption.CountPower);
                header.Bytes(encryption.HeaderSalt);
                if (features.HeaderPasswordCheckPresent == true) header.Bytes(encryption.HeaderCheck);
                // Goes out through Header with no session, ahead of the main header and all the
                // headers that Record may encrypt.
                Rar5WireHeaderWriter.Header(sink, header.Written, 4, null, 0, features.EncryptionHeaderFlags);
            }
            var main = new Rar5AssemblyRecord(body);
            main.VarInt(0);
            Rar5WireHeaderWriter.Record(sink, main.Written, 1, null, 0, encryption, ct, features.MainHeaderFlags);

            var members = new List<ArchiveManifestMember>(entries.Count);
            // Counts each name and type pair. Example: three files named "a" get occurrences 0, 1
            // and 2, while a folder "a" gets 0.
            var occurrences = new Dictionary<(string, ArchiveMemberType), int>();
            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                var (metadata, length, sha256) = Member(sink, body, entry, openCaptured, openRetained, encryption, ct);
                int occurrence = occurrences.GetValueOrDefault((entry.Name, metadata.Type));
                occurrences[(entry.Name, metadata.Type)] = occurrence + 1;
                members.Add(new ArchiveManifestMember(entry.Name, metadata.Type, occurrence, length, sha256, metadata.Encode()));
            }

            var end = new Rar5AssemblyRecord(body);
            end.VarInt(0);
            // The end header also goes through Record with the session, so it is treated like the
            // other headers.
            Rar5WireHeaderWriter.Record(sink, end.Written, 5, null, 0, encryption, ct, features.EndHeaderFlags);
            sink.Flush();
            // sink.Bytes is the total written to the stage, signature included.
            return new Rar5AssemblyResult(new ArchiveWriteManifest(profile, members, features.Encode()), sink.Bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(body);
        }
    }

    /// <summary>Writes one member's header and data; returns the metadata, length and digest written.</summary>
    private static (ArchiveRar5Metadata Metadata, long Length, string Sha256) Member(CountingSink sink, byte[] body,
        Rar5AssemblyEntry entry, Func<int, Stream> openCaptured, Func<int, Stream> openRetained,
        Rar5EncryptionSession? encryption, CancellationToken ct)
    {
        var metadata = entry.Metadata;
        bool directory = metadata.Type == ArchiveMemberType.Directory;
        // A folder is new (no payload) or kept from the source (its empty retained payload); only
        // a file takes captured content.
        if (directory && entry.Captured is not null || !directory && entry.Captured is null && entry.Retained is null ||
            entry.Captured is not null && entry.Retained is not null)
            throw Invalid();
        int nameBytes = Utf8.GetByteCount(entry.Name);
        // The name is limited by its UTF-8 size, not by its character count.
        if (nameBytes > ArchiveFormats.MaximumRarNameUtf8Bytes) throw Invalid();

        long length = 0, packedLength = 0, physicalLength = 0;
        string sha256 = EmptySha256;
        // A folder carries the CRC-32 of its empty data when its header records one.
        uint? crc = directory ? 0u : null;
        Rar5EncodedContent? encoded = null;
        (ArchiveAesCbcWriteStream Cipher, byte[] Iv)? aes = null;
        if (entry.Retained is { } retained)
        {
            // A retained member's sizes, digest and CRC come from its record unchanged, since its
            // packed bytes are copied as they are.
            length = retained.Length;
            packedLength = physicalLength = retained.PackedLength;
            sha256 = retained.Sha256;
            crc = retained.Crc32;
        }
        else if (entry.Captured is { } captured)
        {
            // The first encode writes to Stream.Null only to learn the lengths, CRC and method,
            // because the header precedes the data.
            using (var probe = OpenCaptured(openCaptured, captured.Input))
                encoded = Rar5Encoder.Encode(probe, captured.Input.Length, Stream.Null, captured.Compression, ct);
            // A digest that no longer matches the one captured means the input changed after
            // capture.
            if (encoded.Sha256 != captured.Input.Sha256) throw Changed();
            length = encoded.Length;
            packedLength = physicalLength = encoded.PackedLength;
            sha256 = encoded.Sha256;
            crc = encoded.Crc32;
            if (metadata.EncryptionFlags is { } flags)
            {
                if (encryption is null || metadata.CountPower != encryption.CountPower) throw Invalid();
                // The ciphertext size rounds up to whole AES blocks. Example: 100 packed bytes
                // become 112 physical bytes; 112 stays 112.
                physicalLength = checked(packedLength + 15) & ~15L;
                // With bit 2 of the flags set, the header records the session's ProtectCrc32 value
                // instead of the plain CRC.
                if ((flags & 2) != 0) crc = encryption.ProtectCrc32(encoded.Crc32);
            }
            // Replaces bits 7 to 9 with the method actually used. Example: with Compression 0x80
            // and method 0, the value becomes 0, and the filter features are dropped too.
            ulong compression = metadata.Compression & ~(7UL << 7) | (ulong)encoded.Method << 7;
            if (compression != metadata.Compression)
                metadata = new ArchiveRar5Metadata(metadata.Type, metadata.HeaderFlags, metadata.Attributes, metadata.Host,
                    compression, metadata.BasicModifiedSeconds, metadata.HasCrc32, metadata.HasBlake2sp, metadata.Times,
                    metadata.Owner, metadata.EncryptionFlags, metadata.CountPower, encoded.Method == 0 ? 0 : metadata.FilterFeatures);
        }
        // A header that records a CRC needs one. A BLAKE2sp hash can only come from a retained
        // member, so a captured input may not ask for one.
        if (metadata.HasCrc32 && crc is null || entry.Captured is not null && metadata.HasBlake2sp) throw Invalid();

        var record = new Rar5AssemblyRecord(body);
        // Example: a file with a basic time and a CRC gets flags 2 | 4 = 6; a folder without a
        // time but with a CRC gets 1 | 4 = 5.
        record.VarInt((directory ? 1UL : 0UL) | (metadata.BasicModifiedSeconds is null ? 0UL : 2UL) | (metadata.HasCrc32 ? 4UL : 0UL));
        record.VarInt((ulong)length);
        record.VarInt(metadata.Attributes);
        if (metadata.BasicModifiedSeconds is { } basic) record.UInt32(basic);
        if (metadata.HasCrc32) record.UInt32(crc!.Value);
        record.VarInt(metadata.Compression);
        record.VarInt((ulong)metadata.Host);
        record.VarInt((ulong)nameBytes);
        record.Bytes(Utf8.GetBytes(entry.Name));
        int extraStart = record.Length;
        // Shared scratch space for the encryption and time records. Each one is copied into record
        // before the next reuses it.
        Span<byte> scratch = stackalloc byte[256];
        if (metadata.EncryptionFlags is { } encryptionFlags)
        {
            var data = new Rar5AssemblyRecord(scratch);
            data.VarInt(1);
            // A retained member writes its own stored encryption record, which matches the
            // ciphertext copied unchanged below.
            if (entry.Retained is { } encryptedRetained) encryptedRetained.EncryptionBody(ref data);
            else
            {
                // The cipher is created before the header is written, because its IV goes into the
                // record. It accepts at most packedLength plaintext bytes.
                aes = encryption!.CreateCipher(sink, false, packedLength, ct);
                data.VarInt(0);
                data.VarInt((ulong)encryptionFlags);
                data.Byte((byte)encryption.CountPower);
                data.Bytes(encryption.DataSalt);
                data.Bytes(aes.Value.Iv);
                // Bit 1 of the flags adds the session's password check value.
                if ((encryptionFlags & 1) != 0) data.Bytes(encryption.DataCheck);
            }
            record.VarInt((ulong)data.Length);
            record.Bytes(data.Written);
        }
        if (metadata.HasBlake2sp)
        {
            var blake = entry.Retained!.Blake2sp;
            if (blake.Length != 32) throw Invalid();
            // The record size of 34 is the type byte, the hash-type byte and the 32-byte digest: 1
            // + 1 + 32.
            record.VarInt(34);
            record.VarInt(2);
            record.VarInt(0);
            record.Bytes(blake);
        }
        if (metadata.Times is { } times) Times(ref record, scratch, times);
        if (metadata.Owner is { } owner) Owner(ref record, body.Length, owner);

        var cipher = aes?.Cipher;
        try
        {
            // A folder records no data size. The extra area size is everything written after the
            // name.
            Rar5WireHeaderWriter.Record(sink, record.Written, 2, directory ? null : physicalLength,
                record.Length - extraStart, encryption, ct, metadata.HeaderFlags);
            if (entry.Retained is { } copy) CopyRetained(sink, openRetained, copy, ct);
            else if (entry.Captured is { } captured)
            {
                using var source = OpenCaptured(openCaptured, captured.Input);
                // The second encode writes for real, through the cipher when there is one. Its
                // result must equal the first pass, or the input changed between passes.
                var again = Rar5Encoder.Encode(source, captured.Input.Length, (Stream?)cipher ?? sink, captured.Compression, ct);
                if (again != encoded) throw Changed();
                if (cipher is not null)
                {
                    cipher.Finish();
                    // After Finish, the counts must equal the sizes already written into the
                    // header, or that header would describe other data.
                    if (cipher.PlaintextBytes != packedLength || cipher.CiphertextBytes != physicalLength) throw Changed();
                }
            }
        }
        finally { cipher?.Dispose(); }
        return (metadata, length, sha256);
    }

    private static Stream OpenCaptured(Func<int, Stream> open, Rar5InputDescriptor input)
    {
        var source = open(input.Id) ?? throw Invalid();
        // A seekable source must start at position 0 and have the captured length; otherwise it is
        // treated as changed.
        if (!source.CanRead || source.CanSeek && (source.Position != 0 || source.Length != input.Length))
        {
            source.Dispose();
            throw Changed();
        }
        return source;
    }

    /// <summary>Copies a retained member's packed bytes, which must hash to its recorded packed digest.</summary>
    private static void CopyRetained(CountingSink sink, Func<int, Stream> openRetained, Rar5RetainedPayload retained, CancellationToken ct)
    {
        using var source = openRetained(retained.Id) ?? throw Invalid();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[ArchiveFormats.ByteCopyBuffer];
        try
        {
            long left = retained.PackedLength;
            while (left > 0)
            {
                ct.ThrowIfCancellationRequested();
                // Never asks for more than is left, so exactly PackedLength bytes are copied. An
                // early end of the source means it changed.
                int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read <= 0) throw Changed();
                hash.AppendData(buffer, 0, read);
                sink.Write(buffer, 0, read);
                left -= read;
            }
            if (Convert.ToHexString(hash.GetHashAndReset()) != retained.PackedSha256) throw Changed();
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }

    /// <summary>The file-time record: Unix seconds or FILETIME per its flags, then nanoseconds when flagged.</summary>
    private static void Times(ref Rar5AssemblyRecord record, scoped Span<byte> scratch, ArchiveRar5Times times)
    {
        var data = new Rar5AssemblyRecord(scratch);
        data.VarInt(3);
        data.VarInt(times.Flags);
        // Bit 1 of the flags chooses 32-bit Unix seconds. Without it, each time is a 64-bit
        // FILETIME count of 100-nanosecond ticks.
        bool unix = (times.Flags & 1) != 0;
        foreach (var time in new[] { times.Modified, times.Created, times.Accessed })
        {
            if (time is not { } value) continue;
            // The checked casts turn times that do not fit into an OverflowException instead of
            // wrapped values.
            if (unix) data.UInt32(checked((uint)value.Seconds));
            else data.UInt64(checked((ulong)((value.Seconds - FileTimeEpochSeconds) * 10_000_000L + value.Nanoseconds / 100)));
        }
        // Separate nanosecond fields are written only in Unix mode when bit 0x10 is set, in the
        // same order as the times, skipping any absent time.
        if (unix && (times.Flags & 0x10) != 0)
            foreach (var time in new[] { times.Modified, times.Created, times.Accessed })
                if (time is { } value) data.UInt32((uint)value.Nanoseconds);
        record.VarInt((ulong)data.Length);
        record.Bytes(data.Written);
    }

    /// <summary>The Unix owner record: names as length and bytes, ids as numbers, each when flagged.</summary>
    private static void Owner(ref Rar5AssemblyRecord record, int limit, ArchiveRar5Owner owner)
    {
        // Sized for both names plus room for the numbers, but never larger than a header body may
        // be.
        byte[] buffer = new byte[Math.Min(limit, 64 + owner.UserName.Length + owner.GroupName.Length + 40)];
        var data = new Rar5AssemblyRecord(buffer);
        data.VarInt(6);
        data.VarInt(owner.Flags);
        if ((owner.Flags & 1) != 0) { data.VarInt((ulong)owner.UserName.Length); data.Bytes(owner.UserName); }
        if ((owner.Flags & 2) != 0) { data.VarInt((ulong)owner.GroupName.Length); data.Bytes(owner.GroupName); }
        // The ids are written whenever they are present; flag bits are not checked for them here.
        if (owner.UserId is { } uid) data.VarInt(uid);
        if (owner.GroupId is { } gid) data.VarInt(gid);
        record.VarInt((ulong)data.Length);
        record.Bytes(data.Written);
    }

    /// <summary>Counts what is written to the stage, bounded by the transaction limit.</summary>
    private sealed class CountingSink(Stream output, CancellationToken ct) : Stream
    {
        internal long Bytes { get; private set; }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            // The budget is checked before writing, so an oversized write fails with nothing of it
            // sent to the output.
            if (buffer.Length > ArchiveFormats.MaximumTransactionBytes - Bytes)
                throw new ArchiveWriteException(ArchiveWriteReason.LimitExceeded, "The RAR stage exceeds its physical-byte budget.");
            output.Write(buffer);
            Bytes += buffer.Length;
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => Bytes; set => throw new NotSupportedException(); }
        public override void Flush() => output.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
