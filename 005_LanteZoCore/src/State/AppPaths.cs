namespace LanteZo.Core.State;

/// <summary>
/// Where a profile keeps its files. Settings live in the platform's per-user configuration folder
/// and working data (journals, scratch, recovery) in its local data folder, each under
/// LanteZo/&lt;profile&gt;. A data root (--data) or a portable root holds all of them instead.
/// </summary>
public sealed class AppPaths
{
    private const string Product = "LanteZo";

    private AppPaths(string profile, string settingsRoot, string localRoot, string? dataRoot, bool portable)
    {
        ProfileName = profile;
        ProfileDirectory = localRoot;
        DataRoot = dataRoot;
        IsPortable = portable;
        SettingsDirectory = settingsRoot;
        SettingsFile = Path.Join(settingsRoot, "settings.json");
        WorkingSetsFile = Path.Join(settingsRoot, "working-sets.json");
        WorkspacesDirectory = Path.Join(settingsRoot, "workspaces");
        WorkspaceFile = Path.Join(settingsRoot, "workspace.json");
        JournalDirectory = Path.Join(localRoot, "journal");
        ListingScratchDirectory = Path.Join(localRoot, "scratch", "listing");
        DefaultAnalysisScratchDirectory = Path.Join(localRoot, "scratch", "analysis");
        AnalysisScratchDirectory = DefaultAnalysisScratchDirectory;
        AnalysisSnapshotsDirectory = Path.Join(localRoot, "analysis", "snapshots");
        AnalysisHistoryDirectory = Path.Join(localRoot, "analysis", "history");
        HexRecoveryDirectory = Path.Join(localRoot, "hex-recovery");
        ElevationExchangeDirectory = Path.Join(localRoot, "elevation-exchange");
        EditSessionsDirectory = Path.Join(localRoot, "edit-sessions");
        NativeEditSessionsDirectory = Path.Join(localRoot, "native-edit-sessions");
    }

    public string ProfileName { get; }
    /// <summary>The profile's own folder of working data; the data folders below lie inside it.</summary>
    public string ProfileDirectory { get; }
    /// <summary>The --data root this launch uses, or null for the account's own folders.</summary>
    public string? DataRoot { get; }
    public bool IsPortable { get; }
    public string SettingsDirectory { get; }
    public string SettingsFile { get; }
    public string WorkingSetsFile { get; }
    public string WorkspacesDirectory { get; }
    public string WorkspaceFile { get; }
    public string JournalDirectory { get; }
    public string ListingScratchDirectory { get; }
    public string AnalysisScratchDirectory { get; private set; }
    /// <summary>Why a configured analysis scratch folder is not used, or null.</summary>
    public string? AnalysisScratchSelectionError { get; private set; }
    public string DefaultAnalysisScratchDirectory { get; }
    public string AnalysisSnapshotsDirectory { get; }
    public string AnalysisHistoryDirectory { get; }
    public string HexRecoveryDirectory { get; }
    /// <summary>Where an elevated helper and this profile exchange their requests and answers.</summary>
    public string ElevationExchangeDirectory { get; }
    public string EditSessionsDirectory { get; }
    public string NativeEditSessionsDirectory { get; }

    /// <summary>Every folder this profile writes, with its purpose.</summary>
    public IReadOnlyList<(string Purpose, string Folder)> WriteFolders =>
    [
        ("settings", SettingsDirectory),
        ("workspaces", WorkspacesDirectory),
        ("operation journals", JournalDirectory),
        ("listing scratch", ListingScratchDirectory),
        ("analysis scratch", AnalysisScratchDirectory),
        ("analysis snapshots", AnalysisSnapshotsDirectory),
        ("analysis history", AnalysisHistoryDirectory),
        ("hex recovery", HexRecoveryDirectory),
        ("elevation exchange", ElevationExchangeDirectory),
        ("edit sessions", EditSessionsDirectory),
        ("native edit sessions", NativeEditSessionsDirectory),
    ];

    /// <summary>
    /// Uses <paramref name="configured"/> for analysis scratch when it names an existing local
    /// folder; otherwise the default stays and <see cref="AnalysisScratchSelectionError"/> says why.
    /// </summary>
    public void SelectAnalysisScratch(string? configured)
    {
        AnalysisScratchSelectionError = null;
        AnalysisScratchDirectory = DefaultAnalysisScratchDirectory;
        if (string.IsNullOrWhiteSpace(configured)) return;
        if (!Path.IsPathFullyQualified(configured))
            AnalysisScratchSelectionError = "The analysis scratch folder must be a full local path.";
        else if (!Directory.Exists(configured))
            AnalysisScratchSelectionError = $"The analysis scratch folder {configured} does not exist.";
        else if (new DirectoryInfo(configured).LinkTarget is not null)
            AnalysisScratchSelectionError = "The analysis scratch folder must not be a link.";
        else AnalysisScratchDirectory = Path.GetFullPath(configured);
    }

    /// <summary>
    /// The profile's folders, created (owner-only on Unix) when missing. The roots, when given,
    /// replace the platform's configuration and local data folders; a data root or a portable root
    /// replaces both.
    /// </summary>
    public static AppPaths Resolve(string? profile, string? settingsRoot = null, string? localRoot = null,
        string? dataRoot = null, string? portableRoot = null)
    {
        var paths = Compute(profile, settingsRoot, localRoot, dataRoot, portableRoot);
        foreach (var (_, folder) in paths.WriteFolders) CreatePrivate(folder);
        return paths;
    }

    /// <summary>
    /// As <see cref="Resolve"/>, refusing any folder on the way that is a link or belongs to
    /// another account, so no write ever follows a link planted in the profile's tree.
    /// </summary>
    public static AppPaths ResolveGuardedLinux(string? profile, string? dataRoot = null)
    {
        var paths = Compute(profile, null, null, dataRoot, null);
        foreach (var (purpose, folder) in paths.WriteFolders)
        {
            var top = dataRoot ?? Home();
            var relative = Path.GetRelativePath(top, folder);
            var current = top;
            foreach (var part in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Join(current, part);
                var info = new DirectoryInfo(current);
                if (info.Exists && info.LinkTarget is not null)
                    throw new IOException($"The {purpose} folder path passes through a link at {current}.");
                if (!info.Exists) CreatePrivate(current);
                else if (OperatingSystem.IsLinux() && FileSystem.UnixFiles.Stat(current, false) is { } stat
                    && stat.Owner != FileSystem.UnixPermissions.CurrentUserId)
                    throw new IOException($"The {purpose} folder {current} belongs to another account.");
            }
        }
        return paths;
    }

    /// <summary>The folders startup would write for these choices, without creating any.</summary>
    public static AppStartupWritePlan PlanStartup(string? profile, string? settingsRoot, string? localRoot,
        string? dataRoot, string? portableRoot) =>
        AppStartupWritePlan.ForCandidates([Compute(profile, settingsRoot, localRoot, dataRoot, portableRoot)],
            Path.GetFullPath(Path.GetTempPath()), rootSessionParent: null, portableProbe: portableRoot);

    private static AppPaths Compute(string? profile, string? settingsRoot, string? localRoot, string? dataRoot, string? portableRoot)
    {
        // Without --profile the profile is the default one.
        profile ??= DefaultProfile;
        ArgumentException.ThrowIfNullOrWhiteSpace(profile);
        if (profile.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || profile is "." or "..")
            throw new ArgumentException("A profile name is one plain folder name.", nameof(profile));
        if ((dataRoot ?? portableRoot) is { } root)
        {
            var whole = Path.Join(Path.GetFullPath(root), profile);
            return new AppPaths(profile, Path.Join(whole, "settings"), Path.Join(whole, "data"), dataRoot, dataRoot is null);
        }
        return new AppPaths(profile,
            Path.Join(settingsRoot ?? PlatformConfigRoot(), profile),
            Path.Join(localRoot ?? PlatformLocalRoot(), profile), null, false);
    }

    /// <summary>The profile a start without --profile uses.</summary>
    public const string DefaultProfile = "Default";

    private static string Home() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string PlatformConfigRoot()
    {
        if (OperatingSystem.IsWindows())
            return Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Product);
        if (OperatingSystem.IsMacOS())
            return Path.Join(Home(), "Library", "Application Support", Product);
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        return Path.Join(string.IsNullOrEmpty(config) || !Path.IsPathFullyQualified(config) ? Path.Join(Home(), ".config") : config,
            Product.ToLowerInvariant());
    }

    private static string PlatformLocalRoot()
    {
        if (OperatingSystem.IsWindows())
            return Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product);
        if (OperatingSystem.IsMacOS())
            return Path.Join(Home(), "Library", "Application Support", Product, "Local");
        var state = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        return Path.Join(string.IsNullOrEmpty(state) || !Path.IsPathFullyQualified(state) ? Path.Join(Home(), ".local", "state") : state,
            Product.ToLowerInvariant());
    }

    private static void CreatePrivate(string folder)
    {
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(folder);
        else Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
