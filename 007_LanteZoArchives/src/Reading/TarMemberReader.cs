/*
 * Lists TAR members by decoding the archive once from front to back. Open decodes it again from
 * the start and counts entries up to the wanted index. Both passes step through Next, so the index
 * List yields and the index Open counts agree while the file is unchanged. Open hands the file
 * handle, decompressor and TarReader to the returned MemberStream, which closes them all when it
 * is disposed.
 */
using System.Formats.Tar;

namespace LanteZo.Archives.Reading;

/// <summary>
/// Lists a TAR, plain or compressed with gzip, bzip2, xz or Zstandard, through System.Formats.Tar.
/// A compressed TAR cannot seek, so each member is read by decoding the archive again up to it;
/// the reads are independent of each other.
/// </summary>
internal sealed class TarMemberReader(string path, ArchiveKind kind) : IMemberReader
{
    public string Format => kind switch
    {
        ArchiveKind.TarGzip => "TAR (gzip)",
        ArchiveKind.TarBzip2 => "TAR (bzip2)",
        ArchiveKind.TarXz => "TAR (xz)",
        ArchiveKind.TarZstd => "TAR (Zstandard)",
        _ => "TAR",
    };

    /// <summary>
    /// Each Open call opens its own file handle, so member streams never share a read position.
    /// </summary>
    public bool SharesCursor => false;

    public IEnumerable<MemberInfo> List(Action<string> warn, CancellationToken ct)
    {
        using var source = ArchiveFormats.OpenShared(path, null);
        // A plain TAR is read straight from the file. A compressed kind goes through the
        // decompressor, which leaves the file for its own using to close.
        using var content = kind == ArchiveKind.Tar ? source : ArchiveRegistry.Decompress(source, kind, leaveOpen: true);
        using var reader = new TarReader(content, leaveOpen: true);
        // Counts only the entries Next returns, matching the loop counter in Open.
        int index = 0;
        while (Next(reader) is { } entry)
        {
            ct.ThrowIfCancellationRequested();
            var member = entry.EntryType switch
            {
                TarEntryType.Directory => MemberKind.Directory,
                TarEntryType.SymbolicLink => MemberKind.SymbolicLink,
                TarEntryType.HardLink => MemberKind.HardLink,
                TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile => MemberKind.File,
                _ => MemberKind.Special,
            };
            yield return new MemberInfo(index++, entry.Name, member, entry.Length, entry.Length, entry.ModificationTime.UtcDateTime,
                false, member is MemberKind.SymbolicLink or MemberKind.HardLink ? entry.LinkName : null, entry.EntryType.ToString());
        }
    }

    public Stream Open(int index, CancellationToken ct)
    {
        // No handle is kept between calls: each Open reopens the file, and each read costs a
        // decode from the start up to the member.
        var source = ArchiveFormats.OpenShared(path, null);
        Stream? content = null;
        TarReader? reader = null;
        try
        {
            content = kind == ArchiveKind.Tar ? source : ArchiveRegistry.Decompress(source, kind, leaveOpen: false);
            reader = new TarReader(content, leaveOpen: true);
            for (int i = 0; ; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Running out of entries before the index means the archive changed after it was
                // listed.
                var entry = Next(reader) ?? throw new InvalidDataException("The TAR member is no longer in the archive.");
                // With copyData false, DataStream reads the archive in place, so the reader and
                // both streams must stay open for as long as the member is read. An entry without
                // data reads as Stream.Null.
                if (i == index) return new MemberStream(entry.DataStream ?? Stream.Null, entry.Length, reader, content, source);
            }
        }
        catch
        {
            // Until MemberStream takes them, this method owns all three, and closes them on any
            // failure, cancellation included.
            reader?.Dispose();
            content?.Dispose();
            source.Dispose();
            throw;
        }
    }

    /// <summary>The next entry that stands for a member; global extended attributes describe none.</summary>
    private static TarEntry? Next(TarReader reader)
    {
        TarEntry? entry;
        do entry = reader.GetNextEntry(copyData: false);
        while (entry is { EntryType: TarEntryType.GlobalExtendedAttributes });
        return entry;
    }

    /// <summary>
    /// Nothing is held between calls, so there is nothing to release.
    /// </summary>
    public void Dispose() { }

    /// <summary>One member's data; closing it closes the reader and the archive under it.</summary>
    private sealed class MemberStream(Stream data, long length, TarReader reader, Stream content, Stream source) : Stream
    {
        private long _position;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => _position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            int read = data.Read(buffer);
            // A zero read before the recorded length means the archive was cut short. An empty
            // buffer also returns zero, which is why its length is checked.
            if (read == 0 && _position < length && buffer.Length > 0)
                throw new InvalidDataException("The TAR member ends before its recorded size.");
            _position += read;
            return read;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closed in reverse order of opening: the reader, then the decompressor, then the
                // file.
                reader.Dispose();
                content.Dispose();
                source.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
