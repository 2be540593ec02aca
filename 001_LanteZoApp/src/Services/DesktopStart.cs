using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Platform;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using LanteZo.Core.Threading;
using LanteZo.Recovery;

namespace LanteZo.App.Services;

/// <summary>The options of a desktop start: the profile, a --data root, and the folders the two panels open.</summary>
internal sealed record DesktopStartOptions(string? Profile = null, string? DataRoot = null, string? Left = null, string? Right = null)
{
    /// <summary>Reads --profile, --data, --left and --right; null with the reason when an option is unknown or lacks its value.</summary>
    internal static DesktopStartOptions? Parse(IReadOnlyList<string> args, out string? problem)
    {
        var options = new DesktopStartOptions();
        problem = null;
        for (int i = 0; i < args.Count; i += 2)
        {
            string? value = i + 1 < args.Count ? args[i + 1] : null;
            if (string.IsNullOrEmpty(value)) { problem = args[i] + " needs a value"; return null; }
            switch (args[i])
            {
                case "--profile": options = options with { Profile = value }; break;
                case "--data": options = options with { DataRoot = Path.GetFullPath(value) }; break;
                case "--left": options = options with { Left = Path.GetFullPath(value) }; break;
                case "--right": options = options with { Right = Path.GetFullPath(value) }; break;
                default: problem = "unknown option " + args[i]; return null;
            }
        }
        return options;
    }
}

/// <summary>
/// What one desktop process builds before its window opens: the profile's folders and settings,
/// device I/O, the providers (local files, archives, disk images), the commands and key map, and
/// the job manager; disposed when the app ends.
/// </summary>
internal sealed class DesktopStart : IDisposable
{
    private readonly LinuxHeldJournalDirectory? _heldJournals;
    private readonly AccountMutationCoordinator _mutationOwner;

    private DesktopStart(AppServices services, IPlatform platform, IndexMemoryBudget budget, LinuxHeldJournalDirectory? heldJournals,
        AccountMutationCoordinator mutationOwner)
    {
        _mutationOwner = mutationOwner;
        Services = services;
        Platform = platform;
        IndexBudget = budget;
        _heldJournals = heldJournals;
    }

    internal AppServices Services { get; }

    internal IPlatform Platform { get; }

    /// <summary>The memory all listings of the window share for their indexes.</summary>
    internal IndexMemoryBudget IndexBudget { get; }

    internal static DesktopStart Create(DesktopStartOptions options)
    {
        var paths = AppPaths.Resolve(options.Profile, dataRoot: options.DataRoot);
        foreach (var (_, folder) in paths.WriteFolders) CreatePrivate(folder);
        var settingsFile = new SharedStateFile<AppSettings>(paths.SettingsFile, AppStateJsonContext.Default.AppSettings,
            AppSettings.CurrentSchema, () => new AppSettings(), "settings", nameof(PanelState.Id));
        var settings = settingsFile.Load(out var status);
        // Settings this build cannot read back whole are used as defaults and never overwritten.
        bool readOnly = status is StateLoadStatus.Unreadable or StateLoadStatus.TooLarge or StateLoadStatus.FutureSchema
            or StateLoadStatus.DamagedMigrationConflict;
        paths.SelectAnalysisScratch(null);

        IPlatform platform = new PortablePlatform();
        var ui = new AvaloniaUiDispatcher();
        var io = new DeviceIoScheduler(ui);
        var zip = new ZipProvider();
        var archives = new LanteZo.Archives.ArchiveProvider();
        var providers = new ProviderRegistry(new LocalFileSystemProvider(), zip, archives, new RecoveryProvider());
        var commands = new CommandRegistry();
        var keymap = new Keymap(commands, settings.KeyBindings.Count > 0 ? settings.KeyBindings : null);
        string journals = paths.JournalDirectory;
        // The coordinator refuses a state folder that is not private to this account.
        string state = Path.Join(paths.ProfileDirectory, "state");
        CreatePrivate(state);
        var owner = new AccountMutationCoordinator(state);
        LinuxHeldJournalDirectory? held = null;
        JobManager jobs;
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            held = OperatingSystem.IsLinux() ? LinuxHeldJournalDirectory.Open(journals) : null;
            jobs = ArchiveMutationHost.CreateUnixJobs(platform.FileOperations, providers, journals, owner, held!);
        }
        else
        {
            // NTFS compression and EFS run through the Windows adapter; a key that needs the user's consent asks on the UI thread.
            jobs = new JobManager(platform.FileOperations, providers, journals, ArchiveJobBackends.Empty,
                new LanteZo.Platform.Windows.WindowsStorageTransforms().CreateEfsJobCandidate(invokeProviderOwner: action => Avalonia.Threading.Dispatcher.UIThread.Invoke(action)),
                mutationOwner: owner);
        }
        ArchiveMutationHost.BindProviders(jobs, zip, archives);
        var services = new AppServices(paths, settings, readOnly ? null : settingsFile, io, providers, commands, keymap, jobs, ui, readOnly) { MutationOwner = owner };
        return new DesktopStart(services, platform, new IndexMemoryBudget(256L * 1024 * 1024), held, owner);
    }

    /// <summary>A new listing for a tab, as every panel of the window makes them.</summary>
    internal ListingModel NewListing() =>
        new(Services.Providers, Services.Io, Services.Ui, Services.Paths.ListingScratchDirectory, 96L * 1024 * 1024, IndexBudget)
        {
            ShowHidden = Services.Settings.ShowHidden,
            Sort = new SortSpec(MixDirectories: !Services.Settings.DirectoriesFirst, Ordinal: !Services.Settings.NaturalSort),
        };

    private static void CreatePrivate(string folder)
    {
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(folder);
        else Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose()
    {
        Services.Io.Dispose();
        _heldJournals?.Dispose();
        _mutationOwner.Dispose();
    }
}
