/*
 * Accumulates one path's logical size totals (the sum of known byte lengths, a file count, and
 * per-state counts of files whose length is unknown) and converts them to and from a fixed 64-byte
 * record. Add either folds in one measurement or merges an existing totals value, Export snapshots
 * the accumulator, and Clear resets it for reuse. Read rejects records whose counts contradict one
 * another.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

internal sealed class AnalysisPathStatistics
{
    internal const int EncodedBytes = 64;
    /// <summary>
    /// Indexed directly by the numeric MeasurementState; Export and the encoded record cover only
    /// states 1 through 5.
    /// </summary>
    private readonly ulong[] _missing = new ulong[6];
    private UInt128 _known;
    private ulong _files;

    internal void Add(AnalysisMeasurement length)
    {
        // Checked, not wrapping, so an overflow is a caught failure.
        _files = checked(_files + 1);
        if (length.IsKnown)
        {
            _known = checked(_known + length.Value!.Value);
            return;
        }
        // A file with no known length counts toward its state's missing total and adds nothing to
        // _known.
        _missing[(int)length.State] = checked(_missing[(int)length.State] + 1);
    }
    internal void Add(AnalysisLogicalTotals totals)
    {
        _known = checked(_known + totals.KnownBytes);
        _files = checked(_files + totals.Files);
        foreach (var pair in totals.Missing)
        {
            _missing[(int)pair.Key] = checked(_missing[(int)pair.Key] + pair.Value);
        }
    }
    internal void Clear()
    {
        _known = 0;
        _files = 0;
        Array.Clear(_missing);
    }
    /// <summary>
    /// Only nonzero states appear in the exported dictionary, so an empty accumulator exports an
    /// empty map.
    /// </summary>
    internal AnalysisLogicalTotals Export() => new(_known, _files,
        Enumerable.Range(1, 5).Where(n => _missing[n] != 0)
            .ToImmutableDictionary(n => (MeasurementState)n, n => _missing[n]));

    internal static void Write(Span<byte> bytes, AnalysisLogicalTotals value)
    {
        if (bytes.Length != EncodedBytes)
        {
            throw Invalid();
        }
        // Layout: known bytes big-endian in bytes 0 to 15 with the high half first, file count
        // little-endian at 16, then five little-endian state counts at 24, 32, 40, 48 and 56;
        // state 3, for example, lands at 24 + 2 × 8 = 40.
        BinaryPrimitives.WriteUInt64BigEndian(bytes, (ulong)(value.KnownBytes >> 64));
        BinaryPrimitives.WriteUInt64BigEndian(bytes[8..], (ulong)value.KnownBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[16..], value.Files);
        for (var state = 1; state < 6; state++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[(24 + ((state - 1) * 8))..], value.Missing.GetValueOrDefault((MeasurementState)state));
        }
    }

    internal static AnalysisLogicalTotals Read(ReadOnlySpan<byte> bytes, ulong maximumFiles)
    {
        if (bytes.Length != EncodedBytes)
        {
            throw Invalid();
        }
        var known = ((UInt128)BinaryPrimitives.ReadUInt64BigEndian(bytes) << 64) | BinaryPrimitives.ReadUInt64BigEndian(bytes[8..]);
        var files = BinaryPrimitives.ReadUInt64LittleEndian(bytes[16..]);
        var reported = 0UL;
        var missing = ImmutableDictionary.CreateBuilder<MeasurementState, ulong>();
        for (var state = 1; state < 6; state++)
        {
            var value = BinaryPrimitives.ReadUInt64LittleEndian(bytes[(24 + ((state - 1) * 8))..]);
            reported = checked(reported + value);
            if (value != 0)
            {
                missing.Add((MeasurementState)state, value);
            }
        }
        // Rejects a record claiming more files than the caller allows, more missing files than
        // files, or known bytes when every file is missing; e.g. files 4 with missing counts
        // summing to 4 must carry known 0.
        if (files > maximumFiles || reported > files || (reported == files && known != 0))
        {
            throw Invalid();
        }
        return new(known, files, missing.ToImmutable());
    }

    private static InvalidDataException Invalid() => new("Invalid captured path statistics.");
}
