/*
 * Writes and reads one semicolon-separated line holding a version tag, the embedded status, the
 * catalog status and the volume serial and file id. Format always writes fixed-width uppercase
 * hex, so TryParse accepts only that exact shape. A not-a-cabinet answer writes "notcab" in the
 * embedded field and "none" for the catalog. Such an answer reads back with Embedded 0 and Catalog
 * null.
 */
using System.Globalization;

namespace LanteZo.Core.Inspect;

/// <summary>
/// The signature trust outcome for one file: embedded and catalog status codes
/// (or a not-a-cabinet marker), keyed by the file's volume serial and file id.
/// Serialized as a single versioned text line.
/// </summary>
public readonly record struct SignatureTrustAnswer(
        bool NotACabinet,
        int Embedded,
        int? Catalog,
        ulong VolumeSerial,
        UInt128 FileId)
{
    public const int RootNotAdded = unchecked((int)0xA0CA0001);
    public const int DistrustedNotChecked = unchecked((int)0xA0CA0002);

    /// <summary>
    /// Negative codes print as their 32-bit two's-complement hex, so -1 becomes "FFFFFFFF".
    /// </summary>
    public static string Format(in SignatureTrustAnswer answer) =>
        FormattableString.Invariant(
            $"v1;{(answer.NotACabinet ? "notcab" : answer.Embedded.ToString("X8", CultureInfo.InvariantCulture))};{(answer.Catalog is { } c && !answer.NotACabinet ? c.ToString("X8", CultureInfo.InvariantCulture) : "none")};{answer.VolumeSerial:X16}:{answer.FileId:X32}");

    public static bool TryParse(ReadOnlySpan<char> line, out SignatureTrustAnswer answer)
    {
        answer = default;
        // The template gives the shortest legal line, 64 characters, and the longest legal line is
        // 70, so 80 leaves headroom.
        if (line.Length < "v1;notcab;none;0000000000000000:00000000000000000000000000000000".Length ||
            line.Length > 80 ||
            !line.StartsWith("v1;".AsSpan(), StringComparison.Ordinal))
            return false;

        line = line[3..];
        var sep = line.IndexOf(';');
        if (sep < 0)
            return false;
        var embedded = line[..sep];
        var notACabinet = embedded.SequenceEqual("notcab".AsSpan());
        var embeddedValue = 0ul;
        if (!notACabinet && !TryParseHex(embedded, 8, out embeddedValue))
            return false;

        line = line[(sep + 1)..];
        sep = line.IndexOf(';');
        if (sep < 0)
            return false;
        var catalogField = line[..sep];
        int? catalog = null;
        if (!catalogField.SequenceEqual("none".AsSpan()))
        {
            // A catalog value after "notcab" is rejected, because Format never writes both.
            if (notACabinet || !TryParseHex(catalogField, 8, out var value))
                return false;
            // The unchecked cast restores negative codes: 0xFFFFFFFF becomes -1.
            catalog = (int)value;
        }

        line = line[(sep + 1)..];
        // 49 is 16 volume digits, one colon and 32 file-id digits.
        if (line.Length != 49 ||
            line[16] != ':' ||
            !TryParseHex(line[..16], 16, out var volume) ||
            !TryParseHex128(line[17..], out var file))
            return false;

        answer = new SignatureTrustAnswer(notACabinet, (int)embeddedValue, catalog, volume, file);
        return true;
    }

    private static bool TryParseHex(ReadOnlySpan<char> value, int digits, out ulong number)
    {
        number = 0;
        if (value.Length != digits)
            return false;
        foreach (var ch in value)
        {
            // Only uppercase A–F is accepted, which matches the "X" format that Format uses.
            var digit = ch is >= '0' and <= '9'
                ? ch - '0'
                : ch is >= 'A' and <= 'F'
                    ? ch - 'A' + 10
                    : -1;
            if (digit < 0)
                return false;
            // Each digit shifts the total left by four bits, so "0A" gives 0 and then 10.
            number = (number << 4) | (uint)digit;
        }
        return true;
    }

    private static bool TryParseHex128(ReadOnlySpan<char> value, out UInt128 number)
    {
        number = 0;
        // The first 16 digits are the high 64 bits and the last 16 are the low bits.
        if (!TryParseHex(value[..16], 16, out var high) || !TryParseHex(value[16..], 16, out var low))
            return false;
        number = ((UInt128)high << 64) | low;
        return true;
    }
}
