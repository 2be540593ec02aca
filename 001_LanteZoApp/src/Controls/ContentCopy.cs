/*
 * Reads a capped byte range from a PagedReader and renders it as hex, printable ASCII, decoded
 * source text or display text, returning a ContentCopyResult that carries copied and requested
 * lengths and why it may be incomplete. The source revision and length are sampled before the read
 * and again after rendering, and any difference yields an empty incomplete result with a reason.
 * Text cut at the cap or by a short read is pulled back to a character boundary by BoundaryBefore,
 * and DisplayText then expands tabs and makes control characters visible.
 */
using LanteZo.Core.Content;
using LanteZo.Core.Resources;
using System.Text;

namespace LanteZo.App.Controls;

/// <summary>Bounded, complete indexed text source copy for the active Content access mode.</summary>
internal static class ContentCopy
{
    /// <summary>
    /// 1,048,576 bytes is the most a single copy returns; longer ranges are cut and flagged as
    /// exceeded.
    /// </summary>
    internal const int ByteLimit = 1 * 1024 * 1024;

    internal static string CanceledMessage(bool publicationStarted)
        => publicationStarted ? "Copy was canceled after a clipboard write began. The clipboard backend may already have received that captured result." : "Copy canceled. No new clipboard result was published.";

    /// <summary>Publish the copied segment and its copied/total metadata as one app result.</summary>
    internal static ContentCopyResult Read(PagedReader reader, long start, long length, ContentCopyRepresentation representation, Encoding encoding, int displayColumn, ContentRevision? expectedRevision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The last test rejects ranges where start plus length would overflow a long.
        if (start < 0 || length < 0 || start > long.MaxValue - length) throw new ArgumentOutOfRangeException(nameof(start));
        // Incomplete results keep the requested length and the exceeded flag, but carry empty text
        // and zero copied bytes.
        ContentCopyResult Incomplete(string why) => new("", length, 0, ByteLimit, representation, length > ByteLimit, false, why);
        ContentRevision? before = null, after = null; long beforeLength = 0, afterLength = 0;
        reader.WithSource(source => { before = source.GetRevision(); beforeLength = source.Length; });
        ct.ThrowIfCancellationRequested();
        // Comparing the source length with reader.Length also catches a reader whose known length
        // no longer matches its source.
        if ((expectedRevision is { } expected && before != expected) || beforeLength != reader.Length) return Incomplete("The source changed before Copy. Review the current content and copy again.");
        bool text = representation is ContentCopyRepresentation.DisplayedText or ContentCopyRepresentation.SourceText;
        bool exceeded = length > ByteLimit; int returned = (int)Math.Min(length, ByteLimit);
        // For a 3 MiB text copy, returned is 1,048,576 and requested is 1,048,592, so the 16 extra
        // bytes show whether the character at the cap continues past it; ranges within the cap
        // read exactly their length.
        int requested = (int)Math.Min(length, returned + (text && exceeded ? 16 : 0)); // exact UTF-8 boundary lookahead
        var bytes = new byte[requested]; int n = reader.Read(start, bytes, ct); ct.ThrowIfCancellationRequested();
        // A short read marks the result as stopped and limits the copy to the bytes that arrived.
        bool stopped = n < requested; returned = Math.Min(n, returned);
        // Trimming is needed only when the text was cut; a complete read ends where the requested
        // range ends.
        if (text && (exceeded || stopped)) returned = BoundaryBefore(bytes.AsSpan(0, n), returned, encoding); // do not split a logical character
        // PrintableBytes keeps bytes 0x20 to 0x7E and writes '.' for the rest, so bytes 41 00 0A
        // become "A..".
        string rendered = representation switch { ContentCopyRepresentation.HexBytes => Convert.ToHexString(bytes.AsSpan(0, returned)), ContentCopyRepresentation.PrintableBytes => new(bytes.AsSpan(0, returned).ToArray().Select(b => b is >= 0x20 and < 0x7F ? (char)b : '.').ToArray()), _ => encoding.GetString(bytes, 0, returned) };
        if (representation == ContentCopyRepresentation.DisplayedText) rendered = DisplayText(rendered, displayColumn);
        reader.WithSource(source => { after = source.GetRevision(); afterLength = source.Length; });
        ct.ThrowIfCancellationRequested();
        // Because this second sample is taken after rendering, a source change at any point during
        // the read discards the text.
        if (before != after || beforeLength != afterLength) return Incomplete("The source changed during Copy. Nothing was copied; review the current content and try again.");
        // Only SourceText is checked, since DisplayText has already turned NUL into '·'.
        if (representation == ContentCopyRepresentation.SourceText && rendered.Contains('\0')) return Incomplete("Source text contains U+0000 (NUL). Native text clipboards can stop at NUL, so it was not copied. Choose Copy displayed text for visible symbols, or Hex mode for original byte values.");
        // Reached when nothing could be read from a non-empty range; the reader's own error is
        // preferred as the reason.
        if (n == 0 && length > 0) return Incomplete("INCOMPLETE READING: no bytes could be copied from the requested range. " + (reader.ReadError ?? "The source ended before its reported length."));
        return new(rendered, length, returned, ByteLimit, representation, exceeded, stopped, null);
    }

    /// <summary>Largest valid UTF-8/UTF-16 prefix, using a full charset encoder otherwise.</summary>
    internal static int BoundaryBefore(ReadOnlySpan<byte> bytes, int limit, Encoding encoding)
    {
        limit = Math.Min(limit, bytes.Length);
        if (encoding is UTF8Encoding)
        {
            // Scanning starts at most 3 bytes before the limit, and last records the end of each
            // whole sequence that still fits. With limit 10 and a 4-byte character at bytes 8 to
            // 11, byte 7 ends at 8, the character would end at 12, and 8 is returned.
            int boundary = Math.Max(0, limit - 3), last = boundary;
            while (boundary < bytes.Length && boundary < limit)
            {
                // NeedMoreData means the sequence runs past the end of the buffer, so the cut
                // stays before it.
                if (Rune.DecodeFromUtf8(bytes[boundary..], out _, out int consumed) == System.Buffers.OperationStatus.NeedMoreData) break;
                // Every step advances at least one byte, so the loop ends even on invalid data.
                consumed = Math.Max(1, consumed); if (boundary + consumed > limit) break; last = boundary += consumed;
            }
            return last;
        }
        if (encoding is UnicodeEncoding)
        {
            // UTF-16 cuts are rounded down to whole 2-byte code units, for example 11 to 10.
            limit -= limit % 2; if (limit >= 2)
            {
                // For code page 1201 the code unit is read high byte first, otherwise low byte
                // first.
                bool little = encoding.CodePage == 1201;
                int high = little ? (bytes[limit - 2] << 8) | bytes[limit - 1] : bytes[limit - 2] | (bytes[limit - 1] << 8);
                if (high is >= 0xD800 and <= 0xDBFF)
                {
                    int low = limit + 1 < bytes.Length ? little ? (bytes[limit] << 8) | bytes[limit + 1] : bytes[limit] | (bytes[limit + 1] << 8) : -1;
                    // A high surrogate just before the cut is dropped when its low surrogate
                    // follows or the buffer ends there, so a pair is never split.
                    if (low == -1 || low is >= 0xDC00 and <= 0xDFFF) limit -= 2;
                }
            }
            return limit;
        }
        // UTF-32 cuts round down to whole 4-byte units, for example 10 to 8.
        if (encoding is UTF32Encoding) return limit - (limit % 4);
        // Other multibyte charsets are decoded in full, and the cut moves to the end of the last
        // decoded atom that ends at or before the limit.
        return encoding.IsSingleByte ? limit : (int)TextSourceSegment.Decode(bytes, 0, encoding, default, 0).Atoms.LastOrDefault(a => a.ByteEnd <= limit).ByteEnd;
    }

    /// <summary>Visible, terminal-cell-correct text variant.</summary>
    internal static string DisplayText(string source, int initialColumn = 0)
    {
        // Column counting starts at initialColumn so tab stops line up with where the copy begins
        // on screen.
        var output = new StringBuilder(source.Length); int column = initialColumn;
        foreach (char c in source)
        {
            if (c is '\n' or '\r') { output.Append(c); column = 0; continue; }
            // Tab stops fall every 4 columns: at column 6 the tab becomes 2 spaces and the column
            // moves to 8.
            if (c == '\t') { int w = 4 - column % 4; output.Append(' ', w); column += w; continue; }
            // Other C0 controls become Control Pictures at U+2400 plus their code, so ESC becomes
            // U+241B and DEL becomes U+2421.
            output.Append(c is >= ' ' and not '\x7F' ? c : c == '\0' ? '·' : (char)(0x2400 + (c == '\x7F' ? '!' : c)));
            column++;
        }
        return output.ToString();
    }

}
