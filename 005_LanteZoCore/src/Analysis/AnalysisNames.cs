using System.Globalization;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Shows recorded names, paths and messages safely. Recorded text is untrusted: control and
/// bidirectional-format characters are made visible instead of acting on the display, and every
/// text is cut to a caller-chosen length.
/// </summary>
public static class AnalysisNames
{
    private const string Ellipsis = "…";

    /// <summary>Why a chosen file without a local path is refused.</summary>
    public const string LocalFilePathRequirement = "Only a file with a local path on this computer can be opened.";

    /// <summary>
    /// Text fit for one label. A name (<paramref name="name"/> true) keeps every character visible:
    /// controls become \u escapes and leading or trailing spaces are marked. Plain text turns
    /// line breaks and other controls into single spaces. The result is at most
    /// <paramref name="maximum"/> characters, ending with "…" when cut; with
    /// <paramref name="ends"/> the "…" stands in the middle, so both ends of a long path stay.
    /// </summary>
    public static string Display(string? text, int maximum = 400, bool name = true, bool ends = false)
    {
        if (string.IsNullOrEmpty(text)) return "";
        if (maximum < 1) maximum = 1;
        var builder = new StringBuilder(Math.Min(text.Length, maximum) + 8);
        for (int i = 0; i < text.Length && (ends || builder.Length <= maximum); i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                builder.Append(c).Append(text[++i]);
                continue;
            }
            if (char.IsSurrogate(c)) { builder.Append('\uFFFD'); continue; }
            bool hidden = char.IsControl(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format;
            if (!hidden) builder.Append(c);
            else if (name) builder.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            else if (builder.Length == 0 || builder[^1] != ' ') builder.Append(' ');
        }
        string shown = builder.ToString();
        if (!name) shown = shown.Trim();
        else if (shown.Length != 0 && (shown[0] == ' ' || shown[^1] == ' ')) shown = "“" + shown + "”";
        if (shown.Length > maximum)
        {
            int keep = Math.Max(0, maximum - Ellipsis.Length);
            int tail = ends ? keep / 2 : 0;
            keep -= tail;
            if (keep > 0 && char.IsHighSurrogate(shown[keep - 1])) keep--;
            if (tail > 0 && char.IsLowSurrogate(shown[^tail])) tail--;
            shown = shown[..keep] + Ellipsis + shown[^tail..];
        }
        return shown;
    }

    /// <summary>A recorded path's name as a label.</summary>
    public static string DisplayName(AnalysisPathMetadata path, int maximum = 400)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (path.Name.Length != 0) return Display(path.Name, maximum);
        return NameEvidence(path) is { } evidence ? Display(evidence, maximum, false) : "(unnamed)";
    }

    /// <summary>A node's name as a label; a node with no name shows its raw-name evidence instead.</summary>
    public static string DisplayName(AnalysisNode node, int maximum = 400)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (node.Name.Length != 0) return Display(node.Name, maximum);
        return NameEvidence(node) is { } evidence ? Display(evidence, maximum, false) : "(unnamed)";
    }

    /// <summary>A local path, shown with the separators of <paramref name="rules"/>.</summary>
    public static string DisplayPath(string path, AnalysisNameRules rules)
    {
        ArgumentNullException.ThrowIfNull(path);
        var shown = rules == AnalysisNameRules.Windows ? path.Replace('/', '\\') : path;
        return Display(shown, 4096);
    }

    /// <summary>
    /// True for a name one folder can hold and a path component can carry: not empty, not "." or
    /// "..", without a separator or NUL, and on Windows rules without a character Windows refuses
    /// in a name, nor a trailing dot or space. Names in <paramref name="reserved"/> are refused too.
    /// </summary>
    public static bool IsOrdinaryChild(string? name, bool windows = false, IReadOnlyCollection<string>? reserved = null)
    {
        if (reserved is not null && name is not null &&
            reserved.Contains(name, windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal)) return false;
        if (string.IsNullOrEmpty(name) || name is "." or ".." || name.Contains('/') || name.Contains('\0')) return false;
        if (Encoding.UTF8.GetByteCount(name) > AnalysisLimits.RawNameBytes) return false;
        if (!windows) return true;
        if (name.IndexOfAny(['\\', ':', '*', '?', '"', '<', '>', '|']) >= 0) return false;
        if (name.Any(c => c < ' ')) return false;
        return name[^1] is not ('.' or ' ');
    }

    /// <summary>
    /// True for a name a source may have returned for a child: not empty, not "." or "..", no
    /// separator or NUL, and a raw form of 1 to RawNameBytes bytes.
    /// </summary>
    public static bool IsObservedChild(string? name, bool windows, int rawLength)
    {
        if (string.IsNullOrEmpty(name) || name is "." or ".." || name.Contains('/') || name.Contains('\0')) return false;
        if (windows && name.Contains('\\')) return false;
        return rawLength >= 1 && rawLength <= AnalysisLimits.RawNameBytes;
    }

    /// <summary>
    /// The extension without its dot, as written: "Photo.JPG" gives "JPG". A name with no dot, one
    /// ending in a dot, or a leading-dot name with no other dot (".profile") has none.
    /// </summary>
    public static string Extension(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        int dot = name.LastIndexOf('.');
        return dot <= 0 || dot == name.Length - 1 ? "" : name[(dot + 1)..];
    }

    /// <summary>
    /// A line naming the raw bytes of a name that its display form does not carry exactly (a Unix
    /// name that is not UTF-8, or a name with hidden characters), or null when the shown name is the
    /// recorded one.
    /// </summary>
    public static string? NameEvidence(AnalysisNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return NameEvidence(node.Name, node.NameEncoding, node.RawName);
    }

    public static string? NameEvidence(AnalysisPathMetadata path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return NameEvidence(path.Name, path.NameEncoding, path.RawName);
    }

    private static string? NameEvidence(string name, string encoding, System.Collections.Immutable.ImmutableArray<byte> raw)
    {
        if (raw.IsDefaultOrEmpty) return null;
        bool exact;
        try { exact = AnalysisRawNames.Encode(encoding, name).AsSpan().SequenceEqual(raw.AsSpan()); }
        catch (Exception error) when (error is ArgumentException or DecoderFallbackException or EncoderFallbackException or InvalidDataException) { exact = false; }
        if (exact && Display(name, int.MaxValue) == name) return null;
        int shown = Math.Min(raw.Length, 64);
        string hex = Convert.ToHexString(raw.AsSpan(0, shown));
        return $"Raw name ({encoding}, {raw.Length} bytes): {hex}{(shown < raw.Length ? Ellipsis : "")}";
    }

    /// <summary>The kind of a recorded entity, as a word for a details line.</summary>
    public static string EntityKind(AnalysisKind kind) => kind switch
    {
        AnalysisKind.Directory => "Folder",
        AnalysisKind.File => "File",
        AnalysisKind.Link => "Link",
        AnalysisKind.Special => "Special item",
        _ => "Unknown"
    };
}
