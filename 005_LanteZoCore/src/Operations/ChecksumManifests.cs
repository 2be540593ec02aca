/*
 * Finds the checksum files next to a file and turns their lines into claims. Beside looks on disk
 * for the per-file suffixes and the folder-wide names. Read chooses a parser for each line: SFV
 * files use only Sfv, and other files try Bsd first, then Gnu. Gnu takes the kind from the file
 * name when KindOfName knows it, and otherwise from the digit count through
 * Checksums.ParseExpected. Each claim keeps the manifest path and its 1-based line number, and
 * lines that do not parse become at most 16 problem messages.
 */
using System.Text;
using LanteZo.Core.Verification;

namespace LanteZo.Core.Operations;

/// <summary>
/// Checksum files: which names are ones, and the claims they hold. Reads the GNU form
/// ("hex  name", "hex *name", a leading backslash for escaped names), the BSD form
/// ("SHA256 (name) = hex") and SFV ("name crc32", ';' comments).
/// </summary>
public static class ChecksumManifests
{
    /// <summary>Checksum files larger than this are not read.</summary>
    public const long MaxManifestBytes = 16L << 20;

    /// <summary>
    /// KindOfName checks these only after Names, matching each suffix case-insensitively at the end
    /// of the file name; SFV files hold CRC32 values.
    /// </summary>
    private static readonly (string Suffix, ChecksumKind Kind)[] Extensions =
    [
        (".sha256", ChecksumKind.Sha256), (".sha256sum", ChecksumKind.Sha256),
        (".sha1", ChecksumKind.Sha1), (".sha1sum", ChecksumKind.Sha1),
        (".sha512", ChecksumKind.Sha512), (".sha512sum", ChecksumKind.Sha512),
        (".sha384", ChecksumKind.Sha384), (".sha384sum", ChecksumKind.Sha384),
        (".md5", ChecksumKind.Md5), (".md5sum", ChecksumKind.Md5),
        (".sfv", ChecksumKind.Crc32),
    ];

    /// <summary>
    /// These are matched case-insensitively against the whole file name, before any suffix is
    /// tried.
    /// </summary>
    private static readonly (string Name, ChecksumKind Kind)[] Names =
    [
        ("SHA256SUMS", ChecksumKind.Sha256), ("SHA1SUMS", ChecksumKind.Sha1), ("SHA512SUMS", ChecksumKind.Sha512),
        ("SHA384SUMS", ChecksumKind.Sha384), ("MD5SUMS", ChecksumKind.Md5),
    ];

    /// <summary>Whether a file of this name is a checksum file LanteZo reads.</summary>
    public static bool IsManifestName(string name) => KindOfName(name) is not null || IsGenericName(name);

    /// <summary>The checksum files that may hold a claim about <paramref name="file"/>: the ones named after it,
    /// and the folder-wide ones, that exist beside it.</summary>
    public static IReadOnlyList<string> Beside(string file)
    {
        var folder = Path.GetDirectoryName(file);
        // A bare relative name gives an empty folder, so nothing is looked for.
        if (string.IsNullOrEmpty(folder)) return [];
        var found = new List<string>();
        // A per-file manifest is the full file name plus a suffix, so "a.iso" is checked as
        // "a.iso.sha256" and so on; CHECKSUMS and *.sums files are not looked for here.
        foreach (var (suffix, _) in Extensions)
            if (File.Exists(file + suffix)) found.Add(file + suffix);
        foreach (var (name, _) in Names)
            if (File.Exists(Path.Combine(folder, name))) found.Add(Path.Combine(folder, name));
        return found;
    }

    /// <summary>Reads the claims of a checksum file. Lines that are not claims are reported, not guessed at.</summary>
    public static (IReadOnlyList<ChecksumClaim> Claims, IReadOnlyList<string> Problems) Read(string manifest, CancellationToken ct)
    {
        var info = new FileInfo(manifest);
        // The limit is 16 << 20 = 16,777,216 bytes, and dividing by 1 << 20 prints it as 16.
        if (info.Length > MaxManifestBytes)
            return ([], [$"{info.Name} is larger than {MaxManifestBytes / (1 << 20)} MiB, so it was not read."]);
        var claims = new List<ChecksumClaim>();
        var problems = new List<string>();
        // This is null for generic names such as CHECKSUMS, so Gnu then infers the kind from the
        // length of the hex.
        var named = KindOfName(info.Name);
        bool sfv = info.Name.EndsWith(".sfv", StringComparison.OrdinalIgnoreCase);
        // Blank and comment lines are counted too, so the reported line numbers match the file.
        int number = 0;
        foreach (var raw in File.ReadLines(manifest, Encoding.UTF8))
        {
            ct.ThrowIfCancellationRequested();
            number++;
            var line = raw.TrimEnd('\r');
            // Lines starting with '#' are skipped in every form; ';' starts a comment only in SFV.
            if (line.Trim().Length == 0 || line.StartsWith('#') || sfv && line.StartsWith(';')) continue;
            // ?? binds tighter than ?:, so a non-SFV line tries Bsd first and reaches Gnu only
            // when Bsd returns null.
            var claim = sfv ? Sfv(line) : Bsd(line) ?? Gnu(line, named);
            if (claim is { } c)
                claims.Add(new ChecksumClaim(c.Kind, c.Hex, c.Target, manifest, number));
            else if (problems.Count < 16)
                problems.Add($"Line {number} of {info.Name} is not a checksum line; it was skipped.");
        }
        return (claims, problems);
    }

    private static (ChecksumKind Kind, string Hex, string Target)? Gnu(string line, ChecksumKind? named)
    {
        bool escaped = line.StartsWith('\\');
        if (escaped) line = line[1..];
        int space = line.IndexOf(' ');
        // The first space ends the hex, so a line that begins with a space, or has nothing after
        // it, is rejected.
        if (space <= 0 || space + 1 >= line.Length) return null;
        var hex = line[..space].ToLowerInvariant();
        var rest = line[(space + 1)..];
        // One character is dropped: the second space of "hex  name" or the '*' of "hex *name", so
        // both forms leave just the name.
        if (rest.StartsWith(' ') || rest.StartsWith('*')) rest = rest[1..];
        if (rest.Length == 0 || !hex.All(char.IsAsciiHexDigit)) return null;
        if (escaped) rest = rest.Replace("\\n", "\n", StringComparison.Ordinal).Replace("\\\\", "\\", StringComparison.Ordinal);
        // The kind from the file name wins, and the length must still match it, so 40 digits in a
        // .sha256 file give null.
        var kind = named ?? Checksums.ParseExpected(hex)?.Kind;
        return kind is { } k && hex.Length == Checksums.HexLength(k) ? (k, hex, rest) : null;
    }

    private static (ChecksumKind Kind, string Hex, string Target)? Bsd(string line)
    {
        // The name lies between the first " (" and the last ") = ", so names that contain
        // parentheses stay whole.
        int open = line.IndexOf(" (", StringComparison.Ordinal);
        int close = line.LastIndexOf(") = ", StringComparison.Ordinal);
        if (open <= 0 || close <= open) return null;
        if (Checksums.KindOf(line[..open]) is not { } kind) return null;
        // Adding 4 skips the four characters of ") = ".
        var hex = line[(close + 4)..].Trim().ToLowerInvariant();
        return hex.Length == Checksums.HexLength(kind) && hex.All(char.IsAsciiHexDigit)
            ? (kind, hex, line[(open + 2)..close])
            : null;
    }

    private static (ChecksumKind Kind, string Hex, string Target)? Sfv(string line)
    {
        // The hex follows the last space, so "my file.bin 1A2B3C4D" gives the target "my file.bin"
        // and the hex "1a2b3c4d".
        int space = line.TrimEnd().LastIndexOf(' ');
        if (space <= 0) return null;
        var hex = line[(space + 1)..].Trim().ToLowerInvariant();
        var target = line[..space].TrimEnd();
        return hex.Length == 8 && hex.All(char.IsAsciiHexDigit) && target.Length > 0 ? (ChecksumKind.Crc32, hex, target) : null;
    }

    private static ChecksumKind? KindOfName(string name)
    {
        foreach (var (known, kind) in Names)
            if (string.Equals(name, known, StringComparison.OrdinalIgnoreCase)) return kind;
        foreach (var (suffix, kind) in Extensions)
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && name.Length > suffix.Length) return kind;
        return null;
    }

    /// <summary>Files named CHECKSUMS or *.sums, whose kind each line's length tells.</summary>
    private static bool IsGenericName(string name) =>
        string.Equals(name, "CHECKSUMS", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".sums", StringComparison.OrdinalIgnoreCase) && name.Length > 5;
}
