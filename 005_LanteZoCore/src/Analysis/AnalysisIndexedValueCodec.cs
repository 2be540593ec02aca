/*
 * Turns analysis objects, storage facts and issues into byte records and parses them back. Each
 * Encode method passes a field-writing callback to Write, which rejects any record longer than
 * AnalysisLimits.RecordBytes. Each Decode method walks the bytes with the span-based Reader, which
 * throws InvalidDataException on a short read, an out-of-range value or a leftover byte. An Encode
 * method and its Decode method must list the same fields in the same order, so a field added to
 * one must be added to the other at the same position.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>
/// The byte form of the object, fact and issue rows of an indexed analysis graph. Each row starts
/// with a kind byte, holds every field in a fixed order and must be consumed exactly: a short,
/// overlong or undefined value is rejected as invalid data.
/// </summary>
internal static class AnalysisIndexedValueCodec
{
    /// <summary>
    /// The first byte of each record; a record decoded as the wrong kind fails on this byte.
    /// </summary>
    private const byte ObjectKind = (byte)'O', FactKind = (byte)'F', IssueKind = (byte)'I';
    /// <summary>
    /// Emits no byte-order mark and throws on invalid text, such as a lone surrogate when encoding
    /// or malformed bytes when decoding, instead of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static byte[] EncodeObject(AnalysisObject value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Write(writer =>
        {
            writer.Write(ObjectKind);
            Text(writer, value.Id); Text(writer, value.VerifiedIdentity);
            Measurement(writer, value.LogicalLength); Measurement(writer, value.LinkCount);
            OptionalDate(writer, value.ModifiedUtc); Text(writer, value.VersionEvidence);
            // Written as eight bytes, because DecodeObject reads this field back with UInt64.
            writer.Write(value.ModifiedPrecisionTicks);
            // A default array is written as a zero count, so it decodes as an empty array, not a
            // default one.
            var aliases = value.ObservedAliases.IsDefault ? [] : value.ObservedAliases;
            writer.Write(aliases.Length);
            foreach (var alias in aliases) writer.Write(alias);
        });
    }

    internal static AnalysisObject DecodeObject(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes);
        if (reader.Byte() != ObjectKind) throw Invalid();
        // Both strings are required; a length of -1 (null) is rejected here, while VersionEvidence
        // may stay null.
        string id = reader.Text() ?? throw Invalid(), identity = reader.Text() ?? throw Invalid();
        var length = reader.Measurement();
        var links = reader.Measurement();
        var modified = reader.OptionalDate();
        var version = reader.Text();
        var precision = reader.UInt64();
        int count = reader.Int32();
        // Each alias needs eight more bytes, so a count larger than the remaining bytes still
        // fails later in Take.
        if (count < 0 || count > AnalysisLimits.Observations) throw Invalid();
        // Capacity is capped at 1024 so a large forged count cannot force a big allocation before
        // the bytes run out.
        var aliases = ImmutableArray.CreateBuilder<ulong>(Math.Min(count, 1024));
        for (var i = 0; i < count; i++) aliases.Add(reader.UInt64());
        // Any trailing byte makes the record invalid, so every field must be consumed exactly.
        reader.End();
        return new AnalysisObject(id, identity, length, links, modified, version, precision) { ObservedAliases = aliases.ToImmutable() };
    }

    internal static byte[] EncodeFact(StorageFact value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Write(writer =>
        {
            writer.Write(FactKind);
            Text(writer, value.Id); Text(writer, value.ObjectId);
            // Presence flag, then eight bytes only when a directory id exists; DecodeFact reads
            // the flag first to know whether to read the value.
            writer.Write(value.DirectoryId.HasValue); if (value.DirectoryId.HasValue) writer.Write(value.DirectoryId.Value);
            Text(writer, value.ComponentId); Text(writer, value.BasisId);
            Measurement(writer, value.Measurement);
            Text(writer, value.Method); Date(writer, value.ObservedUtc);
            var includes = value.Includes.IsDefault ? [] : value.Includes;
            writer.Write(includes.Length);
            // A null entry in Includes cannot be written, because Text would encode it as null and
            // DecodeFact rejects null entries.
            foreach (var include in includes) Text(writer, include ?? throw Invalid());
            writer.Write(value.MayShareExtents);
        });
    }

    internal static StorageFact DecodeFact(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes);
        if (reader.Byte() != FactKind) throw Invalid();
        string id = reader.Text() ?? throw Invalid();
        string? objectId = reader.Text();
        ulong? directory = reader.Boolean() ? reader.UInt64() : null;
        // Component, basis and method are required; ObjectId may be null.
        string component = reader.Text() ?? throw Invalid(), basis = reader.Text() ?? throw Invalid();
        var measurement = reader.Measurement();
        string method = reader.Text() ?? throw Invalid();
        var observed = reader.Date();
        int count = reader.Int32();
        if (count < 0 || count > AnalysisLimits.Components) throw Invalid();
        // Capacity equals count, and the loop adds exactly count items, which MoveToImmutable
        // requires.
        var includes = ImmutableArray.CreateBuilder<string>(count);
        for (var i = 0; i < count; i++) includes.Add(reader.Text() ?? throw Invalid());
        bool share = reader.Boolean();
        reader.End();
        return new StorageFact(id, objectId, directory, component, basis, measurement, method, observed, includes.MoveToImmutable(), share);
    }

    internal static byte[] EncodeIssue(AnalysisIssue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Checked before writing, so an undefined state never reaches the byte cast.
        if (!Enum.IsDefined(value.State)) throw Invalid();
        return Write(writer =>
        {
            writer.Write(IssueKind);
            Text(writer, value.Code);
            writer.Write(value.NodeId.HasValue); if (value.NodeId.HasValue) writer.Write(value.NodeId.Value);
            writer.Write((byte)value.State);
            Text(writer, value.RootId);
        });
    }

    internal static AnalysisIssue DecodeIssue(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes);
        if (reader.Byte() != IssueKind) throw Invalid();
        string code = reader.Text() ?? throw Invalid();
        ulong? node = reader.Boolean() ? reader.UInt64() : null;
        // The state travels as one byte and is checked after the cast, so an undefined byte is
        // rejected.
        var state = (MeasurementState)reader.Byte();
        if (!Enum.IsDefined(state)) throw Invalid();
        string? root = reader.Text();
        reader.End();
        return new AnalysisIssue(code, node, state) { RootId = root };
    }

    /// <summary>
    /// Runs the field callback and returns the finished bytes, or throws when the result is over
    /// the record limit.
    /// </summary>
    private static byte[] Write(Action<BinaryWriter> write)
    {
        using var stream = new MemoryStream();
        // The writer leaves the stream open and is disposed before the length check, which flushes
        // every field into the stream first.
        using (var writer = new BinaryWriter(stream, Utf8, true)) write(writer);
        if (stream.Length > AnalysisLimits.RecordBytes) throw Invalid();
        return stream.ToArray();
    }

    /// <summary>Length -1 marks null. Text is strict UTF-8 without NUL.</summary>
    private static void Text(BinaryWriter writer, string? value)
    {
        // Writes length -1 for null, so an empty string (length 0) and null stay distinct; for
        // example "ab" becomes the length 2 as four little-endian bytes, then two UTF-8 bytes.
        if (value is null) { writer.Write(-1); return; }
        // Rejects NUL so the reader's same check cannot fail on bytes this method wrote.
        if (value.Contains('\0')) throw Invalid();
        byte[] bytes;
        try { bytes = Utf8.GetBytes(value); }
        catch (EncoderFallbackException) { throw Invalid(); }
        writer.Write(bytes.Length); writer.Write(bytes);
    }

    /// <summary>The state byte, then the value when the measurement carries one (UInt128, little-endian).</summary>
    private static void Measurement(BinaryWriter writer, AnalysisMeasurement value)
    {
        // The state goes out as one byte, so it must be a defined value.
        if (!Enum.IsDefined(value.State)) throw Invalid();
        writer.Write((byte)value.State);
        writer.Write(value.Value.HasValue);
        // Low 64 bits first, then high; a value of 2^64 + 5 is written as 5 followed by 1.
        if (value.Value is { } known) { writer.Write((ulong)known); writer.Write((ulong)(known >> 64)); }
    }

    /// <summary>
    /// Stores the clock ticks (eight bytes), then the offset in whole minutes (two bytes);
    /// DateTimeOffset offsets lie within ±14 hours, which fits a short.
    /// </summary>
    private static void Date(BinaryWriter writer, DateTimeOffset value)
    { writer.Write(value.Ticks); writer.Write(checked((short)value.Offset.TotalMinutes)); }

    private static void OptionalDate(BinaryWriter writer, DateTimeOffset? value)
    { writer.Write(value.HasValue); if (value.HasValue) Date(writer, value.Value); }

    /// <summary>
    /// Every format error uses this one exception type, so callers can catch InvalidDataException
    /// for any bad record.
    /// </summary>
    private static InvalidDataException Invalid() => new("Invalid private analysis graph value.");

    /// <summary>
    /// A forward-only cursor over the record bytes; each read consumes its bytes, so it must stay
    /// one local and not be copied between reads.
    /// </summary>
    private ref struct Reader(ReadOnlySpan<byte> remaining)
    {
        private ReadOnlySpan<byte> _remaining = remaining;

        private ReadOnlySpan<byte> Take(int length)
        {
            // A negative or too-large length throws InvalidDataException rather than a slicing
            // error, so truncated input is reported as bad data.
            if (length < 0 || length > _remaining.Length) throw Invalid();
            var result = _remaining[..length]; _remaining = _remaining[length..]; return result;
        }
        internal void End() { if (!_remaining.IsEmpty) throw Invalid(); }
        internal byte Byte() => Take(1)[0];
        /// <summary>
        /// Only 0 and 1 are accepted, matching what BinaryWriter writes for bool.
        /// </summary>
        internal bool Boolean() => Byte() switch { 0 => false, 1 => true, _ => throw Invalid() };
        internal int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        internal ulong UInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        internal string? Text()
        {
            int length = Int32();
            if (length == -1) return null;
            // Lengths below -1 and lengths over the record limit are rejected before any slicing.
            if (length < 0 || length > AnalysisLimits.RecordBytes) throw Invalid();
            string value;
            try { value = Utf8.GetString(Take(length)); }
            catch (DecoderFallbackException) { throw Invalid(); }
            if (value.Contains('\0')) throw Invalid();
            return value;
        }
        internal AnalysisMeasurement Measurement()
        {
            var state = (MeasurementState)Byte();
            if (!Enum.IsDefined(state)) throw Invalid();
            // A value must be present exactly when the state is Known; a Known without a value, or
            // a value under any other state, is rejected.
            if (!Boolean())
            {
                if (state == MeasurementState.Known) throw Invalid();
                return AnalysisMeasurement.Missing(state);
            }
            // Both halves are read before the state check; the state check then rejects the
            // record.
            ulong low = UInt64(), high = UInt64();
            if (state != MeasurementState.Known) throw Invalid();
            // Rebuilds the value from the two halves, e.g. high 1 and low 5 give 2^64 + 5.
            return AnalysisMeasurement.Known(((UInt128)high << 64) | low);
        }
        internal DateTimeOffset Date()
        {
            long ticks = BinaryPrimitives.ReadInt64LittleEndian(Take(8));
            short minutes = BinaryPrimitives.ReadInt16LittleEndian(Take(2));
            // ±840 minutes is the ±14 hour span DateTimeOffset allows.
            if (minutes is < -840 or > 840) throw Invalid();
            // The constructor throws for ticks outside its range or a UTC result outside it; both
            // become invalid data.
            try { return new(ticks, TimeSpan.FromMinutes(minutes)); }
            catch (ArgumentException) { throw Invalid(); }
        }
        internal DateTimeOffset? OptionalDate() => Boolean() ? Date() : null;
    }
}
