using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Recovery;

/// <summary>
/// A raw disk image file (.img, .dd, .bin, .raw, .ima, .001) or a fixed VHD, opened read-only and
/// shared for reading. A fixed VHD's 512-byte footer is left out of <see cref="Length"/>; a dynamic
/// or differencing VHD is refused, because its sectors are not where a raw reader looks.
/// </summary>
public sealed class ImageFileSource : IBlockSource
{
    private const int VhdFooter = 512;
    private readonly SafeFileHandle _handle;

    public ImageFileSource(string path)
    {
        Name = path;
        _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            var length = RandomAccess.GetLength(_handle);
            Length = length;
            if (length >= VhdFooter && Path.GetExtension(path).Equals(".vhd", StringComparison.OrdinalIgnoreCase))
            {
                var footer = new byte[VhdFooter];
                RandomAccess.Read(_handle, footer, length - VhdFooter);
                if (!footer.AsSpan(0, 8).SequenceEqual("conectix"u8))
                    throw new InvalidDataException("This .vhd file has no VHD footer.");
                // Disk type 2 is a fixed disk: the sectors lie in order before the footer.
                if (BinaryPrimitives.ReadUInt32BigEndian(footer.AsSpan(60)) != 2)
                    throw new InvalidDataException("Only a fixed-size VHD can be read; this one is dynamic or differencing.");
                Length = length - VhdFooter;
            }
        }
        catch
        {
            _handle.Dispose();
            throw;
        }
    }

    public string Name { get; }

    public long Length { get; }

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset >= Length) return 0;
        if (buffer.Length > Length - offset) buffer = buffer[..(int)(Length - offset)];
        return RandomAccess.Read(_handle, buffer, offset);
    }

    public void Dispose() => _handle.Dispose();
}
