/*
 * Decodes MSZIP blocks one at a time, each a "CK" mark followed by Deflate data that may refer
 * back into earlier output. Before each block, the saved history of up to 32 KiB is fed to a fresh
 * inflater as a stored Deflate block, so the block's back-references resolve. That extra output is
 * cut off afterwards. Reset clears the history before an unrelated stream.
 */
namespace LanteZo.Archives.Writing;

using System.Buffers.Binary;
using SharpCompress.Compressors.Deflate;
using LanteZo.Stubs.SharpCompress.Deflate;

/// <summary>One-span MSZIP decoder: CK block headers, a reused Deflate
/// inflater, and the 32 KiB history carried over between blocks.</summary>
internal sealed class CabMszipDecoder
{
    /// <summary>
    /// 5-byte stored header, 32768 history bytes and at most 65533 payload bytes after the mark: 5
    /// + 32768 + 65533 = 98306.
    /// </summary>
    internal const int ScratchBytes = 98306;
    private readonly byte[] history = new byte[32768];
    private readonly byte[] scratch = new byte[ScratchBytes];
    /// <summary>
    /// Room for up to 32768 history bytes, 32768 block bytes and one guard byte.
    /// </summary>
    private readonly byte[] inflated = new byte[65537];
    private readonly ZlibCodec codec = new();
    private int historyLength;

    /// <summary>Compressed bytes consumed by the last block, including CK.</summary>
    internal int LastConsumed { get; private set; }

    internal void Reset()
    {
        historyLength = 0;
        LastConsumed = 0;
    }

    /// <summary>Inflates one "CK"+Deflate block into <paramref name="output"/>.</summary>
    internal void DecodeBlock(ReadOnlySpan<byte> payload, Span<byte> output)
    {
        if (!payload.StartsWith("CK"u8))
            throw new InvalidDataException("The cabinet's MSZIP data is damaged: a block does not start with its \"CK\" mark.");
        if (payload.Length > 65535 || output.Length is < 1 or > 32768)
            throw Invalid();

        int inputOffset = 0;
        if (historyLength > 0)
        {
            // A stored, non-final block: header byte 0, LEN and its ones' complement NLEN (both
            // little-endian), then the history, which the inflater copies to its window and
            // output.
            scratch[0] = 0;
            BinaryPrimitives.WriteUInt16LittleEndian(scratch.AsSpan(1), (ushort)historyLength);
            BinaryPrimitives.WriteUInt16LittleEndian(scratch.AsSpan(3), (ushort)~historyLength);
            history.AsSpan(0, historyLength).CopyTo(scratch.AsSpan(5));
            inputOffset = 5 + historyLength;
        }

        payload[2..].CopyTo(scratch.AsSpan(inputOffset));
        int outputEnd = historyLength + output.Length;
        try
        {
            if (codec.InitializeInflate(false) != ZlibConstants.Z_OK)
                throw Invalid();
            codec.InputBuffer = scratch;
            codec.NextIn = 0;
            codec.AvailableBytesIn = inputOffset + payload.Length - 2;
            codec.OutputBuffer = inflated;
            codec.NextOut = 0; // start reuse at offset 0 instead of memset'ing 64 KiB
            codec.AvailableBytesOut = outputEnd + 1; // one guard byte for Z_BUF_ERROR
            // A round that moves no bytes means "no progress", not "more input".
            while (true)
            {
                long inBefore = codec.TotalBytesIn;
                long outBefore = codec.TotalBytesOut;
                int status = codec.Inflate(FlushType.None);
                if (status == ZlibConstants.Z_STREAM_END)
                    break;
                // An error status, output past outputEnd (only reachable through the guard byte)
                // or a round that moves nothing marks the block as damaged.
                if (status is not (ZlibConstants.Z_OK or ZlibConstants.Z_BUF_ERROR) ||
                    codec.TotalBytesOut > outputEnd ||
                    (codec.TotalBytesIn, codec.TotalBytesOut) == (inBefore, outBefore))
                {
                    throw Invalid();
                }
            }
            // The block must fill output exactly and consume the whole history prefix;
            // LastConsumed then counts only the block's own Deflate bytes plus the 2-byte mark.
            if (codec.TotalBytesOut != outputEnd || codec.TotalBytesIn < inputOffset)
                throw Invalid();
            LastConsumed = 2 + (int)(codec.TotalBytesIn - inputOffset);
        }
        catch (ZlibException error)
        {
            throw Invalid(error);
        }
        finally
        {
            // The inflater is set up again on every call, so its state is released each time, even
            // on failure.
            if (codec.istate is not null)
                codec.EndInflate();
        }

        inflated.AsSpan(historyLength, output.Length).CopyTo(output);
        // Keeps the last 32 KiB of history plus output: with 32768 history bytes and 1000 new
        // bytes, outputEnd is 33768, so bytes 1000..33767 are kept.
        historyLength = Math.Min(history.Length, outputEnd);
        inflated.AsSpan(outputEnd - historyLength, historyLength).CopyTo(history);
    }

    private static InvalidDataException Invalid(Exception? error = null)
        => new("The cabinet's MSZIP data is damaged.", error);
}
