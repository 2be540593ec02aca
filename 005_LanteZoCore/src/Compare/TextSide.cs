using System.Text;
using LanteZo.Core.Content;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Compare;

/// <summary>
/// One file of a text comparison: its lines without their endings, and each line's ending
/// ("\r\n", "\n", "\r", or "" for a last line that has none).
/// </summary>
public sealed class TextSide
{
    private TextSide(IReadOnlyList<string> lines, IReadOnlyList<string> terminators)
    {
        Lines = lines;
        Terminators = terminators;
    }

    public IReadOnlyList<string> Lines { get; }

    public IReadOnlyList<string> Terminators { get; }

    /// <summary>
    /// Reads the whole source and splits it into lines. The encoding is guessed from the first
    /// 4096 bytes; the rest must decode in it without a fault, else InvalidDataException.
    /// </summary>
    public static TextSide Load(IContentSource source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        var length = source.Length;
        if (length > int.MaxValue / 2)
            throw new InvalidDataException(source.DisplayName + " is too large for a line comparison.");
        var bytes = new byte[length];
        var read = 0;
        while (read < bytes.Length)
        {
            ct.ThrowIfCancellationRequested();
            var count = source.Read(read, bytes.AsSpan(read, Math.Min(1 << 20, bytes.Length - read)));
            if (count <= 0) throw new IOException(source.DisplayName + " ended while its text was read.");
            read += count;
        }
        var guess = TextDecoding.Detect(bytes.AsSpan(0, Math.Min(4096, bytes.Length)));
        if (guess.LooksBinary)
            throw new InvalidDataException(source.DisplayName + " looks binary (" + guess.Evidence + "); it has no line view.");
        string text;
        try
        {
            text = Strict(guess.Encoding).GetString(bytes, guess.PreambleLength, bytes.Length - guess.PreambleLength);
        }
        catch (DecoderFallbackException)
        {
            throw new InvalidDataException(source.DisplayName + " does not decode as " + guess.Encoding.EncodingName
                + " throughout (" + guess.Evidence + " at its start); it has no line view.");
        }
        ct.ThrowIfCancellationRequested();
        var lines = new List<string>();
        var terminators = new List<string>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is not ('\n' or '\r')) continue;
            lines.Add(text[start..i]);
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
            {
                terminators.Add("\r\n");
                i++;
            }
            else terminators.Add(c == '\n' ? "\n" : "\r");
            start = i + 1;
        }
        if (start < text.Length)
        {
            lines.Add(text[start..]);
            terminators.Add("");
        }
        return new TextSide(lines, terminators);
    }

    /// <summary>The same encoding, throwing on bytes it cannot decode instead of replacing them.</summary>
    private static Encoding Strict(Encoding encoding) => encoding.CodePage switch
    {
        65001 => new UTF8Encoding(false, true),
        1200 => new UnicodeEncoding(false, false, true),
        1201 => new UnicodeEncoding(true, false, true),
        _ => Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
    };
}
