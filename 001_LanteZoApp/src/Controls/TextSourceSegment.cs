using System.Text;

namespace LanteZo.App.Controls;

/// <summary>
/// A run of source bytes decoded into its characters, each with the bytes it came from, so a cut
/// can fall on a character boundary of any charset.
/// </summary>
internal sealed record TextSourceSegment(IReadOnlyList<TextSourceSegment.Atom> Atoms)
{
    /// <summary>One decoded character (or surrogate pair) and its byte range in the source.</summary>
    internal readonly record struct Atom(long ByteStart, long ByteEnd, string Text);

    /// <summary>
    /// Decodes <paramref name="bytes"/> from <paramref name="start"/> on; byte positions count from
    /// <paramref name="sourceOffset"/>. Bytes that end no character leave no atom.
    /// </summary>
    internal static TextSourceSegment Decode(ReadOnlySpan<byte> bytes, long sourceOffset, Encoding encoding, CancellationToken ct, int start)
    {
        var decoder = encoding.GetDecoder();
        var atoms = new List<Atom>();
        var chars = new char[Math.Max(2, encoding.GetMaxCharCount(1))];
        long atomStart = sourceOffset + start;
        for (int i = start; i < bytes.Length; i++)
        {
            if ((i & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            int count = decoder.GetChars(bytes.Slice(i, 1), chars, flush: false);
            // A high surrogate waits for its pair, so the pair forms one atom.
            if (count == 0 || char.IsHighSurrogate(chars[count - 1]) && count == 1) continue;
            long end = sourceOffset + i + 1;
            atoms.Add(new Atom(atomStart, end, new string(chars, 0, count)));
            atomStart = end;
        }
        return new TextSourceSegment(atoms);
    }
}
