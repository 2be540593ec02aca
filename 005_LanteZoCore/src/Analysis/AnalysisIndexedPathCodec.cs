/*
 * Turns one AnalysisNode, together with its root index and depth, into a little-endian binary row
 * and parses such a row back, throwing InvalidDataException on anything malformed. Encode checks
 * the node, writes the fields in a fixed order with BinaryWriter and caps the row size. DecodeRow
 * reads the same order through the span-based Reader, requires every byte to be used, rebuilds the
 * node and runs the same Validate that Encode uses, so both directions keep the same structural
 * rules. Decode also requires the decoded id to equal the id the caller asked for.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;

namespace LanteZo.Core.Analysis;

internal static class AnalysisIndexedPathCodec
{
    /// <summary>
    /// Format marker written first and checked first on read; a row that starts with any other
    /// value is rejected.
    /// </summary>
    private const uint Format = 0x31504E46;
    /// <summary>
    /// No byte-order mark, and invalid input throws instead of being replaced, which is why Text
    /// and Reader.Text catch the fallback exceptions.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static byte[] Encode(AnalysisNode node, int rootIndex, int depth, ImmutableArray<RootBinding> roots)
    {
        // IssueCodes is never written into the row, so only nodes whose list is empty are
        // accepted.
        if (node is null || node.RawName.IsDefault || node.IssueCodes.IsDefault || !node.IssueCodes.IsEmpty ||
            node.Name is not { Length: > 0 and <= 65536 } || node.Name.Contains('\0'))
            throw Invalid();
        // An empty RawName means the bytes are produced from Name in the node's encoding;
        // otherwise the stored raw bytes are written as they are.
        byte[] raw = node.RawName.IsEmpty
            ? AnalysisRawNames.Encode(node.NameEncoding, node.Name)
            : node.RawName.ToArray();
        // The raw bytes must decode back to exactly Name, so the name and bytes in a row always
        // agree.
        if (raw.Length > 65536 ||
            AnalysisRawNames.Decode(node.NameEncoding, raw) != node.Name)
            throw Invalid();
        // Validate gets the raw byte length because the child-name check works on bytes as well as
        // characters.
        Validate(node, rootIndex, depth, roots, raw.Length);

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Utf8, true))
        {
            writer.Write(Format);
            writer.Write(node.Id);
            writer.Write(node.ParentId);
            // Validate has already limited rootIndex to below 32 and depth to 0..256, so these
            // narrowing casts cannot truncate.
            writer.Write((byte)rootIndex);
            writer.Write((ushort)depth);
            writer.Write((byte)node.Kind);
            writer.Write((byte)node.MetadataState);
            // Tri-state flags: 0 for null, 1 for false, 2 for true, matching NullableFlag on read.
            writer.Write(Flag(node.Sparse)); writer.Write(Flag(node.Compressed)); writer.Write(Flag(node.Cloud));
            writer.Write(node.IncludedByPolicy);
            // The codes 1 to 3 must stay in step with the switch in DecodeRow; any other encoding
            // name throws.
            writer.Write(node.NameEncoding switch { "utf8" => (byte)1, "utf16le" => (byte)2,
                "unix-bytes" => (byte)3, _ => throw Invalid() });
            // Records whether RawName was empty, so decoding can restore an empty RawName instead
            // of a copy of the bytes.
            writer.Write(node.RawName.IsEmpty);
            writer.Write(raw.Length); writer.Write(raw);
            Text(writer, node.ObjectId, 512);
            Text(writer, node.ObservedIdentity, 4096);
            writer.Write(node.Times is not null);
            if (node.Times is { } times)
            {
                // Modified precision is always written; created and changed precision only follow
                // a present date, as Validate requires precision exactly when the date exists.
                Date(writer, times.ObservedUtc); OptionalDate(writer, times.ModifiedUtc); writer.Write(times.ModifiedPrecisionTicks);
                OptionalDate(writer, times.CreatedUtc);
                if (times.CreatedUtc.HasValue) writer.Write(times.CreatedPrecisionTicks!.Value);
                OptionalDate(writer, times.ChangedUtc);
                if (times.ChangedUtc.HasValue) writer.Write(times.ChangedPrecisionTicks!.Value);
            }
            writer.Flush();
            // Same size limit that DecodeRow checks before parsing, so every row Encode returns
            // can be read back.
            if (stream.Length > 260076L)
                throw Invalid();
            return stream.ToArray();
        }
    }

    internal static AnalysisIndexedPathRecord Decode(
        ReadOnlySpan<byte> bytes,
        ulong expectedId,
        ImmutableArray<RootBinding> roots)
    {
        var record = DecodeRow(bytes, roots);
        if (record.Node.Id != expectedId) throw Invalid();
        return record;
    }

    internal static AnalysisIndexedPathRecord DecodeRow(ReadOnlySpan<byte> bytes, ImmutableArray<RootBinding> roots)
    {
        // The size is checked before any field is parsed.
        if (bytes.Length > 260076)
            throw Invalid();
        var reader = new Reader(bytes);
        if (reader.UInt32() != Format) throw Invalid();
        ulong id = reader.UInt64(), parent = reader.UInt64();
        int root = reader.Byte(), depth = reader.UInt16();
        // Only the index comes from the row; the node's root id is taken from the caller's roots
        // list.
        if (roots.IsDefault || root >= roots.Length) throw Invalid();
        var kind = (AnalysisKind)reader.Byte();
        var state = (MeasurementState)reader.Byte();
        bool? sparse = NullableFlag(reader.Byte()), compressed = NullableFlag(reader.Byte()), cloud = NullableFlag(reader.Byte());
        bool included = reader.Boolean();
        string nameEncoding = reader.Byte() switch { 1 => "utf8", 2 => "utf16le", 3 => "unix-bytes", _ => throw Invalid() };
        bool named = reader.Boolean();
        int rawBytes = reader.Int32();
        if (rawBytes is < 1 or > 65536) throw Invalid();
        ReadOnlySpan<byte> raw = reader.Take(rawBytes);
        string name = AnalysisRawNames.Decode(nameEncoding, raw);
        // When the row says RawName was empty, the bytes must be exactly the canonical encoding of
        // the decoded name, so dropping them loses nothing.
        if (named && !AnalysisRawNames.Encode(nameEncoding, name).AsSpan().SequenceEqual(raw)) throw Invalid();
        string? objectId = reader.Text(512), observed = reader.Text(4096);
        AnalysisObservationTimes? times = null;
        if (reader.Boolean())
        {
            var observedTime = reader.Date(); var modified = reader.OptionalDate(); var modifiedTicks = reader.UInt64();
            // Precision ticks are read only after a present date, mirroring Encode.
            var created = reader.OptionalDate(); ulong? createdTicks = created.HasValue ? reader.UInt64() : null;
            var changed = reader.OptionalDate(); ulong? changedTicks = changed.HasValue ? reader.UInt64() : null;
            times = new(observedTime, modified, modifiedTicks, created, createdTicks, changed, changedTicks);
        }
        // Trailing bytes after the last field make the row invalid.
        if (!reader.Empty) throw Invalid();
        var node = new AnalysisNode(id, roots[root].Id, parent, name, kind, objectId, sparse, compressed, cloud)
        { NameEncoding = nameEncoding,
        RawName = named ? ImmutableArray<byte>.Empty : ImmutableArray.Create(raw.ToArray()),
        MetadataState = state, IncludedByPolicy = included, ObservedIdentity = observed, Times = times! };
        // Running Validate on the rebuilt node makes decoding enforce every rule Encode enforced.
        Validate(node, root, depth, roots, rawBytes);
        return new(node, root, depth);
    }

    /// <summary>
    /// Shared rules: 1 to 32 roots, a non-zero id different from its parent, depth 0 to 256 with a
    /// zero parent exactly at depth 0, IncludedByPolicy false exactly when the state is Excluded,
    /// an ObjectId exactly for files, and ObservedIdentity only when the state is Supported.
    /// </summary>
    private static void Validate(AnalysisNode node, int root, int depth, ImmutableArray<RootBinding> roots, int rawBytes)
    {
        if (roots.IsDefault || roots.Length is < 1 or > 32 || root < 0 || root >= roots.Length ||
            node.RootId != roots[root].Id || node.Id == 0 || node.ParentId == node.Id ||
            depth is < 0 or > 256 || node.ParentId == 0 != (depth == 0) ||
            !Enum.IsDefined(node.Kind) || !Enum.IsDefined(node.MetadataState) ||
            node.IncludedByPolicy == (node.MetadataState == MeasurementState.Excluded) ||
            node.Name is not { Length: > 0 and <= 65536 } || node.Name.Contains('\0') ||
            (node.Kind == AnalysisKind.File) == (node.ObjectId is null) ||
            (node.MetadataState != MeasurementState.Supported && node.ObservedIdentity is not null))
            throw Invalid();
        // A top node must belong to a Readable root of the same kind; any other node's name must
        // pass IsObservedChild under the root's name rules.
        if (node.ParentId == 0
            ? roots[root].Disposition != AnalysisRootDisposition.Readable || roots[root].Kind != node.Kind
            : !AnalysisNames.IsObservedChild(node.Name, roots[root].NameRules == AnalysisNameRules.Windows, rawBytes))
            throw Invalid();
        // Every precision present must be non-zero, and created and changed precision must be
        // present exactly when their dates are.
        if (node.Times is { } times && ((times.ModifiedPrecisionTicks == 0) ||
            times.CreatedUtc.HasValue != times.CreatedPrecisionTicks.HasValue ||
            times.ChangedUtc.HasValue != times.ChangedPrecisionTicks.HasValue ||
            times.CreatedPrecisionTicks == 0 || times.ChangedPrecisionTicks == 0))
            throw Invalid();
    }

    private static byte Flag(bool? value) => value is null ? (byte)0 : value.Value ? (byte)2 : (byte)1;
    private static bool? NullableFlag(byte value) => value switch { 0 => null, 1 => false, 2 => true, _ => throw Invalid() };

    private static void Text(BinaryWriter writer, string? value, int maximum)
    {
        if (value is null) { writer.Write(-1); return; }
        // Empty strings are rejected, so the length -1 can only mean null.
        if (value.Length is < 1 || value.Length > maximum || value.Contains('\0')) throw Invalid();
        byte[] bytes;
        // The limit also applies to the encoded bytes: an ObjectId of 300 characters that each
        // take 3 bytes in UTF-8 is 900 bytes and is rejected against 512.
        try { if (Utf8.GetByteCount(value) > maximum) throw Invalid(); bytes = Utf8.GetBytes(value); }
        catch (EncoderFallbackException) { throw Invalid(); }
        writer.Write(bytes.Length); writer.Write(bytes);
    }

    /// <summary>
    /// Stores the local ticks and the offset in minutes; the checked cast throws instead of
    /// wrapping if the offset does not fit in a short.
    /// </summary>
    private static void Date(BinaryWriter writer, DateTimeOffset value)
    { writer.Write(value.Ticks); writer.Write(checked((short)value.Offset.TotalMinutes)); }

    private static void OptionalDate(BinaryWriter writer, DateTimeOffset? value)
    { writer.Write(value.HasValue); if (value.HasValue) Date(writer, value.Value); }

    private static InvalidDataException Invalid() => new("Invalid private analysis path record.");

    /// <summary>
    /// Consumes the span from the front; every read goes through Take, so a truncated row raises
    /// InvalidDataException rather than an index exception.
    /// </summary>
    private ref struct Reader
    {
        private ReadOnlySpan<byte> _remaining;
        public Reader(ReadOnlySpan<byte> remaining) => _remaining = remaining;
        internal bool Empty => _remaining.IsEmpty;
        internal ReadOnlySpan<byte> Take(int length)
        {
            if (length < 0 || length > _remaining.Length) throw Invalid();
            var result = _remaining[..length]; _remaining = _remaining[length..]; return result;
        }
        internal byte Byte() => Take(1)[0];
        internal bool Boolean() => Byte() switch { 0 => false, 1 => true, _ => throw Invalid() };
        internal ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        internal uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        internal int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        internal ulong UInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        internal string? Text(int maximum)
        {
            // -1 means null; zero and other negative lengths are rejected.
            int length = Int32(); if (length == -1) return null;
            if (length is < 1 || length > maximum) throw Invalid();
            string value;
            try { value = Utf8.GetString(Take(length)); }
            catch (DecoderFallbackException) { throw Invalid(); }
            if (value.Contains('\0')) throw Invalid();
            return value;
        }
        internal DateTimeOffset Date()
        {
            long ticks = BinaryPrimitives.ReadInt64LittleEndian(Take(8));
            short minutes = BinaryPrimitives.ReadInt16LittleEndian(Take(2));
            // Offsets are limited to 14 hours either way before the DateTimeOffset is built.
            if (minutes is < -840 or > 840) throw Invalid();
            // Tick values out of range make the constructor throw an ArgumentException, which
            // becomes the codec's own exception.
            try { return new(ticks, TimeSpan.FromMinutes(minutes)); }
            catch (ArgumentException) { throw Invalid(); }
        }
        internal DateTimeOffset? OptionalDate() => Boolean() ? Date() : null;
    }
}
