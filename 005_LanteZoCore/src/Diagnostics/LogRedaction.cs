using System.Text;
using System.Text.RegularExpressions;

namespace LanteZo.Core.Diagnostics;

/// <summary>
/// Replaces file-system paths that occur inside a log entry with their logged hash before the entry is stored.
/// </summary>
/// <remarks>
/// <para>A quoted value that begins with a path is hashed up to its closing quote. An unquoted path — drive-rooted, rooted in a separator, home-relative or a URI — is hashed up to the end of its word, and may bridge up to <see cref="MaxBridgedWords"/> further words when they continue it. Trailing sentence punctuation stays outside the hash.</para>
/// <para>A value that is only a root (<c>C:\</c>, <c>/</c>, <c>~/</c>) is kept as it is, and a line that reads as a stack frame is left untouched.</para>
/// </remarks>
internal static partial class LogRedaction {
    /// <summary>Words after its first one that an unquoted path may bridge.</summary>
    internal const int MaxBridgedWords = 8;
    /// <summary>
    /// Separator-free words an unquoted path may have bridged before a word ending in a colon or semicolon no longer extends it.
    /// </summary>
    internal const int MaxNameWords = 2;
    /// <summary>
    /// Replaces every path that occurs anywhere in <paramref name="text"/> — including at its very start, as a record's subject line does — with its logged hash.
    /// </summary>
    internal static string HashPaths(string text) {
        // Text with no separator cannot hold a path and is returned as the same instance.
        if (!MayHoldPath(text)) { return text; }
        StringBuilder redacted = new(text.Length + 16);
        int start = 0;
        while (true) {
            // Lines split on '\n' only, so a '\r' stays at the end of its line; the frame
            // pattern's trailing \s* still matches it.
            int newline = text.IndexOf('\n', start);
            int end = newline < 0 ? text.Length : newline;
            string line = text[start..end];
            // a recognised stack frame is a program location the log reader needs to localise a crash
            redacted.Append(!MayHoldPath(line) || StackFrame().IsMatch(line)
                ? line
                : HashRecord(line));
            // A text ending in '\n' yields a final empty line, so the trailing line feed survives.
            if (newline < 0) { return redacted.ToString(); }
            redacted.Append('\n');
            start = newline + 1;
        }
    }

    /// <summary>
    /// Replaces quoted values that begin with a path, then unquoted paths, in a single-record message, keeping the text around them readable.
    /// </summary>
    /// <param name="text">One log record only — callers split on line feeds first.</param>
    internal static string HashRecord(string text) {
        if (!MayHoldPath(text)) { return text; }
        // Quoted values go first so that a quoted path with spaces is hashed whole, up to its
        // closer. The unquoted pass would stop at its first word or its bridging limit.
        return Unquoted(Quoted(Quoted(text, IsSingleQuote)
            , IsDoubleQuote));
    }

    /// <summary>
    /// Cheap gate: redaction is a no-op unless the text holds a <c>\</c> or <c>/</c> separator.
    /// </summary>
    private static bool MayHoldPath(string text) {
        return text.AsSpan().IndexOfAny('\\', '/') >= 0;
    }

    [GeneratedRegex(@"^\s*at \S.* in .+:line \d+\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex StackFrame();

    // Quote marks, typographic ones included.
    private static bool IsSingleQuote(char c) => c is '\'' or '‘' or '’';
    private static bool IsDoubleQuote(char c) => c is '"' or '“' or '”';
    private static bool IsQuote(char c)       => IsSingleQuote(c) || IsDoubleQuote(c);

    /// <summary>
    /// Hashes each value whose opening quote (one <paramref name="isQuote"/> accepts, not right after a letter or digit) is followed by a path, up to its closing quote or, when it has none, up to the next such opener or the end of the line.
    /// </summary>
    private static string Quoted(
        string text,
        Func<char, bool> isQuote
    ) {
        List<int>? openers = null;
        for (int i = 0; i + 1 < text.Length; i++) {
            // A quote right after a letter or digit is an apostrophe, not an opener. A quote in
            // the last position cannot open a value.
            if (isQuote(text[i]) && (i == 0 || !char.IsLetterOrDigit(text[i - 1])) && BeginsPath(text, i + 1, out _))
            { (openers ??= []).Add(i); }
        }
        if (openers is null) { return text; }
        StringBuilder redacted = new(text.Length);
        int copied = 0;
        for (int opener = 0; opener < openers.Count; opener++) {
            int value = openers[opener] + 1;
            // A span never runs past the next opener, so one missing closer cannot swallow later
            // values.
            int limit = opener + 1 < openers.Count ? openers[opener + 1] : text.Length;
            int close = Closing(text, value, limit, isQuote);
            int end = close < 0 ? limit : close;
            // a span with no closer is redacted on the same terms, up to the next opener or the end of the line
            redacted.Append(text, copied, value - copied).Append(Hashed(text[value..end]));
            // The closing quote itself is copied out as plain text.
            copied = end;
        }
        redacted.Append(text, copied, text.Length - copied);
        return redacted.ToString();
    }

    /// <summary>
    /// Finds the closing quote of a span in <paramref name="text"/>[<paramref name="from"/>..<paramref name="limit"/>): the leftmost closer with an even number of counted quotes after it, else the last closer, else <c>−1</c>. A quote between two letters or digits, as in a word's apostrophe, is not counted.
    /// </summary>
    private static int Closing(string text, int from, int limit, Func<char, bool> isQuote) {
        int balanced = -1;
        int last = -1;
        int counted = 0;
        // The scan runs right to left, so counted holds the quotes after i. In C:\it's' and 'x',
        // the pair around x leaves an even count, so the quote after it's closes the span, not the
        // last one.
        for (int i = limit - 1; i >= from; i--) {
            if (!isQuote(text[i])) { continue; }
            if (EndsSpan(text, i + 1)) {
                if (last < 0) { last = i; }
                if (counted % 2 == 0) { balanced = i; }
            }
            // A quote at either end of the text is always counted.
            if (i <= 0 || i + 1 >= text.Length || !char.IsLetterOrDigit(text[i - 1]) || !char.IsLetterOrDigit(text[i + 1])) { counted++; }
        }
        return balanced < 0 ? last : balanced;
    }

    /// <summary>Whether a quote before <paramref name="i"/> can close a span: it is not followed by a letter, digit, separator or underscore.</summary>
    private static bool EndsSpan(string text, int i) {
        return i >= text.Length || !(char.IsLetterOrDigit(text[i]) || text[i] is '/' or '\\' or '_');
    }

    private static string Unquoted(string text) {
        StringBuilder? builder = null;
        int copied = 0;
        for (int i = 0; i < text.Length; i++) {
            // BeginsWord keeps "and/or" from matching at its slash.
            if (BeginsWord(text, i) && BeginsPath(text, i, out char dash)) {
                int end = PathEnd(text, i, dash);
                string path = text[i..end];
                if (!IsRootOnly(path)) {
                    (builder ??= new StringBuilder(text.Length)).Append(text, copied, i - copied).Append(AppLog.Hash(path));
                    copied = end;
                }
                // Scanning resumes after the path, root-only or not, so separators inside it start
                // no new path.
                i = end - 1;
            }
        }
        return builder is null ? text : builder.Append(text, copied, text.Length - copied).ToString();
    }

    /// <summary>Whether a word starts at <paramref name="i"/>: at the start, or after white space, a quote or an opening or separating sign.</summary>
    private static bool BeginsWord(string text, int i) {
        return i == 0 || char.IsWhiteSpace(text[i - 1]) || IsQuote(text[i - 1])
            || text[i - 1] is '(' or ',' or ':' or ';' or '=' or '[' or '{' or '|';
    }

    /// <summary>
    /// Whether a path starts at <paramref name="value"/>: a drive root, a leading separator, a home-relative path or a URI. <paramref name="dash"/> receives the separator the path uses.
    /// </summary>
    private static bool BeginsPath(string text, int value, out char dash) {
        dash = '\0';
        if (value + 1 >= text.Length) { return false; }
        char first = text[value];
        char second = text[value + 1];
        // a drive root: 'c:\' or 'c:/'.
        if (char.IsAsciiLetter(first) && second == ':') {
            // A letter and colon with no separator after it, as in "C:foo", is not a path.
            if (value + 2 >= text.Length || text[value + 2] is not ('/' or '\\')) { return false; }
            dash = text[value + 2]; return true;
        }
        // rooted in a separator (UNC, extended or POSIX), unless the separator stands alone.
        if (first is '/' or '\\') {
            // A separator before white space or a quote, as in "a / b", stands alone.
            if (char.IsWhiteSpace(second) || IsQuote(second)) { return false; }
            dash = first; return true;
        }
        // home-relative path: '~/…' or '~\…'.
        if (first == '~' && (second == '/' || second == '\\')) {
            dash = second; return true;
        }
        // otherwise a URI: a scheme of letters, digits, '+', '-' or '.', then ':/'; only 'file:' may omit the second slash.
        if (!char.IsAsciiLetter(first)) { return false; }
        int end = value + 1;
        while (end < text.Length && (char.IsAsciiLetterOrDigit(text[end]) || text[end] is '+' or '-' or '.')) { end++; }
        if (end + 1 >= text.Length || text[end] is not ':' || text[end + 1] is not '/') { return false; }
        // "http:/x" is rejected; only "file:/x" may use a single slash.
        if (end + 2 >= text.Length || text[end + 2] is not '/') {
            string scheme = text[value..end];
            if (!scheme.AsSpan().Equals("file", StringComparison.OrdinalIgnoreCase)) { return false; }
        }
        dash = '/'; return true;
    }

    /// <summary>
    /// End of an unquoted path that starts at <paramref name="start"/>: its first word, extended over single-spaced words that hold <paramref name="dash"/>, and over a few that end in a colon or semicolon, then trimmed of trailing sentence punctuation.
    /// </summary>
    private static int PathEnd(string text, int start, char dash) {
        int end = Terminator(text, start);
        int scan = end;
        int plain = 0;
        for (int word = 0; word < MaxBridgedWords; word++) {
            // A word ending in a colon or semicolon closes the path, so nothing after it is
            // bridged.
            if (text[scan - 1] is ':' or ';') { break; }
            int next = scan + 1;
            // Bridging needs exactly one space and stops at a word that starts a new path.
            if (next >= text.Length || text[scan] != ' ' || char.IsWhiteSpace(text[next]) || BeginsPath(text, next, out _)) { break; }
            ReadOnlySpan<char> bridged = text.AsSpan(next, Terminator(text, next) - next);
            if (!HasLetterOrDigit(bridged)) { break; }
            scan = next + bridged.Length;
            // A plain word is kept only when a later word holds the separator. In "C:\a b c\d" the
            // end jumps over b to c\d.
            if (bridged.Contains(dash)) {
                plain = 0;
                end = scan;
            } else {
                // In "C:\tmp\My File: not found" the path ends after "File:". Its colon is trimmed
                // below, leaving "C:\tmp\My File".
                if (text[scan - 1] is ':' or ';' && plain < MaxNameWords && !IsRootOnly(text[start..end])) {
                    end = scan;
                    continue;
                }
                plain++;
            }
        }
        // At least the first character is always kept.
        while (end > start + 1 && ClosesSentence(text, start, end)) { end--; }
        return end;
    }

    /// <summary>
    /// Index of the first white space at or after <paramref name="t"/>, or the end of the text.
    /// </summary>
    private static int Terminator(string text, int t) {
        for (; t < text.Length && !char.IsWhiteSpace(text[t]); t++) { } return t;
    }

    private static bool HasLetterOrDigit(ReadOnlySpan<char> word) {
        foreach (char c in word) { if (char.IsLetterOrDigit(c)) { return true; } }
        return false;
    }

    /// <summary>
    /// Whether the last character of <paramref name="text"/>[<paramref name="tabTo"/>..<paramref name="end"/>) belongs to the prose rather than the path: sentence punctuation, a quote, or a closing bracket the span does not open.
    /// </summary>
    private static bool ClosesSentence(
        string text,
        int tabTo,
        int end)
    {
        char closed = text[end - 1];
        if (closed is '.' or '?' or '!' or ':' or ';' or ',' || IsQuote(closed)) { return true; }
        char overload = closed switch { ')' => '(', ']' => '[', '}' => '{', _ => '\0' };
        if (overload == '\0') { return false; }
        ReadOnlySpan<char> span = text.AsSpan(tabTo, end - tabTo);
        // In "C:\x\f(1).txt)" the span has two ')' and one '(', so only the last ')' is trimmed.
        return span.Count(closed) > span.Count(overload);
    }

    /// <summary>
    /// Whether <paramref name="path"/> is a root alone — separators after an optional <c>\\?\</c> or <c>\\.\</c> prefix and a drive or <c>~</c> — which names no file.
    /// </summary>
    private static bool IsRootOnly(string path) {
        ReadOnlySpan<char> rest = path;
        if (rest.StartsWith(@"\\?\", StringComparison.Ordinal) || rest.StartsWith(@"\\.\", StringComparison.Ordinal)) { rest = rest[4..]; }
        if (rest.Length >= 2 && char.IsAsciiLetter(rest[0]) && rest[1] == ':') { rest = rest[2..]; }
        else if (rest.Length >= 1 && rest[0] == '~') { rest = rest[1..]; }
        foreach (char c in rest) { if (c is not ('/' or '\\')) { return false; } }
        return true;
    }

    /// <summary>
    /// A quoted root such as 'C:\' is kept as written.
    /// </summary>
    private static string Hashed(string path) =>
        IsRootOnly(path) ? path : AppLog.Hash(path);
}
