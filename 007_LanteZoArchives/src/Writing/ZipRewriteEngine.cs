/*
 * Holds the low-level pieces of a ZIP rebuild: a buffered output stream that counts every byte and
 * can rewrite earlier bytes, a pass-through stream, records for planned and written entries, and
 * the local and central header writers. Both header writers take their extra-field block from
 * Extras, which gets a flag saying which header it is for, because the central header carries less
 * timestamp and owner data. Written records hold what a central header needs, including each
 * entry's header offset. Confirm, Plain and the exception factories back the checks on inputs,
 * names and comments.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text.Json;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static partial class ZipRewriteEngine
{
    /// <summary>
    /// Gathers writes in a 1 MiB buffer before passing them to the stage; Written is the logical
    /// length and position, so it counts bytes still held in the buffer.
    /// </summary>
    private sealed class Output(Stream stage) : Stream
    {
        private readonly byte[] buffer = new byte[1024 * 1024];
        /// <summary>
        /// Count of pending bytes at the start of the buffer, from 0 to buffer.Length.
        /// </summary>
        private int used;
        internal long Written { get; private set; }

        public override void Write(ReadOnlySpan<byte> bytes)
        {
            while (!bytes.IsEmpty)
            {
                // Copies at most the free space left, so a 3 MiB write fills and drains the buffer
                // three times before the loop ends.
                var chunk = Math.Min(bytes.Length, buffer.Length - used);
                bytes[..chunk].CopyTo(buffer.AsSpan(used));
                used += chunk;
                Written += chunk;
                bytes = bytes[chunk..];
                // Draining only when the buffer is exactly full keeps the newest bytes in memory,
                // where Patch can reach them without seeking the stage.
                if (used == buffer.Length) Drain();
            }
        }

        public override void Write(byte[] bytes, int offset, int count) =>
            Write(bytes.AsSpan(offset, count));

        /// <summary>
        /// Sends the pending bytes to the stage before flushing it, so the stage has every byte
        /// counted in Written.
        /// </summary>
        public override void Flush()
        {
            Drain();
            stage.Flush();
        }

        private void Drain()
        {
            if (used == 0) return;
            stage.Write(buffer, 0, used);
            // Zeroes the drained region so bytes from the previous fill never stay in the buffer.
            buffer.AsSpan(0, used).Clear();
            used = 0;
        }

        /// <summary>
        /// Zeroes the whole buffer without touching used or Written.
        /// </summary>
        internal void Clear() => buffer.AsSpan().Clear();

        /// <summary>
        /// Rewrites bytes already written at <paramref name="at"/>: in the buffer while they are
        /// still there, otherwise in the stage, which is then put back at its end.
        /// </summary>
        internal void Patch(long at, ReadOnlySpan<byte> bytes)
        {
            // Stream offset of the first buffered byte; for example, with Written 3,000,000 and
            // used 951,424 it is 2,048,576, and a patch at 2,048,600 lands at buffer index 24.
            long buffered = Written - used;
            if (at >= buffered)
            {
                bytes.CopyTo(buffer.AsSpan((int)(at - buffered)));
                return;
            }
            // Draining first puts every counted byte in the stage, so the patch finds the target
            // bytes there even when they straddle the buffer boundary; the stage must allow
            // seeking here.
            Drain();
            stage.Position = at;
            stage.Write(bytes);
            // Returns the stage to its end so later drains append after all bytes written so far.
            stage.Position = Written;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position
        {
            get => Written;
            set => throw new NotSupportedException();
        }
        public override int Read(byte[] bytes, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// Passes writes straight to the wrapped stream; since it overrides no Dispose and its Flush
    /// does nothing, disposing or flushing it leaves the wrapped stream open and unflushed.
    /// </summary>
    private sealed class Unclosed(Stream output) : Stream
    {
        public override void Write(ReadOnlySpan<byte> bytes) => output.Write(bytes);
        public override void Write(byte[] bytes, int offset, int count) => output.Write(bytes, offset, count);
        public override void Flush() { }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override int Read(byte[] bytes, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    private sealed record Planned(
        string Name,
        ArchiveMemberType Type,
        byte[] Metadata,
        ZipWriteMember Source,
        ArchiveTransformInput Input);

    /// <summary>
    /// Per-entry data kept for the central directory; Offset is where the entry's local header
    /// starts, and Needed is the version-needed field.
    /// </summary>
    private sealed record Written(
        byte[] Name,
        ushort Needed,
        ushort Flags,
        ushort Method,
        uint Crc,
        long Compressed,
        long Uncompressed,
        long Offset,
        ArchiveZipMetadata Metadata,
        byte[] Comment);

    /// <summary>
    /// Writes a 30-byte local file header followed by the name and extras; with zip64 both size
    /// fields hold 0xFFFFFFFF and the real sizes go into the Zip64 extra, uncompressed first.
    /// </summary>
    private static void WriteLocal(
        Stream output,
        ushort needed,
        ushort flags,
        ushort method,
        ArchiveZipMetadata metadata,
        uint crc,
        long compressed,
        long uncompressed,
        bool zip64,
        byte[] name)
    {
        var extra = Extras(metadata, false,
            zip64 ? [uncompressed, compressed] : []);
        Span<byte> header = stackalloc byte[30];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x04034B50u);
        BinaryPrimitives.WriteUInt16LittleEndian(header[4..], needed);
        BinaryPrimitives.WriteUInt16LittleEndian(header[6..], flags);
        BinaryPrimitives.WriteUInt16LittleEndian(header[8..], method);
        BinaryPrimitives.WriteUInt16LittleEndian(header[10..], metadata.DosTime);
        BinaryPrimitives.WriteUInt16LittleEndian(header[12..], metadata.DosDate);
        BinaryPrimitives.WriteUInt32LittleEndian(header[14..], crc);
        BinaryPrimitives.WriteUInt32LittleEndian(header[18..], zip64 ? uint.MaxValue : (uint)compressed);
        BinaryPrimitives.WriteUInt32LittleEndian(header[22..], zip64 ? uint.MaxValue : (uint)uncompressed);
        // The checked casts throw on a name or extra block longer than 65,535 bytes, the limit of
        // the 16-bit length fields.
        BinaryPrimitives.WriteUInt16LittleEndian(header[26..], checked((ushort)name.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(header[28..], checked((ushort)extra.Length));
        output.Write(header);
        output.Write(name);
        output.Write(extra);
    }

    private static void WriteCentral(Output output, Written entry)
    {
        // Only values at or above 0xFFFFFFFF go into the Zip64 extra, in the order uncompressed,
        // compressed, offset; an entry with a 5,000,000,000-byte compressed size and small others
        // gets one 8-byte value.
        var zip64 = new List<long>(3);
        if (entry.Uncompressed >= uint.MaxValue) zip64.Add(entry.Uncompressed);
        if (entry.Compressed >= uint.MaxValue) zip64.Add(entry.Compressed);
        if (entry.Offset >= uint.MaxValue) zip64.Add(entry.Offset);
        var extra = Extras(entry.Metadata, true, zip64.ToArray());
        Span<byte> header = stackalloc byte[46];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x02014B50u);
        BinaryPrimitives.WriteUInt16LittleEndian(header[4..], entry.Metadata.VersionMadeBy);
        BinaryPrimitives.WriteUInt16LittleEndian(header[6..], entry.Needed);
        BinaryPrimitives.WriteUInt16LittleEndian(header[8..], entry.Flags);
        BinaryPrimitives.WriteUInt16LittleEndian(header[10..], entry.Method);
        BinaryPrimitives.WriteUInt16LittleEndian(header[12..], entry.Metadata.DosTime);
        BinaryPrimitives.WriteUInt16LittleEndian(header[14..], entry.Metadata.DosDate);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], entry.Crc);
        // Clamping writes 0xFFFFFFFF for any value moved into the Zip64 extra, and the true value
        // for everything else.
        BinaryPrimitives.WriteUInt32LittleEndian(header[20..], (uint)Math.Min(entry.Compressed, uint.MaxValue));
        BinaryPrimitives.WriteUInt32LittleEndian(header[24..], (uint)Math.Min(entry.Uncompressed, uint.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(header[28..], checked((ushort)entry.Name.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(header[30..], checked((ushort)extra.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(header[32..], checked((ushort)entry.Comment.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(header[36..], entry.Metadata.InternalAttributes);
        BinaryPrimitives.WriteUInt32LittleEndian(header[38..], entry.Metadata.ExternalAttributes);
        BinaryPrimitives.WriteUInt32LittleEndian(header[42..], (uint)Math.Min(entry.Offset, uint.MaxValue));
        output.Write(header);
        output.Write(entry.Name);
        output.Write(extra);
        output.Write(entry.Comment);
    }

    /// <summary>
    /// Builds the extra-field block as tag, 16-bit size, then data, all little-endian; the central
    /// form leaves out access and creation times and the owner data.
    /// </summary>
    private static byte[] Extras(ArchiveZipMetadata metadata, bool central, long[] zip64)
    {
        using var stage = new MemoryStream();
        using var writer = new BinaryWriter(stage);
        if (zip64.Length > 0)
        {
            writer.Write((ushort)0x0001);
            // Each Zip64 value takes 8 bytes, so one value gives size 8 and three give 24.
            writer.Write((ushort)(8 * zip64.Length));
            foreach (var value in zip64) writer.Write(value);
        }

        if (metadata.TimeFlags != 0)
        {
            // Each stored time takes 4 bytes; locally TimeFlags 3 gives two times and size 9,
            // while centrally only the modified time is kept, giving size 5.
            var count = central
                ? (metadata.TimeFlags & 1) == 0 ? 0 : 1
                : BitOperations.PopCount((uint)metadata.TimeFlags);
            writer.Write((ushort)0x5455);
            writer.Write((ushort)(1 + 4 * count));
            writer.Write(metadata.TimeFlags);
            if ((metadata.TimeFlags & 1) != 0) writer.Write(metadata.Modified);
            if (!central && (metadata.TimeFlags & 2) != 0) writer.Write(metadata.Accessed);
            if (!central && (metadata.TimeFlags & 4) != 0) writer.Write(metadata.Created);
        }

        if (metadata.Ntfs is { } times)
        {
            // The NTFS field is 4 reserved zero bytes plus one attribute with tag 1 and 24 bytes
            // of times, 32 bytes in all, with times written as modified, accessed, created.
            writer.Write((ushort)0x000A);
            writer.Write((ushort)32);
            writer.Write(0u);
            writer.Write((ushort)0x0001);
            writer.Write((ushort)24);
            writer.Write(times.Modified);
            writer.Write(times.Accessed);
            writer.Write(times.Created);
        }

        if (metadata.Owner is { } owner)
        {
            writer.Write((ushort)0x7875);
            // The central header keeps this tag with an empty body; the IDs appear only in the
            // local header.
            if (central)
            {
                writer.Write((ushort)0);
            }
            else
            {
                // One version byte and two size bytes plus the IDs; with 4-byte IDs the size is
                // 11, and each ID is written low byte first.
                writer.Write((ushort)(3 + owner.UidSize + owner.GidSize));
                writer.Write((byte)1);
                writer.Write(owner.UidSize);
                for (var i = 0; i < owner.UidSize; i++) writer.Write((byte)(owner.Uid >> (8 * i)));
                writer.Write(owner.GidSize);
                for (var i = 0; i < owner.GidSize; i++) writer.Write((byte)(owner.Gid >> (8 * i)));
            }
        }

        writer.Flush();
        // The whole block must fit the 16-bit extra-length field in the header.
        if (stage.Length > ushort.MaxValue) throw ArchiveZipMetadata.Unsupported();
        return stage.ToArray();
    }

    /// <summary>
    /// Disposes the input in every case and passes only when the expected length is zero and the
    /// stream yields no byte; a nonzero expected length throws without reading.
    /// </summary>
    private static void Confirm(Stream input, ArchiveTransformInput expected, byte[] buffer, CancellationToken ct)
    {
        using (input)
        {
            ct.ThrowIfCancellationRequested();
            if (expected.Length != 0 || input.Read(buffer, 0, 1) != 0) throw Changed();
        }
    }

    /// <summary>
    /// Accepts only printable ASCII from 32 to 126, and in comments also tab, line feed and
    /// carriage return; an empty span passes.
    /// </summary>
    private static bool Plain(ReadOnlySpan<byte> bytes, bool comment)
    {
        foreach (var value in bytes)
            if (value is < 32 or > 126 && !(comment && value is 9 or 10 or 13))
                return false;
        return true;
    }

    private static ArchiveWriteException Invalid(string message) =>
        new(ArchiveWriteReason.InvalidRequest, message);

    private static ArchiveWriteException Changed() =>
        new(ArchiveWriteReason.SourceChanged, "The reviewed ZIP or a captured input changed during the rebuild.");
}
