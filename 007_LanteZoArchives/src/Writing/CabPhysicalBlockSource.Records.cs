namespace LanteZo.Archives.Writing;

using System.Buffers.Binary;

internal sealed partial class CabPhysicalBlockSource
{
    /// <summary>
    /// Reads the folder's next CFDATA record into payload: its 8-byte header (checksum, packed and
    /// plain sizes), the per-block reserve, then the packed bytes. False once the folder's declared
    /// block count has been read. A record that runs past the folder's end or the payload is a size
    /// error. A zero checksum means none was stored; any other is compared with the record's own.
    /// </summary>
    public bool TryNext(Span<byte> payload, out int cbData, out int cbUncomp, out CabBlockCheck check)
    {
        cbData = cbUncomp = 0;
        check = CabBlockCheck.NotSupplied;
        if (AtEnd) return false;
        int head = 8 + dataReserve;
        if (at < 0 || head > end - at) throw SizeError();
        Span<byte> header = stackalloc byte[8];
        source.ReadExactly(at, header);
        uint stored = BinaryPrimitives.ReadUInt32LittleEndian(header);
        int packed = BinaryPrimitives.ReadUInt16LittleEndian(header[4..]);
        int plain = BinaryPrimitives.ReadUInt16LittleEndian(header[6..]);
        if (packed > payload.Length || packed > end - at - head) throw SizeError();
        beforeRecord?.Invoke(plainAt, plain, at - folder.CoffCabStart, head + packed);
        var data = payload[..packed];
        source.ReadExactly(at + head, data);
        if (stored != 0)
        {
            uint computed = CabBlockChecksum.Compute(header[4..8], CabBlockChecksum.Compute(data, 0));
            check = computed == stored ? CabBlockCheck.Matches : CabBlockCheck.Mismatch;
        }
        at += head + packed;
        plainAt += plain;
        blocks++;
        cbData = packed;
        cbUncomp = plain;
        return true;
    }

    private InvalidDataException SizeError() =>
        sizeOverflow?.Invoke() ?? new InvalidDataException("A data block of this cabinet does not fit its folder.");
}
