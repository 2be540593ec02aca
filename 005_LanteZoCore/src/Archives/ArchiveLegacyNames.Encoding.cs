using System.Text;

namespace LanteZo.Core.Archives;

internal static partial class ArchiveLegacyNames
{
    /// <summary>
    /// The OEM code page the culture names. Bytes the page cannot map become U+FFFD when decoded;
    /// a page the runtime does not know falls back to code page 437.
    /// </summary>
    private static Encoding CultureOem(int page)
    {
        var provider = CodePagesEncodingProvider.Instance;
        return provider.GetEncoding(page, EncoderFallback.ExceptionFallback, Unmapped)
            ?? provider.GetEncoding(437, EncoderFallback.ExceptionFallback, Unmapped)
            ?? Encoding.Latin1;
    }

    /// <summary>
    /// The legacy name encoding: the culture's OEM page, remembered with the culture page it was
    /// built for, so the cache can tell when the culture changed.
    /// </summary>
    private sealed class LegacyNameEncoding(Encoding oem) : Encoding(oem.CodePage, oem.EncoderFallback, oem.DecoderFallback)
    {
        internal int CulturePage { get; init; }

        internal string Decode(ReadOnlySpan<byte> bytes) => oem.GetString(bytes);

        public override string WebName => oem.WebName;
        public override bool IsSingleByte => oem.IsSingleByte;
        public override int GetByteCount(char[] chars, int index, int count) => oem.GetByteCount(chars, index, count);
        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) =>
            oem.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
        public override int GetCharCount(byte[] bytes, int index, int count) => oem.GetCharCount(bytes, index, count);
        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) =>
            oem.GetChars(bytes, byteIndex, byteCount, chars, charIndex);
        public override int GetMaxByteCount(int charCount) => oem.GetMaxByteCount(charCount);
        public override int GetMaxCharCount(int byteCount) => oem.GetMaxCharCount(byteCount);
        public override Decoder GetDecoder() => oem.GetDecoder();
        public override Encoder GetEncoder() => oem.GetEncoder();
    }
}
