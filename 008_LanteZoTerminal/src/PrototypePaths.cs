using System.Reflection;
using LanteZo.Core.Jobs;
using LanteZo.Core.State;

namespace LanteZo.Terminal;

/// <summary>
/// A private fixture's folders: everything the session writes lives under one folder of its own
/// (mode 0700), with no machine launch guard and no settings of the account. Tests and the private
/// test host open panels with it; only it may take injected test clients.
/// </summary>
internal sealed class PrototypePaths : ITerminalSessionPaths
{
    private readonly LinuxHeldJournalDirectory _heldJournals;
    private bool _started;

    internal PrototypePaths(string root, string left, string right)
    {
        Root = Path.GetFullPath(root);
        Left = Path.GetFullPath(left);
        Right = Path.GetFullPath(right);
        Journals = Private("journals");
        Scratch = Private("scratch");
        ListingScratch = Private("listing");
        HexRecoveryDirectory = Private("hex-recovery");
        MutationOwner = new AccountMutationCoordinator(Private("state"));
        _heldJournals = LinuxHeldJournalDirectory.Open(Journals);
        KeyOverridesPath = Path.Join(Private("settings"), TerminalKeyOverrides.FileName);
        WorkingSetsFile = Path.Join(Root, "settings", "working-sets.json");
        PromptHistoryPath = Path.Join(Root, "settings", "terminal-history.json");
    }

    /// <summary>The fixture's own folder.</summary>
    internal string Root { get; }

    /// <summary>Whether the session has said its startup is over.</summary>
    internal bool Started => _started;

    public string Left { get; }
    public string Right { get; }
    public string Journals { get; }
    public LinuxHeldJournalDirectory HeldJournals => _heldJournals;
    public string Scratch { get; }
    public string ListingScratch { get; }
    public string HexRecoveryDirectory { get; }
    public AccountMutationCoordinator MutationOwner { get; }
    public string? KeyOverridesPath { get; }
    public string? WorkingSetsFile { get; }
    public string? PromptHistoryPath { get; }

    /// <summary>The same path policy as the installed program.</summary>
    public string? Refusal(string path) => InstalledTerminalPaths.RefusePath(path);

    public void CompleteStartup() => _started = true;

    public void Dispose() => _heldJournals.Dispose();

    private string Private(string name)
    {
        var path = Path.Join(Root, name);
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
        else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}

/// <summary>
/// The private test host's start: <c>--fixture FOLDER</c> opens the panels on a
/// <see cref="PrototypePaths"/> fixture in that folder, with <c>--left</c> and <c>--right</c> as
/// the installed program takes them.
/// </summary>
internal static class PrototypeEntry
{
    internal static int Run(string[] args, string label, Action<ITerminalSessionPaths> run)
    {
        if (args.Contains("--version"))
        {
            var version = (Assembly.GetEntryAssembly() ?? typeof(PrototypeEntry).Assembly)
                .GetCustomAttributes<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "unknown";
            Console.WriteLine($"lantezo-tui {version} ({label}, private fixture)");
            return 0;
        }
        string? fixture = null, left = null, right = null;
        for (var index = 0; index < args.Length; index += 2)
        {
            var value = index + 1 < args.Length ? args[index + 1] : null;
            if (string.IsNullOrEmpty(value))
            {
                Console.Error.WriteLine("lantezo-tui: " + args[index] + " needs a value");
                return 2;
            }
            switch (args[index])
            {
                case "--fixture": fixture = value; break;
                case "--left": left = value; break;
                case "--right": right = value; break;
                default:
                    Console.Error.WriteLine("lantezo-tui: unknown option " + TerminalText.Evidence(args[index]));
                    return 2;
            }
        }
        if (fixture is null)
        {
            Console.Error.WriteLine("usage: lantezo-tui --fixture FOLDER [--left PATH] [--right PATH]");
            return 2;
        }
        if (Console.IsInputRedirected || Console.IsOutputRedirected)
        {
            Console.Error.WriteLine("lantezo-tui requires an interactive terminal.");
            return 2;
        }
        left ??= Environment.CurrentDirectory;
        right ??= left;
        try
        {
            using var paths = new PrototypePaths(fixture, left, right);
            run(paths);
            return TerminalEntry.SessionExitCode;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            Console.Error.WriteLine("lantezo-tui: " + TerminalText.Evidence(exception.Message));
            return 65;
        }
    }
}
