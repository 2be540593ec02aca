using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace LanteZo.Core.Archives;

/// <summary>
/// The process-wide encoding for archive member names that carry no encoding tag,
/// following the OEM code page of the current culture.
/// </summary>
internal static partial class ArchiveLegacyNames
{
    /// <summary>
    /// The value is cached per OEM code page of the current culture and rebuilt when that page
    /// changes. Racing threads may build it twice, which is harmless.
    /// </summary>
    internal static Encoding Encoding
    {
        get
        {
            var culture = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
            var last = _last;
            if (last is not null && last.CulturePage == culture) return last;
            return _last = new LegacyNameEncoding(CultureOem(culture)) { CulturePage = culture };
        }
    }

    /// <summary>
    /// The cast holds because the getter only ever returns LegacyNameEncoding.
    /// </summary>
    internal static string Decode(ReadOnlySpan<byte> bytes) => ((LegacyNameEncoding)Encoding).Decode(bytes);

    internal static ZipArchive OpenZip(Stream stream, bool leaveOpen, Encoding? names = null)
        => new(stream, ZipArchiveMode.Read, leaveOpen, names ?? Encoding);

    private static volatile LegacyNameEncoding? _last;

    private static readonly DecoderFallback Unmapped = new DecoderReplacementFallback(new Rune(0xfffd).ToString());
}
