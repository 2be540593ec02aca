using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanteZo.Core.Selection;

/// <summary>
/// A name mask such as "*.txt;*.md|~*": patterns separated by ';' (or ','), with the patterns after
/// '|' excluding. '*' matches any run of characters and '?' one character; case is ignored. A
/// pattern ending in '/' or '\' applies to folders; a mask without folder patterns shows every
/// folder. "&gt;name" stands for a saved filter, which the resolver turns into its own mask text.
/// In a contains mask a pattern without wildcards matches names that contain it. A whole mask
/// written "/regex/" is a regular expression found anywhere in a file's name, case ignored, and
/// shows every folder.
/// </summary>
public sealed class Mask
{
    private const int MaxLength = 4096;
    private const int MaxPatterns = 256;

    private readonly Pattern[] _include;
    private readonly Pattern[] _exclude;
    private readonly Regex? _regex;

    private Mask(string text, string resolved, bool contains, Pattern[] include, Pattern[] exclude, Regex? regex = null)
    {
        _regex = regex;
        Text = text;
        ResolvedText = resolved;
        Contains = contains;
        _include = include;
        _exclude = exclude;
    }

    /// <summary>The mask as the user typed it.</summary>
    public string Text { get; }

    /// <summary>The mask with every saved filter replaced by its text.</summary>
    public string ResolvedText { get; }

    public bool Contains { get; }

    /// <summary>The resolved mask, for display, with the saved filters it used named.</summary>
    public string ResolvedDescription => ResolvedText == Text ? Text : $"{Text} ({ResolvedText})";

    public static bool TryParse(string text, [NotNullWhen(true)] out Mask? mask, [NotNullWhen(false)] out string? problem) =>
        TryParse(text, false, null, out mask, out problem);

    public static bool TryParse(string text, bool contains, [NotNullWhen(true)] out Mask? mask, [NotNullWhen(false)] out string? problem) =>
        TryParse(text, contains, null, out mask, out problem);

    public static bool TryParse(string text, Func<string, string?>? resolve, [NotNullWhen(true)] out Mask? mask, [NotNullWhen(false)] out string? problem) =>
        TryParse(text, false, resolve, out mask, out problem);

    public static bool TryParse(string text, bool contains, Func<string, string?>? resolve,
        [NotNullWhen(true)] out Mask? mask, [NotNullWhen(false)] out string? problem)
    {
        mask = null;
        if (string.IsNullOrWhiteSpace(text)) { problem = "Enter a mask, such as *.txt."; return false; }
        if (text.Length > MaxLength) { problem = $"A mask has at most {MaxLength} characters."; return false; }
        if (text.Trim() is { Length: > 2 } slashed && slashed[0] == '/' && slashed[^1] == '/')
        {
            try { mask = new Mask(text, text, contains, [], [], new Regex(slashed[1..^1], RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))); }
            catch (ArgumentException error) { problem = "The regular expression is not valid: " + error.Message; return false; }
            problem = null;
            return true;
        }
        if (Resolve(text, resolve, 0, out var resolved, out problem) is false) return false;
        var bar = resolved.IndexOf('|');
        var include = Split(bar < 0 ? resolved : resolved[..bar], contains);
        var exclude = bar < 0 ? [] : Split(resolved[(bar + 1)..], contains);
        if (bar >= 0 && resolved.IndexOf('|', bar + 1) >= 0) { problem = "A mask has at most one '|' before its exclusions."; return false; }
        if (include.Length + exclude.Length > MaxPatterns) { problem = $"A mask has at most {MaxPatterns} patterns."; return false; }
        // Only exclusions ("|*.bak") include everything else.
        if (include.Length == 0)
        {
            if (exclude.Length == 0) { problem = "Enter a mask, such as *.txt."; return false; }
            include = [new Pattern("*", false, false)];
        }
        mask = new Mask(text, resolved, contains, include, exclude);
        return true;
    }

    /// <summary>Replaces each "&gt;name" with its saved filter's text (a saved filter may name others, four deep).</summary>
    private static bool Resolve(string text, Func<string, string?>? resolve, int depth, out string resolved, out string? problem)
    {
        resolved = text;
        problem = null;
        if (!text.Contains('>')) return true;
        if (resolve is null) { problem = "Saved filters (>name) are not available here."; return false; }
        if (depth >= 4) { problem = "Saved filters name each other too deeply."; return false; }
        var parts = new List<string>();
        foreach (var part in text.Split(';'))
        {
            var trimmed = part.Trim();
            if (!trimmed.StartsWith('>')) { parts.Add(part); continue; }
            var name = trimmed[1..].Trim();
            if (resolve(name) is not { } saved) { problem = $"There is no saved filter named {name}."; return false; }
            if (!Resolve(saved, resolve, depth + 1, out var inner, out problem)) return false;
            parts.Add(inner);
        }
        resolved = string.Join(';', parts);
        return true;
    }

    private static Pattern[] Split(string text, bool contains) =>
        text.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part =>
            {
                var folder = part.Length > 1 && part[^1] is '/' or '\\';
                var body = folder ? part[..^1] : part;
                var wild = body.AsSpan().IndexOfAny('*', '?') >= 0;
                return new Pattern(contains && !wild ? "*" + body + "*" : body, folder, true);
            })
            .Where(pattern => pattern.Text.Length > 0)
            .ToArray();

    /// <summary>Whether a listing that uses this mask shows the entry.</summary>
    public bool Shows(ReadOnlySpan<char> name, bool isDirectory)
    {
        if (_regex is not null) return isDirectory || RegexMatches(name);
        // Folders are shown unless folder patterns ("src/") choose among them.
        var included = isDirectory && !_include.Any(pattern => pattern.Folder && pattern.Explicit);
        foreach (var pattern in _include)
            if (!included && (pattern.Folder == isDirectory || !pattern.Explicit) && Matches(pattern.Text, name)) included = true;
        if (!included) return false;
        foreach (var pattern in _exclude)
            if (pattern.Folder == isDirectory && Matches(pattern.Text, name)) return false;
        return true;
    }

    public bool Shows(string name, bool isDirectory) => Shows(name.AsSpan(), isDirectory);

    /// <summary>Whether a pattern names the folder: a search, unlike a listing, takes no folder that no pattern names.</summary>
    public bool NamesFolder(string name) =>
        Shows(name, true) && _include.Any(pattern => (pattern.Folder || !pattern.Explicit) && Matches(pattern.Text, name));

    /// <summary>Whether the regular expression is found in the name; a name it takes too long on is not matched.</summary>
    private bool RegexMatches(ReadOnlySpan<char> name)
    {
        try { return _regex!.IsMatch(name); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    /// <summary>Glob match with '*' and '?', ignoring case.</summary>
    internal static bool Matches(ReadOnlySpan<char> pattern, ReadOnlySpan<char> name)
    {
        int p = 0, n = 0, star = -1, mark = 0;
        while (n < name.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(name[n])))
            { p++; n++; }
            else if (p < pattern.Length && pattern[p] == '*') { star = p++; mark = n; }
            else if (star >= 0) { p = star + 1; n = ++mark; }
            else return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }

    /// <summary>
    /// The mask as a JSON value that <see cref="TryRestoreSnapshot"/> reads back without the saved
    /// filters: the resolved text is stored. <paramref name="withText"/> also keeps what the user typed.
    /// </summary>
    public JsonNode? CaptureSnapshot(bool withText)
    {
        var node = new JsonObject { ["v"] = 1, ["mask"] = ResolvedText, ["contains"] = Contains };
        if (withText) node["text"] = Text;
        return node;
    }

    public static bool TryRestoreSnapshot(JsonNode? snapshot, [NotNullWhen(true)] out Mask? mask, bool withText)
    {
        mask = null;
        if (snapshot is not JsonObject node || node["v"]?.GetValueKind() != System.Text.Json.JsonValueKind.Number
            || node["v"]!.GetValue<int>() != 1 || node["mask"] is not JsonValue resolved
            || !resolved.TryGetValue<string>(out var text))
            return false;
        var contains = node["contains"] is JsonValue flag && flag.TryGetValue<bool>(out var value) && value;
        if (!TryParse(text, contains, null, out var parsed, out _)) return false;
        var typed = withText && node["text"] is JsonValue shown && shown.TryGetValue<string>(out var given) ? given : text;
        mask = new Mask(typed, parsed.ResolvedText, contains, parsed._include, parsed._exclude, parsed._regex);
        return true;
    }

    public override string ToString() => Text;

    private readonly record struct Pattern(string Text, bool Folder, bool Explicit);
}
