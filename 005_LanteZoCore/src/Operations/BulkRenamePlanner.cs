using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Operations;

/// <summary>How a bulk rename changes the case of the new names. Several names stand for one choice.</summary>
public enum RenameCase
{
    Unchanged,
    Upper,
    Lower,
    /// <summary>Each word starts upper case, the rest lower.</summary>
    Title,
    /// <summary>Upper becomes lower and lower upper.</summary>
    Invert,
    /// <summary>Only the first letter upper, the rest lower.</summary>
    FirstUpper,

    KeepTyped = Unchanged,
    TitleCase = Title,
}

/// <summary>
/// The rules of a bulk rename. The masks build the new name and extension from tokens: [N] the old name
/// without its extension, [E] the old extension, [N2-5] or [E1-3] a part of them by character position,
/// [C] the counter, [P] the folder's name, [YMD] and [hms] the date and time the item was last changed (each of the
/// letters Y, M, D, h, m and s stands for its part, in local time); "[[" and "]]" are brackets. Then every match of
/// <see cref="Search"/> is replaced, and the case changed.
/// </summary>
public sealed record RenameRules(
    string NameMask,
    string ExtensionMask,
    string Search,
    string Replace,
    bool Regex,
    bool MatchCase,
    RenameCase Case,
    long CounterStart,
    int CounterStep,
    int CounterDigits);

/// <summary>One item of a bulk rename: its old name, the new one, and why it cannot be renamed, if so.</summary>
public sealed record RenamePreview(ItemRef Item, string OldName, string NewName, string? Problem)
{
    /// <summary>Whether the new name differs from the old one, case included.</summary>
    public bool Changes => !string.Equals(OldName, NewName, StringComparison.Ordinal);
}

/// <summary>A new name that may already be taken on disk by something outside the rename.</summary>
public sealed record RenameExistenceCandidate(int Index, string TargetPath);

/// <summary>The planned names of a bulk rename, before the targets outside it were looked up on disk.</summary>
public sealed class BulkRenamePreparation
{
    private readonly IReadOnlyList<RenamePreview> _rows;

    internal BulkRenamePreparation(IReadOnlyList<RenamePreview> rows, IReadOnlyList<RenameExistenceCandidate> candidates)
    {
        _rows = rows;
        Candidates = candidates;
    }

    /// <summary>The new names to look up before renaming: each one no item of the rename holds now.</summary>
    public IReadOnlyList<RenameExistenceCandidate> Candidates { get; }

    /// <summary>The rows, with those whose target was found on disk refused.</summary>
    public IReadOnlyList<RenamePreview> WithExistingTargets(IReadOnlySet<int> existing) =>
        _rows.Select((row, index) => existing.Contains(index) && row.Problem is null
            ? row with { Problem = "An item named \"" + row.NewName + "\" is already there." }
            : row).ToArray();
}

/// <summary>Plans a bulk rename from its rules, without touching the disk.</summary>
public static class BulkRenamePlanner
{
    /// <summary>Plans the new names of <paramref name="items"/>, in order. Rows known to have an existing target
    /// (<paramref name="existing"/>, by index) are refused at once. A mask or pattern that cannot be read throws
    /// <see cref="ArgumentException"/>.</summary>
    public static BulkRenamePreparation Prepare(IReadOnlyList<ItemRef> items, RenameRules rules,
        IReadOnlySet<int>? existing = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(rules);
        Regex? pattern = null;
        if (rules.Search.Length > 0 && rules.Regex)
        {
            try
            {
                pattern = new Regex(rules.Search, (rules.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant,
                    TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException("The search pattern is not a valid regular expression: " + ex.Message, ex);
            }
        }
        var names = new string[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            names[i] = NewName(items[i], rules, rules.CounterStart + (long)i * rules.CounterStep, pattern);
        }
        var comparer = PathUtil.SafetyComparer;
        var current = new HashSet<string>(items.Select(FullPath), comparer);
        var counts = items.Select((item, i) => Target(item, names[i])).GroupBy(t => t, comparer).ToDictionary(g => g.Key, g => g.Count(), comparer);
        var rows = new List<RenamePreview>(items.Count);
        var candidates = new List<RenameExistenceCandidate>();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var name = names[i];
            var target = Target(item, name);
            string? problem = PathUtil.ValidateNewName(name);
            if (problem is null && counts[target] > 1) problem = "Another item of this rename would get the same name.";
            if (problem is null && existing?.Contains(i) == true && !current.Contains(target))
                problem = "An item named \"" + name + "\" is already there.";
            var row = new RenamePreview(item, item.Name, name, problem);
            rows.Add(row);
            if (problem is null && row.Changes && !current.Contains(target)) candidates.Add(new RenameExistenceCandidate(i, target));
        }
        return new BulkRenamePreparation(rows, candidates);
    }

    private static string FullPath(ItemRef item) => item.FileSystemPath ?? Path.Join(item.Parent.Path, item.Name);

    private static string Target(ItemRef item, string name) => Path.Join(Path.GetDirectoryName(FullPath(item)) ?? item.Parent.Path, name);

    private static string NewName(ItemRef item, RenameRules rules, long counter, Regex? pattern)
    {
        bool folder = item.Kind == EntryKind.Directory;
        var stem = folder ? item.Name : Path.GetFileNameWithoutExtension(item.Name);
        var extension = folder ? string.Empty : Path.GetExtension(item.Name).TrimStart('.');
        var parent = Path.GetFileName(Path.TrimEndingDirectorySeparator(item.Parent.Path));
        var name = Expand(rules.NameMask, stem, extension, parent, counter, rules.CounterDigits, item.Modified);
        var newExtension = Expand(rules.ExtensionMask, stem, extension, parent, counter, rules.CounterDigits, item.Modified);
        var result = newExtension.Length > 0 ? name + "." + newExtension : name;
        if (rules.Search.Length > 0)
        {
            result = pattern is not null
                ? pattern.Replace(result, rules.Replace)
                : result.Replace(rules.Search, rules.Replace, rules.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }
        return ChangeCase(result, rules.Case);
    }

    /// <summary>Fills a mask's tokens.</summary>
    private static string Expand(string mask, string stem, string extension, string parent, long counter, int digits, long modified)
    {
        var text = new StringBuilder();
        for (int i = 0; i < mask.Length; i++)
        {
            char c = mask[i];
            if (c == '[' && i + 1 < mask.Length && mask[i + 1] == '[') { text.Append('['); i++; continue; }
            if (c == ']' && i + 1 < mask.Length && mask[i + 1] == ']') { text.Append(']'); i++; continue; }
            if (c != '[') { text.Append(c); continue; }
            int close = mask.IndexOf(']', i + 1);
            if (close < 0) throw new ArgumentException("A '[' in the mask has no closing ']'.");
            var token = mask[(i + 1)..close];
            text.Append(Token(token, stem, extension, parent, counter, digits, modified));
            i = close;
        }
        return text.ToString();
    }

    private static string Token(string token, string stem, string extension, string parent, long counter, int digits, long modified)
    {
        if (token.Length == 0) throw new ArgumentException("The mask holds an empty [].");
        switch (char.ToUpperInvariant(token[0]))
        {
            case 'C' when token.Length == 1:
                var value = Math.Abs(counter).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
                return counter < 0 ? "-" + value : value;
            case 'P' when token.Length == 1:
                return parent;
            case 'N':
                return Range(stem, token[1..], token);
            case 'E':
                return Range(extension, token[1..], token);
            default:
                if (!token.All(part => "YMDhms".Contains(part)))
                    throw new ArgumentException("The mask holds an unknown token [" + token + "].");
                if (modified <= 0) throw new ArgumentException("The mask token [" + token + "] needs a modification time that an item lacks.");
                var local = new DateTime(modified, DateTimeKind.Utc).ToLocalTime();
                return string.Concat(token.Select(part => local.ToString(part switch
                {
                    'Y' => "yyyy", 'M' => "MM", 'D' => "dd", 'h' => "HH", 'm' => "mm", _ => "ss",
                }, CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>"" the whole text, "2" the second character, "2-5" characters 2 to 5, "3-" from the third on.</summary>
    private static string Range(string text, string range, string token)
    {
        if (range.Length == 0) return text;
        int dash = range.IndexOf('-');
        bool ok;
        int from, to;
        if (dash < 0)
        {
            ok = int.TryParse(range, NumberStyles.None, CultureInfo.InvariantCulture, out from);
            to = from;
        }
        else
        {
            ok = int.TryParse(range[..dash], NumberStyles.None, CultureInfo.InvariantCulture, out from);
            var end = range[(dash + 1)..];
            if (end.Length == 0) to = text.Length;
            else ok &= int.TryParse(end, NumberStyles.None, CultureInfo.InvariantCulture, out to);
        }
        if (!ok || from < 1 || to < from) throw new ArgumentException("The mask token [" + token + "] has no valid character range.");
        if (from > text.Length) return string.Empty;
        return text[(from - 1)..Math.Min(to, text.Length)];
    }

    private static string ChangeCase(string name, RenameCase change)
    {
        var culture = CultureInfo.CurrentCulture;
        switch (change)
        {
            case RenameCase.Upper: return name.ToUpper(culture);
            case RenameCase.Lower: return name.ToLower(culture);
            case RenameCase.FirstUpper:
                return name.Length == 0 ? name : name[..1].ToUpper(culture) + name[1..].ToLower(culture);
            case RenameCase.Title:
                return culture.TextInfo.ToTitleCase(name.ToLower(culture));
            case RenameCase.Invert:
                return string.Concat(name.Select(c => char.IsUpper(c) ? char.ToLower(c, culture) : char.ToUpper(c, culture)));
            default:
                return name;
        }
    }
}
