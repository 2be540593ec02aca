using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.State;
using Terminal.Gui.Drivers;

namespace LanteZo.Terminal;

/// <summary>Local path and launch-account facts for the macOS terminal.</summary>
internal sealed class MacTerminalPaths : ITerminalSessionPaths, IDisposable
{
    private readonly LaunchAdmission _launch;
    private bool _disposed;

    /// <summary>
    /// Left empty when the data paths give no hex-recovery folder; set only through the initializer
    /// in Open.
    /// </summary>
    public string HexRecoveryDirectory { get; private init; } = "";

    private MacTerminalPaths(LaunchAdmission launch, string left, string right, string journals, string scratch, string notice)
    {
        _launch = launch;
        Left = left;
        Right = right;
        Journals = journals;
        Scratch = scratch;
        StartupNotice = notice;
    }

    public string Left { get; }
    public string Right { get; }
    public string Journals { get; }
    public LinuxHeldJournalDirectory? HeldJournals => null; // macOS has no held journal directory
    public string Scratch { get; }
    /// <summary>
    /// Listings write into the same per-launch scratch folder that Dispose may remove.
    /// </summary>
    public string ListingScratch => Scratch;
    public AccountMutationCoordinator MutationOwner => _launch.MutationOwner;
    public string StartupNotice { get; }
    // Local key overrides, working sets, and prompt history, exactly as on Linux.
    public string KeyOverridesPath { get; private init; }
    public string WorkingSetsFile { get; private init; }
    public string PromptHistoryPath { get; private init; }

    /// <summary>
    /// Dispose also calls this, so the claim is released even when the host never reaches startup
    /// completion.
    /// </summary>
    public void CompleteStartup() => _launch.ReleaseStartupClaim();

    /// <summary>
    /// Takes ownership of launch: on any failure it is disposed here before the exception is
    /// rethrown; on success the returned object disposes it.
    /// </summary>
    internal static MacTerminalPaths Open(
        LaunchAdmission launch, string? dataRoot, string left, string right, string? profile = null, string? notice = null)
    {
        ArgumentNullException.ThrowIfNull(launch);
        try
        {
            // Refused before the claim is checked or anything touches disk.
            if (!OperatingSystem.IsMacOS() || ProcessAuthority.IsElevatedOrRoot)
                throw new IOException("The macOS terminal requires an ordinary macOS account, not root.");
            // Also verified below after the data paths resolve, so the scratch folder is created
            // only while the claim still holds.
            launch.VerifyStartupClaim();
            var leftPath = RequireDirectory(left);
            var rightPath = RequireDirectory(right);
            AppPaths paths;
            if (dataRoot is null)
            {
                paths = AppPaths.Resolve(profile);
            }
            else
            {
                // RealPath resolves links and gives null for a missing path. 0x3F masks the group
                // and other permission bits: mode 0700 passes, while 0750 leaves 0o050 and is
                // refused.
                var root = UnixFiles.RealPath(Path.GetFullPath(dataRoot))
                    ?? throw new IOException("The terminal data root does not exist.");
                // An explicit data root is used as given; it must already be a private
                // directory owned by the current user.
                if (UnixFiles.Stat(root, followLinks: false) is not
                    { IsDirectory: true, IsLink: false, Owner: var child } childRoot
                    || child != UnixPermissions.CurrentUserId || (childRoot.Mode & 0x3F) != 0)
                    throw new IOException("The terminal data root must already be an owned mode-0700 directory.");
                paths = AppPaths.Resolve(profile, null, null, root, null);
            }
            launch.VerifyStartupClaim();
            // A fresh folder per launch ("N" gives 32 hex digits, no hyphens), so concurrent
            // sessions never share scratch.
            var scratch = Path.Join(paths.ListingScratchDirectory, "terminal-" + Guid.NewGuid().ToString("N"));
            // Owner read, write and search only (0700).
            Directory.CreateDirectory(scratch,
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            return new MacTerminalPaths(launch, leftPath, rightPath, paths.JournalDirectory, scratch, notice)
            {
                // Same local, user-owned files the Linux host uses: key overrides and prompt
                // history next to the settings, working sets in the shared working-sets file.
                KeyOverridesPath = Path.Join(paths.SettingsDirectory, "terminal-keys.json"),
                WorkingSetsFile = paths.WorkingSetsFile,
                PromptHistoryPath = Path.Join(paths.SettingsDirectory, "terminal-history.json"),
                HexRecoveryDirectory = paths.HexRecoveryDirectory,
            };
        }
        catch
        {
            // Disposing launch here releases it on every failed start.
            launch.Dispose();
            throw;
        }
    }

    private static string RequireDirectory(string path)
    {
        // The refusal checks run on the resolved path. Stat then uses followLinks: false, so a
        // link found there is refused rather than followed.
        var real = UnixFiles.RealPath(Path.GetFullPath(path))
            ?? throw new IOException("Choose an existing local directory for each panel.");
        if (RefusePath(real) is { } refusal) throw new IOException(refusal);
        return UnixFiles.Stat(real, followLinks: false) is { IsDirectory: true, IsLink: false }
            ? real
            : throw new IOException("Choose an existing ordinary local directory for each panel.");
    }

    /// <summary>Whether <paramref name="path"/> can be offered as a panel, with the
    /// reason when it cannot — through the host's own rules (ambiguous names, symbolic
    /// links in the path), so the startup dialog and <c>panel-open</c> agree with it.</summary>
    public string? Refusal(string path) => RefusePath(path);

    /// <summary>The refusal as shown to the user, or null when the path can be offered.</summary>
    public string? RefusalShown(string path) => RefuseShown(path);

    /// <summary>
    /// For callers that only need the plain refusal text.
    /// </summary>
    private static string? RefusePath(string path) => RefusePath(path, out _);

    /// <summary>
    /// Prefers the text naming the linked folder; other refusals pass through
    /// TerminalText.Evidence.
    /// </summary>
    internal static string? RefuseShown(string path)
    {
        var refusal = RefusePath(path, out var quotedPath);
        return refusal is null
            ? null
            : quotedPath ?? TerminalText.Evidence(refusal);
    }

    private static string? RefusePath(string path, out string? shown)
    {
        shown = null;
        // Checked before GetFullPath, so a relative path is never resolved against the working
        // directory.
        if (!Path.IsPathFullyQualified(path) || PathUtil.HasAmbiguousUnixName(path))
            return "Use an absolute local path with unambiguous UTF-8 names.";
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return "The local path is invalid."; }
        // Walks from the root down and stops at the first link, which is the folder the shown text
        // names.
        foreach (var a in TerminalLocalFacts.AncestorsFromRoot(full))
            if (UnixFiles.Stat(a, followLinks: false) is { IsLink: true })
            {
                // The shown text names the linked folder; the plain refusal does not.
                shown = TerminalText.PathEvidence(a) + " is a symbolic link; panels open real folders only.";
                return "A folder on this path is a symbolic link; panels open real folders only.";
            }
        return null;
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the claim and launch are released once.
        if (_disposed) return;
        _disposed = true;
        try
        {
            // The scratch folder is removed only under a mutation lease and only when empty. With
            // no lease, or with anything left inside, it stays on disk.
            using var lease = MutationOwner.TryAcquire();
            if (lease is not null && Directory.Exists(Scratch) && !Directory.EnumerateFileSystemEntries(Scratch).Any())
                Directory.Delete(Scratch);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            // Runs even when deletion fails or the lease cannot be taken.
            CompleteStartup();
            _launch.Dispose();
        }
    }
}
