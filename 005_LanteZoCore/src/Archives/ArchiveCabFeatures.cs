/*
 * Builds and checks a fixed binary record that describes a cabinet's header policy. The record
 * holds a version byte, a signature flag, header fields, a SHA-256 digest of the header reserve
 * and one 10-byte entry per folder. Encode checks the raw reserve, hashes it and passes the digest
 * to EncodeWithReserveDigest, which lays out the bytes and runs Validate on the result before
 * returning it. CarriesSignature and FolderCount also run Validate before reading a field. Every
 * rejection throws the exception returned by ArchiveManifestMember.Invalid().
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Core.Archives;

/// <summary>Exact cabinet policy metadata: header fields, header reserve digest and per-folder entries.</summary>
public static class ArchiveCabFeatures
{
    /// <summary>
    /// Digest of zero-length input; Validate demands it whenever the reserve length is 0, which is
    /// what Encode yields for an empty reserve.
    /// </summary>
    private static readonly byte[] EmptyReserveDigest = SHA256.HashData([]);

    public static byte[] Encode(
        bool carriesSignature, ushort flags, ushort setId, ushort iCabinet,
        ushort cbCFHeader, byte cbCFFolder, byte cbCFData,
        ReadOnlySpan<byte> headerReserve,
        IReadOnlyList<(ushort TypeCompress, ushort NumBlocks, uint CbFolder,
            ushort ReserveSourceFolder)> folders)
    {
        if (headerReserve.Length != cbCFHeader) throw ArchiveManifestMember.Invalid();
        // A signature-carrying cabinet needs exactly 20 reserve bytes, with bytes 12 to 19 all
        // zero; the first 12 bytes may hold anything.
        if (carriesSignature && (headerReserve.Length != 20
            || headerReserve[12..20].IndexOfAnyExcept((byte)0) >= 0))
            throw ArchiveManifestMember.Invalid();
        return EncodeWithReserveDigest(
            carriesSignature, flags, setId, iCabinet, cbCFHeader,
            cbCFFolder, cbCFData, SHA256.HashData(headerReserve), folders);
    }

    internal static byte[] EncodeWithReserveDigest(
        bool carriesSignature, ushort flags, ushort setId, ushort iCabinet,
        ushort cbCFHeader, byte cbCFFolder, byte cbCFData, ReadOnlySpan<byte> headerReserveSha256,
        IReadOnlyList<(ushort TypeCompress, ushort NumBlocks, uint CbFolder,
            ushort ReserveSourceFolder)> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        if (headerReserveSha256.Length != 32 || folders.Count > 1024)
            throw ArchiveManifestMember.Invalid();
        // Layout: version at 0, signature flag at 1, flags at 2, setId at 4, iCabinet at 6,
        // cbCFHeader at 8, folder and data reserve sizes at 10 and 11, digest at 12–43, folder
        // count at 44, then 10 bytes per folder; three folders give 76 bytes.
        byte[] result = new byte[46 + 10*folders.Count];
        result[0] = 1; result[1] = (byte)(carriesSignature ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(2), flags);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(4), setId);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(6), iCabinet);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(8), cbCFHeader);
        result[10]=cbCFFolder; result[11]=cbCFData;
        headerReserveSha256.CopyTo(result.AsSpan(12));
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(44), (ushort)folders.Count);
        for (int i=0;i<folders.Count;i++)
        {
            var f = folders[i]; var span=result.AsSpan(46+10*i,10);
            BinaryPrimitives.WriteUInt16LittleEndian(span, f.TypeCompress);
            BinaryPrimitives.WriteUInt16LittleEndian(span[2..], f.NumBlocks);
            BinaryPrimitives.WriteUInt32LittleEndian(span[4..], f.CbFolder);
            BinaryPrimitives.WriteUInt16LittleEndian(span[8..], f.ReserveSourceFolder);
        }
        // Validating the output gives callers that pass a digest directly the same checks as
        // Encode.
        Validate(result);
        return result;
    }

    /// <summary>Validate schema and optionally the expected member count.</summary>
    public static void Validate(ReadOnlySpan<byte> features,
        int? memberCount = null)
    {
        // The length must equal 46 plus 10 per folder exactly, the count is capped at 1024, and a
        // supplied memberCount must lie in 0..65535.
        if (features.Length < 46 || features[0] != 1 || (features[1] & ~1) != 0
            || features.Length != 46 + 10*(int)BinaryPrimitives.ReadUInt16LittleEndian(features[44..])
            || BinaryPrimitives.ReadUInt16LittleEndian(features[44..]) > 1024
            || memberCount is < 0 or > 65535)
            throw ArchiveManifestMember.Invalid();
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(features[2..]);
        ushort reserveLength = BinaryPrimitives.ReadUInt16LittleEndian(features[8..]);
        byte folderReserve = features[10]; byte dataReserve = features[11];
        // Only flags 0 and 4 are accepted. Flags 0 needs all three reserve sizes at zero. A
        // signature needs flags 4, a 20-byte header reserve and zero folder and data reserves.
        if (flags is not (0 or 4)
            || (flags == 0 && (reserveLength != 0 || folderReserve != 0 || dataReserve != 0))
            || reserveLength > 60000
            || (features[1] == 1 && (flags != 4 || reserveLength != 20 || folderReserve != 0 || dataReserve != 0))
            || (reserveLength == 0 && !features[12..44].SequenceEqual(EmptyReserveDigest)))
            throw ArchiveManifestMember.Invalid();
        int total = 0;
        for (int i=0;i<BinaryPrimitives.ReadUInt16LittleEndian(features[44..]);i++)
        {
            var span=features.Slice(46+10*i,10);
            ushort compression = BinaryPrimitives.ReadUInt16LittleEndian(span);
            int blocks=BinaryPrimitives.ReadUInt16LittleEndian(span[2..]);
            uint folderBytes=BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
            ushort sourceReserve=BinaryPrimitives.ReadUInt16LittleEndian(span[8..]);
            // Sums ReserveSourceFolder over all folders, rejecting totals above 65535; the sum is
            // compared with memberCount at the end.
            total=checked(total+sourceReserve);
            // Blocks must equal folderBytes divided by 32768, rounded up: 32769 bytes gives
            // (32769+32767)/32768 = 2, and 0 bytes gives 0. The byte cap is 65535×32768, so the
            // count fits in 16 bits. Method 2 and methods above 3 are refused, and method 3 needs
            // a window of 15 to 21.
            bool invalid = total > 65535
                || folderBytes > 2147450880u
                || blocks != (folderBytes + 32767L)/32768
                || (folderBytes != 0 && sourceReserve == 0)
                || CabFormat.Method(compression) is > 3 or 2
                || CabFormat.ReservedCompressionBits(compression) != 0
                || (CabFormat.Method(compression) == 3 && CabFormat.Window(compression) is < 15 or > 21);
            if (invalid) throw ArchiveManifestMember.Invalid();
        }
        // The total is checked only when a member count is supplied.
        if (memberCount is { } expected && total != expected)
            throw ArchiveManifestMember.Invalid();
    }

    /// <summary>Whether the validated features mark a signature-carrying cabinet.</summary>
    public static bool CarriesSignature(ReadOnlySpan<byte> features)
    {
        Validate(features); return features[1] == 1;
    }

    public static int FolderCount(ReadOnlySpan<byte> features)
    {
        Validate(features);
        return BinaryPrimitives.ReadUInt16LittleEndian(features[44..]);
    }
}

/// <summary>One per-folder witness: digest, run length and checksum counts.</summary>
public sealed record ArchiveCabFolderWitness(
    string Sha256, long RunBytes, int BlocksWithoutChecksum, int IncorrectZeroChecksums);
