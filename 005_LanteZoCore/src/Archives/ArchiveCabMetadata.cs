/*
 * Serializes one member's attributes, date, time and raw name bytes into a versioned record, then
 * decodes it back while checking the name. Little-endian fields follow version byte 1: attribs at
 * 1, date at 3, time at 5, name length at 7, name from 9.
 */
using System.Buffers.Binary;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Core.Archives;

/// <summary>Exact bounded/versioned metadata carried by one manifest file tuple.</summary>
public static class ArchiveCabMetadata
{
    private const byte Version      = 1;

    /// <summary>Serialize v1 metadata: version, attribs, date, time, raw name length, name.</summary>
    public static byte[] Encode(ushort attribs, ushort date, ushort time, ReadOnlySpan<byte> nameBytes)
    {
        // A 1 to 255 byte name without NUL keeps the record between 10 and 264 bytes, the bounds
        // Decode enforces.
        if (nameBytes.Length is < 1 or > 255 || nameBytes.Contains((byte)0))
            throw ArchiveManifestMember.Invalid();
        byte[] result=new byte[9+nameBytes.Length]; result[0]=Version;
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(1), attribs);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(3), date);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(5), time);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(7), (ushort)nameBytes.Length);
        nameBytes.CopyTo(result.AsSpan(9)); return result;
    }

    /// <summary>Decode exact v1 metadata and check it against the member name.</summary>
    public static (ushort Attribs, ushort Date, ushort Time, byte[] NameBytes) Decode(
        ReadOnlySpan<byte> metadata, string memberName)
    {
        if (metadata.Length<10 || metadata[0]!=Version
            || metadata.Length!=9+BinaryPrimitives.ReadUInt16LittleEndian(metadata[7..])
            || metadata.Length>264 || memberName is null)
            throw ArchiveManifestMember.Invalid();
        ushort attribs=BinaryPrimitives.ReadUInt16LittleEndian(metadata[1..]);
        ushort date=BinaryPrimitives.ReadUInt16LittleEndian(metadata[3..]);
        ushort time=BinaryPrimitives.ReadUInt16LittleEndian(metadata[5..]);
        var raw=metadata[9..];
        // The name, decoded with the attributes, must match memberName ordinally without being
        // flagged invalid; a copy of the raw bytes is returned.
        if (raw.Contains((byte)0)
            || !string.Equals(CabNames.Decode(raw,attribs,out bool invalidName,out _),memberName,StringComparison.Ordinal)
            || invalidName)
            throw ArchiveManifestMember.Invalid();
        return (attribs,date,time,raw.ToArray());
    }
}
