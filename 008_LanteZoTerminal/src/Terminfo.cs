using System.Buffers.Binary;

namespace LanteZo.Terminal;

/// <summary>
/// Binary compiled terminfo reader (ncurses 5/6 number and legacy formats), restricted
/// to the capabilities of the extended section. Layout: term(5).
/// </summary>
internal sealed class Terminfo
{
    /// <summary>ncurses octal 0432: legacy descriptions with 16-bit numbers.</summary>
    private const int LegacyMagic = 0x011A;
    /// <summary>ncurses octal 01036: descriptions with 32-bit numbers.</summary>
    private const int NumberMagic = 0x021E;
    /// <summary>Largest description file that is read.</summary>
    private const int MaximumSize = 65536;

    /// <summary>
    /// Holds only capabilities found present, compared ordinally, so a name that is absent,
    /// cancelled or unreadable all answer false.
    /// </summary>
    private readonly HashSet<string> _present;

    private Terminfo(HashSet<string> present) => _present = present;

    /// <summary>Whether a capability is present. Absence is what makes a fallback
    /// honest: one we cannot know is never assumed present or absent.</summary>
    internal bool Has(string name) => _present.Contains(name);

    /// <summary>Every extended capability the description defines. Absent from the set
    /// means absent from the database too.</summary>
    internal IReadOnlyCollection<string> Extended => _present;

    /// <summary>The description for <paramref name="term"/>, or null when there is none
    /// or it cannot be trusted. Unreadable descriptions fall back to the flat table;
    /// something that IS a description but was truncated or edited MUST NOT become one,
    /// since an empty answer is a convincing terminal.</summary>
    internal static Terminfo? Find(string term, Func<string, string?> env)
    {
        // TERM comes from the environment, so refuse anything that is not a plain entry
        // name rather than letting it walk the filesystem.
        if (term.Length == 0 || term.Length > 128 || term.Contains('/') || term.Contains('\\')
            || term.Contains("..", StringComparison.Ordinal) || term.Any(char.IsControl))
        {
            return null;
        }

        foreach (var directory in SearchDirectories(env))
        {
            // The one-character bucket, and the hex form hashed or case-insensitive
            // databases use.
            string[] buckets = [term[0].ToString(), ((int)term[0]).ToString("x2", System.Globalization.CultureInfo.InvariantCulture)];
            // The first readable description wins, in search-directory order and then bucket
            // order.
            foreach (var bucket in buckets)
            {
                var path = Path.Join(directory, bucket, term);

                try
                {
                    var file = new FileInfo(path);
                    // The size check keeps ReadAllBytes bounded to 64 KiB; a missing or oversized
                    // file moves on to the next candidate.
                    if (!file.Exists || file.Length > MaximumSize) continue;

                    // A file that is not a description yields null here and the search continues
                    // with the next bucket or directory.
                    var parsed = Parse(File.ReadAllBytes(path));
                    if (parsed is not null) return parsed;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                }
            }
        }

        return null;
    }

    private static IEnumerable<string> SearchDirectories(Func<string, string?> env)
    {
        // TERMINFO is searched first, then ~/.terminfo, then TERMINFO_DIRS, then the system list.
        if (env("TERMINFO") is { Length: > 0 } override_) yield return override_;

        if (env("HOME") is { Length: > 0 } home) yield return Path.Join(home, ".terminfo");

        string[] system = ["/etc/terminfo", "/lib/terminfo", "/usr/share/terminfo",
            "/usr/lib/terminfo", "/usr/share/lib/terminfo", "/usr/local/share/terminfo",
            "/opt/homebrew/share/terminfo", "/usr/local/opt/ncurses/share/terminfo"];

        if (env("TERMINFO_DIRS") is { Length: > 0 } dirs)
        {
            // An empty element stands for the whole system list, so "a::b" searches a, every
            // system directory, then b.
            foreach (var part in dirs.Split(':'))
            {
                if (part.Length > 0) yield return part;
                else
                    foreach (var fallback in system)
                        yield return fallback;
            }
        }

        // The system list always comes last, whether or not TERMINFO_DIRS was set.
        foreach (var directory in system) yield return directory;
    }

    /// <summary>Returns null rather than throwing, leaving the caller to fall back.</summary>
    internal static Terminfo? Parse(ReadOnlySpan<byte> data)
    {
        // The header is six 16-bit fields, 12 bytes; anything shorter cannot be a description.
        if (data.Length < 12) return null;

        var magic = Short(data, 0);
        bool Numbers32 = magic == NumberMagic;
        if (magic != LegacyMagic && !Numbers32) return null;

        // Legacy (octal 0432) numbers are 2 bytes; the extended (octal 01036) number
        // section is 32-bit little-endian.
        var numberSize = Numbers32 ? 4 : 2;

        // Short answers -1 past the end, so a header that runs out and a negative field are both
        // refused below.
        var namesLength = Short(data, 2);
        var boolCount = Short(data, 4);
        var numberCount = Short(data, 6);
        var stringCount = Short(data, 8);
        var stringTable = Short(data, 10);
        if (namesLength < 0 || boolCount < 0 || numberCount < 0 || stringCount < 0 || stringTable < 0)
            return null;

        // Names; booleans are padded to an even length for alignment.
        long at = 12 + namesLength + boolCount;
        // Example: names 40 + booleans 37 after the 12-byte header puts the numbers at 89, padded
        // to 90.
        if (at % 2 != 0) at++;
        // Each string offset is 2 bytes; stringTable is the byte size of the built-in string
        // values.
        at += (long)numberCount * numberSize + stringCount * 2L + stringTable;
        var builtInEnd = at;
        // The extended header also starts on an even offset.
        if (at % 2 != 0) at++;

        var present = new HashSet<string>(StringComparer.Ordinal);
        // An extension block entirely absent from a file truncated exactly after the
        // built-in string table is not an error; truncation inside its offsets is.
        if (builtInEnd > data.Length) return null;
        if (at >= data.Length) return new Terminfo(present);
        if (at + 10 > data.Length) return null;

        // ncurses' extended header.
        var extBool = Short(data, (int)at);
        var extNumber = Short(data, (int)at + 2);
        var extString = Short(data, (int)at + 4);
        var extLength = Short(data, (int)at + 8);
        if (extBool < 0 || extNumber < 0 || extString < 0 || extLength < 0) return null;

        // The extended header is five 16-bit fields, 10 bytes.
        var boolAt = (int)at + 10;
        var valueAt = boolAt + extBool;
        if (valueAt % 2 != 0) valueAt++;
        // Example with extBool 3, extNumber 1, 16-bit numbers: values at boolAt + 4, offsets at
        // boolAt + 6.
        var offsetAt = valueAt + extNumber * numberSize;
        var nameAt = offsetAt + extString * 2;
        var total = extBool + extNumber + extString;
        // One name offset per capability of every kind, booleans first, then numbers, then
        // strings.
        var block = nameAt + total * 2;
        // Truncation inside the extended offsets refuses the whole description rather than
        // answering with fewer capabilities.
        if (block > data.Length) return null;

        // The names follow the string values in the table. Find where the values end
        // before reading the name of a boolean, number or string slot.
        var nameTable = block;
        // Clamped to the data, so a short table loses the names it cannot hold instead of
        // throwing.
        var names = data[nameTable..Math.Min(data.Length, nameTable + extLength)];
        var maximumName = 0;
        // Name offsets are relative to the end of the string values. Example: values "ab" at 0 and
        // "xyz" at 3 end at 7, so name offset 0 reads from 7.
        for (var index = 0; index < extString; index++)
        {
            var offset = Short(data, offsetAt + index * 2);
            // A negative offset marks a string that is absent or cancelled, which has no stored
            // value.
            if (offset < 0 || offset >= names.Length) continue;

            var nameEnd = names[offset..].IndexOf((byte)0);
            if (nameEnd >= 0) maximumName = Math.Max(maximumName, offset + nameEnd + 1);
        }

        for (var index = 0; index < total; index++)
        {
            var offset = Short(data, nameAt + index * 2);
            // Offsets past the table, and names with no terminator, are skipped, not refused.
            if (offset < 0 || maximumName + offset >= names.Length) continue;

            var tail = names[(maximumName + offset)..];
            var end = tail.IndexOf((byte)0);
            // An empty name is skipped too.
            if (end <= 0) continue;

            var name = System.Text.Encoding.ASCII.GetString(tail[..end]);
            // Booleans count only with value 1; numbers and strings count when non-negative, since
            // negative values mark absent or cancelled entries.
            bool Present = index < extBool ? data[boolAt + index] == 1
                : index < extBool + extNumber
                    ? Number(data, valueAt + (index - extBool) * numberSize, numberSize) >= 0
                    : Short(data, offsetAt + (index - extBool - extNumber) * 2) >= 0;

            if (Present) present.Add(name);
        }

        return new Terminfo(present);
    }

    /// <summary>
    /// The -1 for out-of-range reads equals a stored 0xFFFF, so callers treat both as absent.
    /// </summary>
    private static int Short(ReadOnlySpan<byte> data, int at) =>
        at + 2 > data.Length ? -1 : BinaryPrimitives.ReadInt16LittleEndian(data[at..]);

    /// <summary>
    /// 16-bit numbers are sign-extended, so 0xFFFF reads -1 and counts as absent.
    /// </summary>
    private static int Number(ReadOnlySpan<byte> data, int at, int size) => at + size > data.Length
        ? -1
        : size == 4 ? BinaryPrimitives.ReadInt32LittleEndian(data[at..]) : BinaryPrimitives.ReadInt16LittleEndian(data[at..]);
}
