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
    internal static TarRewriteManifest Rebuild(Stream? source, string? sourceRevision, Stream output,
        IReadOnlyList<TarWriteEdit> edits, IReadOnlyList<TarWriteAddition> additions,
        IReadOnlyDictionary<int, TarInputDescriptor> inputs, Func<int, Stream> openInput,
        CancellationToken ct, TarWriteCatalog? catalog = null)
    {
        if (!output.CanWrite || ReferenceEquals(source, output) || edits.Count > 100_000 ||
            additions.Count > 100_000 || inputs.Count > 100_000 || source is null != (sourceRevision is null))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "A TAR rewrite needs its own output and a source only together with its revision.");
        ct.ThrowIfCancellationRequested();
        if (source is not null && catalog is null)
        {
            if (!source.CanSeek) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "A TAR update needs a seekable source.");
            source.Position = 0;
            catalog = StrictTarCatalog.Read(source, ct);
        }
        if (catalog is not null && catalog.Revision != sourceRevision)
            throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence, "The TAR differs from its reviewed revision.");
        if (catalog is null && edits.Count != 0)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "A new TAR cannot target existing members.");

        var byKey = new Dictionary<(string, ArchiveMemberType, int), TarWriteEdit>();
        foreach (var edit in edits)
        {
            if (edit.Key.CatalogRevision != catalog!.Revision || !byKey.TryAdd((edit.Key.RawPath, edit.Key.Type, edit.Key.Occurrence), edit))
                throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence, "A TAR edit refers to another revision or repeats a member.");
        }
        int matched = 0;
        var format = catalog?.Format ?? TarEntryFormat.Pax;
        var counter = new CountingOutput(output);
        var written = new List<TarWriteMember>();
        var occurrences = new Dictionary<(string, ArchiveMemberType), int>();
        using (var writer = new TarWriter(counter, format, leaveOpen: true))
        {
            foreach (var member in catalog?.Members ?? [])
            {
                ct.ThrowIfCancellationRequested();
                byKey.TryGetValue((member.Name, member.Type, member.Occurrence), out var edit);
                if (edit is not null) matched++;
                switch (edit?.Kind ?? ArchiveChangeKind.Keep)
                {
                    case ArchiveChangeKind.Keep:
                        Write(writer, counter, member, member.Name, Section(source!, member, ct), member.Sha256, written, occurrences, ct);
                        break;
                    case ArchiveChangeKind.Rename:
                        string renamed = edit!.NewName ?? throw Invalid();
                        ArchiveWritePolicy.ValidateName(renamed, member.Type);
                        Write(writer, counter, member, renamed, Section(source!, member, ct), member.Sha256, written, occurrences, ct);
                        break;
                    case ArchiveChangeKind.Replace:
                        if (member.Type != ArchiveMemberType.File || edit!.InputId is not { } id || !inputs.TryGetValue(id, out var input))
                            throw Invalid();
                        var replaced = member with
                        {
                            Length = input.Length,
                            Mode = input.Mode,
                            Modified = input.Modified.UnixSeconds,
                            Accessed = null,
                            Changed = null,
                        };
                        Write(writer, counter, replaced, edit.NewName ?? member.Name, Open(openInput, input), input.Sha256, written, occurrences, ct);
                        break;
                    case ArchiveChangeKind.Delete:
                        break;
                    default:
                        throw Invalid();
                }
            }
            if (matched != byKey.Count)
                throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence, "A TAR edit names a member the source does not hold.");

            foreach (var addition in additions)
            {
                ct.ThrowIfCancellationRequested();
                ArchiveWritePolicy.ValidateName(addition.Name, addition.Type);
                if (addition.Type == ArchiveMemberType.Directory)
                {
                    if (addition.InputId is not null) throw Invalid();
                    var directory = addition.DirectoryMetadata;
                    var entry = new TarWriteMember(addition.Name, ArchiveMemberType.Directory, 0, 0,
                        directory?.Mode ?? 493, 0, 0, "", "", directory?.Modified.UnixSeconds ?? 0m, null, null,
                        Convert.ToHexString(SHA256.HashData([])), 0);
                    Write(writer, counter, entry, addition.Name, null, entry.Sha256, written, occurrences, ct);
                    continue;
                }
                if (addition.InputId is not { } inputId || !inputs.TryGetValue(inputId, out var added)) throw Invalid();
                var file = new TarWriteMember(addition.Name, ArchiveMemberType.File, 0, added.Length, added.Mode,
                    0, 0, "", "", added.Modified.UnixSeconds, null, null, added.Sha256, 0);
                Write(writer, counter, file, addition.Name, Open(openInput, added), added.Sha256, written, occurrences, ct);
            }
        }
        output.Flush();
        return new TarRewriteManifest(format, written.AsReadOnly());
    }

    /// <summary>Writes one entry with its content, checks the content's digest and records it.</summary>
    private static void Write(TarWriter writer, CountingOutput counter, TarWriteMember member, string name, Stream? content,
        string expectedSha256, List<TarWriteMember> written, Dictionary<(string, ArchiveMemberType), int> occurrences,
        CancellationToken ct)
    {
        var type = member.Type == ArchiveMemberType.Directory ? TarEntryType.Directory : TarEntryType.RegularFile;
        TarEntry entry;
        if (writer.Format == TarEntryFormat.Pax)
        {
            var extended = new Dictionary<string, string>(StringComparer.Ordinal);
            if (member.Accessed is { } accessed) extended["atime"] = accessed.ToString(CultureInfo.InvariantCulture);
            if (member.Changed is { } changed) extended["ctime"] = changed.ToString(CultureInfo.InvariantCulture);
            entry = new PaxTarEntry(type, name, extended);
        }
        else entry = new UstarTarEntry(type, name);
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
            if (content is not null)
            {
                hashed = new HashedContent(content, member.Length, counter, ct);
                entry.DataStream = hashed;
            }
            writer.WriteEntry(entry);
            string sha256 = hashed?.Finish() ?? Convert.ToHexString(SHA256.HashData([]));
            if (sha256 != expectedSha256)
                throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "TAR member content changed while it was written.");
            int occurrence = occurrences.GetValueOrDefault((name, member.Type));
            occurrences[(name, member.Type)] = occurrence + 1;
            written.Add(member with { Name = name, Offset = hashed?.OutputOffset ?? counter.Written, Sha256 = sha256, Occurrence = occurrence });
        }
        finally
        {
            hashed?.Dispose();
            content?.Dispose();
        }
    }

    private static Stream Open(Func<int, Stream> openInput, TarInputDescriptor input)
    {
        var stream = openInput(input.Id) ?? throw Invalid();
        if (!stream.CanRead) { stream.Dispose(); throw Invalid(); }
        return stream;
    }

    /// <summary>A kept member's content, read from the source at its catalogued offset.</summary>
    private static Stream Section(Stream source, TarWriteMember member, CancellationToken ct) =>
        new SourceSection(source, member.Offset, member.Length, ct);

    private static ArchiveWriteException Invalid() =>
        new(ArchiveWriteReason.InvalidRequest, "A TAR edit or addition is invalid for its member.");

    /// <summary>Counts the bytes written to the output.</summary>
    private sealed class CountingOutput(Stream output) : Stream
    {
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
        private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long position;

        internal long? OutputOffset { get; private set; }

        public override int Read(Span<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            OutputOffset ??= counter.Written;
            int take = (int)Math.Min(buffer.Length, length - position);
            if (take <= 0) return 0;
            int read = content.Read(buffer[..take]);
            if (read <= 0) throw Changed();
            hash.AppendData(buffer[..read]);
            position += read;
            return read;
        }

        internal string Finish()
        {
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
        public override long Seek(long offset, SeekOrigin origin) =>
            origin == SeekOrigin.Current && offset == 0 ? position : throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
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
            if (source.Position != at) source.Position = at;
            int read = source.Read(buffer[..take]);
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
