using System.Text;
using LanteZo.Core.State;

namespace LanteZo.Core.Tools;

/// <summary>The items a user tool runs on: the selected files, and the folder they lie in.</summary>
public sealed record ToolContext(IReadOnlyList<string> Files, string Directory);

/// <summary>One program start a tool makes: the program, each argument as it reaches it, and its working folder.</summary>
public sealed record ToolInvocation(string Program, IReadOnlyList<string> Arguments, string WorkingDirectory);

/// <summary>A tool that cannot be started as defined.</summary>
public sealed class ToolLaunchException(string message) : Exception(message);

/// <summary>
/// Turns a user tool into the program starts it makes. The arguments may hold these tokens: {file} the
/// selected file (one start per file when several are selected), {files} every selected file, each its own
/// argument, {name} the file's name, {dir} the folder, {listfile} a file listing the selection, one path a line.
/// </summary>
public static class ToolLauncher
{
    /// <summary>The tokens a tool's arguments may hold.</summary>
    public static IReadOnlyList<string> Placeholders { get; } = ["{file}", "{files}", "{name}", "{dir}", "{listfile}"];

    /// <summary>The program starts <paramref name="tool"/> would make for <paramref name="context"/>, without
    /// starting anything or writing the list file (its path is where it would be made, in
    /// <paramref name="temporaryFolder"/>). <paramref name="noCommand"/> tells why nothing would start, when so.</summary>
    public static IReadOnlyList<ToolInvocation> Preview(ToolDefinition tool, ToolContext context, string temporaryFolder, out string? noCommand)
    {
        ArgumentNullException.ThrowIfNull(tool);
        noCommand = null;
        if (string.IsNullOrWhiteSpace(tool.Executable))
        {
            noCommand = "No program is set, so nothing would start.";
            return [];
        }
        if (context.Files.Count == 0 && tool.Arguments.Any(a => a.Contains("{file}") || a.Contains("{name}")))
        {
            noCommand = "Nothing is selected, so nothing would start.";
            return [];
        }
        var listFile = Path.Combine(temporaryFolder, "lantezo-list-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
        bool perFile = tool.Arguments.Any(a => a.Contains("{file}") || a.Contains("{name}"));
        var runs = perFile ? context.Files.Select(f => (string?)f).ToArray() : [null];
        var invocations = new List<ToolInvocation>();
        foreach (var file in runs)
        {
            var arguments = new List<string>();
            foreach (var argument in tool.Arguments)
            {
                if (argument == "{files}")
                {
                    arguments.AddRange(context.Files);
                    continue;
                }
                arguments.Add(Expand(argument, file, context, listFile));
            }
            var folder = Expand(tool.WorkingDirectory, file, context, listFile);
            if (folder.Length == 0) folder = context.Directory;
            if (!Path.IsPathFullyQualified(folder))
                throw new ToolLaunchException("The working folder must be a full path: " + folder);
            if (tool.ShellMode)
            {
                var line = tool.Executable + (arguments.Count == 0 ? "" : " " + string.Join(' ', arguments.Select(Quote)));
                invocations.Add(OperatingSystem.IsWindows()
                    ? new ToolInvocation(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe", ["/d", "/c", line], folder)
                    : new ToolInvocation("/bin/sh", ["-c", line], folder));
            }
            else
            {
                invocations.Add(new ToolInvocation(tool.Executable, arguments, folder));
            }
        }
        return invocations;
    }

    private static string Expand(string text, string? file, ToolContext context, string listFile) =>
        text.Replace("{file}", file ?? string.Empty, StringComparison.Ordinal)
            .Replace("{name}", file is null ? string.Empty : Path.GetFileName(file), StringComparison.Ordinal)
            .Replace("{dir}", context.Directory, StringComparison.Ordinal)
            .Replace("{listfile}", listFile, StringComparison.Ordinal)
            .Replace("{files}", string.Join(' ', context.Files.Select(Quote)), StringComparison.Ordinal);

    /// <summary>The length of the command line Windows builds from a program and its arguments, each quoted as
    /// the C runtime reads it back.</summary>
    internal static int CommandLineLength(string executable, IReadOnlyList<string> arguments)
    {
        int length = Quote(executable).Length;
        foreach (var argument in arguments) length += 1 + Quote(argument).Length;
        return length;
    }

    /// <summary>An argument quoted so CommandLineToArgvW reads it back unchanged.</summary>
    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return argument;
        var quoted = new StringBuilder("\"");
        for (int i = 0; i < argument.Length; i++)
        {
            int backslashes = 0;
            while (i < argument.Length && argument[i] == '\\') { backslashes++; i++; }
            if (i == argument.Length) { quoted.Append('\\', backslashes * 2); break; }
            if (argument[i] == '"') quoted.Append('\\', backslashes * 2 + 1).Append('"');
            else quoted.Append('\\', backslashes).Append(argument[i]);
        }
        return quoted.Append('"').ToString();
    }
}
