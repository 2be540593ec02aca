using System.Globalization;
using System.Text;

namespace LanteZo.Core.Content;

/// <summary>Finds bytes or text in paged content, a window at a time; -1 when there is no match.</summary>
public static class ContentSearch
{
    private const int Window = 256 * 1024;

    /// <summary>Reads hex bytes such as "4D 5A", "4d5a" or "0x4D,0x5A"; null when the text is not whole bytes of hex.</summary>
    public static byte[]? ParseHex(string text)
    {
        var digits = new StringBuilder();
        foreach (var part in text.Split([' ', ',', ';', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            var body = part.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? part[2..] : part;
            if (body.Length == 0 || !body.All(char.IsAsciiHexDigit)) return null;
            // A lone digit in a separated list is one byte ("0x4" is 04).
            digits.Append(body.Length % 2 == 1 && text.IndexOfAny([' ', ',', ';', '\t']) >= 0 ? "0" + body : body);
        }
        if (digits.Length == 0 || digits.Length % 2 == 1) return null;
        return Convert.FromHexString(digits.ToString());
    }

    /// <summary>The first offset at or after <paramref name="from"/> where <paramref name="pattern"/> starts.</summary>
    public static long FindBytes(PagedReader reader, long from, byte[] pattern, CancellationToken ct)
    {
        if (pattern.Length == 0) return -1;
        var buffer = new byte[Window + pattern.Length - 1];
        for (var start = Math.Max(0, from); start < reader.Length; start += Window)
        {
            ct.ThrowIfCancellationRequested();
            var read = reader.Read(start, buffer, ct);
            var at = buffer.AsSpan(0, read).IndexOf(pattern);
            if (at >= 0) return start + at;
            if (read < buffer.Length) break;
        }
        return -1;
    }

    /// <summary>The last offset before <paramref name="from"/> where <paramref name="pattern"/> starts.</summary>
    public static long FindBytesBackward(PagedReader reader, long from, byte[] pattern, CancellationToken ct)
    {
        if (pattern.Length == 0) return -1;
        var end = Math.Min(from, reader.Length);
        while (end > 0)
        {
            ct.ThrowIfCancellationRequested();
            var start = Math.Max(0, end - Window);
            var length = (int)Math.Min(end - start + pattern.Length - 1, reader.Length - start);
            var buffer = new byte[length];
            var read = reader.Read(start, buffer, ct);
            var at = buffer.AsSpan(0, read).LastIndexOf(pattern);
            if (at >= 0 && start + at < from) return start + at;
            end = start;
        }
        return -1;
    }

    /// <summary>The first offset at or after <paramref name="from"/> where the text starts, in <paramref name="encoding"/>.</summary>
    public static long FindText(PagedReader reader, Encoding encoding, long from, string pattern, bool matchCase, CancellationToken ct)
    {
        if (pattern.Length == 0) return -1;
        if (matchCase) return FindBytes(reader, from, encoding.GetBytes(pattern), ct);
        var unit = TextDecoding.UnitSize(encoding);
        var overlap = encoding.GetMaxByteCount(pattern.Length);
        for (var start = Align(Math.Max(0, from), unit); start < reader.Length; start += Window)
        {
            ct.ThrowIfCancellationRequested();
            var buffer = new byte[Window + overlap];
            var read = reader.Read(start, buffer, ct);
            var hit = Search(buffer.AsSpan(0, read), encoding, pattern, backward: false);
            if (hit >= 0) return start + hit;
            if (read < buffer.Length) break;
        }
        return -1;
    }

    /// <summary>The last offset before <paramref name="from"/> where the text starts.</summary>
    public static long FindTextBackward(PagedReader reader, Encoding encoding, long from, string pattern, bool matchCase, CancellationToken ct)
    {
        if (pattern.Length == 0) return -1;
        if (matchCase) return FindBytesBackward(reader, from, encoding.GetBytes(pattern), ct);
        var unit = TextDecoding.UnitSize(encoding);
        var overlap = encoding.GetMaxByteCount(pattern.Length);
        var end = Math.Min(from, reader.Length);
        while (end > 0)
        {
            ct.ThrowIfCancellationRequested();
            var start = Align(Math.Max(0, end - Window), unit);
            var buffer = new byte[(int)Math.Min(end - start + overlap, reader.Length - start)];
            var read = reader.Read(start, buffer, ct);
            var hit = Search(buffer.AsSpan(0, read), encoding, pattern, backward: true, limit: (int)(end - start));
            if (hit >= 0) return start + hit;
            end = start;
        }
        return -1;
    }

    /// <summary>Decodes the window and maps a case-insensitive hit back to its byte offset.</summary>
    private static int Search(ReadOnlySpan<byte> bytes, Encoding encoding, string pattern, bool backward, int limit = int.MaxValue)
    {
        var text = encoding.GetString(bytes);
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        var index = backward
            ? compare.LastIndexOf(text, pattern, CompareOptions.IgnoreCase)
            : compare.IndexOf(text, pattern, CompareOptions.IgnoreCase);
        while (index >= 0)
        {
            var offset = encoding.GetByteCount(text.AsSpan(0, index));
            if (offset < limit) return offset;
            if (!backward || index == 0) return -1;
            index = compare.LastIndexOf(text, pattern, index - 1, CompareOptions.IgnoreCase);
        }
        return -1;
    }

    private static long Align(long offset, int unit) => offset - offset % unit;
}
