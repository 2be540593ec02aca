/*
 * Builds a logical catalog of a RAR5 archive from the framing read by StrictRar5Framing, then
 * decodes each regular file member from end to end. Each file's packed bytes are read through
 * HashedSection, which hashes every packed byte, and are decrypted when the member is encrypted.
 * The data is then either copied as stored data or run through the strict Rar5Decoder and a
 * RarWindow, with the content hashed and its CRC checked along the way. Members that are not files
 * get the digest of empty content and no filters. One password session serves both the framing
 * read and every member's decryption.
 */
using System.Security.Cryptography;
using LanteZo.Archives.Rar;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Reads a RAR5 archive strictly: its framing through StrictRar5Framing, then every regular
/// member's data, decrypted and decoded in strict mode, so each member's content digest, packed
/// digest, CRC and filters are known before the archive is rewritten.
/// </summary>
internal static class StrictRar5Catalog
{
    /// <summary>
    /// The SHA-256 of zero bytes, used for both digests of members that are not files.
    /// </summary>
    private static readonly string EmptySha256 = Convert.ToHexString(SHA256.HashData([]));

    internal static Rar5LogicalCatalog Read(Stream source, CancellationToken ct, Rar5ReadPasswordSession? password = null)
    {
        var physical = StrictRar5Framing.Read(source, ct, password);
        var members = new List<Rar5LogicalMember>(physical.Members.Count);
        foreach (var member in physical.Members)
        {
            ct.ThrowIfCancellationRequested();
            // Only file members are decoded; other kinds have no data read at all.
            members.Add(member.Type == ArchiveMemberType.File
                ? Decode(source, member, password, ct)
                : new Rar5LogicalMember(member, EmptySha256, EmptySha256, Rar5FilterFeatures.None));
        }
        return new Rar5LogicalCatalog(physical, members);
    }

    private static Rar5LogicalMember Decode(Stream source, Rar5PhysicalMember member,
        Rar5ReadPasswordSession? password, CancellationToken ct)
    {
        // This is checked before any data is read, so an encrypted member without a password
        // session fails with PasswordRequired rather than with a decoding error.
        if (member.Encryption is not null && password is null)
            throw new ArchiveWriteException(ArchiveWriteReason.PasswordRequired,
                "Enter the archive's existing password to read its encrypted members.");
        using var packedHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var contentHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // packedHash sees every byte this section reads, whether the decoder or the later drain
        // pulls it, so the packed digest covers the member's whole stored range.
        var packed = new HashedSection(source, member.DataOffset, member.PackedLength, packedHash, ct);
        Rar5MemberDecryption? decryption = null;
        var crc = new ArchiveCrc32();
        var filters = Rar5FilterFeatures.None;
        byte[] buffer = new byte[65_536];
        try
        {
            Stream input = packed;
            // The decryption stream wraps the hashed section, so the packed digest is taken over
            // the encrypted bytes, not the decrypted ones.
            if (member.Encryption is { } parameters)
                input = decryption = new Rar5MemberDecryption(packed, member.PackedLength, parameters, password!, _ => { });
            long left = member.Length;
            // Method 0 is stored data. The loop copies exactly member.Length bytes, with each read
            // capped by what is left, and a source that comes up short is malformed.
            if (member.Method == 0)
            {
                while (left > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    int read = input.Read(buffer.AsSpan(0, (int)Math.Min(buffer.Length, left)));
                    if (read <= 0) throw Invalid("The stored RAR member ends early.");
                    crc.Append(buffer.AsSpan(0, read));
                    contentHash.AppendData(buffer, 0, read);
                    left -= read;
                }
            }
            else
            {
                var decoder = new Rar5Decoder(member.AlgorithmVersion == 1, strict: true, ct);
                using var bits = new RarBitReader();
                // The window is at least 128 KiB, even when the member declares a smaller
                // dictionary.
                using var window = new RarWindow(Math.Max(member.DictionaryBytes, 128 * 1024), member.Length);
                bits.Reset(input);
                decoder.StartMember(bits, false, member.Length);
                bool finished = false;
                while (left > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    // ReadOutput hands out what the decoder has produced. A zero result means more
                    // decoding is needed. Once Decode has returned true, a further zero means the
                    // data stopped before its declared size.
                    int read = window.ReadOutput(buffer.AsSpan(0, (int)Math.Min(buffer.Length, left)), member.Length, 0, ct);
                    if (read == 0)
                    {
                        if (finished) throw Invalid("The compressed RAR member ends before its declared size.");
                        finished = decoder.Decode(window);
                        continue;
                    }
                    crc.Append(buffer.AsSpan(0, read));
                    contentHash.AppendData(buffer, 0, read);
                    left -= read;
                }
                // Strict data ends with its last block exactly at the declared size.
                if (!finished) finished = decoder.Decode(window);
                // If the loop took exactly the declared length before Decode returned true, the
                // extra call above must end the data. Data still unfinished, output that differs
                // from the declared length, or filters still pending are all refused.
                if (!finished || window.Written != member.Length || window.HasPendingFilters)
                    throw Invalid("The compressed RAR member holds data past its declared size.");
                filters = decoder.Filters;
                bits.VerifyPackedEnd(member.Encryption is null ? 0 : 15, ct);
            }
            // Any packed bytes left (encryption padding) still count in the packed digest.
            if (decryption is not null) while (input.Read(buffer) > 0) ct.ThrowIfCancellationRequested();
            // Drain reads any packed bytes the decoder left unread, so the packed digest covers
            // the member's full packed length.
            packed.Drain();
            if (member.Crc32 is { } expected)
            {
                // For encrypted members the comparison uses ProtectCrc of the computed value, not
                // the raw CRC. Members without a recorded CRC skip this check.
                uint actual = decryption?.ProtectCrc(crc.Value) ?? crc.Value;
                if (actual != expected) throw Invalid("A RAR member's CRC does not match its content.");
            }
            return new Rar5LogicalMember(member, Convert.ToHexString(contentHash.GetHashAndReset()),
                Convert.ToHexString(packedHash.GetHashAndReset()), filters);
        }
        catch (InvalidDataException e)
        {
            // Errors from the decoder or the decryption that arrive as InvalidDataException become
            // MalformedArchive. ArchiveWriteExceptions thrown above pass through unchanged.
            throw new ArchiveWriteException(ArchiveWriteReason.MalformedArchive, "A RAR member's data cannot be read exactly.", e);
        }
        finally
        {
            decryption?.Dispose();
            // The buffer held decoded content, so it is wiped on every exit path, after the
            // decryption stream is disposed.
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    private static ArchiveWriteException Invalid(string message) => new(ArchiveWriteReason.MalformedArchive, message);

    /// <summary>Reads one member's packed bytes from the source, hashing all of them.</summary>
    private sealed class HashedSection(Stream source, long offset, long length, IncrementalHash hash, CancellationToken ct) : Stream
    {
        private long _position;

        public override int Read(Span<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            int take = (int)Math.Min(buffer.Length, length - _position);
            if (take <= 0) return 0;
            // checked makes an offset past long.MaxValue throw instead of wrapping around to a
            // negative position.
            source.Position = checked(offset + _position);
            int read = source.Read(buffer[..take]);
            // A source that ends inside the declared packed range is treated as having changed
            // since the framing was read.
            if (read <= 0) throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "The RAR source ended inside a member.");
            hash.AppendData(buffer[..read]);
            _position += read;
            return read;
        }

        /// <summary>Hashes what the decoder did not read, up to the member's end.</summary>
        internal void Drain()
        {
            Span<byte> rest = stackalloc byte[4096];
            // Reads to the end of the section in 4 KiB steps; every byte passes through Read and
            // therefore into the hash.
            while (Read(rest) > 0) { }
        }

        public override int Read(byte[] buffer, int start, int count) => Read(buffer.AsSpan(start, count));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => _position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long value, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int start, int count) => throw new NotSupportedException();
    }
}
