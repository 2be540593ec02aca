/*
 * Converts analysis names between text and raw bytes under three encoding tags, utf8, unix-bytes
 * and utf16le, bounded to 65536 bytes or chars, and tests whether a node's bytes and display text
 * convert without loss; an unknown tag or bad input raises InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>
/// The shared lossless name-encoding gate and decoder.
/// </summary>
public static class AnalysisRawNames
{
    /// <summary>
    /// No BOM, and throws on invalid bytes or lone surrogates instead of substituting.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static string Decode(string encoding, ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length is < 1 or > 65536)
        {
            throw Invalid();
        }
        try
        {
            if (encoding == "utf8")
            {
                return Utf8.GetString(bytes);
            }

            if (encoding == "unix-bytes")
            {
                // Unlike utf8, this decoder replaces invalid sequences with U+FFFD instead of
                // failing, so any byte string decodes.
                return Encoding.UTF8.GetString(bytes);
            }

            if (encoding == "utf16le" && bytes.Length % 2 == 0)
            {
                var chars = new char[bytes.Length / 2];
                for (var i = 0; i < chars.Length; i++)
                {
                    // Each little-endian pair becomes one UTF-16 code unit without surrogate
                    // checks; an odd length reaches the final Invalid.
                    chars[i] = (char)BinaryPrimitives.ReadUInt16LittleEndian(bytes[(i * 2)..]);
                }
                return new string(chars);
            }
        }
        catch (DecoderFallbackException)
        {
            throw Invalid();
        }
        throw Invalid();
    }

    public static byte[] Encode(string encoding, string name)
    {
        if (name.Length is < 1 or > 65536)
        {
            throw Invalid();
        }
        try
        {
            if (encoding == "utf16le")
            {
                // 32768 chars make exactly 65536 bytes, the most Decode accepts.
                if (name.Length > 32768)
                {
                    throw Invalid();
                }
                var bytes = new byte[name.Length * 2];
                for (var i = 0; i < name.Length; i++)
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 2), name[i]);
                }
                return bytes;
            }

            // Both tags encode strictly, so a name with a lone surrogate becomes Invalid.
            if (encoding is "utf8" or "unix-bytes")
            {
                if (Utf8.GetByteCount(name) > 65536)
                {
                    throw Invalid();
                }
                return Utf8.GetBytes(name);
            }
        }
        catch (EncoderFallbackException)
        {
            throw Invalid();
        }
        throw Invalid();
    }

    /// <summary>
    /// Whether this node has lossless text: its own bytes decode losslessly and its stored display text is
    /// encodable.
    /// </summary>
    public static bool HasLosslessText(AnalysisNode node)
        => HasLosslessText(node.NameEncoding, node.RawName.AsSpan(), node.Name);

    /// <summary>
    /// The predicate over one node's own bytes and display text, for reads that carry no
    /// <see cref="AnalysisNode"/>.
    /// </summary>
    internal static bool HasLosslessText(string encoding, ReadOnlySpan<byte> raw, string name)
    {
        try
        {
            // Raw bytes are checked only for unix-bytes, whose decode would otherwise hide invalid
            // UTF-8; the display text must encode strictly for every tag.
            if (encoding == "unix-bytes" && !raw.IsEmpty)
            {
                Utf8.GetCharCount(raw);
            }
            Utf8.GetByteCount(name);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    private static InvalidDataException Invalid() => new("Invalid encoded analysis name.");
}
