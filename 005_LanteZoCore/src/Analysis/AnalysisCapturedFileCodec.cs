/*
 * Converts a captured file record (path id, object, fact and optional extra fact) to a
 * length-prefixed binary form and back, and builds sort keys around that form. Encode and Decode
 * apply the same checks: the path id lies in 1..10,000,000, the object id is derived from the path
 * id, and each fact belongs to the object. SortKey puts an identity key and the path id in front
 * of an encoded record. DecodeSortKey splits such a key and checks that its prefix matches the
 * record inside it.
 */
using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Extra is optional, but when present its ComponentId must differ from Fact's.
/// </summary>
internal sealed record AnalysisCapturedFile(ulong PathId, AnalysisObject Object, StorageFact Fact,
    StorageFact? Extra = null);

internal static class AnalysisCapturedFileCodec
{
    private const uint Format = 0x32434641u;
    private const int HeaderBytes = 24;

    internal static byte[] Encode(AnalysisCapturedFile value)
    {
        // Rejecting bad values here means Encode never writes a record that Decode would later
        // refuse.
        if (value.PathId is < 1 or > 10_000_000 ||
            value.Object.Id != AnalysisObservationCapture.Id('p', value.PathId) || !Belongs(value.Fact,
                value.Object.Id) || value.Extra is { } extra &&
            (!Belongs(extra, value.Object.Id) || extra.ComponentId == value.Fact.ComponentId))
            throw AnalysisIndexedGraph.Invalid();
        var objectBytes = AnalysisIndexedValueCodec.EncodeObject(value.Object);
        var factBytes = AnalysisIndexedValueCodec.EncodeFact(value.Fact);
        var extraBytes = value.Extra is null ? [] : AnalysisIndexedValueCodec.EncodeFact(value.Extra);
        // The checked sum throws on overflow; for example, a 100-byte object and a 50-byte fact
        // with no extra give 24 + 100 + 50 = 174 bytes.
        var bytes = new byte[checked(HeaderBytes + objectBytes.Length + factBytes.Length + extraBytes.Length)];
        if (bytes.Length > 260076)
            throw AnalysisIndexedGraph.Invalid();
        // The header layout is the format tag at offset 0, the path id at 4, then the object, fact
        // and extra lengths at 12, 16 and 20.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Format);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(4), value.PathId);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12), objectBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), factBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(20), extraBytes.Length);
        objectBytes.CopyTo(bytes, HeaderBytes);
        factBytes.CopyTo(bytes, HeaderBytes + objectBytes.Length);
        extraBytes.CopyTo(bytes, HeaderBytes + objectBytes.Length + factBytes.Length);
        return bytes;
    }

    internal static AnalysisCapturedFile Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < HeaderBytes || bytes.Length > 260076 ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Format)
            throw AnalysisIndexedGraph.Invalid();
        var pathId = BinaryPrimitives.ReadUInt64LittleEndian(bytes[4..]);
        var objectLength = BinaryPrimitives.ReadInt32LittleEndian(bytes[12..]);
        var factLength = BinaryPrimitives.ReadInt32LittleEndian(bytes[16..]);
        var extraLength = BinaryPrimitives.ReadInt32LittleEndian(bytes[20..]);
        // The three lengths must add up exactly to the bytes after the header (174 − 24 = 100 + 50
        // + 0), and the long sum avoids int overflow; an extra length of 0 means there is no extra
        // fact.
        if (pathId is < 1 or > 10_000_000 || objectLength < 1 || factLength < 1 ||
            extraLength < 0 || (long)objectLength + factLength + extraLength != bytes.Length - HeaderBytes)
            throw AnalysisIndexedGraph.Invalid();
        var @object = AnalysisIndexedValueCodec.DecodeObject(bytes.Slice(HeaderBytes, objectLength));
        var fact = AnalysisIndexedValueCodec.DecodeFact(
            bytes.Slice(HeaderBytes + objectLength, factLength));
        // The extra section runs to the end, because the length check above already fixed its
        // size.
        StorageFact? extra = extraLength == 0 ? null : AnalysisIndexedValueCodec.DecodeFact(
            bytes[(HeaderBytes + objectLength + factLength)..]);
        if (@object.Id != AnalysisObservationCapture.Id('p', pathId) || !Belongs(fact, @object.Id) ||
            extra is not null && (!Belongs(extra, @object.Id) || extra.ComponentId == fact.ComponentId))
            throw AnalysisIndexedGraph.Invalid();
        return new AnalysisCapturedFile(pathId, @object, fact, extra);
    }

    /// <summary>
    /// A fact belongs to its owner only if it names that object and has no directory.
    /// </summary>
    private static bool Belongs(StorageFact fact, string owner) => fact.ObjectId == owner
                                                                   && fact.DirectoryId is null;

    internal static byte[] IdentityKey(AnalysisCapturedFile file)
    {
        // A verified identity gives a key of byte 0 followed by its UTF-8 bytes, and strict
        // encoding throws on invalid text. Otherwise the key is byte 1 followed by the big-endian
        // path id, so the two kinds always differ in their first byte.
        if (file.Object.VerifiedIdentity is { } identity)
        {
            var encoded = new UTF8Encoding(false, true).GetBytes(identity);
            var bytes = new byte[encoded.Length + 1];
            encoded.CopyTo(bytes, 1);
            return bytes;
        }

        var fallback = new byte[9];
        fallback[0] = 1;
        BinaryPrimitives.WriteUInt64BigEndian(fallback.AsSpan(1), file.PathId);
        return fallback;
    }

    internal static byte[] SortKey(ReadOnlySpan<byte> record)
    {
        var file = Decode(record);
        var identity = IdentityKey(file);
        // The key holds a 4-byte identity length, the identity, an 8-byte path id and then the
        // record; a 9-byte identity and a 174-byte record give 195 bytes.
        var length = checked(12 + identity.Length + record.Length);
        if (length > 131136)
            throw AnalysisIndexedGraph.Invalid();
        var bytes = new byte[length];
        // Big-endian fields make byte-by-byte comparison order keys by identity length, then
        // identity, then path id.
        BinaryPrimitives.WriteInt32BigEndian(bytes, identity.Length);
        identity.CopyTo(bytes, 4);
        BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(4 + identity.Length), file.PathId);
        record.CopyTo(bytes.AsSpan(12 + identity.Length));
        return bytes;
    }

    internal static AnalysisCapturedFile DecodeSortKey(ReadOnlySpan<byte> key, out byte[] identity)
    {
        if (key.Length is < 14 or > 131136)
            throw AnalysisIndexedGraph.Invalid();
        var length = BinaryPrimitives.ReadInt32BigEndian(key);
        // The identity length must be 1..4097 and leave room for the path id.
        if (length is < 1 or > 4 * 1024 + 1 || length > key.Length - 12)
            throw AnalysisIndexedGraph.Invalid();
        var file = Decode(key[(12 + length)..]);
        // The prefix must match what the embedded record yields, so a key whose parts disagree is
        // rejected.
        if (file.PathId != BinaryPrimitives.ReadUInt64BigEndian(key[(4 + length)..]) ||
            !key.Slice(4, length).SequenceEqual(IdentityKey(file)))
            throw AnalysisIndexedGraph.Invalid();
        identity = key.Slice(4, length).ToArray();
        return file;
    }
}
