using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// One data stream of a held EFS item, as FileStreamInfo reports it.
/// </summary>
/// <param name="NativeName">The stream's name as Windows spells it: "::$DATA" for the unnamed stream.</param>
/// <param name="Sparse">Whether the stream belongs to a sparse file, so its allocation tells its holes.</param>
internal sealed record WindowsEfsStream(string NativeName, long Length, long Allocation, bool Sparse);

/// <summary>Reads the streams of a held EFS item and compares their sparse layouts across a call.</summary>
internal static partial class WindowsEfsStreams
{
    /// <summary>
    /// The data streams of the held item, in the order Windows lists them. The handle must still be the
    /// object of <paramref name="identity"/>.
    /// </summary>
    /// <param name="sparseLayouts">Whether sparse files record their allocation as part of the layout.</param>
    internal static unsafe ImmutableArray<WindowsEfsStream> Read(SafeFileHandle file, StorageObjectIdentity identity,
        bool isDirectory, CancellationToken ct, bool sparseLayouts = true)
    {
        ct.ThrowIfCancellationRequested();
        Span<byte> basic = stackalloc byte[40], id = stackalloc byte[24];
        Query(file, 0 /* FileBasicInfo */, basic);
        Query(file, 18 /* FileIdInfo */, id);
        if (BinaryPrimitives.ReadUInt64LittleEndian(id) != identity.Volume || Convert.ToHexString(id[8..]) != identity.ObjectId)
            throw WindowsStorageTransforms.Changed("efs-stream-identity", "The held EFS item changed while its streams were read.");
        bool directory = (BinaryPrimitives.ReadUInt32LittleEndian(basic[32..]) & 0x10u) != 0;
        if (directory != isDirectory)
            throw WindowsStorageTransforms.Changed("kind-inconsistent", "The held EFS item changed kind while its streams were read.");
        bool sparse = sparseLayouts && (BinaryPrimitives.ReadUInt32LittleEndian(basic[32..]) & 0x200u) != 0;
        for (int size = 64 * 1024; ; size *= 2)
        {
            var buffer = new byte[size];
            bool ok;
            fixed (byte* output = buffer)
                ok = GetFileInformationByHandleEx(file, 7 /* FileStreamInfo */, output, (uint)buffer.Length);
            int error = ok ? 0 : Marshal.GetLastPInvokeError();
            // A folder without named streams has no entries at all.
            if (error == 38 /* ERROR_HANDLE_EOF */) return ImmutableArray<WindowsEfsStream>.Empty;
            if (error == 234 /* ERROR_MORE_DATA */ && size < 16 * 1024 * 1024) continue;
            if (!ok) throw WindowsStorageTransforms.NativeFailure(error, "Read the EFS item's streams");
            ct.ThrowIfCancellationRequested();
            return Parse(buffer, sparse);
        }
    }

    /// <summary>FILE_STREAM_INFO records: next offset, name length, size, allocation, name.</summary>
    private static ImmutableArray<WindowsEfsStream> Parse(ReadOnlySpan<byte> bytes, bool sparse)
    {
        var streams = ImmutableArray.CreateBuilder<WindowsEfsStream>();
        for (int at = 0; ;)
        {
            var entry = bytes[at..];
            if (entry.Length < 24) throw new IOException("The stream list is truncated.");
            uint next = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            int nameLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
            if (nameLength < 0 || (nameLength & 1) != 0 || nameLength > entry.Length - 24)
                throw new IOException("The stream list holds an invalid name.");
            streams.Add(new WindowsEfsStream(Encoding.Unicode.GetString(entry.Slice(24, nameLength)),
                BinaryPrimitives.ReadInt64LittleEndian(entry[8..]), BinaryPrimitives.ReadInt64LittleEndian(entry[16..]), sparse));
            if (next == 0) return streams.ToImmutable();
            if (next < 24 || next > entry.Length) throw new IOException("The stream list holds an invalid offset.");
            at += (int)next;
        }
    }

    /// <summary>
    /// Whether two reads show the same streams with the same lengths, and every sparse stream the same
    /// allocation (so no hole was filled or opened).
    /// </summary>
    internal static bool SameSparseLayouts(ImmutableArray<WindowsEfsStream> first, ImmutableArray<WindowsEfsStream> second)
    {
        if (first.Length != second.Length) return false;
        for (int i = 0; i < first.Length; i++)
        {
            var (a, b) = (first[i], second[i]);
            if (a.NativeName != b.NativeName || a.Length != b.Length || a.Sparse != b.Sparse ||
                (a.Sparse && a.Allocation != b.Allocation))
                return false;
        }
        return true;
    }

    private static unsafe void Query(SafeFileHandle file, int infoClass, Span<byte> output)
    {
        output.Clear();
        fixed (byte* buffer = output)
            if (!GetFileInformationByHandleEx(file, infoClass, buffer, (uint)output.Length))
                throw WindowsStorageTransforms.NativeFailure(Marshal.GetLastPInvokeError(), "Read the held EFS item");
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, byte* buffer, uint length);
}
