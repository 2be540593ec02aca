using System.Text;

namespace LanteZo.Core.Content;

/// <summary>What the first bytes of a file suggest about its text: the encoding, its signature length, and whether it looks like text at all.</summary>
public sealed record EncodingGuess(Encoding Encoding, int PreambleLength, bool LooksBinary, string Evidence);

/// <summary>An encoding the user can choose, by its label.</summary>
public sealed record EncodingChoice(string Label, Func<Encoding> Choice);

/// <summary>Guesses how bytes are encoded, and names the encodings a viewer can switch to.</summary>
public static class TextDecoding
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false, false);

    /// <summary>The encodings offered in turn (F8 in the viewers).</summary>
    public static IReadOnlyList<EncodingChoice> Choices { get; } =
    [
        new("UTF-8", () => Utf8),
        new("UTF-16 LE", () => Encoding.Unicode),
        new("UTF-16 BE", () => Encoding.BigEndianUnicode),
        new("Latin-1", () => Encoding.Latin1),
        new("ASCII", () => Encoding.ASCII),
    ];

    /// <summary>The bytes of one code unit: 2 for UTF-16, 4 for UTF-32, 1 otherwise.</summary>
    public static int UnitSize(Encoding encoding) => encoding.CodePage switch
    {
        1200 or 1201 => 2,
        12000 or 12001 => 4,
        _ => 1,
    };

    /// <summary>
    /// A byte-order signature decides first. Without one, UTF-16 is guessed from the zero bytes of
    /// ASCII text; then bytes that are valid UTF-8 read as UTF-8 (or plain ASCII); NUL bytes or many
    /// control bytes mean binary; anything else reads as Latin-1. <paramref name="whole"/> says the bytes are
    /// the whole content, so none of them was cut off at the end.
    /// </summary>
    public static EncodingGuess Detect(ReadOnlySpan<byte> bytes, bool whole = false)
    {
        if (bytes.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) return new(Utf8, 3, false, "UTF-8 signature");
        if (bytes.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE])) return new(Encoding.Unicode, 2, false, "UTF-16 LE signature");
        if (bytes.StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])) return new(Encoding.BigEndianUnicode, 2, false, "UTF-16 BE signature");
        if (bytes.Length == 0) return new(Utf8, 0, false, "plain ASCII");
        if (bytes.Length >= 4)
        {
            int evenZeros = 0, oddZeros = 0;
            for (var i = 0; i + 1 < bytes.Length; i += 2)
            {
                if (bytes[i] == 0) evenZeros++;
                if (bytes[i + 1] == 0) oddZeros++;
            }
            var pairs = bytes.Length / 2;
            if (oddZeros > pairs * 0.4 && evenZeros < pairs * 0.05) return new(Encoding.Unicode, 0, false, "zero high bytes (UTF-16 LE)");
            if (evenZeros > pairs * 0.4 && oddZeros < pairs * 0.05) return new(Encoding.BigEndianUnicode, 0, false, "zero high bytes (UTF-16 BE)");
        }
        var controls = 0;
        foreach (var b in bytes)
        {
            if (b == 0) return new(Utf8, 0, true, "NUL bytes");
            if (b < 0x20 && b is not (0x09 or 0x0A or 0x0D or 0x0C or 0x1B)) controls++;
        }
        if (controls > bytes.Length / 10 + 1) return new(Utf8, 0, true, "control bytes");
        if (System.Text.Ascii.IsValid(bytes)) return new(Utf8, 0, false, "plain ASCII");
        // A multi-byte sequence cut at the end of a sample still counts as UTF-8 (NeedMoreData), but no other byte there does.
        if (System.Text.Unicode.Utf8.ToUtf16(bytes, new char[bytes.Length], out _, out _, false, whole)
            is System.Buffers.OperationStatus.Done or System.Buffers.OperationStatus.NeedMoreData)
            return new(Utf8, 0, false, "valid UTF-8");
        return new(Encoding.Latin1, 0, false, "not valid UTF-8");
    }
}
