/*
 * Rewrites a TAR archive in one forward pass and reports each member it wrote. Rebuild checks the
 * request, reads or takes the source catalog, and matches edits to source members by raw path,
 * type and occurrence. It then writes each surviving member and each addition through Write. For
 * PAX, Write hands off to WritePax, which builds the headers by hand; for other formats, it uses
 * the platform TarWriter. Content always flows through HashedContent, which wraps either a
 * SourceSection of the source or an opened input. A CountingOutput tracks output bytes, so
 * recorded offsets match the output. The written list and occurrences dictionary are shared across
 * every Write call.
 */
using System.Formats.Tar;
using System.Globalization;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Writes a TAR in one forward pass: the source's members in their order, each kept, renamed,
/// replaced from a captured input or dropped as its edit says, then the additions in request
/// order. Kept content is read from the source at its catalogued offset and must still hash to
/// the catalogued digest; input content must hash to the input's digest. The source's format is
/// kept; a new archive is written as PAX. Returns what was written, member by member.
/// </summary>
internal static class TarRewriteEngine
{
    /// <summary>
    /// Builds the output in order: source members first, then additions. It returns the format and
    /// the members as written, with their new names, offsets, digests and occurrences. Edits and
    /// additions must fit the catalog revision, or it throws before or during writing.
    /// </summary>
    internal static TarRewriteManifest Rebuild(Stream? source, string? sourceRevision, Stream output,
        IReadOnlyList<TarWriteEdit> edits, IReadOnlyList<TarWriteAddition> additions,
        IReadOnlyDictionary<int, TarInputDescriptor> inputs, Func<int, Stream> openInput,
        CancellationToken ct, TarWriteCatalog? catalog = null)
    {
        // The source and its revision must be both present or both absent. The output must be
        // writable and distinct from the source, and no list may exceed 100,000 items.
        if (!output.CanWrite || ReferenceEquals(source, output) || edits.Count > 100_000 ||
            additions.Count > 100_000 || inputs.Count > 100_000 || source is null != (sourceRevision is null))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "A TAR rewrite needs its own output and a source only together with its revision.");
        ct.ThrowIfCancellationRequested();
        // A catalog passed by the caller is used as given. Otherwise the whole source is read
        // again from position 0, which is why a seekable source is required.
        if (source is not null && catalog is null)
        {
            if (!source.CanSeek) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "A TAR update needs a seekable source.");
            source.Position = 0;
            catalog = StrictTarCatalog.Read(source, ct);
        }
        // With neither a catalog nor a revision, both sides are null and the check passes, which
        // leaves a new archive.
        if (catalog is not null && catalog.Revision != sourceRevision)
            throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence, "The TAR differs from its reviewed revision.");
        // Without a catalog there are no members to target, so a new archive accepts only
        // additions.
        if (catalog is null && edits.Count != 0)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "A new TAR cannot target existing members.");

        var byKey = new Dictionary<(string, ArchiveMemberType, int), TarWriteEdit>();
        foreach (var edit in edits)
        {
            // The catalog is non-null here, because edits is empty when it is null. A second edit
            // for the same member fails TryAdd and is rejected.
            if (edit.Key.CatalogRevision != catalog!.Revision || !byKey.TryAdd((edit.Key.RawPath, edit.Key.Type, edit.Key.Occurrence), edit))
                throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence, "A TAR edit refers to another revision or repeats a member.");
        }
        // Counts members that found their edit. At the end of the member loop it must equal the
        // number of edits, or some edit named a member the source lacks.
        int matched = 0;
        // A source keeps its own format; a new archive gets PAX.
        var format = catalog?.Format ?? TarEntryFormat.Pax;
        // All output goes through this wrapper, so Written is the output offset at any moment.
        var counter = new CountingOutput(output);
        var written = new List<TarWriteMember>();
        // Counts how often each name and type has been written, so repeats get occurrences 0, 1,
        // 2. For example, two kept "a.txt" files get 0 and 1. If the second is renamed to "b.txt",
        // it gets 0 under its new name.
        var occurrences = new Dictionary<(string, ArchiveMemberType), int>();
        // leaveOpen keeps the output usable after the writer is disposed, for the end marker and
        // the final flush.
        using (var writer = new TarWriter(counter, format, leaveOpen: true))
        {
            foreach (var member in catalog?.Members ?? [])
            {
                ct.ThrowIfCancellationRequested();
                // A member without an edit is kept unchanged.
                byKey.TryGetValue((member.Name, member.Type, member.Occurrence), out var edit);
                if (edit is not null) matched++;
                switch (edit?.Kind ?? ArchiveChangeKind.Keep)
                {
                    case ArchiveChangeKind.Keep:
                        // Kept content is re-read from the source and must still match the
                        // catalogued digest.
                        Write(writer, counter, member, member.Name, Section(source!, member, ct), member.Sha256, written, occurrences, ct);
                        break;
                    case ArchiveChangeKind.Rename:
                        // A rename needs a new name, and that name must pass the policy for the
                        // member's type.
                        string renamed = edit!.NewName ?? throw Invalid();
                        ArchiveWritePolicy.ValidateName(renamed, member.Type);
                        Write(writer, counter, member, renamed, Section(source!, member, ct), member.Sha256, written, occurrences, ct);
                        break;
                    case ArchiveChangeKind.Replace:
                        // Only a file can be replaced, and only from an input the request
                        // captured.
                        if (member.Type != ArchiveMemberType.File || edit!.InputId is not { } id || !inputs.TryGetValue(id, out var input))
                            throw Invalid();
                        // A replacement keeps the member's metadata and takes only the input's
                        // content, as the reviewed plan expects.
                        var replaced = member with { Length = input.Length };
                        Write(writer, counter, replaced, edit.NewName ?? member.Name, Open(openInput, input), input.Sha256, written, occurrences, ct);
                        break;
                    // A deleted member writes nothing but still counts as matched.
                    case ArchiveChangeKind.Delete:
                        break;
                    default:
                        throw Invalid();
                }
            }
            // Runs only after every source member has been visited, so any leftover edit names a
            // member the source lacks.
            if (matched != byKey.Count)
                throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence, "A TAR edit names a member the source does not hold.");

            foreach (var addition in additions)
            {
                ct.ThrowIfCancellationRequested();
                // Each addition's name is validated before anything of it is written.
                ArchiveWritePolicy.ValidateName(addition.Name, addition.Type);
                if (addition.Type == ArchiveMemberType.Directory)
                {
                    // A directory addition takes no content, so an input on one is rejected.
                    if (addition.InputId is not null) throw Invalid();
                    var directory = addition.DirectoryMetadata;
                    // Without metadata, a directory gets mode 493 (octal 755) and time 0. Its
                    // digest is that of empty content, which matches because Write hashes nothing
                    // for it.
                    var entry = new TarWriteMember(addition.Name, ArchiveMemberType.Directory, 0, 0,
                        directory?.Mode ?? 493, 0, 0, "", "", Added(format, directory?.Modified.UnixSeconds ?? 0m), null, null,
                        Convert.ToHexString(SHA256.HashData([])), 0);
                    Write(writer, counter, entry, addition.Name, null, entry.Sha256, written, occurrences, ct);
                    continue;
                }
                // A file addition must name a captured input. Its length, mode, time and digest
                // come from that input's descriptor.
                if (addition.InputId is not { } inputId || !inputs.TryGetValue(inputId, out var added)) throw Invalid();
                // Added files get uid and gid 0 and empty user and group names.
                var file = new TarWriteMember(addition.Name, ArchiveMemberType.File, 0, added.Length, added.Mode,
                    0, 0, "", "", Added(format, added.Modified.UnixSeconds), null, null, added.Sha256, 0);
                Write(writer, counter, file, addition.Name, Open(openInput, added), added.Sha256, written, occurrences, ct);
            }
        }
        // The platform writer ends the archive only after entries of its own; the PAX entries are
        // written here, so their end marker is too.
        if (format == TarEntryFormat.Pax || written.Count == 0) counter.Write(new byte[1024]);
        // Flushes through to the caller's output, because the writer left it open.
        output.Flush();
        return new TarRewriteManifest(format, written.AsReadOnly());
    }

    /// <summary>Writes one entry with its content, checks the content's digest and records it.</summary>
    private static void Write(TarWriter writer, CountingOutput counter, TarWriteMember member, string name, Stream? content,
        string expectedSha256, List<TarWriteMember> written, Dictionary<(string, ArchiveMemberType), int> occurrences,
        CancellationToken ct)
    {
        // Every member that is not a directory is written as a regular file.
        var type = member.Type == ArchiveMemberType.Directory ? TarEntryType.Directory : TarEntryType.RegularFile;
        // PAX entries bypass the TarWriter entirely; only the other formats go through it.
        if (writer.Format == TarEntryFormat.Pax)
        {
            WritePax(counter, member, name, content, expectedSha256, written, occurrences, ct);
            return;
        }
        TarEntry entry = new UstarTarEntry(type, name);
        // The user and group names live on the POSIX entry type, hence the cast.
        var posix = (PosixTarEntry)entry;
        entry.Mode = (UnixFileMode)member.Mode;
        entry.Uid = member.Uid;
        entry.Gid = member.Gid;
        posix.UserName = member.UserName;
        posix.GroupName = member.GroupName;
        entry.ModificationTime = StrictTarCatalog.ToTime(member.Modified);
        HashedContent? hashed = null;
        try
        {
            // A folder takes no data stream; its (empty) kept section is only closed.
            if (content is not null && type == TarEntryType.RegularFile)
            {
                // Wraps the content so the writer reads exactly the member's length while it is
                // hashed.
                hashed = new HashedContent(content, member.Length, counter, ct);
                entry.DataStream = hashed;
            }
            // The writer reads the data stream during this call, so the digest is complete
            // afterwards.
            writer.WriteEntry(entry);
            // Without content, the digest is that of zero bytes. Finish throws if the content
            // ended early or ran on.
            string sha256 = hashed?.Finish() ?? Convert.ToHexString(SHA256.HashData([]));
            // The comparison is exact, so expected digests must be in the same uppercase hex form
            // that Convert.ToHexString produces.
            if (sha256 != expectedSha256)
                throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "TAR member content changed while it was written.");
            int occurrence = occurrences.GetValueOrDefault((name, member.Type));
            occurrences[(name, member.Type)] = occurrence + 1;
            // If no content was read, the offset is the output length after the entry.
            written.Add(member with { Name = name, Offset = hashed?.OutputOffset ?? counter.Written, Sha256 = sha256, Occurrence = occurrence });
        }
        finally
        {
            // Write owns the content stream and closes it on every path, including failures.
            hashed?.Dispose();
            content?.Dispose();
        }
    }

    /// <summary>
    /// Writes one PAX entry. The platform writer rounds every PAX time to 100 ns ticks, so the
    /// headers are written here: the extended header carries the exact modification time, the
    /// access and change times the member has, and the path, size, ids and names the ustar fields
    /// cannot hold; the ustar header, the content and its padding follow.
    /// </summary>
    private static void WritePax(CountingOutput counter, TarWriteMember member, string name, Stream? content,
        string expectedSha256, List<TarWriteMember> written, Dictionary<(string, ArchiveMemberType), int> occurrences,
        CancellationToken ct)
    {
        // Plain means non-NUL ASCII that fits the field. For ASCII, the character count equals the
        // byte count.
        static bool Plain(string text, int bytes) => text.All(static c => c is > '\0' and < '\u0080') && text.Length <= bytes;
        // Invariant formatting keeps every fraction digit, so 12.25 becomes "12.25".
        static string Time(decimal value) => value.ToString(CultureInfo.InvariantCulture);
        var records = new List<(string Key, string Value)>();
        if (!Plain(name, 100)) records.Add(("path", name));
        // 8589934591 is 8^11 − 1, the largest value the 11 octal digits of the size field hold.
        // Larger sizes go in the extended header.
        if (member.Length > 8589934591L) records.Add(("size", member.Length.ToString(CultureInfo.InvariantCulture)));
        // 2097151 is 8^7 − 1, the most that the 7 digits of the id fields hold.
        if (member.Uid > 2097151) records.Add(("uid", member.Uid.ToString(CultureInfo.InvariantCulture)));
        if (member.Gid > 2097151) records.Add(("gid", member.Gid.ToString(CultureInfo.InvariantCulture)));
        if (member.UserName.Length > 0 && !Plain(member.UserName, 32)) records.Add(("uname", member.UserName));
        if (member.GroupName.Length > 0 && !Plain(member.GroupName, 32)) records.Add(("gname", member.GroupName));
        // mtime is always recorded at full precision, because the ustar field holds only whole
        // seconds.
        records.Add(("mtime", Time(member.Modified)));
        if (member.Accessed is { } accessed) records.Add(("atime", Time(accessed)));
        if (member.Changed is { } changed) records.Add(("ctime", Time(changed)));
        using var extended = new MemoryStream();
        foreach (var (key, value) in records)
        {
            // A record's length counts its own digits: "NN key=value\n".
            int body = ArchiveWritePolicy.Utf8.GetByteCount($" {key}={value}\n"), length = body + 1;
            // Finds the fixed point where the total equals the body plus the digits of the total.
            // For " path=a\n" (8 bytes), 9 works at once. For a 98-byte body, 99 grows to 100,
            // then 101, which holds: 98 + 3 = 101.
            while (length != body + length.ToString(CultureInfo.InvariantCulture).Length)
                length = body + length.ToString(CultureInfo.InvariantCulture).Length;
            // Encodes with the same encoder that measured the body, so the stated length matches
            // the bytes written.
            extended.Write(ArchiveWritePolicy.Utf8.GetBytes($"{length} {key}={value}\n"));
        }
        // The ustar header gets whole seconds rounded down, with negative times clamped to 0.
        long seconds = Math.Max(0L, (long)decimal.Floor(member.Modified));
        // The extended header is type 'x', with mode 420 (octal 644) and a size equal to its
        // records' bytes.
        WriteUstarHeader(counter, "PaxHeader", 420, 0, 0, extended.Length, seconds, (byte)'x', "", "");
        // GetBuffer can be longer than the data written, so only the first Length bytes are sent.
        counter.Write(extended.GetBuffer().AsSpan(0, (int)extended.Length));
        Pad(counter, extended.Length);
        // The ustar name keeps the longest whole-character start of the path; the extended path
        // replaces it.
        string shortName = name;
        while (ArchiveWritePolicy.Utf8.GetByteCount(shortName) > 100) shortName = shortName[..^(char.IsLowSurrogate(shortName[^1]) ? 2 : 1)];
        // Fields too large for ustar are written as 0, and non-plain names are left blank. The
        // extended records carry their real values. Type '5' marks a directory and '0' a file.
        WriteUstarHeader(counter, shortName, member.Mode, member.Uid > 2097151 ? 0 : member.Uid, member.Gid > 2097151 ? 0 : member.Gid,
            member.Length > 8589934591L ? 0 : member.Length, Math.Min(seconds, 8589934591L),
            member.Type == ArchiveMemberType.Directory ? (byte)'5' : (byte)'0',
            Plain(member.UserName, 32) ? member.UserName : "", Plain(member.GroupName, 32) ? member.GroupName : "");
        HashedContent? hashed = null;
        try
        {
            // Recorded as the start of the content, after both headers and the extended data.
            long offset = counter.Written;
            if (content is not null)
            {
                hashed = new HashedContent(content, member.Length, counter, ct);
                // HashedContent stops at the member's length and throws if the content ends
                // sooner, so exactly Length bytes are copied.
                hashed.CopyTo(counter, 64 * 1024);
                // The copy is exactly Length bytes, so the padding is computed from Length.
                Pad(counter, member.Length);
            }
            string sha256 = hashed?.Finish() ?? Convert.ToHexString(SHA256.HashData([]));
            if (sha256 != expectedSha256)
                throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "TAR member content changed while it was written.");
            int occurrence = occurrences.GetValueOrDefault((name, member.Type));
            occurrences[(name, member.Type)] = occurrence + 1;
            written.Add(member with { Name = name, Offset = offset, Sha256 = sha256, Occurrence = occurrence });
        }
        finally
        {
            hashed?.Dispose();
            content?.Dispose();
        }
    }

    /// <summary>An added member's time: a ustar header holds whole seconds, so the plan cuts it there.</summary>
    private static decimal Added(TarEntryFormat format, decimal modified) =>
        format == TarEntryFormat.Ustar ? decimal.Truncate(modified) : modified;

    /// <summary>One ustar header block; numbers in octal, the checksum over the block with its own field as spaces.</summary>
    private static void WriteUstarHeader(Stream output, string name, int mode, int uid, int gid, long size, long modified,
        byte type, string user, string group)
    {
        var header = new byte[512];
        // Callers keep the name within 100 bytes, and the remaining bytes stay zero.
        ArchiveWritePolicy.Utf8.GetBytes(name, header.AsSpan(0, 100));
        // Writes width − 1 zero-padded octal digits, and the last byte stays NUL. For example,
        // mode 420 in an 8-byte field becomes "0000644". Callers cap values to fit.
        void Octal(int at, int width, long value) =>
            System.Text.Encoding.ASCII.GetBytes(Convert.ToString(value, 8).PadLeft(width - 1, '0'), header.AsSpan(at, width - 1));
        Octal(100, 8, mode);
        Octal(108, 8, uid);
        Octal(116, 8, gid);
        Octal(124, 12, size);
        Octal(136, 12, modified);
        header[156] = type;
        "ustar\0"u8.CopyTo(header.AsSpan(257));
        "00"u8.CopyTo(header.AsSpan(263));
        // Only plain ASCII names reach here; WritePax blanks the others.
        System.Text.Encoding.ASCII.GetBytes(user, header.AsSpan(265, 32));
        System.Text.Encoding.ASCII.GetBytes(group, header.AsSpan(297, 32));
        // The device major and minor numbers are always zero.
        Octal(329, 8, 0);
        Octal(337, 8, 0);
        // The checksum is summed with its own field taken as spaces.
        header.AsSpan(148, 8).Fill((byte)' ');
        long sum = 0;
        foreach (byte item in header) sum += item;
        // Six octal digits are followed by NUL at byte 154, and byte 155 keeps the space from the
        // fill.
        System.Text.Encoding.ASCII.GetBytes(Convert.ToString(sum, 8).PadLeft(6, '0'), header.AsSpan(148, 6));
        header[154] = 0;
        output.Write(header);
    }

    /// <summary>Zero bytes up to the next 512-byte block after <paramref name="length"/> bytes.</summary>
    private static void Pad(Stream output, long length)
    {
        // For a length of 1000, 1000 % 512 is 488, so 24 zero bytes are added. For 1024, the
        // result is 0 and nothing is written.
        int padding = (int)((512 - length % 512) % 512);
        if (padding != 0) output.Write(new byte[padding]);
    }

    /// <summary>
    /// An input must open to a readable stream. An unreadable one is closed before the error is
    /// thrown.
    /// </summary>
    private static Stream Open(Func<int, Stream> openInput, TarInputDescriptor input)
    {
        var stream = openInput(input.Id) ?? throw Invalid();
        if (!stream.CanRead) { stream.Dispose(); throw Invalid(); }
        return stream;
    }

    /// <summary>A kept member's content, read from the source at its catalogued offset.</summary>
    private static Stream Section(Stream source, TarWriteMember member, CancellationToken ct) =>
        new SourceSection(source, member.Offset, member.Length, ct);

    /// <summary>
    /// Builds the exception without throwing it, so callers write "throw Invalid()".
    /// </summary>
    private static ArchiveWriteException Invalid() =>
        new(ArchiveWriteReason.InvalidRequest, "A TAR edit or addition is invalid for its member.");

    /// <summary>Counts the bytes written to the output.</summary>
    private sealed class CountingOutput(Stream output) : Stream
    {
        /// <summary>
        /// Both Write overloads pass through the span version, so every byte is counted once.
        /// </summary>
        internal long Written { get; private set; }
        public override void Write(ReadOnlySpan<byte> buffer) { output.Write(buffer); Written += buffer.Length; }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => Written; set => throw new NotSupportedException(); }
        public override void Flush() => output.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// Exactly length bytes of content for the TAR writer, hashed as they pass; the output offset
    /// where the content starts is noted at the first read. Content that ends early or runs on
    /// counts as changed.
    /// </summary>
    private sealed class HashedContent(Stream content, long length, CountingOutput counter, CancellationToken ct) : Stream
    {
        /// <summary>
        /// Each member gets a fresh hash, disposed with the wrapper.
        /// </summary>
        private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long position;

        internal long? OutputOffset { get; private set; }

        public override int Read(Span<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            // Notes the offset at the first read, after the writer has put out its header.
            OutputOffset ??= counter.Written;
            // Reads stop at the declared length even if the content runs on. Finish's probe
            // catches any extra bytes.
            int take = (int)Math.Min(buffer.Length, length - position);
            if (take <= 0) return 0;
            int read = content.Read(buffer[..take]);
            // Content that ends before its length counts as changed.
            if (read <= 0) throw Changed();
            hash.AppendData(buffer[..read]);
            position += read;
            return read;
        }

        internal string Finish()
        {
            // Both a short read and a single extra byte count as changed. The digest is returned
            // only for exactly Length bytes.
            if (position != length) throw Changed();
            Span<byte> probe = stackalloc byte[1];
            if (content.Read(probe) != 0) throw Changed();
            return Convert.ToHexString(hash.GetHashAndReset());
        }

        private static ArchiveWriteException Changed() =>
            new(ArchiveWriteReason.SourceChanged, "TAR member content changed while it was written.");

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// Only a zero seek from Current is answered, by returning the position; every other seek
        /// is refused.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) =>
            origin == SeekOrigin.Current && offset == 0 ? position : throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            // Only the hash is disposed here; Write closes the wrapped content.
            if (disposing) hash.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>A range of the (seekable) source; the source is positioned before every read.</summary>
    private sealed class SourceSection(Stream source, long offset, long length, CancellationToken ct) : Stream
    {
        private long position;

        public override int Read(Span<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            int take = (int)Math.Min(buffer.Length, length - position);
            if (take <= 0) return 0;
            long at = offset + position;
            // Repositions only when the source has moved, so each read lands at offset plus
            // position.
            if (source.Position != at) source.Position = at;
            int read = source.Read(buffer[..take]);
            // A negative read count never moves the position backwards.
            position += Math.Max(read, 0);
            return read;
        }

        public override int Read(byte[] buffer, int start, int count) => Read(buffer.AsSpan(start, count));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long value, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int start, int count) => throw new NotSupportedException();
    }
}
