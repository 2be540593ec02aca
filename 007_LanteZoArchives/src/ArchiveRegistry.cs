using System.IO.Compression;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Xz;
using SharpCompress.Compressors.ZStandard;

namespace LanteZo.Archives;

/// <summary>
/// Tells an archive by its leading bytes, not by its name: ZIP, TAR, compressed TAR and single
/// compressed streams (gzip, bzip2, xz, Zstandard), 7z, RAR, CAB and ISO 9660 images.
/// </summary>
public static class ArchiveRegistry
{
    private const int IsoDescriptorOffset = 0x8001;

    /// <summary>True when the file at <paramref name="path"/> is an archive the provider opens; false for folders and unreadable files.</summary>
    public static bool IsArchive(string path)
    {
        try { return Directory.Exists(path) ? false : Detect(path) != ArchiveKind.Unknown; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
    }

    internal static ArchiveKind Detect(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096);
        return Detect(stream);
    }

    /// <summary>The kind of the archive in <paramref name="stream"/>, read from its start; the position is left at 0.</summary>
    internal static ArchiveKind Detect(Stream stream)
    {
        Span<byte> head = stackalloc byte[512];
        stream.Position = 0;
        int read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        head = head[..read];
        var kind = Signature(head);
        if (kind == ArchiveKind.Unknown && stream.Length > IsoDescriptorOffset + 5)
        {
            Span<byte> iso = stackalloc byte[5];
            stream.Position = IsoDescriptorOffset;
            if (stream.ReadAtLeast(iso, 5, throwOnEndOfStream: false) == 5 && iso.SequenceEqual("CD001"u8)) kind = ArchiveKind.Iso;
        }
        stream.Position = 0;
        if (kind is ArchiveKind.Gzip or ArchiveKind.Bzip2 or ArchiveKind.Xz or ArchiveKind.Zstd && HoldsTar(stream, kind))
            kind = kind switch
            {
                ArchiveKind.Gzip => ArchiveKind.TarGzip,
                ArchiveKind.Bzip2 => ArchiveKind.TarBzip2,
                ArchiveKind.Xz => ArchiveKind.TarXz,
                _ => ArchiveKind.TarZstd,
            };
        stream.Position = 0;
        return kind;
    }

    private static ArchiveKind Signature(ReadOnlySpan<byte> head)
    {
        if (head.StartsWith("PK\x03\x04"u8) || head.StartsWith("PK\x05\x06"u8)) return ArchiveKind.Zip;
        if (head.StartsWith("Rar!\x1A\x07"u8)) return ArchiveKind.Rar;
        if (head.StartsWith((ReadOnlySpan<byte>)[0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C])) return ArchiveKind.SevenZip;
        if (head.StartsWith("MSCF\0\0\0\0"u8)) return ArchiveKind.Cab;
        if (head.StartsWith((ReadOnlySpan<byte>)[0x1F, 0x8B])) return ArchiveKind.Gzip;
        if (head.Length >= 4 && head.StartsWith("BZh"u8) && head[3] is >= (byte)'1' and <= (byte)'9') return ArchiveKind.Bzip2;
        if (head.StartsWith((ReadOnlySpan<byte>)[0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00])) return ArchiveKind.Xz;
        if (head.StartsWith((ReadOnlySpan<byte>)[0x28, 0xB5, 0x2F, 0xFD])) return ArchiveKind.Zstd;
        return IsTarHeader(head) ? ArchiveKind.Tar : ArchiveKind.Unknown;
    }

    /// <summary>A TAR header block: the "ustar" magic, or a pre-POSIX header whose checksum adds up.</summary>
    internal static bool IsTarHeader(ReadOnlySpan<byte> block)
    {
        if (block.Length < 512) return false;
        if (block[257..262].SequenceEqual("ustar"u8)) return true;
        if (block[0] == 0) return false;
        long stored = 0;
        bool digits = false;
        foreach (byte b in block[148..156])
        {
            if (b is >= (byte)'0' and <= (byte)'7') { stored = stored * 8 + (b - '0'); digits = true; }
            else if (b is 0 or (byte)' ') { if (digits) break; }
            else return false;
        }
        if (!digits) return false;
        long sum = 0;
        for (int i = 0; i < 512; i++) sum += i is >= 148 and < 156 ? (byte)' ' : block[i];
        return sum == stored;
    }

    /// <summary>Whether the decompressed stream starts with a TAR header.</summary>
    private static bool HoldsTar(Stream stream, ArchiveKind kind)
    {
        try
        {
            using var decoded = Decompress(stream, kind, leaveOpen: true);
            var block = new byte[512];
            int read = decoded.ReadAtLeast(block, block.Length, throwOnEndOfStream: false);
            return read == 512 && IsTarHeader(block);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or FormatException or InvalidOperationException) { return false; }
    }

    /// <summary>A decompressing read of a single compressed stream of <paramref name="kind"/> (plain or holding a TAR).</summary>
    internal static Stream Decompress(Stream source, ArchiveKind kind, bool leaveOpen) => kind switch
    {
        ArchiveKind.Gzip or ArchiveKind.TarGzip => new GZipStream(source, CompressionMode.Decompress, leaveOpen),
        ArchiveKind.Bzip2 or ArchiveKind.TarBzip2 => BZip2Stream.Create(source, SharpCompress.Compressors.CompressionMode.Decompress,
            decompressConcatenated: true, leaveOpen: leaveOpen, tolerateTruncatedStream: false),
        ArchiveKind.Xz or ArchiveKind.TarXz => leaveOpen ? new XZStream(new KeptOpen(source)) : new XZStream(source),
        ArchiveKind.Zstd or ArchiveKind.TarZstd => new DecompressionStream(source, 65536, true, leaveOpen),
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>Whether <paramref name="kind"/> is a TAR, compressed or not.</summary>
    internal static bool IsTar(ArchiveKind kind) =>
        kind is ArchiveKind.Tar or ArchiveKind.TarGzip or ArchiveKind.TarBzip2 or ArchiveKind.TarXz or ArchiveKind.TarZstd;

    /// <summary>Whether <paramref name="kind"/> is one compressed stream with no archive inside.</summary>
    internal static bool IsStandalone(ArchiveKind kind) =>
        kind is ArchiveKind.Gzip or ArchiveKind.Bzip2 or ArchiveKind.Xz or ArchiveKind.Zstd;

    /// <summary>Passes reads on and leaves the stream open when disposed.</summary>
    private sealed class KeptOpen(Stream inner) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override int Read(Span<byte> buffer) => inner.Read(buffer);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
