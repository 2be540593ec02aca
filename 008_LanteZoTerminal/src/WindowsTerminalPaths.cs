using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.State;

namespace LanteZo.Terminal;

/// <summary>Hosts provide the local services; terminal UI never references Windows
/// storage, shell, MSIX or COM surfaces directly.</summary>
public sealed class WindowsTerminalServices(
    Func<WindowsLaunchGuard, Action<int, string, string>, bool?> census,
    Func<IFileSystemOperations> fileOperations,
    Func<LocalFileSystemProvider> localProvider,
    Func<string, LanteZo.Core.Analysis.IAnalysisBackend> analysisBackend,
    Func<IFileSystemOperations, ProviderRegistry, string, AccountMutationCoordinator, JobManager> archiveJobs,
    Func<string, string, IFileSystemOperations, EditSessionStore> editSessions)
{
    /// <summary>
    /// The host passes factories; each property read below calls one again.
    /// </summary>
    internal Func<WindowsLaunchGuard, Action<int, string, string>, bool?> Census { get; } = census;
    internal Func<IFileSystemOperations> FileOperations { get; } = fileOperations;
    internal Func<LocalFileSystemProvider> LocalProvider { get; } = localProvider;
    internal Func<string, LanteZo.Core.Analysis.IAnalysisBackend> AnalysisBackend { get; } = analysisBackend;
    internal Func<IFileSystemOperations, ProviderRegistry, string, AccountMutationCoordinator, JobManager> ArchiveJobs { get; } = archiveJobs;
    internal Func<string, string, IFileSystemOperations, EditSessionStore> EditSessions { get; } = editSessions;
}

/// <summary>The Windows console build's state, per account like the Unix one's
/// <see cref="TerminalPaths"/>, optionally under a private data root.</summary>
internal sealed partial class WindowsTerminalPaths : ITerminalSessionPaths, IDisposable
{
    private readonly LaunchAdmission _launch;
    private readonly WindowsTerminalServices _services;
    private bool _disposed;

    private WindowsTerminalPaths(LaunchAdmission launch, WindowsTerminalServices services,
        string left, string right, string journals, string scratch)
    {
        _launch = launch;
        _services = services;
        Left = left;
        Right = right;
        Journals = journals;
        Scratch = scratch;
    }

    public string Left { get; }
    public string Right { get; }
    public string Journals { get; }
    /// <summary>Windows has no held journal root.</summary>
    public LinuxHeldJournalDirectory? HeldJournals => null;
    public string Scratch { get; }
    /// <summary>
    /// Listings share the per-session scratch folder.
    /// </summary>
    public string ListingScratch => Scratch;
    public AccountMutationCoordinator MutationOwner => _launch.MutationOwner;
    public string? StartupNotice { get; private init; }
    public string KeyOverridesPath { get; private init; } = "";
    public string? WorkingSetsFile { get; private init; }
    public string? PromptHistoryPath { get; private init; }
    public string HexRecoveryDirectory { get; private init; } = "";
    /// <summary>Persisted parked-session metadata root.</summary>
    private string EditSessionsDirectory { get; init; } = "";
    private string NativeEditSessionsDirectory { get; init; } = "";
    public IFileSystemOperations FileOperations => _services.FileOperations();
    public LocalFileSystemProvider LocalProvider => _services.LocalProvider();
    public Func<string, LanteZo.Core.Analysis.IAnalysisBackend> AnalysisBackend => _services.AnalysisBackend;
    internal JobManager CreateJobs(IFileSystemOperations files, ProviderRegistry providers)
        => _services.ArchiveJobs(files, providers, Journals, MutationOwner);
    internal EditSessionStore CreateEditStore(IFileSystemOperations files)
        => _services.EditSessions(EditSessionsDirectory, NativeEditSessionsDirectory, files);
    /// <summary>
    /// Open only verifies the claim; releasing it is left to the caller once startup is done.
    /// </summary>
    public void CompleteStartup() => _launch.ReleaseStartupClaim();

    internal static WindowsTerminalPaths Open(
        LaunchAdmission launch,
        WindowsTerminalServices services,
        string? dataRoot,
        string left,
        string right,
        string? profile,
        string? notice = null)
    {
        // Before the try, so the catch never disposes a null admission.
        ArgumentNullException.ThrowIfNull(launch);
        try
        {
            // The claim is checked before, between and after the filesystem steps.
            launch.VerifyStartupClaim();
            // Panels are checked before the data root, and each error names its option.
            var leftPath = RequireDirectory(left, "--left");
            var rightPath = RequireDirectory(right, "--right");
            // The per-account partition keeps settings, recovery and queue files separate
            // from other accounts on this machine. Scratch moves there with them.
            AppPaths paths;
            if (dataRoot is null)
            {
                paths = AppPaths.Resolve(profile);
            }
            else
            {
                // A relative --data is resolved against the current directory.
                var data = Path.GetFullPath(dataRoot);
                var refused = RefusePath(data);
                if (refused is not null) throw new IOException($"--data {data}: {refused}");
                // The data root is never created here; it must already exist.
                if (!Directory.Exists(data)) throw new IOException($"--data {data}: no such folder; create it first.");
                paths = AppPaths.Resolve(profile, dataRoot: data);
            }

            launch.VerifyStartupClaim();
            // Per-session, so two windows never share one another's scratch files.
            // Dispose removes it again when it is empty.
            var scratch = Path.Join(paths.ListingScratchDirectory,
                "terminal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            launch.VerifyStartupClaim();
            return new WindowsTerminalPaths(launch, services, leftPath, rightPath,
                paths.JournalDirectory, scratch)
            {
                StartupNotice = notice,
                KeyOverridesPath = Path.Join(paths.SettingsDirectory, "terminal-keys.json"),
                WorkingSetsFile = paths.WorkingSetsFile,
                PromptHistoryPath = Path.Join(paths.SettingsDirectory, "terminal-history.json"),
                HexRecoveryDirectory = paths.HexRecoveryDirectory,
                // Parked edit sessions persist so a later process can offer to close a
                // file that is still open.
                EditSessionsDirectory = paths.EditSessionsDirectory,
                NativeEditSessionsDirectory = paths.NativeEditSessionsDirectory,
            };
        }
        catch
        {
            // On success the admission belongs to the returned object, which releases it in
            // Dispose.
            launch.Dispose();
            throw;
        }
    }

    /// <summary>Startup gets a real directory or a product error.</summary>
    private static string RequireDirectory(string path, string option)
    {
        var full = Path.GetFullPath(path);
        var refused = RefusePath(full);
        if (refused is not null) throw new IOException($"{option} {full}: {refused}");
        if (!Directory.Exists(full)) throw new IOException($"{option} {full}: no such folder.");
        return full;
    }

    public string? Refusal(string path) => RefusePath(path);

    public string? RefusalShown(string path) => RefuseShown(path);

    /// <summary>Null when the path is usable; otherwise the refusal as shown to the user,
    /// terminal-sanitised.</summary>
    internal static string? RefuseShown(string path)
    {
        var refused = RefusePath(path, out var shown);
        // A prepared display text is preferred; otherwise the plain refusal is sanitised for the
        // terminal.
        return refused is null ? null : shown ?? TerminalText.Evidence(refused);
    }

    /// <summary>Null when the path is usable; otherwise why it is refused.</summary>
    internal static string? RefusePath(string path) => RefusePath(path, out _);

    /// <summary>Removes this session's scratch folder when it is empty, then releases the
    /// launch admission.</summary>
    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;

        try
        {
            // Scratch is removed only while this session holds the mutation lease; with none, it
            // stays.
            using var lease = MutationOwner.TryAcquire();
            if (lease is not null && Directory.Exists(Scratch)
                && !Directory.EnumerateFileSystemEntries(Scratch).Any())
            {
                // The lease is confirmed just before the delete; a non-empty folder is never
                // removed.
                lease.Verify();
                Directory.Delete(Scratch);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
        }
        finally
        {
            // Runs however the cleanup ended, so the admission is always released.
            _launch.Dispose();
        }
    }
}
