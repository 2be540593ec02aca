/*
 * Models how Windows Terminal splits its command line at unescaped ';' into separate commands.
 * Callers use it to check whether a new-tab line would open the intended folder and run the
 * intended program unchanged. Commands splits and regroups the arguments. NewTab reads one
 * command's '-d' folder and program text. CommandProblem and FolderProblem compare that reading
 * with what was meant, and QuoteArgument quotes a single argument.
 */
namespace LanteZo.Platform.Windows;

internal static class WindowsTerminalCommandLine
{
    private const string PlaceholderProgram = "wt.exe";

    internal static List<List<string>> Commands(string arguments)
    {
        // The placeholder program makes the first command start with a program name, like every
        // later command. This lets NewTab read '-d' at index 1.
        var split = ProcessIdentity.Arguments($"{PlaceholderProgram} {arguments}")
                    ?? throw new ArgumentException("Windows could not split the command line.", nameof(arguments));
        var commands = new List<List<string>> { new() };
        foreach (var argument in split) AddCommands(commands, argument);
        return commands;
    }

    private static void AddCommands(List<List<string>> commands, string argument)
    {
        var rest = argument;
        do
        {
            // For example, "a;b" gives index 0 and length 2, so "a" ends the current command, a
            // new placeholder command starts, and "b" goes into it. A lone ";" adds nothing before
            // starting the new command.
            var index = FindDelimiter(rest, out var length);
            if (index < 0)
            {
                commands[^1].Add(Unescape(rest));
                return;
            }
            var include = length == 1 ? index : index + 1;
            if (include > 0) commands[^1].Add(Unescape(rest[..include]));
            commands.Add([PlaceholderProgram]);
            rest = rest[(index + length)..];
        } while (rest.Length > 0);
    }

    private static int FindDelimiter(string text, out int length)
    {
        for (var index = 0; index < text.Length; index++)
        {
            if (index == 0 && text[0] == ';')
            {
                length = 1;
                return 0;
            }
            // A ';' after position 0 counts only when the character before it is not a backslash.
            // So "\;" stays inside the argument, and Unescape later turns it into ';'.
            if (text[index] == '\\' || index + 1 >= text.Length || text[index + 1] != ';') continue;
            length = 2;
            return index;
        }
        length = 0;
        return -1;
    }

    private static string Unescape(string argument) => argument.Replace("\\;", ";", StringComparison.Ordinal);

    internal static (string Folder, string? Program, string? Expanded)? NewTab(IReadOnlyList<string> command)
    {
        // Expects program, '-d', folder, then optional program words; any other shape is not read
        // as a new tab and yields null.
        if (command.Count < 3 || command[1] != "-d") return null;
        if (command.Count == 3) return (command[2], null, null);
        var program = Rebuild(command.Skip(3));
        // Expanded lets CommandProblem detect %name% references that expansion would change.
        return (command[2], program, Environment.ExpandEnvironmentVariables(program));
    }

    internal static string Rebuild(IEnumerable<string> arguments) => string.Join(
        ' ', arguments.Select(argument => argument.Contains(' ', StringComparison.Ordinal) ? $"\"{argument}\"" : argument));

    internal static string? CommandProblem(string folder, string arguments, string program, string programArguments)
    {
        var commands = Commands(arguments);
        // More than one command means a ';' split the line; the folder is blamed when it contains
        // one.
        if (commands.Count != 1)
            return folder.Contains(';', StringComparison.Ordinal)
                ? $"Windows Terminal would read the ';' in the folder \"{folder}\" as the start of another command"
                : "Windows Terminal would split the line at ';' and run the rest as another command";
        var tab = NewTab(commands[0]);
        if (tab is not { } tabValue || tabValue.Folder != folder)
            return $"Windows Terminal would not open the folder \"{folder}\" as it is named";
        // The rebuilt tab program must equal the quoted program joined to its arguments.
        if (tabValue.Program != Rebuild([program]) + " " + programArguments)
            return arguments.Contains("\\;", StringComparison.Ordinal)
                ? "Windows Terminal would read \\; as ;"
                : "Windows Terminal would quote the line differently";
        if (tabValue.Expanded != tabValue.Program)
            return "Windows Terminal would expand its %variables% itself before cmd.exe reads it";
        return null;
    }

    internal static string? FolderProblem(string folder, string arguments)
    {
        var commands = Commands(arguments);
        if (commands.Count == 1 &&
            NewTab(commands[0]) is { Program: null } tab && tab.Folder == folder) return null;
        return folder.Contains(';', StringComparison.Ordinal)
            ? $"Windows Terminal reads ';' as the start of another command, so it cannot open \"{folder}\""
            : $"Windows Terminal would not open the folder \"{folder}\" as it is named";
    }

    internal static string QuoteArgument(string value)
    {
        var quoted = new System.Text.StringBuilder(value.Length + 2).Append('"');
        var slashes = 0;
        foreach (var character in value)
        {
            if (character == '\\') slashes++;
            else
            {
                // Backslashes are held back until the next character is known. Before a quote they
                // are doubled and one more escapes the quote; otherwise they are kept as they are.
                quoted.Append('\\', character == '"' ? slashes * 2 + 1 : slashes).Append(character);
                slashes = 0;
            }
        }
        // Trailing backslashes are doubled so they do not escape the closing quote, so C:\dir\
        // becomes "C:\dir\\".
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }
}
