using System.Buffers.Binary;
using LanteZo.Core.FileSystem;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Readers;

namespace LanteZo.Archives.Reading;

/// <summary>
/// Lists and reads a 7z archive through SharpCompress's public 7z reader, with the password when
/// one is given. Whether the header itself is encrypted is read from the archive's own start header.
/// </summary>
internal sealed class SevenZipMemberReader : IMemberReader
{
    private static ReadOnlySpan<byte> AesMethod => [0x06, 0xF1, 0x07, 0x01];

    private readonly FileStream _stream;
    private readonly IArchive _archive;
    private readonly IArchiveEntry[] _entries;

    private SevenZipMemberReader(FileStream stream, IArchive archive)
    {
        _stream = stream;
        _archive = archive;
        _entries = archive.Entries.ToArray();
    }

    internal static SevenZipMemberReader Open(string path, string? password, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var stream = ArchiveFormats.OpenShared(path, null);
        try
        {
            bool encryptedHeader = HeaderEncrypted(stream);
            if (encryptedHeader && password is null) throw new LanteZo.Core.Archives.ArchiveReadPasswordRequiredException();
            stream.Position = 0;
            IArchive archive;
            try
            {
                archive = SevenZipArchive.OpenArchive(stream, new ReaderOptions { Password = password, LeaveStreamOpen = true });
                return new SevenZipMemberReader(stream, archive);
            }
            catch (Exception e) when (encryptedHeader && e is not OperationCanceledException)
            {
                throw new InvalidDataException("The supplied archive password is incorrect.", e);
            }
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// True when the next header is an encoded header whose coders include 7zAES: the start header
    /// gives its offset (from byte 32) and size.
    /// </summary>
    internal static bool HeaderEncrypted(Stream stream)
    {
        Span<byte> start = stackalloc byte[32];
        stream.Position = 0;
        if (stream.ReadAtLeast(start, 32, throwOnEndOfStream: false) != 32) return false;
        long offset = BinaryPrimitives.ReadInt64LittleEndian(start[12..]);
        long size = BinaryPrimitives.ReadInt64LittleEndian(start[20..]);
        if (offset < 0 || size <= 0 || size > 1 << 20 || 32 + offset + size > stream.Length) return false;
        var header = new byte[size];
        stream.Position = 32 + offset;
        stream.ReadExactly(header);
        return header[0] == 0x17 && header.AsSpan().IndexOf(AesMethod) >= 0;
    }

    public string Format => "7z";

    public bool SharesCursor => true;

    public IEnumerable<MemberInfo> List(Action<string> warn, CancellationToken ct)
    {
        if (!_archive.IsComplete) warn("The archive is incomplete: some of its members cannot be read.");
        for (int i = 0; i < _entries.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = _entries[i];
            yield return new MemberInfo(i, entry.Key ?? "", entry.IsDirectory ? MemberKind.Directory
                : entry.LinkTarget is { Length: > 0 } || entry is SevenZipArchiveEntry { ExtendedAttrib: int mode } && (mode & 0x8000) != 0 && (mode >> 16 & 0xF000) == UnixStatKind.Symlink ? MemberKind.SymbolicLink : MemberKind.File,
                entry.Size, entry.CompressedSize, entry.LastModifiedTime?.ToUniversalTime(), entry.IsEncrypted,
                entry.LinkTarget is { Length: > 0 } link ? link : null, Method(entry));
        }
    }

    /// <summary>The member's compression method; SharpCompress names none for a coder it does not know, 7zAES among them, nor for an empty file, which has no folder.</summary>
    private static string? Method(IArchiveEntry entry)
    {
        try { return entry.CompressionType.ToString(); }
        catch (SharpCompress.Common.InvalidFormatException) { return entry.IsEncrypted ? "7zAES" : null; }
        catch (ArgumentNullException) { return null; }
    }

    public Stream Open(int index, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var entry = _entries[index];
        return entry.Crc != 0 ? new CrcChecked(entry.OpenEntryStream(), (uint)entry.Crc, entry.Key ?? "") : entry.OpenEntryStream();
    }

    /// <summary>True when the member carries a CRC-32 that the read checks (<see cref="CrcChecked"/>).</summary>
    internal bool Verifies(int index) => _entries[index].Crc != 0;

    public void Dispose()
    {
        _archive.Dispose();
        _stream.Dispose();
    }

    /// <summary>A member's content whose CRC-32 is checked at its end: SharpCompress's entry stream checks none.</summary>
    internal sealed class CrcChecked(Stream inner, uint expected, string name) : Stream
    {
        private LanteZo.Archives.Writing.ArchiveCrc32 _crc;

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            int read;
            // The ZIP reader calls damaged deflate data "compressed using an unsupported compression method".
            try { read = inner.Read(buffer); }
            catch (InvalidDataException e) { throw new InvalidDataException($"\"{name}\" is damaged: its content could not be decompressed.", e); }
            _crc.Append(buffer[..read]);
            if (read == 0 && !buffer.IsEmpty && _crc.Value != expected)
                throw new InvalidDataException($"The CRC of \"{name}\" does not match its content.");
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
