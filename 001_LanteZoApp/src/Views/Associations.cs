using LanteZo.Core.Selection;
using LanteZo.Core.State;
using LanteZo.Core.Tools;

namespace LanteZo.App.Views;

/// <summary>
/// File associations: which program views, edits or opens the files a mask matches, and their
/// advanced text, one association a line as "mask | action | program | arguments | options"
/// (options name=NAME, key=HOTKEY, dir=FOLDER and shell). Associations the text cannot hold
/// exactly are kept in the lossless @tools: form.
/// </summary>
internal static class Associations
{
    private const string DefaultDirectory = "{dir}";

    internal static bool IsIntent(string? intent) => intent is "view" or "edit" or "open";

    /// <summary>The first association of the action whose mask shows the file name; null when none does.</summary>
    internal static ToolDefinition? Find(IReadOnlyList<ToolDefinition> associations, string intent, string name,
        Func<string, string?> resolve) =>
        associations.FirstOrDefault(tool => tool.Intent == intent && tool.Mask is { Length: > 0 } text
            && Mask.TryParse(text, resolve, out var mask, out _) && mask.Shows(name, false));

    internal static string Format(IEnumerable<ToolDefinition> associations, Func<string, string?> resolve)
    {
        var tools = associations.ToList();
        var lines = new List<string>();
        foreach (var tool in tools)
        {
            var options = new List<string>();
            if (tool.Name != tool.Mask) options.Add("name=" + ToolTextGrammar.QuoteField(tool.Name));
            if (!string.IsNullOrEmpty(tool.Hotkey)) options.Add("key=" + ToolTextGrammar.QuoteField(tool.Hotkey));
            if (tool.WorkingDirectory != DefaultDirectory) options.Add("dir=" + ToolTextGrammar.QuoteField(tool.WorkingDirectory));
            if (tool.ShellMode) options.Add("shell");
            lines.Add(string.Join(" | ", ToolTextGrammar.QuoteField(tool.Mask ?? ""), tool.Intent ?? "",
                ToolTextGrammar.QuoteField(tool.Executable), ToolTextGrammar.FormatArguments(tool.Arguments),
                string.Join(' ', options)).TrimEnd(' ', '|'));
        }
        string concise = string.Join(Environment.NewLine, lines);
        // Text that does not read back to the same associations keeps the exact definitions.
        var parsed = Parse(concise, resolve, out string? error);
        return ToolTextGrammar.PreserveDefinitions(tools, concise, parsed, error);
    }

    /// <summary>The associations of the text; on the first problem, an error naming its line and what was read before it.</summary>
    internal static List<ToolDefinition> Parse(string? text, Func<string, string?> resolve, out string? error) =>
        ToolTextGrammar.ParseLines(text, (line, associations) =>
        {
            var fields = ToolTextGrammar.SplitFields(line, '|');
            if (fields.Count is < 3 or > 5) throw new FormatException("expected mask | action | program | arguments | options.");
            string mask = ToolTextGrammar.Field(fields[0]);
            if (string.IsNullOrWhiteSpace(mask)) throw new FormatException("enter a mask.");
            if (!Mask.TryParse(mask, resolve, out _, out string? maskProblem)) throw new FormatException("mask: " + maskProblem);
            string intent = fields[1].Trim();
            if (!IsIntent(intent)) throw new FormatException("action: choose view, edit or open.");
            string program = ToolTextGrammar.Field(fields[2]);
            if (string.IsNullOrWhiteSpace(program)) throw new FormatException("enter a program.");
            List<string> arguments = [];
            if (fields.Count > 3 && !ToolTextGrammar.TryParseArguments(fields[3], out arguments, out string? argumentError))
                throw new FormatException("arguments: " + argumentError);
            var tool = new ToolDefinition { Name = mask, Mask = mask, Intent = intent, Executable = program, Arguments = arguments };
            if (fields.Count > 4)
            {
                foreach (string option in ToolTextGrammar.SplitFields(fields[4].Trim(), ' ').Where(part => part.Length > 0))
                {
                    if (option == "shell") tool.ShellMode = true;
                    else if (option.StartsWith("name=", StringComparison.Ordinal)) tool.Name = ToolTextGrammar.Field(option[5..]);
                    else if (option.StartsWith("key=", StringComparison.Ordinal)) tool.Hotkey = ToolTextGrammar.Field(option[4..]);
                    else if (option.StartsWith("dir=", StringComparison.Ordinal)) tool.WorkingDirectory = ToolTextGrammar.Field(option[4..]);
                    else throw new FormatException($"unknown option '{option}'; use name=, key=, dir= or shell.");
                }
            }
            associations.Add(tool);
        }, out error);
}
