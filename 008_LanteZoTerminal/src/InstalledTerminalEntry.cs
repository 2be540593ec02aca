/*
 * Admits one interactive terminal launch and builds the session paths the full-screen application
 * runs on. Run parses four paired options and refuses anything but Linux or macOS, redirected
 * console streams or an unusable TERM. It then opens the platform's launch admission and hands it
 * to a session-paths object, which owns it for the rest of the session.
 * InstalledTerminalPaths.Open checks the panel folders and the data root, resolves the account's
 * guarded application paths, and opens the held journal directory and a pinned per-session scratch
 * folder, re-verifying the startup claim between stages. Any failure disposes everything opened so
 * far, and Dispose empties the scratch under the account's mutation lease before releasing all of
 * it. ITerminalSessionPaths supplies defaults that the Linux class overrides in part.
 */
using System.Runtime.InteropServices;
using Terminal.Gui.App;
using Terminal.Gui.Drivers;
using Terminal.Gui.Input;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using LanteZo.Core.Jobs;
using LanteZo.Core.State;

namespace LanteZo.Terminal;

/// <summary>The local release's own console entry. Linux and macOS admit the launch before recovery or UI.</summary>
internal static class InstalledTerminalEntry
{
    /// <summary>
    /// The bound on waiting for another session that holds this account's owner; the busy message
    /// promises the same 30 seconds.
    /// </summary>
    private static readonly TimeSpan OwnerWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Printed on stderr after ParseProblem's message whenever TryParse rejects the arguments.
    /// </summary>
    internal const string Usage = "lantezo-tui [--left DIR] [--right DIR] [--profile NAME] [--data PRIVATE_DIR]\n"
        + "                   [--theme NAME] [--colors none|16|256|truecolor] [--choosedir FILE]\n"
        + "                   [--charset utf-8|ascii]";

    /// <summary>
    /// Re-evaluated on every read and chosen by the running operating system, each variant being
    /// Usage plus the version/help line and platform notes.
    /// </summary>
    internal static string Help => OperatingSystem.IsMacOS()
        ? Usage + "\n       lantezo-tui --version | --help\n" +
        "Open two local panels in an interactive macOS terminal (Terminal.app, iTerm2). Defaults: current folder and home.\n" +
        "An explicit --data folder must already exist, be owned by this account and have mode 0700.\n" +
        "The machine launch guard is installed once with: sudo ./install-launch-guard.sh (beside lantezo-tui).\n" +
        "In the panels F1 lists every key and F10 quits."
        : OperatingSystem.IsWindows()
        ? Usage + "\n       lantezo-tui --version | --help\n" +
        "Open two local panels in the Windows console (Windows Terminal or another console with virtual-terminal\n" +
        "support), as your ordinary account. Defaults: the current folder and your profile folder.\n" +
        "An explicit --data folder must already exist on a local drive.\n" +
        "In the panels F1 lists every key and F10 quits. README.txt beside lantezo-tui.exe says more."
        : Usage + "\n       lantezo-tui --version | --help\n" +
        "Open two local panels in an interactive Linux terminal. Defaults: current directory and home.\n" +
        "An explicit --data directory must already exist, be owned by this account and have mode 0700.\n" +
        "In the panels F1 lists every key and F10 quits. The packages install the manual page: man lantezo-tui.";

    /// <summary>
    /// Exit codes: 2 for argument and terminal problems, 65 for an unsupported platform, an
    /// elevated account or any failure while opening or running; otherwise the session's own exit
    /// code once run returns.
    /// </summary>
    internal static int Run(string[] args, Action<ITerminalSessionPaths> run)
    {
        // Parsing comes before the platform check, so bad arguments give exit code 2 on every
        // platform; ParseProblem walks the arguments again only to word the message.
        if (!TryParse(args, out var options))
        {
            Console.Error.WriteLine("lantezo-tui: " + ParseProblem(args));
            Console.Error.WriteLine("usage: " + Usage);
            return 2;
        }

        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            Console.Error.WriteLine("lantezo-tui: this paired local build supports Linux and macOS.");
            return 65;
        }

        // Either redirected stream refuses the launch, because the full-screen application needs
        // the real terminal on both input and output.
        if (Console.IsInputRedirected || Console.IsOutputRedirected)
        {
            Console.Error.WriteLine("lantezo-tui requires an interactive terminal. For SSH, allocate a PTY with ssh -tt.");
            return 2;
        }
        // When TERM cannot drive a full-screen application, we say so and stop before we take over
        // the terminal's raw mode and the alternate screen — a terminal still in those modes when the program
        // dies is the worst way to find out.
        var term = Environment.GetEnvironmentVariable("TERM");
        // The pattern covers an unset variable, an empty one and the literal "dumb".
        if (term is null or "" or "dumb")
        {
            Console.Error.WriteLine("lantezo-tui: TERM is not set to a usable terminal type; set it for your terminal "
                + "(for example TERM=xterm-256color) and start again.");
            return 2;
        }

        // With no --right, a missing or empty profile folder makes both panels start in the left
        // folder; with no arguments at all and an empty profile, both panels show the current
        // directory.
        var left = options.Left ?? Environment.CurrentDirectory;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var right = options.Right ?? (string.IsNullOrEmpty(profile) ? left : profile);

        // The try spans admission, path opening and the run callback, so an exception escaping the
        // UI also ends in the stderr message and exit code 65.
        try
        {
            // Ordinary Linux serializes first and elevated admission rejects before any data root is
            // resolved. One process-wide holder then spans the 30-second wait, recovery, UI, scan and
            // shell work until it is released on disposal.
            void OnOwnerBusy() => Console.Error.WriteLine("lantezo-tui: another LanteZo session is changing files "
                + "for this account; waiting up to 30 seconds (Ctrl+C cancels).");

            if (OperatingSystem.IsMacOS())
            {
                // Same bounded owner serialization as Linux (LaunchAdmission); an elevated process is refused
                // before any data root is resolved; the launch then lives for the whole session as on Linux.
                if (ProcessAuthority.IsElevatedOrRoot)
                {
                    Console.Error.WriteLine("lantezo-tui: run it as your ordinary account, not as root.");
                    return 65;
                }
                // OnOwnerBusy is handed to the admission for the bounded wait; the admission is
                // then passed on to the paths object.
                var launch = LaunchAdmission.OpenInstalledMac(OwnerWait, OnOwnerBusy);
                // The return expression is evaluated before the using disposes the paths, so the
                // exit code is read while the session still holds its launch.
                using var paths = MacTerminalPaths.Open(launch, options.DataRoot, left, right, options.Profile);
                run(paths);
                return TerminalEntry.SessionExitCode;
            }
            {
                // Reached only on Linux, because the platform check above has already returned for
                // anything else.
                var launch = LaunchAdmission.OpenInstalledLinux(OwnerWait, OnOwnerBusy);
                // Open takes over the launch: it disposes it when opening fails, and the paths'
                // Dispose releases it after the session.
                using var paths = InstalledTerminalPaths.Open(launch, options.DataRoot, left, right, options.Profile);
                run(paths);
                return TerminalEntry.SessionExitCode;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The message may still carry a path the user named, so it passes the display wrap before it
            // reaches the screen.
            Console.Error.WriteLine("lantezo-tui: " + TerminalText.Evidence(LaunchGuardSetup.Explain(exception.Message)));
            return 65;
        }
    }

    /// <summary>
    /// Walks the arguments in the same option/value pairs as TryParse and reports the first
    /// problem, for example ["--left"] gives "--left needs a value" and ["-x", "a"] gives "unknown
    /// option -x"; the closing sentence is a fallback when no rule below fires.
    /// </summary>
    internal static string ParseProblem(string[] args)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        for (var index = 0; index < args.Length; index += 2)
        {
            var option = args[index];
            if (option != "--left" && option != "--right" && option != "--profile" && option != "--data")
                return "unknown option " + TerminalText.Evidence(args[index]);
            // The ordinal set catches a repeated option such as two --data before its value is
            // checked.
            if (!seen.Add(args[index])) return args[index] + " is given twice";
            if (index + 1 >= args.Length || string.IsNullOrEmpty(args[index + 1]))
                return args[index] + " needs a value";
        }

        return "the arguments were not understood";
    }

    /// <summary>
    /// Accepts only --left, --right, --profile and --data, each at most once and each followed by a
    /// non-empty value; omitted options come back null, and any failure returns false with default
    /// options.
    /// </summary>
    internal static bool TryParse(string[] args, out (string? Left, string? Right, string? Profile, string? DataRoot) options)
    {
        string? left = null, right = null, profile = null, data = null;
        for (var index = 0; index < args.Length; index += 2)
        {
            // The value check runs before the switch, so a trailing option or an empty value fails
            // even when the option itself is unknown.
            if (index + 1 >= args.Length || string.IsNullOrEmpty(args[index + 1]))
            {
                options = default;
                return false;
            }

            var value = args[index + 1];
            switch (args[index])
            {
                case "--left" when left is null: left = value; break;
                case "--right" when right is null: right = value; break;
                case "--profile" when profile is null: profile = value; break;
                case "--data" when data is null: data = value; break;
                // Reached for unknown options and for repeats, because a repeat fails its when
                // guard; ["--left", "/a", "--left", "/b"] fails on the second pair.
                default: options = default; return false;
            }
        }

        options = (left, right, profile, data);
        return true;
    }
}

/// <summary>A dead or replaced launch, unusable installed profile or underneath-link is refused before the
/// full-screen application takes the terminal; the entry prints the refusal on plain stderr.</summary>
internal sealed class InstalledTerminalPaths : ITerminalSessionPaths
{
    /// <summary>
    /// The admission this object owns; it is released by Dispose, or by Open when opening fails.
    /// </summary>
    private readonly LaunchAdmission _launch;
    private readonly LinuxPinnedScratchDirectory _pinnedScratch;
    private readonly LinuxHeldJournalDirectory _heldJournals;
    /// <summary>
    /// Set at the start of Dispose so that a second call releases nothing twice.
    /// </summary>
    private bool _disposed;
    public string HexRecoveryDirectory { get; private init; } = "";
    /// <summary>
    /// Filled only by Open, from the selected startup plan plus the two scratch entries.
    /// </summary>
    private IReadOnlyList<(string Role, string Path)> _writeFolders = Array.Empty<(string Role, string Path)>();

    private InstalledTerminalPaths(LaunchAdmission launch, string left, string right, string journals, string scratch,
        LinuxPinnedScratchDirectory pinnedScratch, LinuxHeldJournalDirectory heldJournals)
    {
        _launch = launch;
        _pinnedScratch = pinnedScratch;
        _heldJournals = heldJournals;
        Left = left;
        Right = right;
        Journals = journals;
        Scratch = scratch;
    }

    public string Left { get; }
    public string Right { get; }
    public string Journals { get; }
    public LinuxHeldJournalDirectory HeldJournals => _heldJournals;
    public string Scratch { get; }
    /// <summary>The held spelled path of the pinned scratch: never the reopenable spelled path, which a
    /// caller could swap for another link. Removal policy stays inside the pinned directory's own type.</summary>
    public string ListingScratch => _pinnedScratch.HeldPath;
    /// <summary>
    /// Taken from the launch; Dispose asks it for a lease before touching the scratch.
    /// </summary>
    public AccountMutationCoordinator MutationOwner => _launch.MutationOwner;

    /// <summary>
    /// Releases the startup claim that Open verifies between each of its stages.
    /// </summary>
    public void CompleteStartup() => _launch.ReleaseStartupClaim();

    public IReadOnlyList<(string Role, string Path)> WriteFolders => _writeFolders;

    /// <summary>
    /// On Linux each read wraps TryEnterScan in a new admission; elsewhere no device scan is
    /// offered.
    /// </summary>
    public DeviceScanAdmission? EnterDeviceScan =>
        OperatingSystem.IsLinux() ? new DeviceScanAdmission(TryEnterScan) : null;

    /// <summary>
    /// Turns I/O, permission and Win32 failures into refusal text with a null holder, so the scan
    /// caller gets a refusal instead of an exception.
    /// </summary>
    private IDisposable? TryEnterScan(out string? refusal)
    {
        try
        {
            return _launch.TryEnterScan(out refusal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            refusal = exception.Message;
            return null;
        }
    }

    public string? StartupNotice { get; private init; }
    public string? KeyOverridesPath { get; private init; }
    public string? WorkingSetsFile { get; private init; }
    public string? PromptHistoryPath { get; private init; }

    /// <summary>
    /// Stages run in order: account check, panel folders, application paths, held journals and
    /// pinned scratch, each followed by a claim check. Every resource opened is disposed when a
    /// later stage throws, and the outermost catch disposes the launch, so a failed Open holds
    /// nothing.
    /// </summary>
    internal static InstalledTerminalPaths Open(LaunchAdmission launch, string? dataRoot, string left, string right,
        string? profile = null, string? notice = null)
    {
        ArgumentNullException.ThrowIfNull(launch);
        try
        {
        // Thrown inside the try so that the launch is disposed even on this first refusal.
        if (!OperatingSystem.IsLinux() || ProcessAuthority.IsElevatedOrRoot)
            throw new IOException("The installed local terminal requires an ordinary Linux account.");
        launch.VerifyStartupClaim();
        var notes = new List<string>();
        left = RequireDirectory(left, "--left", notes);
        right = RequireDirectory(right, "--right", notes);
        // Any existing notice comes first, then each folder substitution note, all joined by
        // single spaces.
        if (notes.Count > 0) notice = string.Join(" ", notice is null ? notes : notes.Prepend(notice));
        launch.VerifyStartupClaim();
        AppPaths paths;
        if (dataRoot is null)
        {
            // Every planned write folder is checked for links before ResolveGuardedLinux runs.
            RefusePlannedLinks(AppPaths.PlanStartup(profile, null, null, null, null));
            paths = AppPaths.ResolveGuardedLinux(profile);
        }
        else
        {
            // A selected data root has to be of the normal kind with an unambiguous name and no
            // underneath link, and has to be your own folder with mode 0700 before anything is made
            // beneath it.
            dataRoot = Path.GetFullPath(dataRoot);
            var refusal = RefusePath(dataRoot);
            if (refusal is not null) throw new IOException($"--data {dataRoot}: {refusal}");
            UnixStat info;
            // The else branch stats again only to choose between the missing-folder and the
            // not-a-folder message.
            if (UnixFiles.Stat(dataRoot) is { IsDirectory: true, IsLink: false } stat) info = stat;
            else throw new IOException(UnixFiles.Stat(dataRoot) is null
                ? $"--data {dataRoot}: no such folder; create it with mkdir -m 700 first."
                : $"--data {dataRoot}: this is a file, not a folder; name a private folder (mkdir -m 700).");
            // 63 is octal 077, the group and other bits, which must all be clear; 448 is octal
            // 0700, whose owner bits must all be set. Mode 0750 gives 0750 & 077 = 050, so it is
            // refused and reported as "0750".
            if (info.Owner != UnixPermissions.CurrentUserId || (info.Mode & 63) != 0 || (info.Mode & 448) != 448)
                throw new IOException($"--data {dataRoot}: mode {Convert.ToString(info.Mode & 4095, 8).PadLeft(4, '0')}, "
                    + $"owner {UnixPermissions.UserName(info.Owner)}; it must be your own folder with mode 0700 (chmod 700).");
            // The plan is rebuilt for the selected root before resolution, so its folders are
            // checked for links as well.
            RefusePlannedLinks(AppPaths.PlanStartup(profile, null, null, dataRoot, null));
            paths = AppPaths.ResolveGuardedLinux(profile, dataRoot);
        }

        launch.VerifyStartupClaim();
        // A bounded per-holder journal directory opens once for the whole session, so a link swapped in
        // underneath it after open moves nothing this launch ever removes.
        var heldJournals = LinuxHeldJournalDirectory.Open(paths.JournalDirectory);
        // Each nested try disposes what its own stage opened and rethrows, so the resources are
        // released in reverse order of opening.
        try
        {
            // One uniquely named working area per panel process.
            var sessionScratch = $"terminal-{Guid.NewGuid():N}";
            // The N format gives 32 hex digits without dashes, so every launch gets its own
            // scratch folder name.
            var listingScratch = LinuxPinnedScratchDirectory.Create(paths.ListingScratchDirectory, sessionScratch);
            try
            {
                launch.VerifyStartupClaim();
                // Scratch is the spelled join, while ListingScratch and the write list use the
                // pinned directory's held path.
                var scratchPath = Path.Join(paths.ListingScratchDirectory, sessionScratch);
                // The write list is the selected plan's folders followed by the session and
                // listing scratch entries, materialized once here.
                InstalledTerminalPaths session = new(launch, left, right, paths.JournalDirectory, scratchPath, listingScratch, heldJournals)
                {
                    StartupNotice = notice,
                    KeyOverridesPath = Path.Join(paths.SettingsDirectory, "terminal-keys.json"),
                    WorkingSetsFile = paths.WorkingSetsFile,
                    PromptHistoryPath = Path.Join(paths.SettingsDirectory, "terminal-history.json"),
                    HexRecoveryDirectory = paths.HexRecoveryDirectory,
                    _writeFolders = AppStartupWritePlan.ForSelected(paths).WriteFolders
                        .Concat(new[] { ("session scratch", scratchPath), ("listing scratch", listingScratch.HeldPath) })
                        .ToArray(),
                };
                return session;
            }
            catch
            {
                listingScratch.Dispose();
                throw;
            }
        }
        catch
        {
            heldJournals.Dispose();
            throw;
        }
        }
        catch
        {
            launch.Dispose();
            throw;
        }
    }

    /// <summary>A panel opens folders only, and only whole and local.</summary>
    private static string RequireDirectory(string path, string option, List<string> notes)
    {
        // The path is made absolute first. On any refusal, the real path is used instead when it
        // differs, is not refused itself and is a real folder; for example a link /home/u/work
        // pointing to /srv/work opens /srv/work and adds a note, and otherwise the refusal is
        // thrown.
        path = Path.GetFullPath(path);
        if (RefusePath(path) is { } refusal)
        {
            // A symlink on the way is the one refusal the panel resolves instead of declining: the folder a
            // link names is what this process reads and what its rows show, so the lister is handed that real
            // path and a note names the substitution onto the screen. The refusal stands wherever the real
            // path is itself refused.
            if (UnixFiles.RealPath(path) is { } real && real != path && RefusePath(real) is null
                && UnixFiles.Stat(real) is { IsDirectory: true, IsLink: false })
            {
                notes.Add($"{option} {TerminalText.PathEvidence(path)} leads through a link: the panel opened its real folder {TerminalText.PathEvidence(real)}.");
                return real;
            }
            throw new IOException($"{option} {path}: {refusal}");
        }
        var info = UnixFiles.Stat(path);
        // Reached when the path passed RefusePath but no longer exists.
        if (info is null) throw new IOException(option + " " + path + ": no such folder.");
        if (!info.Value.IsDirectory || info.Value.IsLink) throw new IOException(option + " " + path + ": not a folder.");
        return path;
    }

    /// <summary>
    /// Throws on the first refused folder, naming its role and path.
    /// </summary>
    private static void RefusePlannedLinks(AppStartupWritePlan plan)
    {
        foreach (var (role, path) in plan.WriteFolders)
            if (RefusePath(path) is { } refusal) throw new IOException($"The planned {role} path '{path}' is unsafe: {refusal}");
    }

    public string? Refusal(string path) => RefusePath(path);
    public string? RefusalShown(string path) => RefuseShown(path);

    /// <summary>
    /// Prefers the refusal text that already carries the offending ancestor's path; otherwise the
    /// generic refusal passes through the display wrap.
    /// </summary>
    internal static string? RefuseShown(string path)
    {
        var refusal = RefusePath(path, out var rawShown);
        return refusal is null ? null : rawShown ?? TerminalText.Evidence(refusal);
    }

    internal static string? RefusePath(string path) => RefusePath(path, out _);
    private static string? RefusePath(string path, out string? shown)
    {
        shown = null;
        // Relative paths and paths with ambiguous names are refused before any file system call.
        if (!Path.IsPathFullyQualified(path) || PathUtil.HasAmbiguousUnixName(path))
            return "Use an absolute local path with unambiguous UTF-8 names.";
        string full;
        // Normalizing removes . and .. segments, so the ancestors walked below are the ones the
        // path really passes through.
        try { full = Path.GetFullPath(path); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "The local path is invalid.";
        }

        // Local paths fail closed when any existing ancestor is a symbolic link: an account that can move
        // that ancestor could substitute state.
        foreach (var ancestor in TerminalLocalFacts.AncestorsFromRoot(full))
        {
            // An ancestor that does not exist fails this pattern and is skipped; the first linked
            // ancestor ends the walk.
            if (UnixFiles.Stat(ancestor) is { IsLink: true })
            {
                shown = TerminalText.PathEvidence(ancestor) + " is a symbolic link; panels open real folders only.";
                return "A folder on this path is a symbolic link; panels open real folders only.";
            }
        }
        return null;
    }

    /// <summary>Empties this session's listing scratch directory when the account's mutation lease can be held,
    /// then releases the pinned scratch, the held journals and the launch, whatever the cleanup did.</summary>
    public void Dispose()
    {
        // Only the first call does any work.
        if (_disposed) return;
        _disposed = true;
        try
        {
            // When the lease cannot be held, the cleanup is skipped but the finally still releases
            // everything; the lease itself is disposed at the end of the try.
            using var lease = MutationOwner.TryAcquire();
            if (lease is not null)
            {
                // Verifying the lease both before and after the removal keeps the deletion inside
                // a span in which this session held it.
                lease.Verify();
                // Deletion stays inside the one wrapper whose records carry this session's pinned directory.
                _pinnedScratch.RemoveEmptyNamed();
                lease.Verify();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
        }
        finally
        {
            // Runs whether the cleanup succeeded, was skipped or threw one of the listed
            // exceptions, releasing scratch, journals and launch in that order.
            _pinnedScratch.Dispose();
            _heldJournals.Dispose();
            _launch.Dispose();
        }
    }
}

/// <summary>
/// The default members let an implementation supply only the paths and refusals;
/// InstalledTerminalPaths also overrides the notice, file paths, write list and device scan.
/// </summary>
internal interface ITerminalSessionPaths : IDisposable
{
    string Left { get; }
    string Right { get; }
    string Journals { get; }
    LinuxHeldJournalDirectory HeldJournals { get; }
    string Scratch { get; }
    string ListingScratch { get; }
    string HexRecoveryDirectory { get; }
    AccountMutationCoordinator MutationOwner { get; }
    string? Refusal(string path);
    /// <summary>
    /// By default the refusal text passes the display wrap; InstalledTerminalPaths overrides this
    /// to show the linked ancestor's path.
    /// </summary>
    string? RefusalShown(string path) => Refusal(path) is { } refusal ? TerminalText.Evidence(refusal) : null;
    /// <summary>Ends the startup phase by releasing its bounded claim.</summary>
    void CompleteStartup();
    string? StartupNotice { get => null; }
    /// <summary>The key overrides file; null skips it.</summary>
    string? KeyOverridesPath => null;

    /// <summary>The working sets file; null skips it.</summary>
    string? WorkingSetsFile => null;

    /// <summary>The command-history file; null keeps command history memory-only this launch.</summary>
    string? PromptHistoryPath => null;

    /// <summary>The settings folder the terminal's own files live in, as a full path; null without one.</summary>
    string? FullConfigDirectory => KeyOverridesPath is { } keys ? Path.GetDirectoryName(Path.GetFullPath(keys)) : null;

    /// <summary>
    /// These members default to null; InstalledTerminalPaths overrides none of them except
    /// EnterDeviceScan.
    /// </summary>
    IFileSystemOperations? FileOperations => null;
    LocalFileSystemProvider? LocalProvider => null;
    long? ListingMemoryBudgetBytes => null;
    long? ListingIndexBudgetBytes => null;
    Func<string, LanteZo.Core.Analysis.IAnalysisBackend>? AnalysisBackend => null;
    DeviceScanAdmission? EnterDeviceScan => null;
    /// <summary>Every folder this launch writes, named by role.</summary>
    IReadOnlyList<(string Role, string Path)> WriteFolders => new (string, string)[]
        { ("journals", Journals), ("session scratch", Scratch), ("listing scratch", ListingScratch), ("hex recovery", HexRecoveryDirectory), ("runtime temporary files", Path.GetTempPath()) };
}
