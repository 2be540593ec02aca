/*
 * Launches an external program, such as an editor or a shell, in the foreground of the current
 * terminal and returns its exit code. It can also capture a bounded amount of the program's
 * standard output and poll its working directory. EditorCommand and ShellCommand build the command
 * from environment variables or fixed fallbacks. Both pass it through Resolve, which searches
 * absolute PATH entries, and Trusted, which checks the program file and, on Unix, every directory
 * above it.
 */
namespace LanteZo.Terminal;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

sealed class TerminalHandoff(string executable, IReadOnlyList<string> arguments, string workingDirectory, string banner, string? editedPath = null, IDisposable? ownership = null) : IDisposable
{
    internal string Executable { get; } = executable;
    internal IReadOnlyList<string> Arguments { get; } = arguments;
    internal string WorkingDirectory { get; } = workingDirectory;
    internal string Banner { get; } = banner;
    internal string? EditedPath { get; } = editedPath;
    readonly IDisposable? _ownership = ownership;
    internal bool FollowsDirectory { get; init; }
    internal string? LastDirectory { get; set; }
    internal Action? WatchTickForTests { get; init; }
    internal bool CaptureOutput { get; init; }
    /// <summary>
    /// Null unless CaptureOutput was set and the output stayed within the 4096-character bound of
    /// ReadBoundedAsync.
    /// </summary>
    internal string? CapturedOutput { get; private set; }
    internal Action<int, string, string>? Completed { get; init; }
    /// <summary>
    /// Returns null once the child has exited. HasExited is checked again after the directory is
    /// read, so a directory read while the child was exiting is discarded.
    /// </summary>
    internal static string? WatchTick(Process child, int pid)
    {
        try
        {
            if (child.HasExited)
                return null;
            var directory = TerminalShellIntegration.ProcessDirectory(pid);
            return directory != null && !child.HasExited ? directory : null;
        }
        catch (InvalidOperationException) { return null; }
    }

    internal int Run()
    {
        // SIGINT, and SIGQUIT off Windows, are cancelled for this process while the child runs.
        // Ctrl+C then reaches the child sharing the terminal without ending this program.
        using var interruptRegistration = PosixSignalRegistration.Create(PosixSignal.SIGINT, static context =>
        {
            context.Cancel = true;
        });
        using var quitRegistration = OperatingSystem.IsWindows() ? null : PosixSignalRegistration.Create(PosixSignal.SIGQUIT, static context =>
        {
            context.Cancel = true;
        });
        try { Console.Out.WriteLine(Banner); Console.Out.Flush(); } catch (IOException)
        {
            // The child program can still inherit its terminal.
        }
        var start = new ProcessStartInfo(Executable) { UseShellExecute = false, WorkingDirectory = WorkingDirectory, RedirectStandardOutput = CaptureOutput };
        foreach (var argument in Arguments) start.ArgumentList.Add(argument);
        using var child = Process.Start(start) ?? throw new IOException("The program did not start.");
        var pid = child.Id;
        // Reading starts before WaitForExit so the redirected pipe is drained while the child
        // runs.
        var output = CaptureOutput ? ReadBoundedAsync(child.StandardOutput) : null;
        // A tick that finds this flag already set returns at once, so two ticks never poll the
        // child together.
        int Reading = 0;
        // Polls every 100 ms, starting immediately, and only on Linux or macOS.
        using var watcher = FollowsDirectory && (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) ? new Timer(_ =>
        {
            if (Interlocked.Exchange(ref Reading, 1) != 0)
                return;
            try
            {
                WatchTickForTests?.Invoke();
                var directory = WatchTick(child, pid);
                if (directory != null)
                    LastDirectory = directory;
            }
            finally { Volatile.Write(ref Reading, 0); }
        }, null, 0, 100) : null;
        try
        {
            child.WaitForExit();
            if (output != null) CapturedOutput = output.GetAwaiter().GetResult();
            return child.ExitCode;
        }
        finally { if (watcher != null) using (var stopped = new ManualResetEvent(false)) if (watcher.Dispose(stopped)) stopped.WaitOne(TimeSpan.FromSeconds(2)); }
    }

    /// <summary>
    /// Keeps reading to end of stream after the limit is passed, then returns null instead of
    /// partial text. With 4000 characters stored, a full 512-character chunk makes 4512, which
    /// exceeds 4096 and marks the result as over.
    /// </summary>
    static async Task<string?> ReadBoundedAsync(StreamReader reader)
    {
        const int MaxBytes = 4096;
        var text = new StringBuilder();
        var buffer = new char[512];
        bool over = false;
        int n;
        while ((n = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false)) != 0)
        {
            if (text.Length + n > MaxBytes)
                over = true;
            else
                text.Append(buffer, 0, n);
        }
        return over ? null : text.ToString();
    }
    public void Dispose() { _ownership?.Dispose(); }

    /// <summary>
    /// When set in the current async flow, it replaces Environment.GetEnvironmentVariable for every
    /// lookup made through Variable.
    /// </summary>
    internal static readonly AsyncLocal<Func<string, string?>> EnvironmentForTest = new();
    static string? Variable(string name) => (EnvironmentForTest.Value ?? Environment.GetEnvironmentVariable)(name);
    /// <summary>
    /// VISUAL is consulted before EDITOR, and the first non-empty one decides. If that one is
    /// rejected, the method returns null with a problem naming it, without trying the other. On
    /// Unix the value is split on spaces and tabs with no quoting, so "vim -p" gives vim with the
    /// argument -p.
    /// </summary>
    internal static (string Executable, string[] Arguments)? EditorCommand(out string problem)
    {
        var values = new[] { Variable("VISUAL"), Variable("EDITOR") };
        const string ShellSyntax = "'\"$`;|&<>()\\*?[]{}~!#";
        for (var i = 0; i < 2; i++)
            if (values[i] is { Length: > 0 } value)
            {
                // Quote, substitution, redirection and glob characters are refused because the
                // words are passed as plain arguments that no shell interprets.
                if (!OperatingSystem.IsWindows() && value.IndexOfAny(ShellSyntax.ToCharArray()) >= 0)
                { problem = (i == 0 ? "VISUAL" : "EDITOR") + " contains shell syntax. Set it to a program and plain arguments, for example nano or vim -p."; return null; }
                var words = OperatingSystem.IsWindows() ? null : value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words is { Length: 0 })
                { problem = (i == 0 ? "VISUAL" : "EDITOR") + " needs a program name, for example nano or vim -p."; return null; }
                if (OperatingSystem.IsWindows())
                {
                    if (!TryParseWindowsEditor(value, out var windowsProgram, out var windowsArguments))
                    { problem = (i == 0 ? "VISUAL" : "EDITOR") + " needs a program and arguments with balanced double quotes around any part containing spaces."; return null; }
                    var windowsProgramPath = Resolve(windowsProgram, out string windowsProgramProblem);
                    if (windowsProgramPath == null)
                    { problem = (i == 0 ? "VISUAL" : "EDITOR") + ": " + windowsProgramProblem; return null; }
                    problem = "";
                    return (windowsProgramPath, windowsArguments);
                }
                var program = Resolve(words![0], out string programProblem);
                if (program == null)
                { problem = (i == 0 ? "VISUAL" : "EDITOR") + ": " + programProblem; return null; }
                problem = "";
                return (program, words[1..]);
            }
        // Fallbacks are tried in order and their problems are dropped. The first one that resolves
        // wins and is launched with no arguments.
        foreach (var fallback in OperatingSystem.IsWindows() ? WindowsEditorFallbacks : UnixEditorFallbacks)
        {
            var path = Resolve(fallback, out _);
            if (path != null)
            {
                problem = "";
                return (path, Array.Empty<string>());
            }
        }
        problem = OperatingSystem.IsWindows() ? "No foreground editor was found. Set VISUAL or EDITOR to an editor that waits until you save, or install nvim, vim or nano." : "No editor was found. Set VISUAL or EDITOR, or install nano or vi.";
        return null;
    }

    static readonly string[] UnixEditorFallbacks = ["sensible-editor", "editor", "nano", "vi"];
    static readonly string[] WindowsEditorFallbacks = ["nvim", "vim", "nano"];
    /// <summary>
    /// Each double quote only toggles quoting and is dropped; there are no escapes. For "C:\Program
    /// Files\vim\vim.exe" -p the result is that path plus -p, and a""b becomes ab. NUL, CR, LF, an
    /// unclosed quote or an empty word fails.
    /// </summary>
    static bool TryParseWindowsEditor(string value, out string program, out string[] arguments)
    {
        program = "";
        arguments = Array.Empty<string>();
        var words = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        bool started = false;
        foreach (var character in value)
        {
            if (character is '\0' or '\n' or '\r') return false;
            if (character == '"') { quoted = !quoted; started = true; continue; }
            if ((character == ' ' || character == '\t') && !quoted)
            {
                if (started) { words.Add(current.ToString()); current.Clear(); started = false; }
                continue;
            }
            current.Append(character);
            started = true;
        }
        if (quoted) return false;
        if (started) words.Add(current.ToString());
        if (words.Count == 0 || words[0].Length == 0 || words.Skip(1).Any(word => word.Length == 0)) return false;
        program = words[0];
        arguments = words.Skip(1).ToArray();
        return true;
    }

    /// <summary>
    /// An explicit ComSpec or SHELL must be an absolute path that passes Trusted, and its failure
    /// is prefixed with the variable's name.
    /// </summary>
    internal static string? ShellCommand(out string problem)
    {
        if (OperatingSystem.IsWindows())
        {
            var comSpec = Variable("ComSpec");
            var candidate = comSpec is { Length: > 0 } ? comSpec : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
            if (!Path.IsPathFullyQualified(candidate)) { problem = "ComSpec must be an absolute path to a program."; return null; }
            var shell = Trusted(candidate, out var explicitProblem);
            problem = explicitProblem;
            if (shell != null) return shell;
            problem = "ComSpec: " + explicitProblem;
            return null;
        }
        var variable = Variable("SHELL");
        if (variable is { Length: > 0 })
        {
            if (!Path.IsPathFullyQualified(variable)) { problem = "SHELL must be an absolute path to a program."; return null; }
            var shell = Trusted(variable, out var explicitProblem);
            problem = explicitProblem;
            if (shell != null) return shell;
            problem = "SHELL: " + explicitProblem;
            return null;
        }
        return Trusted("/bin/sh", out problem);
    }
    /// <summary>
    /// A command containing a separator, or on Windows a colon, must be an absolute path. Otherwise
    /// each absolute PATH entry is tried in order, and .exe is added on Windows when there is no
    /// extension. The first entry holding the file decides, even if it then fails Trusted.
    /// </summary>
    internal static string? Resolve(string command, out string problem)
    {
        if (command.Contains('/') || (OperatingSystem.IsWindows() && (command.Contains('\\') || command.Contains(':'))))
        {
            if (!Path.IsPathFullyQualified(command)) { problem = "a program path must be absolute."; return null; }
            return Trusted(command, out problem);
        }
        foreach (var directory in (Variable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (directory.Length == 0) continue;
            if (!Path.IsPathFullyQualified(directory)) continue;
            var candidate = Path.Join(directory, OperatingSystem.IsWindows() && Path.GetExtension(command).Length == 0 ? command + ".exe" : command);
            if (!OperatingSystem.IsWindows() ? LanteZo.Core.FileSystem.UnixFiles.Stat(candidate, true) is { IsRegular: true } : File.Exists(candidate)) return Trusted(candidate, out problem);
        }
        problem = command + " was not found on an absolute PATH entry."; return null;
    }
    /// <summary>
    /// On Unix the real path must be a regular file with one of the mode bits in 73 set. Then the
    /// file and every directory up to the root must be owned by root or the current user and have
    /// none of the bits in 18 unless they are directories with bit 512. The unresolved candidate is
    /// returned.
    /// </summary>
    static string? Trusted(string candidate, out string problem)
    {
        if (OperatingSystem.IsWindows())
        {
            if (WindowsTerminalPaths.RefusePath(candidate) is { } refusal || !string.Equals(Path.GetExtension(candidate), ".exe", StringComparison.OrdinalIgnoreCase) || !TerminalLocalFacts.IsOrdinaryFile(candidate))
            { problem = WindowsTerminalPaths.RefusePath(candidate) ?? candidate + " is not an ordinary local .exe program."; return null; }
            problem = "";
            return Path.GetFullPath(candidate);
        }
        var real = LanteZo.Core.FileSystem.UnixFiles.RealPath(candidate);
        if (real == null || LanteZo.Core.FileSystem.UnixFiles.Stat(real, false) is not { IsRegular: true } file || (file.Mode & 73) == 0)
        { problem = candidate + " is not an executable program."; return null; }
        var user = LanteZo.Core.FileSystem.UnixPermissions.CurrentUserId;
        for (var cur = real; cur != null; cur = Path.GetDirectoryName(cur))
        {
            if (LanteZo.Core.FileSystem.UnixFiles.Stat(cur, false) is not { IsDirectory: var isDirectory, Owner: var owner, Mode: var mode }) { problem = cur + " cannot be checked."; return null; }
            var sticky = isDirectory && (mode & 512) != 0;
            if ((owner != 0 && owner != user) || ((mode & 18) != 0 && !sticky)) { problem = candidate + " is not trusted: " + cur + " can be changed by another account."; return null; }
        }
        problem = ""; return candidate;
    }
}
