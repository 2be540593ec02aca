/*
 * Turns a password into bytes: UTF-16 little-endian without a BOM for 7z, UTF-8 without a BOM
 * otherwise. Both encoders throw on unpaired surrogates, which is reported as InvalidPassword, as
 * is any result over 1024 encoded bytes.
 */
using System.Text;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static class ArchivePasswordEncoding {
    internal const int MaximumBytes = 1024;
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly UnicodeEncoding Utf16 = new(false, false, true);
    internal static byte[] Encode(ReadOnlySpan<char> password, bool sevenZip) {
        // Every char encodes to at least one byte in either encoding, so more than 1024 chars can
        // be rejected without encoding.
        if (password.Length > MaximumBytes) throw Invalid();
        Encoding encoder = sevenZip ? Utf16 : Utf8;
        try {
            var count = encoder.GetByteCount(password);
            if (count > MaximumBytes) throw Invalid();
            var bytes = new byte[count];
            encoder.GetBytes(password, bytes);
            return bytes;
        } catch (EncoderFallbackException) {
            throw Invalid();
        }
    }
    private static ArchiveWriteException Invalid() => new(
        ArchiveWriteReason.InvalidPassword,
        "The archive password is invalid Unicode or exceeds the supported encoded length.");
}
