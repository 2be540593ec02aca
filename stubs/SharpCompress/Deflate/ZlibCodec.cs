// Stand-in for SharpCompress's ZlibCodec and ZlibConstants, which no served SharpCompress version
// (0.34.2 ... 1.0.0) makes public. Only the inflate members the cabinet MSZIP decoder calls are
// here. The inflating itself is handed on to SharpCompress's public DeflateStream, whose TotalIn
// counts the compressed bytes its inflater consumed.
using SharpCompress.Compressors;
using SharpCompress.Compressors.Deflate;

namespace LanteZo.Stubs.SharpCompress.Deflate;

/// <summary>The status codes <see cref="ZlibCodec"/> returns.</summary>
internal static class ZlibConstants
{
    public const int Z_OK = 0;
    public const int Z_STREAM_END = 1;
    public const int Z_BUF_ERROR = -5;
}

/// <summary>
/// An inflater over caller-owned buffers: the caller sets the input and output windows, then calls
/// <see cref="Inflate"/> until it returns <see cref="ZlibConstants.Z_STREAM_END"/>; the totals tell
/// how many bytes were consumed and produced since <see cref="InitializeInflate"/>.
/// </summary>
internal sealed class ZlibCodec
{
    private DeflateStream? inflater;
    private long consumedBefore;

    public byte[] InputBuffer { get; set; } = [];
    public int NextIn { get; set; }
    public int AvailableBytesIn { get; set; }
    public byte[] OutputBuffer { get; set; } = [];
    public int NextOut { get; set; }
    public int AvailableBytesOut { get; set; }
    public long TotalBytesIn { get; private set; }
    public long TotalBytesOut { get; private set; }

    /// <summary>The inflater's state; null before <see cref="InitializeInflate"/> and after <see cref="EndInflate"/>.</summary>
    public object? istate => inflater;

    /// <summary>
    /// Starts a new inflate. With <paramref name="expectRfc1950Header"/> the input starts with the
    /// two-byte zlib header, which is checked and counted as consumed; otherwise it is raw Deflate.
    /// </summary>
    public int InitializeInflate(bool expectRfc1950Header)
    {
        EndInflate();
        TotalBytesIn = TotalBytesOut = 0;
        consumedBefore = expectRfc1950Header ? 2 : 0;
        return ZlibConstants.Z_OK;
    }

    /// <summary>
    /// Inflates from the input window into the output window. Returns Z_STREAM_END once the final
    /// Deflate block has ended, Z_BUF_ERROR when the output window is full, and Z_OK otherwise.
    /// </summary>
    public int Inflate(FlushType flush)
    {
        if (inflater is null)
        {
            if (consumedBefore == 2)
            {
                if (AvailableBytesIn < 2) return ZlibConstants.Z_BUF_ERROR;
                int header = InputBuffer[NextIn] << 8 | InputBuffer[NextIn + 1];
                if ((InputBuffer[NextIn] & 0x0F) != 8 || header % 31 != 0 || (InputBuffer[NextIn + 1] & 0x20) != 0)
                    throw new ZlibException("The zlib header is not a plain Deflate header.");
                NextIn += 2;
                AvailableBytesIn -= 2;
                TotalBytesIn = 2;
            }
            var source = new MemoryStream(InputBuffer, NextIn, AvailableBytesIn, writable: false);
            inflater = new DeflateStream(source, CompressionMode.Decompress, CompressionLevel.Default, System.Text.Encoding.UTF8);
        }
        if (AvailableBytesOut == 0) return ZlibConstants.Z_BUF_ERROR;
        int produced = inflater.Read(OutputBuffer, NextOut, AvailableBytesOut);
        long consumed = consumedBefore + inflater.TotalIn - TotalBytesIn;
        TotalBytesIn = consumedBefore + inflater.TotalIn;
        NextIn += (int)consumed;
        AvailableBytesIn -= (int)consumed;
        NextOut += produced;
        AvailableBytesOut -= produced;
        TotalBytesOut += produced;
        return produced == 0 ? ZlibConstants.Z_STREAM_END : ZlibConstants.Z_OK;
    }

    /// <summary>Ends the inflate and releases its state.</summary>
    public int EndInflate()
    {
        inflater?.Dispose();
        inflater = null;
        return ZlibConstants.Z_OK;
    }
}
