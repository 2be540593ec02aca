/*
 * Strictly parses a USTAR or PAX TAR stream into a catalog of regular files and directories, with
 * their payload offsets, sizes, ownership, timestamps and per-payload SHA-256, plus a SHA-256 and
 * byte count of the whole stream. Read drives a RawReader that counts and hashes every byte it
 * consumes, and checks each header, padding block and end marker. At most one PAX 'x' header may
 * come before a member, and its values override that member's header fields. CompareDecoder then
 * decodes the same bytes with the platform TarReader and requires each entry to match the catalog
 * from Read, in order. Resource use is charged to an ArchiveWriteBudget, and failures throw
 * ArchiveWriteException with one of three reasons.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static class StrictTarCatalog
{
    /// <summary>
    /// TAR record size: headers, payload padding and end markers all come in units of 512 bytes.
    /// </summary>
    private const int Block = 512;
    /// <summary>
    /// This 1 MiB cap is reused for trailing zero padding, a PAX payload, the per-member metadata
    /// estimate and the decoder-side header guard.
    /// </summary>
    private const int MaximumZeroPadding = 1024 * 1024;
    /// <summary>
    /// With throwOnInvalidBytes, malformed UTF-8 raises DecoderFallbackException, which Decode
    /// turns into an InvalidSource error instead of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Only these PAX keys are preserved; any other key makes ParsePax throw Unsupported.
    /// </summary>
    private static readonly HashSet<string> AllowedKeys = new(StringComparer.Ordinal)
    {
        "path", "size", "mtime", "atime", "ctime", "uid", "gid", "uname", "gname",
    };

    internal static TarWriteCatalog Read(Stream input, CancellationToken ct)
    {
        using var reader = new RawReader(input, ct);
        var budget = new ArchiveWriteBudget();
        var members = new List<TarWriteMember>();
        // Counts how often each (name, type) pair has appeared, so a third file named "a.txt" gets
        // ordinal 2.
        var pairs = new Dictionary<(string Name, ArchiveMemberType Type), int>();
        // Pending PAX values from an 'x' header; they apply only to the next member and are
        // cleared after it.
        Dictionary<string, string>? extension = null;
        long extensionSize = 0;
        // A single 'x' header anywhere makes the whole catalog Pax instead of Ustar.
        bool pax = false;
        var header = new byte[Block];

        while (true)
        {
            reader.Exact(header);
            // An all-zero block is the first of the two end-of-archive markers.
            if (header.AsSpan().IndexOfAnyExcept((byte)0) < 0)
            {
                if (extension is not null)
                {
                    throw Invalid("The TAR ends with metadata that has no member.");
                }

                reader.Exact(header);
                if (header.AsSpan().IndexOfAnyExcept((byte)0) >= 0)
                {
                    throw Invalid("The TAR is missing its second end marker.");
                }

                // After both markers only zero bytes may follow, at most 1 MiB in all; comparing
                // read against the remaining room avoids overflow, so 1,048,064 bytes already
                // counted plus a 1024-byte read fails.
                int padding = 0;
                int read;
                while ((read = reader.Some(header)) != 0)
                {
                    if (read > MaximumZeroPadding - padding ||
                        header.AsSpan(0, read).IndexOfAnyExcept((byte)0) >= 0)
                    {
                        throw Invalid("The TAR contains unsupported trailing data or excessive padding.");
                    }

                    padding += read;
                }

                // 1536 trailing zero bytes (three blocks) pass, but 700 do not.
                if (padding % Block != 0)
                {
                    throw Invalid("The TAR ends with a partial padding block.");
                }

                // The digest and Position cover every byte consumed, including headers, padding
                // and end markers.
                return new(
                    pax ? TarEntryFormat.Pax : TarEntryFormat.Ustar,
                    members.AsReadOnly(),
                    reader.Digest(),
                    reader.Position);
            }

            ValidateHeader(header);
            // Size is the 12-byte octal field at offset 124; the type flag is the byte at offset
            // 156.
            long rawSize = Octal(header.AsSpan(124, 12));
            char typeFlag = (char)header[156];

            if (typeFlag == 'x')
            {
                if (extension is not null)
                {
                    throw Unsupported("Repeated TAR extension headers are not writable.");
                }

                // The PAX payload is capped before the array is allocated, so a declared size
                // can't force a large allocation.
                if (rawSize > MaximumZeroPadding)
                {
                    throw Limit();
                }

                budget.AddMetadata(rawSize, rawSize);
                var payload = new byte[(int)rawSize];
                reader.Exact(payload);
                reader.Padding(rawSize);
                extension = ParsePax(payload, budget);
                extensionSize = rawSize;
                pax = true;
                continue;
            }

            // Only '0' (regular file) and '5' (directory) are accepted; the legacy NUL flag, links
            // and devices are rejected.
            if (typeFlag != '0' && typeFlag != '5')
            {
                throw Unsupported("This TAR contains links, special entries, or an unsupported dialect.");
            }

            var type = typeFlag == '5' ? ArchiveMemberType.Directory : ArchiveMemberType.File;
            budget.AddMember();
            // The 100-byte name and the 155-byte prefix at offset 345 are joined with '/'.
            string name = Text(header.AsSpan(0, 100));
            string prefix = Text(header.AsSpan(345, 155));
            if (prefix.Length > 0)
            {
                name = prefix + "/" + name;
            }

            string user = Text(header.AsSpan(265, 32));
            string group = Text(header.AsSpan(297, 32));
            int mode = Integer(Octal(header.AsSpan(100, 8)));
            int uid = Integer(Octal(header.AsSpan(108, 8)));
            int gid = Integer(Octal(header.AsSpan(116, 8)));
            // 4095 is octal 7777: permission bits plus the setuid, setgid and sticky bits.
            if (mode is < 0 or > 4095)
            {
                throw Unsupported("This TAR records unsupported permission bits.");
            }

            decimal modified = Octal(header.AsSpan(136, 12));
            decimal? accessed = null;
            decimal? changed = null;

            // PAX values replace the corresponding header fields for this member only.
            if (extension is not null)
            {
                if (extension.TryGetValue("path", out string? path))
                {
                    name = path;
                }

                if (extension.TryGetValue("size", out string? size))
                {
                    long declared = UnsignedDecimal(size);
                    // A mismatch is allowed only when the header size is 0 and the PAX size is
                    // above 8589934591, the largest 11-digit octal value; the cap below then
                    // leaves 8589934592 as the only value this path accepts.
                    if (declared != rawSize && !(rawSize == 0 && declared > 8589934591L))
                    {
                        throw Unsupported("The TAR's stored size and extended size disagree.");
                    }

                    rawSize = declared;
                }

                if (extension.TryGetValue("uid", out string? extensionUid))
                {
                    uid = Integer(UnsignedDecimal(extensionUid));
                }

                if (extension.TryGetValue("gid", out string? extensionGid))
                {
                    gid = Integer(UnsignedDecimal(extensionGid));
                }

                if (extension.TryGetValue("uname", out string? extensionUser))
                {
                    user = extensionUser;
                }

                if (extension.TryGetValue("gname", out string? extensionGroup))
                {
                    group = extensionGroup;
                }

                if (extension.TryGetValue("mtime", out string? mtime))
                {
                    modified = Timestamp(mtime);
                }

                if (extension.TryGetValue("atime", out string? atime))
                {
                    accessed = Timestamp(atime);
                }

                if (extension.TryGetValue("ctime", out string? ctime))
                {
                    changed = Timestamp(ctime);
                }
            }

            // PAX timestamps are already range-checked in Timestamp; this also covers a
            // header-only mtime.
            CheckTime(modified);

            // Payloads are capped at 8589934592 bytes (8 GiB), and directories must carry no
            // payload.
            if (rawSize > 8589934592L ||
                (type == ArchiveMemberType.Directory && rawSize != 0))
            {
                throw Limit();
            }

            ArchiveWritePolicy.ValidateName(name, type);
            budget.AddNameChars(name.Length);
            if (type == ArchiveMemberType.File && name.EndsWith('/'))
            {
                throw Invalid("A regular TAR file has a directory name.");
            }

            checked
            {
                // Per-member metadata is estimated at 4 bytes per character plus 256; a
                // 100-character name with 8-character user and group gives 116 * 4 + 256 = 720,
                // which together with the PAX size must stay within 1 MiB.
                long metaChars = (long)name.Length + user.Length + group.Length;
                if (extensionSize + 4 * metaChars + 256 > MaximumZeroPadding)
                {
                    throw Limit();
                }

                budget.AddMetadata(4 * metaChars + 256, 2 * metaChars + 1024);
            }

            budget.AddLogicalBytes(rawSize);
            // The offset is the stream position where this member's payload starts, after its
            // header and any PAX block.
            long offset = reader.Position;
            // The payload gets its own hash here while RawReader also adds the same bytes to the
            // whole-stream digest.
            string sha256 = reader.Payload(rawSize);
            reader.Padding(rawSize);

            var pair = (name, type);
            // An unseen pair leaves ordinal at 0, so the first occurrence is numbered 0.
            pairs.TryGetValue(pair, out int ordinal);
            pairs[pair] = ordinal + 1;
            members.Add(new(
                name,
                type,
                offset,
                rawSize,
                mode,
                uid,
                gid,
                user,
                group,
                modified,
                accessed,
                changed,
                sha256,
                ordinal));
            extension = null;
            extensionSize = 0;
        }
    }

    /// <summary>
    /// Decodes the stream with TarReader and compares each entry to the catalog Read produced; the
    /// stream must yield the same bytes Read consumed, or a comparison fails.
    /// </summary>
    internal static void CompareDecoder(Stream input, TarWriteCatalog catalog, CancellationToken ct)
    {
        using var forward = new ForwardView(input);
        using var guard = new TarHeaderGuard(forward, MaximumZeroPadding);
        using var decoder = new TarReader(guard, leaveOpen: true);
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            foreach (TarWriteMember expected in catalog.Members)
            {
                ct.ThrowIfCancellationRequested();
                // With copyData false, the entry's data is read straight from the underlying
                // stream before the next entry is requested.
                TarEntry entry = decoder.GetNextEntry(copyData: false) ??
                    throw Invalid("The TAR decoder returned an incomplete catalog.");
                guard.Returned(entry);
                if (entry is not PosixTarEntry posix ||
                    entry.Name != expected.Name ||
                    entry.Length != expected.Length ||
                    (entry.EntryType == TarEntryType.Directory) != (expected.Type == ArchiveMemberType.Directory) ||
                    (entry.EntryType != TarEntryType.RegularFile && entry.EntryType != TarEntryType.Directory) ||
                    (int)entry.Mode != expected.Mode ||
                    entry.Uid != expected.Uid ||
                    entry.Gid != expected.Gid ||
                    posix.UserName != expected.UserName ||
                    posix.GroupName != expected.GroupName ||
                    entry.ModificationTime.UtcTicks != ToTime(expected.Modified).UtcTicks)
                {
                    throw Invalid("The TAR header and decoded member metadata disagree.");
                }

                var attributes = (entry as PaxTarEntry)?.ExtendedAttributes;
                // Absent atime or ctime reads as null on both sides. A decoded mtime attribute
                // must equal the catalog's, and when the catalog mtime's FitsTicks is false the
                // attribute must be present, because ModificationTime cannot hold that value.
                if (ReadTime(attributes, "atime") != expected.Accessed ||
                    ReadTime(attributes, "ctime") != expected.Changed ||
                    (attributes?.TryGetValue("mtime", out string? decodedModified) == true &&
                     Timestamp(decodedModified) != expected.Modified) ||
                    (!ArchiveTimestamp.FromUnixSeconds(expected.Modified).FitsTicks &&
                     ReadTime(attributes, "mtime") != expected.Modified))
                {
                    throw Invalid("The TAR header and decoded timestamp metadata disagree.");
                }

                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long decoded = 0;
                Stream? data;
                // Directories and entries with no data stream skip the loop, so decoded stays 0.
                while ((data = entry.DataStream) is not null)
                {
                    int read = data.Read(buffer);
                    if (read == 0)
                    {
                        break;
                    }

                    ct.ThrowIfCancellationRequested();
                    // Excess data is rejected before it is counted, so decoded never exceeds the
                    // expected length.
                    if (read > expected.Length - decoded)
                    {
                        throw Invalid("The TAR decoder returned excess member data.");
                    }

                    decoded += read;
                    hash.AppendData(buffer, 0, read);
                }

                // Both hashes use Convert.ToHexString, so their cases match for an ordinal
                // comparison.
                if (decoded != expected.Length || Convert.ToHexString(hash.GetHashAndReset()) != expected.Sha256)
                {
                    throw Invalid("The TAR decoder and raw payload disagree.");
                }
            }

            // Any entry left after the catalog is exhausted means the decoder saw members that
            // Read did not.
            if (decoder.GetNextEntry(copyData: false) is not null)
            {
                throw Invalid("The TAR decoder returned unaccounted members.");
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
        }
    }

    /// <summary>
    /// Passes reads through but reports itself as non-seekable and throws on Length and Position,
    /// so TarReader must consume the stream strictly forward.
    /// </summary>
    private sealed class ForwardView(Stream input) : Stream
    {
        public override bool CanRead => input.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => input.Read(buffer, offset, count);
        public override int Read(Span<byte> buffer) => input.Read(buffer);
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Returns null when there are no attributes or no such key, which matches a null catalog
    /// timestamp.
    /// </summary>
    private static decimal? ReadTime(IReadOnlyDictionary<string, string>? attributes, string key) =>
        attributes is not null && attributes.TryGetValue(key, out string? value) ? Timestamp(value) : null;

    /// <summary>
    /// Owns the whole-stream hash and a pooled 64 KiB buffer; Dispose releases both, so Digest must
    /// be called first.
    /// </summary>
    private sealed class RawReader : IDisposable
    {
        private readonly Stream input;
        private readonly CancellationToken ct;
        private readonly IncrementalHash _hash =
            IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private readonly byte[] _buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(64 * 1024);

        public RawReader(Stream input, CancellationToken ct)
        {
            this.input = input;
            this.ct = ct;
        }

        public long Position { get; private set; }

        public int Some(Span<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            int read = input.Read(buffer);
            // Total input is capped at 85899345920 bytes (80 GiB); subtracting from the cap rather
            // than adding to Position avoids overflow.
            if (read > 85899345920L - Position)
            {
                throw Limit();
            }

            Position += read;
            _hash.AppendData(buffer[..read]);
            return read;
        }

        /// <summary>
        /// Loops until the span is full, because Read may return fewer bytes than asked; a zero
        /// read means the archive ended early.
        /// </summary>
        public void Exact(Span<byte> buffer)
        {
            while (buffer.Length > 0)
            {
                int read = Some(buffer);
                if (read == 0)
                {
                    throw Invalid("The TAR is truncated.");
                }

                buffer = buffer[read..];
            }
        }

        /// <summary>
        /// Reads in buffer-sized chunks: 100,000 bytes with a 65,536-byte buffer take chunks of
        /// 65,536 and 34,464.
        /// </summary>
        public string Payload(long length)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            while (length > 0)
            {
                var segment = _buffer.AsSpan(0, (int)Math.Min(length, _buffer.Length));
                Exact(segment);
                hash.AppendData(segment);
                length -= segment.Length;
            }

            return Convert.ToHexString(hash.GetHashAndReset());
        }

        public void Padding(long length)
        {
            // Rounds up to the next 512-byte boundary: a length of 700 gives 512 - 188 = 324, and
            // the outer modulo turns 1024 into 0 instead of 512.
            int count = (int)((Block - length % Block) % Block);
            var padding = _buffer.AsSpan(0, count);
            Exact(padding);
            if (padding.IndexOfAnyExcept((byte)0) >= 0)
            {
                throw Invalid("The TAR contains nonzero member padding.");
            }
        }

        /// <summary>
        /// Resets the hash, so it is meaningful only once, at the end of Read.
        /// </summary>
        public string Digest() => Convert.ToHexString(_hash.GetHashAndReset());

        public void Dispose()
        {
            _hash.Dispose();
            System.Buffers.ArrayPool<byte>.Shared.Return(_buffer, clearArray: false);
        }
    }

    /// <summary>
    /// Sums all bytes as unsigned values, with the checksum field counted as eight spaces (8 * 32 =
    /// 256).
    /// </summary>
    private static void ValidateHeader(ReadOnlySpan<byte> header)
    {
        long checksum = Octal(header.Slice(148, 8));
        long unsigned = 256;
        for (int i = 0; i < Block; i++)
        {
            if (i is < 148 or >= 156)
            {
                unsigned += header[i];
            }
        }

        if (unsigned != checksum)
        {
            throw Invalid("A TAR header checksum is invalid.");
        }

        // Requires POSIX magic "ustar\0" and version "00"; the GNU "ustar  " form is rejected.
        if (!header.Slice(257, 6).SequenceEqual("ustar\0"u8) || !header.Slice(263, 2).SequenceEqual("00"u8))
        {
            throw Unsupported("Only USTAR and PAX TAR archives are writable.");
        }

        // These results are discarded; the calls only make malformed fields fail, even fields a
        // PAX value later overrides.
        Text(header[..100]);
        Text(header.Slice(265, 32));
        Text(header.Slice(297, 32));
        Text(header.Slice(345, 155));
        Octal(header.Slice(100, 8));
        Octal(header.Slice(108, 8));
        Octal(header.Slice(116, 8));
        Octal(header.Slice(124, 12));
        Octal(header.Slice(136, 12));
        // The link name (offset 157), device numbers (329 and 337) and bytes 500 to 511 must all
        // be empty or zero.
        if (header.Slice(157, 100).IndexOfAnyExcept((byte)0) >= 0 ||
            Octal(header.Slice(329, 8)) != 0 ||
            Octal(header.Slice(337, 8)) != 0 ||
            header[500..].IndexOfAnyExcept((byte)0) >= 0)
        {
            throw Unsupported("This TAR contains unsupported link, device, or header metadata.");
        }
    }

    /// <summary>
    /// The first pass checks record framing and the limits of 1024 records, 256-byte keys and
    /// 262,144-byte values before charging the budget; the second decodes keys and values.
    /// </summary>
    internal static Dictionary<string, string> ParsePax(
        ReadOnlySpan<byte> bytes,
        ArchiveWriteBudget budget)
    {
        int recordCount = 0;
        for (int position = 0; position < bytes.Length;)
        {
            var (length, valueStart, separator) = PaxRecord(bytes[position..]);
            // The second tuple item is where the key begins; the value length leaves out the '='
            // and the trailing newline.
            int keyLength = separator - valueStart;
            int valueLength = length - separator - 2;
            if (++recordCount > 1024 ||
                keyLength > 256 ||
                valueLength > 262144)
            {
                throw Limit();
            }

            position += length;
        }

        budget.AddMetadata(0, checked(bytes.Length * 2L + recordCount * 256L), recordCount);
        var result = new Dictionary<string, string>(recordCount, StringComparer.Ordinal);

        for (int position = 0; position < bytes.Length;)
        {
            var (length, valueStart, separator) = PaxRecord(bytes[position..]);
            string key = Decode(bytes.Slice(position + valueStart, separator - valueStart));
            if (!AllowedKeys.Contains(key))
            {
                throw Unsupported("This TAR has extended metadata that cannot be preserved.");
            }

            string value = Decode(bytes.Slice(position + separator + 1, length - separator - 2));
            // Values must be non-empty and free of NUL, CR and LF, and TryAdd rejects a key seen
            // twice.
            if (value.Length == 0 || value.Any(c => c is '\0' or '\n' or '\r') || !result.TryAdd(key, value))
            {
                throw Invalid("The TAR has empty, duplicate, or conflicting extended metadata.");
            }

            position += length;
        }

        return result;
    }

    /// <summary>
    /// Parses one "LEN key=value\n" record whose length counts the whole record: "12 path=a/b\n" is
    /// 2 + 1 + 8 + 1 = 12 bytes and yields (12, 3, 7).
    /// </summary>
    private static (int Length, int ValueStart, int Separator) PaxRecord(ReadOnlySpan<byte> bytes)
    {
        int space = bytes.IndexOf((byte)' ');
        // The length must have 1 to 7 digits and no leading zero.
        if (space is < 1 or > 7 || bytes[0] is (byte)'0')
        {
            throw Invalid("A PAX record length is invalid.");
        }

        int length = 0;
        foreach (byte digit in bytes[..space])
        {
            if (digit is < (byte)'0' or > (byte)'9')
            {
                throw Invalid("A PAX record length is invalid.");
            }

            length = checked(length * 10 + digit - '0');
        }

        // At least a key byte, '=' and '\n' must follow the space, and the record must end with a
        // newline inside the buffer.
        if (length > bytes.Length || length <= space + 3 || bytes[length - 1] != '\n')
        {
            throw Invalid("A PAX record is truncated or invalid.");
        }

        // The search excludes the final newline, and separator < 1 rejects an empty key.
        int separator = bytes.Slice(space + 1, length - space - 2).IndexOf((byte)'=');
        if (separator < 1)
        {
            throw Invalid("A PAX record has no metadata key.");
        }

        return (length, space + 1, space + 1 + separator);
    }

    /// <summary>
    /// NUL-terminated text: everything after the first NUL must be NUL, and a field with no NUL is
    /// used whole.
    /// </summary>
    private static string Text(ReadOnlySpan<byte> bytes)
    {
        int end = bytes.IndexOf((byte)0);
        if (end < 0)
        {
            end = bytes.Length;
        }
        else if (bytes[end..].IndexOfAnyExcept((byte)0) >= 0)
        {
            throw Unsupported("A TAR text field contains hidden trailing data.");
        }

        return Decode(bytes[..end]);
    }

    private static string Decode(ReadOnlySpan<byte> bytes)
    {
        try
        {
            return Utf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            throw Invalid("The TAR contains invalid UTF-8 text.");
        }
    }

    private static long Octal(ReadOnlySpan<byte> bytes)
    {
        // A set high bit marks base-256 binary numbers, which are rejected.
        if ((bytes[0] & 0x80) != 0)
        {
            throw Unsupported("This TAR uses unsupported binary numeric fields.");
        }

        // Leading and trailing NULs and spaces are trimmed, so "0000644\0" parses to 420, and an
        // all-blank field gives 0.
        bytes = bytes.Trim("\0 "u8);
        long value = 0;
        foreach (byte item in bytes)
        {
            // Checking the value before multiplying by 8 keeps the result from overflowing.
            if (item is < (byte)'0' or > (byte)'7' || value > long.MaxValue / 8)
            {
                throw Invalid("A TAR numeric field is invalid.");
            }

            value = value * 8 + item - '0';
        }

        return value;
    }

    private static long UnsignedDecimal(string text)
    {
        // Digits only, so signs and spaces are rejected; TryParse fails on values above
        // long.MaxValue.
        if (text.Length == 0 ||
            text.Any(c => c is < (char)'0' or > (char)'9') ||
            !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long value))
        {
            throw Invalid("A PAX integer is invalid.");
        }

        return value;
    }

    private static int Integer(long value)
    {
        return value <= int.MaxValue
            ? (int)value
            : throw Unsupported("A TAR identity or mode is outside the writable range.");
    }

    /// <summary>
    /// Accepts an optional sign, digits and an optional '.' followed by 1 to 9 digits, with at most
    /// 40 characters: "-1.5" passes, but "1." and ".5" fail.
    /// </summary>
    private static decimal Timestamp(string text)
    {
        var span = text.AsSpan();
        if (span.Length > 0 && span[0] is '+' or '-')
        {
            span = span[1..];
        }

        int point = span.IndexOf('.');
        var whole = point < 0 ? span : span[..point];
        var fraction = point < 0 ? [] : span[(point + 1)..];
        if (whole.IsEmpty || whole.ContainsAnyExceptInRange('0', '9') ||
            (point >= 0 && (fraction.IsEmpty || fraction.ContainsAnyExceptInRange('0', '9'))))
        {
            throw Invalid("A PAX timestamp has invalid decimal grammar.");
        }

        int fractionPoint = text.IndexOf('.');
        if (fractionPoint >= 0 && text.Length - fractionPoint - 1 > 9)
        {
            throw Unsupported("A PAX timestamp exceeds the supported nanosecond precision.");
        }

        if (text.Length > 40 ||
            !decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
        {
            throw Invalid("A PAX timestamp is invalid.");
        }

        CheckTime(value);
        return value;
    }

    /// <summary>
    /// The result is discarded; only the check FromUnixSeconds makes on the value matters.
    /// </summary>
    private static void CheckTime(decimal value) =>
        _ = ArchiveTimestamp.FromUnixSeconds(value);

    /// <summary>
    /// Converts seconds to 100 ns ticks after the Unix epoch: 1.5 becomes 15,000,000 ticks, and the
    /// cast truncates anything finer.
    /// </summary>
    internal static DateTimeOffset ToTime(decimal value)
    {
        CheckTime(value);

        return DateTimeOffset.UnixEpoch
            .AddTicks((long)(value * 10000000m));
    }

    /// <summary>
    /// Malformed or inconsistent archive data.
    /// </summary>
    private static ArchiveWriteException Invalid(string message) =>
        new(ArchiveWriteReason.InvalidSource, message);

    /// <summary>
    /// Well-formed TAR features that cannot be carried into the written archive.
    /// </summary>
    private static ArchiveWriteException Unsupported(string message) =>
        new(ArchiveWriteReason.UnsupportedFeature, message);

    private static ArchiveWriteException Limit() =>
        new(ArchiveWriteReason.ResourceLimit, "The TAR exceeds the current writing resource limits.");
}
