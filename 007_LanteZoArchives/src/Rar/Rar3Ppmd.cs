using System;
using System.IO;
using LanteZo.Stubs.SharpCompress.PPMd;

namespace LanteZo.Archives.Rar;

/// <summary>RAR 3.x's PPMd-H model.</summary>
/// <remarks>
/// The model and its suballocator are PpmdModelH's; this class turns the exceptions that
/// corrupt data can drive them into into <see cref="RarData.Corrupt(string)"/>.
/// The model is initialised here from the block header's size and order.
/// </remarks>
internal sealed class Rar3Ppmd
{
    /// <summary>
    /// One model serves every block and member. _ready says whether it holds a state that a
    /// continuing block may use.
    /// </summary>
    private readonly PpmdModelH<RarPpmdRangeDecoder> _model = new();
    private bool _ready;

    /// <param name="reset">False continues the previous model, in which case the model
    /// parameters are not used.</param>
    public void StartBlock(RarBitReader input, bool reset, int maxOrder, int megabytes)
    {
        // The range decoder restarts on every block, whether or not the model is reset.
        _model.Coder.Start(input);
        if (!reset)
        {
            if (!_ready) throw RarData.Corrupt("a PPMd block continues a model that was never set up");
            return;
        }

        // Cleared before the checks, so a block whose parameters fail leaves no model for a later
        // block to continue.
        _ready = false;
        if (maxOrder < 2) throw RarData.Corrupt("PPMd model order");
        // 1 to 256 MB. The shift is done in long, and 256 << 20 still fits the int that Init
        // takes.
        if (megabytes < 1 || (long)megabytes << 20 > (256L << 20)) throw RarData.Corrupt("PPMd model size");
        _model.Init(maxOrder, megabytes << 20);
        _ready = true;
    }

    /// <summary>Forget the model, so the next block that appears without one is corrupt.</summary>
    public void Forget() => _ready = false;

    public byte DecodeByte()
    {
        int symbol;
        try
        {
            symbol = _model.DecodeSymbol();
        }
        catch (IndexOutOfRangeException)
        {
            throw RarData.Corrupt("PPMd model");
        }
        catch (InvalidDataException e) when (!RarData.IsDamage(e))
        {
            throw RarData.Corrupt(e.Message); // RarData's own damage passes through unchanged
        }

        if (symbol < 0) throw RarData.Corrupt("PPMd data");
        return (byte)symbol;
    }
}

/// <summary>PPMd's range decoder, reading this archive's byte-aligned input.</summary>
internal struct RarPpmdRangeDecoder : IPpmdRangeDecoder
{
    private const uint RangeTop = 1 << 24;
    private const uint RangeBottom = 1 << 15;

    private RarBitReader _input;
    private uint _code, _low, _range;

    public void Start(RarBitReader input)
    {
        _input = input;
        _low = 0;
        _range = uint.MaxValue;
        // Four bytes fill all 32 bits, so the previous block's code does not carry in.
        for (int i = 0; i < 4; i++) _code = (_code << 8) | _input.ReadByte();
    }

    public uint GetThreshold(uint total)
    {
        // A zero total, or a range divided down to zero, would otherwise cause a division by zero.
        // Both are reported as corrupt data.
        if (total == 0) throw RarData.Corrupt("PPMd data");
        _range /= total;
        if (_range == 0) throw RarData.Corrupt("PPMd data");
        return (_code - _low) / _range;
    }

    public void Decode(uint start, uint size)
    {
        _low += _range * start;
        _range *= size;

        while (true)
        {
            // Bytes are shifted in while the top byte of low and low + range agree, or while the
            // range has fallen below 2^15.
            if ((_low ^ (_low + _range)) >= RangeTop)
            {
                if (_range >= RangeBottom) return;
                // RAR's underflow guard: cut the range back to the next boundary
                _range = unchecked(0 - _low) & (RangeBottom - 1);
            }

            _code = unchecked(_code << 8) | _input.ReadByte();
            _range <<= 8;
            _low <<= 8;
        }
    }

    public uint DecodeBit(uint size0, int totalBits)
    {
        uint total = 1u << totalBits;
        if (GetThreshold(total) < size0)
        {
            Decode(0, size0);
            return 0;
        }
        Decode(size0, total - size0);
        return 1;
    }
}
