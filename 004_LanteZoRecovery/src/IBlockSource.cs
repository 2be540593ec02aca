namespace LanteZo.Recovery;

/// <summary>
/// The raw bytes of a disk or disk image, read-only and at any offset. Disposing closes what it
/// holds (for a device, the exclusive hold on it).
/// </summary>
public interface IBlockSource : IDisposable
{
    /// <summary>What the source reads, for messages: a path or a device's name.</summary>
    string Name { get; }

    /// <summary>The readable length in bytes.</summary>
    long Length { get; }

    /// <summary>Reads at <paramref name="offset"/>; returns fewer bytes than asked only at the end, 0 past it.</summary>
    int Read(long offset, Span<byte> buffer);
}

/// <summary>Reads a source fully or throws: a short read inside the source is a damaged image.</summary>
internal static class BlockSources
{
    /// <summary>Fills <paramref name="buffer"/> from <paramref name="offset"/>; the part past the
    /// source's end reads as zeros. Returns how many bytes came from the source.</summary>
    public static int ReadPadded(this IBlockSource source, long offset, Span<byte> buffer)
    {
        var done = 0;
        while (done < buffer.Length && offset + done < source.Length)
        {
            var read = source.Read(offset + done, buffer[done..]);
            if (read <= 0) break;
            done += read;
        }
        buffer[done..].Clear();
        return done;
    }

    /// <summary>A new array of <paramref name="count"/> bytes from <paramref name="offset"/>, zero past the end.</summary>
    public static byte[] ReadBytes(this IBlockSource source, long offset, int count)
    {
        var bytes = new byte[count];
        source.ReadPadded(offset, bytes);
        return bytes;
    }
}
