using System.Buffers.Binary;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Writing;

internal sealed partial class CabArchiveWriter
{
    /// <summary>
    /// Writes one newly encoded CFDATA record into the active folder: its checksum, packed and
    /// plain sizes, the cabinet's per-block reserve (zeros) and the packed bytes.
    /// </summary>
    internal void WriteBlock(ReadOnlySpan<byte> data, int plainBytes)
    {
        int folder = Active();
        if (data.Length < 1 || data.Length > CabFormat.FdiBlockLimit(folders[folder].TypeCompress))
            throw new InvalidOperationException("The CAB block has an invalid length.");
        int head = 8 + header.CbCFData;
        byte[] record = new byte[head + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(4), (ushort)data.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(6), checked((ushort)plainBytes));
        data.CopyTo(record.AsSpan(head));
        uint checksum = CabBlockChecksum.Compute(record.AsSpan(4, 4), CabBlockChecksum.Compute(data, 0));
        BinaryPrimitives.WriteUInt32LittleEndian(record, checksum);
        WriteRecord(record, plainBytes);
    }
}
