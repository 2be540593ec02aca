/*
 * Converts tool-menu editor text to argument lists, single field values and tool definition trees,
 * and formats those values back to text. Compact text separates entries with whitespace or a
 * caller-chosen separator and doubles a quote to write it literally. A value containing a line
 * break is written instead as "@json:" followed by a JSON string or array, and "@tools:" holds a
 * whole definition list as JSON. ParseLines is the multi-line entry point: it takes the "@tools:"
 * path when the text starts with that prefix and otherwise hands each non-blank line to a caller's
 * reader. PreserveDefinitions falls back to the "@tools:" form whenever the concise text would not
 * reproduce the original definitions.
 */
#nullable enable
using LanteZo.Core.State;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteZo.Core.Tools;

/// <summary>Parses and formats compact text-menu editors with an explicit raw-JSON mode.</summary>
public static class ToolTextGrammar
{
    /// <summary>The largest text accepted from inherited or mutable user settings.</summary>
    public const int MaximumTextLength = 1024 * 1024;
    private const string JsonPrefix = "@json:";
    private const string DefinitionsPrefix = "@tools:";
    /// <summary>
    /// Disallow turns any unknown JSON property into a JsonException. MaxDepth makes overly nested
    /// input fail during deserialization, before Validate counts submenu levels.
    /// </summary>
    private static readonly JsonSerializerOptions DefinitionJson = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 96
    };

    internal static string PreserveDefinitions(IReadOnlyList<ToolDefinition> original, string concise,
        IReadOnlyList<ToolDefinition> parsed, string? error)
    {
        var originalJson = JsonSerializer.Serialize(original, DefinitionJson);
        return error != null || originalJson != JsonSerializer.Serialize(parsed, DefinitionJson)
            ? DefinitionsPrefix + originalJson
            : concise;
    }

    internal static bool TryParseDefinitions(string text, out List<ToolDefinition> definitions)
    {
        // The top level is depth 0, so a tree reaching depth 32 is rejected.
        static void Validate(IEnumerable<ToolDefinition> tools, int depth)
        {
            if (depth > 31)
                throw new FormatException("Use at most 31 submenu levels.");
            foreach (var node in tools)
            {
                // JSON nulls can reach these properties, so each one is checked here rather than
                // assumed.
                if (node == null || string.IsNullOrEmpty(node.Name) || node.Executable == null ||
                    node.WorkingDirectory == null || node.Arguments == null || node.Arguments.Any(a => a == null))
                    throw new FormatException("Each tool needs a name, string program and working directory, and an array of string arguments.");
                // A node with a Children list, even an empty one, is a submenu and skips the
                // blank-program check. Only leaf tools need a non-whitespace Executable.
                if (node.Children is { } children) Validate(children, depth + 1);
                else if (string.IsNullOrWhiteSpace(node.Executable))
                    throw new FormatException($"The program is missing for '{node.Name}'.");
            }
        }
        definitions = [];
        var value = text.Trim();
        if (!value.StartsWith(DefinitionsPrefix, StringComparison.Ordinal)) return false;
        try
        {
            // A literal JSON null deserializes to null, and the coalesce turns it into a
            // FormatException. That exception is not a JsonException, so it passes the catch below
            // unchanged.
            definitions = JsonSerializer.Deserialize<List<ToolDefinition>>(
                value[DefinitionsPrefix.Length..], DefinitionJson) ??
                throw new FormatException("The @tools: value must be an array of tool definitions.");
            Validate(definitions, 0);
            return true;
        }
        catch (JsonException error)
        {
            // JsonException positions are zero-based, hence the +1. The column counts bytes, not
            // characters.
            throw new FormatException($"Invalid @tools: definitions at JSON line {(error.LineNumber ?? 0) + 1}, column {(error.BytePositionInLine ?? 0) + 1}.");
        }
    }

    /// <summary>Formats arguments as quoted space-separated entries, or one unambiguous JSON array.</summary>
    public static string FormatArguments(IEnumerable<string> arguments)
    {
        // Materialized once because the sequence is read twice. For example, ["a b", "c"] formats
        // as "a b" in quotes followed by c, while ["x\ny"] becomes @json:["x\ny"].
        var values = arguments.ToArray();
        return values.Any(HasLineBreak) ? JsonPrefix + JsonSerializer.Serialize(values)
            : string.Join(" ", values.Select(QuoteArgument));
    }

    /// <summary>Tries to parse compact or JSON argument text without altering the caller's model.</summary>
    public static bool TryParseArguments(string text, out List<string> arguments, out string? error)
    {
        // Null text parses as empty and yields an empty list. Only FormatException is caught.
        try { arguments = ParseArguments(text ?? ""); error = null; return true; }
        catch (FormatException exception) { arguments = []; error = exception.Message; return false; }
    }

    /// <summary>Tries to parse one name, folder or path field, including its explicit raw-JSON mode.</summary>
    public static bool TryParseField(string text, out string value, out string? error)
    {
        // The length is checked here because Field itself never calls CheckLength.
        try { CheckLength(text ?? ""); value = Field(text ?? ""); error = null; return true; }
        catch (FormatException exception) { value = ""; error = exception.Message; return false; }
    }

    /// <summary>Quotes one name or path field and falls back to raw JSON for line breaks.</summary>
    public static string QuoteField(string value, bool name = false)
    {
        if (HasLineBreak(value))
            return JsonPrefix + JsonSerializer.Serialize(value);
        // Leading or trailing spaces force quotes because Field trims unquoted text. Names may
        // hold inner spaces unquoted, but '>' or a leading '#' forces quotes. Paths quote any
        // whitespace. Values starting with either prefix are quoted so they are not read back as a
        // mode switch.
        var needsQuote = value.Length == 0 || value != value.Trim() || value.Contains('"') ||
            value.Contains('|') || (!name && value.Any(char.IsWhiteSpace)) ||
            (name && (value.Contains('>') || value.StartsWith('#'))) ||
            value.StartsWith(JsonPrefix, StringComparison.Ordinal) || value.StartsWith(DefinitionsPrefix, StringComparison.Ordinal);
        return needsQuote ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : value;
    }

    /// <summary>Formats one argument with doubled quotes only when its boundaries would otherwise be ambiguous.</summary>
    public static string QuoteArgument(string value)
    {
        // An empty argument becomes a pair of quotes. ParseArguments reads that back as one empty
        // argument because a quote marks an argument as started.
        var needsQuote = value.Length == 0 || value.Any(char.IsWhiteSpace) ||
            value.IndexOfAny(['|', '"']) >= 0 || value.StartsWith(JsonPrefix, StringComparison.Ordinal);
        return needsQuote ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : value;
    }

    /// <summary>Checks an editor field's length before parser allocation or display cost grows.</summary>
    public static void CheckLength(string text)
    {
        if (text.Length > MaximumTextLength)
            throw new FormatException($"The field exceeds its {MaximumTextLength:N0}-character editing limit.");
    }

    /// <summary>
    /// The tools of an editor's text: its exact definitions when it holds them, else one line at a time through
    /// <paramref name="readLine"/>, which adds what the line defines or throws a FormatException. On the first
    /// problem, an error naming its line, and what was read before it.
    /// </summary>
    internal static List<ToolDefinition> ParseLines(string? text, Action<string, List<ToolDefinition>> readLine,
        out string? error)
    {
        error = null;
        var tools = new List<ToolDefinition>();
        string source = text ?? "";
        try
        {
            CheckLength(source);
            // A definitions error has no line prefix and returns an empty list.
            if (TryParseDefinitions(source, out var definitions)) return definitions;
        }
        catch (FormatException problem)
        {
            error = problem.Message;
            return tools;
        }
        // The split is on '\n' only; the Trim on each line removes any trailing '\r'.
        string[] lines = source.Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index].Trim();
            // Blank lines are skipped but still counted, so reported line numbers match the
            // editor.
            if (line.Length == 0) continue;
            try
            {
                readLine(line, tools);
            }
            catch (FormatException problem)
            {
                // Line numbers are one-based. The returned list keeps whatever earlier lines, and
                // the failing call before it threw, had added.
                error = $"Line {index + 1}: {problem.Message}";
                return tools;
            }
        }
        return tools;
    }

    /// <summary>
    /// Splits text on the separator only outside quotes. The pieces come back untrimmed with their
    /// quotes intact, ready for Field.
    /// </summary>
    internal static List<string> SplitFields(string text, char separator)
    {
        CheckLength(text);
        var values = new List<string>();
        var start = 0;
        var quoteColumn = -1;
        var inQuote = false;
        // Each piece starting with "@json:" is scanned with JSON rules: a backslash escapes the
        // next character and doubled quotes have no meaning.
        var json = text.AsSpan().TrimStart().StartsWith(JsonPrefix, StringComparison.Ordinal);
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            // Skipping the escaped character keeps \" from closing the string.
            if (inQuote && json && ch == '\\') index++;
            else if (ch == '"')
            {
                // In compact mode, a doubled quote inside quotes is a literal and does not toggle.
                // For example, a|@json:"x|y"|b split on '|' gives a, @json:"x|y" and b.
                if (inQuote && !json && index + 1 < text.Length && text[index + 1] == '"') index++;
                else
                {
                    inQuote = !inQuote;
                    if (inQuote) quoteColumn = index;
                }
            }
            else if (!inQuote && ch == separator)
            {
                values.Add(text[start..index]);
                start = index + 1;
                // Mode is re-detected for the next piece, since only some pieces may use JSON.
                json = text.AsSpan(start).TrimStart().StartsWith(JsonPrefix, StringComparison.Ordinal);
            }
        }
        if (inQuote) throw new FormatException($"Column {quoteColumn + 1}: unmatched double quote.");
        // The last piece is always added, so n separators give n+1 pieces and empty text gives one
        // empty string.
        values.Add(text[start..]);
        return values;
    }

    internal static string Field(string text)
    {
        var value = text.Trim();
        if (value.StartsWith(JsonPrefix, StringComparison.Ordinal))
        {
            try { return JsonSerializer.Deserialize<string>(value[JsonPrefix.Length..])
                    ?? throw new FormatException("A field must be a string, not null."); }
            catch (JsonException) { throw new FormatException("Invalid @json: string field."); }
        }
        // Unquoted text is returned trimmed, with its inner spaces kept.
        if (!value.Contains('"')) return value;
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"')
            throw new FormatException("Quote the entire field; use doubled quotes for a literal quote.");
        // Text such as "a" "b" starts and ends with a quote but parses to two values, which the
        // next check rejects.
        var parsed = ParseArguments(value);
        if (parsed.Count != 1) throw new FormatException("Expected one quoted field.");
        return parsed[0];
    }

    internal static List<string> ParseArguments(string text)
    {
        CheckLength(text);
        var trimmed = text.Trim();
        if (trimmed.StartsWith(JsonPrefix, StringComparison.Ordinal))
        {
            try
            {
                var values = JsonSerializer.Deserialize<List<string>>(trimmed[JsonPrefix.Length..]);
                // A null array or null element raises FormatException inside the try. The catch
                // handles only JsonException, so this message survives.
                if (values == null || values.Any(v => v == null))
                    throw new FormatException("An @json: argument array must contain strings only.");
                return values;
            }
            catch (JsonException) { throw new FormatException("Invalid @json: argument array; supply a JSON array of strings."); }
        }
        var result = new List<string>();
        var current = new StringBuilder();
        var inQuote = false;
        var inArgument = false;
        var quoteColumn = -1;
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch == '"')
            {
                // Only inside quotes does a doubled quote add a literal quote. Outside, a"" b
                // toggles open and then closed, giving a and b.
                if (inQuote && index + 1 < text.Length && text[index + 1] == '"')
                { current.Append('"'); index++; continue; }
                inQuote = !inQuote;
                if (inQuote) quoteColumn = index;
                // Marking the argument started lets an empty pair of quotes produce an empty
                // argument. For example, say "hi there" x parses to say, hi there and x.
                inArgument = true;
                continue;
            }
            if (char.IsWhiteSpace(ch) && !inQuote)
            {
                // Runs of whitespace add nothing, because inArgument is false after the first
                // separator.
                if (inArgument) result.Add(current.ToString());
                current.Clear();
                inArgument = false;
                continue;
            }
            current.Append(ch);
            inArgument = true;
        }
        // quoteColumn is zero-based, so the +1 gives a one-based column. It reports the quote that
        // was left open.
        if (inQuote) throw new FormatException($"Column {quoteColumn + 1}: unmatched double quote.");
        if (inArgument) result.Add(current.ToString());
        return result;
    }

    private static bool HasLineBreak(string text) => text.IndexOfAny(['\r', '\n']) >= 0;
}
