/*
 * Builds a colour table for file listings from GNU LS_COLORS or BSD LSCOLORS text and answers
 * which colour entry applies to a file. FromEnvironment picks the source variable and hands the
 * text to Parse or ParseBsd. Parse splits the text on colons and turns each value into an Entry
 * through ParseSgr. Both parsers fill a per-type map, a suffix list and the ordered Entries list.
 * Match then walks a per-type fallback chain and ends in a longest-suffix lookup. Xterm256 turns a
 * palette index from an Entry into RGB.
 */
using System.Globalization;
using LanteZo.Themes;

namespace LanteZo.Terminal;

/* Listing colours read from LS_COLORS (GNU) or LSCOLORS (BSD), looked up by file type and name suffix. */
internal sealed class LsColors {
    /// <summary>
    /// Twenty-two letters, read by ParseBsd as eleven foreground/background pairs in the order of
    /// its types array.
    /// </summary>
    internal const string BsdDefault = "exfxcxdxbxegedabagacad";

    /// <summary>
    /// Colon-separated key=SGR pairs in the same format that Parse accepts, including *suffix keys.
    /// </summary>
    internal const string GnuDefaults =
        "rs=0:di=01;34:ln=01;36:mh=00:pi=40;33:so=01;35:do=01;35:bd=40;33;01:cd=40;33;01:or=40;31;01:mi=00:su=37;41:sg=30;43:ca=00:tw=30;42:ow=34;42:st=37;44:ex=01;32:*.tar=01;31:*.tgz=01;31:*.zip=01;31:*.gz=01;31:*.jpg=01;35:*.png=01;35:*.mp3=00;36:*.flac=00;36:*~=00;90:*#=00;90:*.bak=00;90:*.tmp=00;90";

    /// <summary>
    /// Set only by the exact entry "ln=target"; that entry stores no colour and leaves the link
    /// type unset.
    /// </summary>
    internal bool LinkAsTarget { get; private set; }
    /// <summary>
    /// Holds every stored entry in parse order, including each repeat of a key. If "di" appears
    /// twice, _types keeps only the later entry, but both stay in this list.
    /// </summary>
    internal List<Entry> Entries { get; } = new();
    internal bool HasDirectory => _types.ContainsKey(LsTypeKey.Directory);

    /// <summary>
    /// Lookup is ordinal, so "DI" is not recognised. Keys missing from this table, such as "rs" or
    /// "do", are dropped by Parse.
    /// </summary>
    private static readonly Dictionary<string, LsTypeKey> Keys = new(StringComparer.Ordinal) {
        ["fi"] = LsTypeKey.File,
        ["di"] = LsTypeKey.Directory,
        ["ln"] = LsTypeKey.Link,
        ["or"] = LsTypeKey.Orphan,
        ["mi"] = LsTypeKey.Missing,
        ["ex"] = LsTypeKey.Executable,
        ["pi"] = LsTypeKey.Fifo,
        ["so"] = LsTypeKey.Socket,
        ["bd"] = LsTypeKey.BlockDevice,
        ["cd"] = LsTypeKey.CharDevice,
        ["su"] = LsTypeKey.SetUid,
        ["sg"] = LsTypeKey.SetGid,
        ["tw"] = LsTypeKey.StickyOtherWritable,
        ["ow"] = LsTypeKey.OtherWritable,
        ["st"] = LsTypeKey.Sticky
    };

    /// <summary>
    /// Index is a palette slot from 0 to 255, or null when TrueColor or no foreground applies.
    /// HadBackground records only that a background was declared; its colour is not kept.
    /// </summary>
    internal sealed record Entry(
        int? Index, Rgb? TrueColor, bool Bold, bool Italic, bool HadBackground);

    private readonly Dictionary<LsTypeKey, Entry> _types = new();
    /// <summary>
    /// Kept as a list rather than a map, so repeated suffixes all stay. SuffixOrFile prefers the
    /// longest match, and among equal lengths the earliest entry wins.
    /// </summary>
    private readonly List<(string Suffix, Entry Entry)> _suffixes = new();
    private bool _ignoreCase;

    /// <summary>
    /// Compares by reference because records compare by value: two keys with the same SGR text give
    /// equal entries, and value equality would return the first one's position for both. Returns -1
    /// when the entry is not in Entries.
    /// </summary>
    internal int IndexOf(Entry entry) {
        for (var i = 0; i < Entries.Count; i++) {
            if (ReferenceEquals(Entries[i], entry)) return i;
        }

        return -1;
    }

    /* NO_COLOR turns colours off; LS_COLORS wins over LSCOLORS, which is only read when CLICOLOR is set.
       On macOS CLICOLOR alone gives the BSD default. */
    internal static LsColors? FromEnvironment(Func<string, string?> env, bool macOS) {
        if (!string.IsNullOrEmpty(env("NO_COLOR"))) return null;
        var defaults = env("LS_COLORS");
        // A non-empty LS_COLORS is used even without CLICOLOR; an empty value falls through to the
        // BSD checks.
        if (defaults is { Length: > 0 }) return Parse(defaults);
        if (!string.IsNullOrEmpty(env("CLICOLOR"))) {
            var bsd = env("LSCOLORS");
            if (bsd is { Length: > 0 }) return ParseBsd(bsd);
            if (macOS) return ParseBsd(BsdDefault);
        }

        // A null result means listings get no colour.
        return null;
    }

    internal static LsColors? Parse(string value) {
        var colors = new LsColors();
        var suffixes = new List<string>();
        foreach (var part in value.Split(':')) {
            var separator = part.IndexOf('=');
            // Skips parts with no '=' or with an empty key, such as "=01" or the empty part
            // produced by "::".
            if (separator <= 0) continue;
            var key = part[..separator];
            var entry = part[(separator + 1)..];
            if (key == "ln" && entry == "target") {
                colors.LinkAsTarget = true;
                continue;
            }

            var parsed = ParseSgr(entry);
            if (parsed == null) continue; // one bad entry never takes the string with it
            // A lone "*" is not taken as a suffix; it fails the Keys lookup and is dropped.
            // "*.tar" stores ".tar", and "*~" stores "~".
            if (key.StartsWith('*') && key.Length > 1) {
                colors._suffixes.Add((key[1..], parsed));
                suffixes.Add(key[1..]);
                colors.Entries.Add(parsed);
            } else if (Keys.TryGetValue(key, out var type)) {
                colors._types[type] = parsed;
                colors.Entries.Add(parsed);
            }
        }

        /* Suffixes match regardless of case unless two of them differ only in case. */
        colors._ignoreCase = suffixes.GroupBy(suffix => suffix, StringComparer.OrdinalIgnoreCase)
            .All(group => group.Distinct(StringComparer.Ordinal).Count() == 1);
        return colors;
    }

    /* LSCOLORS is eleven foreground/background letter pairs; the foreground picks the colour (upper case is
       bold), a background is only recorded. */
    internal static LsColors? ParseBsd(string value) {
        var colors = new LsColors();
        LsTypeKey[] types = [
            LsTypeKey.Directory, LsTypeKey.Link, LsTypeKey.Socket, LsTypeKey.Fifo, LsTypeKey.Executable,
            LsTypeKey.BlockDevice, LsTypeKey.CharDevice, LsTypeKey.SetUid, LsTypeKey.SetGid,
            LsTypeKey.StickyOtherWritable, LsTypeKey.OtherWritable
        ];
        // Stops at eleven pairs or at the end of the text. For a five-letter value, pairs 0 and 1
        // are read and the odd last letter is ignored.
        for (var i = 0; i < types.Length && (2 * i + 1) < value.Length; i++) {
            var foreground = value[2 * i];
            var background = value[2 * i + 1];
            // Letters 'a' to 'h' map to slots 0 to 7; any other letter, such as 'x', gives no
            // foreground.
            int? index = foreground is >= 'a' and <= 'h'
                ? foreground - 'a'
                : foreground is >= 'A' and <= 'H' ? foreground - 'A' : null;
            var bold = foreground is >= 'A' and <= 'H';
            var declaredBackground = background is (>= 'a' and <= 'h') or (>= 'A' and <= 'H');
            // A pair like "xx" stores nothing, so Match finds no entry for that type.
            if (index is null && !bold && !declaredBackground) continue;
            var entry = new Entry(index, null, bold, false, declaredBackground);
            colors._types[types[i]] = entry;
            colors.Entries.Add(entry);
        }

        return colors;
    }

    /// <summary>
    /// Codes are separated by ';' and later codes override earlier ones. Any part that is not a
    /// plain unsigned number rejects the whole entry, because NumberStyles.None disallows signs and
    /// spaces.
    /// </summary>
    internal static Entry? ParseSgr(string sgr) {
        if (sgr.Length == 0) return null;
        var parts = sgr.Split(';');
        int? index = null;
        Rgb? truecolor = null;
        var bold = false;
        var italic = false;
        var declaredBackground = false;
        for (var i = 0; i < parts.Length; i++) {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var code)) return null;
            switch (code) {
                // Code 0 clears everything set by earlier codes in the same entry.
                case 0:
                    index = null;
                    truecolor = null;
                    bold = italic = declaredBackground = false;
                    break;
                case 1: bold = true; break;
                case 3: italic = true; break;
                case 22: bold = false; break;
                case 23: italic = false; break;
                case >= 30 and <= 37:
                    index = code - 30;
                    truecolor = null;
                    break;
                case 39:
                    index = null;
                    truecolor = null;
                    break;
                // Code 49 never sets the background flag, and it does not clear a flag that an
                // earlier code set.
                case >= 40 and <= 47 or 49 or >= 100 and <= 107:
                    declaredBackground = declaredBackground || code is not 49;
                    break;
                case >= 90 and <= 97:
                    // Bright foregrounds map to slots 8 to 15; for example, 92 gives slot 10.
                    index = code - 90 + 8;
                    truecolor = null;
                    break;
                case 38 or 48:
                    if (i + 1 >= parts.Length) return null; // 38/48 without a mode rejects the entry
                    // For example, "38;5;208" sets slot 208 and skips the two parts it consumed;
                    // "48;5;n" only marks a background.
                    if (parts[i + 1] == "5" && i + 2 < parts.Length &&
                        int.TryParse(parts[i + 2], NumberStyles.None, CultureInfo.InvariantCulture, out var slot) &&
                        slot is >= 0 and <= 255) {
                        if (code == 38) {
                            index = slot;
                            truecolor = null;
                        } else {
                            declaredBackground = true;
                        }

                        i += 2;
                    } else if (parts[i + 1] == "2" && i + 4 < parts.Length &&
                               byte.TryParse(parts[i + 2], NumberStyles.None, CultureInfo.InvariantCulture,
                                   out var red) &&
                               byte.TryParse(parts[i + 3], NumberStyles.None, CultureInfo.InvariantCulture,
                                   out var green) &&
                               byte.TryParse(parts[i + 4], NumberStyles.None, CultureInfo.InvariantCulture,
                                   out var blue)) {
                        if (code == 38) {
                            truecolor = new Rgb(red, green, blue);
                            index = null;
                        } else {
                            declaredBackground = true;
                        }

                        i += 4;
                    } else return null; // a malformed extended colour rejects the entry
                    break;
            }
        }

        // An entry such as "00" sets nothing and returns null, so Parse drops it. One that only
        // declares a background is kept with just HadBackground set.
        if (index is null && truecolor is null && !bold && !italic) {
            return declaredBackground ? new Entry(null, null, false, false, true) : null;
        }

        return new Entry(index, truecolor, bold, italic, declaredBackground);
    }

    // The keys tried, in order, for a type; reaching File means the name's suffix, then fi.
    private static LsTypeKey[] Chain(LsTypeKey type) => type switch {
        LsTypeKey.StickyOtherWritable => [
            LsTypeKey.StickyOtherWritable, LsTypeKey.OtherWritable, LsTypeKey.Sticky, LsTypeKey.Directory
        ],
        LsTypeKey.OtherWritable or LsTypeKey.Sticky => [type, LsTypeKey.Directory],
        LsTypeKey.Orphan => [LsTypeKey.Orphan, LsTypeKey.Link],
        LsTypeKey.SetUid or LsTypeKey.SetGid => [type, LsTypeKey.Executable, LsTypeKey.File],
        LsTypeKey.Executable => [LsTypeKey.Executable, LsTypeKey.File],
        _ => [type]
    };

    /// <summary>
    /// The first key in the chain that has an entry wins. Reaching File hands the name to the
    /// suffix lookup. For example, a set-uid file with no "su" and no "ex" entry gets its suffix or
    /// "fi" colour, while a directory with no "di" entry gets null.
    /// </summary>
    internal Entry? Match(LsTypeKey type, string name) {
        foreach (var candidate in Chain(type)) {
            if (candidate == LsTypeKey.File) return SuffixOrFile(name);
            if (_types.TryGetValue(candidate, out var found)) return found;
        }

        return null;
    }

    internal bool Has(LsTypeKey type) => _types.ContainsKey(type);

    /// <summary>
    /// Picks the longest matching suffix, so "a.tar.gz" takes "*.tar.gz" over "*.gz". With no match
    /// it falls back to the "fi" entry, or null if there is none.
    /// </summary>
    private Entry? SuffixOrFile(string name) {
        Entry? suffix = null;
        var longest = -1;
        var comparison = _ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        foreach (var (text, found) in _suffixes) {
            if (text.Length > longest && name.EndsWith(text, comparison)) {
                suffix = found;
                longest = text.Length;
            }
        }

        return suffix ?? _types.GetValueOrDefault(LsTypeKey.File);
    }

    /* The xterm 256-colour palette from index 16 on: the 6x6x6 cube, then the grey ramp. */
    internal static Rgb Xterm256(int index) {
        static byte Level(int step) => (byte)(step == 0 ? 0 : 55 + 40 * step);
        if (index >= 232) {
            var grey = (byte)(8 + 10 * (index - 232));
            return new Rgb(grey, grey, grey);
        }

        var cube = index - 16;
        return new Rgb(Level(cube / 36), Level(cube / 6 % 6), Level(cube % 6));
    }
}

/// <summary>The file types LS_COLORS and LSCOLORS colour, one for each two-letter key.</summary>
internal enum LsTypeKey {
    /// <summary>
    /// Chain entries that reach File send matching to the name-suffix lookup before the "fi" key.
    /// </summary>
    File,
    Directory,
    Link,
    Orphan,
    Missing,
    Executable,
    Fifo,
    Socket,
    BlockDevice,
    CharDevice,
    SetUid,
    SetGid,
    StickyOtherWritable,
    OtherWritable,
    Sticky,

    /// <summary>A link whose target is gone: the "or" key.</summary>
    OrphanLink = Orphan,
}
