using System.Runtime.ExceptionServices;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Writing;

// Decompresses one folder's data blocks for whoever asks for it, and only as much as they ask: a
// caller that wants one member at a time keeps the compressor's carry between calls rather than
// unpacking the rest of the folder for it. One value, one folder, one pass front to back; not
// thread-safe. Each block reports how much of the image it made and how much of the cabinet it
// took, because raw member data (and a LZX preprocessed region) is paced in stored bytes rather
// than in blocks; nothing in here takes a member offset.
internal sealed class CabFolderDecoder : IDisposable
{
    private readonly int _folderNumber;
    private readonly ICabBlockSource _source;
    private readonly bool _reserveHint;
    private readonly byte[] _payload;
    private readonly CabMszipDecoder? _mszip;
    private readonly CabLzxDecoder? _lzx;
    private readonly bool _walkOnly;
    private readonly CabDecoderSet? _reuse;
    private ExceptionDispatchInfo? _failure;
    private bool _ended;
    private bool _disposed;

    // The folder's declared scheme, checked as it opens: Quantum anywhere, and LZX at a window this
    // reader does not know, are refused.
    internal CabFolderDecoder(ushort compression, ICabBlockSource source, int folderNumber,
        bool reserveHint = false, CabDecoderSet? reuse = null)
        : this(source, folderNumber, reserveHint, false, reuse, CheckMethod(compression))
    {
        // CheckMethod has already run as an argument to the chained constructor, so a refused
        // scheme throws before this value takes the shared set from its owner. Stored leaves both
        // decoders null, which ReadBlock treats as a plain copy.
        switch (CabFormat.Method(compression))
        {
            case 1: _mszip = reuse?.Mszip() ?? new CabMszipDecoder(); break;
            case 3: _lzx = reuse?.Lzx(CabFormat.Window(compression)) ?? new CabLzxDecoder(CabFormat.Window(compression)); break;
        }
    }

    private CabFolderDecoder(ICabBlockSource source, int folderNumber, bool reserveHint, bool walkOnly,
        CabDecoderSet? reuse = null, int checkedMethod = -1)
    {
        _source = source;
        _folderNumber = folderNumber;
        _reserveHint = reserveHint;
        _walkOnly = walkOnly;
        _reuse = reuse;
        // A shared set of decoders and buffer answers to the last decoder that took it, so an older
        // one cannot read through it once the next folder has.
        if (reuse != null)
        {
            reuse.Owner = this;
        }
        // Sized to the largest stored block; a block that TryNext reports as larger is refused
        // before any of this buffer is decoded.
        _payload = reuse?.Payload ?? new byte[CabFormat.MaximumBlockBytes];
    }

    // One walk over the folder, reading and reporting each block's figures and nothing more.
    internal static CabFolderDecoder Walk(ICabBlockSource source, int folderNumber, CabDecoderSet? reuse = null)
        => new(source, folderNumber, false, true, reuse);

    // The LZX window sizes a cabinet may declare, in bits.
    internal const int MaximumLzxWindowBits = 21;
    internal const int MinimumLzxWindowBits = 15;

    // The method code of a scheme this reader decodes: stored, MSZIP, or LZX at a window it knows;
    // anything else is refused.
    internal static int CheckMethod(ushort compression)
    {
        var code = CabFormat.Method(compression);
        switch (code)
        {
            case CabFormat.MethodStored:
            case CabFormat.MethodMszip:
                return code;
            case CabFormat.MethodQuantum:
                // Quantum at a window it may be written at is named as such; any other is refused
                // as an unknown method.
                if (CabFormat.Window(compression) is >= 10 and <= 21)
                {
                    throw new InvalidDataException(
                        "This file is compressed with Quantum, which this version of LanteZo does not read.");
                }
                break;
            case CabFormat.MethodLzx:
                var window = CabFormat.Window(compression);
                if (window is >= MinimumLzxWindowBits and <= MaximumLzxWindowBits)
                {
                    return code;
                }
                break;
        }
        throw new InvalidDataException(CabTexts.UnsupportedMethod(CabTexts.Method(compression, true)));
    }

    // The running totals a caller pieces its own back together from, the last block's own figures,
    // and the number of blocks decoded so far. The totals let a caller place a member's own data
    // without holding the folder: a raw member begins where a block group ends.
    internal long Produced { get; private set; }
    internal long Consumed { get; private set; }
    internal int LastConsumed { get; private set; }
    internal int LastPayloadLength { get; private set; }
    internal bool PadPending => _lzx?.PadPending ?? false;
    // The number of blocks read so far that carried no checksum.
    internal int BlocksWithoutChecksum { get; private set; }
    internal int Blocks { get; private set; }

    // Decodes the next block into output and returns how many bytes it made, or zero at the end of
    // the folder. The output must hold the block's image (at most 32768 bytes). A failure is
    // rethrown by every later call.
    internal int ReadBlock(Span<byte> output)
    {
        // A decoder whose shared set has since been taken by another counts as disposed, because
        // the buffer and decoders now carry the other folder's state.
        ObjectDisposedException.ThrowIf(_disposed || _reuse is not null && !ReferenceEquals(_reuse.Owner, this), this);
        // Any earlier failure is thrown again with its original stack, including a too-short
        // output. The decoders may stand partway through a block, so no later block can follow on
        // from them.
        _failure?.Throw();
        if (_ended)
        {
            return 0;
        }
        try
        {
            if (!_source.TryNext(_payload, out var consumed, out var produced, out var check))
            {
                try
                {
                    _lzx?.FinishFolder();   // a folder must not end in the middle of an LZX block
                }
                catch (InvalidDataException ex) when (HasReserveHint)
                {
                    throw WithReserve(ex.Message, ex);
                }
                // Set only once FinishFolder has passed, so an LZX folder that is cut short ends
                // in a captured failure, not a clean end.
                _ended = true;
                return 0;
            }
            // One-based number of the block being read, for messages; Blocks counts only the
            // blocks that passed.
            var block = Blocks + 1;
            if (consumed is < 1 or > CabFormat.MaximumBlockBytes)
            {
                throw new InvalidDataException(CabTexts.BlockError(block, _folderNumber));
            }
            if (check == CabBlockCheck.Mismatch)
            {
                // The checksum the block bore is not its own: either the bytes of the block were
                // changed, or the size the block records is not the one its data was taken over.
                // A cabinet with reserved areas may hold an encryption tool's ciphertext instead, so
                // the message there says so.
                throw WithReserve(CabTexts.DataError(block, _folderNumber));
            }
            // A walk has no decoders, so the stored rule that a block makes exactly what it took
            // cannot apply to it.
            if (produced is < 1 or > CabFormat.MaximumFrameBytes
                || (!_walkOnly && _mszip is null && _lzx is null && consumed != produced))
            {
                throw new InvalidDataException(CabTexts.BlockError(block, _folderNumber));
            }
            if (_walkOnly)
            {
                // Only the totals and the block count above are taken; nothing is written to output.
                Produced += produced;
                Consumed += consumed;
                // With nothing decoded, the payload length is also the number of bytes taken.
                LastConsumed = LastPayloadLength = consumed;
                Blocks++;
                if (check == CabBlockCheck.NotSupplied)
                {
                    BlocksWithoutChecksum++;
                }
                // Returns the image size although output is untouched, so a caller can total a
                // walk the same way it totals a decode.
                return produced;
            }

            // This is a caller's error, not damaged data, so it carries no reserve note. It is
            // still captured below like any other failure.
            if (output.Length < produced)
            {
                throw new ArgumentException("The CAB frame destination is too short.", nameof(output));
            }
            var message = output[..produced];
            var wire = _payload.AsSpan(0, consumed);
            try
            {
                if (_mszip is not null)
                {
                    _mszip.DecodeBlock(wire, message);
                }
                else if (_lzx is not null)
                {
                    _lzx.DecodeBlock(wire, message);
                }
                else
                {
                    wire.CopyTo(message);
                }
            }
            catch (InvalidDataException ex) when (HasReserveHint)
            {
                throw WithReserve(ex.Message, ex);
            }
            // Both totals include this block before the ratio test, and Consumed is at least 1 by
            // then. For example, 70,000,000 bytes made from 60,000 taken is a ratio of 1166, and
            // the folder stops.
            Produced += produced;
            Consumed += consumed;
            // A folder that has made more than 64 MiB at over a thousand times the bytes it took is
            // stopped as a decompression bomb.
            if (Produced > 67108864L && Produced / Consumed > 1000L)
            {
                throw new InvalidDataException("The member exceeds the expansion-ratio limit (possible decompression bomb); extraction was stopped.");
            }
            LastPayloadLength = consumed;
            // The compressor's own count of the bytes its syntax used, which may fall short of the
            // payload; stored data takes the whole payload.
            LastConsumed = _mszip?.LastConsumed ?? _lzx?.LastConsumed ?? consumed;
            Blocks++;
            if (check == CabBlockCheck.NotSupplied)
            {
                BlocksWithoutChecksum++;
            }
            return produced;
        }
        catch (Exception ex)
        {
            _failure = ExceptionDispatchInfo.Capture(ex);
            throw;
        }
    }

    public void Dispose() => _disposed = true;

    // Whether this folder is one a cabinet writes with a reserved area (the part an encryption tool
    // uses): either the caller's hint or the block source's own finding.
    private bool HasReserveHint => _reserveHint || _source.UsesUnsignedReserve;

    // The message, with a note that the data may be encrypted rather than damaged when the cabinet
    // has reserved areas.
    private InvalidDataException WithReserve(string message, Exception? inner = null)
        => new(HasReserveHint
            ? message + " This cabinet also has reserved areas, which some programs use to encrypt a cabinet. If it is encrypted, the data is not damaged, but LanteZo cannot read it."
            : message, inner);
}
