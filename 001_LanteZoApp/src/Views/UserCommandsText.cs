using LanteZo.Core.State;
using LanteZo.Core.Tools;

namespace LanteZo.App.Views;

/// <summary>
/// The advanced text of user commands: one command a line, "Name | program | arguments |
/// options", with "Group > Name" placing it in a submenu and the options key=HOTKEY, dir=FOLDER
/// and shell. Commands this form cannot hold exactly (an empty menu, an unusual name) are kept in
/// the lossless @tools: form instead.
/// </summary>
internal static class UserCommandsText
{
    private const string DefaultDirectory = "{dir}";

    internal static string Format(IReadOnlyList<ToolDefinition> tools)
    {
        var lines = new List<string>();
        void Walk(IEnumerable<ToolDefinition> level, string prefix)
        {
            foreach (var tool in level)
            {
                string name = prefix + ToolTextGrammar.QuoteField(tool.Name, name: true);
                if (tool.Children is { } children)
                {
                    Walk(children, name + " > ");
                    continue;
                }
                var options = new List<string>();
                if (!string.IsNullOrEmpty(tool.Hotkey)) options.Add("key=" + ToolTextGrammar.QuoteField(tool.Hotkey));
                if (tool.WorkingDirectory != DefaultDirectory) options.Add("dir=" + ToolTextGrammar.QuoteField(tool.WorkingDirectory));
                if (tool.ShellMode) options.Add("shell");
                lines.Add(string.Join(" | ", name, ToolTextGrammar.QuoteField(tool.Executable),
                    ToolTextGrammar.FormatArguments(tool.Arguments), string.Join(' ', options)).TrimEnd(' ', '|'));
            }
        }
        Walk(tools, "");
        string concise = string.Join(Environment.NewLine, lines);
        // Text that does not read back to the same commands keeps the exact definitions.
        var parsed = Parse(concise, out string? error);
        return ToolTextGrammar.PreserveDefinitions(tools, concise, parsed, error);
    }

    /// <summary>The commands of the text; on the first problem, an error naming its line and what was read before it.</summary>
    internal static List<ToolDefinition> Parse(string? text, out string? error) =>
        ToolTextGrammar.ParseLines(text, (line, tools) =>
        {
            var fields = ToolTextGrammar.SplitFields(line, '|');
            if (fields.Count is < 2 or > 4) throw new FormatException("expected Name | program | arguments | options.");
            var path = ToolTextGrammar.SplitFields(fields[0], '>').Select(ToolTextGrammar.Field).ToList();
            if (path.Any(string.IsNullOrWhiteSpace)) throw new FormatException("enter a name for the command and each submenu.");
            if (path.Count > 32) throw new FormatException("use at most 31 submenu levels.");
            string program = ToolTextGrammar.Field(fields[1]);
            if (string.IsNullOrWhiteSpace(program)) throw new FormatException("enter a program.");
            List<string> arguments = [];
            if (fields.Count > 2 && !ToolTextGrammar.TryParseArguments(fields[2], out arguments, out string? argumentError))
                throw new FormatException("arguments: " + argumentError);
            var tool = new ToolDefinition { Name = path[^1], Executable = program, Arguments = arguments };
            if (fields.Count > 3) ReadOptions(fields[3], tool);
            Place(tools, path, tool);
        }, out error);

    private static void ReadOptions(string text, ToolDefinition tool)
    {
        foreach (string option in ToolTextGrammar.SplitFields(text.Trim(), ' ').Where(part => part.Length > 0))
        {
            if (option == "shell") tool.ShellMode = true;
            else if (option.StartsWith("key=", StringComparison.Ordinal)) tool.Hotkey = ToolTextGrammar.Field(option[4..]);
            else if (option.StartsWith("dir=", StringComparison.Ordinal)) tool.WorkingDirectory = ToolTextGrammar.Field(option[4..]);
            else throw new FormatException($"unknown option '{option}'; use key=, dir= or shell.");
        }
    }

    /// <summary>Adds a command under its submenus, reusing a submenu of the same name at each level.</summary>
    private static void Place(List<ToolDefinition> tools, List<string> path, ToolDefinition tool)
    {
        var level = tools;
        foreach (string group in path.Take(path.Count - 1))
        {
            var menu = level.LastOrDefault(item => item.Children is not null && item.Name == group);
            if (menu is null)
            {
                menu = new ToolDefinition { Name = group, Executable = "", Children = [] };
                level.Add(menu);
            }
            level = menu.Children!;
        }
        level.Add(tool);
    }
}
